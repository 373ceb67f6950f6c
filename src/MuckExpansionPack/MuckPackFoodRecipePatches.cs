/*
 * Adjusts food crafting after the game's item list is built and whenever the cauldron UI wakes:
 * any Wheat requirement of the Dough recipe is set to 2, and every item whose name contains "Soup"
 * or "Pie" gets a craft amount of 2. The cauldron patch runs from both hooks, and each pass skips
 * whatever is still null, so a missing UI list or item dictionary does not stop the other.
 * Rewriting the same constants makes repeats harmless. A third hook, on the server owner only,
 * adds one unit to the cauldron's output slot after each processing step and sends the new count
 * to the other players.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace MuckExpansionPack
{
    [HarmonyPatch]
    public static class MuckPackFoodRecipePatches
    {
        [HarmonyPatch(typeof(ItemManager), "InitAllItems")]
        [HarmonyPostfix]
        private static void ItemManagerInitAllItemsPostfix()
        {
            ApplyDoughRecipePatch();
            ApplyCauldronCraftAmountPatch();
        }

        [HarmonyPatch(typeof(CauldronUI), "Awake")]
        [HarmonyPostfix]
        private static void CauldronUiAwakePostfix()
        {
            ApplyCauldronCraftAmountPatch();
        }

        /// <summary>
        /// Runs after each cauldron processing step. Only the server owner changes the count; other
        /// peers get the result through the chest update sent below.
        /// </summary>
        [HarmonyPatch(typeof(CauldronSync), "ProcessItem")]
        [HarmonyPostfix]
        private static void CauldronSyncProcessItemPostfix(CauldronSync __instance)
        {
            // Slot 5 is read as the output, so a cell array of length 5 or less is skipped rather
            // than indexed out of range.
            if (!LocalClient.serverOwner || __instance == null || __instance.cells == null || __instance.cells.Length <= 5)
            {
                return;
            }

            InventoryItem output = __instance.cells[5];
            if (output == null || !MuckPackFoodRecipePolicy.ShouldDoubleCauldronOutput(output.name))
            {
                return;
            }

            // A full stack is left alone, so the extra unit never pushes the amount past max. For
            // example, with max 10 an output of 10 stays 10, while 3 becomes 4.
            if (output.amount >= output.max)
            {
                return;
            }

            output.amount++;
            // Sends this cauldron's slot 5 item id and new amount so other players' copies show
            // the increased count.
            ClientSend.ChestUpdate(__instance.id, 5, output.id, output.amount);
            // Redraws the cauldron window only if the local player currently has this same
            // cauldron open, so the shown count includes the extra unit.
            if (CauldronUI.Instance != null && OtherInput.Instance != null && OtherInput.Instance.currentChest == __instance)
            {
                CauldronUI.Instance.CopyChest(__instance);
            }
        }

        /// <summary>
        /// Returns early when the item manager or its dictionary is not ready, because FindItem
        /// reads ItemManager.Instance.allItems without its own null check.
        /// </summary>
        private static void ApplyDoughRecipePatch()
        {
            if (ItemManager.Instance == null || ItemManager.Instance.allItems == null)
            {
                return;
            }

            InventoryItem dough = FindItem("Dough");
            if (dough == null || dough.requirements == null)
            {
                return;
            }

            // Only requirements whose item is Wheat are changed; the other Dough ingredients keep
            // their game-defined amounts.
            foreach (InventoryItem.CraftRequirement requirement in dough.requirements)
            {
                if (requirement != null && requirement.item != null && MuckPackFoodRecipePolicy.IsWheat(requirement.item.name))
                {
                    requirement.amount = MuckPackFoodRecipePolicy.DoughWheatRequirement;
                }
            }
        }

        /// <summary>
        /// The processable list and the full item dictionary are patched separately, and either
        /// source can be missing without stopping the other.
        /// </summary>
        private static void ApplyCauldronCraftAmountPatch()
        {
            if (CauldronUI.Instance != null && CauldronUI.Instance.processableFood != null)
            {
                foreach (InventoryItem item in CauldronUI.Instance.processableFood)
                {
                    ApplyCauldronCraftAmount(item);
                }
            }

            if (ItemManager.Instance == null || ItemManager.Instance.allItems == null)
            {
                return;
            }

            foreach (InventoryItem item in ItemManager.Instance.allItems.Values)
            {
                ApplyCauldronCraftAmount(item);
            }
        }

        private static void ApplyCauldronCraftAmount(InventoryItem item)
        {
            if (item == null || !MuckPackFoodRecipePolicy.ShouldDoubleCauldronOutput(item.name))
            {
                return;
            }

            item.craftAmount = MuckPackFoodRecipePolicy.CauldronSoupAndPieCraftAmount;
        }

        /// <summary>
        /// Linear scan with a case-insensitive name match. The first match wins, and null means no
        /// item has that name. Callers must already have checked that ItemManager.Instance and
        /// allItems are non-null.
        /// </summary>
        private static InventoryItem FindItem(string itemName)
        {
            foreach (InventoryItem item in ItemManager.Instance.allItems.Values)
            {
                if (item != null && string.Equals(item.name, itemName, StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
            }

            return null;
        }
    }

    public static class MuckPackFoodRecipePolicy
    {
        public const int DoughWheatRequirement = 2;
        public const int CauldronSoupAndPieCraftAmount = 2;

        public static bool IsDough(string itemName)
        {
            return string.Equals(itemName, "Dough", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsWheat(string itemName)
        {
            return string.Equals(itemName, "Wheat", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches a substring while ignoring case, so a name such as "Apple Pie" returns true
        /// because it contains "Pie". Null or empty names always return false.
        /// </summary>
        public static bool ShouldDoubleCauldronOutput(string itemName)
        {
            if (string.IsNullOrEmpty(itemName))
            {
                return false;
            }

            return itemName.IndexOf("Soup", StringComparison.OrdinalIgnoreCase) >= 0
                || itemName.IndexOf("Pie", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
