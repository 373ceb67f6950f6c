/*
 * Debug hotkeys that put items straight into the player's inventory. F11 grants one of each listed
 * equipment piece, and F12 grants a stack of crafting resources. Both grant tables are built once,
 * when the class initializes, from the equipment, armor and station definitions. Each grant looks
 * the item up by name in ItemManager, copies it with the requested amount, hands the copy to
 * InventoryUI and logs through the caller's delegates.
 */
namespace MoreMod
{
    using System;
    using System.Collections.Generic;

    public static class MoreDebugHotkeys
    {
        public const bool EnabledByDefault = false;
        public const string ConfigSection = "Debug";
        public const string ConfigKey = "EnableDebugHotkeys";
        public const UnityEngine.KeyCode GrantEquipmentKey = UnityEngine.KeyCode.F11;
        public const UnityEngine.KeyCode GrantCraftingResourcesKey = UnityEngine.KeyCode.F12;

        public static readonly Dictionary<string, int> EquipmentGrantItems = BuildEquipmentGrantItems();
        public static readonly Dictionary<string, int> CraftingResourceGrantItems = BuildCraftingResourceGrantItems();

        /// <summary>
        /// GetKeyDown is true only on the frame a key goes down, so this must be called every frame
        /// and grants once per press. Either log delegate may be null.
        /// </summary>
        public static void Update(Action<string> logInfo, Action<string> logWarning)
        {
            if (UnityEngine.Input.GetKeyDown(GrantEquipmentKey))
            {
                GrantEquipment(logInfo, logWarning);
            }

            if (UnityEngine.Input.GetKeyDown(GrantCraftingResourcesKey))
            {
                GrantCraftingResources(logInfo, logWarning);
            }
        }

        private static void GrantEquipment(Action<string> logInfo, Action<string> logWarning)
        {
            foreach (var entry in EquipmentGrantItems)
            {
                GrantItem(entry.Key, entry.Value, logWarning);
            }

            Log(logInfo, "Granted mORE and Obamium test equipment.");
        }

        private static void GrantCraftingResources(Action<string> logInfo, Action<string> logWarning)
        {
            foreach (var entry in CraftingResourceGrantItems)
            {
                GrantItem(entry.Key, entry.Value, logWarning);
            }

            Log(logInfo, "Granted mORE and Obamium crafting resources.");
        }

        private static void GrantItem(string itemName, int amount, Action<string> logWarning)
        {
            var item = FindItem(itemName);
            // An item ItemManager does not know, or a missing ItemManager, is logged and skipped,
            // so one bad entry does not stop the rest of the grant.
            if (item == null)
            {
                Log(logWarning, "Could not grant missing item: " + itemName + ".");
                return;
            }

            AddItemToInventory(item, amount, logWarning);
        }

        private static InventoryItem FindItem(string itemName)
        {
            return ItemManager.Instance == null ? null : ItemManager.Instance.GetItemByName(itemName);
        }

        private static void AddItemToInventory(InventoryItem item, int amount, Action<string> logWarning)
        {
            if (InventoryUI.Instance == null)
            {
                Log(logWarning, "Could not grant item because InventoryUI is not ready.");
                return;
            }

            // A new InventoryItem instance carries the amount, and that instance, not the
            // ItemManager's template object, goes into the inventory.
            var copy = UnityEngine.ScriptableObject.CreateInstance<InventoryItem>();
            copy.Copy(item, amount);
            var leftover = InventoryUI.Instance.AddItemToInventory(copy);
            // A positive return is the number of items that did not fit; it is only logged, not
            // retried.
            if (leftover > 0)
            {
                Log(logWarning, "Inventory did not have room for " + leftover + " " + item.name + ".");
            }
        }

        private static Dictionary<string, int> BuildCraftingResourceGrantItems()
        {
            // Keys are case-insensitive, so requirements spelled "Obamium Bar" add onto the seeded
            // "Obamium bar" entry.
            var resourceAmounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                ["Obamium bar"] = 10,
                ["Dark Oak Wood"] = 20,
                ["Bark"] = 10,
            };

            foreach (var equipment in MoreEquipmentDefinitions.All)
            {
                foreach (var requirement in equipment.RequiredItems)
                {
                    // Sums every recipe's need so one press can craft each item once. TryGetValue
                    // leaves 0 for a new key, so two recipes needing 3 Titanium Bar each give 6.
                    resourceAmounts.TryGetValue(requirement.Key, out var currentAmount);
                    resourceAmounts[requirement.Key] = currentAmount + requirement.Value;
                }
            }

            foreach (var station in MoreStationDefinitions.All)
            {
                foreach (var requirement in station.RequiredItems)
                {
                    resourceAmounts.TryGetValue(requirement.Key, out var currentAmount);
                    resourceAmounts[requirement.Key] = currentAmount + requirement.Value;
                }
            }

            // Sets a floor of 40 but keeps a larger summed need, so a sum of 52 stays 52.
            resourceAmounts["Titanium Bar"] = Math.Max(
                resourceAmounts.ContainsKey("Titanium Bar") ? resourceAmounts["Titanium Bar"] : 0,
                40);
            resourceAmounts["Obsidian Bar"] = Math.Max(
                resourceAmounts.ContainsKey("Obsidian Bar") ? resourceAmounts["Obsidian Bar"] : 0,
                40);
            // Unlike the entries around it, this one is set outright and replaces any summed
            // amount.
            resourceAmounts["Obsidian Ore"] = 20;
            resourceAmounts["Ebony Wood"] = Math.Max(
                resourceAmounts.ContainsKey("Ebony Wood") ? resourceAmounts["Ebony Wood"] : 0,
                40);
            resourceAmounts[MoreDefinitions.BobsHeartName] = Math.Max(
                resourceAmounts.ContainsKey(MoreDefinitions.BobsHeartName) ? resourceAmounts[MoreDefinitions.BobsHeartName] : 0,
                2);
            return resourceAmounts;
        }

        private static Dictionary<string, int> BuildEquipmentGrantItems()
        {
            var equipmentAmounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                ["Obamium Pickaxe"] = 1,
                ["Obamium Axe"] = 1,
            };

            foreach (var equipment in MoreEquipmentDefinitions.All)
            {
                // Gives one of every defined equipment and armor item. The indexer overwrites
                // duplicate names instead of throwing.
                equipmentAmounts[equipment.ItemName] = 1;
            }

            foreach (var armor in MoreArmorDefinitions.All)
            {
                equipmentAmounts[armor.ItemName] = 1;
            }

            return equipmentAmounts;
        }

        private static void Log(Action<string> log, string message)
        {
            if (log != null)
            {
                // Every message gets the [mORE] prefix.
                log("[mORE] " + message);
            }
        }
    }
}
