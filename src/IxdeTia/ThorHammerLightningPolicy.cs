/*
 * Rolls in [0, 0.25) trigger lightning, so 0.24 does and 0.25 does not.
 */
namespace IxdeTia {
    public static class ThorHammerLightningPolicy {
        public const float LightningProcChance = 0.25f;

        public static bool ShouldTriggerLightning(float roll) {
            return roll >= 0f && roll < LightningProcChance;
        }

        public static void Reset() {
        }
    }
}
