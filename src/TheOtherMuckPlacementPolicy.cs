/*
 * Places an island diagonally from the world origin and finds spots on it for the landing, boss
 * arena, portal, a Smeagull spawn and a trader camp with its fire pit. Every spot gets its height
 * from a procedural terrain function, so it sits on the ground plus a small clearance. The terrain
 * size is shared static state. It is set from the world scale by ConfigureTerrainSize and read by
 * both the placement and the height code, so it should be configured before any position is asked
 * for. The seeded trader camp overload tries random points first, then a ring sweep, to stay clear
 * of a tower.
 */
using System;
using UnityEngine;

namespace TheOtherMuck
{
    public static class TheOtherMuckPlacementPolicy
    {
        public const float StaticIslandSize = 70f;
        public const float PlayerLandingClearance = 10f;
        public const float BossArenaClearance = 8f;
        public const float TraderTowerClearance = 120f;

        /// <summary>
        /// Starts at a world scale of 12, giving 70 * 12 * 1.414 ≈ 1187.9 until
        /// ConfigureTerrainSize is called.
        /// </summary>
        private static float terrainSize = GetTerrainSize(12f);

        public static float TerrainSize { get { return terrainSize; } }

        /// <summary>
        /// Only worldScale changes the stored size.
        /// </summary>
        public static void ConfigureTerrainSize(int firstIslandSize, float worldScale)
        {
            terrainSize = GetTerrainSize(worldScale);
        }

        public static float GetTerrainSize(float worldScale)
        {
            // This is the diagonal of a square whose side is 70 * worldScale. At scale 1 it is
            // about 99.0.
            return StaticIslandSize * worldScale * (float)Math.Sqrt(2d);
        }

        public static float GetTerrainSizeFromFirstIsland(int firstIslandSize, float worldScale)
        {
            return GetTerrainSize(worldScale);
        }

        public static float GetIslandAxisDistance(int firstIslandSize, float worldScale, float oceanGap)
        {
            float firstHalf = firstIslandSize * worldScale * 0.5f;
            float terrainHalf = GetTerrainSize(worldScale) * 0.5f;
            // Adds both half-widths and a gap (clamped so it is never negative) to get a distance
            // along the diagonal. Dividing by √2 gives the equal x and z parts that
            // GetIslandCenter expects. Example: size 100, scale 1, gap 20 gives (50 + 49.5 + 20) /
            // 1.414 ≈ 84.5.
            return (firstHalf + terrainHalf + Math.Max(0f, oceanGap)) / (float)Math.Sqrt(2d);
        }

        public static Vector3 GetIslandCenter(float distanceFromOrigin)
        {
            return new Vector3(distanceFromOrigin, 0f, distanceFromOrigin);
        }

        public static Vector3 GetLandingPosition(Vector3 islandCenter)
        {
            // The offsets are fixed world units and do not grow with the terrain size.
            Vector3 northwardShoreTarget = islandCenter + new Vector3(0f, 0f, -90f);
            return GetSafePosition(islandCenter, northwardShoreTarget, PlayerLandingClearance);
        }

        public static Vector3 GetBossArenaPosition(Vector3 islandCenter)
        {
            Vector3 southwardBossTarget = islandCenter + new Vector3(0f, 0f, 125f);
            return GetSafePosition(islandCenter, southwardBossTarget, BossArenaClearance);
        }

        public static Vector3 GetPortalPosition(Vector3 islandCenter)
        {
            Vector3 southwestPortalTarget = islandCenter + new Vector3(145f, 0f, 35f);
            return GetSafePosition(islandCenter, southwestPortalTarget, 3f);
        }

        public static Vector3 GetSmeagullSpawnPosition(Vector3 islandCenter)
        {
            // Starts from the portal's x and z; the portal's height is dropped because
            // GetSafePosition recomputes y.
            Vector3 beachTarget = GetPortalPosition(islandCenter) + new Vector3(-34f, 0f, 28f);
            return GetSafePosition(islandCenter, beachTarget, 3f);
        }

        public static Vector3 GetTraderCampPosition(Vector3 islandCenter)
        {
            Vector3 northernInlandTarget = islandCenter + new Vector3(-115f, 0f, 42f);
            return GetSafePosition(islandCenter, northernInlandTarget, 1.5f);
        }

        public static Vector3 GetTraderCampPosition(Vector3 islandCenter, int seed, Vector3 tower, float towerRadius)
        {
            // The same seed always gives the same sequence of candidates, and so the same camp.
            System.Random random = new System.Random(seed ^ 5549551);
            float maxRadius = TerrainSize * 0.35f;
            float exclusion = Mathf.Max(0f, towerRadius) + TraderTowerClearance;
            for (int attempt = 0; attempt < 128; attempt++)
            {
                double angle = random.NextDouble() * Math.PI * 2d;
                // Taking the square root of a uniform value in [0.2, 1] spreads points evenly by
                // area over a ring from about 0.447 to 1 times maxRadius.
                float distance = maxRadius * (float)Math.Sqrt(0.2 + random.NextDouble() * 0.8);
                Vector3 candidate = islandCenter + new Vector3((float)Math.Cos(angle) * distance, 0f, (float)Math.Sin(angle) * distance);
                if (IsOutsideTower(candidate, tower, exclusion))
                    return GetSafePosition(islandCenter, candidate, 1.5f);
            }
            // Fallback: checks points on the full maxRadius circle in 1-degree steps. The method
            // throws only if all 360 points fall inside the exclusion.
            for (int degree = 0; degree < 360; degree++)
            {
                double angle = degree * Math.PI / 180d;
                Vector3 candidate = islandCenter + new Vector3((float)Math.Cos(angle) * maxRadius, 0f, (float)Math.Sin(angle) * maxRadius);
                if (IsOutsideTower(candidate, tower, exclusion))
                    return GetSafePosition(islandCenter, candidate, 1.5f);
            }
            throw new InvalidOperationException("No dry Trader camp position outside the summon tower exclusion radius.");
        }

