/*
 * Drives the mob side of the Other Muck encounter: it restyles spawned mobs (Bob's Mommy, dark
 * variants, Smeagull, splitter children, brutes), runs the host-side final army, handles kill
 * hooks and computes spawn HP multipliers and damage scales. The final army runs
 * BeginFinalArmyWave → SpawnNextFinalArmyBatch → SpawnFinalArmyWave → SpawnFinalArmyUnit. Kills
 * flow through TryHandleFinalArmyMobKilled, which lowers finalArmyRemaining and calls
 * TryCompleteFinalArmy; that moves State on and enables the drain pillar for
 * TryDrainMuckAndRestoreBalance. The methods share the static State, the finalArmyMobIds and
 * finalArmyDarkMobIds sets and the finalArmyTotal, finalArmyRemaining and nextFinalArmySlot
 * counters. Most of the methods that change this state return early unless LocalClient.serverOwner
 * is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace TheOtherMuck
{
    public static partial class TheOtherMuckRuntime
    {
        /// <summary>
        /// Acts only while the island is active or Bob is already summoned, and only on a
        /// GroundedDragon that IsOtherBobCandidate accepts; every other mob id returns without
        /// changes.
        /// </summary>
        public static void ApplyOtherBobVisuals(int mobId)
        {
            if ((State != TheOtherMuckState.OnOtherMuck && State != TheOtherMuckState.OtherBobSummoned) || MobManager.Instance == null || !MobManager.Instance.mobs.ContainsKey(mobId))
            {
                return;
            }

            Mob mob = MobManager.Instance.mobs[mobId];
            if (mob == null || mob.mobType == null || mob.mobType.behaviour != MobType.MobBehaviour.GroundedDragon || !IsOtherBobCandidate(mob))
            {
                return;
            }

            // MarkOtherBobSummoned must run first: it moves State from OnOtherMuck to
            // OtherBobSummoned, and RefreshOtherBobBossUi at the end only proceeds in
            // OtherBobSummoned. When the state is already OtherBobSummoned the call does nothing.
            MarkOtherBobSummoned();
            Hitable hitable = mob.GetComponent<Hitable>();
            if (hitable != null)
            {
                hitable.entityName = "Bob's Mommy";
            }
            mob.gameObject.name = "Bob's Mommy";
            mob.transform.localScale *= 1.5f;

            RotateNeck[] necks = mob.GetComponentsInChildren<RotateNeck>(true);
            for (int i = 0; i < necks.Length; i++)
            {
                // The marker check keeps each neck to a single OtherMuckMommyNeckMarker when the
                // visuals are applied again.
                if (necks[i].GetComponent<OtherMuckMommyNeckMarker>() == null)
                {
                    necks[i].gameObject.AddComponent<OtherMuckMommyNeckMarker>();
                }
            }

            Renderer[] renderers = mob.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null)
                {
                    continue;
                }

                // Reading Renderer.material gives this renderer its own material instance, so the
                // dark red tint changes this mob only and not other mobs sharing the asset.
                Material material = renderers[i].material;
                material.color = new Color(0.18f, 0.05f, 0.04f, 1f);
                // Only shaders that expose _EmissionColor get the glow, and the _EMISSION keyword
                // has to be enabled for the emission colour to render.
                if (material.HasProperty("_EmissionColor"))
                {
                    material.EnableKeyword("_EMISSION");
                    material.SetColor("_EmissionColor", new Color(0.8f, 0.12f, 0.02f, 1f));
                }
            }

            RefreshOtherBobBossUi(mob);
        }

        public static void ApplyOtherMuckMobVisuals(int mobId, float multiplier)
        {
            // Army mobs are routed here before the state check because FinalArmyActive is not
            // among the states accepted below.
            if (finalArmyMobIds.Contains(mobId))
            {
                ApplyFinalArmyMobVisuals(mobId);
                return;
            }

            if ((State != TheOtherMuckState.OnOtherMuck && State != TheOtherMuckState.OtherBobSummoned && State != TheOtherMuckState.Complete && State != TheOtherMuckState.SmeagullSummoned && State != TheOtherMuckState.SmeagullDefeated && State != TheOtherMuckState.PortalOpened) || MobManager.Instance == null || !MobManager.Instance.mobs.ContainsKey(mobId))
            {
                return;
            }

            Mob mob = MobManager.Instance.mobs[mobId];
            // Grounded dragons are left to ApplyOtherBobVisuals, and mobs away from the island
            // keep their normal look.
            if (mob == null || mob.mobType == null || mob.mobType.behaviour == MobType.MobBehaviour.GroundedDragon || !IsPositionOnOtherMuck(mob.transform.position))
            {
                return;
            }

            // A Smeagull candidate takes precedence and never receives a dark variant name.
            if (IsSmeagullCandidate(mob, multiplier))
            {
                ApplySmeagullVisuals(mob);
                return;
            }

            string darkName = TheOtherMuckTuningPolicy.GetDarkVariantName(mob.mobType.name);
            // The policy returns the original type name when no dark variant exists; an ordinal
            // match therefore means the mob is left untouched.
            if (!string.Equals(darkName, mob.mobType.name, StringComparison.Ordinal))
            {
                Hitable hitable = mob.GetComponent<Hitable>();
                if (hitable != null)
                {
                    hitable.entityName = darkName;
                }
                mob.gameObject.name = darkName;
                ApplyDarkMobMaterial(mob, darkName);
            }
        }

        public static bool IsSplitterChild(int mobId)
        {
            return Splitters.IsChild(mobId);
        }

        public static void RegisterSplitterChild(int mobId)
        {
            // The id is registered before the lookup, so Splitters records it even when the mob
            // object is not in MobManager yet. The marker and shrink are applied only once the mob
            // exists.
            Splitters.RegisterChild(mobId);
            Mob child;
            if (MobManager.Instance == null || MobManager.Instance.mobs == null || !MobManager.Instance.mobs.TryGetValue(mobId, out child) || child == null || child.GetComponent<OtherMuckSplitterChildMarker>() != null)
            {
                return;
            }

            child.gameObject.AddComponent<OtherMuckSplitterChildMarker>();
            // The marker guard above stops the 0.65 shrink from compounding; a child of scale 1
            // ends at 0.65.
            child.transform.localScale *= 0.65f;
        }

        public static void MarkOtherMuckNightBrute(int mobId)
        {
            Mob mob;
            if (MobManager.Instance == null || MobManager.Instance.mobs == null || !MobManager.Instance.mobs.TryGetValue(mobId, out mob) || mob == null || mob.mobType == null)
            {
                return;
            }
            // The marker makes the rename and the 1.1428572 enlargement one-time, so a mob at
            // scale 1 ends near 1.143 however often this is called.
            if (mob.GetComponent<OtherMuckNightBruteMarker>() == null)
            {
                mob.gameObject.AddComponent<OtherMuckNightBruteMarker>();
                string variant = TheOtherMuckTuningPolicy.GetDarkVariantName(mob.mobType.name);
                // Uses the dark variant name when one exists, otherwise the plain type name, both
                // prefixed with "Brute ".
                mob.gameObject.name = "Brute " + (string.Equals(variant, mob.mobType.name, StringComparison.Ordinal) ? mob.mobType.name : variant);
                mob.transform.localScale *= 1.1428572f;
            }
        }

        public static void TryHandleFinalArmyMobKilled(HitableMob hitable)
        {
            Mob killed = hitable != null ? hitable.GetComponent<Mob>() : null;
            // The id leaves the dark set on every client before the host-only check, so clients
            // stop tracking the dead mob too.
            if (killed != null) finalArmyDarkMobIds.Remove(killed.GetId());
            if (!LocalClient.serverOwner || State != TheOtherMuckState.FinalArmyActive || hitable == null)
            {
                return;
            }
            Mob mob = killed;
            // HashSet.Remove returns false for non-army mobs and for a mob already counted, so
            // each kill lowers the counter at most once.
            if (mob == null || !finalArmyMobIds.Remove(mob.GetId()))
            {
                return;
            }

            finalArmyRemaining = TheOtherMuckTuningPolicy.GetFinalArmyRemainingAfterResolution(finalArmyRemaining, 1);
            GameSettings.Difficulty difficulty = GameManager.gameSettings != null ? GameManager.gameSettings.difficulty : GameSettings.Difficulty.Normal;
            // nextFinalArmySlot was advanced before the current wave spawned, so here it equals
            // the 1-based number of that wave; after wave index 0 it reads 1.
            OtherMuckFinalArmyCounterUi.Show(finalArmyRemaining, finalArmyTotal, nextFinalArmySlot, TheOtherMuckTuningPolicy.GetFinalArmyWaveCount(difficulty));
            NotifyNetworkStateChanged();
            TryCompleteFinalArmy();
        }

        public static void BeginFinalArmyWave()
        {
            if (!LocalClient.serverOwner || State != TheOtherMuckState.ReturnedToMuck)
            {
                return;
            }

            // SpawnNextFinalArmyBatch and SpawnFinalArmyWave return unless State is
            // FinalArmyActive, so the transition has to happen before the first batch is
            // requested.
            State = TheOtherMuckStateMachine.OnFinalArmyStarted(State);
            OtherMuckAudio.PlayBobsArmy();
            finalArmyMobIds.Clear();
            finalArmyDarkMobIds.Clear();
            GameSettings.Difficulty difficulty = GameManager.gameSettings != null ? GameManager.gameSettings.difficulty : GameSettings.Difficulty.Normal;
            // Counters start at zero for a fresh army; SpawnFinalArmyWave sets the real totals per
            // wave.
            finalArmyTotal = 0;
            finalArmyRemaining = 0;
            nextFinalArmySlot = 0;
            NotifyNetworkStateChanged();
            string message = "Bob's Army is approaching";
            TheOtherMuckBanner.ShowCenterBanner(message, 7f);
            DisplayMessage(message);
            SendHostChat(message);
            SpawnNextFinalArmyBatch();
        }

        public static void SpawnNextFinalArmyBatch()
        {
            if (!LocalClient.serverOwner || State != TheOtherMuckState.FinalArmyActive)
            {
                return;
            }

            GameSettings.Difficulty difficulty = GameManager.gameSettings != null ? GameManager.gameSettings.difficulty : GameSettings.Difficulty.Normal;
            // nextFinalArmySlot is the index of the next wave. With three waves, indices 0, 1 and
            // 2 spawn, and a call at 3 goes to TryCompleteFinalArmy instead.
            int waveIndex = nextFinalArmySlot;
            if (waveIndex >= TheOtherMuckTuningPolicy.GetFinalArmyWaveCount(difficulty))
            {
                TryCompleteFinalArmy();
                return;
            }

            // Advanced before spawning, so a spawn that returns early still consumes the slot and
            // cannot repeat the wave.
            nextFinalArmySlot++;
            SpawnFinalArmyWave(difficulty, waveIndex);
        }

        private static void SpawnFinalArmyWave(GameSettings.Difficulty difficulty, int waveIndex)
        {
            if (!LocalClient.serverOwner || State != TheOtherMuckState.FinalArmyActive)
            {
                return;
            }

            // Tracking is reset per wave, so mobs left from an earlier wave no longer count toward
            // finalArmyRemaining or get army visuals.
            finalArmyMobIds.Clear();
            finalArmyDarkMobIds.Clear();
            Vector3 muckCenter = GetMuckReturnPosition();
            int regularMobs = TheOtherMuckTuningPolicy.GetFinalArmyWaveEnemyCount(difficulty, waveIndex);
            int boss = TheOtherMuckTuningPolicy.GetFinalArmyWaveBossCount(difficulty, waveIndex);
            finalArmyTotal = regularMobs + boss;
            // Remaining starts at the full total and is reduced once for all failed spawns after
            // the loops, rather than per failure inside them.
            finalArmyRemaining = finalArmyTotal;
            int failedSpawns = 0;

            for (int i = 0; i < regularMobs; i++)
            {
                MobType mobType = SelectFinalArmyNonBossMob(i, waveIndex);
                if (mobType == null || MobSpawner.Instance == null || MobManager.Instance == null)
                {
                    failedSpawns++;
                    continue;
                }
                // The first 20 regulars of wave 0 form the opening line. Brutes come every tenth
                // index starting at 1 outside that line: indices 21, 31… in wave 0 and 1, 11, 21…
                // in later waves.
                bool opening = waveIndex == 0 && i < 20;
                bool brute = !opening && i % 10 == 1;
                if (!SpawnFinalArmyUnit(mobType, i, finalArmyTotal, muckCenter, opening, brute))
                {
                    failedSpawns++;
                }
            }

            for (int i = 0; i < boss; i++)
            {
                // Delayed bosses wait i * 15 seconds (boss 0 none, boss 2 thirty seconds). They
                // are not counted in failedSpawns because the coroutine settles its own failure.
                // Without GameManager.instance they spawn immediately.
                if (TheOtherMuckTuningPolicy.ShouldDelayFinalArmyBoss(difficulty, i) && GameManager.instance != null)
                {
                    GameManager.instance.StartCoroutine(SpawnDelayedFinalArmyBoss(i, regularMobs + i, finalArmyTotal, muckCenter, i * 15f));
                }
                else if (!SpawnFinalArmyBoss(regularMobs + i, finalArmyTotal, muckCenter))
                {
                    failedSpawns++;
                }
            }

            finalArmyRemaining = TheOtherMuckTuningPolicy.GetFinalArmyRemainingAfterResolution(finalArmyRemaining, failedSpawns);
            OtherMuckFinalArmyCounterUi.Show(finalArmyRemaining, finalArmyTotal, waveIndex + 1, TheOtherMuckTuningPolicy.GetFinalArmyWaveCount(difficulty));
            NotifyNetworkStateChanged();
            logInfo("Spawned Bob's Army wave " + (waveIndex + 1) + " with " + regularMobs + " regular enemies and " + boss + " bosses.");
            // Called here as well so that a wave whose spawns all failed can finish at once.
            TryCompleteFinalArmy();
        }

        private static IEnumerator SpawnDelayedFinalArmyBoss(int bossIndex, int slot, int waveTotal, Vector3 center, float delay)
        {
            if (delay > 0f) yield return new WaitForSeconds(delay);
            // If the army ended during the wait or the spawn fails, the boss is counted as
            // resolved so finalArmyRemaining can still reach zero.
            if (State != TheOtherMuckState.FinalArmyActive || !SpawnFinalArmyBoss(slot, waveTotal, center))
            {
                finalArmyRemaining = TheOtherMuckTuningPolicy.GetFinalArmyRemainingAfterResolution(finalArmyRemaining, 1);
                NotifyNetworkStateChanged();
                TryCompleteFinalArmy();
            }
        }

        private static bool SpawnFinalArmyBoss(int slot, int waveTotal, Vector3 center)
        {
            MobType boss = SelectFinalArmyBoss();
            // Bosses never use the opening formation and are never brutes.
            return boss != null && SpawnFinalArmyUnit(boss, slot, waveTotal, center, false, false);
        }

        private static bool SpawnFinalArmyUnit(MobType mob, int slot, int waveTotal, Vector3 center, bool opening, bool brute)
        {
            if (mob == null || MobSpawner.Instance == null || MobManager.Instance == null)
            {
                return false;
            }
            // Ring slots are spread evenly by slot index: with waveTotal 40, slot 10 sits at 90°,
            // 45 to 75 units out. Mathf.Max avoids dividing by zero.
            float angle = (360f / Mathf.Max(1, waveTotal)) * slot * Mathf.Deg2Rad;
            float distance = UnityEngine.Random.Range(45f, 75f);
            // The opening layout is two rows of ten: x runs from (0 - 4.5) * 4 = -18 to (9 - 4.5)
            // * 4 = 18, with slots 0–9 at z 58 and 10–19 at z 64. Either result is started 4 units
            // up and passed through GetMuckGroundPosition.
            Vector3 position = GetMuckGroundPosition(opening ? center + new Vector3((slot % 10 - 4.5f) * 4f, 4f, slot < 10 ? 58f : 64f) : center + new Vector3(Mathf.Cos(angle) * distance, 4f, Mathf.Sin(angle) * distance), 1.2f);
            int id = MobManager.Instance.GetNextId();
            // The id is added before ServerSpawnNewMob, so army checks such as
            // ApplyOtherMuckMobVisuals and UsesAdaptiveMobHealth see the mob as part of the army.
            finalArmyMobIds.Add(id);
            // Brutes spawn with a multiplier of 2 instead of 1; health scaling comes from the army
            // balance policy for the current difficulty.
            MobSpawner.Instance.ServerSpawnNewMob(id, mob.id, position, brute ? 2f : 1f, OtherMuckFinalArmyBalancePolicy.HealthScale(GameManager.gameSettings.difficulty, true), Mob.BossType.None, -1);
            if (brute) MarkOtherMuckNightBrute(id);
            if (!mob.boss)
            {
                finalArmyDarkMobIds.Add(id);
                ApplyFinalArmyMobVisuals(id);
                // Non-boss units are tracked as dark army mobs and styled locally; the broadcast
                // event, when subscribed, carries the id to other clients.
                NetworkFinalArmyDarkMobBroadcast?.Invoke(id);
            }
            return true;
        }

        private static void TryCompleteFinalArmy()
        {
            // Completion requires no surviving or pending units and no wave left to spawn;
            // otherwise the call does nothing.
            if (State != TheOtherMuckState.FinalArmyActive || finalArmyRemaining > 0 || HasUnspawnedFinalArmySlots)
            {
                return;
            }

            // After this transition the state is no longer FinalArmyActive, so later kill or
            // coroutine callbacks cannot complete the army a second time.
            State = TheOtherMuckStateMachine.OnFinalArmyDefeated(State);
            NotifyNetworkStateChanged();
            OtherMuckAudio.FadeOutMusic(2f);
            OtherMuckFinalArmyCounterUi.HideAndDestroy();
            TheOtherMuckBanner.ShowCenterBanner("Hurry and drain Muck to restore the balance.", 8f);
            DisplayMessage("Hurry and drain Muck to restore the balance.");
            SendHostChat("Hurry and drain Muck to restore the balance.");
            logInfo("Bob's Army defeated; drain pillar is now active.");
            EnsureDrainPillar();
            CreateDrainPillarObjectivePing();
        }

        public static void TryDrainMuckAndRestoreBalance()
        {
            // balanceRestoreStarted latches the drain so repeated interactions start it only once,
            // and only from FinalArmyDefeated.
            if (!LocalClient.serverOwner || balanceRestoreStarted || State != TheOtherMuckState.FinalArmyDefeated)
            {
                return;
            }

            balanceRestoreStarted = true;
            State = TheOtherMuckStateMachine.OnBalanceRestored(State);
            OpenDrainToiletLid(true);
            OtherMuckAudio.PlayDrainSequence();
            NotifyNetworkStateChanged();
            DestroyDrainPillarObjectivePing();

            if (GameManager.instance != null)
            {
                GameManager.instance.StartCoroutine(RestoreBalanceAndEndRun());
            }
        }

        public static bool IsSmeagull(Mob mob)
        {
            // Matches either the stored smeagullMobId or a mob carrying OtherMuckSmeagullMarker.
            return mob != null && mob.mobType != null && (mob.GetId() == smeagullMobId || mob.GetComponent<OtherMuckSmeagullMarker>() != null);
        }

        public static void TryHandleSmeagullKilled(HitableMob hitable)
        {
            // smeagullDefeatHandled latches the defeat, so rewards drop once even if several kill
            // hooks fire.
            if (!LocalClient.serverOwner || smeagullDefeatHandled || State != TheOtherMuckState.SmeagullSummoned || hitable == null)
            {
                return;
            }

            Mob mob = hitable.GetComponent<Mob>();
            // Also accepts a candidate by type and multiplier, so the kill counts even for a mob
            // that the id and marker checks do not match.
            if (!IsSmeagull(mob) && !IsSmeagullCandidate(mob, mob != null ? mob.multiplier : 0f))
            {
                return;
            }

            smeagullDefeatHandled = true;
            State = TheOtherMuckStateMachine.OnSmeagullDefeated(State);
            NotifyNetworkStateChanged();
            OtherMuckAudio.FadeOutMusic(2f);
            StopSmeagullSupportSpawns();
            // Rewards drop where Smeagull died, or at its spawn point when no Mob component is
            // found.
            Vector3 rewardCenter = mob != null ? mob.transform.position : TheOtherMuckPlacementPolicy.GetSmeagullSpawnPosition(islandCenter);
            DropPortalKeyReward(rewardCenter);
            DropBossCoinReward(rewardCenter, "Smeagull");
            DisplayMessage("Smeagull dropped the Portal Key.");
            SendHostChat("Smeagull dropped the Portal Key.");
            logInfo("Smeagull defeated; Portal Key dropped.");
        }

        public static void TrySplitOtherMuckMob(HitableMob hitable)
        {
            if (!LocalClient.serverOwner || hitable == null || MobSpawner.Instance == null || MobManager.Instance == null || (State != TheOtherMuckState.OnOtherMuck && State != TheOtherMuckState.OtherBobSummoned))
            {
                return;
            }

            Mob mob = hitable.GetComponent<Mob>();
            // Smeagull, existing children and off-island mobs never split, and
            // Splitters.TryClaimSplit decides eligibility from the id, type name and buff flag.
            if (mob == null || mob.mobType == null || IsSmeagull(mob) || mob.GetComponent<OtherMuckSplitterChildMarker>() != null || !IsPositionOnOtherMuck(mob.transform.position) || !Splitters.TryClaimSplit(mob.GetId(), mob.mobType.name, mob.IsBuff()))
            {
                return;
            }

            for (int i = 0; i < 2; i++)
            {
                // Children go out at -38° and +38° in world space, not relative to the parent's
                // facing. At 3 units each is about 1.85 to the side and 2.36 forward, 1.5 up, then
                // ground-validated.
                float direction = (i == 0 ? -38f : 38f) * Mathf.Deg2Rad;
                Vector3 offset = new Vector3(Mathf.Sin(direction) * 3f, 1.5f, Mathf.Cos(direction) * 3f);
                Vector3 position = GetValidatedGroundPosition(islandCenter, mob.transform.position + offset, 0.25f);
                int childId = MobManager.Instance.GetNextId();
                // The child id is registered before the spawn call, so Splitters already knows it
                // as a child when the mob appears.
                Splitters.RegisterChild(childId);
                // Children spawn at half the type's Other Muck multiplier, and their boss
                // multiplier carries the splitter flag encoded by OtherMuckSplitterPolicy.
                MobSpawner.Instance.ServerSpawnNewMob(childId, mob.mobType.id, position, GetOtherMuckSpawnMultiplier(mob.mobType) * 0.5f, OtherMuckSplitterPolicy.EncodeBossMultiplier(1f, true), Mob.BossType.None, -1);
            }

            logInfo("Split " + mob.mobType.name + " into two smaller Other Muck enemies.");
        }

        public static void RefreshOtherBobBossUi(Mob mob)
        {
            // Uses the same candidate checks as ApplyOtherBobVisuals, so only the summoned Mommy
            // is renamed.
            if (State != TheOtherMuckState.OtherBobSummoned || mob == null || mob.mobType == null || mob.mobType.behaviour != MobType.MobBehaviour.GroundedDragon || !IsOtherBobCandidate(mob))
            {
                return;
            }

            Hitable hitable = mob.GetComponent<Hitable>();
            if (hitable != null)
            {
                hitable.entityName = "Bob's Mommy";
            }
            mob.gameObject.name = "Bob's Mommy";
            // The boss bar text is overwritten only while BossUI is showing this exact mob.
            if (BossUI.Instance != null && BossUI.Instance.currentBoss == mob && BossUI.Instance.bossName != null)
            {
                BossUI.Instance.bossName.text = "Bob's Mommy";
            }
        }

        public static void RefreshSmeagullBossUi(Mob mob)
        {
            // Only renames the boss bar while it is showing this Smeagull.
            if (!IsSmeagull(mob) || BossUI.Instance == null || BossUI.Instance.currentBoss != mob || BossUI.Instance.bossName == null)
            {
                return;
            }

            BossUI.Instance.bossName.text = "Smeagull";
        }

        public static bool SuppressOtherBobGroundedDragonBehaviour(Mob mob)
        {
            // Returns true only for the Mommy while Bob is summoned; every other mob or state
            // gives false.
            if (State != TheOtherMuckState.OtherBobSummoned || mob == null || mob.mobType == null || mob.mobType.behaviour != MobType.MobBehaviour.GroundedDragon || !IsOtherBobCandidate(mob))
            {
                return false;
            }

            return true;
        }

        public static void MarkOtherBobSummoned()
        {
            // Runs only from OnOtherMuck, so a second call once the state is OtherBobSummoned does
            // nothing.
            if (State == TheOtherMuckState.OnOtherMuck)
            {
                DestroyOtherBobSummonMarker();
                TheOtherMuckMapRuntime.RemoveUnlockMarker();
                // The previous state is captured before the transition so ReconcileEncounterMusic
                // can compare the two states.
                TheOtherMuckState previous = State;
                State = TheOtherMuckStateMachine.OnOtherBobSummoned(State);
                OtherMuckMommyDamageRuntime.Begin();
                NotifyNetworkStateChanged();
                ReconcileEncounterMusic(previous, State);
                ScheduleOtherBobLandingHint();
            }
        }

        public static void TryHandleMobSpawnedForAudio(int mobId)
        {
            if (MobManager.Instance == null || MobManager.Instance.mobs == null || !MobManager.Instance.mobs.ContainsKey(mobId))
            {
                return;
            }

            Mob mob = MobManager.Instance.mobs[mobId];
            // Dark army mobs carry OtherMuckFinalArmyDarkMarker and are skipped, so they never
            // trigger encounter audio.
            if (mob == null || mob.mobType == null || mob.GetComponent<OtherMuckFinalArmyDarkMarker>() != null)
            {
                return;
            }

            // The Bob fight track plays only before the encounter starts, and only when the
            // spawned type is the boat's dragon boss.
            if (State == TheOtherMuckState.Inactive && Boat.Instance != null && Boat.Instance.dragonBoss != null && mob.mobType.id == Boat.Instance.dragonBoss.id)
            {
                OtherMuckAudio.PlayBobFight();
            }
        }

        public static bool DebugTeleportLocalPlayerToSummit()
        {
            // Returns false unless the mod is enabled, this is the host, the tower gate exists and
            // the summit teleport succeeds.
            if (!Enabled || !LocalClient.serverOwner || OtherMuckTowerGateRuntime.Instance == null || !OtherMuckSummitRuntime.TryTeleportToSummit())
            {
                return false;
            }
            // Sets the pillar count to 4 and completes the pillars before opening the gate; the
            // result reports whether the gate opened.
            ancientPillarsCompleted = 4;
            OtherMuckAncientPillarInteractable.DebugCompleteAuthoritative();
            bool opened = OtherMuckTowerGateRuntime.DebugOpenAuthoritative();
            NotifyNetworkStateChanged();
            return opened;
        }

        public static void DebugTeleportPlayersToBoat()
        {
            if (GameManager.players == null)
            {
                return;
            }

            // boatSlot only advances for connected players, so living players fill boat positions
            // 0, 1, 2… with no gaps.
            int boatSlot = 0;
            foreach (KeyValuePair<int, PlayerManager> pair in GameManager.players)
            {
                PlayerManager player = pair.Value;
                if (player == null || player.disconnected)
                {
                    continue;
                }

                SetPlayerAlive(pair.Key, player, GetBoatSafePosition(boatSlot));
                boatSlot++;
            }
        }

        public static bool IsPlayerOnOtherMuck(PlayerManager player)
        {
            // Counts a player as on the island within 700 units of islandCenter.
            return player != null && Vector3.Distance(player.transform.position, islandCenter) < 700f;
        }

        public static bool CanSpawnOtherMuckNightPressure(float dayCycleTime)
        {
            // Night spawns stay blocked until the arrival grace time has passed, whatever the day
            // cycle allows.
            return Time.time >= arrivalSpawnGraceUntil
                && TheOtherMuckSpawnPolicy.CanSpawnNightPressure(dayCycleTime);
        }

        public static float GetOtherMuckSpawnMultiplier()
        {
            GameSettings.Difficulty difficulty = GameManager.gameSettings != null ? GameManager.gameSettings.difficulty : GameSettings.Difficulty.Normal;
            return TheOtherMuckTuningPolicy.GetOtherMuckSpawnMultiplier(MobDifficultyMultiplier, difficulty, OtherMuckProgressionState.OtherMuckDay);
        }

        public static float GetOtherMuckSpawnMultiplier(MobType mobType)
        {
            // Without an arrival snapshot or a type, falls back to the flat difficulty and day
            // multiplier.
            if (arrivalScalingSnapshot == null || mobType == null)
            {
                return GetOtherMuckSpawnMultiplier();
            }

            float baseHp = GetMobTypeBaseHp(mobType);
            float desiredHp = OtherMuckArrivalScalingPolicy.GetEnemyHpTarget(arrivalScalingSnapshot.CommonHpAtArrival, mobType.name, OtherMuckArrivalScalingPolicy.GetHpDayMultiplier(arrivalScalingSnapshot.Difficulty, OtherMuckProgressionState.OtherMuckDay), 1f);
            // The multiplier offsets the game's own HP scaling. With a desired HP of 300, a base
            // of 100 and MobHpMultiplier 1.5, it gives 300 / (100 * 1.5) = 2.
            return GetCompensatingSpawnMultiplier(baseHp, desiredHp);
        }

        private static float GetMobTypeBaseHp(MobType mobType)
        {
            return mobType != null ? OtherMuckArrivalScalingPolicy.CommonReferenceHp * OtherMuckArrivalScalingPolicy.GetVanillaHpRatio(mobType.name) : OtherMuckArrivalScalingPolicy.CommonReferenceHp;
        }

        private static float GetCompensatingSpawnMultiplier(float baseHp, float desiredHp)
        {
            // The current game multiplier is floored at 0.01 and the base HP at 1, so the division
            // never hits zero.
            float current = GameManager.instance != null ? Mathf.Max(0.01f, GameManager.instance.MobHpMultiplier()) : 1f;
            return Mathf.Max(0.01f, desiredHp) / (Mathf.Max(1f, baseHp) * current);
        }

        private static float GetOtherMuckBossSpawnMultiplier(MobType mobType, bool useBobRatio, float sourcePlayerScale)
        {
            if (arrivalScalingSnapshot == null || mobType == null)
            {
                return OtherBobBossMultiplier * OtherMuckArrivalScalingPolicy.EncounterHealthMultiplier(useBobRatio);
            }

            // useBobRatio uses the Mommy's common-HP ratio times the encounter multiplier;
            // otherwise the type's vanilla HP ratio is used.
            float referenceBaseHp = useBobRatio ? OtherMuckArrivalScalingPolicy.MommyCommonHpRatio * OtherMuckArrivalScalingPolicy.EncounterHealthMultiplier(true) : OtherMuckArrivalScalingPolicy.GetVanillaHpRatio(mobType.name);
            float sourceScale = Mathf.Max(0.01f, sourcePlayerScale);
            float desiredHp = arrivalScalingSnapshot.CommonHpAtArrival * referenceBaseHp * sourceScale * OtherMuckArrivalScalingPolicy.GetHpDayMultiplier(arrivalScalingSnapshot.Difficulty, OtherMuckProgressionState.OtherMuckDay);
            float current = GameManager.instance != null ? Mathf.Max(0.01f, GameManager.instance.MobHpMultiplier()) : 1f;
            return Mathf.Max(0.01f, desiredHp) / (Mathf.Max(1f, GetMobTypeBaseHp(mobType)) * current * sourceScale);
        }

        private static float GetSmeagullSpawnMultiplier(MobType mobType)
        {
            if (arrivalScalingSnapshot == null || mobType == null)
            {
                // Without a snapshot, the Smeagull ratio is returned directly as the multiplier.
                return OtherMuckArrivalScalingPolicy.SmeagullCommonHpRatio;
            }

            float desiredHp = OtherMuckArrivalScalingPolicy.GetSmeagullHpTarget(arrivalScalingSnapshot.CommonHpAtArrival) * OtherMuckArrivalScalingPolicy.GetHpDayMultiplier(arrivalScalingSnapshot.Difficulty, OtherMuckProgressionState.OtherMuckDay);
            return GetCompensatingSpawnMultiplier(GetMobTypeBaseHp(mobType), desiredHp);
        }

        internal static bool UsesAdaptiveMobHealth(Mob mob)
        {
            // Army mobs are excluded, so they keep the army balance policy instead of
            // arrival-based health.
            return arrivalScalingSnapshot != null && mob != null && IsPositionOnOtherMuck(mob.transform.position) && !finalArmyMobIds.Contains(mob.GetId());
        }

        internal static float GetOtherMuckSpeciesAttackScale(Mob mob)
        {
            return OtherMuckPillarBalancePolicy.GetDamageScale(mob != null && mob.mobType != null ? mob.mobType.name : null, arrivalScalingSnapshot != null ? arrivalScalingSnapshot.Difficulty : GameSettings.Difficulty.Normal, UsesAdaptiveMobHealth(mob));
        }

        internal static void ApplyEasyArmyBalance(int mobId, float bossMultiplier)
        {
            Mob mob;
            // Runs only for spawns that the balance policy marks as reduced army spawns at the
            // current difficulty. The marker stops base damage from being scaled twice.
            if (GameManager.gameSettings == null || !OtherMuckFinalArmyBalancePolicy.IsReducedArmySpawn(GameManager.gameSettings.difficulty, bossMultiplier) || MobManager.Instance == null || !MobManager.Instance.mobs.TryGetValue(mobId, out mob) || mob == null || mob.GetComponent<OtherMuckEasyArmyMarker>() != null)
            {
                return;
            }
            mob.gameObject.AddComponent<OtherMuckEasyArmyMarker>();
            foreach (HitboxDamage hitbox in mob.GetComponentsInChildren<HitboxDamage>(true))
            {
                // Each hitbox's baseDamage is rewritten in place with the Easy army scaling, and
                // the same is done for impact damage below.
                hitbox.baseDamage = OtherMuckFinalArmyBalancePolicy.AttackDamage(hitbox.baseDamage, GameSettings.Difficulty.Easy, true);
            }
            foreach (ImpactDamage impact in mob.GetComponentsInChildren<ImpactDamage>(true))
            {
                impact.baseDamage = OtherMuckFinalArmyBalancePolicy.AttackDamage(impact.baseDamage, GameSettings.Difficulty.Easy, true);
            }
        }

        internal static float GetArmyAttackScale(Mob mob)
        {
            // Mobs marked by ApplyEasyArmyBalance attack at 0.8; all others at 1.
            return mob != null && mob.GetComponent<OtherMuckEasyArmyMarker>() != null ? 0.8f : 1f;
        }

        public static bool TryGetOtherMuckDamageMultiplier(out float multiplier)
        {
            // Defaults to 1 so callers can use the value even when false is returned.
            multiplier = 1f;
            if (arrivalScalingSnapshot == null || PlayerMovement.Instance == null || !IsPositionOnOtherMuck(PlayerMovement.Instance.transform.position))
            {
                return false;
            }

            if (State != TheOtherMuckState.OnOtherMuck
                && State != TheOtherMuckState.OtherBobSummoned
                && State != TheOtherMuckState.Complete
                && State != TheOtherMuckState.SmeagullSummoned
                && State != TheOtherMuckState.SmeagullDefeated
                && State != TheOtherMuckState.PortalOpened)
            {
                return false;
            }

            // Scales from the raw damage recorded at arrival against a reference of 10: with 25
            // recorded the base is 2.5, then multiplied by the day multiplier.
            multiplier = arrivalScalingSnapshot.CommonRawDamageAtArrival / 10f * OtherMuckArrivalScalingPolicy.GetDamageDayMultiplier(arrivalScalingSnapshot.Difficulty, OtherMuckProgressionState.OtherMuckDay);
            return true;
        }

        public static float GetOtherMuckDamageOverlay()
        {
            // Only the island, Bob-summoned and Complete states get the strength overlay; all
            // other states return the neutral 1.
            if (State != TheOtherMuckState.OnOtherMuck && State != TheOtherMuckState.OtherBobSummoned && State != TheOtherMuckState.Complete)
            {
                return 1f;
            }

            GameSettings.Difficulty difficulty = GameManager.gameSettings != null ? GameManager.gameSettings.difficulty : GameSettings.Difficulty.Normal;
            return TheOtherMuckTuningPolicy.GetOtherMuckStrengthOverlay(difficulty, OtherMuckProgressionState.OtherMuckDay);
        }
    }
}
