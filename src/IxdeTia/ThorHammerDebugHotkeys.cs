/*
 * Grants items to the player from keyboard shortcuts: F7 gives the hammer's ingredients, F8 the
 * hammer itself, F9 one of each craftable gem tool, and F10 those tools' combined ingredients.
 * Update must run every frame, because Input.GetKeyDown is true only in the frame a key goes down.
 * Each grant looks the item up by name through ItemManager and adds a new item holding the
 * requested amount through InventoryUI. Messages go to the caller's optional log callbacks. The
 * grant lists are built once, when the class is first used.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxdeTia {
    public static class ThorHammerDebugHotkeys {
        /// <summary>
        /// These name the setting and default for turning the hotkeys on; nothing in this class
        /// reads them.
        /// </summary>
        public const bool EnabledByDefault = false;
        public const string ConfigSection = "Debug";
        public const string ConfigKey = "EnableDebugHotkeys";
        public const KeyCode GrantIngredientsKey = KeyCode.F7;
        public const KeyCode GrantHammerKey = KeyCode.F8;
        public const KeyCode GrantGemToolsKey = KeyCode.F9;
        public const KeyCode GrantGemToolIngredientsKey = KeyCode.F10;
        /// <summary>
        /// Copied from the hammer's recipe when the class initializes, so later changes to
        /// RequiredItems do not reach this dictionary.
        /// </summary>
        public static readonly Dictionary<string, int> IngredientGrantItems = new Dictionary<string, int>(ThorHammerDefinition.RequiredItems);
        public static readonly Dictionary<string, int> GemToolGrantItems = BuildGemToolGrantItems();
        public static readonly Dictionary<string, int> GemToolIngredientGrantItems = BuildGemToolIngredientGrantItems();

        /// <summary>
        /// Each key is checked independently in a fixed order, so pressing several keys in one
        /// frame runs every matching grant.
        /// </summary>
        public static void Update(Action<string> logInfo, Action<string> logWarning) {
            if (Input.GetKeyDown(GrantIngredientsKey)) {
                GrantIngredients(logInfo, logWarning);
            }

            if (Input.GetKeyDown(GrantHammerKey)) {
                GrantThorHammer(logInfo, logWarning);
            }

            if (Input.GetKeyDown(GrantGemToolsKey)) {
                GrantGemTools(logInfo, logWarning);
            }

            if (Input.GetKeyDown(GrantGemToolIngredientsKey)) {
                GrantGemToolIngredients(logInfo, logWarning);
            }
        }

        private static void GrantIngredients(Action<string> logInfo, Action<string> logWarning) {
            foreach (KeyValuePair<string, int> requirement in IngredientGrantItems) {
                GrantItem(requirement.Key, requirement.Value, logWarning);
            }

            Log(logInfo, "Granted Captain Bolt crafting ingredients.");
        }

        private static void GrantThorHammer(Action<string> logInfo, Action<string> logWarning) {
            // Uses the instance cached at registration and falls back to a name lookup. Both are
            // null if InitAllItems has not yet run.
            InventoryItem hammer = ThorHammerItemRegistrar.ThorHammer ?? FindItem(ThorHammerDefinition.ItemName);
            if (hammer == null) {
                Log(logWarning, "Could not grant Captain Bolt because it has not been registered yet.");
                return;
            }

            AddItemToInventory(hammer, 1, logWarning);
            Log(logInfo, "Granted Captain Bolt.");
        }

        private static void GrantGemTools(Action<string> logInfo, Action<string> logWarning) {
            foreach (KeyValuePair<string, int> item in GemToolGrantItems) {
                GrantItem(item.Key, item.Value, logWarning);
            }

            Log(logInfo, "Granted gem weapons and tools.");
        }

        private static void GrantGemToolIngredients(Action<string> logInfo, Action<string> logWarning) {
            foreach (KeyValuePair<string, int> ingredient in GemToolIngredientGrantItems) {
                GrantItem(ingredient.Key, ingredient.Value, logWarning);
            }

            Log(logInfo, "Granted gem weapons and tools crafting ingredients.");
        }

        /// <summary>
        /// A missing item is reported and skipped, so the rest of the list is still granted.
        /// </summary>
        private static void GrantItem(string itemName, int amount, Action<string> logWarning) {
            InventoryItem item = FindItem(itemName);
            if (item == null) {
                Log(logWarning, "Could not grant missing item: " + itemName + ".");
                return;
            }

            AddItemToInventory(item, amount, logWarning);
        }

        private static InventoryItem FindItem(string itemName) {
            if (ItemManager.Instance == null) {
                return null;
            }

            return ItemManager.Instance.GetItemByName(itemName);
        }

        /// <summary>
        /// Passes a new InventoryItem holding the amount rather than the registered item itself.
        /// The return value is the amount that did not fit: granting 10 with room for 6 logs 4.
        /// </summary>
        private static void AddItemToInventory(InventoryItem item, int amount, Action<string> logWarning) {
            if (InventoryUI.Instance == null) {
                Log(logWarning, "Could not grant item because InventoryUI is not ready.");
                return;
            }

            InventoryItem amountedItem = ScriptableObject.CreateInstance<InventoryItem>();
            amountedItem.Copy(item, amount);
            int leftoverAmount = InventoryUI.Instance.AddItemToInventory(amountedItem);
            if (leftoverAmount > 0) {
                Log(logWarning, "Inventory did not have room for " + leftoverAmount + " " + item.name + ".");
            }
        }

        /// <summary>
        /// A null callback is allowed and silences that log level.
        /// </summary>
        private static void Log(Action<string> log, string message) {
            if (log != null) {
                log("[GemWeapons] " + message);
            }
        }

        /// <summary>
        /// Sums requirements across all craftable tools, so two tools that each need 3 of the same
        /// item give 6.
        /// </summary>
        private static Dictionary<string, int> BuildGemToolIngredientGrantItems() {
            Dictionary<string, int> ingredients = new Dictionary<string, int>();
            foreach (GemToolDefinition definition in GemToolDefinitions.All) {
                if (!definition.Craftable) {
                    continue;
                }

                foreach (KeyValuePair<string, int> requirement in definition.RequiredItems) {
                    int currentAmount;
                    ingredients.TryGetValue(requirement.Key, out currentAmount);
                    ingredients[requirement.Key] = currentAmount + requirement.Value;
                }
            }

            return ingredients;
        }

        /// <summary>
        /// One of each craftable tool. Duplicate item names collapse into a single entry.
        /// </summary>
        private static Dictionary<string, int> BuildGemToolGrantItems() {
            Dictionary<string, int> items = new Dictionary<string, int>();
            foreach (GemToolDefinition definition in GemToolDefinitions.All) {
                if (!definition.Craftable) {
                    continue;
                }

                items[definition.ItemName] = 1;
            }

            return items;
        }
    }
}
