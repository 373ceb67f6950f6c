/*
 * Places refunded gems in a straight row on the horizontal plane, centred beyond the boat's hull
 * on the side given by outwardDirection, running across that direction and spaced GemSpacing
 * apart.
 */
using System;
using UnityEngine;

namespace TheOtherMuck
{
    public static class OtherMuckBoatGemRefundPolicy
    {
        public const float HullClearance = 5f;
        public const float GemSpacing = 3.2f;

        /// <summary>
        /// A negative count gives an empty array, and a vertical or zero direction falls back to
        /// world forward. For example, count 3 gives midpoint 1 and offsets -3.2, 0 and 3.2 along
        /// side, at hull radius plus 5 from the bounds centre and at the centre's height.
        /// </summary>
        public static Vector3[] GetPreferredPositions(Bounds boatBounds, Vector3 outwardDirection, int count)
        {
            int safeCount = Math.Max(0, count);
            Vector3[] positions = new Vector3[safeCount];
            Vector3 outward = new Vector3(outwardDirection.x, 0, outwardDirection.z);
            if (outward.sqrMagnitude < 0.001f) outward = Vector3.forward;
            outward.Normalize();
            // outward turned 90 degrees about the vertical axis, so the row runs across it.
            Vector3 side = new Vector3(outward.z, 0, -outward.x);
            // Takes the larger horizontal half-size of the bounds as the hull radius, whichever
            // way the boat is oriented.
            float hullRadius = Math.Max(boatBounds.extents.x, boatBounds.extents.z);
            Vector3 outerBase = boatBounds.center + outward * (hullRadius + HullClearance);
            float midpoint = (safeCount - 1) * 0.5f;
            for (int index = 0; index < safeCount; index++)
            {
                positions[index] = outerBase + side * ((index - midpoint) * GemSpacing);
            }
            return positions;
        }
    }
}
