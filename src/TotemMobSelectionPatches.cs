/*
 * Replaces an ineligible shrine spawn pick with an eligible mob when one exists. After
 * SelectMobToSpawn returns, a postfix checks the chosen mob against the eligibility rules. If the
 * mob fails, the loop's mob table is scanned in order for the first eligible entry, preferring one
 * with positive current weight and falling back to any eligible entry. When nothing qualifies, the
 * original choice stands.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MuckExpansionPack
{
    [HarmonyPatch]
    internal static class TotemMobSelectionPatches
    {
        [HarmonyPatch(typeof(GameLoop), "SelectMobToSpawn")]
        [HarmonyPostfix]
        private static void SelectMobToSpawnPostfix(GameLoop __instance, bool shrine, ref MobType __result)
        {
            // Non-shrine spawns and picks that are already eligible pass through untouched, and a
            // missing loop or mob table also leaves the result as it is.
            if (!shrine || IsValidBattleTotemMob(__result) || __instance == null || __instance.mobs == null)
            {
                return;
            }

            // The fallback is the first match in array order, not a weighted draw, so a given
            // table and set of weights always yields the same mob.
            MobType fallback = FindWeightedFallback(__instance.mobs) ?? FindAnyFallback(__instance.mobs);
            if (fallback != null)
            {
                __result = fallback;
            }
        }

        public static bool IsValidBattleTotemMob(MobType mob)
        {
            return IsValidNormalBattleTotemMob(mob);
        }

        public static bool IsValidNormalBattleTotemMob(MobType mob)
        {
            // Bosses, excluded names and any behaviour other than Passive or Enemy are rejected.
            return mob != null
                   && !mob.boss
                   && !IsExcludedNormalBattleTotemName(mob.name)
                   && (mob.behaviour == MobType.MobBehaviour.Passive
                       || mob.behaviour == MobType.MobBehaviour.Enemy);
        }

        private static bool IsExcludedNormalBattleTotemName(string mobName)
        {
            if (string.IsNullOrEmpty(mobName))
            {
                return false;
            }

            // Matching is by case-insensitive substring, so any name that merely contains one of
            // these fragments inside a longer word is excluded too.
            return mobName.IndexOf("Guardian", StringComparison.OrdinalIgnoreCase) >= 0
                   || mobName.IndexOf("Chief", StringComparison.OrdinalIgnoreCase) >= 0
                   || mobName.IndexOf("Gronk", StringComparison.OrdinalIgnoreCase) >= 0
                   || mobName.IndexOf("Chunk", StringComparison.OrdinalIgnoreCase) >= 0
                   || mobName.IndexOf("Bob", StringComparison.OrdinalIgnoreCase) >= 0
                   || mobName.IndexOf("Trader", StringComparison.OrdinalIgnoreCase) >= 0
                   || mobName.IndexOf("Woodman", StringComparison.OrdinalIgnoreCase) >= 0
                   || mobName.IndexOf("Villager", StringComparison.OrdinalIgnoreCase) >= 0
                   || mobName.IndexOf("Smith", StringComparison.OrdinalIgnoreCase) >= 0
                   || mobName.IndexOf("Chef", StringComparison.OrdinalIgnoreCase) >= 0
                   || mobName.IndexOf("Wildcard", StringComparison.OrdinalIgnoreCase) >= 0
                   || mobName.IndexOf("Woodcutter", StringComparison.OrdinalIgnoreCase) >= 0
                   || mobName.IndexOf("Archer", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static MobType FindWeightedFallback(GameLoop.MobSpawn[] spawns)
        {
            for (int i = 0; i < spawns.Length; i++)
            {
                var spawn = spawns[i];
                // Null entries are skipped here and in FindAnyFallback.
                if (spawn != null && spawn.currentWeight > 0f && IsValidBattleTotemMob(spawn.mob))
                {
                    return spawn.mob;
                }
            }

            return null;
        }

        private static MobType FindAnyFallback(GameLoop.MobSpawn[] spawns)
        {
            for (int i = 0; i < spawns.Length; i++)
            {
                var spawn = spawns[i];
                if (spawn != null && IsValidBattleTotemMob(spawn.mob))
                {
                    return spawn.mob;
                }
            }

            return null;
        }
    }
}
