/*
 * Map maths for The Other Muck. It turns world positions into map coordinates relative to the
 * island centre and rebuilds terrain height from a 56-cell grid sampled through
 * TheOtherMuckPlacementPolicy. That height decides whether a pixel counts as land and which colour
 * it gets.
 */
using System;

namespace TheOtherMuck
{
    public static class TheOtherMuckMapPolicy
    {
        /// <summary>
        /// World y is dropped: x stays x and z becomes map y. For example, world (110,5,90) with
        /// centre (100,0,100) and ratio 2 gives (20,-20,0).
        /// </summary>
        public static UnityEngine.Vector3 WorldPositionToOtherMuckMap(
            UnityEngine.Vector3 worldPosition,
            UnityEngine.Vector3 islandCenter,
            float mapRatio
        )
        {
            UnityEngine.Vector3 localPosition = worldPosition - islandCenter;
            return new UnityEngine.Vector3(localPosition.x, localPosition.z, 0f) * mapRatio;
        }

        public static bool IsOtherMuckLandPixel(float percentX, float percentY)
        {
            return GetMapHeight(percentX, percentY) > 0f;
        }

        /// <summary>
        /// Inputs are clamped to 0..1 and scaled to 56 cells. The cell index is capped at 55, so an
        /// input of 1 uses the last cell with a fraction of 1. For example, 0.5 gives x=28, x0=28,
        /// tx=0.
        /// </summary>
        public static float GetMapHeight(float percentX, float percentY)
        {
            float x = UnityEngine.Mathf.Clamp01(percentX) * 56f;
            float y = UnityEngine.Mathf.Clamp01(percentY) * 56f;
            int x0 = Math.Min((int)x, 55);
            int y0 = Math.Min((int)y, 55);
            float tx = x - x0;
            float ty = y - y0;

            float h00 = TheOtherMuckPlacementPolicy.GetTerrainHeightFromPercent(x0 / 56f, y0 / 56f);
            float h10 = TheOtherMuckPlacementPolicy.GetTerrainHeightFromPercent((x0 + 1) / 56f, y0 / 56f);
            float h01 = TheOtherMuckPlacementPolicy.GetTerrainHeightFromPercent(x0 / 56f, (y0 + 1) / 56f);
            float h11 = TheOtherMuckPlacementPolicy.GetTerrainHeightFromPercent((x0 + 1) / 56f, (y0 + 1) / 56f);

            // Each cell is split along its diagonal. When ty<tx the point lies in the triangle
            // h00-h10-h11, otherwise in h00-h01-h11, and the height is interpolated across that
            // triangle.
            if (ty < tx)
            {
                return h00 + tx * (h10 - h00) + ty * (h11 - h10);
            }

            return h00 + ty * (h01 - h00) + tx * (h11 - h01);
        }

        public static bool ShouldRevealPillars(int completedCount)
        {
            // Any count of one or more reveals the pillars; zero or a negative count keeps them
            // hidden.
            return completedCount >= 1;
        }

        public static UnityEngine.Color GetOtherMuckMapColor(float percentX, float percentY)
        {
            float height = GetMapHeight(percentX, percentY);
            // Height zero or below is water, under 3 is sand, and above that the colour blends
            // toward the high shade, reaching it at 43. For example, 21.5 gives the halfway
            // colour.
            if (height <= 0f)
            {
                return new UnityEngine.Color(0.08f, 0.22f, 0.32f, 1f);
            }

            if (height < 3f)
            {
                return new UnityEngine.Color(0.72f, 0.58f, 0.35f, 1f);
            }

            return UnityEngine.Color.Lerp(
                new UnityEngine.Color(0.34f, 0.28f, 0.24f, 1f),
                new UnityEngine.Color(0.72f, 0.43f, 0.32f, 1f),
                UnityEngine.Mathf.Clamp01(height / 43f)
            );
        }
    }
}
