/*
 * Static rules for crafting stations. They decide which recipes appear at the workbench, by hand
 * or at an anvil-type station, and check that a placed station has the component counts it needs.
 * They also pick armor tab names and turn item names into grid sort keys for the Tools and Armor
 * tabs. Sizes and scale for the smithing panel come from here too. No state is kept: every member
 * is a constant or a function of its arguments, and almost all name tests are case-insensitive
 * substring or equality checks.
 */
using System;
using UnityEngine;

namespace MoreMod
{
    /// <summary>
    /// Callers pass plain names, counts and colors and get back decisions, so these rules can be
    /// used without any live game objects.
    /// </summary>
    public static class MoreStationPolicy
    {
        public const bool CraftingDecorationsBlockRaycasts = false;
        public const string StandardArmorTabName = "Armor";
        public const string SpecialArmorTabName = "Armor (S)";
        /// <summary>
        /// Armor column indices run from 0 to 6, which fits the seven columns used by both armor
        /// tabs.
        /// </summary>
        public const int StandardArmorGridColumns = 7;
        public const int SpecialArmorGridColumns = 7;
        public const int ArmorGridRows = 4;
        public const bool ArmorGridUsesFixedRows = true;
        /// <summary>
        /// Equals ArmorGridRows. For non-Tools tabs it is the row count used as the grid's fixed
        /// constraint.
        /// </summary>
        public const int ArmorGridConstraintCount = 4;
        public const int ToolGridColumns = 7;
        public const float CraftingUiYOffset = 0f;
        public const float CraftingUiHeightIncrease = 0f;
        public const float CraftingCellsHeightIncrease = 0f;
        public const float CraftingPanelExtraPadding = 16f;
        public const float SmithingTabHeight = 36f;
        public const float SmithingPanelPadding = 8f;
        public const float SmithingInventoryGap = 6f;
        public const float SmithingSafeTopMargin = 8f;
        public const bool SmithingTooltipOverridesSorting = true;
        public const int SmithingTooltipSortingOrder = 32000;
        public const bool ShouldResizeAllAnvilCraftingTabs = true;
        public const string AnvilCraftingTitle = "Smithing";
        /// <summary>
        /// Columns 0 to 4 hold named materials. Unmatched armor goes to column 5, and on the
        /// special tab Scuba takes column 6.
        /// </summary>
        private const int FirstUnreservedArmorColumn = 5;
        private const int LastUnreservedArmorColumn = 6;
        /// <summary>
        /// Null or differently cased names are handled by string.Equals, so null simply yields
        /// false.
        /// </summary>
        public static bool IsCustomStation(string itemName)
        {
            return string.Equals(itemName, "Blast Furnace", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(itemName, "Dark Anvil", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Every station needs at least one crafting interaction and one collider, and a Blast
        /// Furnace also needs a furnace sync. For example, ("Blast Furnace", 1, 0, 2) is false,
        /// while ("Dark Anvil", 1, 0, 2) is true.
        /// </summary>
        public static bool HasRequiredPlacedStationComponents(
            string stationName,
            int craftingInteractCount,
            int furnaceSyncCount,
            int colliderCount)
        {
            if (craftingInteractCount <= 0 || colliderCount <= 0)
            {
                return false;
            }

            return !string.Equals(stationName, "Blast Furnace", StringComparison.OrdinalIgnoreCase) ||
                   furnaceSyncCount > 0;
        }

        /// <summary>
        /// Proxies plus interactable colliders must cover every collider. For example, 3 colliders
        /// with 1 proxy and 2 interactable colliders passes (3 &gt;= 3). The colliderCount &gt; 0
        /// term stops an all-zero furnace from passing the coverage check by default.
        /// </summary>
        public static bool HasRequiredBlastFurnaceComponents(
            int chestInteractCount,
            int interactProxyCount,
            int interactableColliderCount,
            int furnaceSyncCount,
            int colliderCount)
        {
            return chestInteractCount > 0 &&
                   interactProxyCount + interactableColliderCount >= colliderCount &&
                   furnaceSyncCount > 0 &&
                   colliderCount > 0;
        }

        /// <summary>
        /// Zero and negative ids are rejected.
        /// </summary>
        public static bool IsValidSynchronizedChestId(int objectId)
        {
            return objectId > 0;
        }

        /// <summary>
        /// Hides the title only for Anvil or Dark Anvil when the trimmed title is "Smithing" in any
        /// case. A null title becomes empty and never matches.
        /// </summary>
        public static bool ShouldHideAnvilTitle(string title, string stationName)
        {
            bool stationTitle = string.Equals(stationName, "Anvil", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(stationName, "Dark Anvil", StringComparison.OrdinalIgnoreCase);
            return stationTitle && string.Equals((title ?? string.Empty).Trim(), AnvilCraftingTitle, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// itemName is not consulted. A recipe shows when it has no required station or requires
        /// "Workbench".
        /// </summary>
        public static bool ShouldShowOnWorkbench(string itemName, string requiredStation)
        {
            if (string.IsNullOrWhiteSpace(requiredStation))
            {
                return true;
            }

            return string.Equals(requiredStation, "Workbench", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// With the workbench closed, only station-free recipes show, and the custom stations
        /// themselves are held back. A Blast Furnace with an empty requirement is hidden by hand
        /// but shown at the workbench.
        /// </summary>
        public static bool ShouldShowInCraftingState(string itemName, string requiredStation, bool workbenchOpen)
        {
            if (workbenchOpen)
            {
                return ShouldShowOnWorkbench(itemName, requiredStation);
            }

            return !IsCustomStation(itemName) && string.IsNullOrWhiteSpace(requiredStation);
        }

        /// <summary>
        /// A station recognised by MoreCraftingLayoutPolicy uses that policy's allow rule.
        /// Otherwise, recipes that need a Dark Anvil, plus the one named item, show only when the
        /// active station is Dark Anvil, and everything else shows.
        /// </summary>
        public static bool ShouldShowCraftableOnStation(string itemName, string requiredStation, string activeStation)
        {
            if (MoreCraftingLayoutPolicy.IsStation(activeStation))
            {
                return MoreCraftingLayoutPolicy.Allows(activeStation, itemName);
            }

            bool stationLabeledOrItem = string.Equals(requiredStation, "Dark Anvil", StringComparison.OrdinalIgnoreCase) ||
                                        string.Equals(itemName, "Charizard's Arch Nemesis", StringComparison.OrdinalIgnoreCase);
            if (!stationLabeledOrItem)
            {
                return true;
            }

            return string.Equals(activeStation, "Dark Anvil", StringComparison.OrdinalIgnoreCase);
        }

        public static bool ShouldUseObsidianGlow(string itemName)
        {
            return IsCustomStation(itemName);
        }

        /// <summary>
        /// Records access only while the anvil menu is open on a Dark Anvil.
        /// </summary>
        public static bool ShouldRecordCustomAnvilAccess(string stationName, bool anvilMenuOpen)
        {
            return anvilMenuOpen && string.Equals(stationName, "Dark Anvil", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the fixed spelling for custom stations, so "dark anvil" becomes "Dark Anvil".
        /// Any other name returns fallback unchanged.
        /// </summary>
        public static string GetDisplayName(string itemName, string fallback)
        {
            if (string.Equals(itemName, "Blast Furnace", StringComparison.OrdinalIgnoreCase))
            {
                return "Blast Furnace";
            }

            return string.Equals(itemName, "Dark Anvil", StringComparison.OrdinalIgnoreCase)
                ? "Dark Anvil"
                : fallback;
        }

        public static string GetArmorCraftingTabName(MoreArmorDefinition definition)
        {
            // A null definition passes null on, which gives the standard tab.
            return GetArmorCraftingTabName(definition != null ? definition.ItemName : null);
        }

        /// <summary>
        /// Matches material words anywhere in the name. "Dragon Helmet" goes to "Armor (S)", while
        /// "Gold Boots" or a null name goes to "Armor".
        /// </summary>
        public static string GetArmorCraftingTabName(string itemName)
        {
            if (string.IsNullOrEmpty(itemName))
            {
                return StandardArmorTabName;
            }

            return itemName.IndexOf("Titanium", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   itemName.IndexOf("Obamium", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   itemName.IndexOf("Rune", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   itemName.IndexOf("Dragon", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   itemName.IndexOf("Obsidian", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   itemName.IndexOf("Scuba", StringComparison.OrdinalIgnoreCase) >= 0
                ? SpecialArmorTabName
                : StandardArmorTabName;
        }

        /// <summary>
        /// Both emission getters return black.
        /// </summary>
        public static Color GetIdleEmissionColor()
        {
            return Color.black;
        }

        public static Color GetProcessingEmissionColor()
        {
            return Color.black;
        }

        /// <summary>
        /// Idle and processing checks use the same red-dominance test.
        /// </summary>
        public static bool IsRedStationIdleEmission(Color color)
        {
            return IsRedDominant(color);
        }

        public static bool IsRedStationProcessingEmission(Color color)
        {
            return IsRedDominant(color);
        }

        /// <summary>
        /// Both column constants are 7, so every tab gets 7 here.
        /// </summary>
        public static int GetArmorGridColumnCount(string tabName)
        {
            return string.Equals(tabName, SpecialArmorTabName, StringComparison.OrdinalIgnoreCase)
                ? SpecialArmorGridColumns
                : StandardArmorGridColumns;
        }

        /// <summary>
        /// The layout is column-major: key = column * ArmorGridRows + row. For example, "Gold
        /// Chestplate" on the Armor tab is column 1, row 1, so 1 * 4 + 1 = 5.
        /// </summary>
        public static int GetArmorGridSortKey(string itemName, InventoryItem.ItemTag tag, string tabName)
        {
            int row = GetArmorPieceRow(itemName, tag);
            int column = string.Equals(tabName, SpecialArmorTabName, StringComparison.OrdinalIgnoreCase)
                ? GetSpecialArmorColumn(itemName)
                : GetStandardArmorColumn(itemName);
            return column * ArmorGridRows + row;
        }

        /// <summary>
        /// The layout is row-major: key = row * 7 + column. For example, "Iron Pickaxe" is row 1,
        /// column 1, giving 8. Grid keys top out at 13, so items with no grid cell fall back to
        /// 1000 + type * 100 and sort after every tool.
        /// </summary>
        public static int GetNonArmorGridSortKey(string itemName, InventoryItem.ItemType type)
        {
            int row = GetToolRow(itemName, type);
            if (row >= 0)
            {
                int column = GetToolColumn(itemName);
                if (column >= 0)
                {
                    return row * ToolGridColumns + column;
                }
            }

            return 1000 + ((int)type * 100);
        }

        public static bool ShouldApplyStationTabOrdering(string tabName)
        {
            return string.Equals(tabName, "Tools", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(tabName, StandardArmorTabName, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(tabName, SpecialArmorTabName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only the Tools tab lays out horizontally. Its constraint is then a column count, while
        /// armor tabs constrain by rows.
        /// </summary>
        public static bool ShouldUseHorizontalCraftingGrid(string tabName)
        {
            return string.Equals(tabName, "Tools", StringComparison.OrdinalIgnoreCase);
        }

        public static int GetCraftingGridConstraintCount(string tabName)
        {
            return ShouldUseHorizontalCraftingGrid(tabName)
                ? ToolGridColumns
                : ArmorGridConstraintCount;
        }

        /// <summary>
        /// Height = padding + cellHeight * rows + rowSpacing * (rows - 1), with negative inputs
        /// clamped to 0. For example, cell 50, spacing 4, 4 rows and padding 10 gives 10 + 200 + 12
        /// = 222. Zero or negative rows leave only the padding.
        /// </summary>
        public static float GetCraftingGridHeight(float cellHeight, float rowSpacing, int rows, float verticalPadding)
        {
            if (rows <= 0)
            {
                return Math.Max(0f, verticalPadding);
            }

            return Math.Max(0f, verticalPadding) +
                   Math.Max(0f, cellHeight) * rows +
                   Math.Max(0f, rowSpacing) * Math.Max(0, rows - 1);
        }

        /// <summary>
        /// Adds a fixed 52 to the height of a four-row armor grid.
        /// </summary>
        public static float GetSmithingPanelHeight(float cellHeight, float rowSpacing, float verticalPadding)
        {
            return 52f + GetCraftingGridHeight(cellHeight, rowSpacing, ArmorGridRows, verticalPadding);
        }

        /// <summary>
        /// Scales the panel down to fit but never up. For example, desired 300 with 240 available
        /// gives 0.8. A non-positive input gives 0.
        /// </summary>
        public static float GetSmithingPanelScale(float desiredHeight, float availableHeight)
        {
            if (desiredHeight <= 0f || availableHeight <= 0f)
            {
                return 0f;
            }

            return Math.Min(1f, availableHeight / desiredHeight);
        }

        /// <summary>
        /// Sends Tools to the tool grid and either armor tab to the armor grid. Other tabs fall
        /// back to the type-based key.
        /// </summary>
        public static int GetCraftingTabSortKey(string itemName, InventoryItem.ItemType type, InventoryItem.ItemTag tag, string tabName)
        {
            if (string.Equals(tabName, "Tools", StringComparison.OrdinalIgnoreCase))
            {
                return GetToolGridSortKey(itemName, type);
            }

            if (string.Equals(tabName, StandardArmorTabName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(tabName, SpecialArmorTabName, StringComparison.OrdinalIgnoreCase))
            {
                return GetArmorGridSortKey(itemName, tag, tabName);
            }

            return 1000 + ((int)type * 100);
        }

        public static int GetToolGridSortKey(string itemName, InventoryItem.ItemType type)
        {
            return GetNonArmorGridSortKey(itemName, type);
        }

        /// <summary>
        /// On the special tab, a Dark Anvil shows all five special materials, Scuba and
        /// unclassified armor, while other stations show only Titanium, Obamium and unclassified
        /// armor. The standard tab shows standard materials plus unclassified armor. Any other tab
        /// shows everything.
        /// </summary>
        public static bool ShouldShowArmorOnStation(string itemName, string tabName, string stationName)
        {
            if (string.Equals(tabName, SpecialArmorTabName, StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(stationName, "Dark Anvil", StringComparison.OrdinalIgnoreCase))
                {
                    return IsDarkAnvilSpecialArmor(itemName) || IsSpecialArmorUtility(itemName) || IsUnclassifiedArmor(itemName);
                }

                return IsNormalAnvilSpecialArmor(itemName) || IsUnclassifiedArmor(itemName);
            }

            return !string.Equals(tabName, StandardArmorTabName, StringComparison.OrdinalIgnoreCase) ||
                   IsStandardArmor(itemName) || IsUnclassifiedArmor(itemName);
        }

        private static int GetArmorPieceRow(string itemName, InventoryItem.ItemTag tag)
        {
            // Scuba is checked before the tag, so it always sorts into row 0 whatever its tag
            // says.
            if (!string.IsNullOrEmpty(itemName) &&
                itemName.IndexOf("Scuba", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 0;
            }

            switch (tag)
            {
                case InventoryItem.ItemTag.ArmorHelmet:
                    return 0;
                case InventoryItem.ItemTag.ArmorChestplate:
                    return 1;
                case InventoryItem.ItemTag.ArmorPants:
                    return 2;
                case InventoryItem.ItemTag.ArmorBoots:
                    return 3;
                default:
                    // Unknown tags get row 9, past the four rows of real pieces.
                    return 9;
            }
        }

        private static int GetToolRow(string itemName, InventoryItem.ItemType type)
        {
            // "Pickaxe" is tested before "Axe" because, compared case-insensitively, every pickaxe
            // name also contains "axe".
            if (Contains(itemName, "Pickaxe"))
            {
                return 1;
            }

            if (Contains(itemName, "Axe"))
            {
                return 0;
            }

            // Name matches win over the item type. The type is only a fallback, and -1 means the
            // item has no tool row.
            switch (type)
            {
                case InventoryItem.ItemType.Axe:
                    return 0;
                case InventoryItem.ItemType.Pickaxe:
                    return 1;
                default:
                    return -1;
            }
        }

        private static int GetToolColumn(string itemName)
        {
            // The first match wins, and Iron and Steel share column 1. Returning -1 makes the
            // caller use the fallback key.
            if (Contains(itemName, "Gold"))
            {
                return 0;
            }

            if (Contains(itemName, "Iron") || Contains(itemName, "Steel"))
            {
                return 1;
            }

            if (Contains(itemName, "Mithril"))
            {
                return 2;
            }

            if (Contains(itemName, "Adamantite"))
            {
                return 3;
            }

            if (Contains(itemName, "Obamium"))
            {
                return 4;
            }

            if (Contains(itemName, "Rune"))
            {
                return 5;
            }

            if (Contains(itemName, "Dragon"))
            {
                return 6;
            }

            return -1;
        }

        private static int GetSpecialArmorColumn(string itemName)
        {
            if (Contains(itemName, "Titanium"))
            {
                return 0;
            }

            if (Contains(itemName, "Obamium"))
            {
                return 1;
            }

            if (Contains(itemName, "Rune"))
            {
                return 2;
            }

            if (Contains(itemName, "Dragon"))
            {
                return 3;
            }

            if (Contains(itemName, "Obsidian"))
            {
                return 4;
            }

            if (Contains(itemName, "Scuba"))
            {
                return LastUnreservedArmorColumn;
            }

            // Unmatched special-tab items share column 5.
            return FirstUnreservedArmorColumn;
        }

        private static int GetStandardArmorColumn(string itemName)
        {
            if (Contains(itemName, "Wolfskin"))
            {
                return 0;
            }

            if (Contains(itemName, "Gold"))
            {
                return 1;
            }

            if (Contains(itemName, "Mithril"))
            {
                return 2;
            }

            if (Contains(itemName, "Adamantite"))
            {
                return 3;
            }

            if (Contains(itemName, "Chunkium"))
            {
                return 4;
            }

            // The standard tab has no rule for column 6, so unmatched items land in column 5.
            return FirstUnreservedArmorColumn;
        }

        private static bool IsStandardArmor(string itemName)
        {
            return Contains(itemName, "Wolfskin") || Contains(itemName, "Gold") || Contains(itemName, "Mithril") || Contains(itemName, "Adamantite") || Contains(itemName, "Chunkium");
        }

        private static bool IsNormalAnvilSpecialArmor(string itemName)
        {
            return Contains(itemName, "Titanium") || Contains(itemName, "Obamium");
        }

        private static bool IsDarkAnvilSpecialArmor(string itemName)
        {
            return Contains(itemName, "Titanium") || Contains(itemName, "Obamium") || Contains(itemName, "Rune") || Contains(itemName, "Dragon") || Contains(itemName, "Obsidian");
        }

        private static bool IsSpecialArmorUtility(string itemName)
        {
            return Contains(itemName, "Scuba");
        }

        /// <summary>
        /// Catches armor-like names that match none of the material lists, so they still show on
        /// armor tabs. The StandardArmorTabName test matches any name containing "Armor".
        /// </summary>
        private static bool IsUnclassifiedArmor(string itemName)
        {
            if (string.IsNullOrEmpty(itemName) || IsStandardArmor(itemName) || IsNormalAnvilSpecialArmor(itemName) ||
                IsDarkAnvilSpecialArmor(itemName) || IsSpecialArmorUtility(itemName))
            {
                return false;
            }

            return Contains(itemName, "Helmet") || Contains(itemName, "Chestplate") || Contains(itemName, "Pants") || Contains(itemName, "Boots") || Contains(itemName, StandardArmorTabName) || Contains(itemName, "Shield");
        }

        private static bool IsRedDominant(Color color)
        {
            // Red must exceed 0.2 and be more than twice both green and blue. (0.8, 0.3, 0.1)
            // passes, while (0.5, 0.3, 0) fails because 0.5 < 0.6.
            return color.r > 0.2f && color.r > color.g * 2f && color.r > color.b * 2f;
        }

        private static bool Contains(string value, string pattern)
        {
            // A null or empty value never matches.
            return !string.IsNullOrEmpty(value) && value.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
