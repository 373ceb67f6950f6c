/*
 * Holds the pure unlock rules, which work on plain arrays and candidate records, and the Harmony
 * patches that route game events into MuckPackRecipeUnlockRuntime. The Start prefix captures
 * startup state and the postfix restores it through __state. Several UiEvents methods first ensure
 * the unlock arrays exist. CheckNewUnlocks is replaced by the sparse check, with recipe visibility
 * refreshed afterwards. Picking an item into an owned cell triggers the same check and refresh.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using MoreMod;

namespace MuckExpansionPack
{
    /// <summary>
    /// An immutable snapshot of one recipe's unlock inputs, evaluated by GetNewSoftUnlockIds.
    /// </summary>
    public sealed class MuckPackRecipeUnlockCandidate
    {
        public MuckPackRecipeUnlockCandidate(
            int itemId,
            string itemName,
            bool craftable,
            bool alreadySoftUnlocked,
            bool stationUnlocked,
            bool unlockWithFirstRequirementOnly,
            IReadOnlyList<bool> requirementHardUnlocks)
        {
            ItemId = itemId;
            ItemName = itemName;
            Craftable = craftable;
            AlreadySoftUnlocked = alreadySoftUnlocked;
            StationUnlocked = stationUnlocked;
            UnlockWithFirstRequirementOnly = unlockWithFirstRequirementOnly;
            RequirementHardUnlocks = requirementHardUnlocks;
        }

        public int ItemId { get; }
        public string ItemName { get; }
        public bool Craftable { get; }
        public bool AlreadySoftUnlocked { get; }
        public bool StationUnlocked { get; }
        public bool UnlockWithFirstRequirementOnly { get; }
        public IReadOnlyList<bool> RequirementHardUnlocks { get; }
    }

    public static class MuckPackRecipeUnlockPolicy
    {
        /// <summary>
        /// Marks each owned id both hard- and soft-unlocked and returns how many were newly
        /// hard-unlocked. Ids are deduplicated and limited to the shorter array: for ids {2, 2, 9}
        /// with arrays of length 5 and hard[2] false, the result is 1 and 9 is ignored.
        /// </summary>
        public static int RecordOwnedDiscoveries(IEnumerable<int> registeredOwnedIds, bool[] hard, bool[] soft)
        {
            if (registeredOwnedIds == null || hard == null || soft == null)
            {
                return 0;
            }

            int changed = 0;
            foreach (int itemId in GetRegisteredScanIds(registeredOwnedIds, Math.Min(hard.Length, soft.Length)))
            {
                if (!hard[itemId])
                {
                    changed++;
                }

                hard[itemId] = true;
                soft[itemId] = true;
            }

            return changed;
        }

        /// <summary>
        /// An OR merge: flags set before startup stay set, and only the overlapping length is
        /// touched.
        /// </summary>
        public static void MergeUnlockFlags(bool[] current, bool[] beforeStart)
        {
            if (current == null || beforeStart == null)
            {
                return;
            }

            for (int i = 0; i < Math.Min(current.Length, beforeStart.Length); i++)
            {
                current[i] |= beforeStart[i];
            }
        }

        /// <summary>
        /// Only a non-negative id and a non-empty name decide the result; craftable and the array
        /// length are ignored.
        /// </summary>
        public static bool ShouldScanRecipe(string itemName, bool craftable, int itemId, int originalUnlockArrayLength)
        {
            return itemId >= 0 && !string.IsNullOrEmpty(itemName);
        }

        /// <summary>
        /// Lazily yields each in-range id once, in input order.
        /// </summary>
        public static IEnumerable<int> GetRegisteredScanIds(IEnumerable<int> registeredItemIds, int unlockArrayLength)
        {
            if (registeredItemIds == null || unlockArrayLength <= 0)
            {
                yield break;
            }

            var seen = new HashSet<int>();
            foreach (int itemId in registeredItemIds)
            {
                if (itemId < 0
                    || itemId >= unlockArrayLength
                    || !seen.Add(itemId))
                {
                    continue;
                }

                yield return itemId;
            }
        }

        /// <summary>
        /// Requires a recipe that is not yet soft-unlocked, an unlocked station and at least one
        /// requirement. Example: requirements [true, false] give false normally but true in
        /// first-requirement-only mode.
        /// </summary>
        public static bool CanSoftUnlockRecipe(
            bool alreadySoftUnlocked,
            bool stationUnlocked,
            bool unlockWithFirstRequirementOnly,
            IReadOnlyList<bool> requirementHardUnlocks)
        {
            if (alreadySoftUnlocked || !stationUnlocked || requirementHardUnlocks == null || requirementHardUnlocks.Count < 1)
            {
                return false;
            }

            if (unlockWithFirstRequirementOnly)
            {
                return requirementHardUnlocks[0];
            }

            for (int i = 0; i < requirementHardUnlocks.Count; i++)
            {
                if (!requirementHardUnlocks[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Lazily yields candidate ids that pass both checks, each id at most once even when
        /// candidates repeat.
        /// </summary>
        public static IEnumerable<int> GetNewSoftUnlockIds(IEnumerable<MuckPackRecipeUnlockCandidate> candidates)
        {
            if (candidates == null)
            {
                yield break;
            }

            var queuedIds = new HashSet<int>();
            foreach (var candidate in candidates)
            {
                if (candidate == null
                    || !ShouldScanRecipe(candidate.ItemName, candidate.Craftable, candidate.ItemId, 0)
                    || !CanSoftUnlockRecipe(
                        candidate.AlreadySoftUnlocked,
                        candidate.StationUnlocked,
                        candidate.UnlockWithFirstRequirementOnly,
                        candidate.RequirementHardUnlocks)
                    || !queuedIds.Add(candidate.ItemId))
                {
                    continue;
                }

                yield return candidate.ItemId;
            }
        }
    }

    [HarmonyPatch]
    internal static class MuckPackRecipeUnlockPatches
    {
        [HarmonyPatch(typeof(UiEvents), "Start")]
        [HarmonyPrefix]
        private static void StartPrefix(UiEvents __instance, out MuckPackRecipeUnlockRuntime.StartupState __state)
        {
            __state = MuckPackRecipeUnlockRuntime.CaptureStartup(__instance);
        }

        [HarmonyPatch(typeof(UiEvents), "Start")]
        [HarmonyPostfix]
        private static void StartPostfix(UiEvents __instance, MuckPackRecipeUnlockRuntime.StartupState __state)
        {
            MuckPackRecipeUnlockRuntime.RestoreStartup(__instance, __state);
        }

        [HarmonyPatch(typeof(UiEvents), "AddPickup")]
        [HarmonyPrefix]
        private static void AddPickupPrefix(UiEvents __instance)
        {
            // Runs the runtime's unlock-array check before the original method runs.
            MuckPackRecipeUnlockRuntime.EnsureUnlockArrays(__instance);
        }

        [HarmonyPatch(typeof(UiEvents), "PlaceInInventory")]
        [HarmonyPrefix]
        private static void PlaceInInventoryPrefix(UiEvents __instance)
        {
            MuckPackRecipeUnlockRuntime.EnsureUnlockArrays(__instance);
        }

        [HarmonyPatch(typeof(UiEvents), "CheckProcessedItem")]
        [HarmonyPrefix]
        private static void CheckProcessedItemPrefix(UiEvents __instance)
        {
            MuckPackRecipeUnlockRuntime.EnsureUnlockArrays(__instance);
        }

        [HarmonyPatch(typeof(UiEvents), "StationUnlock")]
        [HarmonyPrefix]
        private static void StationUnlockPrefix(UiEvents __instance)
        {
            MuckPackRecipeUnlockRuntime.EnsureUnlockArrays(__instance);
        }

        [HarmonyPatch(typeof(UiEvents), "CheckNewUnlocks")]
        [HarmonyPostfix]
        private static void CheckNewUnlocksPostfix()
        {
            MuckPackRecipeUnlockRuntime.RefreshVisibleRecipes();
        }

        [HarmonyPatch(typeof(CraftingUI), "UpdateCraftables")]
        [HarmonyPrefix]
        private static void UpdateCraftablesPrefix()
        {
            // Refreshes unlocks each time the crafting UI updates its craftables.
            MuckPackRecipeUnlockRuntime.RunSparseCheckNewUnlocks(UiEvents.Instance);
        }

        [HarmonyPatch(typeof(InventoryCell), "ForceAddItem")]
        [HarmonyPostfix]
        private static void ForceAddItemPostfix(InventoryCell __instance)
        {
            // Only cells the runtime counts as owned inventory trigger the unlock check and
            // refresh.
            if (MuckPackRecipeUnlockRuntime.IsOwnedInventoryCell(__instance))
            {
                MuckPackRecipeUnlockRuntime.RunSparseCheckNewUnlocks(UiEvents.Instance);
                MuckPackRecipeUnlockRuntime.RefreshVisibleRecipes();
            }
        }

        [HarmonyPatch(typeof(UiEvents), "CheckNewUnlocks")]
        [HarmonyPrefix]
        private static bool CheckNewUnlocksPrefix(UiEvents __instance)
        {
            MuckPackRecipeUnlockRuntime.RunSparseCheckNewUnlocks(__instance);
            return false;
        }
    }
}
