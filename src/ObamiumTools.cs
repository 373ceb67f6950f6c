/*
 * Adds extra tool items to the game's item catalog and anvil crafting menu through Harmony
 * postfixes, and gives them recolored materials. After ItemManager.InitAllItems runs, each
 * definition in ObamiumToolDefinitions.All is applied either to a same-named item already in
 * allItems or to a new copy of its base item with a fresh id, and the result is remembered in a
 * shared name-keyed dictionary. When a CraftingUI wakes, those remembered items go into its
 * "Tools" tab, or else into a tab already holding anvil-made items of the same type, and that tab
 * is re-sorted. Stats scale from the base item, and ObamiumToolMaterials builds the material by
 * recoloring the base texture pixel by pixel with ObamiumToolVisualPolicy. The crafting step
 * depends on registration having run first; with an empty dictionary it adds nothing.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ObamiumToolsMod
{
    [HarmonyPatch]
    internal static class ObamiumToolItemRegistrar
    {
        /// <summary>
        /// Keyed by definition item name, ignoring case, and read by both postfixes. Registering
        /// the same name again overwrites its entry, so a tool is never offered twice from here.
        /// </summary>
        private static readonly Dictionary<string, InventoryItem> RegisteredItems =
            new Dictionary<string, InventoryItem>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns early when the catalog is absent or empty, because name lookups and id
        /// allocation both need it.
        /// </summary>
        [HarmonyPatch(typeof(ItemManager), "InitAllItems")]
        [HarmonyPostfix]
        private static void RegisterTools()
        {
            ItemManager itemManager = ItemManager.Instance;
            if (itemManager == null || itemManager.allItems == null || itemManager.allItems.Count == 0)
            {
                return;
            }

            foreach (ObamiumToolDefinition definition in ObamiumToolDefinitions.All)
            {
                RegisterTool(definition);
            }
        }

        /// <summary>
        /// If Awake runs before any tool was registered, the dictionary is empty and the tabs stay
        /// unchanged.
        /// </summary>
        [HarmonyPatch(typeof(CraftingUI), "Awake")]
        [HarmonyPostfix]
        private static void AddToolsToAnvilCrafting(CraftingUI __instance)
        {
            if (__instance == null || __instance.tabs == null || RegisteredItems.Count == 0)
            {
                return;
            }

            foreach (InventoryItem item in RegisteredItems.Values)
            {
                AddToMatchingAnvilTab(__instance, item);
            }
        }

        private static void RegisterTool(ObamiumToolDefinition definition)
        {
            InventoryItem existing = FindItem(definition.ItemName);
            InventoryItem baseItem = FindItem(definition.BaseItemName);
            InventoryItem station = FindItem(definition.StationName);
            InventoryItem.CraftRequirement[] requirements = BuildRequirements(definition);

            // An item already carrying the definition's name is updated in place rather than added
            // again, so repeated InitAllItems calls do not grow the catalog. Without a base item
            // no stats can be derived, so the item is only recorded as it is.
            if (existing != null)
            {
                if (baseItem == null)
                {
                    Debug.LogWarning($"[ObamiumTools] Found existing {definition.ItemName} but could not normalize it because base item {definition.BaseItemName} was missing.");
                    RegisteredItems[definition.ItemName] = existing;
                    return;
                }

                ApplyToolDefinition(existing, baseItem, station, requirements, definition);
                RegisteredItems[definition.ItemName] = existing;
                Debug.Log($"[ObamiumTools] Normalized existing {definition.ItemName} to tier {definition.Tier} without registering a duplicate.");
                return;
            }

            // BuildRequirements drops names it cannot resolve, so an array shorter than
            // RequiredItems means at least one ingredient was missing.
            if (baseItem == null || station == null || requirements.Length != definition.RequiredItems.Count)
            {
                Debug.LogWarning($"[ObamiumTools] Could not add {definition.ItemName} because a base item, Anvil, or requirement was missing.");
                return;
            }

            ItemManager itemManager = ItemManager.Instance;
            InventoryItem obamiumTool = ScriptableObject.CreateInstance<InventoryItem>();
            // Starts from the base item's data, then overrides the name, the id and the stack
            // fields.
            obamiumTool.Copy(baseItem, definition.CraftAmount);
            obamiumTool.name = definition.ItemName;
            obamiumTool.description = definition.Description;
            // The new id is one above the largest key, e.g. keys {1, 5, 42} give 43;
            // DefaultIfEmpty(-1) would yield 0 for an empty catalog.
            obamiumTool.id = itemManager.allItems.Keys.DefaultIfEmpty(-1).Max() + 1;
            obamiumTool.amount = 1;
            obamiumTool.max = 1;
            obamiumTool.stackable = false;
            ApplyToolDefinition(obamiumTool, baseItem, station, requirements, definition);

            itemManager.allItems.Add(obamiumTool.id, obamiumTool);
            // allScriptableItems is an array, so it is rebuilt with the new item appended.
            itemManager.allScriptableItems = itemManager.allScriptableItems
                .Concat(new[] { obamiumTool })
                .ToArray();

            RegisteredItems[definition.ItemName] = obamiumTool;
            Debug.Log($"[ObamiumTools] Added craftable item: {obamiumTool.name} (id {obamiumTool.id}).");
        }

        private static void ApplyToolDefinition(
            InventoryItem tool,
            InventoryItem baseItem,
            InventoryItem station,
            InventoryItem.CraftRequirement[] requirements,
            ObamiumToolDefinition definition)
        {
            tool.description = definition.Description;
            tool.max = 1;
            tool.stackable = false;
            // Recipe fields are set only when the anvil and every ingredient resolved; otherwise
            // the item keeps whatever recipe fields it already had.
            tool.craftable = station != null && requirements.Length == definition.RequiredItems.Count;
            tool.unlockWithFirstRequirementOnly = false;
            if (tool.craftable)
            {
                tool.requirements = requirements;
                tool.craftAmount = definition.CraftAmount;
                tool.stationRequirement = station;
            }

            // Base damage times StatMultiplier, rounded up, but always at least one above the
            // base. Base 10 with multiplier 1.25 gives ceil(12.5) = 13; base 4 with multiplier 1.0
            // gives max(4, 5) = 5.
            tool.attackDamage = Math.Max(
                (int)Math.Ceiling(baseItem.attackDamage * definition.StatMultiplier),
                baseItem.attackDamage + 1);
            tool.resourceDamage = Math.Max(
                (int)Math.Ceiling(baseItem.resourceDamage * definition.StatMultiplier),
                baseItem.resourceDamage + 1);
            tool.tier = definition.Tier;
            // A new material and texture are built on every call, including each time an existing
            // item is normalized.
            tool.material = ObamiumToolMaterials.CreateObamiumMaterial(
                baseItem.material,
                FindItem(definition.ColorSourceItemName));
            tool.sprite = baseItem.sprite;
            tool.mesh = baseItem.mesh;
            tool.rarity = InventoryItem.ItemRarity.Epic;
            tool.swingFx = true;
        }

        /// <summary>
        /// Turns name and amount pairs into craft requirements, logging and skipping unknown names.
        /// The caller detects any gap by comparing lengths.
        /// </summary>
        private static InventoryItem.CraftRequirement[] BuildRequirements(ObamiumToolDefinition definition)
        {
            List<InventoryItem.CraftRequirement> requirements = new List<InventoryItem.CraftRequirement>();
            foreach (KeyValuePair<string, int> required in definition.RequiredItems)
            {
                InventoryItem requirementItem = FindItem(required.Key);
                if (requirementItem == null)
                {
                    Debug.LogWarning($"[ObamiumTools] Missing {definition.ItemName} requirement item: {required.Key}");
                    continue;
                }

                requirements.Add(new InventoryItem.CraftRequirement
                {
                    item = requirementItem,
                    amount = required.Value
                });
            }

            return requirements.ToArray();
        }

        /// <summary>
        /// Tries the tab labelled "Tools" first. A false result, whether that tab is missing or
        /// already holds the item, leads to the fallback scan.
        /// </summary>
        private static void AddToMatchingAnvilTab(CraftingUI craftingUi, InventoryItem item)
        {
            int toolsTabIndex = FindTabIndexByName(craftingUi, "Tools");
            if (toolsTabIndex >= 0 && AddItemToTab(craftingUi.tabs[toolsTabIndex], item))
            {
                Debug.Log($"[ObamiumTools] Added {item.name} to anvil crafting.");
                return;
            }

            // The first tab in array order that lacks the item and already holds an anvil item of
            // the same type receives it; at most one tab is changed here.
            foreach (CraftingUI.Tab tab in craftingUi.tabs)
            {
                if (tab == null || tab.items == null ||
                    tab.items.Any(existing => existing != null && existing.id == item.id))
                {
                    continue;
                }

                if (!LooksLikeMatchingAnvilTab(tab, item.type))
                {
                    continue;
                }

                tab.items = SortItems(tab.items.Concat(new[] { item }));
                Debug.Log($"[ObamiumTools] Added {item.name} to anvil crafting.");
                return;
            }
        }

        private static bool AddItemToTab(CraftingUI.Tab tab, InventoryItem item)
        {
            if (tab == null || tab.items == null || item == null ||
                tab.items.Any(existing => existing != null && existing.id == item.id))
            {
                return false;
            }

            tab.items = SortItems(tab.items.Concat(new[] { item }));
            return true;
        }

        /// <summary>
        /// Nulls are removed. Items sort by grid slot, then resource damage, then attack damage,
        /// then name.
        /// </summary>
        private static InventoryItem[] SortItems(IEnumerable<InventoryItem> items)
        {
            return items
                .Where(existing => existing != null)
                .OrderBy(GetNonArmorGridSortKey)
                .ThenBy(existing => existing.resourceDamage)
                .ThenBy(existing => existing.attackDamage)
                .ThenBy(existing => existing.name)
                .ToArray();
        }

        /// <summary>
        /// A sword or pickaxe whose name has a known material word maps to row * 7 + column, so
        /// swords take 0–6 and pickaxes 7–13. A pickaxe named with "Mithril" gets 1 * 7 + 2 = 9.
        /// Other items get 1000 + type * 100, which places them after the grid and groups them by
        /// enum value. Nulls go last.
        /// </summary>
        private static int GetNonArmorGridSortKey(InventoryItem item)
        {
            if (item == null)
            {
                return int.MaxValue;
            }

            int row = GetToolRow(item.type);
            if (row >= 0)
            {
                int column = GetToolColumn(item.name);
                if (column >= 0)
                {
                    return row * 7 + column;
                }
            }

            return 1000 + ((int)item.type * 100);
        }

        private static int GetToolRow(InventoryItem.ItemType type)
        {
            if (type == InventoryItem.ItemType.Sword)
            {
                return 0;
            }

            if (type == InventoryItem.ItemType.Pickaxe)
            {
                return 1;
            }

            return -1;
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins, so a name containing both "Gold"
        /// and "Dragon" gets column 0.
        /// </summary>
        private static int GetToolColumn(string itemName)
        {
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

        private static bool Contains(string value, string pattern)
        {
            return !string.IsNullOrEmpty(value) &&
                value.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Treats the i-th child of tabParent as the label holder for tabs[i]. Only indices present
        /// in both are checked, and the first case-insensitive match wins.
        /// </summary>
        private static int FindTabIndexByName(CraftingUI craftingUi, string tabName)
        {
            if (craftingUi == null || craftingUi.tabs == null || craftingUi.tabParent == null ||
                string.IsNullOrEmpty(tabName))
            {
                return -1;
            }

            int count = Math.Min(craftingUi.tabs.Length, craftingUi.tabParent.childCount);
            for (int i = 0; i < count; i++)
            {
                Transform tabTransform = craftingUi.tabParent.GetChild(i);
                string label = ReadTabLabel(tabTransform);
                if (string.Equals(label, tabName, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Finds the label by type name and reflection, so the code needs no compile-time reference
        /// to TextMeshPro. Inactive children are included, and the first such component with a text
        /// property supplies the label.
        /// </summary>
        private static string ReadTabLabel(Transform tabTransform)
        {
            if (tabTransform == null)
            {
                return null;
            }

            Component[] components = tabTransform.GetComponentsInChildren<Component>(true);
            foreach (Component component in components)
            {
                if (component == null || !string.Equals(component.GetType().Name, "TextMeshProUGUI", StringComparison.Ordinal))
                {
                    continue;
                }

                PropertyInfo textProperty = component.GetType().GetProperty("text");
                if (textProperty != null)
                {
                    return textProperty.GetValue(component, null) as string;
                }
            }

            return null;
        }

        /// <summary>
        /// A tab matches when any of its items has the same type and needs a station named "Anvil",
        /// ignoring case.
        /// </summary>
        private static bool LooksLikeMatchingAnvilTab(CraftingUI.Tab tab, InventoryItem.ItemType type)
        {
            return tab.items.Any(item => item != null &&
                item.type == type &&
                item.stationRequirement != null &&
                string.Equals(item.stationRequirement.name, "Anvil", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Linear search by case-insensitive name that returns the first match in dictionary
        /// enumeration order. It returns null when the manager or its catalog is missing.
        /// </summary>
        private static InventoryItem FindItem(string name)
        {
            if (ItemManager.Instance == null || ItemManager.Instance.allItems == null)
            {
                return null;
            }

            return ItemManager.Instance.allItems
                .Values
                .FirstOrDefault(item => item != null && string.Equals(item.name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    internal static class ObamiumToolMaterials
    {
        /// <summary>
        /// Copies the base material when there is one, and otherwise starts from the Standard
        /// shader. The tint is set to white so the recolored texture shows unchanged, and emission
        /// is added at 0.14 times ToolColor.
        /// </summary>
        public static Material CreateObamiumMaterial(Material fallback, InventoryItem colorSource)
        {
            Material material = fallback != null
                ? new Material(fallback)
                : new Material(Shader.Find("Standard"));
            material.name = "ObamiumToolMaterial";
            // Only a Texture2D main texture can be recolored; anything else gets the procedural
            // fallback.
            material.mainTexture = CreateToolTexture(fallback != null ? fallback.mainTexture as Texture2D : null);
            material.color = Color.white;
            material.SetFloat("_Glossiness", 0.78f);
            material.SetFloat("_Metallic", 0.45f);
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", ObamiumToolVisualPolicy.ToolColor * 0.14f);
            return material;
        }

        /// <summary>
        /// GetPixels throws UnityException on a texture that is not CPU-readable, and the catch
        /// turns that case into the procedural fallback.
        /// </summary>
        private static Texture2D CreateToolTexture(Texture2D sourceTexture)
        {
            if (sourceTexture == null)
            {
                return CreateFallbackToolTexture();
            }

            try
            {
                Color[] sourcePixels = sourceTexture.GetPixels();
                Texture2D texture = new Texture2D(
                    sourceTexture.width,
                    sourceTexture.height,
                    TextureFormat.RGBA32,
                    false);
                texture.name = "ObamiumToolTexture";
                texture.filterMode = sourceTexture.filterMode;
                texture.wrapMode = sourceTexture.wrapMode;

                for (int i = 0; i < sourcePixels.Length; i++)
                {
                    // GetPixels is row-major, so the column is the index modulo the width. It is
                    // normalized from 0 at the left edge to 1 at the right. With width 32, i = 50
                    // gives x = 18 and 18 / 31 ≈ 0.58, the handle threshold.
                    float x = i % sourceTexture.width;
                    float xNormalized = sourceTexture.width <= 1
                        ? 0f
                        : x / (sourceTexture.width - 1f);
                    sourcePixels[i] = ObamiumToolVisualPolicy.RecolorTexturePixel(sourcePixels[i], xNormalized);
                }

                texture.SetPixels(sourcePixels);
                // Uploads the texture without mipmaps and drops the CPU-side copy, so it cannot be
                // read back afterwards.
                texture.Apply(false, true);
                return texture;
            }
            catch (UnityException)
            {
                return CreateFallbackToolTexture();
            }
        }

        /// <summary>
        /// A 16×16 point-filtered texture: the left half is solid ToolColor and the right half is
        /// wood grain.
        /// </summary>
        private static Texture2D CreateFallbackToolTexture()
        {
            Texture2D texture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Repeat;

            for (int y = 0; y < texture.height; y++)
            {
                for (int x = 0; x < texture.width; x++)
                {
                    texture.SetPixel(x, y, ObamiumToolVisualPolicy.CreateFallbackPixel(x, y, texture.width, texture.height));
                }
            }

            texture.Apply(false, true);
            return texture;
        }
    }

    public static class ObamiumToolVisualPolicy
    {
        public static readonly Color ToolColor = new Color(0.82f, 0.18f, 1f, 1f);
        public static readonly Color WoodHandle = new Color(0.58f, 0.43f, 0.25f, 1f);

        /// <summary>
        /// Near-transparent and wood-like pixels are kept. In the right part of the texture (x ≥
        /// 0.58), green or gray pixels become handle shades. Any other green pixel, or any
        /// low-saturation pixel that is not bright, becomes flat ToolColor with its alpha kept; all
        /// remaining pixels are kept.
        /// </summary>
        public static Color RecolorTexturePixel(Color source, float xNormalized)
        {
            if (source.a <= 0.03f)
            {
                return source;
            }

            if (IsWoodLike(source))
            {
                return source;
            }

            if (xNormalized >= 0.58f)
            {
                if (IsAdamantiteGreen(source) || IsMediumNeutral(source))
                {
                    return RecolorHandlePixel(source);
                }
            }

            if (IsAdamantiteGreen(source) || IsLikelyToolHead(source))
            {
                return RecolorFlatToolPixel(source);
            }

            return source;
        }

        public static Color CreateFallbackPixel(int x, int y, int width, int height)
        {
            if (x < width / 2)
            {
                return new Color(ToolColor.r, ToolColor.g, ToolColor.b, 1f);
            }

            // Grain cycles through 13 steps from 0 to 1. For example, x = 9 and y = 2 give (27 +
            // 22) % 13 = 10, so grain = 10 / 12 ≈ 0.83.
            float grain = ((x * 3 + y * 11) % 13) / 12f;
            Color handle = Color.Lerp(WoodHandle * 0.78f, WoodHandle * 1.20f, grain);
            // Multiplying a Color by a float also scales alpha, so alpha is reset to fully opaque.
            handle.a = 1f;
            return handle;
        }

        private static Color RecolorFlatToolPixel(Color source)
        {
            return new Color(ToolColor.r, ToolColor.g, ToolColor.b, source.a);
        }

        private static Color RecolorHandlePixel(Color source)
        {
            // The clamped luminance picks a shade between 0.82× and 1.26× WoodHandle, so darker
            // source pixels give darker wood. Alpha is restored afterwards because the scaling
            // changed it.
            float luminance = Mathf.Clamp01(GetLuminance(source));
            Color recolored = Color.Lerp(WoodHandle * 0.82f, WoodHandle * 1.26f, luminance);
            recolored.a = source.a;
            return recolored;
        }

        /// <summary>
        /// Green must exceed red by 12% and blue by 2%, and be above 0.18.
        /// </summary>
        private static bool IsAdamantiteGreen(Color pixel)
        {
            return pixel.a > 0.05f &&
                pixel.g > pixel.r * 1.12f &&
                pixel.g > pixel.b * 1.02f &&
                pixel.g > 0.18f;
        }

        private static bool IsLikelyToolHead(Color pixel)
        {
            float max = Mathf.Max(pixel.r, Mathf.Max(pixel.g, pixel.b));
            float min = Mathf.Min(pixel.r, Mathf.Min(pixel.g, pixel.b));
            // Saturation is computed as (max − min) / max, with near-black treated as 0 to avoid
            // dividing by zero. For (0.5, 0.45, 0.4), saturation is 0.2 and luminance is about
            // 0.457, so the pixel counts as a tool head.
            float saturation = max <= 0.001f ? 0f : (max - min) / max;
            return pixel.a > 0.05f && saturation < 0.34f && GetLuminance(pixel) < 0.68f;
        }

        private static bool IsMediumNeutral(Color pixel)
        {
            float max = Mathf.Max(pixel.r, Mathf.Max(pixel.g, pixel.b));
            float min = Mathf.Min(pixel.r, Mathf.Min(pixel.g, pixel.b));
            // Gray means a channel spread under 0.12 and luminance under 0.64.
            return pixel.a > 0.05f && (max - min) < 0.12f && GetLuminance(pixel) < 0.64f;
        }

        /// <summary>
        /// Red must exceed green and green must exceed blue, each by 12%, with red above 0.18. For
        /// example, (0.6, 0.45, 0.3) passes and is left unrecolored.
        /// </summary>
        private static bool IsWoodLike(Color pixel)
        {
            return pixel.a > 0.05f &&
                pixel.r > pixel.g * 1.12f &&
                pixel.g > pixel.b * 1.12f &&
                pixel.r > 0.18f;
        }

        /// <summary>
        /// A weighted brightness that weighs green most and blue least.
        /// </summary>
        private static float GetLuminance(Color pixel)
        {
            return pixel.r * 0.2126f + pixel.g * 0.7152f + pixel.b * 0.0722f;
        }
    }
}
