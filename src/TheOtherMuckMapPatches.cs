/*
 * Harmony hooks on the game's Map hand map work to TheOtherMuckMapRuntime. It is told before
 * generation, refreshed after generation, after a toggle and on every frame the map is active, and
 * given first chance at position mapping and player drawing.
 */
using HarmonyLib;
using UnityEngine;

namespace TheOtherMuck
{
    [HarmonyPatch]
    internal static class TheOtherMuckMapPatches
    {
        [HarmonyPatch(typeof(Map), nameof(Map.GenerateMap))]
        [HarmonyPrefix]
        private static void GenerateMapPrefix()
        {
            TheOtherMuckMapRuntime.BeforeGenerateMap();
        }

        [HarmonyPatch(typeof(Map), nameof(Map.GenerateMap))]
        [HarmonyPostfix]
        private static void GenerateMapPostfix(Map __instance)
        {
            TheOtherMuckMapRuntime.Refresh(__instance);
        }

        [HarmonyPatch(typeof(Map), nameof(Map.ToggleMap))]
        [HarmonyPostfix]
        private static void ToggleMapPostfix(Map __instance)
        {
            TheOtherMuckMapRuntime.Refresh(__instance);
        }

        [HarmonyPatch(typeof(Map), "Update")]
        [HarmonyPostfix]
        private static void UpdatePostfix(Map __instance)
        {
            // Limiting this to frames where the map is active avoids refreshing every frame while
            // the map is closed.
            if (__instance != null && __instance.active)
            {
                TheOtherMuckMapRuntime.Refresh(__instance);
            }
        }

        [HarmonyPatch(typeof(Map), nameof(Map.WorldPositionToMap))]
        [HarmonyPrefix]
        private static bool WorldPositionToMapPrefix(Vector3 worldPos, ref Vector3 __result)
        {
            // Returning false skips the original method. When the runtime handles the position,
            // __result already holds its mapped value. Otherwise the original runs and writes its
            // own result.
            return !TheOtherMuckMapRuntime.TryWorldPositionToMap(worldPos, out __result);
        }

        [HarmonyPatch(typeof(Map), "ShowPlayers")]
        [HarmonyPrefix]
        private static bool ShowPlayersPrefix(Map __instance)
        {
            // If the runtime draws the players itself, the original ShowPlayers is skipped;
            // otherwise it runs unchanged.
            return !TheOtherMuckMapRuntime.TryShowPlayerOnOtherMuckMap(__instance);
        }
    }
}
