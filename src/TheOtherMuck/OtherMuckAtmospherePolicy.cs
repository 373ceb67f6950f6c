/*
 * Maps a day factor to dim lighting values. Each value blends between fixed dark and lighter ends,
 * then scales by one of the shared multipliers.
 */
using UnityEngine;

namespace TheOtherMuck
{
    public static class OtherMuckAtmospherePolicy
    {
        public const float AmbientBrightnessMultiplier = 1.3227875f;
        public const float SkyExposureMultiplier = 0.8514f;
        public const float DirectionalIntensityMultiplier = 1.1f;

        /// <summary>
        /// Color.Lerp clamps dayFactor to [0,1]. Alpha stays 1 because only the RGB channels are
        /// scaled.
        /// </summary>
        public static Color AmbientColor(float dayFactor)
        {
            var color = Color.Lerp(
                new Color(0.075f, 0.030f, 0.035f, 1f),
                new Color(0.135f, 0.055f, 0.060f, 1f),
                dayFactor);
            return new Color(
                color.r * AmbientBrightnessMultiplier,
                color.g * AmbientBrightnessMultiplier,
                color.b * AmbientBrightnessMultiplier,
                color.a);
        }

        public static float SkyExposure(float dayFactor)
        {
            // Mathf.Lerp also clamps dayFactor, so these intensities cannot go past their ends.
            return Mathf.Lerp(0.14f, 0.24f, dayFactor) * SkyExposureMultiplier;
        }

        public static float SunIntensity(float dayFactor)
        {
            return Mathf.Lerp(0.04f, 0.12f, dayFactor) * DirectionalIntensityMultiplier;
        }

        public static float MoonIntensity(float dayFactor)
        {
            return Mathf.Lerp(0.55f, 0.68f, dayFactor) * DirectionalIntensityMultiplier;
        }
    }
}
