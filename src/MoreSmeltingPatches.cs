/*
 * Harmony postfixes on FurnaceSync that limit which items a furnace will accept and shorten its
 * processing time when it counts as a blast furnace. Each patch runs after the game method and
 * first asks IsBlastFurnace whether the furnace qualifies. It then hands the decision to
 * MoreSmeltingPolicy and writes the answer back into the result or the private field.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MoreMod
{
    [HarmonyPatch]
    internal static class MoreSmeltingPatches
    {
        [HarmonyPatch(typeof(FurnaceSync), nameof(FurnaceSync.CanProcess))]
        [HarmonyPostfix]
        private static void CanProcessPostfix(FurnaceSync __instance, ref bool __result)
        {
            // Can only turn an already-true result into false. A false result, a null furnace,
            // null cells or fewer than two cells leaves the game's answer as it was.
            if (!__result || __instance == null || __instance.cells == null || __instance.cells.Length < 2)
            {
                return;
            }

            var item = __instance.cells[1];
            // An empty slot gives a null name, which no restricted ore name matches, so the item
            // stays allowed.
            var itemName = item != null ? item.name : null;
            __result = MoreSmeltingPolicy.CanProcessInStation(itemName, IsBlastFurnace(__instance));
        }

        [HarmonyPatch(typeof(FurnaceSync), nameof(FurnaceSync.StartProcessing))]
        [HarmonyPostfix]
        private static void StartProcessingPostfix(FurnaceSync __instance, ref float ___timeToProcess)
        {
            // Runs after StartProcessing has set timeToProcess, so the policy shortens the value
            // the game just chose.
            ___timeToProcess = MoreSmeltingPolicy.GetStationProcessTime(___timeToProcess, IsBlastFurnace(__instance));
        }

        [HarmonyPatch(typeof(FurnaceSync), nameof(FurnaceSync.Update))]
        [HarmonyPostfix]
        private static void UpdatePostfix(FurnaceSync __instance, bool ___processing)
        {
            IsBlastFurnace(__instance);
        }

        private static bool IsBlastFurnace(FurnaceSync furnace)
        {
            if (furnace == null)
            {
                return false;
            }

            // Marker components on the object or any parent are checked first, then the
            // CustomStationMarker flag. A case-insensitive name search comes last, so a name such
            // as "Blast Furnace(Clone)" also matches.
            if (furnace.GetComponent<BlastFurnaceMarker>() != null || furnace.GetComponentInParent<BlastFurnaceMarker>() != null)
            {
                return true;
            }

            var stationMarker = furnace.GetComponent<CustomStationMarker>() ?? furnace.GetComponentInParent<CustomStationMarker>();
            if (stationMarker != null && stationMarker.IsBlastFurnace)
            {
                return true;
            }

            return furnace.name != null
                && furnace.name.IndexOf("Blast Furnace", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
