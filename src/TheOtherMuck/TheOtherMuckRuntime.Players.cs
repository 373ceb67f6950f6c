/*
 * Runs the mod's player, world and island side: it answers whether vanilla night systems are held
 * back, tints fog and lights red while the Other Muck atmosphere is held, counts ancient pillars,
 * revives and moves players (boat, final portal waiting void, return to Muck, checkpoint landing),
 * turns the boat wheel into the voyage trigger and builds the island. The methods share the
 * partial class's static state, mainly State, ancientPillarsCompleted,
 * finalPortalEnteredPlayerIds, islandRoot, islandCenter, portalPosition and the captured water
 * height. GenerateOtherMuck must run before anything that reads islandCenter or the terrain, and
 * CapturePreBobWaterHeight before ResetWaterHeightForVoyage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace TheOtherMuck
{
    public static partial class TheOtherMuckRuntime
    {
        /// <summary>
        /// Returns true in any of the seven listed voyage, island, boss or portal states; outside
        /// them it is true only after the boat has left while State is Inactive or BobDefeated.
        /// Disabling the mod always returns false, whatever the state.
        /// </summary>
        public static bool ShouldSuppressVanillaNightSystems()
        {
            if (!Enabled) return false;
            if (State == TheOtherMuckState.Voyaging || State == TheOtherMuckState.OnOtherMuck ||
                State == TheOtherMuckState.OtherBobSummoned || State == TheOtherMuckState.Complete ||
                State == TheOtherMuckState.SmeagullSummoned || State == TheOtherMuckState.SmeagullDefeated ||
                State == TheOtherMuckState.PortalOpened) return true;
            return GameManager.instance != null && GameManager.instance.boatLeft &&
                (State == TheOtherMuckState.Inactive || State == TheOtherMuckState.BobDefeated);
        }

        public static bool ShouldForceOtherMuckNightAtmosphere() =>
            ArrivalPresentation.ShouldHoldAtmosphere(State, otherMuckSkiesCleared);

        /// <summary>
        /// Maps DayCycle.time (clamped to 0..1) through a sine into "blood", which is 0 at both
        /// ends of the cycle and peaks at 1 at time 0.5. At time 0.25 blood is about 0.707, so fog
        /// density is 0.0065 - 0.0017 * 0.707, about 0.0053. Fog and ambient are written straight
        /// to RenderSettings after the DayCycle fields, so they apply even when no DayCycle is
        /// found.
        /// </summary>
        public static void ApplyOtherMuckNightAtmosphereFrame()
        {
            float blood = Mathf.Clamp01(Mathf.Sin(Mathf.Clamp01(DayCycle.time) * Mathf.PI));
            Color dayFog = new Color(0.085f, 0.026f, 0.030f, 1f);
            Color nightFog = new Color(0.035f, 0.012f, 0.015f, 1f);
            Color fogColor = Color.Lerp(new Color(0.045f, 0.012f, 0.015f, 1f), new Color(0.080f, 0.022f, 0.026f, 1f), blood);
            Color ambientColor = OtherMuckAtmospherePolicy.AmbientColor(blood);
            float exposure = OtherMuckAtmospherePolicy.SkyExposure(blood);
            float sunIntensity = OtherMuckAtmospherePolicy.SunIntensity(blood);
            float moonIntensity = OtherMuckAtmospherePolicy.MoonIntensity(blood);

            // The DayCycle is looked up on every call, not cached; its dayFog and nightFog get
            // fixed colours, while the lights and skybox exposure follow blood.
            DayCycle cycle = UnityEngine.Object.FindObjectOfType<DayCycle>();
            if (cycle != null)
            {
                cycle.dayFog = dayFog;
                cycle.nightFog = nightFog;
                if (cycle.sunLight != null)
                {
                    cycle.sunLight.color = new Color(0.50f, 0.055f, 0.040f, 1f);
                    cycle.sunLight.intensity = sunIntensity;
                }
                if (cycle.moonLight != null)
                {
                    cycle.moonLight.color = new Color(1.00f, 0.080f, 0.045f, 1f);
                    cycle.moonLight.intensity = moonIntensity;
                }
                if (cycle.skybox != null && cycle.skybox.HasProperty("_Exposure"))
                    cycle.skybox.SetFloat("_Exposure", exposure);
            }

            RenderSettings.fog = true;
            RenderSettings.fogColor = fogColor;
            RenderSettings.fogDensity = Mathf.Lerp(0.0065f, 0.0048f, blood);
            RenderSettings.ambientSkyColor = ambientColor;
        }

        /// <summary>
        /// The wave count comes from the tuning policy, keyed on the current Other Muck day.
        /// </summary>
        public static int GetNightPressureWaveCount() =>
            TheOtherMuckTuningPolicy.GetNightPressureWaveCount(OtherMuckProgressionState.OtherMuckDay);

        /// <summary>
        /// Random.Range with floats can return both ends, so a chance of 1 always spawns and a
        /// chance of 0 never does.
        /// </summary>
        public static bool ShouldSpawnNightBrute()
        {
            return UnityEngine.Random.Range(0f, 1f) <
                TheOtherMuckTuningPolicy.GetNightBruteChance(OtherMuckProgressionState.OtherMuckDay);
        }

        /// <summary>
        /// Four pillars make the set; the same 4 bounds the counter in
        /// RegisterAncientPillarCompleted and the progress text.
        /// </summary>
        public static bool AreAncientPillarsComplete() => ancientPillarsCompleted >= 4;

        public static string GetAncientPillarProgressPrompt()
        {
            return TheOtherMuckTuningPolicy.GetAncientPillarProgressPrompt(ancientPillarsCompleted);
        }

        /// <summary>
        /// Each call raises the pillar count by one, clamped to 0..4, then syncs network state
        /// before the banner, host chat and log report the new count.
        /// </summary>
        public static void RegisterAncientPillarCompleted(Vector3 position)
        {
            ancientPillarsCompleted = Mathf.Clamp(ancientPillarsCompleted + 1, 0, 4);
            NotifyNetworkStateChanged();
            DisplayMessage(TheOtherMuckTuningPolicy.GetAncientPillarCompletionBanner(ancientPillarsCompleted));
            SendHostChat("Ancient Pillars Completed: " + ancientPillarsCompleted + "/" + 4);
            logInfo("Other Muck ancient pillar completed at " + FormatVector(position) + ". Progress=" + ancientPillarsCompleted + "/" + 4 + ".");
            // Reaching 4 starts the tower gate milestone, tells the convergence effect the step
            // went from the previous count to the new one (3 to 4), and adds the summon ping. The
            // map marker is added only if the summon interact object already exists.
            if (AreAncientPillarsComplete()) { OtherMuckTowerGateRuntime.BeginMilestoneAuthoritative(); OtherMuckPillarConvergence.Notify(true, ancientPillarsCompleted - 1, ancientPillarsCompleted); CreateOtherBobSummonObjectivePing(); if (otherBobSummonInteractObject != null) TheOtherMuckMapRuntime.AddUnlockMarker(otherBobSummonInteractObject.transform, "Summon Mommy"); }
        }
        /// <summary>
        /// safeIndex advances for every entry, including living and null players, so each revived
        /// player takes the boat slot matching their position in the player dictionary, not their
        /// order among the dead.
        /// </summary>
        private static void ReviveDeadPlayersAtBoat()
        {
            if (GameManager.players == null) return;
            int safeIndex = 0;
            foreach (KeyValuePair<int, PlayerManager> entry in GameManager.players)
            {
                PlayerManager player = entry.Value;
                if (player == null || !player.dead)
                {
                    safeIndex++;
                    continue;
                }

                Vector3 safePosition = GetBoatSafePosition(safeIndex);
                RevivePlayer(entry.Key, player, safePosition);
                safeIndex++;
            }
        }

        /// <summary>
        /// Every connected player, dead or alive, is revived onto the same ground point near the
        /// world origin; disconnected and null entries are skipped.
        /// </summary>
        private static void TeleportPlayersBackToMuck()
        {
            if (GameManager.players == null) return;
            Vector3 returnPosition = GetMuckReturnPosition();
            foreach (KeyValuePair<int, PlayerManager> entry in GameManager.players)
            {
                PlayerManager player = entry.Value;
                if (player == null || player.disconnected) continue;
                SetPlayerAlive(entry.Key, player, returnPosition);
            }
            logInfo("Returned players to Muck through the final portal at " + FormatVector(returnPosition) + ".");
        }

        /// <summary>
        /// Negative ids stand for the local sender: they resolve to the local client's id, or -1
        /// when no local client exists.
        /// </summary>
        private static int NormalizeClientId(int fromClient)
        {
            if (fromClient >= 0) return fromClient;
            return LocalClient.instance != null ? LocalClient.instance.myId : -1;
        }

        /// <summary>
        /// Counts connected, non-null players but never returns less than 1, and returns 1 when
        /// there is no player table, so callers can divide or compare against it safely.
        /// </summary>
        private static int CountActivePlayers()
        {
            if (GameManager.players == null) return 1;
            int count = 0;
            foreach (KeyValuePair<int, PlayerManager> entry in GameManager.players)
            {
                PlayerManager player = entry.Value;
                if (player != null && !player.disconnected) count++;
            }
            return Mathf.Max(1, count);
        }

        /// <summary>
        /// Only ids still present and connected are counted, so disconnected players drop out of
        /// the portal tally. Without a player table it falls back to the raw size of the entered
        /// set.
        /// </summary>
        private static int CountEnteredActivePortalPlayers()
        {
            if (GameManager.players == null) return finalPortalEnteredPlayerIds.Count;

            int count = 0;
            foreach (int id in finalPortalEnteredPlayerIds)
            {
                if (!GameManager.players.ContainsKey(id)) continue;
                PlayerManager player = GameManager.players[id];
                if (player != null && !player.disconnected) count++;
            }
            return count;
        }

        /// <summary>
        /// The tuning policy decides from the disconnected, dead and already-entered flags. Adding
        /// the id before teleporting means the player counts as entered by
        /// CountEnteredActivePortalPlayers at once and is not picked again on a later pass.
        /// </summary>
        private static void PullDeadConnectedPlayersIntoFinalPortalWaitingVoid()
        {
            if (GameManager.players == null) return;

            foreach (KeyValuePair<int, PlayerManager> entry in GameManager.players)
            {
                PlayerManager player = entry.Value;
                bool hasEntered = finalPortalEnteredPlayerIds.Contains(entry.Key);
                if (player == null || !TheOtherMuckTuningPolicy.ShouldAutoPullDeadConnectedPortalPlayer(player.disconnected, player.dead, hasEntered)) continue;

                finalPortalEnteredPlayerIds.Add(entry.Key);
                TeleportPlayerToFinalPortalWaitingVoid(entry.Key);
                logInfo("Auto-revived and pulled dead connected player " + entry.Key + " into the final portal sequence.");
            }
        }

        /// <summary>
        /// Builds the void on first use, then revives the player onto their ring slot;
        /// SetPlayerAlive also clears the dead flag, so a dead player arrives alive.
        /// </summary>
        private static void TeleportPlayerToFinalPortalWaitingVoid(int clientId)
        {
            if (GameManager.players == null || !GameManager.players.ContainsKey(clientId)) return;
            PlayerManager player = GameManager.players[clientId];
            if (player == null || player.disconnected) return;

            EnsureFinalPortalWaitingVoid();
            Vector3 waitingPosition = GetFinalPortalWaitingVoidPosition(clientId);
            SetPlayerAlive(clientId, player, waitingPosition);
            logInfo("Moved player " + clientId + " into final portal waiting void at " + FormatVector(waitingPosition) + ".");
        }

        /// <summary>
        /// The platform is created once and survives scene loads through DontDestroyOnLoad. Its
        /// centre is one unit below the void centre and it is 2 units thick, so its top surface
        /// sits at the centre height of 650.
        /// </summary>
        private static void EnsureFinalPortalWaitingVoid()
        {
            if (finalPortalWaitingVoidObject != null) return;

            finalPortalWaitingVoidObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
            finalPortalWaitingVoidObject.name = "The Other Muck Final Portal Waiting Void";
            finalPortalWaitingVoidObject.transform.position = GetFinalPortalWaitingVoidCenter() + Vector3.down;
            finalPortalWaitingVoidObject.transform.localScale = new Vector3(85f, 2f, 85f);
            UnityEngine.Object.DontDestroyOnLoad(finalPortalWaitingVoidObject);

            Renderer renderer = finalPortalWaitingVoidObject.GetComponent<Renderer>();
            if (renderer != null) renderer.material = CreateMaterial("Final Portal Waiting Void", Color.black, false);
        }

        /// <summary>
        /// Centred over the portal when portalPosition is set, otherwise over the island centre,
        /// always at height 650.
        /// </summary>
        private static Vector3 GetFinalPortalWaitingVoidCenter()
        {
            Vector3 center = portalPosition != Vector3.zero ? portalPosition : islandCenter;
            return new Vector3(center.x, 650f, center.z);
        }

        /// <summary>
        /// Players spread over eight points on a 4-unit ring, 2 units above the platform top.
        /// Client 3 gives angle 3 * 2π / 8 = 135°, offset about (-2.83, 0, 2.83). Ids 0 and 8 share
        /// a point, since only abs(id) % 8 is used.
        /// </summary>
        private static Vector3 GetFinalPortalWaitingVoidPosition(int clientId)
        {
            float angle = Mathf.Abs(clientId) % 8 * Mathf.PI * 2f / 8f;
            Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 4f;
            return GetFinalPortalWaitingVoidCenter() + offset + Vector3.up * 2f;
        }

        /// <summary>
        /// The 3.25 second wait matches the client fade in FinalPortalWaitingClientSequence, so the
        /// teleport lands after screens are black. The return happens first, then the marker and
        /// ping are cleared and the final army wave is scheduled; the message appears 8 seconds
        /// later.
        /// </summary>
        private static IEnumerator FinalPortalReturnSequence()
        {
            yield return new WaitForSeconds(3.25f);
            TeleportPlayersBackToMuck();
            TheOtherMuckMapRuntime.RemoveUnlockMarker();
            DestroyPortalObjectivePing();
            ScheduleFinalArmyWave();
            yield return new WaitForSeconds(8f);
            TheOtherMuckBanner.ShowCenterBanner("Save the original Muck. Lower the seas.", 8f);
            DisplayMessage("Save the original Muck. Lower the seas.");
            SendHostChat("Save the original Muck. Lower the seas.");
        }

        /// <summary>
        /// Fades to black over 3 seconds, then polls each frame until the local player is back
        /// inside the original Muck area before fading in. Clearing
        /// finalPortalWaitingClientFadeStarted at the end lets the sequence be started again.
        /// </summary>
        private static IEnumerator FinalPortalWaitingClientSequence()
        {
            if (FadeScreen.Instance != null) FadeScreen.Instance.StartFade(1f, 3f);
            yield return new WaitForSeconds(3.25f);
            while (!HasLocalPlayerReturnedToOriginalMuck()) yield return null;
            yield return new WaitForSeconds(0.25f);
            if (FadeScreen.Instance != null) FadeScreen.Instance.StartFade(0f, 3f);
            yield return new WaitForSeconds(8f);
            TheOtherMuckBanner.ShowCenterBanner("Save the original Muck. Lower the seas.", 8f);
            DisplayMessage("Save the original Muck. Lower the seas.");
            finalPortalWaitingClientFadeStarted = false;
        }

        /// <summary>
        /// A square test centred on the world origin, not a circle: half-width is 0.55 times the
        /// map size, but at least 90. If chunk size times world scale were 100, the half-width
        /// would be max(90, 55) = 90.
        /// </summary>
        private static bool HasLocalPlayerReturnedToOriginalMuck()
        {
            if (PlayerMovement.Instance == null) return false;
            Vector3 position = PlayerMovement.Instance.transform.position;
            float radius = Mathf.Max(90f, MapGenerator.mapChunkSize * MapGenerator.worldScale * 0.55f);
            return Mathf.Abs(position.x) <= radius && Mathf.Abs(position.z) <= radius;
        }

        /// <summary>
        /// Casts down from (0, 60, 0) for 140 units, reaching y = -80, against the game's ground
        /// mask; the hit is raised 3 units so the player drops onto it. With no hit it returns a
        /// fixed point 20 units up.
        /// </summary>
        private static Vector3 GetMuckReturnPosition()
        {
            Vector3 start = new Vector3(0f, 60f, 0f);
            RaycastHit groundHit;
            int layerMask = GameManager.instance != null ? GameManager.instance.whatIsGround.value : -5;
            if (Physics.Raycast(start, Vector3.down, out groundHit, 140f, layerMask))
                return groundHit.point + Vector3.up * 3f;
            return new Vector3(0f, 20f, 0f);
        }

        /// <summary>
        /// Places only the local player at the island landing point, laid out in rows of four by
        /// client id: id 5 gives offset ((5 % 4) * 4, 0, (5 / 4) * 4) = (4, 0, 4). Returns false
        /// without moving anything if the local client, movement or player entry is missing.
        /// </summary>
        public static bool TryPositionLocalCheckpointPlayer()
        {
            if (LocalClient.instance == null || PlayerMovement.Instance == null || GameManager.players == null) return false;
            PlayerManager player;
            if (!GameManager.players.TryGetValue(LocalClient.instance.myId, out player) || player == null) return false;

            int slot = LocalClient.instance.myId;
            Vector3 desired = TheOtherMuckPlacementPolicy.GetLandingPosition(islandCenter) +
                new Vector3((slot % 4) * 4f,
                    0f,
                    (slot / 4) * 4f);
            // The desired slot is checked against the island ground near islandCenter before use,
            // so islandCenter must already be set by GenerateOtherMuck.
            Vector3 groundPosition = GetValidatedGroundPosition(islandCenter, desired, 10f);

            PositionPlayer(slot, player, groundPosition);
            // The PlayerManager copy and the local movement object are separate, so both transform
            // and rigidbody are set and velocity is zeroed to stop leftover motion carrying the
            // player off the new spot.
            PlayerMovement.Instance.transform.position = groundPosition;
            Rigidbody body = PlayerMovement.Instance.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = groundPosition;
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            logInfo("Checkpoint local arrival positioned player " + slot + " at " + FormatVector(groundPosition) + ".");
            return true;
        }

        /// <summary>
        /// Callers must pass a non-null player, since the dead flag is written before any check.
        /// The server-side record is updated too, when this machine has one for the id, so host
        /// state matches the moved copy.
        /// </summary>
        private static void PositionPlayer(int id, PlayerManager player, Vector3 position)
        {
            player.dead = false;

            if (player.gameObject != null)
            {
                player.gameObject.SetActive(true);
                player.transform.position = position;
                player.SetDesiredPosition(position);
            }

            if (Server.clients != null && Server.clients.ContainsKey(id) &&
                Server.clients[id] != null && Server.clients[id].player != null)
            {
                Server.clients[id].player.dead = false;
                Server.clients[id].player.pos = position;
            }

        }

        /// <summary>
        /// wasDead is read before PositionPlayer clears the flag; reversing the order would make
        /// every revived player look alive and skip the local respawn. Only the local player's own
        /// movement and status objects are respawned here.
        /// </summary>
        private static void RevivePlayer(int id, PlayerManager player, Vector3 position)
        {
            bool wasDead = player != null && player.dead;
            PositionPlayer(id, player, position);

            if (LocalClient.instance != null && id == LocalClient.instance.myId)
            {
                if (TheOtherMuckStateMachine.ShouldRespawnLocalPlayer(wasDead, PlayerMovement.Instance != null && PlayerStatus.Instance != null, MoveCamera.Instance != null))
                {
                    PlayerMovement.Instance.gameObject.SetActive(true);
                    PlayerMovement.Instance.transform.position = position;
                    PlayerStatus.Instance.Respawn();
                }
                else if (wasDead)
                {
                    // The dead flag is already cleared by this point, so a deferred revive leaves
                    // the local player marked alive without a respawn.
                    UnityEngine.Debug.LogWarning("Deferred local player revival because camera or player systems were not ready.");
                }
            }
        }

        private static void SetPlayerAlive(int id, PlayerManager player, Vector3 position)
        {
            RevivePlayer(id, player, position);
        }

        /// <summary>
        /// The anchor is the boat's dragon landing point, then the boat travel transform, then the
        /// boat itself, and the world origin when there is no boat. Slots step 60° around a 4-unit
        /// ring, 5 units up: index 2 gives about (-2, 5, 3.46); index 6 wraps back onto index 0.
        /// </summary>
        private static Vector3 GetBoatSafePosition(int index)
        {
            Vector3 source = Vector3.zero;
            if (Boat.Instance != null)
            {
                if (Boat.Instance.dragonLandingPosition != null)
                {
                    source = Boat.Instance.dragonLandingPosition.position;
                }
                else
                {
                    Transform travelTransform = GetBoatTravelTransform();
                    source = travelTransform != null ? travelTransform.position : Boat.Instance.transform.position;
                }
            }

            float angle = index * 60f * Mathf.Deg2Rad;
            return source + new Vector3(Mathf.Cos(angle) * 4f, 5f, Mathf.Sin(angle) * 4f);
        }

        /// <summary>
        /// Runs at most once while voyageInteractObject is set, and waits for ResourceManager
        /// because the interact needs an id from it. The boat wheel is reused when present,
        /// otherwise a fallback cube beside the boat stands in; both end up with the same name.
        /// </summary>
        private static void EnsureVoyageInteractable()
        {
            if (voyageInteractObject != null || ResourceManager.Instance == null) return;

            voyageInteractObject = Boat.Instance != null ? Boat.Instance.wheel : null;
            if (voyageInteractObject == null)
            {
                voyageInteractObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
                voyageInteractObject.name = "TheOtherMuckVoyageInteractFallback";
                voyageInteractObject.transform.position = GetBoatSafePosition(0) + Vector3.up * 1.5f;
                voyageInteractObject.transform.localScale = new Vector3(4f, 4f, 4f);
                Renderer renderer = voyageInteractObject.GetComponent<Renderer>();
                if (renderer != null) renderer.material = CreateMaterial("The Other Muck Voyage Material", new Color(0.06f, 0.02f, 0.02f, 0.65f), true);
            }

            voyageInteractObject.name = "TheOtherMuckVoyageWheel";
            voyageInteractObject.SetActive(true);
            SetLayerIfExists(voyageInteractObject, "Interact");
            // The vanilla finish-game interact is stripped before the voyage interact is added, so
            // using the wheel starts the voyage instead of the vanilla ending.
            RemoveVanillaWheelInteractions(voyageInteractObject);

            Collider collider = voyageInteractObject.GetComponent<Collider>();
            if (collider != null)
            {
                collider.isTrigger = true;
                collider.enabled = true;
            }

            // An existing voyage component is reused rather than stacked, but a fresh resource id
            // is still registered on every run.
            PostBobVoyageInteract existingInteract = voyageInteractObject.GetComponent<PostBobVoyageInteract>();
            PostBobVoyageInteract interact = existingInteract != null ? existingInteract : voyageInteractObject.AddComponent<PostBobVoyageInteract>();
            int id = ResourceManager.Instance.GetNextId();
            interact.SetId(id);
            ResourceManager.Instance.AddObject(id, voyageInteractObject);
            TheOtherMuckMapRuntime.AddUnlockMarker(voyageInteractObject.transform, "Travel to The Other Muck");

            if (Boat.Instance != null && Boat.Instance.objectivePing != null)
            {
                GameObject pingObject = UnityEngine.Object.Instantiate(Boat.Instance.objectivePing, voyageInteractObject.transform.position, Quaternion.identity);
                ObjectivePing ping = pingObject.GetComponent<ObjectivePing>();
                ping.SetText("Travel to The Other Muck");
                voyageObjectivePingObject = ping.gameObject;
            }
        }

        /// <summary>
        /// Searches inactive children too, and unregisters each interact from ResourceManager
        /// before destroying it so no stale id points at the wheel.
        /// </summary>
        private static void RemoveVanillaWheelInteractions(GameObject root)
        {
            if (root == null) return;

            FinishGameInteract[] wheelInteracts = root.GetComponentsInChildren<FinishGameInteract>(true);
            for (int i = 0; i < wheelInteracts.Length; i++)
            {
                FinishGameInteract wheelInteract = wheelInteracts[i];
                if (wheelInteract == null) continue;

                RemoveResourceManagerObject(wheelInteract.GetId(), wheelInteract.gameObject);
                wheelInteract.enabled = false;
                UnityEngine.Object.Destroy(wheelInteract);
            }
        }

        /// <summary>
        /// Removes the given id, then any other keys that still map to the same object. Keys are
        /// gathered first because removing from the dictionary while enumerating it would throw.
        /// </summary>
        private static void RemoveResourceManagerObject(int id, GameObject obj)
        {
            if (ResourceManager.Instance == null || ResourceManager.Instance.list == null) return;

            if (ResourceManager.Instance.list.ContainsKey(id))
            {
                ResourceManager.Instance.list.Remove(id);
            }

            if (obj == null) return;

            List<int> matchingKeys = new List<int>();
            foreach (KeyValuePair<int, GameObject> entry in ResourceManager.Instance.list)
            {
                if (entry.Value == obj) matchingKeys.Add(entry.Key);
            }

            for (int i = 0; i < matchingKeys.Count; i++)
            {
                ResourceManager.Instance.list.Remove(matchingKeys[i]);
            }
        }

        /// <summary>
        /// The delay is owned by the activator component; this method only creates its host object
        /// and starts it.
        /// </summary>
        private static void ScheduleVoyageInteractable()
        {
            GameObject activatorObject = new GameObject("The Other Muck Wheel Delay Activator");
            PostBobWheelDelayActivator activator = activatorObject.AddComponent<PostBobWheelDelayActivator>();
            activator.Begin();
            logInfo("Scheduled The Other Muck wheel activation after " + 15f.ToString("0") + " seconds.");
        }

        /// <summary>
        /// Captures once per session: after the flag is set, later calls keep the first reading, so
        /// the height taken before Bob's fight is the one restored.
        /// </summary>
        private static void CapturePreBobWaterHeight()
        {
            if (capturedPreBobWaterHeight || World.Instance == null || World.Instance.water == null) return;
            preBobWaterHeight = World.Instance.water.position.y;
            capturedPreBobWaterHeight = true;
            logInfo("Captured pre-Bob water height: " + preBobWaterHeight.ToString("0.00") + ".");
        }

        /// <summary>
        /// Does nothing unless a height was captured, so the water is never moved to an unset
        /// default.
        /// </summary>
        private static void ResetWaterHeightForVoyage()
        {
            if (!capturedPreBobWaterHeight || World.Instance == null || World.Instance.water == null) return;
            SetWorldWaterHeight(preBobWaterHeight);
            logInfo("Reset water height before The Other Muck teleport: " + preBobWaterHeight.ToString("0.00") + ".");
        }

        /// <summary>
        /// Only y changes; the water's x and z stay where they are.
        /// </summary>
        internal static void SetWorldWaterHeight(float y)
        {
            if (World.Instance == null || World.Instance.water == null) return;
            Vector3 position = World.Instance.water.position;
            World.Instance.water.position = new Vector3(position.x, y, position.z);
        }

        /// <summary>
        /// Sinking is a non-public field on Boat, reached by reflection; if the field is not found,
        /// nothing changes.
        /// </summary>
        private static void StopBoatSinking()
        {
            if (Boat.Instance == null) return;
            FieldInfo sinkingField = typeof(Boat).GetField("sinking", BindingFlags.NonPublic | BindingFlags.Instance);
            if (sinkingField != null) sinkingField.SetValue(Boat.Instance, false);
        }

        /// <summary>
        /// Builds the island once, guarded by islandRoot. The terrain size must be configured first
        /// because the distance, centre, terrain mesh and water scale all read it. The navmesh is
        /// generated last so it covers everything placed on the island.
        /// </summary>
        private static void GenerateOtherMuck()
        {
            if (islandRoot != null) return;

            TheOtherMuckPlacementPolicy.ConfigureTerrainSize(MapGenerator.mapChunkSize, MapGenerator.worldScale);
            IslandDistance = TheOtherMuckPlacementPolicy.GetIslandAxisDistance(MapGenerator.mapChunkSize, MapGenerator.worldScale, OceanGap);
            islandCenter = TheOtherMuckPlacementPolicy.GetIslandCenter(IslandDistance);
            bossArenaPosition = TheOtherMuckPlacementPolicy.GetBossArenaPosition(islandCenter);
            islandRoot = new GameObject("The Other Muck Island");
            islandRoot.transform.position = islandCenter;

            CreateTerrain(islandRoot.transform, islandCenter);
            CreateSurroundingWater(islandRoot.transform, islandCenter);
            CreateLavaProps(islandRoot.transform, islandCenter);
            CreateResourceNodes(islandRoot.transform, islandCenter);
            CreateCombatShrines(islandRoot.transform, islandCenter);
            CreateBossArena(islandRoot.transform);
            CreateMuckshrooms(islandRoot.transform, islandCenter);
            CreateOtherMuckAncientPillars(islandRoot.transform, islandCenter);
            CreateOtherMuckTraderCamp(islandRoot.transform, islandCenter);

            if (GameManager.instance != null && GameManager.instance.generateNavmesh != null)
                GameManager.instance.generateNavmesh.GenerateNavMesh();
        }

        /// <summary>
        /// Looks the terrain up by name, which must match the name given in CreateTerrain. The ray
        /// starts 5 units above the collider's top and runs its full height plus 10, ending 5 below
        /// the bottom, so any column inside the bounds is covered.
        /// </summary>
        internal static bool TryGetIslandGround(Vector3 position, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Transform terrain = islandRoot != null ? islandRoot.transform.Find("The Other Muck Terrain") : null;
            Collider collider = terrain != null ? terrain.GetComponent<Collider>() : null;
            if (collider == null) return false;

            Bounds bounds = collider.bounds;
            Vector3 start = new Vector3(position.x, bounds.max.y + 5f, position.z);
            return collider.Raycast(new Ray(start, Vector3.down), out hit, bounds.size.y + 10f);
        }

        /// <summary>
        /// Builds a 57 by 57 vertex grid (3249 vertices) spanning the terrain size around the local
        /// origin, with heights from the placement policy; 56 by 56 quads of two triangles give 56
        /// * 56 * 6 = 18816 indices.
        /// </summary>
        private static void CreateTerrain(Transform parent, Vector3 center)
        {
            float size = TheOtherMuckPlacementPolicy.TerrainSize;
            Mesh mesh = new Mesh();
            mesh.name = "The Other Muck Terrain Mesh";

            Vector3[] vertices = new Vector3[3249];
            Vector2[] uvs = new Vector2[vertices.Length];
            int[] triangles = new int[18816];
            int tri = 0;
            for (int z = 0; z < 57; z++)
            {
                for (int x = 0; x < 57; x++)
                {
                    float percentX = x / 56f;
                    float percentZ = z / 56f;
                    float localX = (percentX - 0.5f) * size;
                    float localZ = (percentZ - 0.5f) * size;
                    float y = TheOtherMuckPlacementPolicy.GetTerrainHeightFromPercent(percentX, percentZ);
                    // Vertices are stored row by row, index z * 57 + x, and the triangle loop
                    // relies on that layout.
                    vertices[z * 57 + x] = new Vector3(localX, y, localZ);
                    uvs[z * 57 + x] = new Vector2(percentX, percentZ);
                }
            }

            for (int z = 0; z < 56; z++)
            {
                for (int x = 0; x < 56; x++)
                {
                    int root = z * 57 + x;
                    // Each quad uses root, the vertex above (root + 57) and the diagonal (root +
                    // 58); this winding is clockwise seen from above, which in Unity makes the
                    // surface face up.
                    triangles[tri++] = root;
                    triangles[tri++] = root + 57;
                    triangles[tri++] = root + 57 + 1;
                    triangles[tri++] = root;
                    triangles[tri++] = root + 57 + 1;
                    triangles[tri++] = root + 1;
                }
            }

            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            GameObject terrain = new GameObject("The Other Muck Terrain");
            terrain.transform.SetParent(parent);
            terrain.transform.position = center;
            // The Terrain tag and ground layer let the island count as ground for the game's
            // raycasts, including the ground mask used when returning players.
            terrain.tag = "Terrain";
            terrain.isStatic = true;
            SetGroundLayer(terrain);

            MeshFilter filter = terrain.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;

            // The mesh collider shares the render mesh, so TryGetIslandGround hits exactly the
            // visible surface.
            MeshCollider collider = terrain.AddComponent<MeshCollider>();
            collider.sharedMesh = mesh;

            Material basaltMaterial = CreateMaterial("The Other Muck Basalt", new Color(0.33333334f, 0.3372549f, 0.3529412f, 1f), false);
            if (basaltMaterial.HasProperty("_Glossiness")) basaltMaterial.SetFloat("_Glossiness", 0f);
            if (basaltMaterial.HasProperty("_Metallic")) basaltMaterial.SetFloat("_Metallic", 0f);
            MeshRenderer renderer = terrain.AddComponent<MeshRenderer>();
            renderer.material = basaltMaterial;
            logInfo("Generated Other Muck terrain. Build=0.1.9-resource-boat-shore" +
                ", center=" + FormatVector(center) + ", bounds=" + mesh.bounds +
                ", layer=" + UnityEngine.LayerMask.LayerToName(terrain.layer) + ".");
        }

        /// <summary>
        /// A Unity plane primitive is 10 by 10 units, so the scale makes the water 1.8 times the
        /// terrain width, at least 20 (200 units). It sits at the vanilla water's current height,
        /// or 0 without one.
        /// </summary>
        private static void CreateSurroundingWater(Transform parent, Vector3 center)
        {
            if (otherMuckWater != null) return;

            otherMuckWater = GameObject.CreatePrimitive(PrimitiveType.Plane);
            otherMuckWater.name = "The Other Muck Surrounding Water";
            otherMuckWater.transform.SetParent(parent);
            float surfaceY = World.Instance != null && World.Instance.water != null ? World.Instance.water.position.y : 0f;
            otherMuckWater.transform.position = new Vector3(center.x, surfaceY, center.z);
            float scale = Mathf.Max(TheOtherMuckPlacementPolicy.TerrainSize * 1.8f / 10f, 20f);
            otherMuckWater.transform.localScale = new Vector3(scale, 1f, scale);

            Renderer renderer = otherMuckWater.GetComponent<Renderer>();
            Renderer vanillaWater = World.Instance != null && World.Instance.water != null ? World.Instance.water.GetComponent<Renderer>() : null;
            if (renderer != null && vanillaWater != null && vanillaWater.sharedMaterial != null)
            {
                // The vanilla water material is copied into a new instance so changes here do not
                // alter the original sea.
                renderer.material = new Material(vanillaWater.sharedMaterial);
            }
            else if (renderer != null)
            {
                renderer.material = CreateMaterial("The Other Muck Water", new Color(0.04f, 0.13f, 0.18f, 0.85f), true);
            }

            Collider collider = otherMuckWater.GetComponent<Collider>();
            // The plane's collider is removed so the water does not act as a solid floor.
            if (collider != null) UnityEngine.Object.Destroy(collider);

            otherMuckWater.AddComponent<OtherMuckWaterController>().Configure(World.Instance != null ? World.Instance.water : null);
        }
    }
}
