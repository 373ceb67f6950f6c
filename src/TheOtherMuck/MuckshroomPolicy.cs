/*
 * Produces a seeded, repeatable layout of Muckshroom patches and the reach test for pickup
 * requests. PatchGroups draws every patch centre and its members from one System.Random, and
 * PatchOffsets flattens those same groups, so both agree for a given seed and terrain size.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TheOtherMuck
{
    /// <summary>Keeps the Muckshroom item, deterministic patch placement, and interaction request independently testable.</summary>
    public static class MuckshroomPolicy
    {
        public const string ItemName = "Muckshroom";
        public const string Description = "glowy";
        public const float Health = 50f, Stamina = 50f, Hunger = 50f;
        public const string ModelResource = "TheOtherMuck.Assets.Muckshroom.glb";
        public const string IconResource = "TheOtherMuck.Assets.MuckshroomIcon.png";

        /// <summary>
        /// Accepts only a present, living player between 0 and 6 units inclusive; negative or NaN
        /// distances are refused.
        /// </summary>
        public static bool CanRequestPickup(bool playerExists, bool alive, float distance)
        {
            return playerExists && alive && !float.IsNaN(distance) && distance >= 0f && distance <= 6f;
        }

        public static IEnumerable<Vector2> PatchOffsets(int seed, float terrainSize)
        {
            foreach (Vector2[] group in PatchGroups(seed, terrainSize))
                for (int i = 0; i < group.Length; i++)
                    yield return group[i];
        }

        /// <summary>Keeps each patch's generated pickups together for the patch light marker.</summary>
        public static IEnumerable<Vector2[]> PatchGroups(int seed, float terrainSize)
        {
            System.Random random = new System.Random(seed + 19841);
            // Patch count scales with terrain area and is at least one: terrainSize 600 gives 80 *
            // 360000 / 1411344, about 20.4, truncated to 20 patches within radius 240.
            int patches = Math.Max(1, (int)(80f * terrainSize * terrainSize / 1411344f));
            float radius = terrainSize * 0.4f;
            for (int patch = 0; patch < patches; patch++)
            {
                double angle = random.NextDouble() * Math.PI * 2.0;
                // The square root of the uniform draw spreads centres evenly over the disc's area
                // instead of crowding the middle.
                double distance = Math.Sqrt(random.NextDouble()) * radius;
                Vector2 centre = new Vector2((float)(Math.Cos(angle) * distance), (float)(Math.Sin(angle) * distance));
                // The upper bound is exclusive, so a patch holds 3 to 5 pickups, each within 2.5
                // units of the centre on both axes.
                int count = random.Next(3, 6);
                Vector2[] group = new Vector2[count];
                for (int member = 0; member < count; member++)
                    group[member] = centre + new Vector2((float)(random.NextDouble() - 0.5) * 5f, (float)(random.NextDouble() - 0.5) * 5f);
                yield return group;
            }
        }
    }
}
