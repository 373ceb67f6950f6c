/*
 * Holds the fixed obsidian look used by the material and shimmer code: a tint, surface values, a
 * texel highlight pattern and a time-based emission pulse.
 */
using System;
using UnityEngine;

namespace MoreMod
{
    public static class MoreObsidianVisualProfile
    {
        public static readonly Color Tint = new Color(0.055f, 0.065f, 0.085f, 1.0f);
        public const float Metallic = 0.18f;
        public const float Glossiness = 0.82f;
        public static Texture OreTexture { get; set; }

        public static float StationHighlight(int x, int y)
        {
            // Keep highlights small and irregular.
            bool irregularCluster = ((x + y * 2) % 23 <= 1) && ((x / 9 + y / 11) % 3 == 0);
            bool mineralSpeck = ((x * 31 + y * 17) % 131 == 0);
            // Clusters take precedence over specks. (0, 0) satisfies both tests and yields 0.75.
            return irregularCluster ? 0.75f : (mineralSpeck ? 0.45f : 0.0f);
        }

        public static Color Emission(float time, bool station)
        {
            // A sine at 1.8 rad/s has a period of about 3.5 s. The station curve scales its base
            // color between 0.68 and 0.92.
            float wave = (float)Math.Sin(time * 1.8f);
            if (!station)
            {
                return new Color(0.055f, 0.08f, 0.13f) * (0.16f + wave * 0.035f);
            }
            return new Color(0.035f, 0.055f, 0.085f) * (0.8f + wave * 0.12f);
        }
    }
}
