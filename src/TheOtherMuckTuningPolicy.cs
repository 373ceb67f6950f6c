/*
 * Holds the fixed tuning numbers for the Other Muck mode, plus pure helpers that turn difficulty,
 * day count, player count and mob names into multipliers, caps, wave sizes, slot roles and UI
 * text. Every method is static and keeps no state, so callers can query them at any time and in
 * any order. Several helpers build on each other: the spawn multiplier is the smaller of the
 * configured multiplier and the day-based strength overlay, and the final army total sums per-wave
 * enemy and boss counts. Final army slots are numbered from zero. The first FinalArmyInitialCount
 * slots form an opening batch, and later slots are given to the boss or brute pool by their
 * offset.
 */
using UnityEngine;

namespace TheOtherMuck
{
    /// <summary>
    /// All values are compile-time constants except QuestDropGlowAlpha, which is computed once when
    /// the type is first used.
    /// </summary>
    public static class TheOtherMuckTuningPolicy
    {
        public const float OtherBobVisualScaleMultiplier = 1.5f;
        public const float OtherBobDamageMultiplier = 2.1675f;
        public const float ArrivalMorningTime = 0.75f;
        public const float ArrivalSpawnGraceSeconds = 45f;
        public const float NightBruteVisualScale = 1.6f;
        public const float NightBruteHpMultiplier = 2f;
        public const float NightBruteDamageMultiplier = 1.15f;
        public const float SplitterChildMultiplier = 0.5f;
        public const float SplitterChildVisualScale = 0.65f;
        public const float SmeagullMobMultiplier = 60f;
        public const float SmeagullBowDamageMultiplier = 0.7f;
        public const float SmeagullPreBuffVisualScale = 5f;
        public const float SmeagullProjectileDamageMultiplier = 7.5f;
        public const float SmeagullSupportSpawnIntervalSeconds = 30f;
        public const int SmeagullSupportSpawnCount = 4;
        public const int SmeagullSupportActiveCap = 12;
        public const float SmeagullSupportMobMultiplier = 1.45f;
        public const int OtherMuckNightPressureDayOffset = 4;
        public const int StormLightningEffectId = 0;
        public const float StormLightningMinIntervalSeconds = 0.25f;
        public const float StormLightningMaxIntervalSeconds = 0.75f;
        public const float FinalArmyDelaySeconds = 30f;
        public const float FinalArmyReinforcementDelaySeconds = 15f;
        public const float FinalArmyWaveBreatherSeconds = 10f;
        public const int FinalArmyInitialCount = 20;
        public const int FinalArmyBatchSize = 10;
        public const int FinalArmyBossSlotStride = 10;
        public const float BalanceRestoredEndDelaySeconds = 15f;
        public const float FinalPortalWaitingVoidHeight = 650f;
        public const float StormUnstickNudgeHeight = 1.75f;
        public const float StormUnstickStartProgress = 0.92f;
        public const float StormUnstickWaterDepthThreshold = 1.2f;
        public const float OtherMuckAmbientRedFlashMinIntervalSeconds = 4.5f;
        public const float OtherMuckAmbientRedFlashMaxIntervalSeconds = 9f;
        public const float OtherMuckAmbientRedFlashDurationSeconds = 0.38f;
        public const float OtherMuckAmbientRedFlashPeakIntensity = 1.35f;
        public const float QuestDropBeamAlpha = 0.22f;
        public const float QuestDropBeamRadius = 1.08f;
        public const float QuestDropBeamEmissionMultiplier = 1.25f;
        /// <summary>
        /// This cannot be const because Mathf.Min is a method call. 0.22 * 0.25 + 0.002 = 0.057,
        /// which is below the 0.06 ceiling, so the glow alpha ends up 0.057.
        /// </summary>
        public static readonly float QuestDropGlowAlpha
            = Mathf.Min(0.06f, QuestDropBeamAlpha * 0.25f + 0.002f);
        public const float QuestDropGlowEmissionMultiplier = 2.15f;
        public const float QuestDropPointLightIntensity = 3.6f;
        public const bool QuestDropUsesSolidCylinder = false;
        public const int QuestDropRayCount = 1;
        public const float QuestDropRayWidth = 0.65f;
        public const float FirstNightWarningStartTime = 0.42f;
        public const float FirstNightWarningEndTime = 0.50f;

