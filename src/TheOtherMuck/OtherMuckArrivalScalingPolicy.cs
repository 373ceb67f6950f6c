/*
 * Turns player strength reports into enemy stats and pacing for each arrival. CreateSnapshot drops
 * invalid contributions, falls back to a per-difficulty default when none remain, and takes the
 * median offense and sustain. Those medians become a common-enemy HP and raw damage scaled by
 * difficulty. GetEnemyHpTarget then multiplies that HP by a per-mob ratio and the day growth
 * multipliers. The other methods give day- and difficulty-based spawn caps, spawn intervals,
 * roster unlocks and support-wave sizes. Everything is static and stateless, and the lookup tables
 * are only read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TheOtherMuck
{
    public static class OtherMuckArrivalScalingPolicy
    {
        /// <summary>
        /// Divisor for the vanilla HP ratios, so a 60 HP mob such as Goblin gets ratio 1 and Gronk
        /// (650) gets about 10.83.
        /// </summary>
        public const float CommonReferenceHp = 60f;
        public const float CommonReferenceRawAttackDamage = 10f;
        public const float MommyCommonHpRatio = 60f;
        public const float MommyHealthMultiplier = 0.8f;
        public const float SmeagullCommonHpRatio = 60f;
        public const float SmeagullBowDamageTakenMultiplier = 0.7f;

        /// <summary>
        /// Ten entries per difficulty, indexed by the day clamped to 0..9 in GetActiveMobCap.
        /// </summary>
        private static readonly int[] EasyMobCaps = { 3, 4, 5, 7, 9, 11, 13, 15, 17, 18 };
        private static readonly int[] NormalMobCaps = { 3, 5, 7, 10, 13, 16, 18, 20, 22, 24 };
        private static readonly int[] GamerMobCaps = { 4, 6, 10, 14, 18, 21, 24, 26, 28, 30 };
        /// <summary>
        /// Indexed in GetSmeagullSupportWaveCount by the wave index plus one, clamped to 1..4.
        /// </summary>
        private static readonly int[] EasySmeagullWaves = { 4, 6, 8, 10, 15 };
        private static readonly int[] NormalSmeagullWaves = { 6, 8, 12, 15, 20 };
        private static readonly int[] GamerSmeagullWaves = { 12, 14, 18, 22, 26 };
        /// <summary>
        /// The comparer is case-insensitive, so exact lookups ignore case. GetVanillaHpRatio also
        /// scans these keys as case-insensitive substrings.
        /// </summary>
        private static readonly Dictionary<string, float> VanillaBaseHp =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
            {
                ["Lil Dave"] = 40f,
                ["Goblin"] = 60f,
                ["Wolf"] = 60f,
                ["Fire Dave"] = 100f,
                ["Water Dave"] = 100f,
                ["Electric Dave"] = 100f,
                ["Wyvern"] = 100f,
                ["Golem"] = 150f,
                ["Gronk"] = 650f,
                ["Guardian"] = 650f,
                ["Chief"] = 650f,
                ["Big Chunk"] = 700f,
                ["Stone Golem"] = 700f,
                ["Bob"] = 2500f,
                ["Dragon"] = 2500f
            };

        public static float EncounterHealthMultiplier(bool mommy)
        {
            return mommy ? MommyHealthMultiplier : 1f;
        }

        /// <summary>
        /// Scales the part above 1 by the weight, clamped to [0,1]. For full 2 and weight 0.5 the
        /// result is 1 + 1 × 0.5 = 1.5. A negative full multiplier is treated as 0.
        /// </summary>
        public static float GetPartialMultiplier(float fullMultiplier, float weight)
        {
            return 1f + (Math.Max(0f, fullMultiplier) - 1f) *
                Math.Max(0f, Math.Min(1f, weight));
        }

        /// <summary>
        /// Counts half of the expected crit bonus. For chance 0.2 and multiplier 2 the result is 1
        /// + 0.2 × 1 × 0.5 = 1.1.
        /// </summary>
        public static float GetExpectedCritMultiplier(float critChance, float critMultiplier)
        {
            return 1f + Math.Max(0f, critChance) * Math.Max(0f, critMultiplier - 1f) * 0.5f;
        }

        /// <summary>
        /// A null input returns 0. The 0.02 floor keeps the divisor positive when defense is 1 or
        /// more. Recovery adds at most 35% of the pool. For example, 100 HP with 0.5 defense gives
        /// a pool of 200 and 100 recovery gives 200 effective, so the result is 200 + min(70, 100)
        /// = 270.
        /// </summary>
        public static float GetSustainEhp(OtherMuckDurabilityInputs inputs)
        {
            if (inputs == null)
            {
                return 0f;
            }

            var healthMultiplier = Math.Max(0.02f, 1f - inputs.DefensePercent);
            var effectivePool = (inputs.MaxHp + inputs.MaxShield) / healthMultiplier;
            var recoveryHp =
                inputs.RecoveryHpOverTwentySeconds / healthMultiplier;

            return effectivePool + Math.Min(
                effectivePool * 0.35f,
                recoveryHp * 0.5f);
        }

        public static OtherMuckArrivalSnapshot CreateSnapshot(
            long generation,
            GameSettings.Difficulty difficulty,
            IEnumerable<OtherMuckArrivalContribution> contributions)
        {
            // A null sequence is treated as empty, and contributions failing IsValidContribution
            // are discarded.
            var values = (contributions ?? Enumerable.Empty<OtherMuckArrivalContribution>())
                .Where(IsValidContribution)
                .ToArray();

            if (values.Length == 0)
            {
                // Ensures Median always gets at least one value, which it needs because it indexes
                // the array directly.
                values = new[] { GetFallbackContribution(difficulty) };
            }

            // The two medians are taken separately, so they may come from different contributions.
            var medianOffense = Median(values.Select(value => value.OffenseScore));
            var medianSustain = Median(values.Select(value => value.SustainEhp));

            return new OtherMuckArrivalSnapshot(
                generation,
                difficulty,
                values.Length,
                medianOffense,
                medianSustain,
                GetCommonHpAtArrival(medianOffense, difficulty),
                GetCommonRawDamageAtArrival(medianSustain, difficulty));
        }

        /// <summary>
        /// Accepts only non-null contributions with finite offense in [1, 100000] and finite
        /// sustain in [1, 1000000].
        /// </summary>
        public static bool IsValidContribution(OtherMuckArrivalContribution contribution)
        {
            return contribution != null &&
                IsFinite(contribution.OffenseScore) &&
                IsFinite(contribution.SustainEhp) &&
                contribution.OffenseScore >= 1f &&
                contribution.OffenseScore <= 100000f &&
                contribution.SustainEhp >= 1f &&
                contribution.SustainEhp <= 1000000f;
        }

        /// <summary>
        /// Offense is fixed at 70. Sustain is 500 on Easy, 700 on Gamer and 600 on any other
        /// difficulty.
        /// </summary>
        public static OtherMuckArrivalContribution GetFallbackContribution(
            GameSettings.Difficulty difficulty)
        {
            return new OtherMuckArrivalContribution(
                70f,
                difficulty == GameSettings.Difficulty.Easy
                    ? 500f
                    : difficulty == GameSettings.Difficulty.Gamer
                        ? 700f
                        : 600f);
        }

        public static float GetCommonHpAtArrival(float medianOffense)
        {
            return GetCommonHpAtArrival(
                medianOffense,
                GameSettings.Difficulty.Normal);
        }

        public static float GetCommonHpAtArrival(
            float medianOffense,
            GameSettings.Difficulty difficulty)
        {
            // For example, a median offense of 70 gives 175 on Easy, 210 on Normal and 245 on
            // Gamer. Offense below 1 counts as 1.
            var offenseRatio = difficulty == GameSettings.Difficulty.Easy
                ? 2.5f
                : difficulty == GameSettings.Difficulty.Gamer ? 3.5f : 3f;
            return Math.Max(1f, medianOffense) * offenseRatio;
        }

        public static float GetCommonRawDamageAtArrival(
            float medianSustainEhp,
            GameSettings.Difficulty difficulty)
        {
            // A larger divisor means weaker enemies. For example, a sustain of 600 gives about
            // 66.7 on Easy, 82.8 on Normal and 120 on Gamer.
            var divisor = difficulty == GameSettings.Difficulty.Easy
                ? 9f
                : difficulty == GameSettings.Difficulty.Gamer ? 5f : 7.25f;
            return Math.Max(1f, medianSustainEhp) / divisor;
        }

        public static float GetEnemyHpTarget(
            float commonHpAtArrival,
            string mobName,
            float hpDayMultiplier,
            float sourcePlayerMultiplier)
        {
            // Every factor is floored, so the target stays positive even for zero or negative
            // inputs.
            return Math.Max(1f, commonHpAtArrival) *
                GetVanillaHpRatio(mobName) *
                Math.Max(0.01f, hpDayMultiplier) *
                Math.Max(0.01f, sourcePlayerMultiplier);
        }

        /// <summary>
        /// Tries an exact name match first. Otherwise the longest key found inside the name wins,
        /// so "Stone Golem Elite" uses Stone Golem (700) rather than Golem (150). A name matching
        /// no key returns 1.
        /// </summary>
        public static float GetVanillaHpRatio(string mobName)
        {
            if (!string.IsNullOrEmpty(mobName) &&
                VanillaBaseHp.TryGetValue(mobName, out var exact))
            {
                return exact / CommonReferenceHp;
            }

            var value = mobName ?? string.Empty;
            foreach (var item in VanillaBaseHp.OrderByDescending(entry => entry.Key.Length))
            {
                if (value.IndexOf(item.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return item.Value / CommonReferenceHp;
                }
            }

            return 1f;
        }

        public static float GetSmeagullHpTarget(float commonHpAtArrival)
        {
            // Smeagull and Mommy both sit at 60 times the common HP, before any encounter
            // multiplier.
            return Math.Max(1f, commonHpAtArrival) * SmeagullCommonHpRatio;
        }

        public static float GetMommyHpTarget(float commonHpAtArrival)
        {
            return Math.Max(1f, commonHpAtArrival) * MommyCommonHpRatio;
        }

        public static float[] CreateSmeagullSupportThresholds(
            float[] randomRolls)
        {
            // Each threshold is its base ± 0.09, from a roll clamped to [0,1]. A missing roll
            // counts as 0.5, which gives exactly the base.
            var bases = new[] { 0.75f, 0.5f, 0.25f, 0.1f };
            var thresholds = new float[bases.Length];
            for (var index = 0; index < bases.Length; index++)
            {
                var random = randomRolls != null && index < randomRolls.Length
                    ? Math.Max(0f, Math.Min(1f, randomRolls[index]))
                    : 0.5f;
                thresholds[index] = bases[index] - 0.09f + random * 0.18f;
            }

            // The ±0.09 bands of the bases 0.25 and 0.1 overlap (0.16..0.34 and 0.01..0.19), so
            // sorting and reversing restores descending order.
            Array.Sort(thresholds);
            Array.Reverse(thresholds);
            return thresholds;
        }

        public static float GetHpDayMultiplier(
            GameSettings.Difficulty difficulty,
            int otherMuckDay)
        {
            // Extra HP reached by day 9. For example, Normal day 9 gives 1 + 0.6 = 1.6.
            var final = difficulty == GameSettings.Difficulty.Easy
                ? 0.40f
                : difficulty == GameSettings.Difficulty.Gamer ? 0.85f : 0.60f;
            return GetTenNightGrowthMultiplier(otherMuckDay, final, 1.15f);
        }

        public static float GetDamageDayMultiplier(
            GameSettings.Difficulty difficulty,
            int otherMuckDay)
        {
            // Normal reuses the bow multiplier value 0.7 as its final damage growth.
            var final = difficulty == GameSettings.Difficulty.Easy
                ? 0.45f
                : difficulty == GameSettings.Difficulty.Gamer
                    ? 1f
                    : SmeagullBowDamageTakenMultiplier;
            return GetTenNightGrowthMultiplier(otherMuckDay, final, 1.1f);
        }

        public static int GetActiveMobCap(
            GameSettings.Difficulty difficulty,
            int otherMuckDay,
            int activePlayers)
        {
            // Days past 9 use the last cap. Only players beyond the first add slots.
            var day = Math.Max(0, Math.Min(9, otherMuckDay));
            var players = Math.Max(0, activePlayers - 1);
            var caps = difficulty == GameSettings.Difficulty.Easy
                ? EasyMobCaps
                : difficulty == GameSettings.Difficulty.Gamer ? GamerMobCaps : NormalMobCaps;
            // Up to day 2 each extra player adds one slot. From day 3 the per-player bonus is 2, 3
            // or 4 by difficulty. For example, Normal day 5 with 3 players gives 16 + 2 × 3 = 22.
            var firstQuarter = day > 2
                ? difficulty == GameSettings.Difficulty.Easy
                    ? 2
                    : difficulty == GameSettings.Difficulty.Gamer ? 4 : 3
                : 1;
            return caps[day] + players * firstQuarter;
        }

        public static float GetSpawnIntervalSeconds(
            GameSettings.Difficulty difficulty,
            int otherMuckDay)
        {
            // Days 0 and 1 use fixed intervals. Later days interpolate from the starting value
            // toward the finish value by day/9.
            var day = Math.Max(0, otherMuckDay);
            if (day == 0)
            {
                return difficulty == GameSettings.Difficulty.Easy
                    ? 32f
                    : difficulty == GameSettings.Difficulty.Gamer ? 25f : 28f;
            }
            if (day == 1)
            {
                return difficulty == GameSettings.Difficulty.Easy
                    ? 30f
                    : difficulty == GameSettings.Difficulty.Gamer ? 23f : 26f;
            }

            var normalHard = difficulty == GameSettings.Difficulty.Gamer ? 20f : 24f;
            var easyHard = difficulty == GameSettings.Difficulty.Easy ? 28f : normalHard;
            var finish = difficulty == GameSettings.Difficulty.Easy
                ? 22f
                : difficulty == GameSettings.Difficulty.Gamer ? 14f : 18f;
            // Day 2 already starts at progress 2/9, so Normal gives about 24 − 6 × 0.222 = 22.67
            // seconds, reaching 18 at day 9 and after.
            var progress = Math.Max(0, Math.Min(9, day)) / 9f;
            return easyHard + (finish - easyHard) * progress;
        }

        public static bool IsRosterTierAvailable(
            int otherMuckDay,
            OtherMuckRosterTier tier)
        {
            var day = Math.Max(0, otherMuckDay);
            if (tier == OtherMuckRosterTier.Common)
            {
                return true;
            }
            if (tier == OtherMuckRosterTier.Wolf)
            {
                return day >= 2;
            }
            if (tier == OtherMuckRosterTier.Elemental)
            {
                return day >= 3;
            }
            // Any tier other than Common, Wolf or Elemental unlocks on day 6.
            return day >= 6;
        }

        public static SmeagullSupportCategory GetSmeagullSupportCategory(float roll)
        {
            // For a uniform roll the odds are 40% Common, 35% Elemental, 20% Heavy and 5% Boss.
            // The upper clamp below 1 keeps a roll of 1 in range.
            var value = Math.Max(0f, Math.Min(0.999999f, roll));
            if (value < 0.4f)
            {
                return SmeagullSupportCategory.Common;
            }
            if (value < 0.75f)
            {
                return SmeagullSupportCategory.Elemental;
            }
            if (value < 0.95f)
            {
                return SmeagullSupportCategory.Heavy;
            }
            return SmeagullSupportCategory.Boss;
        }

        public static int GetSmeagullSupportWaveCount(
            GameSettings.Difficulty difficulty,
            int waveIndex,
            int activePlayers)
        {
            var index = Math.Max(1, Math.Min(4, waveIndex + 1));
            var waves = difficulty == GameSettings.Difficulty.Easy
                ? EasySmeagullWaves
                : difficulty == GameSettings.Difficulty.Gamer
                    ? GamerSmeagullWaves
                    : NormalSmeagullWaves;
            var playerBonus = difficulty == GameSettings.Difficulty.Easy
                ? 1
                : difficulty == GameSettings.Difficulty.Gamer ? 3 : 2;
            // For example, Normal wave 0 with 2 players gives waves[1] = 8 + 1 × 2 = 10.
            return waves[index] + Math.Max(0, activePlayers - 1) * playerBonus;
        }

        public static bool CanAddSmeagullSupportBoss(int bossesAlreadySelected)
        {
            // At most one boss can be selected.
            return bossesAlreadySelected < 1;
        }

        public static float GetKnockbackScale(bool bossOrBrute)
        {
            return bossOrBrute ? 0.2f : 0.5f;
        }

        public static bool ShouldSendKnockback(
            bool mobExists,
            bool active,
            bool hasMobType)
        {
            return mobExists && active && hasMobType;
        }

        /// <summary>
        /// Growth follows progress raised to the exponent, with progress being the day clamped to
        /// 0..9 and divided by 9. For example, day 4.5 equivalent progress 0.5 with exponent 1.15
        /// gives about 0.45 of finalGrowth.
        /// </summary>
        private static float GetTenNightGrowthMultiplier(
            int otherMuckDay,
            float finalGrowth,
            float exponent)
        {
            var progress = Math.Max(0, Math.Min(9, otherMuckDay)) / 9.0;
            return 1f + finalGrowth * (float)Math.Pow(progress, exponent);
        }

        /// <summary>
        /// An even count averages the two middle values, so [1, 3, 5, 7] gives 4.
        /// </summary>
        private static float Median(IEnumerable<float> values)
        {
            var ordered = values.OrderBy(value => value).ToArray();
            var middle = ordered.Length / 2;
            return ordered.Length % 2 == 1
                ? ordered[middle]
                : (ordered[middle - 1] + ordered[middle]) * 0.5f;
        }

        /// <summary>
        /// Used so NaN or infinite scores are rejected before the range checks.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
