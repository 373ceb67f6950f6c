/*
 * Turns random rolls and player state into powerup-chest decisions, and builds the before/after
 * stat rows shown for a powerup. ResolveTier maps a roll in [0,1) onto three weighted tiers, and
 * ChooseDistinctIndices picks the two different offer slots. ValidateSelection,
 * ShouldUseChoiceChest and ShouldEnqueueAcquisition are pure checks that the runtime calls with
 * values it has already gathered. GetStatRows formats the stat rows through the shared
 * Distribution curve and the percent, multiplier and number formatters at the bottom. The class is
 * static and keeps no state, so every result depends only on its arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MuckExpansionPack
{
    public static class MuckPackPowerupRewardPolicy
    {
        /// <summary>
        /// Offer lifetime in seconds, measured by the runtime against unscaled time, so game time
        /// scaling does not shorten or lengthen it.
        /// </summary>
        public const float ChoiceDurationSeconds = 20f;

        /// <summary>
        /// Splits [0,1) into three bands in proportion to the weights. With weights 1/2/1 the total
        /// is 4, so roll 0.2 &lt; 0.25 gives White, 0.5 &lt; 0.75 gives Blue and 0.8 gives Orange.
        /// A weight of zero gives its band zero width.
        /// </summary>
        public static MuckPackPowerupTier ResolveTier(
            float roll,
            float whiteWeight,
            float blueWeight,
            float orangeWeight)
        {
            var total = whiteWeight + blueWeight + orangeWeight;
            // A non-finite value, a negative weight, an all-zero weight sum, or a roll outside
            // [0,1) yields Invalid, for which the runtime finds no tier list and falls back.
            if (!IsFinite(roll) || roll < 0f || roll >= 1f ||
                !IsFinite(whiteWeight) || !IsFinite(blueWeight) || !IsFinite(orangeWeight) ||
                whiteWeight < 0f || blueWeight < 0f || orangeWeight < 0f || total <= 0f)
            {
                return MuckPackPowerupTier.Invalid;
            }

            if (roll < whiteWeight / total)
                return MuckPackPowerupTier.White;
            if (roll < (whiteWeight + blueWeight) / total)
                return MuckPackPowerupTier.Blue;
            return MuckPackPowerupTier.Orange;
        }

        /// <summary>
        /// Returns two different indices below optionCount, or (-1, -1) when there are fewer than
        /// two options.
        /// </summary>
        public static (int First, int Second) ChooseDistinctIndices(
            int optionCount,
            int firstRoll,
            int secondRoll)
        {
            if (optionCount < 2)
                return (-1, -1);

            // PositiveModulo keeps negative rolls in range, so -1 with 5 options becomes 4.
            var first = PositiveModulo(firstRoll, optionCount);
            // The second index is drawn from one fewer slot and then shifted past the first. With
            // 5 options and first = 3, a roll of 3 gives 3 % 4 = 3, which is ≥ 3 and becomes 4. A
            // roll of 2 stays 2. Each index other than the first can come out, and the two never
            // coincide.
            var second = PositiveModulo(secondRoll, optionCount - 1);
            if (second >= first)
                second++;
            return (first, second);
        }

        /// <summary>
        /// A choice passes only if every condition holds: the right owner and generation, an
        /// unresolved offer, an index of 0 or 1, a sequence strictly above the last accepted one,
        /// and a finite time before expiry. Since the runtime starts the previous sequence at 0, a
        /// first choice must carry 1 or higher.
        /// </summary>
        public static bool ValidateSelection(
            bool ownerMatches,
            bool generationMatches,
            bool unresolved,
            int choiceIndex,
            long previousSequence,
            long receivedSequence,
            float now,
            float expiresAt)
        {
            return ownerMatches && generationMatches && unresolved &&
                   (choiceIndex == 0 || choiceIndex == 1) &&
                   receivedSequence > previousSequence &&
                   IsFinite(now) && IsFinite(expiresAt) && now < expiresAt;
        }

        /// <summary>
        /// A negative price or an offer already pending disables the choice chest even when
        /// rebalanced is set.
        /// </summary>
        public static bool ShouldUseChoiceChest(bool rebalanced, int price, bool alreadyPending)
        {
            return rebalanced && price >= 0 && !alreadyPending;
        }

        /// <summary>
        /// Only a real increase in quantity counts, so an unchanged or lower count, or any change
        /// made while restoring, enqueues nothing.
        /// </summary>
        public static bool ShouldEnqueueAcquisition(
            bool rebalanced,
            int beforeQuantity,
            int afterQuantity,
            bool restoring)
        {
            return rebalanced && !restoring && afterQuantity > beforeQuantity;
        }

        /// <summary>
        /// Negative stack counts are clamped to 0. The name must match a case exactly, and any
        /// other name returns an empty list.
        /// </summary>
        public static IReadOnlyList<MuckPackPowerupStatRow> GetStatRows(
            string powerupName,
            int beforeStacks,
            int afterStacks)
        {
            var before = Math.Max(0, beforeStacks);
            var after = Math.Max(0, afterStacks);
            switch (powerupName)
            {
                // Distribution gives cap × (1 − e^(−stacks × speed)). Here one stack gives (1 −
                // e^−0.2) × 0.5 ≈ 0.091, shown as 9%, and the value approaches 50% as stacks grow.
                case "Spooo Bean":
                    return Percent(
                        "Hunger Drain Reduction",
                        Distribution(before, 0.2f, 0.5f),
                        Distribution(after, 0.2f, 0.5f));
                case "Piggybank":
                    return BonusPercent(
                        "Loot Amount",
                        Distribution(before, 0.15f, 1.25f),
                        Distribution(after, 0.15f, 1.25f));
                case "Adrenaline":
                    return BonusPercent(
                        "Active Boost",
                        Distribution(before, 1f, 2f),
                        Distribution(after, 1f, 2f));
                case "Berserk":
                    return BonusPercent("Max Low-HP Damage", before, after);
                case "Broccoli":
                    return BonusPercent("Passive Healing", before * 0.05f, after * 0.05f);
                case "Red Pill":
                    // Linear values: base 100 plus 10 per stack, so 3 stacks show 130.
                    return One("Max HP", (100 + before * 10).ToString(), (100 + after * 10).ToString());
                case "Blue Pill":
                    return One("Max Shield", (before * 10).ToString(), (after * 10).ToString());
                case "Dracula":
                    return Two(
                        "HP per Kill", before.ToString(), after.ToString(),
                        "Dracula HP Capacity", (before * 40).ToString(), (after * 40).ToString());
                case "Danis Milk":
                    return One(
                        "Defense",
                        FormatNumber(RebalancedPowerupPolicy.GetDanisMilkDefenseBonus(before)),
                        FormatNumber(RebalancedPowerupPolicy.GetDanisMilkDefenseBonus(after)));
                case "Sneaker":
                    return BonusPercent(
                        "Move Speed",
                        Distribution(before, 0.08f, 1.75f),
                        Distribution(after, 0.08f, 1.75f));
                case "Jetpack":
                    return BonusPercent(
                        "Jump",
                        Distribution(before, 0.075f, 2.5f),
                        Distribution(after, 0.075f, 2.5f));
                case "Enforcer":
                    // Multiplier helpers return a factor where 1 means no change, so subtracting 1
                    // leaves the bonus fraction that BonusPercent shows with a leading +.
                    return BonusPercent(
                        "Max Move Damage",
                        RebalancedPowerupPolicy.GetEnforcerMultiplier(before, 3f * 8f) - 1f,
                        RebalancedPowerupPolicy.GetEnforcerMultiplier(after, 3f * 8f) - 1f);
                case "Dumbbell":
                    return BonusPercent(
                        "Melee Damage",
                        RebalancedPowerupPolicy.GetDumbbellStrengthMultiplier(before) - 1f,
                        RebalancedPowerupPolicy.GetDumbbellStrengthMultiplier(after) - 1f);
                case "Orange Juice":
                    return BonusPercent(
                        "Attack Speed",
                        RebalancedPowerupPolicy.GetOrangeJuiceAttackSpeedMultiplier(before) - 1f,
                        RebalancedPowerupPolicy.GetOrangeJuiceAttackSpeedMultiplier(after) - 1f);
                case "Sniper Scope":
                    // Each FormatPercent call takes the other value as its comparison, so a chance
                    // that changes by less than one whole percent still shows one decimal on both
                    // sides.
                    return Two(
                        "Proc Chance",
                        FormatPercent(
                            RebalancedPowerupPolicy.GetSniperScopeProcChance(before),
                            RebalancedPowerupPolicy.GetSniperScopeProcChance(after)),
                        FormatPercent(
                            RebalancedPowerupPolicy.GetSniperScopeProcChance(after),
                            RebalancedPowerupPolicy.GetSniperScopeProcChance(before)),
                        "Proc Damage",
                        FormatMultiplier(RebalancedPowerupPolicy.GetSniperScopeDamageMultiplier(before)),
                        FormatMultiplier(RebalancedPowerupPolicy.GetSniperScopeDamageMultiplier(after)));
                case "Bulldozer":
                    return Percent(
                        "Knockback Chance",
                        RebalancedPowerupPolicy.GetBulldozerProcChance(before),
                        RebalancedPowerupPolicy.GetBulldozerProcChance(after));
                case "Knuts Hammer":
                    return Two(
                        "Lightning Chance",
                        FormatPercent(Distribution(before, 0.12f, 0.4f), Distribution(after, 0.12f, 0.4f)),
                        FormatPercent(Distribution(after, 0.12f, 0.4f), Distribution(before, 0.12f, 0.4f)),
                        "Lightning Damage",
                        before > 0 ? FormatMultiplier(2f + Distribution(before, 0.12f, 1f)) : "—",
                        after > 0 ? FormatMultiplier(2f + Distribution(after, 0.12f, 1f)) : "—");
                case "Horseshoe":
                    return Percent(
                        "Critical Chance",
                        RebalancedPowerupPolicy.GetCritChance(before),
                        RebalancedPowerupPolicy.GetCritChance(after));
                case "Crimson Dagger":
                    return Percent("Lifesteal", Distribution(before, 0.1f, 0.5f), Distribution(after, 0.1f, 0.5f));
                case "Checkered Shirt":
                    return BonusPercent("Resource Yield", Distribution(before, 0.3f, 4f), Distribution(after, 0.3f, 4f));
                case "Juice":
                    return BonusPercent(
                        "Crit Speed Boost",
                        Distribution(before, 0.3f, 1f),
                        Distribution(after, 0.3f, 1f));
                case "Peanut Butter":
                    return BonusPercent("Stamina", before * 0.15f, after * 0.15f);
                case "Janniks Frog":
                    return One("Extra Jumps", before.ToString(), after.ToString());
                case "Robin Hood Hat":
                    // The local named draw holds the before value and projectile holds the after
                    // value. ThreeBonusPercent writes that same pair onto all three rows.
                    var draw = Distribution(before, 0.06f, 2f);
                    var projectile = Distribution(after, 0.06f, 2f);
                    return ThreeBonusPercent("Bow Damage", "Draw Speed", "Projectile Speed", draw, projectile);
                case "Wings of Glory":
                    return BonusPercent(
                        "Falling Damage",
                        RebalancedPowerupPolicy.GetFallWingsMultiplier(before) - 1f,
                        RebalancedPowerupPolicy.GetFallWingsMultiplier(after) - 1f);
                default:
                    return Array.Empty<MuckPackPowerupStatRow>();
            }
        }

        /// <summary>
        /// Rounds both values as percentages to whole numbers. If they round to the same integer
        /// but differ by more than 0.0001 percentage points, value is shown with one decimal
        /// instead. For 0.0906 against 0.094, both round to 9, so the result is "9.1%" rather than
        /// "9%".
        /// </summary>
        public static string FormatPercent(float value, float comparison)
        {
            var percent = value * 100f;
            var reference = comparison * 100f;
            var rounded = RoundToInt(percent);
            return rounded == RoundToInt(reference) && Math.Abs(percent - reference) > 0.0001f
                ? percent.ToString("0.0") + "%"
                : rounded + "%";
        }

        private static IReadOnlyList<MuckPackPowerupStatRow> One(string label, string before, string after)
        {
            return new[] { new MuckPackPowerupStatRow(label, before, after) };
        }

        private static IReadOnlyList<MuckPackPowerupStatRow> Two(
            string firstLabel,
            string firstBefore,
            string firstAfter,
            string secondLabel,
            string secondBefore,
            string secondAfter)
        {
            return new[]
            {
                new MuckPackPowerupStatRow(firstLabel, firstBefore, firstAfter),
                new MuckPackPowerupStatRow(secondLabel, secondBefore, secondAfter),
            };
        }

        private static IReadOnlyList<MuckPackPowerupStatRow> ThreeBonusPercent(
            string firstLabel,
            string secondLabel,
            string thirdLabel,
            float before,
            float after)
        {
            // The before and after texts are formatted once, each compared against the other, and
            // reused on every row.
            var beforeText = "+" + FormatPercent(before, after);
            var afterText = "+" + FormatPercent(after, before);
            return new[]
            {
                new MuckPackPowerupStatRow(firstLabel, beforeText, afterText),
                new MuckPackPowerupStatRow(secondLabel, beforeText, afterText),
                new MuckPackPowerupStatRow(thirdLabel, beforeText, afterText),
            };
        }

        private static IReadOnlyList<MuckPackPowerupStatRow> BonusPercent(
            string label,
            float before,
            float after)
        {
            return One(label, "+" + FormatPercent(before, after), "+" + FormatPercent(after, before));
        }

        private static IReadOnlyList<MuckPackPowerupStatRow> Percent(
            string label,
            float before,
            float after)
        {
            return One(label, FormatPercent(before, after), FormatPercent(after, before));
        }

        private static float Distribution(int stacks, float speed, float cap)
        {
            // Math.Pow with 2.71828 approximates e^x. Zero stacks give exactly 0.
            return (1f - (float)Math.Pow(2.71828f, -stacks * speed)) * cap;
        }

        private static string FormatMultiplier(float value)
        {
            // Values within 0.05 of a whole number print without a decimal, so 2.03 gives "2x" and
            // 2.36 gives "2.4x".
            return value.ToString(Math.Abs(value - RoundToInt(value)) < 0.05f ? "0" : "0.0") + "x";
        }

        private static string FormatNumber(float value)
        {
            return value.ToString(Math.Abs(value - RoundToInt(value)) < 0.05f ? "0" : "0.0");
        }

        private static int RoundToInt(float value)
        {
            // Rounds halves away from zero, so 2.5 gives 3 and -2.5 gives -3, unlike the default
            // banker's rounding of Math.Round.
            return value >= 0f ? (int)Math.Floor(value + 0.5f) : (int)Math.Ceiling(value - 0.5f);
        }

        private static int PositiveModulo(int value, int modulus)
        {
            // The C# % operator keeps the sign of the dividend, so a negative remainder is shifted
            // up by one modulus.
            var result = value % modulus;
            return result < 0 ? result + modulus : result;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
