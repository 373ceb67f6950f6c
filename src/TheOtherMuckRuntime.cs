/*
 * Drives the late-game progression held in the shared static State: the voyage after Bob falls,
 * the arrival on the second island, the Bob's Mommy fight, the storm and portal stage, and the
 * final return. Every transition goes through TheOtherMuckStateMachine, and most entry points
 * first check State so that repeated or stale calls do nothing. Host-only steps, gated on
 * LocalClient.serverOwner, change State and then call NotifyNetworkStateChanged; clients mirror
 * them through the FromNetwork entry points. ResumeFromCheckpoint shows the required arrival
 * order: generate the island, prepare the presentation, move the boat and players, lower the
 * water, crash the boat, then complete the arrival.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.AI;

namespace TheOtherMuck
{
    public static partial class TheOtherMuckRuntime
    {
        /// <summary>
        /// Only a mob seen while State is OtherBobSummoned can count. A grounded-dragon mob that
        /// passes IsOtherBobCandidate is still rejected in any other state, so the same mob type
        /// elsewhere is never treated as the boss.
        /// </summary>
        public static bool IsOtherBob(Mob mob)
        {
            return State == TheOtherMuckState.OtherBobSummoned && mob != null &&
                mob.mobType != null && mob.mobType.behaviour == MobType.MobBehaviour.GroundedDragon &&
                IsOtherBobCandidate(mob);
        }

        public static void LogOtherBobDebug(string message)
        {
            logInfo("[Other Bob] " + message);
        }

        /// <summary>
        /// Shows the same ending text as a local status message and as host chat. It then starts a
        /// 5-second sky-clear transition and queues the storm sequence that later leads to the
        /// portal stage.
        /// </summary>
        public static void ShowOtherBobEnding()
        {
            TheOtherMuckBanner.ShowEndingBanner();
            DisplayMessage("Bob and his Mommy relinquish their control over the balance of Muck. The skies clear.");
            SendHostChat("Bob and his Mommy relinquish their control over the balance of Muck. The skies clear.");
            StartClearOtherMuckSkiesTransition(5f);
            ScheduleOtherMuckStormSequence();
        }

        /// <summary>
        /// Advances State first, so the NotifyNetworkStateChanged call further down broadcasts the
        /// post-Bob state. Rewards drop at the boat reward position, not where Bob died. Only the
        /// server owner raises CheckpointRequested, so a single checkpoint is requested per defeat
        /// even though every peer may run this.
        /// </summary>
        public static void HandleBobDefeated()
        {
            State = TheOtherMuckStateMachine.OnBobDefeated(State);
            OtherMuckAudio.FadeOutMusic(2f);
            DisplayMessage("Bob has been vanquished but your journey is not over...");
            SendHostChat("Bob has been vanquished but your journey is not over...");
            DropBobsHeartRewards(GetBoatRewardDropPosition());
            if (ReviveAllPlayersAfterBob)
            {
                DisplayMessage("The ship pulls every soul aboard...");
                ReviveDeadPlayersAtBoat();
            }
            ScheduleVoyageInteractable();
            NotifyNetworkStateChanged();
            if (LocalClient.serverOwner)
            {
                CheckpointRequested?.Invoke();
            }
        }

        /// <summary>
        /// Rebuilds the post-voyage world from a checkpoint without sailing. ResetForNewGame clears
        /// the run, and State is then forced to BobDefeated so OnVoyageStarted has a valid source
        /// state whatever the reset left. The arrival steps then run in the same order a voyage
        /// uses.
        /// </summary>
        public static IEnumerator ResumeFromCheckpoint()
        {
            ResetForNewGame();
            State = TheOtherMuckState.BobDefeated;
            State = TheOtherMuckStateMachine.OnVoyageStarted(State);
            GenerateOtherMuckForVoyage();
            PrepareOtherMuckArrivalPresentation();
            TeleportBoatToOtherMuckShore();
            TeleportPlayersToBoatCrashSite();
            // The crash waits for the whole 1.25-second water lerp. CrashBoatOnOtherMuck therefore
            // runs only after the sea has reached its target height.
            yield return LowerWaterForOtherMuckCrash(1.25f);
            CrashBoatOnOtherMuck();
            CompleteVoyageArrival();
            // Checkpoint-specific heart drops stand in for the drops HandleBobDefeated made,
            // because that method is not replayed on resume.
            DropCheckpointBobsHeartRewards();
            NotifyNetworkStateChanged();
        }

        /// <summary>
        /// Death events may arrive more than once; the otherBobDefeatHandled flag makes the state
        /// change, rewards and ending scheduling happen a single time. A null dragon, as passed by
        /// the debug path, drops rewards at bossArenaPosition instead.
        /// </summary>
        private static void HandleOtherBobDefeated(Dragon dragon)
        {
            if (otherBobDefeatHandled)
            {
                return;
            }

            otherBobDefeatHandled = true;
            State = TheOtherMuckStateMachine.OnOtherBobDefeated(State);
            OtherMuckMommyDamageRuntime.Reset();
            OtherMuckAudio.FadeOutMusic(2f);
            Vector3 rewardPosition = dragon != null
                ? dragon.transform.position
                : bossArenaPosition;
            DropBlackLungRewards(rewardPosition);
            DropBossCoinReward(rewardPosition, "Bob's Mommy");
            ScheduleOtherBobEnding();
            logInfo("Bob's Mommy defeated; suppressing vanilla ending and scheduling sky clear.");
        }

        /// <summary>
        /// Logs the boss's live numbers right after it spawns. A projectile damage of -1 means no
        /// projectile controller or projectile was found. Otherwise the base attack damage is
        /// scaled by the mob multiplier and truncated: for example, 20 × 1.5 logs 30, and 20 × 1.37
        /// logs 27.
        /// </summary>
        private static void LogSpawnedBobStats(BobMob bob)
        {
            if (bob == null || bob.hitable == null)
            {
                logWarning("Could not inspect Bob stats because the Bob mob or hitable component was missing.");
                return;
            }

            int playerProjectileDamage = -1;
            if (bob.projectileController != null && bob.projectileController.projectile != null)
            {
                playerProjectileDamage = (int)(bob.projectileController.projectile.attackDamage * bob.multiplier);
            }

            logInfo("Bob live stats: hp=" + bob.hitable.hp + "/" + bob.hitable.maxHp +
                ", multiplier=" + bob.multiplier.ToString("0.00") +
                ", bossMultiplier=" + bob.bossMultiplier.ToString("0.00") +
                ", projectileDamage=" + playerProjectileDamage);
        }

        /// <summary>
        /// Lets a test skip the fight. From OnOtherMuck it first performs the summon transition and
        /// starts the Mommy damage runtime, so the defeat handler sees the same state as after a
        /// real summon. It returns false when State is neither OnOtherMuck nor OtherBobSummoned.
        /// </summary>
        public static bool DebugSimulateOtherBobDefeated()
        {
            if (State == TheOtherMuckState.OnOtherMuck)
            {
                State = TheOtherMuckStateMachine.OnOtherBobSummoned(State);
                OtherMuckMommyDamageRuntime.Begin();
            }
            if (State != TheOtherMuckState.OtherBobSummoned)
            {
                return false;
            }

            HandleOtherBobDefeated(null);
            return true;
        }

        /// <summary>
        /// Host-side start of the voyage; it is ignored unless Bob is defeated. State moves to
        /// Voyaging before the broadcast, so NetworkVoyageBroadcast observers already see the new
        /// state.
        /// </summary>
        public static void BeginVoyage()
        {
            if (State != TheOtherMuckState.BobDefeated)
            {
                return;
            }
            State = TheOtherMuckStateMachine.OnVoyageStarted(State);
            NetworkVoyageBroadcast?.Invoke();
            BeginVoyageLocal();
        }

        /// <summary>
        /// Covers the island phases from arrival through the Smeagull summon. Voyaging,
        /// SmeagullDefeated, PortalOpened and every earlier state fall back to the normal knockback
        /// rules.
        /// </summary>
        public static bool ShouldApplyOtherMuckKnockbackRules()
        {
            return State == TheOtherMuckState.OnOtherMuck ||
                State == TheOtherMuckState.OtherBobSummoned ||
                State == TheOtherMuckState.Complete ||
                State == TheOtherMuckState.SmeagullSummoned;
        }

        /// <summary>
        /// Reports whether a mob's knockback should be rescaled. The out value is 1 on every false
        /// return, so a caller that ignores the result still applies no change. The mob must be
        /// registered, accepted by the arrival policy and standing on the second island. Mobs with
        /// the night-brute marker get the boss scale even when their type is not a boss.
        /// </summary>
        public static bool TryGetOtherMuckKnockbackScale(
            int mobId, out float scale)
        {
            scale = 1f;
            Mob mob;
            if (MobManager.Instance == null || MobManager.Instance.mobs == null ||
                !MobManager.Instance.mobs.TryGetValue(mobId, out mob)) {
                return false;
            }
            // The policy is given null-guarded booleans. The position check is reached only when
            // the policy accepts the mob, because the || stops at its first true operand.
            if (!OtherMuckArrivalScalingPolicy.ShouldSendKnockback(
                    mob != null,
                    mob != null && mob.gameObject.activeInHierarchy,
                    mob != null && mob.mobType != null) ||
                !IsPositionOnOtherMuck(mob.transform.position)) {
                return false;
            }
            bool boss = mob.mobType.boss || mob.GetComponent<OtherMuckNightBruteMarker>() != null;
            scale = OtherMuckArrivalScalingPolicy.GetKnockbackScale(boss);
            return true;
        }

        /// <summary>
        /// Host-only debug entry that starts the voyage from a fresh run with no checkpoint
        /// request. It succeeds only from Inactive. It fakes the Bob defeat and broadcasts it
        /// before BeginVoyage, and it reports success if the voyage started or the arrival already
        /// finished.
        /// </summary>
        public static bool DebugBeginVoyageWithoutCheckpoint()
        {
            if (!Enabled || LocalClient.instance == null ||
                !LocalClient.serverOwner || State != TheOtherMuckState.Inactive)
            {
                return false;
            }
            State = TheOtherMuckStateMachine.OnBobDefeated(State);
            NotifyNetworkStateChanged();
            BeginVoyage();
            return State == TheOtherMuckState.Voyaging ||
                State == TheOtherMuckState.OnOtherMuck;
        }

        /// <summary>
        /// Client-side mirror of BeginVoyage. A repeated broadcast after the voyage has started or
        /// landed is ignored. An Inactive client is promoted to BobDefeated so the voyage can start
        /// even if that client never saw Bob's death locally. Any later state, such as a summoned
        /// boss, blocks the voyage.
        /// </summary>
        public static void BeginVoyageFromNetwork()
        {
            if (State == TheOtherMuckState.Voyaging ||
                State == TheOtherMuckState.OnOtherMuck)
            {
                return;
            }
            if (State == TheOtherMuckState.Inactive)
            {
                State = TheOtherMuckState.BobDefeated;
            }
            if (State != TheOtherMuckState.BobDefeated)
            {
                return;
            }
            State = TheOtherMuckStateMachine.OnVoyageStarted(State);
            BeginVoyageLocal();
        }

        /// <summary>
        /// Runs on every peer. It clears the old island's markers and stores the island's mob cap
        /// before the voyage changes anything. The controller object is kept across scene loads,
        /// and its OtherMuckVoyageController carries the voyage on from here.
        /// </summary>
        private static void BeginVoyageLocal()
        {
            OtherMuckAudio.PlayBoatStorm();
            ClearBoatObjectiveMarkers();
            TheOtherMuckMapRuntime.RemoveUnlockMarker();
            CaptureOriginalIslandMobCap();
            DisplayMessage("Sailing to The Other Muck...");
            GameObject controller = new GameObject("The Other Muck Voyage Controller");
            UnityEngine.Object.DontDestroyOnLoad(controller);
            controller.AddComponent<OtherMuckVoyageController>().Begin();
        }

        /// <summary>
        /// Null or empty network messages are dropped, so an empty payload never blanks the status
        /// line.
        /// </summary>
        public static void DisplayNetworkMessage(string message)
        {
            if (StatusMessage.Instance != null && !string.IsNullOrEmpty(message))
            {
                StatusMessage.Instance.DisplayMessage(message);
            }
        }

        public static void GenerateOtherMuckForVoyage()
        {
            // Dead players are revived at the boat before the island is generated, so they are
            // aboard when the boat is later moved.
            ReviveDeadPlayersAtBoat();
            GenerateOtherMuck();
        }

        public static void ApplyOtherMuckAtmosphereForVoyage()
        {
            ApplyOtherMuckAtmosphere();
        }

        /// <summary>
        /// Readies the landing presentation, then applies both the base island atmosphere and a
        /// night frame, so players already see the island's night look before the arrival
        /// completes.
        /// </summary>
        public static void PrepareOtherMuckArrivalPresentation()
        {
            ArrivalPresentation.PrepareLanding();
            ApplyOtherMuckAtmosphere();
            ApplyOtherMuckNightAtmosphereFrame();
        }

        public static void ShowVoyageBanner(string text, float durationSeconds)
        {
            TheOtherMuckBanner.ShowCenterBanner(text, durationSeconds);
            DisplayMessage(text);
        }

        /// <summary>
        /// Each guard has to pass: the game is running, no warning sequence is active, and the
        /// tuning policy approves the current day, time of day and shown flag. Both flags are set
        /// before the coroutine starts, so a second call in the same frame cannot queue a duplicate
        /// sequence.
        /// </summary>
        public static void TryShowFirstNightWarning()
        {
            if (GameManager.instance == null ||
                GameManager.state != GameManager.GameState.Game ||
                firstNightWarningRunning ||
                !TheOtherMuckTuningPolicy.ShouldShowFirstNightWarning(
                    GameManager.instance.currentDay,
                    DayCycle.time,
                    firstNightWarningShown)) {
                return;
            }
            firstNightWarningShown = true;
            firstNightWarningRunning = true;
            GameManager.instance.StartCoroutine(ShowFirstNightWarningSequence());
        }

        /// <summary>
        /// Each banner lasts 3 seconds. The 3.35-second wait leaves a short gap between them, and
        /// the running flag is cleared about 6.35 seconds after the start.
        /// </summary>
        private static IEnumerator ShowFirstNightWarningSequence()
        {
            TheOtherMuckBanner.ShowCenterBanner(
                "A powerful force has gripped the lands of Muck, growing stronger each night.",
                3f);
            yield return new WaitForSeconds(3.35f);
            TheOtherMuckBanner.ShowCenterBanner(
                "The future of Muck is in your hands.",
                3f);
            yield return new WaitForSeconds(3f);
            firstNightWarningRunning = false;
        }

        /// <summary>
        /// Builds a temporary marker at a world position: a vertical billboard ray, an optional
        /// glow sphere, a point light and a pulse animator, all under one root. The root is
        /// destroyed after durationSeconds, 240 by default, which removes its children and
        /// components too. Passing targetObjectId makes the beacon follow that object.
        /// </summary>
        public static void CreateQuestDropBeacon(Vector3 position,
            Color beamColor,
            float durationSeconds = 240f,
            float height = 12f,
            int? targetObjectId = null)
        {
            GameObject beacon = new GameObject(
                "The Other Muck Quest Drop Beacon");
            beacon.transform.position = position;

            GameObject ray = GameObject.CreatePrimitive(PrimitiveType.Quad);
            ray.name = "Ray";
            ray.transform.SetParent(beacon.transform, false);
            // The quad is centred at half its height and scaled to the full height, so its base
            // sits on the root. With the default height of 12, the centre is at 6 and the ray
            // spans 0 to 12.
            ray.transform.localPosition = new Vector3(0f, height * 0.5f, 0f);
            ray.transform.localScale = new Vector3(0.65f, height, 1f);
            // Primitive quads and spheres come with colliders. They are switched off so the beacon
            // never blocks movement or physics queries.
            Collider rayCollider = ray.GetComponent<Collider>();
            if (rayCollider != null)
            {
                rayCollider.enabled = false;
            }
            Renderer rayRenderer = ray.GetComponent<Renderer>();
            if (rayRenderer != null)
            {
                Texture2D rayTexture = CreateQuestDropRayTexture();
                Material rayMaterial = CreateQuestDropRayMaterial(beamColor, rayTexture);
                rayRenderer.material = rayMaterial;
                // The material and texture created at runtime for this beacon are registered with
                // a component on the beacon root, which ties them to the beacon object's lifetime.
                beacon.AddComponent<QuestDropBeaconOwnedAssets>()
                    .Initialize(rayMaterial, rayTexture);
                ray.AddComponent<QuestDropRayBillboard>().Initialize();
                // The emission colour is set only when the shader exposes the property. It is 1.25
                // times the beam colour for the ray, against 2.15 times for the glow.
                if (rayMaterial.HasProperty("_EmissionColor"))
                {
                    rayMaterial.SetColor(
                        "_EmissionColor",
                        beamColor * 1.25f);
                }
            }

            Renderer glowRenderer = null;
            // When the tuned glow alpha is zero, no sphere is made and glowRenderer stays null.
            // The pulse then receives a null glow renderer, just as it receives a null ray
            // renderer when the quad had none.
            if (TheOtherMuckTuningPolicy.QuestDropGlowAlpha > 0f)
            {
                GameObject glow = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                glow.name = "Glow";
                glow.transform.SetParent(beacon.transform, false);
                glow.transform.localPosition = new Vector3(0f, 0.75f, 0f);
                glow.transform.localScale = new Vector3(1.35f, 1.35f, 1.35f);
                Collider glowCollider = glow.GetComponent<Collider>();
                if (glowCollider != null)
                {
                    glowCollider.enabled = false;
                }
                glowRenderer = glow.GetComponent<Renderer>();
                if (glowRenderer != null)
                {
                    glowRenderer.material = CreateMaterial(
                        "Quest Drop Glow",
                        new Color(
                            beamColor.r,
                            beamColor.g,
                            beamColor.b,
                            TheOtherMuckTuningPolicy.QuestDropGlowAlpha),
                        true);
                    if (glowRenderer.material.HasProperty("_EmissionColor"))
                    {
                        glowRenderer.material.SetColor(
                            "_EmissionColor",
                            beamColor * 2.15f);
                    }
                }
            }

            Light beaconLight = beacon.AddComponent<Light>();
            beaconLight.type = LightType.Point;
            beaconLight.color = beamColor;
            beaconLight.range = 15f;
            beaconLight.intensity = 3.6f;

            QuestDropBeaconPulse pulse =
                beacon.AddComponent<QuestDropBeaconPulse>();
            pulse.Initialize(
                beaconLight,
                rayRenderer,
                glowRenderer,
                beamColor);
            if (targetObjectId.HasValue)
            {
                QuestDropBeaconFollow follow =
                    beacon.AddComponent<QuestDropBeaconFollow>();
                follow.Initialize(targetObjectId.Value);
            }
            // Destroy with a delay only schedules removal. The beacon lives for the given number
            // of seconds, whether or not it was set to follow a target.
            UnityEngine.Object.Destroy(beacon, durationSeconds);
        }

        /// <summary>
        /// Finishes the voyage once per run generation. ArrivalPresentation.TryComplete rejects a
        /// duplicate call, or a call from an older run, so late callbacks from a superseded voyage
        /// cannot repeat the banner or the state change.
        /// </summary>
        public static void CompleteVoyageArrival()
        {
            if (!ArrivalPresentation.TryComplete(State))
            {
                logInfo(
                    "Ignored duplicate or stale Other Muck arrival completion for generation " +
                    runGeneration + ".");
                return;
            }
            State = TheOtherMuckStateMachine.OnVoyageFinished(State);
            // Progression is anchored to the current day, or to 0 when no GameManager exists.
            OtherMuckProgressionState.Enter(GameManager.instance != null
                ? GameManager.instance.currentDay
                : 0);
            // The day cycle is forced to 0.75 before the night atmosphere frame is applied.
            DayCycle.time = 0.75f;
            ApplyOtherMuckNightAtmosphereFrame();
            OtherMuckAudio.StopVanillaMusic(0.35f);
            // Stores a timestamp 45 seconds ahead; arrivalSpawnGraceUntil is compared against
            // Time.time, which delays hostile spawns for that long after landing.
            arrivalSpawnGraceUntil = Time.time + 45f;
            TheOtherMuckBanner.ShowArrivalBanner();
            TheOtherMuckMapRuntime.Refresh(Map.Instance);
            DisplayMessage("The Other Muck waits in the dark.");
            SendHostChat("The Other Muck waits in the dark.");
            EnsureSurvivalDirector();
            logInfo("Completed Other Muck arrival once for local generation " +
                runGeneration + ".");
            // Only the host asks for arrival scaling, tagging the request with the current run
            // generation. SetArrivalScalingSnapshot checks that same generation when the reply
            // comes back.
            if (LocalClient.serverOwner)
            {
                NetworkArrivalScalingBegin?.Invoke(runGeneration);
            }
        }

        /// <summary>
        /// Ignored off the host, for a null snapshot, or for a snapshot from another generation.
        /// For example, a snapshot tagged 3 that arrives after run 4 has started is discarded.
        /// </summary>
        public static void SetArrivalScalingSnapshot(
            OtherMuckArrivalSnapshot snapshot)
        {
            if (!LocalClient.serverOwner || snapshot == null ||
                snapshot.Generation != (int)runGeneration)
            {
                return;
            }
            arrivalScalingSnapshot = snapshot;
            NotifyNetworkStateChanged();
        }

        /// <summary>
        /// Lifts the boat onto the shoal first, ahead of the crash. The point is 26 units in
        /// negative z from the landing spot, at the higher of landing height plus 8 and water level
        /// plus 5. With a landing y of 10 and water at 20, that gives max(18, 25) = 25. The whole
        /// boat is shifted by one offset so its children keep their layout, and then each physics
        /// transform is snapped and stopped.
        /// </summary>
        public static void TeleportBoatToOtherMuckShore()
        {
            if (Boat.Instance == null)
            {
                return;
            }

            StopBoatSinking();
            Vector3 landing = TheOtherMuckPlacementPolicy.GetLandingPosition(islandCenter)
                + new Vector3(0f, 0f, -26f);
            float shoreSurface = World.Instance != null && World.Instance.water != null
                ? World.Instance.water.position.y
                : landing.y;
            Vector3 crashShoalPosition = new Vector3(
                landing.x,
                Mathf.Max(landing.y + 8f, shoreSurface + 5f),
                landing.z);
            Quaternion crashRotation = Quaternion.Euler(0f, 180f, 0f);
            Transform travelTransform = GetBoatTravelTransform();
            Vector3 boatPosition = travelTransform != null
                ? travelTransform.position
                : Boat.Instance.transform.position;
            // The offset is measured from the travel transform, not the root, so the point that
            // actually carries the boat lands exactly on crashShoalPosition.
            Vector3 offset = crashShoalPosition - boatPosition;
            Boat.Instance.transform.position += offset;
            Boat.Instance.transform.rotation = crashRotation;
            if (travelTransform != null)
            {
                travelTransform.position = crashShoalPosition;
                travelTransform.rotation = crashRotation;
            }

            // Velocities are cleared so the rigidbody does not carry voyage momentum into the new
            // position.
            Rigidbody boatBody = Boat.Instance.GetComponentInChildren<Rigidbody>();
            if (boatBody != null)
            {
                boatBody.velocity = Vector3.zero;
                boatBody.angularVelocity = Vector3.zero;
                boatBody.position = crashShoalPosition;
                boatBody.rotation = crashRotation;
            }
            // rbTransform is moved only when it is not part of the Other Bob arena. Moving a
            // transform from the arena would drag boss objects along with the boat.
            if (Boat.Instance.rbTransform != null &&
                !IsOtherBobRuntimeTransform(Boat.Instance.rbTransform))
            {
                Boat.Instance.rbTransform.position = crashShoalPosition;
                Boat.Instance.rbTransform.rotation = crashRotation;
            }

            logInfo("Teleported boat to The Other Muck shore at " + FormatVector(crashShoalPosition) + ".");
        }

        /// <summary>
        /// Places each connected player on a 2.5-unit ring around a point 12 units along local x
        /// and 6 units up from the boat's travel transform. Each step is 72 degrees, so five
        /// players fill one lap and a sixth shares the first spot. For index 1 the offset is about
        /// (0.77, 0, 2.38). Disconnected or null players are skipped without using up an index.
        /// </summary>
        public static void TeleportPlayersToBoatCrashSite()
        {
            if (GameManager.players == null)
            {
                return;
            }

            Transform travelTransform = GetBoatTravelTransform();
            Vector3 crashCenter = travelTransform != null
                ? travelTransform.TransformPoint(new Vector3(12f, 6f, 0f))
                : TheOtherMuckPlacementPolicy.GetLandingPosition(islandCenter);
            int index = 0;
            foreach (KeyValuePair<int, PlayerManager> pair in GameManager.players)
            {
                PlayerManager player = pair.Value;
                if (player == null || player.disconnected)
                {
                    continue;
                }

                float angle = index * 72f * Mathf.Deg2Rad;
                Vector3 offset = new Vector3(Mathf.Cos(angle) * 2.5f, 0f, Mathf.Sin(angle) * 2.5f);
                // The ring offset is rotated by the boat's rotation so the circle turns with the
                // boat. Without a travel transform, the world-axis offset is added to the landing
                // position instead.
                Vector3 target = travelTransform != null
                    ? crashCenter + travelTransform.rotation * offset
                    : crashCenter + offset;
                PositionPlayer(pair.Key, player, target);
                index++;
            }
        }

        /// <summary>
        /// Lerps the sea from its current height to the height captured before the Bob fight, or to
        /// 0 if none was captured. The divisor is at least 0.1, which avoids a divide by zero. A
        /// duration of zero or less skips the loop, and the final assignment still sets the exact
        /// target. For example, a start of 20, a target of 0 and a duration of 1.25 give 12 at 0.5
        /// seconds.
        /// </summary>
        public static IEnumerator LowerWaterForOtherMuckCrash(float duration)
        {
            if (World.Instance == null || World.Instance.water == null)
            {
                yield break;
            }

            float start = World.Instance.water.position.y;
            float target = capturedPreBobWaterHeight
                ? preBobWaterHeight
                : 0f;
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                SetWorldWaterHeight(Mathf.Lerp(start, target, Mathf.Clamp01(elapsed / Mathf.Max(0.1f, duration))));
                yield return null;
            }

            SetWorldWaterHeight(target);
            logInfo("Lowered water for The Other Muck crash landing to " + target.ToString("0.00") + ".");
        }

        /// <summary>
        /// Drops the boat to 1.25 units above the landing spot, at the same 26-unit z offset used
        /// by the shore teleport. It keeps the rotation set there and moves only position, then
        /// scatters planks.
        /// </summary>
        public static void CrashBoatOnOtherMuck()
        {
            if (Boat.Instance == null)
            {
                return;
            }

            Vector3 crashPosition = TheOtherMuckPlacementPolicy.GetLandingPosition(islandCenter)
                + new Vector3(0f, 1.25f, -26f);
            Transform travelTransform = GetBoatTravelTransform();
            Vector3 boatPosition = travelTransform != null
                ? travelTransform.position
                : Boat.Instance.transform.position;
            Vector3 offset = crashPosition - boatPosition;
            Boat.Instance.transform.position += offset;
            if (travelTransform != null)
            {
                travelTransform.position = crashPosition;
            }
            Rigidbody boatBody = Boat.Instance.GetComponentInChildren<Rigidbody>();
            if (boatBody != null)
            {
                boatBody.velocity = Vector3.zero;
                boatBody.angularVelocity = Vector3.zero;
                boatBody.position = crashPosition;
            }
            SpawnCrashPlanks();
            DisplayMessage("The ship crashes into The Other Muck.");
        }

        /// <summary>
        /// Picks the transform that represents the moving boat. rbTransform comes first unless it
        /// belongs to the Other Bob runtime, then a child rigidbody's transform, then the boat
        /// root. It returns null only when there is no boat.
        /// </summary>
        private static Transform GetBoatTravelTransform()
        {
            if (Boat.Instance == null)
            {
                return null;
            }
            if (Boat.Instance.rbTransform != null &&
                !IsOtherBobRuntimeTransform(Boat.Instance.rbTransform))
            {
                return Boat.Instance.rbTransform;
            }
            Rigidbody boatBody = Boat.Instance.GetComponentInChildren<Rigidbody>();
            return boatBody != null ? boatBody.transform : Boat.Instance.transform;
        }

        /// <summary>
        /// A transform counts as Other Bob runtime when its name contains "OtherBob" in any letter
        /// case, or when it sits under the boss arena root.
        /// </summary>
        private static bool IsOtherBobRuntimeTransform(Transform transform)
        {
            if (transform == null)
            {
                return false;
            }
            if (transform.name.IndexOf(
                    "OtherBob", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            return bossArenaRoot != null &&
                transform.IsChildOf(bossArenaRoot.transform);
        }

        /// <summary>
        /// Handles leaving the first island in place of the default wheel interaction. It returns
        /// false when disabled or already sinking, so the caller can keep its own behaviour. The
        /// water height is captured before anything changes, because LowerWaterForOtherMuckCrash
        /// later restores it. Only the interact component is destroyed, after its id is removed
        /// from the resource list, so the wheel object stays and is kept active.
        /// </summary>
        public static bool TryPreserveWheelAndLeaveIsland(Boat boat,
            ref bool sinking,
            FinishGameInteract wheelInteract,
            ObjectivePing wheelPing)
        {
            if (!Enabled || boat == null || boat.status == Boat.BoatStatus.Sinking)
            {
                return false;
            }

            CapturePreBobWaterHeight();
            boat.status = Boat.BoatStatus.Sinking;
            if (GameManager.instance != null)
            {
                GameManager.instance.boatLeft = true;
            }
            // sinking is a ref parameter, so the caller's own flag is updated together with
            // boat.status.
            sinking = true;

            if (wheelInteract != null)
            {
                if (ResourceManager.Instance != null && ResourceManager.Instance.list != null)
                {
                    ResourceManager.Instance.list.Remove(wheelInteract.GetId());
                }
                UnityEngine.Object.Destroy(wheelInteract);
            }
            if (wheelPing != null)
            {
                UnityEngine.Object.Destroy(wheelPing.gameObject);
            }

            if (boat.wheel != null)
            {
                boat.wheel.SetActive(true);
            }
            if (PlayerStatus.Instance != null)
            {
                PlayerStatus.Instance.EnterOcean();
            }
            if (AchievementManager.Instance != null)
            {
                AchievementManager.Instance.LeaveMuck();
            }
            return true;
        }

        /// <summary>
        /// Runs only while waiting for the voyage. If the state has already moved on when this
        /// delayed call fires, it does nothing.
        /// </summary>
        public static void ActivateDelayedWheelInteractable()
        {
            if (State != TheOtherMuckState.BobDefeated)
            {
                return;
            }
            EnsureVoyageInteractable();
            TheOtherMuckBanner.ShowCenterBanner(
                "Bob has been defeated but a greater threat to Muck remains.",
                7f);
            DisplayMessage("Bob has been defeated but a greater threat to Muck remains.");
            PlayWheelReadyCue();
        }

        /// <summary>
        /// Host-only summon from the island. The pillars and the tower gate must both be complete;
        /// otherwise the player sees the pillar progress prompt. State changes and is broadcast
        /// before the boss exists, and music is reconciled against the state that came before.
        /// </summary>
        public static void SummonOtherBob(Vector3 summonPosition)
        {
            if (State != TheOtherMuckState.OnOtherMuck || !LocalClient.serverOwner)
            {
                return;
            }
            if (!AreAncientPillarsComplete() ||
                !OtherMuckTowerGateRuntime.CanSummon)
            {
                DisplayMessage(GetAncientPillarProgressPrompt());
                return;
            }

            DestroyOtherBobSummonMarker();
            TheOtherMuckMapRuntime.RemoveUnlockMarker();
            if (FindBobMobType() == null)
            {
                logWarning("Could not find Bob mob type for Bob's Mommy.");
                return;
            }

            ConfigureBoatDragonArena();
            TheOtherMuckState previousState = State;
            State = TheOtherMuckStateMachine.OnOtherBobSummoned(State);
            OtherMuckMommyDamageRuntime.Begin();
            NotifyNetworkStateChanged();
            ReconcileEncounterMusic(previousState, State);
            // The summit runtime may take the spawn callback to run later. When it returns false,
            // the boss spawns at once.
            if (!OtherMuckSummitRuntime.Begin(SpawnSummonedMommy))
            {
                SpawnSummonedMommy();
            }
        }

        /// <summary>
        /// Spawns the boss on the host. Because it may run later as a callback, it re-checks host
        /// ownership, the summoned state and the managers. The next mob id is reserved first, so
        /// the new mob can be looked up afterwards to log its stats.
        /// </summary>
        private static void SpawnSummonedMommy()
        {
            if (!LocalClient.serverOwner || State != TheOtherMuckState.OtherBobSummoned ||
                MobSpawner.Instance == null || MobManager.Instance == null)
            {
                return;
            }

            MobType bobType = FindBobMobType();
            if (bobType == null)
            {
                return;
            }

            int mobId = MobManager.Instance.GetNextId();
            Vector3 spawnPosition = TheOtherMuckSpawnPolicy.GetOtherBobSpawnPosition(
                islandCenter,
                bossArenaPosition);
            // The player-count scale is passed to the spawner both on its own and folded into the
            // boss multiplier.
            float playerScale = TheOtherMuckTuningPolicy.GetNaturalBossPlayerScale(
                CountActivePlayers());
            MobSpawner.Instance.ServerSpawnNewMob(
                mobId,
                bobType.id,
                spawnPosition,
                GetOtherMuckBossSpawnMultiplier(bobType, true, playerScale),
                playerScale,
                Mob.BossType.Dragon,
                -1);
            if (MobManager.Instance != null && MobManager.Instance.mobs != null &&
                MobManager.Instance.mobs.ContainsKey(mobId))
            {
                LogSpawnedBobStats(MobManager.Instance.mobs[mobId] as BobMob);
            }

            SendHostChat("Bob's Mommy has awakened.");
            // The logged terrain height is the spawn height minus 17.5. A spawn at y = 40 logs
            // 22.5.
            logInfo(
                "[TheOtherMuck] Mommy ground-arena spawn=" +
                FormatVector(spawnPosition) +
                " terrain=" +
                (spawnPosition.y - 16f - 1.5f).ToString("0.0"));
        }

        /// <summary>
        /// Accepted in any state from Complete through PortalOpened, so repeated storm callbacks
        /// can restore a missing portal. Only the Complete case transitions and announces, so the
        /// messages appear once.
        /// </summary>
        public static void SpawnPostStormPortalSequence()
        {
            if (State != TheOtherMuckState.Complete &&
                State != TheOtherMuckState.SmeagullSummoned &&
                State != TheOtherMuckState.SmeagullDefeated &&
                State != TheOtherMuckState.PortalOpened)
            {
                return;
            }

            EnsureFinalPortal();

            if (State == TheOtherMuckState.Complete)
            {
                State = TheOtherMuckStateMachine.OnStormComplete(State);
                TheOtherMuckMapRuntime.Refresh(Map.Instance);
                DisplayMessage("A sealed portal churns beneath the storm.");
                SendHostChat("A sealed portal churns beneath the storm.");
            }

            // Smeagull is spawned only by the host, only while no Smeagull id is stored (a
            // negative id means none), and only when State is SmeagullSummoned, which covers a
            // transition made earlier in this same call.
            if (LocalClient.serverOwner && smeagullMobId < 0 &&
                State == TheOtherMuckState.SmeagullSummoned)
            {
                SpawnSmeagull();
            }
        }

        /// <summary>
        /// Opens the portal at most once, and only after Smeagull is defeated. The effect plays at
        /// the portal object, or at the stored portalPosition when the object is missing.
        /// </summary>
        public static bool TryOpenFinalPortal()
        {
            if (State != TheOtherMuckState.SmeagullDefeated || finalPortalOpened)
            {
                return false;
            }
            State = TheOtherMuckStateMachine.OnPortalOpened(State);
            finalPortalOpened = true;
            NotifyNetworkStateChanged();

            TheOtherMuckMapRuntime.Refresh(Map.Instance);
            DisplayMessage("The world spins around you as you fly through the portal. You land in a place that seems familiar...");
            SendHostChat("The world spins around you as you fly through the portal. You land in a place that seems familiar...");
            PlayPortalOpenEffect(finalPortalObject != null ? finalPortalObject.transform.position : portalPosition);
            ApplyPortalOpenedVisuals(finalPortalObject);
            return true;
        }

        /// <summary>
        /// Host-side handling of a player entering the portal. Each valid entrant is recorded and
        /// moved to the waiting void, and dead but connected players are pulled in too. The return
        /// sequence waits until the tuning policy is satisfied with entered versus active players.
        /// finalPortalReturnStarted keeps later entries from starting it again.
        /// </summary>
        public static void EnterFinalPortal(int fromClient = -1)
        {
            if (State != TheOtherMuckState.PortalOpened || !LocalClient.serverOwner)
            {
                return;
            }

            int normalizedClient = NormalizeClientId(fromClient);
            // A negative id after normalization records nobody, but the waiting check still runs.
            // The host can therefore re-evaluate without adding an entrant.
            if (normalizedClient >= 0)
            {
                finalPortalEnteredPlayerIds.Add(normalizedClient);
                NotifyNetworkStateChanged();
                TeleportPlayerToFinalPortalWaitingVoid(normalizedClient);
            }
            PullDeadConnectedPlayersIntoFinalPortalWaitingVoid();

            int totalPlayers = CountActivePlayers();
            int enteredPlayers = CountEnteredActivePortalPlayers();
            if (TheOtherMuckTuningPolicy.ShouldWaitForPortalPlayers(
                    enteredPlayers,
                    totalPlayers))
            {
                ShowFinalPortalWaitingNotice();
                SendHostChat("All players must enter the portal");
                logInfo("Final portal waiting for players: entered=" + enteredPlayers +
                    "/" + totalPlayers + ".");
                return;
            }
            if (finalPortalReturnStarted)
            {
                return;
            }
            finalPortalReturnStarted = true;
            State = TheOtherMuckStateMachine.OnFinalPortalEntered(State);
            TheOtherMuckMapRuntime.RemoveUnlockMarker();
            DestroyPortalObjectivePing();
            TheOtherMuckMapRuntime.Refresh(Map.Instance);

            // The coroutine needs a MonoBehaviour host. Without GameManager, the return, drain
            // pillar, army wave and announcements run at once with no sequencing.
            if (GameManager.instance != null)
            {
                GameManager.instance.StartCoroutine(FinalPortalReturnSequence());
            }
            else
            {
                TeleportPlayersBackToMuck();
                EnsureDrainPillar();
                ScheduleFinalArmyWave();
                TheOtherMuckBanner.ShowCenterBanner("Save the original Muck. Lower the seas.", 8f);
                DisplayMessage("Save the original Muck. Lower the seas.");
                SendHostChat("Save the original Muck. Lower the seas.");
            }
        }

        /// <summary>
        /// Starts the waiting fade for this client once. The coroutine is preferred, and a direct
        /// screen fade is used when no GameManager exists to run it.
        /// </summary>
        public static void BeginFinalPortalWaitingClientFade()
        {
            if (finalPortalWaitingClientFadeStarted)
            {
                return;
            }
            finalPortalWaitingClientFadeStarted = true;
            if (GameManager.instance != null)
            {
                GameManager.instance.StartCoroutine(
                    FinalPortalWaitingClientSequence());
            }
            else if (FadeScreen.Instance != null)
            {
                FadeScreen.Instance.StartFade(1f, 3f);
            }
        }

        public static void ShowFinalPortalWaitingNotice()
        {
            TheOtherMuckBanner.ShowCenterBanner(
                "All players must enter the portal", 5f);
            DisplayMessage("All players must enter the portal");
        }

        /// <summary>
        /// Turns on every child renderer whose name contains "Portal Swirl", including inactive
        /// ones, and tints it blue. Reading renderer.material gives each renderer its own material
        /// instance, so the tint does not alter a shared asset. The _EMISSION keyword is enabled so
        /// the emission colour actually renders.
        /// </summary>
        public static void ApplyPortalOpenedVisuals(GameObject portal)
        {
            if (portal == null)
            {
                return;
            }
            foreach (Renderer renderer in portal.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null ||
                    renderer.gameObject.name.IndexOf("Portal Swirl",
                        StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                renderer.gameObject.SetActive(true);
                Material material = renderer.material;
                material.color = new Color(0.18f, 0.62f, 1.0f, 0.78f);
                if (material.HasProperty("_EmissionColor"))
                {
                    material.EnableKeyword("_EMISSION");
                    material.SetColor("_EmissionColor", new Color(0.24f, 0.72f, 1.0f, 1f));
                }
            }
            // Every collider under the physical collider child is disabled, inactive ones
            // included, so the opened portal no longer blocks players.
            Transform collider = portal.transform.Find("Portal Physical Collider");
            if (collider != null)
            {
                foreach (Collider candidate in collider.GetComponentsInChildren<Collider>(true))
                {
                    candidate.enabled = false;
                }
            }
        }
    }
}
