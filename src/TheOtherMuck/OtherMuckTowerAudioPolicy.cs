/*
 * Pure numeric rules for tower audio: fixed volumes and gate falloff, a clamped orb sample gain,
 * orb falloff scaled from a sanitized world radius, and a test for starting the gate-opening clip.
 */
using System;

namespace TheOtherMuck
{
    public static class OtherMuckTowerAudioPolicy
    {
        public const float OrbVolume = .85f;
        public const float GateVolume = 1f;
        public const float GateNearDistance = 6f;
        public const float GateFarDistance = 100f;

        /// <summary>
        /// A gain of 2.5 is clamped to [-1, 1], so 0.3 becomes 0.75 and 0.5 saturates at 1.
        /// </summary>
        public static float AmplifyOrbSample(float sample) => Math.Max(-1f, Math.Min(1f, sample * 2.5f));
        static float SafeRadius(float radius) => OtherMuckTowerGatePolicy.FiniteNonnegative(radius) ? Math.Min(radius, 10000f) : 0f;
        public static float OrbNearDistance(float worldRadius) => SafeRadius(worldRadius) + 1f;
        /// <summary>
        /// A radius of 50 gives max(180, 200) * 2.5 = 500, while a NaN or negative radius gives 180
        /// * 2.5 = 450.
        /// </summary>
        public static float OrbFarDistance(float worldRadius) => Math.Max(180f, SafeRadius(worldRadius) * 4f) * 2.5f;
        /// <summary>
        /// Only a strictly newer generation plays the clip, and only while the elapsed time is
        /// still inside it.
        /// </summary>
        public static bool ShouldPlayOpening(int previousGeneration, int previousRevision, int generation, int revision,
            double elapsedSeconds, double clipSeconds) => generation >= 0 && revision >= 0 &&
            generation > previousGeneration && OtherMuckTowerGatePolicy.FiniteNonnegative(elapsedSeconds) &&
            OtherMuckTowerGatePolicy.FiniteNonnegative(clipSeconds) && elapsedSeconds < clipSeconds;
    }
}
