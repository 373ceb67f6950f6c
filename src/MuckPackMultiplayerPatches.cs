/*
 * Adds a host-authoritative layer of events and requests on top of the game's networking, and
 * Harmony guards that drop damage and cosmetic calls when the players involved are not ready.
 * ConfigureBridges points the gameplay runtimes' static network delegates at the send methods
 * here. On the host those delegates broadcast events to every client as three ints (event, value,
 * index) and one string. On a client they send requests to the server as (request, index,
 * sequence), plus a gate generation for the two tower requests. The server checks sender identity,
 * sequence and distance before acting, then usually rebroadcasts a progression snapshot. The
 * per-player sequence table and the snapshot-request flags are shared state that ResetLobbySession
 * and RemovePlayer clear.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using TheOtherMuck;
using UnityEngine;

namespace MuckExpansionPack
{
    /// <summary>
    /// Each patch method below names its own target type and method, so this class-level attribute
    /// only marks the class as a container of Harmony patches.
    /// </summary>
    [HarmonyPatch]
    internal static class MuckPackMultiplayerPatches
    {
        /// <summary>
        /// Both sides bind these session ids and packet names, so renaming one here without the
        /// matching binding stops that direction of traffic.
        /// </summary>
        private const string ClientSessionId = "muck.expansionpack.events.client";
        private const string ServerSessionId = "muck.expansionpack.requests.server";
        private const string ClientEventPacketName = "ClientHandlePackEvent";
        private const string ServerRequestPacketName = "ServerHandlePackRequest";

        /// <summary>
        /// Host-to-client events go out through this session, and client-to-host requests go
        /// through serverSession below.
        /// </summary>
        private static readonly Networking.Session clientSession = new Networking.Session(ClientSessionId);
        private static readonly Networking.Session serverSession = new Networking.Session(ServerSessionId);
        /// <summary>
        /// Last accepted request sequence for each sender, keyed by the sender's Steam id rather
        /// than the connection slot, so a reused slot cannot inherit another player's counter.
        /// </summary>
        private static readonly Dictionary<ulong, long> LastRequestSequences = new Dictionary<ulong, long>();
        /// <summary>
        /// Counter behind every outgoing request, and behind host-local tower interactions,
        /// incremented before each use so the first sequence sent is 1.
        /// </summary>
        private static long localRequestSequence;
        /// <summary>
        /// Client-side flag that stops the periodic snapshot requests once any ProgressionSnapshot
        /// event has arrived.
        /// </summary>
        private static bool progressionSnapshotReceived;
        /// <summary>
        /// Unscaled time before which no further snapshot request is sent, which throttles requests
        /// to one per second.
        /// </summary>
        private static float nextProgressionSnapshotRequestAt;

        /// <summary>
        /// High priority makes this readiness guard run before lower-priority prefixes on the
        /// server's hit handler.
        /// </summary>
        [HarmonyPatch(typeof(ServerHandle), "PlayerHitObject")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static bool PlayerHitObjectReadyPrefix(int __0, Packet __1)
        {
            // The hit is dropped if the sender is not fully present, if the packet's resource id
            // cannot be read or is unknown, or if the resource object is already gone.
            if (!IsDamageSenderReady(__0)
                || !MuckPackMultiplayerPolicy.TryPeekResourceTarget(__1, out int resourceId)
                || ResourceManager.Instance == null
                || ResourceManager.Instance.list == null
                || !ResourceManager.Instance.list.TryGetValue(resourceId, out GameObject resourceObject)
                || resourceObject == null)
            {
                // A Harmony prefix returning false skips the original ServerHandle method, so the
                // hit is never processed.
                return false;
            }

            HitableResource hitableResource = resourceObject.GetComponent<HitableResource>();
            // A resource with hp at or below zero is treated as already broken, and further hits
            // on it are dropped.
            return hitableResource != null && hitableResource.hp > 0;
        }

        [HarmonyPatch(typeof(SpawnEffect), "Awake")]
        [HarmonyPrefix]
        private static bool SpawnEffectReadyPrefix(SpawnEffect __instance)
        {
            // Without a local player camera the effect cannot run; discard only
            // the cosmetic burst.
            if (PlayerMovement.Instance != null && PlayerMovement.Instance.playerCam != null)
            {
                return true;
            }

            // Destroy on the component removes only the SpawnEffect, not its GameObject, and
            // returning false keeps its original Awake from running.
            UnityEngine.Object.Destroy(__instance);
            return false;
        }

        [HarmonyPatch(typeof(Mob), "FootSteps")]
        [HarmonyPrefix]
        private static bool MobFootStepsReadyPrefix()
        {
            // Skip footsteps until the local movement instance and camera exist.
            return PlayerMovement.Instance != null && PlayerMovement.Instance.playerCam != null;
        }

        /// <summary>
        /// This guard shares the damage readiness check with resource hits, so mob damage from a
        /// half-joined player is skipped the same way.
        /// </summary>
        [HarmonyPatch(typeof(ServerHandle), "PlayerDamageMob")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static bool PlayerDamageMobReadyPrefix(int __0)
        {
            return IsDamageSenderReady(__0);
        }

        /// <summary>
        /// Builds three independent readiness flags and lets the policy decide how to combine them.
        /// The client flags need a Client entry with a player object, the manager flags need a
        /// PlayerManager that is not disconnected, and the movement flag depends on the local
        /// PlayerMovement and camera rather than the sender's.
        /// </summary>
        private static bool IsDamageSenderReady(int playerId)
        {
            bool clientReady = Server.clients != null && Server.clients.TryGetValue(playerId, out Client client) && client != null
                               && client.player != null;
            bool managerReady = GameManager.players != null && GameManager.players.TryGetValue(playerId, out PlayerManager manager)
                                && manager != null && !manager.disconnected;
            bool movementReady = PlayerMovement.Instance != null && PlayerMovement.Instance.playerCam != null;
            return MuckPackMultiplayerPolicy.CanProcessPlayerDamage(clientReady, managerReady, movementReady);
        }

        /// <summary>
        /// Must run before gameplay code fires its delegates, since each delegate left unassigned
        /// means that runtime has nowhere to send through.
        /// </summary>
        public static void ConfigureBridges()
        {
            MuckPackTowerRoomNetworkRuntime.Configure();
            // The storm, summit and phase payloads are prefixed with the lobby id, so clients in a
            // different lobby or with no lobby discard them in TrySessionPayload.
            OtherMuckStormController.NetworkSampleBroadcast = payload =>
                SendEvent(MuckPackNetworkEvent.StormTimeline, 0, -1, WrapSessionPayload(payload));
            OtherMuckSummitRuntime.NetworkBlastBroadcast = payload =>
                SendEvent(MuckPackNetworkEvent.SummitBlast, 0, -1, WrapSessionPayload(payload));
            OtherBobCombatRuntime.NetworkPhaseBroadcast = payload =>
                SendEvent(MuckPackNetworkEvent.MommyPhase, 0, -1, WrapSessionPayload(payload));
            // Unlike the others, this bridge calls the session directly instead of going through
            // SendEvent. It has no host check and no try/catch here, so a send exception reaches
            // whatever invoked NetworkBroadcast.
            OtherMuckPillarRewardNetworkRuntime.NetworkBroadcast = payload =>
                clientSession.SendPacketToAllClients(ClientEventPacketName, new Networking.Data
                {
                    ints = new[]
                    {
                        (int)MuckPackNetworkEvent.PillarGemDrop,
                        0,
                        -1
                    },
                    strings = new[] { WrapSessionPayload(payload) }
                });
            // The banner, status and voyage broadcasts each check IsHost themselves, so calling
            // them on a client sends nothing.
            TheOtherMuckBanner.NetworkBroadcast = BroadcastBanner;
            TheOtherMuckRuntime.NetworkStatusBroadcast = BroadcastStatus;
            TheOtherMuckRuntime.NetworkVoyageBroadcast = BroadcastVoyageStarted;
            // The request delegates run the action locally when this machine hosts, and otherwise
            // send a request for the server to validate.
            PostBobVoyageInteract.NetworkVoyageRequest = RequestVoyage;
            AncientTotemInteractable.NetworkStartRequest = RequestAncientTotemStart;
            AncientTotemInteractable.NetworkStartedBroadcast = BroadcastAncientTotemStarted;
            AncientTotemInteractable.NetworkCompletedBroadcast = BroadcastAncientTotemCompleted;
            AncientTotemInteractable.NetworkConsumeOffering = ConsumeAncientTotemOffering;
            OtherMuckAncientPillarInteractable.NetworkStartRequest = RequestOtherMuckPillarStart;
            OtherMuckAncientPillarInteractable.NetworkCompletedBroadcast = BroadcastOtherMuckPillarCompleted;
            OtherBobSummonInteract.NetworkSummonRequest = RequestSummonBobsMommy;
            OtherMuckTowerGateInteractable.NetworkOpenRequest = RequestTowerGateOpen;
            OtherMuckPortalInteractable.NetworkUnlockRequest = RequestPortalUnlock;
            OtherMuckPortalInteractable.NetworkEnterRequest = RequestPortalEntry;
            OtherMuckDrainPillarInteractable.NetworkDrainRequest = RequestDrainMuck;
            TheOtherMuckRuntime.NetworkStateBroadcast = BroadcastProgressionSnapshot;
            TheOtherMuckRuntime.NetworkFinalArmyDarkMobBroadcast = BroadcastFinalArmyDarkMobPresentation;
            TheOtherMuckRuntime.NetworkSmeagullSupportMobBroadcast = BroadcastSmeagullSupportMobPresentation;
            TheOtherMuckRuntime.NetworkSmeagullBoulderBroadcast = BroadcastSmeagullBoulderStrike;
            OtherMuckAmbientAudioController.NetworkCueBroadcast = BroadcastOtherMuckAmbientCue;
            MuckPackOtherMuckScalingRuntime.ConfigureBridge();
            MuckPackOffhandRuntime.NetworkOffhandChanged = RequestOffhandChanged;
        }

        /// <summary>
        /// Clearing the sequence table lets every sender start again from 1 in a new lobby.
        /// Clearing the snapshot flag and its timer makes a client ask for state again as soon as
        /// it enters a game.
        /// </summary>
        public static void ResetLobbySession()
        {
            OtherMuckTowerGateRuntime.ResetSession();
            MuckPackTowerRoomNetworkRuntime.Reset();
            LastRequestSequences.Clear();
            localRequestSequence = 0;
            progressionSnapshotReceived = false;
            nextProgressionSnapshotRequestAt = 0f;
            MuckPackOtherMuckScalingRuntime.ResetSession();
            MuckPackOtherMuckTestStartRuntime.ResetSession();
        }

        /// <summary>
        /// Clears host authority for one remote player who has departed while
        /// the current world remains alive. Keep every other participant's state.
        /// </summary>
        public static void RemovePlayer(ulong steamId)
        {
            // Dropping the stored sequence means a player who rejoins and restarts their counter
            // at 1 is not rejected as a replay of their old, higher sequence.
            MuckPackTowerRoomNetworkRuntime.RemovePlayer(steamId);
            LastRequestSequences.Remove(steamId);
        }

        [HarmonyPatch(typeof(PlayerManager), "Start")]
        [HarmonyPostfix]
        private static void PlayerManagerStartPostfix()
        {
            // Asks for state as soon as a player manager starts, and Tick keeps retrying until a
            // snapshot arrives.
            TryRequestProgressionSnapshot();
        }

        public static void Tick()
        {
            // Runs every frame it is called. The snapshot request inside throttles itself, so
            // calling this each frame sends at most one request per second.
            OtherMuckPillarRewardNetworkRuntime.Tick();
            MuckPackTowerRoomNetworkRuntime.Tick();
            TryRequestProgressionSnapshot();
            OtherMuckAmbientAudioController.TickHost();
        }

        private static void TryRequestProgressionSnapshot()
        {
            // Whether to request is decided by the policy from host status, in-game status and the
            // received flag. The unscaled clock is used so a paused timeScale does not stall the
            // retry.
            bool inGame = GameManager.instance != null && GameManager.state == GameManager.GameState.Game;
            if (!MuckPackMultiplayerPolicy.ShouldRequestProgressionSnapshot(
                    IsHost(), inGame, progressionSnapshotReceived) || Time.unscaledTime < nextProgressionSnapshotRequestAt)
            {
                return;
            }

            // Example: a request sent at unscaledTime 10.3 blocks the next until 11.3, and retries
            // keep coming every second until the snapshot event sets progressionSnapshotReceived.
            nextProgressionSnapshotRequestAt = Time.unscaledTime + 1f;
            SendRequest(MuckPackNetworkRequest.RequestStateSnapshot, -1);
        }

        [HarmonyPatch(typeof(LocalClient), "InitializeClientData")]
        [HarmonyPostfix]
        private static void LocalClientInitializeClientDataPostfix()
        {
            // Binding the event handler and preparing the request mapping share one try, so a
            // failure in the first skips the second. The failure is only logged, so the game's own
            // client initialization carries on.
            try
            {
                MuckPackPacketBinding.BindClient(
                    clientSession,
                    ClientEventPacketName,
                    ClientHandlePackEvent);
                MuckPackPacketBinding.EnsureSendMapping(serverSession, ServerRequestPacketName);
                MuckPackRuntime.LogInfo("Registered multiplayer client event packet.");
            }
            catch (Exception ex)
            {
                MuckPackRuntime.LogWarning("Could not register multiplayer client event packet: " + ex.Message);
            }
        }

        [HarmonyPatch(typeof(Server), "InitializeServerPackets")]
        [HarmonyPostfix]
        private static void ServerInitializeServerPacketsPostfix()
        {
            try
            {
                // Failure is logged and swallowed, so the server still starts but ignores pack
                // requests.
                MuckPackPacketBinding.BindServer(serverSession, ServerRequestPacketName, ServerHandlePackRequest);
                MuckPackRuntime.LogInfo("Registered multiplayer server request packet.");
            }
            catch (Exception ex)
            {
                MuckPackRuntime.LogWarning("Could not register multiplayer server request packet: " + ex.Message);
            }
        }

        private static void BroadcastBanner(string message, float durationSeconds)
        {
            if (!IsHost())
            {
                return;
            }

            // The duration travels as whole milliseconds in the value slot. Example: 2.5 seconds
            // is sent as 2500, and the client divides by 1000 and raises anything below 0.5
            // seconds up to 0.5.
            SendEvent(MuckPackNetworkEvent.ShowBanner, Mathf.RoundToInt(durationSeconds * 1000f), -1, message);
        }

        private static void BroadcastStatus(string message)
        {
            if (!IsHost())
            {
                return;
            }

            SendEvent(MuckPackNetworkEvent.ShowStatus, 0, -1, message);
        }

        private static void BroadcastVoyageStarted()
        {
            if (IsHost())
            {
                // The voyage event carries no data. An empty string is still sent because every
                // event packet ends with one string.
                SendEvent(MuckPackNetworkEvent.BeginVoyage, 0, -1, string.Empty);
            }
        }

        private static void BroadcastAncientTotemStarted(int index)
        {
            if (IsHost())
            {
                // The totem index rides in the index slot with value 0. The completed variant
                // below uses a separate event code rather than the value slot.
                SendEvent(MuckPackNetworkEvent.AncientTotemStarted, 0, index, string.Empty);
            }
        }

        private static void BroadcastAncientTotemCompleted(int index)
        {
            if (IsHost())
            {
                SendEvent(MuckPackNetworkEvent.AncientTotemCompleted, 0, index, string.Empty);
            }
        }

        private static void RequestVoyage()
        {
            if (IsHost())
            {
                // The host starts the voyage directly with no distance or state checks. Remote
                // requests go through those checks in ServerHandlePackRequest.
                TheOtherMuckRuntime.BeginVoyage();
                return;
            }

            SendRequest(MuckPackNetworkRequest.BeginVoyage, -1);
        }

        private static void RequestAncientTotemStart(int index)
        {
            // An invalid index is dropped on both host and client before anything is sent.
            if (!MuckPackMultiplayerPolicy.IsValidFirstIslandTotemIndex(index))
            {
                return;
            }

            if (IsHost())
            {
                // The host acts as its own client id. If LocalClient is missing, 0 is used
                // instead.
                int hostId = LocalClient.instance != null ? LocalClient.instance.myId : 0;
                AncientTotemInteractable.TryStartAuthoritative(index, hostId);
                return;
            }

            SendRequest(MuckPackNetworkRequest.StartAncientTotem, index);
        }

        private static void RequestOtherMuckPillarStart(int index)
        {
            if (!MuckPackMultiplayerPolicy.IsValidOtherMuckPillarIndex(index))
            {
                return;
            }

            if (IsHost())
            {
                // The host can activate the local hitbox normally. Clients wait
                // for this event rather than allowing a racing duplicate start.
                if (OtherMuckAncientPillarInteractable.TryStartAuthoritative(index))
                {
                    // The started event and the snapshot go out only when the authoritative start
                    // succeeds, so clients never see a start that the host refused.
                    SendEvent(MuckPackNetworkEvent.OtherMuckPillarStarted, 0, index, string.Empty);
                    BroadcastProgressionSnapshot();
                }

                return;
            }

            SendRequest(MuckPackNetworkRequest.StartOtherMuckAncientPillar, index);
        }

        private static void RequestSummonBobsMommy()
        {
            // The summon uses index -1 and the gate uses index 0. TryExecuteTowerInteraction
            // rejects any other index for each request.
            RequestTowerInteraction(MuckPackNetworkRequest.SummonBobsMommy, -1);
        }

        private static void RequestTowerGateOpen()
        {
            RequestTowerInteraction(MuckPackNetworkRequest.OpenSummonTowerGate, 0);
        }

        private static void RequestTowerInteraction(MuckPackNetworkRequest request, int index)
        {
            if (!IsHost())
            {
                SendRequest(request, index);
                return;
            }

            // The host runs the same checks a remote sender would, using the current gate
            // generation, so the generation test always passes on this path. It draws its sequence
            // from the same local counter that SendRequest uses.
            int hostId = LocalClient.instance != null ? LocalClient.instance.myId : 0;
            localRequestSequence++;
            TryExecuteTowerInteraction(
                hostId,
                request,
                index,
                localRequestSequence,
                OtherMuckTowerGateRuntime.Owner.Generation);
        }

        private static bool TryExecuteTowerInteraction(
            int fromClient,
            MuckPackNetworkRequest request,
            int index,
            long sequence,
            int gateGeneration)
        {
            // A request made under an older gate generation is refused before any other check,
            // which drops interactions sent before the gate state last changed.
            if (!OtherMuckTowerGatePolicy.MatchesRequestGeneration(
                    OtherMuckTowerGateRuntime.Owner.Generation, gateGeneration))
            {
                return false;
            }

            // Checks run in order: the sender has a verified Steam identity, is either the host or
            // has passed the handshake, has a position, and is alive and connected. The earlier
            // resolvers have already shown both dictionaries and client.player exist, so these
            // later lookups are not null-guarded.
            if (!TryResolveServerIdentity(fromClient, out ulong steamId)
                || (!IsHostPlayer(fromClient) && !MuckPackHandshakeRuntime.IsClientAccepted(fromClient))
                || !TryResolvePlayerPosition(fromClient, out Vector3 playerPosition)
                || !GameManager.players.TryGetValue(fromClient, out PlayerManager manager)
                || manager.dead
                || manager.disconnected
                || !Server.clients.TryGetValue(fromClient, out Client client)
                || client.player.dead
                || client.player.currentHp <= 0)
            {
                return false;
            }

            // A sender with no entry counts as last sequence 0, so their first request must carry
            // 1 or more. Replays and out-of-order sequences equal to or below the stored value are
            // refused.
            long lastSequence = LastRequestSequences.TryGetValue(steamId, out long stored) ? stored : 0;
            if (sequence <= lastSequence
                || TheOtherMuckRuntime.State != TheOtherMuckState.OnOtherMuck)
            {
                return false;
            }

            if (request == MuckPackNetworkRequest.OpenSummonTowerGate)
            {
                if (index != 0)
                {
                    return false;
                }

                // The player's distance to the gate anchor is passed to the gate runtime, which
                // decides how far is acceptable. If anchoring fails, the anchored flag tells it
                // the distance is not meaningful.
                bool anchored = OtherMuckTowerGateInteractable.TryGetInteractionPosition(
                    playerPosition,
                    out Vector3 anchor);
                if (!OtherMuckTowerGateRuntime.TryOpenAuthoritative(
                        fromClient,
                        true,
                        true,
                        anchored,
                        Vector3.Distance(playerPosition, anchor),
                        sequence))
                {
                    return false;
                }
            }
            else
            {
                // A summon needs index -1, summoning allowed, every ancient pillar complete and an
                // orb anchor, and the player within 8 units of that anchor. Example: 7.9 units
                // passes and 8.1 is refused.
                if (index != -1
                    || !OtherMuckTowerGateRuntime.CanSummon
                    || !TheOtherMuckRuntime.AreAncientPillarsComplete()
                    || !TheOtherMuckRuntime.TryGetOrbInteractionPosition(
                        playerPosition,
                        out Vector3 orbAnchor)
                    || Vector3.Distance(playerPosition, orbAnchor)
                    > 8f)
                {
                    return false;
                }

                TheOtherMuckRuntime.SummonOtherBob(TheOtherMuckRuntime.BossArenaPosition);
            }

            // The sequence is stored only after the action succeeds, so a rejected tower request
            // does not advance the sender's stored sequence.
            LastRequestSequences[steamId] = sequence;
            BroadcastProgressionSnapshot();
            return true;
        }

        private static bool IsHostPlayer(int id)
        {
            // A missing LocalClient makes every id count as non-host, so such requests must pass
            // the handshake check.
            return LocalClient.instance != null && id == LocalClient.instance.myId;
        }

        private static void RequestPortalUnlock()
        {
            if (IsHost())
            {
                if (TheOtherMuckRuntime.TryOpenFinalPortal())
                {
                    // The host removes its own key locally. A remote unlock instead broadcasts
                    // ConsumePortalKey naming the requester.
                    OtherMuckPortalInteractable.RemoveLocalPortalKey();
                    BroadcastProgressionSnapshot();
                }

                return;
            }

            SendRequest(MuckPackNetworkRequest.UnlockFinalPortal, -1);
        }

        private static void RequestPortalEntry()
        {
            if (IsHost())
            {
                // The snapshot is broadcast whether or not entry changed anything, so clients
                // resynchronize either way.
                TheOtherMuckRuntime.EnterFinalPortal(LocalClient.instance != null ? LocalClient.instance.myId : 0);
                BroadcastProgressionSnapshot();
                return;
            }

            SendRequest(MuckPackNetworkRequest.EnterFinalPortal, -1);
        }

        private static void RequestDrainMuck()
        {
            if (IsHost())
            {
                // The return value is ignored here, and a snapshot follows even if nothing
                // drained.
                TheOtherMuckRuntime.TryDrainMuckAndRestoreBalance();
                BroadcastProgressionSnapshot();
                return;
            }

            SendRequest(MuckPackNetworkRequest.DrainMuck, -1);
        }

        private static void RequestOffhandChanged(int itemId)
        {
            // The host broadcasts its own id and item at once. A client sends only the item id,
            // and the server validates it and rebroadcasts it with the sender's id.
            int localId = LocalClient.instance != null ? LocalClient.instance.myId : 0;
            if (IsHost())
            {
                SendEvent(MuckPackNetworkEvent.OffhandChanged, localId, itemId, string.Empty);
                return;
            }

            SendRequest(MuckPackNetworkRequest.SetOffhand, itemId);
        }

        private static void ConsumeAncientTotemOffering(int targetClientId)
        {
            // The target's offering is removed on the machine that owns it. If that is this
            // machine, it is removed directly. Otherwise every client gets the event and only the
            // one whose id matches value acts.
            int localId = LocalClient.instance != null ? LocalClient.instance.myId : 0;
            if (targetClientId == localId)
            {
                AncientTotemInteractable.RemoveLocalOffering();
                return;
            }

            SendEvent(MuckPackNetworkEvent.ConsumeAncientTotemOffering, targetClientId, -1, string.Empty);
        }

        private static void BroadcastOtherMuckPillarCompleted(int index)
        {
            if (IsHost())
            {
                // Completion reuses the pillar-started event code with value 1.
                // ClientHandlePackEvent reads value 0 as started and any other value as completed.
                SendEvent(MuckPackNetworkEvent.OtherMuckPillarStarted, 1, index, string.Empty);
                BroadcastProgressionSnapshot();
            }
        }

        /// <summary>
        /// Snapshots are host-only and sent to all clients. A failure is logged, not thrown, so the
        /// host action that triggered it still finishes.
        /// </summary>
        private static void BroadcastProgressionSnapshot()
        {
            if (!IsHost())
            {
                return;
            }

            try
            {
                clientSession.SendPacketToAllClients(ClientEventPacketName, BuildProgressionSnapshotData());
            }
            catch (Exception ex)
            {
                MuckPackRuntime.LogWarning("Could not broadcast Other Muck progression snapshot: " + ex.Message);
            }
        }

        private static void SendProgressionSnapshotToClient(int clientId)
        {
            // The tower room snapshot is sent before and outside the try, so an exception there
            // stops every send below and is not caught here.
            MuckPackTowerRoomNetworkRuntime.SendSnapshot(clientId);
            try
            {
                // The catch-up sequence is: progression state first, then storm, any live reward
                // gems, totem and pillar states, and mob presentation ids. An exception stops the
                // rest of the sequence for this client only.
                clientSession.SendPacketToClient(
                    clientId,
                    ClientEventPacketName,
                    BuildProgressionSnapshotData());

                string stormSnapshot = OtherMuckStormController.Snapshot();
                if (stormSnapshot != null)
                {
                    SendEventToClient(
                        clientId,
                        MuckPackNetworkEvent.StormTimeline,
                        0,
                        -1,
                        WrapSessionPayload(stormSnapshot));
                }

                // A host-owned reward gem may already be waiting. Send those
                // records to the joining peer.
                foreach (string gemPayload in
                    OtherMuckPillarRewardNetworkRuntime.LiveHostDrops())
                {
                    SendEventToClient(
                        clientId,
                        MuckPackNetworkEvent.PillarGemDrop,
                        0,
                        -1,
                        WrapSessionPayload(gemPayload));
                }

                // Each entry's value chooses between completed (true) and started (false) for that
                // totem index.
                foreach (KeyValuePair<int, bool> entry in AncientTotemInteractable.GetPresentation())
                {
                    SendEventToClient(
                        clientId,
                        entry.Value
                            ? MuckPackNetworkEvent.AncientTotemCompleted
                            : MuckPackNetworkEvent.AncientTotemStarted,
                        0,
                        entry.Key,
                        string.Empty);
                }

                foreach (KeyValuePair<int, bool> entry in OtherMuckAncientPillarInteractable.GetPresentation())
                {
                    // The pillar flag maps to the value slot as 1 for completed and 0 for started,
                    // the same encoding BroadcastOtherMuckPillarCompleted uses.
                    SendEventToClient(
                        clientId,
                        MuckPackNetworkEvent.OtherMuckPillarStarted,
                        entry.Value ? 1 : 0,
                        entry.Key,
                        string.Empty);
                }

                // Mob ids travel in the value slot, one event per mob, with index fixed at -1.
                foreach (int mobId in TheOtherMuckRuntime.GetFinalArmyDarkMobIds())
                {
                    SendEventToClient(
                        clientId,
                        MuckPackNetworkEvent.FinalArmyDarkMobPresentation,
                        mobId,
                        -1,
                        string.Empty);
                }

                foreach (int mobId in TheOtherMuckRuntime.GetSmeagullSupportMobIds())
                {
                    SendEventToClient(
                        clientId,
                        MuckPackNetworkEvent.SmeagullSupportMobPresentation,
                        mobId,
                        -1,
                        string.Empty);
                }
            }
            catch (Exception ex)
            {
                MuckPackRuntime.LogWarning(
                    "Could not send targeted Other Muck progression snapshot to client "
                    + clientId + ": " + ex.Message);
            }
        }

        private static Networking.Data BuildProgressionSnapshotData()
        {
            // The snapshot ints follow the three-value event header. ClientHandlePackEvent reads
            // exactly 27 of them before the string, so the snapshot must produce 27 ints or the
            // string read falls out of step.
            int[] ints = TheOtherMuckRuntime.BuildNetworkSnapshot().ToInts();
            int eventCode = (int)MuckPackNetworkEvent.ProgressionSnapshot;
            // Example: a 27-int snapshot gives a 30-int array, with event code, 0 and -1 at
            // positions 0 to 2 and the snapshot copied from position 3.
            int[] values = new int[3 + ints.Length];
            values[0] = eventCode;
            values[1] = 0;
            values[2] = -1;
            Array.Copy(ints, 0, values, 3, ints.Length);
            return new Networking.Data { ints = values, strings = new[] { string.Empty } };
        }

        private static void BroadcastFinalArmyDarkMobPresentation(int mobId)
        {
            if (IsHost())
            {
                SendEvent(MuckPackNetworkEvent.FinalArmyDarkMobPresentation, mobId, -1, string.Empty);
            }
        }

        private static void BroadcastSmeagullSupportMobPresentation(int mobId)
        {
            if (IsHost())
            {
                SendEvent(MuckPackNetworkEvent.SmeagullSupportMobPresentation, mobId, -1, string.Empty);
            }
        }

        private static void BroadcastSmeagullBoulderStrike(string payload)
        {
            if (IsHost())
            {
                // Unlike the other payload broadcasts, this payload is sent without the lobby-id
                // prefix, and the client applies the raw message.
                SendEvent(MuckPackNetworkEvent.SmeagullBoulderStrike, 0, -1, payload);
            }
        }

        private static void BroadcastOtherMuckAmbientCue(int cueIndex)
        {
            if (IsHost())
            {
                SendEvent(MuckPackNetworkEvent.OtherMuckAmbientCue, cueIndex, -1, string.Empty);
            }
        }

        private static void SendEvent(MuckPackNetworkEvent eventCode, int value, int index, string message)
        {
            try
            {
                // Every event has the same layout of three ints and one string. A null message
                // becomes empty so the string slot is always present.
                Networking.Data data = new Networking.Data
                {
                    ints = new[] { (int)eventCode, value, index },
                    strings = new[] { message ?? string.Empty }
                };
                clientSession.SendPacketToAllClients(ClientEventPacketName, data);
            }
            catch (Exception ex)
            {
                MuckPackRuntime.LogWarning("Could not broadcast multiplayer event " + eventCode + ": " + ex.Message);
            }
        }

        /// <summary>
        /// This has no try/catch, so callers handle send failures. SendProgressionSnapshotToClient
        /// wraps its calls.
        /// </summary>
        private static void SendEventToClient(int clientId, MuckPackNetworkEvent eventCode, int value, int index, string message)
        {
            Networking.Data data = new Networking.Data
            {
                ints = new[] { (int)eventCode, value, index },
                strings = new[] { message ?? string.Empty }
            };
            clientSession.SendPacketToClient(clientId, ClientEventPacketName, data);
        }

        internal static void SendDebugOtherMuckTestPreset(int clientId, int profileId, int generation)
        {
            // The value slot carries the recipient's own id and the index slot the profile id. The
            // generation is sent as decimal text, and the client parses it back and drops the
            // event if parsing fails.
            SendEventToClient(clientId, MuckPackNetworkEvent.DebugOtherMuckTestPreset, clientId, profileId, generation.ToString());
        }

        internal static void SendDebugOtherMuckTestPresetAcknowledgement(int payload)
        {
            // A zero payload is never acknowledged.
            if (payload != 0)
            {
                SendRequest(MuckPackNetworkRequest.AcknowledgeDebugOtherMuckTestPreset, payload);
            }
        }

        private static bool SendRequest(MuckPackNetworkRequest request, int index)
        {
            try
            {
                // The counter rises even if the send then fails. checked makes a sequence above
                // int.MaxValue throw, which is caught below and reported as a failed send.
                localRequestSequence++;
                Networking.Data data = new Networking.Data
                {
                    ints = request == MuckPackNetworkRequest.OpenSummonTowerGate
                           || request == MuckPackNetworkRequest.SummonBobsMommy
                        ? new[]
                        {
                            (int)request,
                            index,
                            checked((int)localRequestSequence),
                            OtherMuckTowerGateRuntime.Owner.Generation
                        }
                        : new[] { (int)request, index, checked((int)localRequestSequence) }
                };
                serverSession.SendPacketToServer(ServerRequestPacketName, data);
                return true;
            }
            catch (Exception ex)
            {
                MuckPackRuntime.LogWarning("Could not send multiplayer request " + request + ": " + ex.Message);
                return false;
            }
        }

        private static void ClientHandlePackEvent(Packet packet)
        {
            // All header fields are read before the host and validity check, so the packet is
            // consumed the same way whether or not it is acted on.
            int eventIdentity = packet.ReadInt();
            int value = packet.ReadInt();
            int index = packet.ReadInt();
            int[] extraInts = null;
            if (eventIdentity == (int)MuckPackNetworkEvent.ProgressionSnapshot)
            {
                // Snapshot ints sit between the header and the string, so they must be read before
                // ReadString.
                extraInts = new int[27];
                for (int i = 0; i < extraInts.Length; i++)
                {
                    extraInts[i] = packet.ReadInt();
                }
            }

            string message = packet.ReadString();
            // The host ignores events, because its state is already authoritative and it receives
            // its own broadcasts. Unknown event codes are dropped here.
            if (IsHost()
                || !MuckPackMultiplayerPolicy.IsValidEvent(eventIdentity))
            {
                return;
            }

            switch ((MuckPackNetworkEvent)eventIdentity)
            {
                case MuckPackNetworkEvent.StormTimeline:
                    // A payload from another lobby, or one that arrives while no lobby id is set,
                    // fails the prefix check and is ignored.
                    if (TrySessionPayload(message, out string stormPayload))
                    {
                        OtherMuckStormController.ApplySample(stormPayload);
                    }
                    break;
                case MuckPackNetworkEvent.SummitBlast:
                    if (TrySessionPayload(message, out string blastPayload))
                    {
                        OtherMuckSummitRuntime.ApplyBlast(blastPayload);
                    }
                    break;
                case MuckPackNetworkEvent.MommyPhase:
                    if (TrySessionPayload(message, out string phasePayload))
                    {
                        OtherBobCombatRuntime.ApplyPhase(phasePayload);
                    }
                    break;
                case MuckPackNetworkEvent.PillarGemDrop:
                    if (TrySessionPayload(message, out string rewardPayload))
                    {
                        OtherMuckPillarRewardNetworkRuntime.Apply(rewardPayload);
                    }
                    break;
                case MuckPackNetworkEvent.ShowBanner:
                    // Dividing by 1000 turns milliseconds back into seconds, and anything under
                    // 0.5 seconds is raised to 0.5.
                    TheOtherMuckBanner.ShowNetworkBanner(message, Mathf.Max(0.5f, value / 1000f));
                    break;
                case MuckPackNetworkEvent.ShowStatus:
                    TheOtherMuckRuntime.DisplayNetworkMessage(message);
                    break;
                case MuckPackNetworkEvent.BeginVoyage:
                    TheOtherMuckRuntime.BeginVoyageFromNetwork();
                    break;
                case MuckPackNetworkEvent.AncientTotemStarted:
                    AncientTotemInteractable.ApplyStartedFromNetwork(index);
                    break;
                case MuckPackNetworkEvent.AncientTotemCompleted:
                    AncientTotemInteractable.ApplyCompletedFromNetwork(index);
                    break;
                case MuckPackNetworkEvent.ProgressionSnapshot:
                    // Setting the flag stops TryRequestProgressionSnapshot from asking again until
                    // the next lobby reset.
                    progressionSnapshotReceived = true;
                    TheOtherMuckRuntime.ApplyNetworkSnapshot(OtherMuckNetworkSnapshot.FromInts(extraInts));
                    break;
                case MuckPackNetworkEvent.OtherMuckPillarStarted:
                    if (value == 0)
                    {
                        OtherMuckAncientPillarInteractable.ApplyStartedFromNetwork(index);
                    }
                    else
                    {
                        OtherMuckAncientPillarInteractable.ApplyCompletedFromNetwork(index);
                    }
                    break;
                case MuckPackNetworkEvent.ConsumeAncientTotemOffering:
                    // Offering and key consumption go to every client, but only the client whose
                    // id matches value removes its item.
                    if (LocalClient.instance != null && LocalClient.instance.myId == value)
                    {
                        AncientTotemInteractable.RemoveLocalOffering();
                    }
                    break;
                case MuckPackNetworkEvent.ConsumePortalKey:
                    if (LocalClient.instance != null && LocalClient.instance.myId == value)
                    {
                        OtherMuckPortalInteractable.RemoveLocalPortalKey();
                    }
                    break;
                case MuckPackNetworkEvent.OffhandChanged:
                    // value is the owning player's id and index is the item id.
                    MuckPackOffhandRuntime.ApplyRemoteOffhandVisual(value, index);
                    break;
                case MuckPackNetworkEvent.FinalArmyDarkMobPresentation:
                    TheOtherMuckRuntime.ApplyFinalArmyDarkMobPresentation(value);
                    break;
                case MuckPackNetworkEvent.SmeagullSupportMobPresentation:
                    TheOtherMuckRuntime.ApplySmeagullSupportPresentation(value);
                    break;
                case MuckPackNetworkEvent.SmeagullBoulderStrike:
                    TheOtherMuckRuntime.ApplySmeagullBoulderFromNetwork(message);
                    break;
                case MuckPackNetworkEvent.OtherMuckAmbientCue:
                    OtherMuckAmbientAudioController.PlayFromNetwork(value);
                    break;
                case MuckPackNetworkEvent.DebugOtherMuckTestPreset:
                    if (int.TryParse(message, out int generation))
                    {
                        MuckPackOtherMuckTestStartRuntime.ApplyAssignedProfileFromNetwork(
                            value, index, generation);
                    }
                    break;
            }
        }

        private static string WrapSessionPayload(string payload)
        {
            // Example: lobby id 42 and payload "abc" give "42:abc".
            return MuckPackLobbyAvatarRuntime.CurrentLobbyId.ToString() + ":" + payload;
        }

        private static bool TrySessionPayload(string message, out string payload)
        {
            payload = null;
            string prefix = MuckPackLobbyAvatarRuntime.CurrentLobbyId.ToString() + ":";
            // A lobby id of 0 rejects every payload, even one wrapped with the prefix "0:".
            if (MuckPackLobbyAvatarRuntime.CurrentLobbyId == 0
                || message == null
                || !message.StartsWith(prefix, StringComparison.Ordinal))
            {
                return false;
            }

            payload = message.Substring(prefix.Length);
            return true;
        }

        private static void ServerHandlePackRequest(int fromClient, Packet packet)
        {
            // The sequence is sent as an int and widened to long here, so it matches the long
            // values stored in LastRequestSequences.
            MuckPackNetworkRequest request = (MuckPackNetworkRequest)packet.ReadInt();
            int index = packet.ReadInt();
            long sequence = packet.ReadInt();
            // Tower requests skip the generic code and sequence checks below.
            // TryExecuteTowerInteraction does its own identity, sequence and distance checks and
            // stores the sequence only on success.
            if (request == MuckPackNetworkRequest.OpenSummonTowerGate
                || request == MuckPackNetworkRequest.SummonBobsMommy)
            {
                // Generation travels after the original three-value envelope.
                int gateGeneration = packet.ReadInt();
                TryExecuteTowerInteraction(fromClient, request, index, sequence, gateGeneration);
                return;
            }

            // Requests with an unknown code, or from a connection whose Steam identity does not
            // map back to this client id, are dropped without logging.
            if (!MuckPackMultiplayerPolicy.IsValidRequest((int)request)
                || !TryResolveServerIdentity(fromClient, out ulong steamId))
            {
                return;
            }

            long lastSequence = LastRequestSequences.TryGetValue(steamId, out long stored) ? stored : 0;
            if (!MuckPackMultiplayerPolicy.IsNewRequestSequence(lastSequence, sequence))
            {
                return;
            }

            // The sequence is stored here, before the snapshot, offhand and world checks below, so
            // a world interaction rejected further down still advances the sender's stored
            // sequence.
            LastRequestSequences[steamId] = sequence;
            if (request == MuckPackNetworkRequest.RequestStateSnapshot)
            {
                // Snapshot requests bypass the distance checks and get a targeted catch-up sent
                // only to the requester.
                SendProgressionSnapshotToClient(fromClient);
                return;
            }

            if (request == MuckPackNetworkRequest.SetOffhand)
            {
                // An invalid item is dropped silently. A valid one is applied on the host and
                // rebroadcast with the sender's id, so every client can draw it.
                if (IsValidOffhandItem(index))
                {
                    MuckPackOffhandRuntime.ApplyRemoteOffhandVisual(fromClient, index);
                    SendEvent(MuckPackNetworkEvent.OffhandChanged, fromClient, index, string.Empty);
                }
                return;
            }

            if (request == MuckPackNetworkRequest.AcknowledgeDebugOtherMuckTestPreset)
            {
                MuckPackOtherMuckTestStartRuntime.Acknowledge(fromClient, index, string.Empty);
                return;
            }

            // If the player cannot be found, distance is infinity, so the policy sees an
            // impossible distance rather than the distance from the origin.
            bool targetExists = TryResolveWorldInteraction(request, index, out Vector3 targetPosition, out bool eligible);
            bool playerExists = TryResolvePlayerPosition(fromClient, out Vector3 playerPosition);
            float distance = playerExists ? Vector3.Distance(playerPosition, targetPosition) : float.PositiveInfinity;
            if (!MuckPackMultiplayerPolicy.ShouldAcceptWorldInteractionRequest(
                    playerExists,
                    targetExists,
                    eligible,
                    distance,
                    lastSequence,
                    sequence))
            {
                // Rejections are logged with the target, eligibility, distance and sequence, but
                // the stored sequence is not rolled back.
                MuckPackRuntime.LogWarning(
                    "Rejected multiplayer interaction " + request + " from client " + fromClient
                    + ": target=" + targetExists + ", eligible=" + eligible
                    + ", distance=" + distance.ToString("0.00")
                    + ", sequence=" + sequence + ".");
                return;
            }

            switch (request)
            {
                case MuckPackNetworkRequest.BeginVoyage:
                    TheOtherMuckRuntime.BeginVoyage();
                    break;
                case MuckPackNetworkRequest.StartAncientTotem:
                    AncientTotemInteractable.TryStartAuthoritative(index, fromClient);
                    break;
                case MuckPackNetworkRequest.StartOtherMuckAncientPillar:
                    if (MuckPackMultiplayerPolicy.IsValidOtherMuckPillarIndex(index)
                        && OtherMuckAncientPillarInteractable.TryStartAuthoritative(index))
                    {
                        SendEvent(MuckPackNetworkEvent.OtherMuckPillarStarted, 0, index, string.Empty);
                    }
                    break;
                case MuckPackNetworkRequest.SummonBobsMommy:
                    TheOtherMuckRuntime.SummonOtherBob(TheOtherMuckRuntime.BossArenaPosition);
                    break;
                case MuckPackNetworkRequest.UnlockFinalPortal:
                    if (TheOtherMuckRuntime.TryOpenFinalPortal())
                    {
                        SendEvent(MuckPackNetworkEvent.ConsumePortalKey, fromClient, -1, string.Empty);
                    }
                    break;
                case MuckPackNetworkRequest.EnterFinalPortal:
                    TheOtherMuckRuntime.EnterFinalPortal(fromClient);
                    break;
                case MuckPackNetworkRequest.DrainMuck:
                    TheOtherMuckRuntime.TryDrainMuckAndRestoreBalance();
                    break;
                default:
                    return;
            }

            // The snapshot goes out after every handled case, even if the action inside it did not
            // succeed. Only the default case returns without one.
            BroadcastProgressionSnapshot();
        }

        /// <summary>
        /// Returns whether the target exists in the world, and reports eligibility separately
        /// through the out value so the policy can weigh both. Several cases treat a zero position
        /// as a target that does not exist.
        /// </summary>
        private static bool TryResolveWorldInteraction(MuckPackNetworkRequest request, int index, out Vector3 targetPosition, out bool eligible)
        {
            targetPosition = Vector3.zero;
            eligible = false;

            switch (request)
            {
                case MuckPackNetworkRequest.BeginVoyage:
                    targetPosition = TheOtherMuckRuntime.VoyagePosition;
                    eligible = TheOtherMuckRuntime.State == TheOtherMuckState.BobDefeated;
                    return targetPosition != Vector3.zero;
                case MuckPackNetworkRequest.StartAncientTotem:
                    eligible = MuckPackMultiplayerPolicy.IsValidFirstIslandTotemIndex(index);
                    // The totem and pillar cases look up the target position only when the index
                    // is valid, so an invalid index reports both not eligible and no target.
                    return eligible && AncientTotemInteractable.TryGetInteractionPosition(index, out targetPosition);
                case MuckPackNetworkRequest.StartOtherMuckAncientPillar:
                    eligible = TheOtherMuckRuntime.State == TheOtherMuckState.OnOtherMuck
                               && MuckPackMultiplayerPolicy.IsValidOtherMuckPillarIndex(index);
                    return eligible
                           && OtherMuckAncientPillarInteractable.TryGetInteractionPosition(
                               index, out targetPosition);
                case MuckPackNetworkRequest.SummonBobsMommy:
                    targetPosition = TheOtherMuckRuntime.OtherBobSummonPosition;
                    eligible = TheOtherMuckRuntime.State == TheOtherMuckState.OnOtherMuck
                               && TheOtherMuckRuntime.AreAncientPillarsComplete();
                    return targetPosition != Vector3.zero;
                case MuckPackNetworkRequest.UnlockFinalPortal:
                    targetPosition = TheOtherMuckRuntime.PortalPosition;
                    eligible = TheOtherMuckRuntime.State == TheOtherMuckState.SmeagullDefeated
                               && !TheOtherMuckRuntime.IsFinalPortalOpen;
                    // The portal cases test for a spawned portal rather than a nonzero position.
                    return TheOtherMuckRuntime.IsFinalPortalSpawned;
                case MuckPackNetworkRequest.EnterFinalPortal:
                    targetPosition = TheOtherMuckRuntime.PortalPosition;
                    eligible = TheOtherMuckRuntime.State == TheOtherMuckState.PortalOpened;
                    return TheOtherMuckRuntime.IsFinalPortalSpawned;
                case MuckPackNetworkRequest.DrainMuck:
                    targetPosition = TheOtherMuckRuntime.DrainPillarPosition;
                    eligible = TheOtherMuckRuntime.CanDrainMuck;
                    return targetPosition != Vector3.zero;
                default:
                    return false;
            }
        }

        private static bool TryResolveServerIdentity(int clientId, out ulong steamId)
        {
            steamId = 0;
            // The connection must have a player object with a nonzero Steam id, and the lobby's
            // Steam-id-to-client map must send that id back to this same client id. A connection
            // claiming someone else's identity therefore fails.
            if (Server.clients == null
                || !Server.clients.TryGetValue(clientId, out Client client)
                || client?.player == null)
            {
                return false;
            }

            steamId = client.player.steamId.Value;
            return steamId != 0
                   && SteamLobby.steamIdToClientId != null
                   && SteamLobby.steamIdToClientId.TryGetValue(steamId, out int connectedId)
                   && connectedId == clientId;
        }

        private static bool TryResolvePlayerPosition(int clientId, out Vector3 position)
        {
            position = Vector3.zero;
            if (GameManager.players == null
                || !GameManager.players.TryGetValue(clientId, out PlayerManager manager)
                || manager == null)
            {
                return false;
            }

            // The position is read from the PlayerManager's transform, which is the same source
            // the distance checks use.
            position = manager.transform.position;
            return true;
        }

        private static bool IsValidOffhandItem(int itemId)
        {
            // Any negative id is accepted without a lookup. Nonnegative ids must exist in the item
            // table and pass the dark torch or shield check.
            if (itemId < 0)
            {
                return true;
            }

            if (ItemManager.Instance == null
                || ItemManager.Instance.allItems == null
                || !ItemManager.Instance.allItems.TryGetValue(
                    itemId,
                    out InventoryItem item)
                || item == null)
            {
                return false;
            }

            return MuckPackOffhandPolicy.IsDarkTorch(item.name)
                   || MuckPackOffhandPolicy.IsShield(item.name, item.type);
        }

        private static bool IsHost()
        {
            // Host status is the game's serverOwner flag. Every host-only branch in this class
            // depends on it.
            return LocalClient.serverOwner;
        }
    }
}
