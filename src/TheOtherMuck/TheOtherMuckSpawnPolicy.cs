/*
 * Holds fixed numbers and small pure decisions for the separate island: counts, scales, heights,
 * offsets, layer names and collider trigger flags, plus rules for portal entry, where Other Bob
 * spawns, when night pressure may spawn, and how many resource spawn attempts to make. Apart from
 * the Vector3 values and the safe-position lookup, nothing here touches a scene, so these rules
 * can be checked on their own.
 */
using System;
using UnityEngine;

namespace TheOtherMuck
{
    /// <summary>
    /// Testable constants and invariants for the separate-island playthrough.
    /// Keeping these rules here makes future refactors fail close to the design intent.
    /// </summary>
    public static class TheOtherMuckSpawnPolicy
    {
        public const int CombatShrineCount = 5;
        public const int AncientPillarCount = 4;
        public const string ResourceLayerName = "Object";
        public static readonly bool ParentGeneratedResourcesUnderIslandRoot = false;
        public const float OtherMuckResourceDensityMultiplier = 0.30f;
        public const float OtherMuckTreeDensityMultiplier = 0.50f;
        public static readonly Vector3 OtherBobSummonTowerScale = new Vector3(8f, 12f, 8f);
        public static readonly Vector3 OtherBobSummonInteractScale = new Vector3(5f, 1.6f, 5f);
        public static readonly Vector3 AncientPillarScale = new Vector3(3.2f, 4.4f, 3.2f);
        /// <summary>
        /// Interact colliders are triggers so they can be entered, while physical colliders stay
        /// solid so they block movement.
        /// </summary>
        public const bool FinalPortalInteractColliderMustBeTrigger = true;
        public const bool FinalPortalPhysicalColliderMustBeTrigger = false;
        public const bool FinalPortalFrameCollidersEnabled = true;
        public const string DrainPillarInteractLayerName = "Interact";
        public const string DrainPillarPhysicalLayerName = "Object";
        public const bool DrainPillarInteractColliderMustBeTrigger = true;
        public const bool DrainPillarPhysicalColliderMustBeTrigger = false;
        public static readonly Vector3 CombatShrineFootingScale = new Vector3(9f, 0.35f, 9f);
        public const float CombatShrineGroundClearance = 0f;
        public const float CombatShrineRewardHeight = 2.5f;
        public static readonly Vector3 CombatShrineRewardOffset = new Vector3(3f, 0f, 2f);
        public const float OtherBobLandingClearance = 1.5f;
        public const float OtherBobLowFlightHeight = 10f;
        public const float OtherBobHighFlightHeight = 22f;
        public const float OtherBobSpawnHeight = 16f;
        public const float OtherBobSummonInteractHeight = -0.65f;
        public const float OtherBobSummonMarkerHeight = 3.25f;
        public const float BoatPassengerLocalHeight = 6f;
        public const float BoatPassengerLocalLateralOffset = 12f;
        public const float BoatLootLocalHeight = 5.5f;

        /// <summary>Either multiplayer actor opening the shared portal permits everyone to enter it.</summary>
        public static bool CanEnterFinalPortal(bool localOpened, bool authoritativeOpened)
        {
            // In multiplayer, either the local flag or the authoritative flag is enough; neither
            // side has to wait for the other.
            return localOpened || authoritativeOpened;
        }

        /// <summary>Strike must arrive near the final Bob arena, never over the room center above it.</summary>
        public static Vector3 GetOtherBobSpawnPosition(
            Vector3 islandCenter, Vector3 arena)
        {
            // The desired arrival point is 58 units along -Z from the arena, and the result is
            // whatever GetSafePosition returns for it, using the island centre and 17.5.
            Vector3 desiredArrival = arena + Vector3.back * 58f;
            return TheOtherMuckPlacementPolicy.GetSafePosition(islandCenter, desiredArrival, 17.5f);
        }

        public static bool CanSpawnNightPressure(float dayCycleTime)
        {
            // The window is half-open: 0.5 allows a spawn, 0.95 does not.
            return dayCycleTime >= 0.5f && dayCycleTime < 0.95f;
        }

        public static int GetResourceSpawnAttempts(float islandSize, float generatorWorldScale)
        {
            return GetResourceSpawnAttempts(
                islandSize,
                generatorWorldScale,
                OtherMuckResourceDensityMultiplier);
        }

        public static int GetResourceSpawnAttempts(
            float islandSize,
            float generatorWorldScale,
            float densityMultiplier)
        {
            // A scale of zero or less would make the division meaningless, so it falls back to 12.
            float scale = generatorWorldScale > 0f ? generatorWorldScale : 12f;
            // The grid side is island size over scale, rounded, and never less than 8. For
            // example, 240/12 gives 20, while 60/12 gives 5, which is raised to 8.
            int normalGrid = Math.Max(8, (int)Math.Round(islandSize / scale));
            float density = densityMultiplier > 0f
                ? densityMultiplier
                : OtherMuckResourceDensityMultiplier;
            // The result is the grid side squared times density, and at least 1. A side of 20 at
            // 0.30 gives 400×0.30 = 120 attempts, and a side of 8 gives 64×0.30 = 19.2, which
            // rounds to 19. Math.Round rounds halves to even, so 2.5 becomes 2.
            return Math.Max(1, (int)Math.Round((normalGrid * normalGrid) * density));
        }
    }
}
