/*
 * Maps item display names to icon image file names and gives a per-item icon scale. The name
 * lookup ignores letter case and returns null for names it does not list. The scale check is
 * separate from the file table, so an item can have a scale without having an icon file.
 */
using System;
using System.Collections.Generic;

namespace MuckExpansionPack
{
    public static class MuckPackCustomIconPolicy
    {
        /// <summary>
        /// The comparer makes lookups ignore case, so "rune bar" and "RUNE BAR" both resolve to
        /// "rune_bar.png". Keys must stay unique under that comparison, or the initializer throws
        /// when the class is first used.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> IconFilesByItemName =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Black Lung", "black_lung.png" },
                { "Blast Furnace", "blast_furnace.png" },
                { "Bob's Heart", "bobs_heart.png" },
                { "Charizard's Arch Nemesis", "charizards_arch_nemisis.png" },
                { "Dark Anvil", "dark_anvil.png" },
                { "Dark Torch", "dark_torch_icon.png" },
                { "Adamantite Shield", "adamantite_shield.png" },
                { "Dragon Axe", "dragon_axe.png" },
                { "Dragon Bar", "dragon_bar.png" },
                { "Dragon Boots", "dragon_boots.png" },
                { "Dragon Chestplate", "dragon_chestplate.png" },
                { "Dragon Helmet", "dragon_helmet.png" },
                { "Dragon Pants", "dragon_pants.png" },
                { "Dragon Pickaxe", "dragon_pickaxe.png" },
                { "Dragon Sword", "dragon_sword.png" },
                { "Dragon Shield", "dragon_shield.png" },
                { "Ebony Wood", "ebony_wood.png" },
                { "Mithril Shield", "mithril_shield.png" },
                { "Obamium Axe", "obamium_axe.png" },
                { "Obamium Pickaxe", "obamium_pickaxe.png" },
                { "Obamium Shield", "obamium_shield.png" },
                { "Obsidian Bar", "obsidian_bar.png" },
                { "Obsidian Boots", "obsidian_boots.png" },
                { "Obsidian Chestplate", "obsidian_chestpiece.png" },
                { "Obsidian Helmet", "obsidian_helmet.png" },
                { "Obsidian Ore", "obsidian_ore.png" },
                { "Obsidian Pants", "obsidian_pants.png" },
                { "Rune Axe", "rune_axe.png" },
                { "Rune Bar", "rune_bar.png" },
                { "Rune Boots", "rune_boots.png" },
                { "Rune Chestplate", "rune_chestplate.png" },
                { "Rune Helmet", "rune_helmet.png" },
                { "Rune Pants", "rune_pants.png" },
                { "Rune Pickaxe", "rune_pickaxe.png" },
                { "Rune Shield", "rune_shield.png" },
                { "Rune Sword", "rune_sword.png" },
                { "Scuba Gear", "scuba_mask.png" },
                { "Titanium Bar", "titanium_bar.png" },
                { "Titanium Boots", "titanium_boots.png" },
                { "Titanium Chestplate", "titanium_chestpiece.png" },
                { "Titanium Helmet", "titanium_helmet.png" },
                { "Titanium Pants", "titanium_pants.png" }
            };

        /// <summary>
        /// Returns null for any name not in the table, so callers must check for null before
        /// loading a file. A null itemName makes the dictionary lookup throw ArgumentNullException
        /// instead of returning null.
        /// </summary>
        public static string GetIconFileName(string itemName)
        {
            return IconFilesByItemName.TryGetValue(itemName, out string fileName) ? fileName : null;
        }

        /// <summary>
        /// Only "Runite Ore" (any letter case) gets 0.85, and every other name, including null,
        /// gets 1. This name has no entry in the icon table above.
        /// </summary>
        public static float GetIconScale(string itemName)
        {
            return string.Equals(itemName, "Runite Ore", StringComparison.OrdinalIgnoreCase)
                ? 0.85f
                : 1f;
        }
    }
}
