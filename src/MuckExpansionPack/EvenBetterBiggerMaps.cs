/*
 * Lets the island grow beyond its default 241 chunk size and rescales island content to match.
 * Settings hold the size and spawn counts, and the policy class turns an island size into counts
 * using fixed per-size ratios. The runtime keeps the active settings and writes the size into
 * MapGenerator.mapChunkSize. Harmony patches apply that size before seed lookup and game start;
 * while enabled, they also override chunk count, spawner counts and terrain mesh building, and
 * replace a hard-coded 240 in texture colouring. When disabled, the prefixes return early and the
 * size is reset to 241, which makes the replaced constant 240 again.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx.Logging;
using UnityEngine;

namespace MuckExpansionPack
{
    /// <summary>
    /// Values are stored as given, with no clamping and no check of min against max.
    /// </summary>
    public sealed class EvenBetterBiggerMapsSettings
    {
        public const int VanillaIslandSize = 241;

        public EvenBetterBiggerMapsSettings(bool enabled, int islandSize, int shrineCount, int houseCount, int structureCount, int minCaveCount, int maxCaveCount, int minCampCount, int maxCampCount)
        {
            Enabled = enabled;
            IslandSize = islandSize;
            ShrineCount = shrineCount;
            HouseCount = houseCount;
            StructureCount = structureCount;
            MinCaveCount = minCaveCount;
            MaxCaveCount = maxCaveCount;
            MinCampCount = minCampCount;
            MaxCampCount = maxCampCount;
        }

        public bool Enabled { get; private set; }
        public int IslandSize { get; private set; }
        public int ShrineCount { get; private set; }
        public int HouseCount { get; private set; }
        public int StructureCount { get; private set; }
        public int MinCaveCount { get; private set; }
        public int MaxCaveCount { get; private set; }
        public int MinCampCount { get; private set; }
        public int MaxCampCount { get; private set; }
    }

    public static class EvenBetterBiggerMapsPolicy
    {
        public const int VanillaIslandSize = 241;
        public const int VanillaShrineCount = 112;
        public const int VanillaHouseCount = 8;
        public const int VanillaStructureCount = 10;
        public const int VanillaMinCaveCount = 1;
        public const int VanillaMaxCaveCount = 3;
        public const int VanillaMinCampCount = 1;
        public const int VanillaMaxCampCount = 3;
        /// <summary>
        /// Each ratio is its vanilla count divided by 241. For example, 241 * 0.46474 = 112.002,
        /// which rounds to 112 shrines; likewise 241 * 0.03319 rounds to 8 houses and 241 *
        /// 0.012448 rounds to 3 max caves. Size 241 therefore reproduces the vanilla counts.
        /// </summary>
        public const double ShrineRatio = 0.46474;
        public const double HouseRatio = 0.03319;
        public const double StructureRatio = 0.04149;
        public const double MinCaveRatio = 0.004167;
        public const double MaxCaveRatio = 0.012448;

        /// <summary>
        /// Sizes below 2 are treated as the vanilla 241.
        /// </summary>
        public static int NormalizeIslandSize(int islandSize)
        {
            return islandSize < 2 ? VanillaIslandSize : islandSize;
        }

        public static int ScaleShrines(int islandSize)
        {
            return ScaleCount(islandSize, ShrineRatio);
        }

        public static int ScaleHouses(int islandSize)
        {
            return ScaleCount(islandSize, HouseRatio);
        }

        public static int ScaleStructures(int islandSize)
        {
            return ScaleCount(islandSize, StructureRatio);
        }

        public static int ScaleMinCaves(int islandSize)
        {
            return ScaleCount(islandSize, MinCaveRatio);
        }

        public static int ScaleMaxCaves(int islandSize)
        {
            return ScaleCount(islandSize, MaxCaveRatio);
        }

        /// <summary>
        /// A zero or negative configured value means the scaled value is used instead.
        /// </summary>
        public static int GetConfiguredOrScaled(int configuredValue, int scaledValue)
        {
            return configuredValue <= 0 ? scaledValue : configuredValue;
        }

        public static int EnsureAtLeastOne(int value)
        {
            return value < 1 ? 1 : value;
        }

        /// <summary>
        /// Raises max to min when they are out of order; for example, min 5 and max 3 gives 5.
        /// </summary>
        public static int EnsureMaxAtLeastMin(int min, int max)
        {
            return max < min ? min : max;
        }

        /// <summary>
        /// Rounds half away from zero, then clamps to at least 1. Size 482 gives 482 * 0.004167 =
        /// 2.008, so 2 minimum caves; size 100 gives 0.42, which rounds to 0 and becomes 1.
        /// </summary>
        private static int ScaleCount(int islandSize, double ratio)
        {
            return EnsureAtLeastOne((int)Math.Round(NormalizeIslandSize(islandSize) * ratio, MidpointRounding.AwayFromZero));
        }
    }

    public static class EvenBetterBiggerMapsRuntime
    {
        /// <summary>
        /// Null until Configure runs, so LogInfo and LogWarning do nothing before then.
        /// </summary>
        private static ManualLogSource log;

        public static EvenBetterBiggerMapsSettings Settings { get; private set; }

        /// <summary>
        /// The logger is stored before UpdateSettings so that the configuration line gets written.
        /// </summary>
        public static void Configure(EvenBetterBiggerMapsSettings settings, ManualLogSource logger)
        {
            log = logger;
            UpdateSettings(settings);
        }

        /// <summary>
        /// settings must not be null, because its fields are read for the log line right after it
        /// is stored.
        /// </summary>
        public static void UpdateSettings(EvenBetterBiggerMapsSettings settings)
        {
            Settings = settings;
            LogInfo("EvenBetterBiggerMaps configured. Enabled=" + settings.Enabled + ", islandSize=" + settings.IslandSize + ", shrines=" + settings.ShrineCount + ", houses=" + settings.HouseCount + ", structures=" + settings.StructureCount + ", caves=" + settings.MinCaveCount + "-" + settings.MaxCaveCount + ", camps=" + settings.MinCampCount + "-" + settings.MaxCampCount + ".");
        }

        public static void ApplyIslandSize()
        {
            if (!IsEnabled())
            {
                // The map size is static: a big map of an earlier game must not carry over.
                MapGenerator.mapChunkSize = EvenBetterBiggerMapsPolicy.VanillaIslandSize;
                return;
            }

            MapGenerator.mapChunkSize = Settings.IslandSize;
            LogInfo("Set MapGenerator.mapChunkSize to " + Settings.IslandSize + ".");
        }

        /// <summary>
        /// Also returns false before any settings have been set.
        /// </summary>
        public static bool IsEnabled()
        {
            return Settings != null && Settings.Enabled;
        }

        public static void LogInfo(string message)
        {
            if (log != null)
            {
                log.LogInfo(message);
            }
        }

        public static void LogWarning(string message)
        {
            if (log != null)
            {
                log.LogWarning(message);
            }
        }
    }

    [HarmonyPatch]
    internal static class EvenBetterBiggerMapsPatches
    {
        /// <summary>
        /// Both prefixes write mapChunkSize before the patched method's body runs, so the enabled
        /// size, or the vanilla reset, is in place whenever either method runs.
        /// </summary>
        [HarmonyPatch(typeof(SteamLobby), "FindSeed")]
        [HarmonyPrefix]
        private static void FindSeedPrefix()
        {
            EvenBetterBiggerMapsRuntime.ApplyIslandSize();
        }

        [HarmonyPatch(typeof(ServerSend), "StartGame")]
        [HarmonyPrefix]
        private static void StartGamePrefix()
        {
            EvenBetterBiggerMapsRuntime.ApplyIslandSize();
        }

        [HarmonyPatch(typeof(DrawChunks), "Awake")]
        [HarmonyPrefix]
        private static void DrawChunksAwakePrefix(DrawChunks __instance)
        {
            if (!EvenBetterBiggerMapsRuntime.IsEnabled() || __instance == null)
            {
                return;
            }

            // Only larger maps change nChunks, to the size plus 15; for example, 481 gives 496.
            // Vanilla or smaller sizes keep the component's own value.
            if (MapGenerator.mapChunkSize > EvenBetterBiggerMapsPolicy.VanillaIslandSize)
            {
                __instance.nChunks = MapGenerator.mapChunkSize + 15;
            }
        }

        [HarmonyPatch(typeof(StructureSpawner), "Start")]
        [HarmonyPrefix]
        private static void StructureSpawnerStartPrefix(StructureSpawner __instance)
        {
            if (!EvenBetterBiggerMapsRuntime.IsEnabled() || __instance == null)
            {
                return;
            }

            // The spawner kind is chosen by its GameObject name, case-insensitively. An unmatched
            // name keeps its existing nShrines, and every path is then clamped to at least 1.
            string rootName = __instance.GetComponent<Transform>().name;
            if (string.Equals(rootName, "ShrineGenerator", StringComparison.OrdinalIgnoreCase))
            {
                __instance.nShrines = EvenBetterBiggerMapsRuntime.Settings.ShrineCount;
            }
            else if (string.Equals(rootName, "HouseGen", StringComparison.OrdinalIgnoreCase))
            {
                __instance.nShrines = EvenBetterBiggerMapsRuntime.Settings.HouseCount;
            }
            else if (string.Equals(rootName, "StructureGen", StringComparison.OrdinalIgnoreCase) || string.Equals(rootName, "StructuresGen", StringComparison.OrdinalIgnoreCase))
            {
                __instance.nShrines = EvenBetterBiggerMapsRuntime.Settings.StructureCount;
            }

            __instance.nShrines = EvenBetterBiggerMapsPolicy.EnsureAtLeastOne(__instance.nShrines);
        }

        [HarmonyPatch(typeof(CaveSpawner), "Start")]
        [HarmonyPrefix]
        private static void CaveSpawnerStartPrefix(CaveSpawner __instance)
        {
            if (!EvenBetterBiggerMapsRuntime.IsEnabled() || __instance == null)
            {
                return;
            }

            // Values are copied as configured, without the policy's min/max ordering check.
            __instance.minCaves = EvenBetterBiggerMapsRuntime.Settings.MinCaveCount;
            __instance.maxCaves = EvenBetterBiggerMapsRuntime.Settings.MaxCaveCount;
        }

        [HarmonyPatch(typeof(CampSpawner), "Start")]
        [HarmonyPrefix]
        private static void CampSpawnerStartPrefix(CampSpawner __instance)
        {
            if (!EvenBetterBiggerMapsRuntime.IsEnabled() || __instance == null)
            {
                return;
            }

            // Camp counts go into CampSpawner's fields named minCaves and maxCaves.
            __instance.minCaves = EvenBetterBiggerMapsRuntime.Settings.MinCampCount;
            __instance.maxCaves = EvenBetterBiggerMapsRuntime.Settings.MaxCampCount;
        }

        [HarmonyPatch(typeof(MeshGenerator), "GenerateTerrainMesh")]
        [HarmonyPrefix]
        private static bool GenerateTerrainMeshPrefix(ref float[,] heightMap, ref float heightMultiplier, ref AnimationCurve heightCurve, ref int levelOfDetail, ref MeshData __result)
        {
            if (!EvenBetterBiggerMapsRuntime.IsEnabled())
            {
                return true;
            }

            if (MapGenerator.mapChunkSize > EvenBetterBiggerMapsPolicy.VanillaIslandSize)
            {
                // Larger maps force at least level 2, a step of 4 grid points. A 481-wide map then
                // yields 121 vertices per line, 14641 in all, instead of 231361 at level 0.
                levelOfDetail = Math.Max(levelOfDetail, 2);
            }

            int width = heightMap.GetLength(0);
            int height = heightMap.GetLength(1);
            // Centres the grid on the origin: a width of 241 puts x from -120 to 120, while z runs
            // from +120 down to -120.
            float topLeftX = (width - 1) / -2f;
            float topLeftZ = (height - 1) / 2f;
            // Level 0 samples every point; level n samples every 2n points.
            int meshSimplificationIncrement = levelOfDetail == 0 ? 1 : levelOfDetail * 2;
            // Width alone sizes both mesh dimensions, so the height map must be square.
            int verticesPerLine = (width - 1) / meshSimplificationIncrement + 1;
            MeshData meshData = new MeshData(verticesPerLine, verticesPerLine);
            int vertexIndex = 0;

            for (int y = 0; y < height; y += meshSimplificationIncrement)
            {
                for (int x = 0; x < width; x += meshSimplificationIncrement)
                {
                    meshData.vertices[vertexIndex] = new Vector3(topLeftX + x, heightCurve.Evaluate(heightMap[x, y]) * heightMultiplier, topLeftZ - y);
                    meshData.uvs[vertexIndex] = new Vector2(x / (float)width, y / (float)height);

                    // Adds two triangles per cell, with the current vertex as the cell's top-left
                    // corner. The last row and last column have no cell beyond them, so they add
                    // none.
                    if (x + meshSimplificationIncrement < width && y + meshSimplificationIncrement < height)
                    {
                        meshData.AddTriangle(vertexIndex, vertexIndex + verticesPerLine + 1, vertexIndex + verticesPerLine);
                        meshData.AddTriangle(vertexIndex + verticesPerLine + 1, vertexIndex, vertexIndex + 1);
                    }

                    vertexIndex++;
                }
            }

            __result = meshData;
            return false;
        }

        [HarmonyPatch(typeof(TextureGenerator), "ColorTextureFromHeightMap")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> ColorTextureFromHeightMapTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // Every Ldc_I4 240 becomes mapChunkSize - 1, three instructions in place of one. With
            // the vanilla size of 241 the value stays 240.
            foreach (CodeInstruction instruction in instructions)
            {
                // 240 is above the short ldc.i4.s range, so it is loaded with the full Ldc_I4 form
                // matched here, and its operand is a boxed int.
                if (instruction.opcode == OpCodes.Ldc_I4 && instruction.operand is int value && value == 240)
                {
                    // The original instruction object is reused, so any labels on it stay and
                    // jumps still land on the new load.
                    instruction.opcode = OpCodes.Ldsfld;
                    instruction.operand = AccessTools.Field(typeof(MapGenerator), "mapChunkSize");
                    yield return instruction;
                    yield return new CodeInstruction(OpCodes.Ldc_I4_1);
                    yield return new CodeInstruction(OpCodes.Sub);
                }
                else
                {
                    yield return instruction;
                }
            }
        }
    }
}
