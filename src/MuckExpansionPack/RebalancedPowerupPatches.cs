/*
 * Harmony patches that change PowerupInventory's stat getters while rebalanced mode is active.
 * When it is inactive, each prefix returns true so the game's own method runs unchanged. When
 * active, the prefixes set __result from RebalancedPowerupPolicy and return false to skip the
 * original. Melee hitbox use and arrow collisions are wrapped in a RebalancedDamageContext so the
 * dumbbell bonus can tell which attack type is running. Stack counts come from GetStacks, which
 * looks items up by display name.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MuckExpansionPack
{
    [HarmonyPatch]
    internal static class RebalancedPowerupPatches
    {
        /// <summary>
        /// Private fields read by reflection. Either may be null, and each use falls back in that
        /// case: to no powerups, or to a juice speed of 1.
        /// </summary>
        private static readonly FieldInfo PowerupsField =
            AccessTools.Field(typeof(PowerupInventory), "powerups");
        private static readonly FieldInfo JuiceSpeedField =
            AccessTools.Field(typeof(PowerupInventory), "juiceSpeed");

        [HarmonyPatch(typeof(PowerupInventory), "GetStrengthMultiplier")]
        [HarmonyPostfix]
        private static void GetStrengthMultiplierPostfix(int[] playerPowerups, ref float __result)
        {
            if (!MuckPackRuntime.IsRebalancedActive())
            {
                return;
            }

            int dumbbell = GetStacks(playerPowerups, "Dumbbell");
            float rebalancedMultiplier = RebalancedDamageTypePolicy.GetDumbbellMultiplier(
                RebalancedDamageContext.Current,
                dumbbell);
            __result = __result - (dumbbell * 0.1f) + (rebalancedMultiplier - 1f);
        }

        [HarmonyPatch(typeof(HitBox), "UseHitbox")]
        [HarmonyPrefix]
        private static void HitBoxUseHitboxPrefix(out IDisposable __state)
        {
            __state = RebalancedDamageContext.Enter(RebalancedAttackType.Melee);
        }

        [HarmonyPatch(typeof(HitBox), "UseHitbox")]
        [HarmonyFinalizer]
        private static Exception HitBoxUseHitboxFinalizer(Exception __exception, IDisposable __state)
        {
            if (__state != null)
            {
                __state.Dispose();
            }

            return __exception;
        }

        [HarmonyPatch(typeof(Arrow), "OnCollisionEnter")]
        [HarmonyPrefix]
        private static void ArrowOnCollisionEnterPrefix(out IDisposable __state)
        {
            // Same pairing as the hitbox patch, but marks the attack as ranged while an arrow's
            // collision is handled.
            __state = RebalancedDamageContext.Enter(RebalancedAttackType.Ranged);
        }

        [HarmonyPatch(typeof(Arrow), "OnCollisionEnter")]
        [HarmonyFinalizer]
        private static Exception ArrowOnCollisionEnterFinalizer(Exception __exception, IDisposable __state)
        {
            if (__state != null)
            {
                __state.Dispose();
            }

            return __exception;
        }

        [HarmonyPatch(typeof(PowerupInventory), "GetAttackSpeedMultiplier")]
        [HarmonyPrefix]
        private static bool GetAttackSpeedMultiplierPrefix(
            PowerupInventory __instance,
            int[] playerPowerups,
            ref float __result)
        {
            if (!MuckPackRuntime.IsRebalancedActive())
            {
                return true;
            }

            // Stays 1 unless the player currently has the adrenaline boost, so the boost factor
            // only counts while it is active.
            float adrenaline = 1f;
            if (PlayerStatus.Instance != null && PlayerStatus.Instance.adrenalineBoost)
            {
                adrenaline = __instance.GetAdrenalineBoost(playerPowerups);
            }

            float juiceSpeed = JuiceSpeedField != null
                ? (float)JuiceSpeedField.GetValue(__instance)
                : 1f;
            // The result is the policy's Orange Juice multiplier × adrenaline × juice speed. For
            // example, 1.2 × 1 × 1 = 1.2 without a boost.
            __result = RebalancedPowerupPolicy.GetOrangeJuiceAttackSpeedMultiplier(
                GetStacks(playerPowerups, "Orange Juice")) * adrenaline * juiceSpeed;
            return false;
        }

        [HarmonyPatch(typeof(PowerupInventory), "GetSniperScopeMultiplier")]
        [HarmonyPrefix]
        private static bool GetSniperScopeMultiplierPrefix(int[] playerPowerups, ref float __result)
        {
            if (!MuckPackRuntime.IsRebalancedActive())
            {
                return true;
            }

            int sniperScope = GetStacks(playerPowerups, "Sniper Scope");
            // One roll per call: the proc multiplier applies when the stack chance exceeds a
            // random value in [0, 1], and 1 otherwise. A chance of 0 never procs.
            __result = RebalancedPowerupPolicy.GetSniperScopeProcChance(sniperScope)
                       > UnityEngine.Random.Range(0f, 1f)
                ? RebalancedPowerupPolicy.GetSniperScopeProcMultiplier(sniperScope)
                : 1f;
            return false;
        }

        [HarmonyPatch(typeof(PowerupInventory), "GetSniperScopeDamageMultiplier")]
        [HarmonyPrefix]
        private static bool GetSniperScopeDamageMultiplierPrefix(int[] playerPowerups, ref float __result)
        {
            if (!MuckPackRuntime.IsRebalancedActive())
            {
                return true;
            }

            __result = RebalancedPowerupPolicy.GetSniperScopeDamageMultiplier(
                GetStacks(playerPowerups, "Sniper Scope"));
            return false;
        }

        [HarmonyPatch(typeof(PowerupInventory), "GetEnforcerMultiplier")]
        [HarmonyPrefix]
        private static bool GetEnforcerMultiplierPrefix(int[] playerPowerups, float speed, ref float __result)
        {
            if (!MuckPackRuntime.IsRebalancedActive())
            {
                return true;
            }

            // A negative speed means the caller gave none, so the player's current velocity
            // magnitude is used. Without a movement instance the negative value is passed on as
            // is.
            float currentSpeed = speed;
            if (currentSpeed < 0f && PlayerMovement.Instance != null)
            {
                currentSpeed = PlayerMovement.Instance.GetVelocity().magnitude;
            }

            __result = RebalancedPowerupPolicy.GetEnforcerMultiplier(
                GetStacks(playerPowerups, "Enforcer"),
                currentSpeed);
            return false;
        }

        [HarmonyPatch(typeof(PowerupInventory), "GetCritChance")]
        [HarmonyPrefix]
        private static bool GetCritChancePrefix(int[] playerPowerups, ref float __result)
        {
            if (!MuckPackRuntime.IsRebalancedActive())
            {
                return true;
            }

            __result = RebalancedPowerupPolicy.GetCritChance(GetStacks(playerPowerups, "Horseshoe"));
            return false;
        }

        [HarmonyPatch(typeof(PowerupInventory), "GetDefenseMultiplier")]
        [HarmonyPrefix]
        private static bool GetDefenseMultiplierPrefix(int[] playerPowerups, ref float __result)
        {
            if (!MuckPackRuntime.IsRebalancedActive())
            {
                return true;
            }

            __result = RebalancedPowerupPolicy.GetDanisMilkDefenseBonus(
                GetStacks(playerPowerups, "Danis Milk"));
            return false;
        }

        [HarmonyPatch(typeof(PowerupInventory), "GetFallWingsMultiplier")]
        [HarmonyPrefix]
        private static bool GetFallWingsMultiplierPrefix(int[] playerPowerups, ref float __result)
        {
            if (!MuckPackRuntime.IsRebalancedActive())
            {
                return true;
            }

            __result = RebalancedPowerupPolicy.GetFallWingsMultiplier(
                GetStacks(playerPowerups, "Wings of Glory"));
            return false;
        }

        [HarmonyPatch(typeof(PowerupInventory), "GetKnockbackMultiplier")]
        [HarmonyPrefix]
        private static bool GetKnockbackMultiplierPrefix(int[] playerPowerups, ref float __result)
        {
            if (!MuckPackRuntime.IsRebalancedActive())
            {
                return true;
            }

            // The proc chance depends on Bulldozer stacks and on whether the other-Muck knockback
            // rules apply. The roll makes the result exactly 1 or 0.
            float procChance = RebalancedPowerupPolicy.GetBulldozerProcChance(
                GetStacks(playerPowerups, "Bulldozer"),
                TheOtherMuck.TheOtherMuckRuntime.ShouldApplyOtherMuckKnockbackRules());
            __result = procChance > UnityEngine.Random.Range(0f, 1f) ? 1f : 0f;
            return false;
        }

        [HarmonyPatch(typeof(ServerSend), "KnockbackMob")]
        [HarmonyPrefix]
        private static bool KnockbackMobPrefix(int mobId, ref Vector3 dir)
        {
            // Runs only when both rebalanced mode and the other-Muck knockback rules are active;
            // otherwise the send goes through untouched.
            if (!MuckPackRuntime.IsRebalancedActive()
                || !TheOtherMuck.TheOtherMuckRuntime.ShouldApplyOtherMuckKnockbackRules())
            {
                return true;
            }

            float knockbackScale;
            // With no scale for this mob the knockback send is skipped entirely. Otherwise the
            // direction is scaled in place, and because it is passed by ref the original sends the
            // scaled vector.
            if (!TheOtherMuck.TheOtherMuckRuntime.TryGetOtherMuckKnockbackScale(mobId, out knockbackScale))
            {
                return false;
            }

            dir *= knockbackScale;
            return true;
        }

        /// <summary>
        /// Returns 0 if the item manager or its name table is missing or the name is unknown. A
        /// null array falls back to the local inventory's powerups. An ID outside the array also
        /// gives 0.
        /// </summary>
        private static int GetStacks(int[] playerPowerups, string name)
        {
            if (ItemManager.Instance == null
                || ItemManager.Instance.stringToPowerupId == null
                || !ItemManager.Instance.stringToPowerupId.ContainsKey(name))
            {
                return 0;
            }

            int[] powerups = playerPowerups;
            if (powerups == null && PowerupInventory.Instance != null && PowerupsField != null)
            {
                powerups = (int[])PowerupsField.GetValue(PowerupInventory.Instance);
            }

            int id = ItemManager.Instance.stringToPowerupId[name];
            return powerups != null && id >= 0 && id < powerups.Length ? powerups[id] : 0;
        }
    }
}
