/*
 * Harmony patches remove or reprice loot by item name. After the woodman's trade list is built, a
 * postfix walks it and, for each item's name, either drops the trade or overwrites its price.
 * Before a chest is initialized, a prefix strips matching items from the list it receives.
 * MuckPackLootBalancePolicy holds the name sets, all compared case-insensitively, and also treats
 * any name that MuckPackShieldDefinitions.Get returns a definition for as removable.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MuckExpansionPack
{
    // High-tier gear, materials and special items are removed or repriced in villager and random-chest inventories.
    [HarmonyPatch]
    internal static class MuckPackLootBalancePatches
    {
        [HarmonyPatch(typeof(WoodmanTrades), "GetTrades")]
        [HarmonyPostfix]
        private static void GetTradesPostfix(float priceMultiplier, ref List<WoodmanTrades.Trade> __result)
        {
            // Lists built with a multiplier below 0.99 are returned unchanged, so removal and
            // repricing apply only at a multiplier of about 1 or more.
            if (__result == null || priceMultiplier < 0.99f) return;

            // Iterating from the end lets RemoveAt drop an entry without shifting the indices
            // still to be visited.
            for (int index = __result.Count - 1; index >= 0; index--)
            {
                WoodmanTrades.Trade trade = __result[index];
                // A null trade or a trade with no item gives a null name, which the policy never
                // removes or reprices, so trade.price is never touched for a null trade.
                string tradeItemName = trade?.item != null ? trade.item.name : null;
                if (MuckPackLootBalancePolicy.ShouldRemoveVillagerBuyOffer(tradeItemName))
                {
                    __result.RemoveAt(index);
                    continue;
                }

                // The override replaces the price outright: an Adamantite Sword trade becomes 75
                // whatever the multiplier produced.
                int? priceOverride = MuckPackLootBalancePolicy.GetVillagerBuyPriceOverride(tradeItemName);
                if (priceOverride.HasValue) trade.price = priceOverride.Value;
            }
        }

        [HarmonyPatch(typeof(Chest), "InitChest")]
        [HarmonyPrefix]
        private static void InitChestPrefix(List<InventoryItem> items)
        {
            // As a prefix, this runs before the original method and filters the caller's list in
            // place. Null entries are kept.
            if (items == null) return;

            items.RemoveAll(item =>
                item != null && MuckPackLootBalancePolicy.ShouldRemoveRandomChestLoot(item.name));
        }
    }

    public static class MuckPackLootBalancePolicy
    {
        /// <summary>
        /// Lookups ignore case, so "obamium ore" and "Obamium Ore" both match the "Obamium ore"
        /// entry.
        /// </summary>
        private static readonly HashSet<string> RemovedVillagerBuyOffers = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "Adamantite Ore",
            "Obamium ore", "Obamium bar",
            "Ancient Bow",
            "Rune Sword", "Rune Pickaxe", "Rune Axe",
            "Dragon Sword", "Dragon Pickaxe", "Dragon Axe",
            "Obamium Pickaxe", "Obamium Axe",
            "Red Gem Sword", "Charizard's Arch Nemesis",
            "Green Gem Obamium Pickaxe", "Pink Gem Obamium Axe",
            "Green Gem Pickaxe", "Pink Gem Axe",
            "Pop's Pick", "Pink Pony Axe", "Captain Bolt",
            "Rune Helmet", "Rune Chestplate", "Rune Pants", "Rune Boots",
            "Dragon Helmet", "Dragon Chestplate", "Dragon Pants", "Dragon Boots",
            "Titanium Helmet", "Titanium Chestplate", "Titanium Pants", "Titanium Boots",
            "Obsidian Helmet", "Obsidian Chestplate", "Obsidian Pants", "Obsidian Boots",
            "Titanium Ore", "Titanium Bar",
            "Runite Ore", "Rune Bar",
            "Dragon Ore", "Dragon Bar",
            "Obsidian Ore", "Obsidian Bar",
            "Bob's Heart", "Black Lung", "Portal Key",
            "Scuba Gear", "Blast Furnace", "Dark Anvil", "Ebony Wood"
        };

        // Adamantite gear is sold for 75 gold, Mithril gear for 40 gold.
        private static readonly Dictionary<string, int> VillagerBuyPriceOverrides =
            new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["Adamantite Sword"] = 75,
                ["Adamantite Pickaxe"] = 75,
                ["Adamantite Axe"] = 75,
                ["Mithril Sword"] = 40,
                ["Mithril Pickaxe"] = 40,
                ["Mithril Axe"] = 40,
            };

        /// <summary>
        /// Differs from the villager set: Adamantite Ore, Obamium ore and Obamium bar are not
        /// listed here, so chests can still hold them.
        /// </summary>
        private static readonly HashSet<string> RemovedRandomChestLoot = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            // Rune and Dragon gear are removed; Rune Bow is retained.
            "Rune Sword", "Rune Pickaxe", "Rune Axe",
            "Dragon Sword", "Dragon Pickaxe", "Dragon Axe",
            "Obamium Pickaxe", "Obamium Axe",
            "Red Gem Sword", "Charizard's Arch Nemesis",
            "Green Gem Obamium Pickaxe", "Pink Gem Obamium Axe",
            "Green Gem Pickaxe", "Pink Gem Axe", "Pop's Pick",
            "Pink Pony Axe", "Ancient Bow", "Captain Bolt",
            // Runite and Dragon materials are removed.
            "Runite Ore", "Rune Bar", "Dragon Ore", "Dragon Bar",
            // High-tier armor is removed.
            "Rune Helmet", "Rune Chestplate", "Rune Pants", "Rune Boots",
            "Dragon Helmet", "Dragon Chestplate", "Dragon Pants", "Dragon Boots",
            "Titanium Helmet", "Titanium Chestplate", "Titanium Pants", "Titanium Boots",
            "Obsidian Helmet", "Obsidian Chestplate", "Obsidian Pants", "Obsidian Boots",
            "Titanium Ore", "Titanium Bar", "Obsidian Ore", "Obsidian Bar",
            "Bob's Heart", "Black Lung", "Portal Key",
            "Scuba Gear", "Blast Furnace", "Dark Anvil", "Ebony Wood"
        };

        public static bool ShouldRemoveVillagerBuyOffer(string itemName)
        {
            // Null or empty names are never removed. Otherwise a name matches if it is in the set
            // or MuckPackShieldDefinitions.Get returns a non-null result for it.
            return !string.IsNullOrEmpty(itemName) &&
                (RemovedVillagerBuyOffers.Contains(itemName) || MuckPackShieldDefinitions.Get(itemName) != null);
        }

        public static int GetVillagerBuyPriceMultiplier(string itemName)
        {
            // Returns 1 for every name, null included.
            return 1;
        }

        public static int? GetVillagerBuyPriceOverride(string itemName)
        {
            // Null, empty or unlisted names give null, which the patch reads as keeping the
            // existing price. "mithril axe" gives 40.
            return !string.IsNullOrEmpty(itemName) && VillagerBuyPriceOverrides.TryGetValue(itemName, out int price)
                ? price : null;
        }

        public static bool ShouldRemoveRandomChestLoot(string itemName)
        {
            // Same rule as the villager check but against the chest set, so shield items are
            // dropped from both trades and chests.
            return !string.IsNullOrEmpty(itemName) &&
                (RemovedRandomChestLoot.Contains(itemName) || MuckPackShieldDefinitions.Get(itemName) != null);
        }

        public static bool ShouldRemoveChefBuyOffer(string itemName)
        {
            // Returns false for every name, so no chef offer is marked for removal.
            return false;
        }
    }
}