        public static int GetBossCoinReward(int connectedPlayers)
        {
            // Negative player counts clamp to zero, and the product is computed in long so a huge
            // count cannot wrap before it is capped at int.MaxValue. For example, 3 players give
            // 1500 coins.
            long players = System.Math.Max(0L, connectedPlayers);
            long reward = players * 500L;
            return (int)System.Math.Min(int.MaxValue, reward);
        }

        public static float GetMobMultiplier(
            float configuredMultiplier)
        {
            // Any non-positive configured value, zero included, falls back to the value of
            // StormUnstickNudgeHeight, 1.75. A positive value passes through unchanged.
            return configuredMultiplier > 0f
                ? configuredMultiplier : StormUnstickNudgeHeight;
        }

        public static float GetOtherBobBossMultiplier(
            float configuredMultiplier)
        {
            // A non-positive configured value falls back to 3.75, and a positive one is returned
            // as is.
            return configuredMultiplier > 0f
                ? configuredMultiplier : 3.75f;
        }

        public static float GetOtherMuckStrengthOverlay(int otherMuckDay)
        {
            // This overload applies the Normal difficulty curve.
            return GetOtherMuckStrengthOverlay(
                GameSettings.Difficulty.Normal, otherMuckDay);
        }

        public static float GetOtherMuckStrengthOverlay(
            GameSettings.Difficulty difficulty,
            int otherMuckDay)
        {
            // The Normal curve starts at 1.15, grows 0.05 per day and caps at 1.75. Easy and Gamer
            // take their numbers from other constants: Easy caps at 1.35, and Gamer starts at
            // 1.25.
            float startingStrength = NightBruteDamageMultiplier;
            float growth = 0.05f;
            float maximum = StormUnstickNudgeHeight;
            if (difficulty == GameSettings.Difficulty.Easy)
            {
                startingStrength
                    = 1.05f;
                growth = 0.03f;
                maximum = OtherMuckAmbientRedFlashPeakIntensity;
            }
            else if (difficulty == GameSettings.Difficulty.Gamer)
            {
                startingStrength
                    = QuestDropBeamEmissionMultiplier;
                growth = 0.065f;
                maximum = 2f;
            }

            // Negative days count as day 0. On Normal, day 6 gives 1.15 + 0.30 = 1.45 and day 12
            // reaches exactly 1.75. On Gamer, day 12 gives 1.25 + 0.78 = 2.03, which is clamped to
            // 2.
            return Mathf.Min(maximum,
                startingStrength
                + Mathf.Max(0, otherMuckDay) * growth);
        }

        public static float GetOtherMuckSpawnMultiplier(
            float configuredMultiplier,
            int otherMuckDay)
        {
            // The day overlay acts as a ceiling on the configured value. With nothing configured
            // (0) on day 0, the result is min(1.75, 1.15) = 1.15.
            return Mathf.Min(
                GetMobMultiplier(configuredMultiplier),
                GetOtherMuckStrengthOverlay(otherMuckDay));
        }

        public static float GetOtherMuckSpawnMultiplier(
            float configuredMultiplier,
            GameSettings.Difficulty difficulty,
            int otherMuckDay)
        {
            float configuredValue
                = GetMobMultiplier(configuredMultiplier);
            float difficultyFloor;
            // On Gamer the floor is at least 2 and the overlay never exceeds 2. On Easy the floor
            // is 1.35 and the Easy overlay caps at 1.35. So on both difficulties the result equals
            // the overlay whatever is configured, and only Normal and other difficulties are
            // limited by the configured value.
            if (difficulty == GameSettings.Difficulty.Gamer)
            {
                difficultyFloor
                    = Mathf.Max(2f, configuredValue);
            }
            else
            {
                difficultyFloor
                    = difficulty == GameSettings.Difficulty.Easy
                    ? OtherMuckAmbientRedFlashPeakIntensity
                    : configuredValue;
            }
            // On Easy, day 0 gives min(1.35, 1.05) = 1.05, which climbs to 1.35 by day 10 (1.05 +
            // 0.30).
            return Mathf.Min(difficultyFloor,
                GetOtherMuckStrengthOverlay(
                    difficulty, otherMuckDay));
        }

