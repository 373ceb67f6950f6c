/*
 * Implements the combat behaviour of the Other Muck trader as a component added to its mob by
 * EnsureConfigured. Configure picks a melee multiplier from the difficulty, and
 * TryApplyCombatStats sets configured health when this instance is the server owner. Every frame,
 * Update forces the persistent multiplier back to 1 and retries the stat, enrage and music checks.
 * Once the policy allows enrage, the trader grows to 2.25 times its baseline scale. On the server
 * owner, enrage also starts encounter audio and a single loop of projectile volleys copied from
 * the first mob type whose name contains "Guardian". The shot timing of each volley comes from
 * that mob's SpawnProjectile animation events. Static entry points let the Harmony patches report
 * damage, trigger a recoil on projectile spawns and read the projectile damage multiplier.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace TheOtherMuck
{
    internal sealed class OtherMuckTraderCombatRuntime : MonoBehaviour
    {
        /// <summary>
        /// Projectile data copied from the Guardian prefab. It is resolved once when the volley
        /// loop starts and reused for every volley after that.
        /// </summary>
        private struct GuardianVolleyTemplate
        {
            public InventoryItem Projectile;
            public float AttackForce;
            public float CooldownSeconds;
            /// <summary>
            /// Offsets in seconds from the start of a volley. FireGuardianVolley turns them into
            /// waits between consecutive shots.
            /// </summary>
            public float[] ShotTimes;
        }

        private Mob trader;
        private Vector3 baselineScale;
        /// <summary>
        /// Stays 1 until Configure runs. The SpawnFx prefix reads it through MeleeAttackMultiplier
        /// and applies it to a single attack.
        /// </summary>
        private float meleeAttackMultiplier = 1f;
        private bool initialized;
        private bool combatStatsApplied;
        private bool enraged;
        private bool volleyStarted;
        /// <summary>
        /// Keeps the missing-template warning to once per component.
        /// </summary>
        private bool missingGuardianWarningLogged;
        private bool encounterMusicEnded;
        private Coroutine recoilRoutine;

        internal bool IsEnraged
        {
            get { return enraged; }
        }

        internal float MeleeAttackMultiplier
        {
            get { return meleeAttackMultiplier; }
        }

        /// <summary>
        /// Returns false for mobs that are not the trader. Otherwise it adds the component on first
        /// use and configures it. Repeat calls for the same mob return early inside Configure.
        /// </summary>
        public static bool EnsureConfigured(Mob mob)
        {
            if (!OtherMuckTraderRuntime.IsOtherMuckTrader(mob))
            {
                return false;
            }

            OtherMuckTraderCombatRuntime runtime = mob.GetComponent<OtherMuckTraderCombatRuntime>();
            if (runtime == null)
            {
                runtime = mob.gameObject.AddComponent<OtherMuckTraderCombatRuntime>();
            }

            runtime.Configure(mob);
            return true;
        }

        public static void NotifyConfirmedDamage(HitableMob hitable)
        {
            if (hitable == null)
            {
                return;
            }

            // Prefers the mob reference stored on the hitable and falls back to a Mob on the same
            // object.
            Mob mob = hitable.mob != null ? hitable.mob : hitable.GetComponent<Mob>();
            if (!EnsureConfigured(mob))
            {
                return;
            }

            OtherMuckTraderCombatRuntime runtime = mob.GetComponent<OtherMuckTraderCombatRuntime>();
            runtime.TryBeginEnrage();
        }

        /// <summary>
        /// Only looks up an existing component and never adds one, so a trader that was never
        /// configured shows no recoil.
        /// </summary>
        internal static void NotifyGuardianProjectileSpawn(int mobId)
        {
            if (!TheOtherMuckRuntime.IsOtherMuckTraderMobId(mobId))
            {
                return;
            }

            Mob mob;
            if (MobManager.Instance == null || MobManager.Instance.mobs == null ||
                !MobManager.Instance.mobs.TryGetValue(mobId, out mob) || mob == null)
            {
                return;
            }

            OtherMuckTraderCombatRuntime runtime = mob.GetComponent<OtherMuckTraderCombatRuntime>();
            if (runtime != null)
            {
                runtime.PlayVolleyRecoil();
            }
        }

        /// <summary>
        /// Falls back to 1 when no Guardian type exists. Otherwise the multiplier is derived from
        /// that type's spawn multiplier.
        /// </summary>
        internal static float GetGuardianProjectileDamageMultiplier()
        {
            MobType guardianType;
            if (!TryFindGuardianMobType(out guardianType))
            {
                return 1f;
            }

            return OtherMuckTraderCombatPolicy.GetGuardianProjectileMultiplier(
                TheOtherMuckRuntime.GetOtherMuckSpawnMultiplier(guardianType));
        }

        private void Configure(Mob mob)
        {
            // Configuring again is skipped unless this is the first call or the component now
            // belongs to a different mob.
            if (initialized && trader == mob)
            {
                return;
            }

            trader = mob;
            // The baseline is captured before any growth, so Grow always targets 2.25 times the
            // unenraged scale.
            baselineScale = mob.transform.localScale;
            // Difficulty falls back to Normal when no game settings exist.
            GameSettings.Difficulty difficulty = GameManager.gameSettings != null
                ? GameManager.gameSettings.difficulty
                : GameSettings.Difficulty.Normal;
            meleeAttackMultiplier = OtherMuckTraderCombatPolicy.GetMeleeAttackMultiplier(difficulty);
            // The persistent multiplier is held at 1. The melee boost is applied only inside each
            // SpawnFx call.
            trader.multiplier = 1f;
            initialized = true;
            // These checks run at once, so a mob that is already damaged enrages right away
            // instead of waiting for the next Update.
            TryApplyCombatStats();
            TryBeginEnrage();
            TryEndEncounterMusic();
        }

        private void OnDestroy()
        {
            // When the trader is gone, hp reads as 0 here, which lets the policy end the music as
            // the component is destroyed.
            TryEndEncounterMusic();
        }

        private void TryEndEncounterMusic()
        {
            int hp = trader != null && trader.hitable != null ? trader.hitable.hp : 0;
            // The flag makes EndTraderEnrage fire at most once per component.
            if (encounterMusicEnded || !OtherMuckTraderCombatPolicy.ShouldEndEncounterMusic(enraged, hp))
            {
                return;
            }

            encounterMusicEnded = true;
            OtherMuckAmbientAudioController.EndTraderEnrage();
        }

        private void Update()
        {
            // Undoes any multiplier left by other code each frame, so only the temporary SpawnFx
            // boost ever differs from 1.
            if (trader != null && trader.multiplier != 1f)
            {
                trader.multiplier = 1f;
            }
            TryApplyCombatStats();
            TryBeginEnrage();
            TryEndEncounterMusic();
        }

        private void TryApplyCombatStats()
        {
            // Retried every frame until it succeeds. It needs server ownership and a hitable that
            // already reports a positive maxHp.
            if (combatStatsApplied || !LocalClient.serverOwner || trader == null || trader.hitable == null || trader.hitable.maxHp <= 0)
            {
                return;
            }

            int configuredHealth;
            if (!TheOtherMuckRuntime.TryGetOtherMuckTraderTargetHealth(out configuredHealth))
            {
                return;
            }

            trader.hitable.maxHp = configuredHealth;
            // hp is set together with maxHp, so the trader starts at full configured health.
            trader.hitable.hp = configuredHealth;
            trader.multiplier = 1f;
            combatStatsApplied = true;
            Debug.Log("[TheOtherMuck] Other Muck Trader combat stats initialized: hp=" + configuredHealth +
                      ", persistentMultiplier=" + trader.multiplier.ToString("0.00") +
                      ", meleeMultiplier=" + meleeAttackMultiplier.ToString("0.00") + ".");
        }

        private void TryBeginEnrage()
        {
            // The current enraged flag goes to the policy, and enraged is set below before
            // anything starts, so the enrage sequence runs at most once.
            if (!initialized || trader == null || trader.hitable == null ||
                !OtherMuckTraderCombatPolicy.ShouldEnrage(
                    OtherMuckTraderRuntime.IsOtherMuckTrader(trader),
                    enraged,
                    trader.hitable.hp,
                    trader.hitable.maxHp))
            {
                return;
            }

            enraged = true;
            // Growth runs on every instance. Audio and the volley loop start only on the server
            // owner.
            StartCoroutine(Grow());
            if (LocalClient.serverOwner)
            {
                OtherMuckAmbientAudioController.PlayTraderEnrage();
                // volleyStarted limits each component to one volley loop.
                if (!volleyStarted)
                {
                    volleyStarted = true;
                    StartCoroutine(GuardianVolleyLoop());
                }
            }

            Debug.Log("[TheOtherMuck] Other Muck Trader enraged at " + trader.hitable.hp + "/" +
                      trader.hitable.maxHp + " HP; growing to " +
                      2.25f.ToString("0.##") + "x size.");
        }

        private IEnumerator Grow()
        {
            // Starts from the current scale and eases with smoothstep. For example, elapsed 0.1s
            // gives t = 0.25 and an eased value of 0.0625 × 2.5 = 0.15625, while t = 0.5 stays
            // 0.5.
            Vector3 startScale = trader.transform.localScale;
            Vector3 targetScale = baselineScale * 2.25f;
            float elapsed = 0f;
            while (elapsed < 0.4f && trader != null)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / 0.4f);
                t = t * t * (3f - 2f * t);
                trader.transform.localScale = Vector3.Lerp(startScale, targetScale, t);
                yield return null;
            }
            // Snaps to the exact target after the 0.4s, because the last frame's t may be computed
            // from an elapsed time past 0.4s and is only clamped.
            if (trader != null)
            {
                trader.transform.localScale = targetScale;
            }
        }

        private IEnumerator GuardianVolleyLoop()
        {
            GuardianVolleyTemplate template;
            // If no template can be resolved, the loop ends for good and the trader keeps only its
            // melee attack.
            if (!TryResolveGuardianVolleyTemplate(out template))
            {
                if (!missingGuardianWarningLogged)
                {
                    missingGuardianWarningLogged = true;
                    Debug.LogWarning("[TheOtherMuck] Other Muck Trader could not resolve the Guardian projectile template; melee combat remains active.");
                }
                yield break;
            }

            Debug.Log("[TheOtherMuck] Other Muck Trader Guardian volley ready: projectile=" + template.Projectile.name +
                      ", shots=" + template.ShotTimes.Length + ", cooldown=" + template.CooldownSeconds.ToString("0.00") + "s.");

            while (trader != null && trader.hitable != null && trader.hitable.hp > 0)
            {
                // Waits a random time between 0.5 and 1.5 times the cooldown. For example, a 2s
                // cooldown gives waits from 1s to 3s, and the 0.5s minimum cooldown gives 0.25s to
                // 0.75s.
                yield return new WaitForSeconds(UnityEngine.Random.Range(template.CooldownSeconds * 0.5f, template.CooldownSeconds * 1.5f));
                PlayerManager target = FindVolleyTarget();
                // The conditions are rechecked after the wait. A failed check skips only this
                // volley, and the loop condition decides whether to keep going.
                if (!OtherMuckTraderCombatPolicy.ShouldRunGuardianVolley(
                    LocalClient.serverOwner,
                    enraged,
                    trader != null && trader.hitable != null && trader.hitable.hp > 0,
                    target != null && !target.dead,
                    template.Projectile != null))
                {
                    continue;
                }

                // Yielding the enumerator runs the volley as a nested coroutine, so the next
                // cooldown starts only after the last shot.
                yield return FireGuardianVolley(template, target);
            }
        }

        private IEnumerator FireGuardianVolley(GuardianVolleyTemplate template, PlayerManager target)
        {
            float previousTime = 0f;
            for (int i = 0; i < template.ShotTimes.Length; i++)
            {
                // Turns absolute shot times into gaps. For example, {0.2, 0.5, 0.5} gives waits of
                // 0.2, 0.3 and none. Max(0) keeps an out-of-order time from producing a negative
                // wait.
                float delay = Mathf.Max(0f, template.ShotTimes[i] - previousTime);
                previousTime = template.ShotTimes[i];
                if (delay > 0f)
                {
                    yield return new WaitForSeconds(delay);
                }

                // Checked again before every shot, so the rest of the volley is dropped once the
                // trader dies, the target dies or enrage state changes.
                if (!OtherMuckTraderCombatPolicy.ShouldRunGuardianVolley(
                    LocalClient.serverOwner,
                    enraged,
                    trader != null && trader.hitable != null && trader.hitable.hp > 0,
                    target != null && !target.dead,
                    template.Projectile != null) || ProjectileController.Instance == null)
                {
                    yield break;
                }

                Vector3 targetCenter = GetPlayerCenter(target);
                Vector3 facing = (targetCenter - trader.transform.position).XZVector();
                // Turns only on the horizontal plane, and skips the turn when the target is almost
                // straight above or below to avoid a zero look vector.
                if (facing.sqrMagnitude > 0.001f)
                {
                    trader.transform.rotation = Quaternion.LookRotation(facing.normalized);
                }

                // The origin is computed after the turn, so its forward offset points toward the
                // target.
                Vector3 origin = trader.transform.position + Vector3.up * 2.5874999f + trader.transform.forward * 0.6f;
                Vector3 direction = (targetCenter - origin).normalized;
                // Speed is the projectile's own speed scaled by the Guardian's attack force.
                float attackSpeed = template.Projectile.bowComponent.projectileSpeed * template.AttackForce;
                // The network send and the local spawn get identical origin, direction, speed,
                // item id and trader id.
                ServerSend.MobSpawnProjectile(origin, direction, attackSpeed, template.Projectile.id, trader.id);
                ProjectileController.Instance.SpawnMobProjectile(origin, direction, attackSpeed, template.Projectile.id, trader.id);
            }
        }

        private PlayerManager FindVolleyTarget()
        {
            // Prefers the mob's current target, looking for PlayerManager on the target and then
            // its parents, as long as that player is alive.
            if (trader != null && trader.target != null)
            {
                PlayerManager current = trader.target.GetComponent<PlayerManager>();
                if (current == null)
                {
                    current = trader.target.GetComponentInParent<PlayerManager>();
                }
                if (current != null && !current.dead)
                {
                    return current;
                }
            }

            if (GameManager.players == null || trader == null)
            {
                return null;
            }

            // Otherwise picks the living player nearest by squared distance, or null when there is
            // none.
            return GameManager.players.Values
                .Where(player => player != null && !player.dead)
                .OrderBy(player => (player.transform.position - trader.transform.position).sqrMagnitude)
                .FirstOrDefault();
        }

        private static Vector3 GetPlayerCenter(PlayerManager player)
        {
            Collider collider = player != null ? player.GetCollider() : null;
            // Aims at the collider's bounds centre, or one unit above the player's position when
            // no collider is found.
            return collider != null ? collider.bounds.center : player.transform.position + Vector3.up;
        }

        /// <summary>
        /// Fails when no Guardian type exists or its prefab lacks a ProjectileAttackNoGravity whose
        /// projectile has a bowComponent. The cooldown is floored at 0.5s.
        /// </summary>
        private static bool TryResolveGuardianVolleyTemplate(out GuardianVolleyTemplate template)
        {
            template = default(GuardianVolleyTemplate);
            MobType guardianType;
            if (!TryFindGuardianMobType(out guardianType))
            {
                return false;
            }

            ProjectileAttackNoGravity projectileAttack = guardianType.mobPrefab.GetComponent<ProjectileAttackNoGravity>();
            Mob mob = guardianType.mobPrefab.GetComponent<Mob>();
            if (projectileAttack == null || projectileAttack.projectile == null ||
                projectileAttack.projectile.bowComponent == null)
            {
                return false;
            }

            float[] shotTimes = GetGuardianAnimationShotTimes(mob);
            template = new GuardianVolleyTemplate
            {
                Projectile = projectileAttack.projectile,
                AttackForce = projectileAttack.attackForce,
                CooldownSeconds = Mathf.Max(0.5f, guardianType.rangedCooldown),
                ShotTimes = shotTimes,
            };
            return true;
        }

        private static bool TryFindGuardianMobType(out MobType guardianType)
        {
            guardianType = null;
            if (MobSpawner.Instance == null || MobSpawner.Instance.allMobs == null)
            {
                return false;
            }

            // The first entry in allMobs order wins. Its own name is used, or the prefab name when
            // that is empty, and matched case-insensitively.
            foreach (MobType candidate in MobSpawner.Instance.allMobs)
            {
                if (candidate == null || candidate.mobPrefab == null)
                {
                    continue;
                }
                string name = !string.IsNullOrEmpty(candidate.name) ? candidate.name : candidate.mobPrefab.name;
                if (!string.IsNullOrEmpty(name) &&
                    name.IndexOf("Guardian", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    guardianType = candidate;
                    return true;
                }
            }

            return false;
        }

        private static float[] GetGuardianAnimationShotTimes(Mob guardianMob)
        {
            if (guardianMob == null || guardianMob.attackAnimations == null || guardianMob.attackAnimations.Length == 0)
            {
                return OtherMuckTraderCombatPolicy.GetGuardianFallbackShotTimes();
            }

            IEnumerable<AnimationClip> animationPool = guardianMob.attackAnimations;
            // When nRangedAttacks is valid, only the last that many clips are searched. For
            // example, 5 clips with nRangedAttacks 2 skip 3 and search the final 2.
            if (guardianMob.nRangedAttacks > 0 && guardianMob.nRangedAttacks <= guardianMob.attackAnimations.Length)
            {
                animationPool = guardianMob.attackAnimations.Skip(guardianMob.attackAnimations.Length - guardianMob.nRangedAttacks);
            }

            float[] bestShotTimes = null;
            foreach (AnimationClip animation in animationPool)
            {
                if (animation == null)
                {
                    continue;
                }

                // Collects the times of events whose function name is exactly "SpawnProjectile".
                float[] eventTimes = animation.events
                    .Where(animationEvent => animationEvent != null &&
                                             string.Equals(animationEvent.functionName, "SpawnProjectile", StringComparison.Ordinal))
                    .Select(animationEvent => animationEvent.time)
                    .ToArray();
                if (eventTimes.Length == 0)
                {
                    continue;
                }

                float[] normalized = OtherMuckTraderCombatPolicy.NormalizeGuardianShotTimes(eventTimes);
                // Keeps the clip with the most shots. On a tie, the first one found stays.
                if (bestShotTimes == null || normalized.Length > bestShotTimes.Length)
                {
                    bestShotTimes = normalized;
                }
            }

            // Volleys need at least two shots. Otherwise the policy's fallback times are used.
            return bestShotTimes != null && bestShotTimes.Length >= 2
                ? bestShotTimes
                : OtherMuckTraderCombatPolicy.GetGuardianFallbackShotTimes();
        }

        private void PlayVolleyRecoil()
        {
            hahahayes view = trader != null ? trader.GetComponent<hahahayes>() : null;
            if (view == null || view.rend == null)
            {
                return;
            }

            // A running recoil is stopped first, so only one routine moves the weapon at a time.
            if (recoilRoutine != null)
            {
                StopCoroutine(recoilRoutine);
            }
            recoilRoutine = StartCoroutine(VolleyRecoilRoutine(view.rend.transform));
        }

        private IEnumerator VolleyRecoilRoutine(Transform weaponTransform)
        {
            Vector3 restingPosition = weaponTransform.localPosition;
            // Kicks the weapon 0.1 along its local back axis for 0.08s, then restores it if it
            // still exists.
            weaponTransform.localPosition = restingPosition + Vector3.back * 0.1f;
            yield return new WaitForSeconds(0.08f);
            if (weaponTransform != null)
            {
                weaponTransform.localPosition = restingPosition;
            }
            recoilRoutine = null;
        }
    }
}