        private static bool IsOutsideTower(Vector3 position, Vector3 tower, float exclusion)
        {
            float x = position.x - tower.x;
            float z = position.z - tower.z;
            // Compares squared distances on the XZ plane only, so no square root is needed. A
            // point exactly on the boundary counts as outside.
            return x * x + z * z >= exclusion * exclusion;
        }

        public static Vector3 GetTraderFirePitPosition(Vector3 islandCenter, Vector3 trader)
        {
            Vector3 clearAdjacentTarget = trader + new Vector3(5.5f, 0f, 2.5f);
            return GetSafePosition(islandCenter, clearAdjacentTarget, 0.35f);
        }

        public static Vector3 GetTraderFirePitPosition(Vector3 islandCenter)
        {
            // Uses the fixed-offset camp, not the seeded one. The result matches the other
            // overload given that camp, since y is ignored.
            Vector3 trader = GetTraderCampPosition(islandCenter);
            Vector3 clearAdjacentTarget = new Vector3(trader.x + 5.5f, 0f, trader.z + 2.5f);
            return GetSafePosition(islandCenter, clearAdjacentTarget, 0.35f);
        }

        public static Vector3 GetSafePosition(Vector3 islandCenter, Vector3 worldPosition, float clearance)
        {
            float height = GetTerrainHeight(islandCenter, worldPosition);
            // The incoming y is discarded and replaced by the terrain height plus the clearance.
            return new Vector3(worldPosition.x, height + clearance, worldPosition.z);
        }

        public static float GetTerrainHeight(Vector3 islandCenter, Vector3 worldPosition)
        {
            float dx = worldPosition.x - islandCenter.x;
            float dz = worldPosition.z - islandCenter.z;
            float size = TerrainSize;
            // Maps the offset to the 0–1 range across the terrain. Points beyond the edge are
            // clamped onto it, so they land in the ocean-floor falloff.
            float percentX = Mathf.Clamp01(dx / size + 0.5f);
            float percentZ = Mathf.Clamp01(dz / size + 0.5f);
            return GetTerrainHeightFromPercent(percentX, percentZ);
        }

        public static float GetTerrainHeightFromPercent(float percentX, float percentZ)
        {
            float size = TerrainSize;
            float x = (percentX - 0.5f) * size;
            float z = (percentZ - 0.5f) * size;
            // Normalised to half the size: 0 at the centre, 1 at the middle of an edge, about
            // 1.414 at a corner.
            float radius = (float)Math.Sqrt(x * x + z * z) / (size * 0.5f);
            float coreness = Clamp01(1f - radius);
            // The plateau runs from 32 at the centre down to 8 at radius 1. Noise adds up to 11
            // more, fading out towards the rim.
            float plateau = 8f + coreness * 24f;
            float rolling = ValueNoise(percentX * 5f + 11f, percentZ * 5f + 19f) * 11f * coreness;
            float interior = plateau + rolling;
            if (radius <= 0.78f)
                return interior;
            // Blends from the interior height to -18 between radius 0.78 and 1.05. At radius
            // 0.915, t = SmoothStep(0.5) = 0.5, so the height is halfway between.
            float t = SmoothStep((radius - 0.78f) / (1.05f - 0.78f));
            float oceanFloor = -18f;
            return Lerp(interior, oceanFloor, t);
        }

        /// <summary>
        /// Bilinear value noise over the integer lattice with smoothstepped weights. The result
        /// stays within [0, 1].
        /// </summary>
        private static float ValueNoise(float x, float z)
        {
            int x0 = (int)Math.Floor(x);
            int z0 = (int)Math.Floor(z);
            int x1 = x0 + 1;
            int z1 = z0 + 1;
            float tx = SmoothStep(x - x0);
            float tz = SmoothStep(z - z0);
            float a = Lerp(Hash01(x0, z0), Hash01(x1, z0), tx);
            float b = Lerp(Hash01(x0, z1), Hash01(x1, z1), tx);
            return Lerp(a, b, tz);
        }

        private static float Hash01(int x, int z)
        {
            unchecked
            {
                // unchecked lets the multiplications wrap. The final mask and division bring the
                // result into [0, 1].
                int n = x * 73856093 ^ z * 19349663 ^ 83492791;
                n = (n << 13) ^ n;
                return ((n * (n * n * 15731 + 789221) + 1376312589) & 0x7fffffff) / 2147483647f;
            }
        }

        /// <summary>
        /// Clamps first, so inputs outside 0–1 give flat ends.
        /// </summary>
        private static float SmoothStep(float value) { value = Clamp01(value); return value * value * (3f - 2f * value); }
        private static float Lerp(float from, float to, float t) { return from + (to - from) * t; }
        private static float Clamp01(float value) { return value < 0f ? 0f : (value > 1f ? 1f : value); }
    }
}
