/*
 * Pure static helpers that turn difficulty, health and timing inputs into combat numbers and
 * yes/no decisions for the trader enemy. Most methods either scale a value by one of the shared
 * constants or combine boolean flags into a check. No state is kept between calls, so they can be
 * called in any order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TheOtherMuck {
public static class OtherMuckTraderCombatPolicy {
    /// <summary>
    /// The day multiplier is floored at 0.01, so a zero or negative multiplier still gives a small
    /// positive health target.
    /// </summary>
    public static float GetTargetHealth(float commonHpAtArrival, float hpDayMultiplier) {
        return OtherMuckArrivalScalingPolicy.GetMommyHpTarget(commonHpAtArrival)
            * Math.Max(0.01f, hpDayMultiplier);
    }

    /// <summary>
    /// With a difficulty scale of 1 this gives 7.5 * 1 * 1.25 = 9.375.
    /// </summary>
    public static float GetAttackMultiplier(GameSettings.Difficulty difficulty) {
        return 7.5f * TheOtherMuckTuningPolicy.GetBossDifficultyScale(difficulty)
            * AttackDamageBoost;
    }

    public static float GetMeleeAttackMultiplier(GameSettings.Difficulty difficulty) {
        return GetAttackMultiplier(difficulty);
    }

    /// <summary>
    /// The check is true for [0, 0.4), which is 40% of the range 0 to 1.
    /// </summary>
    public static bool IsUnbuffedWoodmanRoll(double roll) {
        return roll >= 0d && roll < 0.4d;
    }

    /// <summary>
    /// Enrage starts only once, on the first call with health below max; a max of zero or less
    /// never enrages.
    /// </summary>
    public static bool ShouldEnrage(bool isOtherMuckTrader, bool alreadyEnraged,
        int currentHp, int maxHp) {
        return isOtherMuckTrader && !alreadyEnraged && maxHp > 0 && currentHp < maxHp;
    }

    public static float GetEnragedVisualScale(float baselineScale) {
        return Math.Max(0f, baselineScale) * EnragedVisualMultiplier;
    }

    public static Vector3 GetMeleeEffectScale(Vector3 baselineScale) {
        return new Vector3(
            baselineScale.x * MeleeHorizontalScaleMultiplier,
            baselineScale.y,
            baselineScale.z * MeleeHorizontalScaleMultiplier);
    }

    /// <summary>
    /// The multiplier is floored at 1, so it only pulls the origin inward; with 2.25, an origin of
    /// (0,0,4.5) becomes (0,0,2).
    /// </summary>
    public static Vector3 GetCompensatedAttackOrigin(Vector3 baselineOrigin,
        float visualMultiplier) {
        float scale = Math.Max(1f, visualMultiplier);
        return baselineOrigin / scale;
    }

    public static float GetMeleeImpactRadius(float baselineRadius) {
        return Math.Max(0f, baselineRadius) * MeleeHorizontalScaleMultiplier;
    }

    public static bool ShouldDisableProjectileCollider(bool isTraderProjectile) {
        return !isTraderProjectile;
    }

    public static bool ShouldHideHealthBar(bool isOtherMuckTrader, bool isEnraged) {
        return isOtherMuckTrader && !isEnraged;
    }

    public static bool ShouldHideBruteMarker(bool isOtherMuckTrader) {
        return isOtherMuckTrader;
    }

    public static bool ShouldEndEncounterMusic(bool isEnraged, int currentHp) {
        return isEnraged && currentHp <= 0;
    }

    public static bool ShouldRunGuardianVolley(bool isHost, bool isEnraged,
        bool isAlive, bool hasTarget, bool hasTemplate) {
        return isHost && isEnraged && isAlive && hasTarget && hasTemplate;
    }

    public const float SpawnMultiplier = 1.0f;
    public const float EnragedVisualMultiplier = 2.25f;
    public const float GrowthDurationSeconds = 0.4f;
    public const float MeleeHorizontalScaleMultiplier = 1.35f;
    public const float AttackDamageBoost = 1.25f;

    public static float GetGuardianProjectileMultiplier(
        float normalGuardianSpawnMultiplier) {
        return Math.Max(0.01f, normalGuardianSpawnMultiplier * AttackDamageBoost);
    }
    public const int FallbackGuardianShotCount = 8;
    public const float FallbackGuardianShotSpacingSeconds = 0.18f;

    /// <summary>
    /// With 8 shots spaced 0.18s apart, the times run 0, 0.18, … 1.26.
    /// </summary>
    public static float[] GetGuardianFallbackShotTimes() {
        var times = new float[FallbackGuardianShotCount];
        for(int i = 0; i < times.Length; i++)
            times[i] = i * FallbackGuardianShotSpacingSeconds;
        return times;
    }

    /// <summary>
    /// NaN, infinite and negative times are dropped, the rest sorted, and exact duplicates removed
    /// walking backwards so RemoveAt never shifts unchecked entries. Times are then shifted so the
    /// first is 0; {0.5, 0.2, 0.5} becomes {0, 0.3}. Null input, or input with no valid time left,
    /// gives the fallback schedule.
    /// </summary>
    public static float[] NormalizeGuardianShotTimes(
            IEnumerable<float> eventTimes) {
        if(eventTimes == null) return GetGuardianFallbackShotTimes();
        var times = new List<float>();
        foreach(float time in eventTimes) {
            if(!float.IsNaN(time) && !float.IsInfinity(time) && time >= 0f)
                times.Add(time);
        }
        times.Sort();
        for(int i = times.Count - 1; i > 0; --i) {
            if(times[i] == times[i - 1])
                times.RemoveAt(i);
        }
        if(times.Count == 0)
            return GetGuardianFallbackShotTimes();
        float firstTime = times[0];
        for(int i = 0; i < times.Count; i++) times[i] -= firstTime;
        return times.ToArray();
    }
}
}