        public static int GetNightPressureWaveCount(int otherMuckDay)
        {
            // The offset makes day 0 count as scaling day 4, so integer division already gives 1 +
            // 4/3 = 2 waves. Day 2 gives 3 waves, and day 5 gives 1 + 9/3 = 4, the clamp ceiling.
            int scalingDay = Mathf.Max(0, otherMuckDay)
                + OtherMuckNightPressureDayOffset;
            return Mathf.Clamp(1 + scalingDay / 3, 1, 4);
        }

        public static float GetNightBruteChance(int otherMuckDay)
        {
            // Brutes never appear before day 6. Day 6 gives 0.04 + 0.09 = 0.13 and day 9 gives
            // 0.175. From day 10 the raw 0.19 is held to 0.18.
            if (otherMuckDay < 6) return 0f;
            float chance = Mathf.Min(
                0.18f, 0.04f + Mathf.Max(0, otherMuckDay) * 0.015f);
            // Rounding to three decimals keeps values such as day 9's 0.175 free of float
            // representation error.
            return Mathf.Round(chance * 1000f) / 1000f;
        }

        public static string GetAncientPillarProgressPrompt(int completed)
        {
            int goal = 4;
            // Counts clamp to 0..4. At 4 or more the prompt switches to the summon text.
            // Otherwise, 2 completions produce a two-line text ending in "2/4".
            int current = Mathf.Clamp(completed, 0, goal);
            if (current >= goal) return "Summon Bob's Mommy";
            return "Ancient Pillars Completed\n"
                + current + "/" + goal;
        }

        public static string GetAncientPillarCompletionBanner(int completed)
        {
            int goal = 4;
            // The count clamps the same way, so 7 completions still read "4/4" and a negative
            // count reads "0/4".
            return Mathf.Clamp(completed, 0, goal) + "/" + goal
                + " Ancient Pillars";
        }

        public static string GetDarkVariantName(string mobName)
        {
            // Null or empty names come back unchanged. Checks run in order, all case-insensitive,
            // and the first match wins: a name containing both Goblin and Dave becomes Dark
            // Goblin. Dave names are sorted by Fire, Lightning or Water before the generic Dave
            // fallback.
            if (string.IsNullOrEmpty(mobName)) return mobName;
            if (mobName.IndexOf("Goblin",
                    System.StringComparison.OrdinalIgnoreCase) >= 0)
                return "Dark Goblin";
            if (mobName.IndexOf("Wolf",
                    System.StringComparison.OrdinalIgnoreCase) >= 0)
                return "Dark Wolf";
            if (mobName.IndexOf("Golem",
                    System.StringComparison.OrdinalIgnoreCase) >= 0)
                return "Dark Golem";
            if (mobName.IndexOf("Wyvern",
                    System.StringComparison.OrdinalIgnoreCase) >= 0)
                return "Dark Wyvern";
            if (mobName.IndexOf("Chief",
                    System.StringComparison.OrdinalIgnoreCase) >= 0)
                return "Dark Chief";
            if (mobName.IndexOf("Gronk",
                    System.StringComparison.OrdinalIgnoreCase) >= 0)
                return "Dark Gronk";
            if (mobName.IndexOf("Big Chunk",
                    System.StringComparison.OrdinalIgnoreCase) >= 0
                || mobName.IndexOf("Chunk",
                    System.StringComparison.OrdinalIgnoreCase) >= 0)
                return "Dark Big Chunk";
            if (mobName.IndexOf("Fire",
                    System.StringComparison.OrdinalIgnoreCase) >= 0
                && mobName.IndexOf("Dave",
                    System.StringComparison.OrdinalIgnoreCase) >= 0)
                return "Dark Fire Dave";
            if (mobName.IndexOf("Lightning",
                    System.StringComparison.OrdinalIgnoreCase) >= 0
                && mobName.IndexOf("Dave",
                    System.StringComparison.OrdinalIgnoreCase) >= 0)
                return "Dark Lightning Dave";
            if (mobName.IndexOf("Water",
                    System.StringComparison.OrdinalIgnoreCase) >= 0
                && mobName.IndexOf("Dave",
                    System.StringComparison.OrdinalIgnoreCase) >= 0)
                return "Dark Water Dave";
            // This is reached only by names containing Dave but none of the earlier words. Names
            // matching nothing return unchanged.
            if (mobName.IndexOf("Dave",
                    System.StringComparison.OrdinalIgnoreCase) >= 0)
                return "Dark Lil Dave";
            return mobName;
        }

