/*
 * Defines which items each crafting station offers and where each item sits in the station's grid.
 * Anvil and Dark Anvil both show Weapons, Tools and Armor tabs, and only Dark Anvil adds an Armor
 * (S) tab. Every tab is a fixed 7-by-4 grid of item names stored row by row, with blanks for empty
 * cells. Lookups normalize names and map known alternate spellings to one canonical form, so a
 * slot can be found from either a display name or an underscore-style item name.
 */
namespace MoreMod
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class MoreCraftingLayoutPolicy
    {
        /// <summary>
        /// Every grid below must hold Columns × Rows = 28 entries, and a slot index is row * 7 +
        /// column.
        /// </summary>
        public const int Columns = 7;
        public const int Rows = 4;

        /// <summary>
        /// Each row string needs exactly six '|' separators to yield seven cells. For example,
        /// Mithril Shield sits at row 1, column 2, which is index 9.
        /// </summary>
        private static readonly string[] AnvilWeapons = Grid(
            "Gold Sword|Steel Sword|Mithril Sword|Adamantite Sword|Obamium Sword||",
            "||Mithril Shield|Adamantite Shield|Obamium Shield||",
            "||||||",
            "Chunky Hammer|Wyvern Dagger|Chief's Spear|Gronk's Sword|Night Blade||");

        private static readonly string[] DarkWeapons = Grid(
            "Gold Sword|Steel Sword|Mithril Sword|Adamantite Sword|Obamium Sword|Rune Sword|Dragon Sword",
            "||Mithril Shield|Adamantite Shield|Obamium Shield|Rune Shield|Dragon Shield",
            "Chunky Hammer|Wyvern Dagger|Chief's Spear|Gronk's Sword|Night Blade|Captain Bolt|Charizard's Arch Nemesis",
            "||||||");

        private static readonly string[] AnvilTools = Grid(
            "Wood Axe|Gold Axe|Steel Axe|Mithril Axe|Adamantite Axe|Obamium Axe|",
            "Wood Pickaxe|Gold Pickaxe|Steel Pickaxe|Mithril Pickaxe|Adamantite Pickaxe|Obamium Pickaxe|",
            "||||||",
            "||||||");

        private static readonly string[] DarkTools = Grid(
            "Wood Axe|Gold Axe|Steel Axe|Mithril Axe|Adamantite Axe|Obamium Axe|",
            "Wood Pickaxe|Gold Pickaxe|Steel Pickaxe|Mithril Pickaxe|Adamantite Pickaxe|Obamium Pickaxe|",
            "Rune Axe|Dragon Axe|Pink Pony Axe||||",
            "Rune Pickaxe|Dragon Pickaxe|Pop's Pick||||");

        /// <summary>
        /// ArmorGrid builds one row per piece and one column per tier, so Titanium Helmet is index
        /// 5 and Steel Chestplate is index 8.
        /// </summary>
        private static readonly string[] Armor = ArmorGrid(new[]
        {
            "Gold", "Steel", "Mithril", "Adamantite", "Chunkium", "Titanium", "Obamium",
        });

        private static readonly string[] SpecialArmor = Grid(
            "Rune Helmet|Dragon Helmet|Obsidian Helmet|Scuba Gear|||",
            "Rune Chestplate|Dragon Chestplate|Obsidian Chestplate||||",
            "Rune Pants|Dragon Pants|Obsidian Pants||||",
            "Rune Boots|Dragon Boots|Obsidian Boots||||");

        /// <summary>
        /// Keyed by normalized alternate names, with normalized canonical names as values.
        /// </summary>
        private static readonly Dictionary<string, string> Aliases = BuildAliases();

        public static bool IsStation(string station)
        {
            return Equal(station, "Anvil") || Equal(station, "Dark Anvil");
        }

        public static bool IsManagedTab(string tab)
        {
            return Equal(tab, "Weapons")
                || Equal(tab, "Tools")
                || Equal(tab, "Armor")
                || Equal(tab, "Armor (S)");
        }

        public static bool IsTabVisible(string station, string tab)
        {
            // Only Armor (S) is restricted. Any other tab, including an unmanaged one, counts as
            // visible.
            return !Equal(tab, "Armor (S)") || Equal(station, "Dark Anvil");
        }

        public static IReadOnlyList<string> GetSlots(string station, string tab)
        {
            // Unknown stations, hidden tabs and unmanaged tabs all give an empty list, never null.
            if (!IsStation(station) || !IsTabVisible(station, tab))
            {
                return Array.Empty<string>();
            }

            var dark = Equal(station, "Dark Anvil");
            var slots = Equal(tab, "Weapons") ? (dark ? DarkWeapons : AnvilWeapons) :
                        Equal(tab, "Tools") ? (dark ? DarkTools : AnvilTools) :
                        Equal(tab, "Armor") ? Armor :
                        Equal(tab, "Armor (S)") ? SpecialArmor : null;
            // The shared static grid is wrapped read-only so callers cannot write into it.
            return slots == null ? Array.Empty<string>() : Array.AsReadOnly(slots);
        }

        public static int GetSlot(string station, string tab, string item)
        {
            var canonical = CanonicalName(item);
            // Blank grid cells canonicalize to an empty string. This early return stops a null,
            // empty or punctuation-only item from matching the first blank cell.
            if (canonical.Length == 0)
            {
                return -1;
            }

            var slots = GetSlots(station, tab);
            for (var index = 0; index < slots.Count; index++)
            {
                // Both sides are canonicalized, so "Sword_Gold" maps through its alias to
                // "goldsword" and finds Gold Sword at index 0 of either weapons grid.
                if (CanonicalName(slots[index]) == canonical)
                {
                    return index;
                }
            }

            return -1;
        }

        public static bool Allows(string station, string item)
        {
            // Coin is accepted at both stations. Any other item must occupy a slot in a tab
            // visible at that station, so Armor (S) items are refused at the plain Anvil.
            return IsStation(station) && (CanonicalName(item) == CanonicalName("Coin") ||
                new[] { "Weapons", "Tools", "Armor", "Armor (S)" }.Any(tab => GetSlot(station, tab, item) >= 0));
        }

        public static IEnumerable<string> AllRecipeNames
        {
            get
            {
                // Rebuilt on each enumeration from every grid of both stations. Blanks are skipped
                // and case-insensitive duplicates, such as items both anvils share, are removed.
                return new[] { "Anvil", "Dark Anvil" }
                    .SelectMany(station => new[] { "Weapons", "Tools", "Armor", "Armor (S)" }
                        .SelectMany(tab => GetSlots(station, tab)))
                    .Where(name => !string.IsNullOrEmpty(name))
                    .Distinct(StringComparer.OrdinalIgnoreCase);
            }
        }

        public static string CanonicalName(string name)
        {
            var normalized = Normalize(name);
            return Aliases.TryGetValue(normalized, out var canonical) ? canonical : normalized;
        }

        private static string Normalize(string name)
        {
            // Keeps only letters and digits, lowercased, so "Chief's Spear" becomes "chiefsspear";
            // null is treated as empty.
            return new string((name ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        }

        private static bool Equal(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static string[] Grid(params string[] rows)
        {
            return rows.SelectMany(row => row.Split('|')).ToArray();
        }

        private static string[] ArmorGrid(string[] tiers)
        {
            return new[] { "Helmet", "Chestplate", "Pants", "Boots" }
                .SelectMany(piece => tiers.Select(tier => tier + " " + piece))
                .ToArray();
        }

        private static Dictionary<string, string> BuildAliases()
        {
            var result = new Dictionary<string, string>();
            foreach (var tier in new[] { "Gold", "Steel", "Mithril", "Adamantite", "Obamium", "Chunkium" })
            {
                foreach (var weapon in new[] { "Sword", "Axe", "Pickaxe" })
                {
                    // Maps type-first underscore names onto tier-first display names, for example
                    // Pickaxe_Mithril to mithrilpickaxe.
                    result[Normalize(weapon + "_" + tier)] = Normalize(tier + " " + weapon);
                }

                result[Normalize("Hat_" + tier)] = Normalize(tier + " Helmet");
                result[Normalize("Torso_" + tier)] = Normalize(tier + " Chestplate");
                result[Normalize("Legs_" + tier)] = Normalize(tier + " Pants");
                result[Normalize("Boots_" + tier)] = Normalize(tier + " Boots");
            }

            // Names that the loop's pattern does not produce are mapped one by one, including
            // Axe_Adamntite and Torso_Steel 3 exactly as spelled.
            result[Normalize("Axe_Wood")] = Normalize("Wood Axe");
            result[Normalize("Pickaxe_Wood")] = Normalize("Wood Pickaxe");
            result[Normalize("Axe_Adamntite")] = Normalize("Adamantite Axe");
            result[Normalize("Torso_Steel 3")] = Normalize("Steel Chestplate");
            return result;
        }
    }
}
