/*
 * Derives smelting time and resource health for an added ore from a fallback chain of existing
 * values, scaled by per-definition multipliers.
 */
using System.Linq;
using System.Runtime.CompilerServices;

namespace MoreMod
{
    internal static class MoreTuningPolicy
    {
        /// <summary>
        /// Uses the ore's own process time if positive, else the base item's, else 5 s, then scales
        /// it and clamps it to at least 1 s. Example: ore 0, base 4 and multiplier 0.5 give 2.
        /// </summary>
        public static float GetProcessTime(InventoryItem baseItem, InventoryItem obamiumOre, MoreItemDefinition definition)
        {
            float baseTime = obamiumOre != null && obamiumOre.processTime > 0f
                ? obamiumOre.processTime
                : baseItem != null && baseItem.processTime > 0f
                    ? baseItem.processTime
                    : 5f;

            return UnityEngine.Mathf.Max(1f, baseTime * definition.ObamiumSmeltMultiplier);
        }

        /// <summary>
        /// Uses the same fallback for health (resource, then template, then 100), rounds up and
        /// keeps the result at least 1. Example: 100 with multiplier 1.25 gives 125.
        /// </summary>
        public static int GetResourceHp(HitableResource obamiumResource, HitableResource templateResource, MoreItemDefinition definition)
        {
            int baseHp = obamiumResource != null && obamiumResource.maxHp > 0
                ? obamiumResource.maxHp
                : templateResource != null && templateResource.maxHp > 0
                    ? templateResource.maxHp
                    : 100;

            return UnityEngine.Mathf.Max(1, UnityEngine.Mathf.CeilToInt(baseHp * definition.ObamiumMiningMultiplier));
        }
    }
}