        public static bool IsSplitterEligible(string mobName, bool isBuff)
        {
            // Only buffed mobs qualify. A match is any name containing Golem, or one containing
            // both Fire and Dave, case-insensitively.
            if (!isBuff || string.IsNullOrEmpty(mobName)) return false;
            return mobName.IndexOf("Golem",
                System.StringComparison.OrdinalIgnoreCase) >= 0
                || (mobName.IndexOf("Fire",
                    System.StringComparison.OrdinalIgnoreCase) >= 0
                && mobName.IndexOf("Dave",
                    System.StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public static bool IsSmeagullMultiplier(float multiplier)
        {
            // The compare uses a 0.01 tolerance because the multiplier is a float. For example,
            // 59.995 counts as a Smeagull multiplier but 59.98 does not.
            return Mathf.Abs(multiplier - SmeagullMobMultiplier) < 0.01f;
        }

        public static float GetSmeagullDamageMultiplier(bool isRanged)
        {
            // Ranged attacks are scaled by 0.7, and melee keeps full damage.
            return isRanged ? SmeagullBowDamageMultiplier : 1f;
        }

        public static bool ShouldShowPortalMarker(
            bool portalSpawned, bool scubaEquipped)
        {
            return portalSpawned && scubaEquipped;
        }

        public static bool ShouldShowDrainPillarMarker(
            TheOtherMuckState state)
        {
            return state == TheOtherMuckState.FinalArmyDefeated;
        }

        public static bool ShouldSpawnDrainPillar(
            TheOtherMuckState state)
        {
            return state == TheOtherMuckState.FinalArmyDefeated;
        }

        public static bool ShouldTriggerStormLightning(
            float elapsed, float nextStrikeAt)
        {
            return elapsed >= nextStrikeAt;
        }

        public static bool ShouldWaitForPortalPlayers(
            int enteredPlayers, int activePlayers)
        {
            // This waits only in multiplayer while some but not all active players have entered.
            // With one player, nobody entered or everybody entered, it returns false.
            return activePlayers > 1
                && enteredPlayers > 0
                && enteredPlayers < activePlayers;
        }

        public static bool ShouldAutoPullDeadConnectedPortalPlayer(
            bool disconnected, bool dead, bool alreadyEntered)
        {
            return !disconnected && dead && !alreadyEntered;
        }

        public static bool ShouldShowFirstNightWarning(
            int currentDay,
            float dayTime,
            bool alreadyShown)
        {
            // It fires only on day 0, only once, and only inside the half-open window from 0.42 to
            // 0.50. A dayTime of exactly 0.50 no longer shows it.
            return !alreadyShown && currentDay == 0
                && dayTime >= FirstNightWarningStartTime
                && dayTime < FirstNightWarningEndTime;
        }

        public static bool ShouldNudgePlayerOutOfStormGround(
            float playerY, float waterY, float stormProgress)
        {
            return false;
        }

        public static int GetFinalArmyTotalCount(GameSettings.Difficulty difficulty)
        {
            // The total adds enemies and bosses across every wave. Normal gives 235 enemies + 9
            // bosses = 244, Easy gives 125 + 6 = 131, and Gamer gives 260 + 14 = 274.
            int total = 0;
            int waves = GetFinalArmyWaveCount(difficulty);
            for (int wave = 0; wave < waves; wave++)
                total += GetFinalArmyWaveEnemyCount(difficulty, wave)
                    + GetFinalArmyWaveBossCount(difficulty, wave);
            return total;
        }

        public static int GetFinalArmyWaveCount(GameSettings.Difficulty difficulty)
        {
            // Easy runs four waves and every other difficulty five, which matches the table
            // lengths below.
            return difficulty == GameSettings.Difficulty.Easy ? 4 : 5;
        }

        public static int GetFinalArmyWaveEnemyCount(
            GameSettings.Difficulty difficulty, int waveIndex)
        {
            int[] normal = new[] { 20, 25, 30, 50 };
            int[] hard = new[] { 30, 35, 40, 60, 70 };
            int[] midpoints = new[] { 35, 40, 45, 65, 75 };
            // Easy uses the four-entry table, Gamer the largest, and Normal or any other
            // difficulty falls through to the middle table.
            int[] sizes = difficulty == GameSettings.Difficulty.Gamer
                ? midpoints
                : difficulty == GameSettings.Difficulty.Easy
                    ? normal : hard;
            // Out-of-range indices yield 0, so asking Easy for wave 4 returns no enemies instead
            // of throwing.
            return waveIndex < 0 || waveIndex >= sizes.Length
                ? 0 : sizes[waveIndex];
        }

        public static int GetFinalArmyWaveBossCount(
            GameSettings.Difficulty difficulty, int waveIndex)
        {
            int[] normal = new[] { 0, 1, 2, 3 };
            int[] hard = new[] { 0, 1, 2, 3, 3 };
            int[] midpoints = new[] { 1, 2, 3, 4, 4 };
            int[] sizes = difficulty == GameSettings.Difficulty.Gamer
                ? midpoints
                : difficulty == GameSettings.Difficulty.Easy
                    ? normal : hard;
            // This is the same lookup as enemy counts. Wave 0 has a boss only on Gamer, and
            // indices out of range give 0.
            return waveIndex < 0 || waveIndex >= sizes.Length
                ? 0 : sizes[waveIndex];
        }

        public static bool ShouldDelayFinalArmyBoss(
            GameSettings.Difficulty difficulty, int bossIndex)
        {
            // On Easy, every boss after the first (index 0) is delayed. Other difficulties never
            // delay a boss.
            return difficulty == GameSettings.Difficulty.Easy
                && bossIndex > 0;
        }

        public static int GetAncientPillarNormalEnemyCount(
            GameSettings.Difficulty difficulty)
        {
            return difficulty == GameSettings.Difficulty.Gamer ? 7
                : difficulty == GameSettings.Difficulty.Easy ? 4 : 6;
        }

        public static int GetAncientPillarBruteCount(
            GameSettings.Difficulty difficulty)
        {
            return difficulty == GameSettings.Difficulty.Easy ? 1 : 2;
        }

        public static bool IsFinalArmyOpeningDaveSlot(int slot)
        {
            // Opening slots 0–9 are Dave slots and 10–19 are Goblin slots. With
            // FinalArmyInitialCount at 20, the two ranges cover the opening batch exactly.
            return slot >= 0 && slot < 10;
        }

        public static bool IsFinalArmyOpeningGoblinSlot(int slot)
        {
            return slot >= 10 && slot < FinalArmyInitialCount;
        }

        public static bool ShouldUseBrutePoolForFinalArmySlot(
            int slot, int finalArmyTotal)
        {
            // Only slots after the opening batch and inside the total qualify, and within those
            // only offset 1 of each block of ten, such as slots 21, 31 and 41. Boss slots sit at
            // offset 0 (20, 30, 40), so the two pools never claim the same slot.
            if (slot < FinalArmyInitialCount
                || slot >= finalArmyTotal)
                return false;
            return (slot - FinalArmyInitialCount) % 10 == 1;
        }

        public static int GetFinalArmyBatchCount(
            int nextSlot, int finalArmyTotal)
        {
            // The first batch, with nextSlot 0 or less, releases up to 20 slots, and each later
            // batch up to 10. With a total of 244 and nextSlot 240, only 4 remain. A nextSlot past
            // the total clamps to 0.
            int batchSize = nextSlot <= 0
                ? FinalArmyInitialCount : FinalArmyBatchSize;
            int remaining = finalArmyTotal - Mathf.Max(0, nextSlot);
            return Mathf.Clamp(remaining, 0, batchSize);
        }

        public static float GetNaturalBossPlayerScale(int activePlayers)
        {
            // A player count below 1 counts as 1, which gives a scale of 1.0 for a single player
            // plus 0.15 per extra player. For example, 4 players give 1.45.
            return 0.85f + 0.15f * Mathf.Max(1, activePlayers);
        }

        public static bool ShouldUseBossPoolForFinalArmySlot(
            int slot, int finalArmyTotal)
        {
            // Slots 20, 30, 40 and so on below the total use the boss pool. Opening slots never
            // do.
            return slot >= FinalArmyInitialCount
                && slot < finalArmyTotal
                && (slot - FinalArmyInitialCount)
                    % FinalArmyBossSlotStride == 0;
        }

        public static int GetFinalArmyRemainingAfterResolution(
            int remaining, int resolvedSlots)
        {
            // Negative resolved counts are treated as zero, and the result never drops below zero.
            return Mathf.Max(0,
                remaining - Mathf.Max(0, resolvedSlots));
        }

        public static int GetOtherMuckActiveMobCap(
            int otherMuckDay, int activePlayers)
        {
            // This overload applies the Normal caps.
            return GetOtherMuckActiveMobCap(
                GameSettings.Difficulty.Normal,
                otherMuckDay, activePlayers);
        }

        public static int GetOtherMuckActiveMobCap(
            GameSettings.Difficulty difficulty,
            int otherMuckDay, int activePlayers)
        {
            int day = Mathf.Max(0, otherMuckDay);
            int extra = Mathf.Max(0, activePlayers - 1);
            // Each day and each player beyond the first add 3 to the cap. On Normal, day 2 with 3
            // players gives 10 + 6 + 6 = 22, held within 10..32. Easy uses 7..22, and Gamer uses
            // 12..40 by borrowing SmeagullSupportActiveCap's value.
            int scaled = day * 3 + extra * 3;

            return difficulty == GameSettings.Difficulty.Easy
                ? Mathf.Clamp(7 + scaled, 7, 22)
                : difficulty == GameSettings.Difficulty.Gamer
                    ? Mathf.Clamp(
                        SmeagullSupportActiveCap + scaled,
                        SmeagullSupportActiveCap, 40)
                    : Mathf.Clamp(10 + scaled, 10, 32);
        }

        public static float GetPressureIntervalSeconds(
            GameSettings.Difficulty difficulty)
        {
            // Easy spaces pressure out to 22 seconds, Gamer tightens it to 14, and Normal or any
            // other difficulty uses 18.
            return difficulty == GameSettings.Difficulty.Easy ? 22f
                : difficulty == GameSettings.Difficulty.Gamer ? 14f : 18f;
        }

        public static float GetBossDifficultyScale(
            GameSettings.Difficulty difficulty)
        {
            // Normal and any unlisted difficulty keep a boss scale of 1.
            return difficulty == GameSettings.Difficulty.Easy ? 0.8f
                : difficulty == GameSettings.Difficulty.Gamer ? 1.2f : 1f;
        }
    }
}
