/*
 * Postfix on PowerupInventory.GetSpeedMultiplier that scales its result by 0.80 while the hammer
 * is the current hotbar item, so 1.5 becomes 1.2.
 */
using HarmonyLib;

namespace IxdeTia {
    [HarmonyPatch]
    internal static class ThorHammerSpeedPenaltyPatches {
        [HarmonyPatch(typeof(PowerupInventory), "GetSpeedMultiplier")]
        [HarmonyPostfix]
        private static void GetSpeedMultiplierPostfix(ref float __result) {
            if (Hotbar.Instance == null || !ThorHammerItemRegistrar.IsThorHammer(Hotbar.Instance.currentItem)) {
                return;
            }

            __result *= ThorHammerDefinition.MovementSpeedMultiplier;
        }
    }
}
