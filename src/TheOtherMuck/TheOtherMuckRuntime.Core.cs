/*
 * Keeps the run-wide state of The Other Muck in static fields, exposing it through properties,
 * settings from Configure and optional network hooks. ResetForNewGame clears it and bumps the run
 * generation; CleanupPersistentRunUiAndControllers tears down what outlives a scene. The host
 * packs state with BuildNetworkSnapshot and clients replay it with ApplyNetworkSnapshot, which
 * overwrites the same fields and then reconciles music, counters and world objects against the
 * state change. Smaller helpers scale Smeagull and trader health from the arrival snapshot, relay
 * boulder strikes as text, and spawn night-pressure waves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace TheOtherMuck
{
    /// <summary>
    /// State, settings, network hooks and lifecycle of The Other Muck run; the other pieces of
    /// this partial class read and drive these members.
    /// </summary>
    public static partial class TheOtherMuckRuntime
    {
        /// <summary>
        /// Start at the configured defaults and change only through Configure.
        /// </summary>
        private static bool ReviveAllPlayersAfterBob = TheOtherMuckConfigDefaults.ReviveAllPlayersAfterBob;
        private static float OceanGap = TheOtherMuckConfigDefaults.OtherMuckOceanGap;
        private static float MobDifficultyMultiplier = TheOtherMuckConfigDefaults.OtherMuckMobDifficultyMultiplier;
        private static float OtherBobBossMultiplier = TheOtherMuckConfigDefaults.OtherBobBossMultiplier;

        /// <summary>
        /// Incremented by every ResetForNewGame, so work tagged with an older generation can be
        /// told apart from the current run.
        /// </summary>
        private static long runGeneration;
        private static Vector3 islandCenter, bossArenaPosition, portalPosition, summonTowerGroundPosition;
        private static float IslandDistance, summonTowerFootprintRadius, arrivalSpawnGraceUntil, preBobWaterHeight;
        /// <summary>
        /// Per-run counters reset to 0; nextFinalArmySlot is compared with the difficulty's
        /// final-army wave count.
        /// </summary>
        private static int ancientPillarsCompleted, finalArmyRemaining, finalArmyTotal, nextFinalArmySlot;
        private static OtherMuckArrivalSnapshot arrivalScalingSnapshot;
        private static bool capturedPreBobWaterHeight, firstNightWarningShown, firstNightWarningRunning,
            otherBobDefeatHandled, smeagullDefeatHandled, balanceRestoreStarted, bobsHeartsDropped,
            finalPortalOpened, finalPortalSpawned, finalPortalReturnStarted, finalPortalWaitingClientFadeStarted,
            otherBobEndingScheduled, otherBobLandingHintScheduled, otherMuckStormScheduled, otherMuckSkiesCleared,
            networkSnapshotApplied;
        /// <summary>
        /// ResetForNewGame sets these references to null.
        /// </summary>
        private static GameObject islandRoot, bossArenaRoot, otherMuckWater, otherMuckTraderCampObject,
            finalPortalObject, finalPortalWaitingVoidObject, voyageInteractObject, voyageObjectivePingObject,
            otherBobSummonInteractObject, otherBobSummonMarkerObject, smeagullSupportControllerObject,
            finalArmyControllerObject, drainPillarObject, portalMarkerControllerObject, drainPillarMarkerControllerObject;
        /// <summary>
        /// Created on the first applied snapshot, survives scene loads, and is destroyed by the
        /// cleanup method.
        /// </summary>
        private static OtherMuckNetworkPresentationController networkPresentationController;

        public static bool Enabled { get; private set; } = TheOtherMuckConfigDefaults.EnableTheOtherMuck;
        public static TheOtherMuckState State { get; private set; }
        public static long RunGeneration => runGeneration;
        public static bool IsGameplayActive => GameManager.instance != null && GameManager.state == GameManager.GameState.Game;
        public static Vector3 IslandCenter => islandCenter;
        public static Vector3 BossArenaPosition => bossArenaPosition;
        public static Vector3 PortalPosition => portalPosition;
        /// <summary>
        /// These positions read Vector3.zero while their object does not exist.
        /// </summary>
        public static Vector3 VoyagePosition => voyageInteractObject != null ? voyageInteractObject.transform.position : Vector3.zero;
        public static Vector3 OtherBobSummonPosition => otherBobSummonInteractObject != null ? otherBobSummonInteractObject.transform.position : Vector3.zero;
        public static Vector3 DrainPillarPosition => drainPillarObject != null ? drainPillarObject.transform.position : Vector3.zero;
        public static int AncientPillarsCompleted => ancientPillarsCompleted;
        public static OtherMuckArrivalSnapshot ArrivalScalingSnapshot => arrivalScalingSnapshot;
        /// <summary>
        /// Draining opens only after the final army is beaten and before balance restore starts.
        /// </summary>
        public static bool CanDrainMuck => State == TheOtherMuckState.FinalArmyDefeated && !balanceRestoreStarted;
        public static bool IsFinalPortalOpen => finalPortalOpened;
        public static bool IsFinalPortalSpawned => finalPortalSpawned;
        /// <summary>
        /// Zero or below counts as cleared.
        /// </summary>
        public static bool IsCurrentFinalArmyWaveCleared => finalArmyRemaining <= 0;
        /// <summary>
        /// Example: slot 2 with three waves is true; Normal is assumed without settings.
        /// </summary>
        public static bool HasUnspawnedFinalArmySlots => nextFinalArmySlot < TheOtherMuckTuningPolicy.GetFinalArmyWaveCount(
            GameManager.gameSettings != null ? GameManager.gameSettings.difficulty : GameSettings.Difficulty.Normal);

        /// <summary>
        /// Hooks set by the networking side; calls here use ?.Invoke, so an unset hook is skipped.
        /// </summary>
        public static Action CheckpointRequested { get; set; }
        public static Action NetworkStateBroadcast { get; set; }
        public static Action<string> NetworkStatusBroadcast { get; set; }
        public static Action NetworkVoyageBroadcast { get; set; }
        public static Action<long> NetworkArrivalScalingBegin { get; set; }
        public static Action<int> NetworkFinalArmyDarkMobBroadcast { get; set; }
        public static Action<int> NetworkSmeagullSupportMobBroadcast { get; set; }
        public static Action<string> NetworkSmeagullBoulderBroadcast { get; set; }

        /// <summary>Hands the plugin's settings and logger to the runtime.</summary>
        public static void Configure(bool enabled, bool reviveAllPlayersAfterBob, float oceanGap,
            float mobDifficultyMultiplier, float otherBobBossMultiplier, Action<string> info, Action<string> warning)
        {
            Enabled = enabled;
            ReviveAllPlayersAfterBob = reviveAllPlayersAfterBob;
            OceanGap = oceanGap;
            MobDifficultyMultiplier = mobDifficultyMultiplier;
            OtherBobBossMultiplier = otherBobBossMultiplier;
            // A null logger keeps the one already in place.
            logInfo = info ?? logInfo;
            logWarning = warning ?? logWarning;
        }

        /// <summary>Bob's death continues the run; the death of Bob's Mommy leads to the ending. Both suppress the vanilla ending.</summary>
        public static bool HandleDragonDestroyed(Dragon dragon)
        {
            // True only when disabled; every enabled state returns false, including states that
            // run no handler.
            if (!Enabled)
            {
                return true;
            }
            if (State == TheOtherMuckState.Inactive)
            {
                HandleBobDefeated();
            }
            else if (State == TheOtherMuckState.OtherBobSummoned)
            {
                HandleOtherBobDefeated(dragon);
            }
            return false;
        }

        /// <summary>Starts a new run: clears every run field and registry and bumps the run generation.</summary>
        public static void ResetForNewGame()
        {
            // Bumped first; the gate runtime receives it narrowed to int.
            runGeneration++;
            State = TheOtherMuckState.Inactive;
            islandCenter = bossArenaPosition = portalPosition = summonTowerGroundPosition = Vector3.zero;
            IslandDistance = summonTowerFootprintRadius = arrivalSpawnGraceUntil = preBobWaterHeight = 0f;
            ancientPillarsCompleted = finalArmyRemaining = finalArmyTotal = nextFinalArmySlot = 0;
            // -1 means no mob; IsOtherMuckTraderMobId relies on it to match nothing.
            smeagullMobId = otherMuckTraderMobId = -1;
            arrivalScalingSnapshot = null;
            capturedPreBobWaterHeight = firstNightWarningShown = firstNightWarningRunning = otherBobDefeatHandled =
                smeagullDefeatHandled = balanceRestoreStarted = bobsHeartsDropped = finalPortalOpened = finalPortalSpawned =
                finalPortalReturnStarted = finalPortalWaitingClientFadeStarted = otherBobEndingScheduled =
                otherBobLandingHintScheduled = otherMuckStormScheduled = otherMuckSkiesCleared = networkSnapshotApplied = false;
            islandRoot = bossArenaRoot = otherMuckWater = otherMuckTraderCampObject = finalPortalObject =
                finalPortalWaitingVoidObject = voyageInteractObject = voyageObjectivePingObject = otherBobSummonInteractObject =
                otherBobSummonMarkerObject = smeagullSupportControllerObject = finalArmyControllerObject = drainPillarObject =
                portalMarkerControllerObject = drainPillarMarkerControllerObject = null;
            // Registries and sub-runtimes are cleared so they start empty for the new run.
            finalArmyMobIds.Clear();
            finalArmyDarkMobIds.Clear();
            finalPortalEnteredPlayerIds.Clear();
            generatedTowerClearanceTrees.Clear();
            ArrivalPresentation.Reset();
            Splitters.Clear();
            OtherMuckProgressionState.Reset();
            OtherMuckAmbientAudioController.Reset();
            OtherMuckAncientPillarInteractable.ResetRegistry();
            OtherBobCombatRuntime.Reset();
            TheOtherMuckMapRuntime.Reset();
            OtherMuckTowerGateRuntime.Reset((int)runGeneration);
            logInfo("Reset The Other Muck for run generation " + runGeneration + ".");
        }

        /// <summary>Destroys the run's persistent objects and overlays when the session ends.</summary>
        public static void CleanupPersistentRunUiAndControllers()
        {
            foreach (string objectName in TheOtherMuckCleanupPolicy.PersistentObjectNames)
            {
                DestroyGameObjectsByName(objectName);
            }
            // Nulled after Destroy so the next applied snapshot creates a fresh controller.
            if (networkPresentationController != null)
            {
                UnityEngine.Object.Destroy(networkPresentationController.gameObject);
                networkPresentationController = null;
            }
            OtherMuckStormController.CancelAndDestroy();
            OtherMuckScubaMaskOverlay.HideAndDestroy();
            OtherMuckWindAppearanceRuntime.Reset();
        }

        private static void NotifyNetworkStateChanged()
        {
            NetworkStateBroadcast?.Invoke();
        }

        private static void ReconcileEncounterMusic(TheOtherMuckState previous, TheOtherMuckState current)
        {
            OtherMuckEncounterMusicCue cue = OtherMuckPresentationPolicy.GetEncounterMusicCue(current);
            // Acts only when the cue changes, so repeated snapshots in one state do not restart a
            // track; a state without an encounter cue fades music over 2 seconds.
            if (cue == OtherMuckPresentationPolicy.GetEncounterMusicCue(previous))
            {
                return;
            }
            switch (cue)
            {
                case OtherMuckEncounterMusicCue.BobsMommy:
                    OtherMuckAudio.PlayBobsMommy();
                    break;
                case OtherMuckEncounterMusicCue.Smeagull:
                    OtherMuckAudio.PlaySmeagull();
                    break;
                case OtherMuckEncounterMusicCue.BobsArmy:
                    OtherMuckAudio.PlayBobsArmy();
                    break;
                default:
                    OtherMuckAudio.FadeOutMusic(2f);
                    break;
            }
        }

        private static float GetRestoredWaterHeight()
        {
            // 0 until a height has been captured; clients capture it from every snapshot.
            return capturedPreBobWaterHeight ? preBobWaterHeight : 0f;
        }

        private static IEnumerator RestoreClientWaterHeight(float duration)
        {
            // Waits the drain's lead time, then eases from the current water level to the restored
            // one.
            yield return new WaitForSeconds(OtherMuckPresentationPolicy.DrainFlushLeadSeconds);
            float target = GetRestoredWaterHeight();
            // Without a water object the start equals the target, so the level holds still.
            float start = World.Instance != null && World.Instance.water != null ? World.Instance.water.position.y : target;
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // Example: duration 4 with 1 second elapsed is a quarter of the way; Max(0.1)
                // keeps the divisor positive.
                SetWorldWaterHeight(Mathf.Lerp(start, target, Mathf.Clamp01(elapsed / Mathf.Max(0.1f, duration))));
                yield return null;
            }
            // Lands exactly on target, also when a duration of 0 or less skips the loop.
            SetWorldWaterHeight(target);
        }

        public static OtherMuckNetworkSnapshot BuildNetworkSnapshot()
        {
            OtherMuckArrivalSnapshot scaling = arrivalScalingSnapshot;
            OtherMuckTowerGateOwner gate = OtherMuckTowerGateRuntime.Owner;
            // Floats travel as rounded thousandths, e.g. water at 12.3456 becomes 12346; without
            // an arrival snapshot the scaling fields are 0 and the ready flag false.
            return new OtherMuckNetworkSnapshot(State, ancientPillarsCompleted, finalPortalOpened, otherMuckStormScheduled,
                finalPortalSpawned, finalArmyTotal, finalArmyRemaining, CountEnteredActivePortalPlayers(), CountActivePlayers(),
                otherMuckSkiesCleared, balanceRestoreStarted, smeagullMobId, otherMuckTraderMobId,
                Mathf.RoundToInt(GetRestoredWaterHeight() * 1000f), scaling != null,
                scaling != null ? Mathf.RoundToInt(scaling.MedianOffense * 1000f) : 0,
                scaling != null ? Mathf.RoundToInt(scaling.MedianSustainEhp * 1000f) : 0,
                scaling != null ? Mathf.RoundToInt(scaling.CommonHpAtArrival * 1000f) : 0,
                scaling != null ? Mathf.RoundToInt(scaling.CommonRawDamageAtArrival * 1000f) : 0,
                nextFinalArmySlot, OtherMuckSmeagullSupportController.IsShielded, OtherMuckSmeagullSupportController.ActiveWaveIndex,
                gate.State, gate.Generation, (int)Math.Round(gate.MilestoneSeconds * 1000d),
                (int)Math.Round(gate.OpeningSeconds * 1000d), gate.Revision);
        }

        /// <summary>Client side: takes over the host's progression and brings the presentation in line with it.</summary>
        public static void ApplyNetworkSnapshot(OtherMuckNetworkSnapshot snapshot)
        {
            // Kept before overwriting, because music, counter UI, drain and balance-restore
            // decisions depend on the transition.
            TheOtherMuckState previous = State;
            State = snapshot.State;
            ancientPillarsCompleted = snapshot.CompletedPillarMask;
            finalPortalOpened = snapshot.PortalOpened;
            otherMuckStormScheduled = snapshot.StormStarted;
            finalPortalSpawned = snapshot.StormComplete;
            finalArmyTotal = snapshot.FinalArmyTotal;
            finalArmyRemaining = snapshot.FinalArmyRemaining;
            nextFinalArmySlot = snapshot.NextFinalArmySlot;
            balanceRestoreStarted = snapshot.BalanceRestored;
            smeagullMobId = snapshot.SmeagullMobId;
            otherMuckTraderMobId = snapshot.TraderMobId;
            // Thousandths back to units; the captured flag is forced on so GetRestoredWaterHeight
            // uses the host's value.
            preBobWaterHeight = snapshot.RestoredWaterHeightMillimeters / 1000f;
            capturedPreBobWaterHeight = true;
            GameSettings.Difficulty difficulty = GameManager.gameSettings != null ? GameManager.gameSettings.difficulty : GameSettings.Difficulty.Normal;
            // Rebuilt from the host's values but tagged with this client's run generation and
            // difficulty; null while the host has no scaling.
            arrivalScalingSnapshot = snapshot.ScalingReady
                ? new OtherMuckArrivalSnapshot(runGeneration, difficulty, snapshot.ActivePlayers, snapshot.MedianOffenseMilli / 1000f,
                    snapshot.MedianSustainMilli / 1000f, snapshot.CommonHpMilli / 1000f, snapshot.CommonDamageMilli / 1000f)
                : null;
            // Skies are only ever cleared here, never restored.
            if (snapshot.SkiesCleared && !otherMuckSkiesCleared)
            {
                ClearOtherMuckSkies();
            }
            OtherMuckTowerGateRuntime.ApplyConfirmedSnapshot(snapshot);
            OtherMuckSmeagullSupportController.ApplyRemoteShieldState(smeagullMobId, snapshot.SmeagullShielded, snapshot.SmeagullWaveIndex);
            ReconcileEncounterMusic(previous, State);
            // The counter refreshes on every snapshot while the army is active and is removed on
            // leaving that state.
            if (State == TheOtherMuckState.FinalArmyActive)
            {
                OtherMuckFinalArmyCounterUi.Show(finalArmyRemaining, finalArmyTotal, nextFinalArmySlot, TheOtherMuckTuningPolicy.GetFinalArmyWaveCount(difficulty));
            }
            else if (previous == TheOtherMuckState.FinalArmyActive)
            {
                OtherMuckFinalArmyCounterUi.HideAndDestroy();
            }

            if (networkPresentationController == null)
            {
                GameObject controllerObject = new GameObject("The Other Muck Network Presentation Controller");
                UnityEngine.Object.DontDestroyOnLoad(controllerObject);
                networkPresentationController = controllerObject.AddComponent<OtherMuckNetworkPresentationController>();
            }
            ReconcileNetworkPresentation();
            if (OtherMuckPresentationPolicy.ShouldPlayDrainSequence(previous, State))
            {
                OpenDrainToiletLid(true);
                OtherMuckAudio.PlayDrainSequence();
            }
            // networkSnapshotApplied still holds its old value here, so the policy can treat the
            // first snapshot after a reset differently; it is set afterwards.
            if (OtherMuckPresentationPolicy.ShouldAnimateBalanceRestore(previous, State, networkSnapshotApplied))
            {
                networkPresentationController.BeginBalanceRestore(true);
            }
            networkSnapshotApplied = true;
        }

        /// <summary>Client side: creates what the host's state shows (Smeagull, trader, portal, drain pillar) once its objects exist.</summary>
        private static void ReconcileNetworkPresentation()
        {
            Mob smeagull;
            // Visuals are applied only while the mob lacks the marker, so reconciling each
            // snapshot does not reapply them.
            if (OtherMuckPresentationPolicy.ShouldEnsureSmeagullPresentation(State, smeagullMobId) &&
                MobManager.Instance != null && MobManager.Instance.mobs != null &&
                MobManager.Instance.mobs.TryGetValue(smeagullMobId, out smeagull) && smeagull != null &&
                smeagull.GetComponent<OtherMuckSmeagullMarker>() == null)
            {
                ApplySmeagullVisuals(smeagull);
            }
            if (OtherMuckPresentationPolicy.ShouldEnsureTraderPresentation(State, otherMuckTraderMobId))
            {
                TryConfigureOtherMuckTrader(otherMuckTraderMobId, -1);
            }
            if (finalPortalSpawned)
            {
                EnsureFinalPortal();
            }
            if (finalPortalOpened)
            {
                ApplyPortalOpenedVisuals(finalPortalObject);
            }
            if (OtherMuckPresentationPolicy.ShouldShowDrainPresentation(State))
            {
                EnsureDrainPillar();
            }
            // The drain objective ping exists only in FinalArmyDefeated and is removed in every
            // other state.
            if (State == TheOtherMuckState.FinalArmyDefeated)
            {
                CreateDrainPillarObjectivePing();
            }
            else
            {
                DestroyDrainPillarObjectivePing();
            }
        }

        public static IEnumerable<int> GetFinalArmyDarkMobIds()
        {
            // A copy, so callers can enumerate while ids are added.
            return finalArmyDarkMobIds.ToArray();
        }

        public static void ApplyFinalArmyDarkMobPresentation(int mobId)
        {
            Mob mob = null;
            if (MobManager.Instance != null && MobManager.Instance.mobs != null)
            {
                MobManager.Instance.mobs.TryGetValue(mobId, out mob);
            }
            // The id is recorded when the policy allows even if the mob is not found locally;
            // visuals need the mob present and not yet marked.
            if (!OtherMuckPresentationPolicy.ShouldApplyFinalArmyDarkPresentation(
                    State, mobId, mob != null && mob.mobType != null && mob.mobType.boss))
            {
                return;
            }
            finalArmyMobIds.Add(mobId);
            finalArmyDarkMobIds.Add(mobId);
            if (mob != null && mob.GetComponent<OtherMuckFinalArmyDarkMarker>() == null)
            {
                ApplyFinalArmyMobVisuals(mobId);
            }
        }

        public static IEnumerable<int> GetSmeagullSupportMobIds()
        {
            return OtherMuckSmeagullSupportController.GetActiveSupportMobIds();
        }

        public static void NotifySmeagullSupportMobSpawned(int mobId)
        {
            NetworkSmeagullSupportMobBroadcast?.Invoke(mobId);
        }

        public static void ApplySmeagullSupportPresentation(int mobId)
        {
            OtherMuckSmeagullSupportController.ApplyRemoteSupportPresentation(mobId);
        }

        public static void NotifySmeagullShieldChanged()
        {
            NotifyNetworkStateChanged();
        }

        public static void EnsureSmeagullTargetHealth(int mobId)
        {
            Mob mob;
            // Host only, once arrival scaling exists; any missing manager, mob or health component
            // leaves health untouched.
            if (!LocalClient.serverOwner || arrivalScalingSnapshot == null || MobManager.Instance == null ||
                MobManager.Instance.mobs == null || !MobManager.Instance.mobs.TryGetValue(mobId, out mob) ||
                mob == null || mob.hitable == null)
            {
                return;
            }
            // Arrival common HP turned into Smeagull's target, times the day multiplier, rounded;
            // setting both max and current starts it at full health.
            int target = Mathf.RoundToInt(
                OtherMuckArrivalScalingPolicy.GetSmeagullHpTarget(arrivalScalingSnapshot.CommonHpAtArrival) *
                OtherMuckArrivalScalingPolicy.GetHpDayMultiplier(arrivalScalingSnapshot.Difficulty, OtherMuckProgressionState.OtherMuckDay));
            mob.hitable.maxHp = target;
            mob.hitable.hp = target;
            logInfo("Smeagull health set to the arrival-scaled target " + target + ".");
        }

        public static int GetSmeagullBoulderDamage(GameSettings.Difficulty difficulty)
        {
            // Without an arrival snapshot, damage comes from the reference attack damage and the
            // difficulty's fallback sustain.
            if (arrivalScalingSnapshot == null)
            {
                return OtherMuckSmeagullBoulderPolicy.GetImpactDamage(
                    OtherMuckArrivalScalingPolicy.CommonReferenceRawAttackDamage,
                    OtherMuckArrivalScalingPolicy.GetFallbackContribution(difficulty).SustainEhp,
                    difficulty);
            }
            return OtherMuckSmeagullBoulderPolicy.GetImpactDamage(
                arrivalScalingSnapshot.CommonRawDamageAtArrival, arrivalScalingSnapshot.MedianSustainEhp, difficulty);
        }

        public static Vector3 GetEncounterGroundPosition(Vector3 position)
        {
            return GetValidatedGroundPosition(islandCenter, position, 0f);
        }

        /// <summary>Host: shows a boulder strike locally and sends it to the clients.</summary>
        public static void TriggerSmeagullBoulder(Vector3 position, int damage, float telegraphSeconds)
        {
            OtherMuckSmeagullBoulderVisual.Present(position, damage, telegraphSeconds);
            // Round-trip "R" format with invariant culture lets any client parse back the same
            // floats; the payload is x|y|z|damage|telegraph, e.g. "1.5|2|-3|40|0.75".
            CultureInfo culture = CultureInfo.InvariantCulture;
            NetworkSmeagullBoulderBroadcast?.Invoke(string.Join("|",
                position.x.ToString("R", culture), position.y.ToString("R", culture), position.z.ToString("R", culture),
                damage.ToString(culture), telegraphSeconds.ToString("R", culture)));
        }

        public static void ApplySmeagullBoulderFromNetwork(string payload)
        {
            // A null payload becomes one empty part and fails the count check; a wrong count or
            // any unparsable field drops the whole strike, and the count is tested before
            // indexing.
            string[] parts = (payload ?? string.Empty).Split('|');
            float[] values = new float[5];
            for (int i = 0; i < values.Length; i++)
            {
                if (parts.Length != values.Length ||
                    !float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                {
                    return;
                }
            }
            // Damage arrives as integer text, parsed as a float and cast back.
            OtherMuckSmeagullBoulderVisual.Present(new Vector3(values[0], values[1], values[2]), (int)values[3], values[4]);
        }

        public static bool TryGetOrbInteractionPosition(Vector3 playerPosition, out Vector3 position)
        {
            position = Vector3.zero;
            if (otherBobSummonInteractObject == null)
            {
                return false;
            }
            Collider collider = otherBobSummonInteractObject.GetComponent<Collider>();
            // The collider point nearest the player, or the object's position when it has no
            // collider.
            position = collider != null
                ? collider.ClosestPoint(playerPosition)
                : otherBobSummonInteractObject.transform.position;
            return true;
        }

        public static bool IsOtherMuckTraderMobId(int mobId)
        {
            return otherMuckTraderMobId >= 0 && mobId == otherMuckTraderMobId;
        }

        public static bool TryGetOtherMuckTraderTargetHealth(out int health)
        {
            health = 0;
            if (arrivalScalingSnapshot == null)
            {
                return false;
            }
            // Arrival common HP with the current day's HP multiplier, rounded.
            health = Mathf.RoundToInt(OtherMuckTraderCombatPolicy.GetTargetHealth(
                arrivalScalingSnapshot.CommonHpAtArrival,
                OtherMuckArrivalScalingPolicy.GetHpDayMultiplier(arrivalScalingSnapshot.Difficulty, OtherMuckProgressionState.OtherMuckDay)));
            return true;
        }

        /// <summary>Host: one night-pressure tick of the survival director, spawned around the living players on the island.</summary>
        internal static void SpawnOtherMuckNightPressure()
        {
            if (MobSpawner.Instance == null || MobManager.Instance == null || MobManager.Instance.mobs == null || GameManager.players == null)
            {
                return;
            }
            GameSettings.Difficulty difficulty = GameManager.gameSettings != null ? GameManager.gameSettings.difficulty : GameSettings.Difficulty.Normal;
            // The cap depends on difficulty, day and active players; every mob on the island
            // counts toward it, not only ones spawned here.
            int cap = TheOtherMuckTuningPolicy.GetOtherMuckActiveMobCap(difficulty, OtherMuckProgressionState.OtherMuckDay, CountActivePlayers());
            int active = MobManager.Instance.mobs.Values.Count(mob => mob != null && IsPositionOnOtherMuck(mob.transform.position));
            // Only living, connected players on the island are targets; with none, nothing spawns.
            List<PlayerManager> targets = GameManager.players.Values
                .Where(player => player != null && !player.dead && !player.disconnected && IsPlayerOnOtherMuck(player))
                .ToList();
            // i and active rise together, so spawning stops at the wave count or when the cap
            // fills. Example: cap 10, 8 active, wave of 5 gives 2 spawns.
            for (int i = 0; i < GetNightPressureWaveCount() && active < cap && targets.Count > 0; i++, active++)
            {
                // No eligible mob type ends the whole tick.
                MobType mobType = SelectFinalArmyDarkMob();
                if (mobType == null)
                {
                    return;
                }
                // A random direction 35 to 55 units from a randomly chosen target, then validated
                // against the island's ground.
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                Vector3 around = targets[UnityEngine.Random.Range(0, targets.Count)].transform.position +
                    new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * UnityEngine.Random.Range(35f, 55f);
                Vector3 position = GetValidatedGroundPosition(islandCenter, around, 1.2f);
                // A brute's HP multiplier is folded into the spawn multiplier, and it is tagged by
                // the id reserved before spawning.
                bool brute = ShouldSpawnNightBrute();
                int mobId = MobManager.Instance.GetNextId();
                MobSpawner.Instance.ServerSpawnNewMob(mobId, mobType.id, position,
                    GetOtherMuckSpawnMultiplier(mobType) * (brute ? TheOtherMuckTuningPolicy.NightBruteHpMultiplier : 1f),
                    1f, Mob.BossType.None, -1);
                if (brute)
                {
                    MarkOtherMuckNightBrute(mobId);
                }
            }
        }
    }
}
