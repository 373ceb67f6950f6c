/*
 * Picks a spawn position: just above found ground, otherwise the target moved sideways by the
 * offset.
 */
using HarmonyLib;
using UnityEngine;

namespace TheOtherMuck
{
    public static class OtherMuckSpawnPlacementPolicy
    {
        public const float GroundClearance = 0.25f;

        public static Vector3 Resolve(
            Vector3 target,
            Vector2 offset,
            bool groundFound,
            Vector3 groundPoint)
        {
            // Offset.y maps to world z; for example, target (0,5,0) with offset (2,3) gives
            // (2,6,3).
            return groundFound
                ? groundPoint + Vector3.up * GroundClearance
                : new Vector3(target.x + offset.x, target.y + 1f, target.z + offset.y);
        }
    }
}
