/*
 * Hooks game methods through Harmony so that trader interaction and trade-panel events reach the
 * trader runtime and UI helpers. The same hooks let confirmed damage start the enrage check, hide
 * the health bar for the trader, and boost an enraged trader's melee attack for a single call. For
 * that boost, the SpawnFx prefix records the original values in a TraderAttackFxState and changes
 * the mob and the shared attack prefab. Harmony passes that state through __state to a postfix and
 * a finalizer, and both call the same restore. The Restored flag makes the restore happen once,
 * even though both run after a normal return.
 */
using HarmonyLib;
using System;
using System.Runtime.Serialization.Json;
using UnityEngine;

namespace TheOtherMuck
{
    [HarmonyPatch]
    internal static class OtherMuckTraderPatches
    {
        /// <summary>
        /// Holds every value the SpawnFx prefix overwrites, so it can be put back after that one
        /// SpawnFx call.
        /// </summary>
        private sealed class TraderAttackFxState
        {
            public Mob Mob;
            public Transform SpawnPosition;
            public GameObject AttackPrefab;
            public ImpactDamage ImpactDamage;
            public float OriginalMultiplier;
            public Vector3 OriginalSpawnLocalPosition;
            public Vector3 OriginalPrefabScale;
            public float OriginalImpactRadius;
            /// <summary>
            /// Set by the first restore, so the second of postfix and finalizer leaves the values
            /// alone.
            /// </summary>
            public bool Restored;
        }

        [HarmonyPatch(typeof(TraderInteract), "Interact")]
        [HarmonyPrefix]
        private static void TraderInteractPrefix(TraderInteract __instance)
        {
            // Runs before the original Interact body, so the current trader is already recorded
            // for anything that body triggers.
            OtherMuckTraderUiRuntime.SetCurrentTrader(__instance);
        }

        [HarmonyPatch(typeof(TraderInteract), "SetType")]
        [HarmonyPostfix]
        private static void TraderInteractSetTypePostfix(TraderInteract __instance)
        {
            // Runs after the original SetType, so trade setup sees the type that was just set.
            OtherMuckTraderRuntime.EnsureTradesConfigured(__instance);
        }

        [HarmonyPatch(typeof(TraderUI), "SetTrades")]
        [HarmonyPostfix]
        private static void TraderUiSetTradesPostfix(TraderUI __instance)
        {
            OtherMuckTraderUiRuntime.EnsureScrollable(__instance);
        }

        [HarmonyPatch(typeof(TraderUI), "FillTrades")]
        [HarmonyPostfix]
        private static void TraderUiFillTradesPostfix(TraderUI __instance)
        {
            // Icons are refreshed after the original FillTrades has built the rows, and then the
            // list jumps back to the top.
            OtherMuckTraderUiRuntime.RefreshTradeIcons(__instance);
            OtherMuckTraderUiRuntime.ScrollToTop();
        }

        [HarmonyPatch(typeof(TradeUi), "BuySell")]
        [HarmonyPostfix]
        private static void TradeUiBuySellPostfix(TradeUi __instance)
        {
            // Every trade row is re-evaluated, not only the clicked one, because a purchase or
            // sale can change what the other rows can afford.
            OtherMuckTraderUiRuntime.RefreshAllTradeStates();
        }

        [HarmonyPatch(typeof(TraderUI), "Hide")]
        [HarmonyPostfix]
        private static void TraderUiHidePostfix()
        {
            OtherMuckTraderUiRuntime.ClearCurrentTrader();
        }

        [HarmonyPatch(typeof(HitableMob), "Hit")]
        [HarmonyPostfix]
        private static void HitableMobHitPostfix(HitableMob __instance, int damage)
        {
            // Only hits that dealt positive damage count, so a zero-damage hit never starts the
            // enrage check.
            if (damage > 0)
            {
                OtherMuckTraderCombatRuntime.NotifyConfirmedDamage(__instance);
            }
        }

        [HarmonyPatch(typeof(MobHpBar), "SetMob")]
        [HarmonyPrefix]
        private static bool MobHpBarSetMobPrefix(MobHpBar __instance, GameObject mob)
        {
            // The Mob is looked up on the root because the passed object may be a child of the
            // mob.
            Mob mobComponent = mob != null ? mob.transform.root.GetComponent<Mob>() : null;
            OtherMuckTraderCombatRuntime combatRuntime = mobComponent != null ? mobComponent.GetComponent<OtherMuckTraderCombatRuntime>() : null;
            if (!OtherMuckTraderCombatPolicy.ShouldHideHealthBar(
                OtherMuckTraderRuntime.IsOtherMuckTrader(mobComponent),
                combatRuntime != null && combatRuntime.IsEnraged))
            {
                // Returning true lets the original SetMob run. Returning false below skips it,
                // after RemoveMob has cleared the bar.
                return true;
            }

            __instance.RemoveMob();
            return false;
        }

