/*
 * Turns powerup stack counts into stat values. Most getters pass the stack count through
 * CumulativeDistribution, a saturating exponential rising from zero toward a maximum, then add a
 * base of 1 or clamp the result with one of the cap constants below. The knockback members only
 * forward their arguments to OtherMuckArrivalScalingPolicy.
 */
using TheOtherMuck;
using UnityEngine;

namespace MuckExpansionPack
{
    public static class RebalancedPowerupPolicy
    {
        public const float CritChanceCap = 0.65f;
        public const float SniperProcChanceCap = 0.15f;
        public const float SniperDamageCap = 71f;
        public const float EnforcerBonusCap = 2f;
        public const float BulldozerProcChanceCap = 0.4f;
        public const float OtherMuckBulldozerProcChanceCap = 0.2f;
        public const float WingsBonusCap = 1.15f;
        public const float DanisMilkDefenseCap = 32f;

        /// <summary>
        /// The curve adds at most 0.55 to the 0.1 base, so results stay under 0.65; ten stacks give
        /// 0.1 + (1 - e^-0.7) * 0.55, about 0.38.
        /// </summary>
        public static float GetCritChance(int horseshoeStacks)
        {
            return Mathf.Min(CritChanceCap, 0.1f + CumulativeDistribution(horseshoeStacks, 0.07f, 0.55f));
        }

        public static float GetSniperScopeProcChance(int stacks)
        {
            return CumulativeDistribution(Mathf.Max(0, stacks), 0.14f, SniperProcChanceCap);
        }

        public static float GetSniperScopeProcMultiplier(int stacks)
        {
            return CumulativeDistribution(Mathf.Max(0, stacks), 0.25f, 50f);
        }

        public static float GetSniperScopeDamageMultiplier(int stacks)
        {
            // One stack gives 1 + (1 - e^-0.3) * 70, about 19.1, and the multiplier approaches 71
            // as stacks grow.
            return 1f + CumulativeDistribution(Mathf.Max(0, stacks), 0.3f, 70f);
        }

        public static float GetDumbbellStrengthMultiplier(int stacks)
        {
            // Linear with no ceiling: five stacks give 1.5.
            return 1f + (Mathf.Max(0, stacks) * 0.1f);
        }

        public static float GetOrangeJuiceAttackSpeedMultiplier(int stacks)
        {
            return 1f + CumulativeDistribution(stacks, 0.1f, 0.75f);
        }

        public static float GetFallWingsMultiplier(int stacks)
        {
            return stacks <= 0 ? 1f : 1f + CumulativeDistribution(stacks, 0.22f, WingsBonusCap);
        }

        public static float GetDanisMilkDefenseBonus(int stacks)
        {
            return stacks <= 0 ? 0f : CumulativeDistribution(stacks, 0.075f, DanisMilkDefenseCap);
        }

        public static float GetEnforcerMultiplier(int stacks, float speed)
        {
            if (stacks <= 0)
            {
                return 1f;
            }

            // BulldozerProcChanceCap supplies the 0.4 growth rate here; one stack at speed 20
            // gives about 1.66, and at speed 10 about 1.33.
            float enforcerBonus = CumulativeDistribution(stacks, BulldozerProcChanceCap, EnforcerBonusCap);
            float movementFactor = Mathf.Max(0f, speed) / 20f;
            return 1f + (enforcerBonus * movementFactor);
        }

        public static float GetBulldozerProcChance(int stacks)
        {
            // SniperProcChanceCap supplies the 0.15 rate of a curve nearing 1, so the 0.4 cap
            // binds from four stacks, where the raw value is about 0.45.
            return Mathf.Min(
                BulldozerProcChanceCap,
                CumulativeDistribution(Mathf.Max(0, stacks), SniperProcChanceCap, 1f));
        }

        public static float GetBulldozerProcChance(int stacks, bool onOtherMuck)
        {
            if (!onOtherMuck)
            {
                return GetBulldozerProcChance(stacks);
            }

            // The 0.2 cap binds from two stacks, where the raw value is about 0.26.
            return Mathf.Min(
                OtherMuckBulldozerProcChanceCap,
                CumulativeDistribution(Mathf.Max(0, stacks), SniperProcChanceCap, 1f));
        }

        public static float GetOtherMuckKnockbackScale(bool bossOrBrute)
        {
            return OtherMuckArrivalScalingPolicy.GetKnockbackScale(bossOrBrute);
        }

        public static bool ShouldSendKnockback(bool mobExists, bool active, bool hasMobType)
        {
            return OtherMuckArrivalScalingPolicy.ShouldSendKnockback(mobExists, active, hasMobType);
        }

        public static float CumulativeDistribution(int amount, float scaleSpeed, float maxValue)
        {
            // 2.71828 approximates e; an amount of zero yields 0, and each further unit closes a
            // fixed fraction of the remaining gap to maxValue.
            return (1f - Mathf.Pow(2.71828f, -(amount * scaleSpeed))) * maxValue;
        }
    }
}
