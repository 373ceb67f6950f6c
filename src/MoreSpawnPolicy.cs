/*
 * Fixed spawn weights and yes/no rules for mixing the mod's ores into ore generators.
 * GetFirstIslandPool builds a weighted ore table keyed by name for a given original ore. The
 * Should methods turn flags for the templates a generator holds into decisions about which extra
 * ores to add.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MoreMod
{
    public static class MoreSpawnPolicy
    {
        public const float ObamiumSpawnWeightMultiplier = 1f;
        public const bool ShouldInjectDragonIntoFirstIsland = false;
        public const float AdamantiteGeneratorAdamantiteWeight = 80f;
        public const float AdamantiteGeneratorRuniteWeight = 0f;
        public const float AdamantiteGeneratorObamiumWeight = 10f;
        public const float AdamantiteGeneratorTitaniumWeight = 10f;
        public const float ObamiumGeneratorObamiumWeight = 1f;
        public const float ObamiumGeneratorTitaniumWeight = 1f;
        public const float ObamiumGeneratorRuniteWeight = 0f;

        public static IReadOnlyDictionary<string, float> GetFirstIslandPool(string originalOre)
        {
            // Only Adamantite, Mithril and Iron ore trigger injection. Any other name, or null,
            // returns an empty pool.
            var isAdamantite = string.Equals(originalOre, "Adamantite Ore", StringComparison.OrdinalIgnoreCase);
            var shouldInject = isAdamantite
                || string.Equals(originalOre, "Mithril Ore", StringComparison.OrdinalIgnoreCase)
                || string.Equals(originalOre, "Iron Ore", StringComparison.OrdinalIgnoreCase);
            // The case-insensitive comparer lets callers look up "Obamium Ore" even though the key
            // is stored as "Obamium ore".
            var pool = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            if (!shouldInject)
            {
                return pool;
            }

            // "Iron Ore" gives Iron 90, Obamium 5, Titanium 5. "Adamantite Ore" gives 80, 10, 10.
            // The original ore key keeps the caller's casing.
            pool[originalOre] = isAdamantite ? AdamantiteGeneratorAdamantiteWeight : 90f;
            pool["Obamium ore"] = isAdamantite ? 10f : 5f;
            pool["Titanium Ore"] = isAdamantite ? 10f : 5f;

            return pool;
        }

        public static int GetCoalDropAmount(int currentAmount)
        {
            // Raises the drop to at least 3 and leaves larger amounts alone: 1 becomes 3, while 5
            // stays 5.
            return Mathf.Max(3, currentAmount);
        }

        public static float GetWeightMultiplier(MoreItemDefinition definition)
        {
            // A null or non-processable definition gets weight 0, which keeps it out of the spawn
            // pools.
            if (definition == null || !definition.Processable)
            {
                return 0f;
            }

            // Dragon Ore is matched by reference, not by name, so only that exact definition
            // instance is excluded.
            if (object.ReferenceEquals(definition, MoreDefinitions.DragonOre))
            {
                return 0f;
            }

            return ObamiumSpawnWeightMultiplier;
        }

        public static bool ShouldInjectIntoGenerator(bool hasAdamantiteTemplate, bool hasObamiumTemplate)
        {
            return hasAdamantiteTemplate || hasObamiumTemplate;
        }

        public static bool ShouldAddObamiumToAdamantiteGenerator(bool hasAdamantiteTemplate, bool hasObamiumTemplate)
        {
            // Obamium is added to an adamantite generator only if the generator has no obamium
            // template already.
            return hasAdamantiteTemplate && !hasObamiumTemplate;
        }

        public static bool ShouldAddRuniteToObamiumGenerator(bool hasObamiumTemplate)
        {
            return false;
        }

        public static bool ShouldAddRuniteToAdamantiteGenerator(bool hasAdamantiteTemplate, bool hasObamiumTemplate)
        {
            return false;
        }

        public static bool ShouldAddTitaniumToAdamantiteGenerator(bool hasAdamantiteTemplate)
        {
            // Titanium goes into whichever generator kind is present, and into both when both
            // templates are present.
            return hasAdamantiteTemplate;
        }

        public static bool ShouldAddTitaniumToObamiumGenerator(bool hasObamiumTemplate)
        {
            return hasObamiumTemplate;
        }
    }
}