        [HarmonyPatch(typeof(SpawnAttackFx), "SpawnFx")]
        [HarmonyPrefix]
        private static void SpawnAttackFxPrefix(SpawnAttackFx __instance, int n, out TraderAttackFxState __state)
        {
            // A null state turns both the postfix and the finalizer into no-ops for every call
            // that is not boosted.
            __state = null;
            Mob mob = __instance != null ? __instance.GetComponent<Mob>() : null;
            OtherMuckTraderCombatRuntime combatRuntime = mob != null ? mob.GetComponent<OtherMuckTraderCombatRuntime>() : null;
            // Only an enraged trader with a spawn point and a valid, non-null attack effect at
            // index n is modified.
            if (combatRuntime == null || !combatRuntime.IsEnraged || __instance.spawnPos == null ||
                __instance.attackFx == null || n < 0 || n >= __instance.attackFx.Length || __instance.attackFx[n] == null)
            {
                return;
            }

            GameObject attackPrefab = __instance.attackFx[n];
            ImpactDamage impactDamage = attackPrefab.GetComponentInChildren<ImpactDamage>();
            __state = new TraderAttackFxState
            {
                Mob = mob,
                SpawnPosition = __instance.spawnPos,
                AttackPrefab = attackPrefab,
                ImpactDamage = impactDamage,
                OriginalMultiplier = mob.multiplier,
                OriginalSpawnLocalPosition = __instance.spawnPos.localPosition,
                OriginalPrefabScale = attackPrefab.transform.localScale,
                OriginalImpactRadius = impactDamage != null ? impactDamage.radius : 0f,
            };

            // The multiplier is raised only for the length of this SpawnFx call. The combat
            // runtime resets it to 1 each frame, and the restore below puts back the recorded
            // value.
            mob.multiplier = combatRuntime.MeleeAttackMultiplier;
            // 2.25 is the same factor the trader grows by when enraged, so the attack origin is
            // adjusted for the larger body.
            __instance.spawnPos.localPosition = OtherMuckTraderCombatPolicy.GetCompensatedAttackOrigin(
                __state.OriginalSpawnLocalPosition, 2.25f);
            // This changes the prefab asset's own transform, which every later spawn copies, so
            // the original scale has to be restored.
            attackPrefab.transform.localScale = OtherMuckTraderCombatPolicy.GetMeleeEffectScale(
                __state.OriginalPrefabScale);
            if (impactDamage != null)
            {
                impactDamage.radius = OtherMuckTraderCombatPolicy.GetMeleeImpactRadius(__state.OriginalImpactRadius);
            }
        }

        [HarmonyPatch(typeof(SpawnAttackFx), "SpawnFx")]
        [HarmonyPostfix]
        private static void SpawnAttackFxPostfix(TraderAttackFxState __state)
        {
            RestoreTraderAttackFxState(__state);
        }

        [HarmonyPatch(typeof(SpawnAttackFx), "SpawnFx")]
        [HarmonyFinalizer]
        private static Exception SpawnAttackFxFinalizer(Exception __exception, TraderAttackFxState __state)
        {
            // Returning the exception unchanged keeps any error from SpawnFx, and the values are
            // still restored when SpawnFx throws.
            RestoreTraderAttackFxState(__state);
            return __exception;
        }

        /// <summary>
        /// Each target is null-checked because the mob, spawn point or prefab may have been
        /// destroyed during the spawn.
        /// </summary>
        private static void RestoreTraderAttackFxState(TraderAttackFxState state)
        {
            if (state == null || state.Restored)
            {
                return;
            }

            state.Restored = true;
            if (state.Mob != null)
            {
                state.Mob.multiplier = state.OriginalMultiplier;
            }
            if (state.SpawnPosition != null)
            {
                state.SpawnPosition.localPosition = state.OriginalSpawnLocalPosition;
            }
            if (state.AttackPrefab != null)
            {
                state.AttackPrefab.transform.localScale = state.OriginalPrefabScale;
            }
            if (state.ImpactDamage != null)
            {
                state.ImpactDamage.radius = state.OriginalImpactRadius;
            }
        }
    }
}
