namespace MuckExpansionPack
{
    using Networking;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using UnityEngine;
    using Object = UnityEngine.Object;

    internal static class MuckPackLobbyChestRuntime
    {
        private const string SessionId = "kittys_muck.lobby_chest";
        private const string SnapshotPacket = "snapshot";
        private const string ClaimPacket = "claim";
        private const string RequestSnapshotPacket = "request_snapshot";
        private const string RewardPacket = "reward";
        private const string RewardAckPacket = "reward_ack";
        private const float SceneBindingRetrySeconds = 0.25f;
        private const int MaximumSceneBindingAttempts = 20;
        private const float ClientBindingPositionTolerance = 2f;

        private static readonly Session Session = new(SessionId);
        private static readonly Dictionary<ulong, long> LastClaimSequences = new();
        private static readonly MuckPackLobbyChestLifecycle Lifecycle = new();
        private static MuckPackLobbyChestSnapshot snapshot;
        private static GameObject sceneChestObject;
        private static Vector3 sceneChestPosition;
        private static long localClaimSequence;
        private static long lastAppliedGrantNonce;
        private static long pendingGrantNonce;
        private static bool rewardAcknowledged;
        private static float nextRewardRetry;
        private static int sceneBindingAttempts;
        private static float nextSceneBindingAttempt;
        private static bool discoveryFailureLogged;

        public static MuckPackLobbyChestSnapshot Snapshot => snapshot;

        public static bool CanInteractLocally => sceneChestObject != null && MuckPackLobbyChestPolicy.CanInteract(Lifecycle.ClaimsOpen, snapshot != null && snapshot.State == MuckPackLobbyChestState.Available);

        public static void BindClientPackets()
        {
            MuckPackPacketBinding.BindClient(Session, SnapshotPacket, HandleSnapshot);
            MuckPackPacketBinding.BindClient(Session, RewardPacket, HandleReward);
            MuckPackPacketBinding.EnsureSendMapping(Session, ClaimPacket);
            MuckPackPacketBinding.EnsureSendMapping(Session, RequestSnapshotPacket);
            MuckPackPacketBinding.EnsureSendMapping(Session, RewardAckPacket);
        }

        public static void BindServerPackets()
        {
            MuckPackPacketBinding.BindServer(Session, ClaimPacket, HandleClaim);
            MuckPackPacketBinding.BindServer(Session, RequestSnapshotPacket, HandleSnapshotRequest);
            MuckPackPacketBinding.BindServer(Session, RewardAckPacket, HandleRewardAck);
        }

        public static void BeginLobbySession()
        {
            ClearSceneChestBinding();
            snapshot = null;
            LastClaimSequences.Clear();
            localClaimSequence = 0;
            pendingGrantNonce = 0;
            rewardAcknowledged = false;
            nextRewardRetry = 0f;
            Lifecycle.BeginSession(visualsReady: false);
            sceneBindingAttempts = 0;
            nextSceneBindingAttempt = 0f;
            discoveryFailureLogged = false;
        }

        public static void EnsureLobbyChest()
        {
            if (LobbyVisuals.Instance == null)
            {
                return;
            }

            Lifecycle.MarkVisualsReady();
            if (!Lifecycle.ClaimsOpen)
            {
                return;
            }

            if (MuckPackLobbyUi.IsLobbyHost())
            {
                if (snapshot == null)
                {
                    TryCreateHostSceneChestSnapshot();
                }
                if (snapshot != null)
                {
                    ApplySnapshot(snapshot);
                }
            }
            else
            {
                Session.SendPacketToServer(RequestSnapshotPacket, new Data { });
            }
        }

        public static void HideLobbyProp()
        {
            Lifecycle.CloseSession();
            ClearSceneChestBinding();
        }

        public static void CloseClaims()
        {
            Lifecycle.CloseSession();
        }

        public static void RequestClaim()
        {
            if (snapshot == null || snapshot.State != MuckPackLobbyChestState.Available)
            {
                return;
            }

            localClaimSequence++;
            var local = MuckPackLobbyAvatarRuntime.GetLocalSteamIdValue();
            if (MuckPackLobbyUi.IsLobbyHost())
            {
                TryClaim(local, localClaimSequence, snapshot.SessionNonce, localHost: true);
            }
            else
            {
                Session.SendPacketToServer(ClaimPacket, new Data
                {
                    ints = new[] { checked((int)localClaimSequence) },
                    strings = new[] { snapshot.SessionNonce.ToString() }
                });
            }
        }

        public static void Tick()
        {
            TickSceneChestBindingAndInput();

            if (!LocalClient.serverOwner || snapshot == null || snapshot.State != MuckPackLobbyChestState.Consumed || rewardAcknowledged || MuckPackCheckpointRuntime.IsContinuing || GameManager.state != GameManager.GameState.Game || Time.unscaledTime < nextRewardRetry)
            {
                return;
            }
            nextRewardRetry = Time.unscaledTime + 1f;
            SendPendingReward();
        }

        public static void TryGrantPendingReward()
        {
            if (LocalClient.serverOwner)
            {
                SendPendingReward();
            }
        }

        private static void HandleClaim(int fromClient, Packet packet)
        {
            var sequence = packet.ReadInt(true);
            if (!long.TryParse(packet.ReadString(true), out var requestNonce) || snapshot == null || requestNonce != snapshot.SessionNonce || !TryResolveSteamId(fromClient, out var claimantSteamId))
            {
                return;
            }

            TryClaim(claimantSteamId, sequence, requestNonce, localHost: false);
        }

        private static void TryClaim(ulong steamId, long sequence, long requestNonce, bool localHost)
        {
            if (snapshot == null)
            {
                return;
            }

            var isMember = localHost || TryResolveClientId(steamId, out var _);
            var firstPosition = MuckPackLobbyAvatarRuntime.TryGetLobbyPosition(steamId, out var claimantPosition);
            var distance = firstPosition ? Vector3.Distance(claimantPosition, snapshot.Position) : float.PositiveInfinity;
            var previousSequence = LastClaimSequences.TryGetValue(steamId, out var last) ? last : 0;
            if (!MuckPackLobbyChestPolicy.ValidateClaim(
                isMember,
                Lifecycle.ClaimsOpen && LobbyVisuals.Instance != null,
                snapshot.State == MuckPackLobbyChestState.Available,
                distance,
                requestedNonce: requestNonce,
                currentNonce: snapshot.SessionNonce,
                previousSequence: previousSequence,
                requestSequence: sequence))
            {
                MuckPackRuntime.LogWarning("Rejected lobby chest claim: member=" + isMember + ", claimsOpen=" + Lifecycle.ClaimsOpen + ", visuals=" + (LobbyVisuals.Instance != null) + ", available=" + (snapshot.State == MuckPackLobbyChestState.Available) + ", hasPosition=" + firstPosition + ", distance=" + distance.ToString("0.00") + ", nonce=" + snapshot.SessionNonce + ", previousSequence=" + previousSequence + ", requestSequence=" + sequence + ".");
                BroadcastSnapshot();
                return;
            }

            LastClaimSequences[steamId] = sequence;
            var reward = ChooseReward();
            if (!MuckPackLobbyChestPolicy.TryClaim(snapshot, steamId, sequence, reward, out snapshot))
            {
                MuckPackRuntime.LogWarning("Lobby chest claim could not choose a validated reward.");
                return;
            }

            MuckPackRuntime.LogInfo("Accepted lobby chest claim from Steam ID " + steamId + " for " + reward + ".");
            pendingGrantNonce = snapshot.SessionNonce;
            rewardAcknowledged = false;
            ApplySnapshot(snapshot);
            BroadcastSnapshot();
        }

        private static void HandleSnapshotRequest(int fromClient, Packet packet)
        {
            if (snapshot == null || !TryResolveSteamId(fromClient, out var _))
            {
                return;
            }
            Session.SendPacketToClient(fromClient, SnapshotPacket, SnapshotData(snapshot));
        }

        private static void HandleSnapshot(Packet packet)
        {
            var next = ReadSnapshot(packet);
            if (next == null || snapshot != null && next.SessionNonce < snapshot.SessionNonce)
            {
                return;
            }
            snapshot = next;
            ApplySnapshot(next);
        }

        private static void BroadcastSnapshot()
        {
            if (snapshot != null)
            {
                Session.SendPacketToAllClients(SnapshotPacket, SnapshotData(snapshot));
            }
        }

        private static void ApplySnapshot(MuckPackLobbyChestSnapshot value)
        {
            if (LobbyVisuals.Instance == null)
            {
                return;
            }

            if (sceneChestObject == null)
            {
                TryBindSceneChest(value.Position, clientPositionMatch: !MuckPackLobbyUi.IsLobbyHost());
            }
            if (sceneChestObject != null && value.State == MuckPackLobbyChestState.Consumed)
            {
                MuckPackLobbySceneChestPresentation.PlayClaimedStateOnce(value.PowerupName);
            }
        }


        private static void TickSceneChestBindingAndInput()
        {
            if (LobbyVisuals.Instance == null || !Lifecycle.ClaimsOpen)
            {
                return;
            }

            if (sceneChestObject == null && sceneBindingAttempts < MaximumSceneBindingAttempts && Time.unscaledTime >= nextSceneBindingAttempt)
            {
                sceneBindingAttempts++;
                nextSceneBindingAttempt = Time.unscaledTime + SceneBindingRetrySeconds;
                if (MuckPackLobbyUi.IsLobbyHost() && snapshot == null)
                {
                    TryCreateHostSceneChestSnapshot();
                }
                else if (snapshot != null)
                {
                    TryBindSceneChest(snapshot.Position, clientPositionMatch: !MuckPackLobbyUi.IsLobbyHost());
                    if (sceneChestObject != null && snapshot.State == MuckPackLobbyChestState.Consumed)
                    {
                        MuckPackLobbySceneChestPresentation.PlayClaimedStateOnce(snapshot.PowerupName);
                    }
                }
                else if (!MuckPackLobbyUi.IsLobbyHost())
                {
                    Session.SendPacketToServer(RequestSnapshotPacket, new Data { });
                }
            }

            var firstDistancePosition = MuckPackLobbyAvatarRuntime.TryGetLocalLobbyPosition(out var local);
            var localDistance = firstDistancePosition && sceneChestObject != null
                ? Vector3.Distance(local, snapshot?.Position ?? sceneChestObject.transform.position)
                : float.PositiveInfinity;
            var interact = Input.GetKeyDown(KeyCode.E);
            if (interact && sceneChestObject != null)
            {
                MuckPackRuntime.LogInfo("Lobby chest E input: distance=" + localDistance.ToString("0.00") + ", hasPosition=" + firstDistancePosition + ", available=" + (snapshot != null && snapshot.State == MuckPackLobbyChestState.Available) + ", claimsOpen=" + Lifecycle.ClaimsOpen + ".");
            }
            if (MuckPackLobbyChestPolicy.ShouldProcessLocalChestInput(sceneChestObject != null, snapshot != null && snapshot.State == MuckPackLobbyChestState.Available, Lifecycle.ClaimsOpen, MuckPackLobbyAvatarRuntime.IsTextInputFocused(), localDistance, interact))
            {
                RequestClaim();
            }
        }

        private static void TryCreateHostSceneChestSnapshot()
        {
            if (!TryBindSceneChest(Vector3.zero, clientPositionMatch: false) || sceneChestObject == null)
            {
                return;
            }
            snapshot = MuckPackLobbyChestSnapshot.CreateAvailable(Math.Max(1L, DateTime.UtcNow.Ticks & long.MaxValue), sceneChestPosition);
            BroadcastSnapshot();
        }

        private static bool TryBindSceneChest(Vector3 expectedPosition, bool clientPositionMatch)
        {
            var bindings = DiscoverSceneChestBindings();
            IReadOnlyList<SceneChestBinding> considered = clientPositionMatch
                ? bindings.Where(binding => Vector3.Distance(GetInteractionAnchor(binding.GameObject, binding.Candidate.Position), expectedPosition) <= ClientBindingPositionTolerance).ToArray()
                : bindings;
            if (!MuckPackLobbyChestPolicy.TryChooseSceneChest(
                considered.Select(binding => binding.Candidate).ToArray(),
                out var selected))
            {
                LogDiscoveryFailure(bindings, expectedPosition, clientPositionMatch);
                return false;
            }

            var selectedBinding = considered.FirstOrDefault(binding => string.Equals(binding.Candidate.HierarchyPath, selected.HierarchyPath, StringComparison.Ordinal));
            if (selectedBinding == null || selectedBinding.GameObject == null)
            {
                LogDiscoveryFailure(bindings, expectedPosition, clientPositionMatch);
                return false;
            }

            sceneChestObject = selectedBinding.GameObject;
            sceneChestPosition = GetInteractionAnchor(sceneChestObject, selected.Position);
            MuckPackLobbySceneChestPresentation.Bind(sceneChestObject);
            MuckPackRuntime.LogInfo("Bound lobby powerup chest to " + selected.HierarchyPath + " at " + selected.Position + " using " + MuckPackLobbySceneChestPresentation.BindingDescription + ".");
            MuckPackLobbySceneChestPresentation.PlayInitialClosedState();
            sceneBindingAttempts = 0;
            nextSceneBindingAttempt = 0f;
            discoveryFailureLogged = false;
            return true;
        }


        private static List<SceneChestBinding> DiscoverSceneChestBindings()
        {
            var bindings = new List<SceneChestBinding>();
            if (LobbyVisuals.Instance == null)
            {
                return bindings;
            }

            var visualScene = LobbyVisuals.Instance.gameObject.scene;
            var firstLocalPosition = MuckPackLobbyAvatarRuntime.TryGetLocalLobbyPosition(out var localPosition);
            var referencePosition = firstLocalPosition ? localPosition : Vector3.zero;
            foreach (var transform in Object.FindObjectsOfType<Transform>())
            {
                if (transform == null || transform.gameObject == null || transform.gameObject.scene != visualScene || transform.GetComponentInParent<Canvas>() != null || IsLobbyAvatarTransform(transform) || transform.name.StartsWith("KittysMuck_", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var hierarchyPath = BuildHierarchyPath(transform);
                var hasChestComponent = transform.GetComponent<ChestSfx>() != null || transform.GetComponent<ChestInteract>() != null;
                var directNameMatch = ContainsDirectChestNameEvidence(transform, hierarchyPath);
                if (!directNameMatch && !hasChestComponent)
                {
                    continue;
                }

                var renderers = transform.GetComponentsInChildren<Renderer>(true);
                var colliders = transform.GetComponentsInChildren<Collider>(true);
                var hasAnimation = HasChestAnimationEvidence(transform);
                var measuredPosition = GetCandidatePosition(transform, renderers);
                var positionMatch = Vector3.Distance(referencePosition, measuredPosition) < 38f;
                var separatedFromPlayers = IsSeparatedFromLobbyPlayers(measuredPosition);
                var candidate = new MuckPackLobbySceneChestCandidate(
                    hierarchyPath,
                    measuredPosition,
                    directNameMatch,
                    hasChestComponent,
                    hasAnimation,
                    renderers.Length > 0,
                    colliders.Length > 0,
                    positionMatch,
                    separatedFromPlayers);
                bindings.Add(new SceneChestBinding(candidate, transform.gameObject));
            }
            return bindings;
        }

        private static bool IsLobbyAvatarTransform(Transform transform)
        {
            var players = LobbyVisuals.Instance != null ? LobbyVisuals.Instance.lobbyPlayers : null;
            if (players == null)
            {
                return false;
            }
            foreach (var player in players)
            {
                if (player != null && (transform == player.transform || transform.IsChildOf(player.transform)))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsSeparatedFromLobbyPlayers(Vector3 position)
        {
            var players = LobbyVisuals.Instance != null ? LobbyVisuals.Instance.lobbyPlayers : null;
            if (players == null)
            {
                return true;
            }
            foreach (var player in players)
            {
                if (player != null && player.activeInHierarchy && Vector3.Distance(player.transform.position, position) < 4f)
                {
                    return false;
                }
            }
            return true;
        }

        private static bool HasChestAnimationEvidence(Transform transform)
        {
            var animator = transform.GetComponentInChildren<Animator>(true);
            if (animator != null && animator.parameters.Any(parameter => ContainsPresentationName(parameter.name)))
            {
                return true;
            }

            var animation = transform.GetComponentInChildren<Animation>(true);
            if (animation != null)
            {
                foreach (AnimationState state in animation)
                {
                    if (ContainsPresentationName(state.name))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool ContainsPresentationName(string value)
        {
            var normalized = (value ?? string.Empty).ToLowerInvariant();
            return normalized.Contains("open") || normalized.Contains("close") || normalized.Contains("chest");
        }

        private static bool ContainsDirectChestNameEvidence(Transform transform, string hierarchyPath)
        {
            if ((hierarchyPath ?? string.Empty).IndexOf("chest", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            foreach (var renderer in transform.GetComponents<Renderer>())
            {
                if (renderer != null && renderer.name.IndexOf("chest", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
                var filter = renderer != null ? renderer.GetComponent<MeshFilter>() : null;
                if (filter?.sharedMesh != null && filter.sharedMesh.name.IndexOf("chest", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }


        private static Vector3 GetCandidatePosition(Transform transform, Renderer[] renderers)
        {
            if (renderers != null && renderers.Length > 0)
            {
                var bounds = renderers[0].bounds;
                for (var i = 1; i < renderers.Length; i++)
                {
                    bounds.Encapsulate(renderers[i].bounds);
                }
                // Use the ground footprint, not the visual mesh center.
                return new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
            }
            return transform.position;
        }

        private static Vector3 GetInteractionAnchor(GameObject chest, Vector3 fallback)
        {
            if (chest == null)
            {
                return fallback;
            }

            var interactTransform = chest
                .GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(child => child != null && (string.Equals(child.name, "Interract", StringComparison.OrdinalIgnoreCase) || string.Equals(child.name, "Interact", StringComparison.OrdinalIgnoreCase)));

            if (interactTransform == null)
            {
                return fallback;
            }

            var collider = interactTransform.GetComponent<Collider>() ?? interactTransform.GetComponentInChildren<Collider>(true);
            if (collider == null)
            {
                return interactTransform.position;
            }

            // Target the physical interaction area, not the collider pivot.
            var bounds = collider.bounds;
            return new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
        }



        private static string BuildHierarchyPath(Transform transform)
        {
            var path = transform.name;
            var parent = transform.parent;
            while (parent != null)
            {
                path = parent.name + "/" + path;
                parent = parent.parent;
            }
            return path;
        }

        private static void LogDiscoveryFailure(IReadOnlyList<SceneChestBinding> bindings, Vector3 expectedPosition, bool clientPositionMatch)
        {
            if (discoveryFailureLogged || sceneBindingAttempts < MaximumSceneBindingAttempts)
            {
                return;
            }
            discoveryFailureLogged = true;
            var candidates = string.Join("; ", bindings.Select(binding => binding.Candidate.HierarchyPath + " score=" + MuckPackLobbyChestPolicy.ScoreSceneChestCandidate(binding.Candidate) + " pos=" + binding.Candidate.Position));
            Debug.LogWarning("[Kitty's Muck] Lobby scene chest discovery failed" + (clientPositionMatch ? " near " + expectedPosition : string.Empty) + ". Candidates: " + candidates);
        }

        private static string ChooseReward()
        {
            var available = ItemManager.Instance != null
                ? MuckPackLobbyChestPolicy.CommonPowerupAllowlist.Where(name => ItemManager.Instance.stringToPowerupId != null && ItemManager.Instance.stringToPowerupId.ContainsKey(name)).ToArray()
                : new string[0];
            return available.Length == 0 ? string.Empty : available[UnityEngine.Random.Range(0, available.Length)];
        }

        private static void SendPendingReward()
        {
            if (snapshot == null || snapshot.State != MuckPackLobbyChestState.Consumed || pendingGrantNonce <= 0 || rewardAcknowledged || MuckPackCheckpointRuntime.IsContinuing)
            {
                return;
            }

            var local = MuckPackLobbyAvatarRuntime.GetLocalSteamIdValue();
            if (snapshot.WinnerSteamId == local)
            {
                if (ApplyReward(pendingGrantNonce, snapshot.WinnerSteamId, snapshot.PowerupName))
                {
                    rewardAcknowledged = true;
                }
                return;
            }

            if (TryResolveClientId(snapshot.WinnerSteamId, out var clientId))
            {
                Session.SendPacketToClient(clientId, RewardPacket, new Data
                {
                    strings = new[] { pendingGrantNonce.ToString(), snapshot.WinnerSteamId.ToString(), snapshot.PowerupName }
                });
            }
        }

        private static void HandleReward(Packet packet)
        {
            if (!long.TryParse(packet.ReadString(true), out var grantNonce) || !ulong.TryParse(packet.ReadString(true), out var winner))
            {
                return;
            }
            var powerup = packet.ReadString(true);
            if (!ApplyReward(grantNonce, winner, powerup))
            {
                return;
            }
            Session.SendPacketToServer(RewardAckPacket, new Data
            {
                strings = new[] { grantNonce.ToString() }
            });
        }

        private static bool ApplyReward(long grantNonce, ulong winner, string powerup)
        {
            var local = MuckPackLobbyAvatarRuntime.GetLocalSteamIdValue();
            if (MuckPackLobbyChestPolicy.IsAppliedRewardRetry(grantNonce, lastAppliedGrantNonce, local, winner))
            {
                return true;
            }

            if (!MuckPackLobbyChestPolicy.ShouldApplyReward(grantNonce, lastAppliedGrantNonce, local, winner) || !MuckPackCheckpointRuntime.TryGrantLocalPowerup(powerup))
            {
                return false;
            }
            lastAppliedGrantNonce = grantNonce;
            MuckPackRuntime.LogInfo("Applied lobby chest reward " + powerup + " for Steam ID " + winner + ".");
            return true;
        }

        private static void HandleRewardAck(int fromClient, Packet packet)
        {
            if (!long.TryParse(packet.ReadString(true), out var grantNonce) || snapshot == null || grantNonce != pendingGrantNonce || !TryResolveSteamId(fromClient, out var steamId) || steamId != snapshot.WinnerSteamId)
            {
                return;
            }
            rewardAcknowledged = true;
        }

        private static Data SnapshotData(MuckPackLobbyChestSnapshot value) => new()
        {
            ints = new[] { (int)value.State, checked((int)value.ClaimSequence), Mathf.RoundToInt(value.Position.x * 100f), Mathf.RoundToInt(value.Position.y * 100f), Mathf.RoundToInt(value.Position.z * 100f) },
            strings = new[] { value.SessionNonce.ToString(), value.WinnerSteamId.ToString(), value.PowerupName }
        };

        private static MuckPackLobbyChestSnapshot ReadSnapshot(Packet packet)
        {
            var state = (MuckPackLobbyChestState)packet.ReadInt(true);
            var sequence = packet.ReadInt(true);
            var position = new Vector3(packet.ReadInt(true) / 100f, packet.ReadInt(true) / 100f, packet.ReadInt(true) / 100f);
            if (!Enum.IsDefined(typeof(MuckPackLobbyChestState), state) || !long.TryParse(packet.ReadString(true), out var nonce) || !ulong.TryParse(packet.ReadString(true), out var winner))
            {
                return null;
            }
            var powerup = packet.ReadString(true);
            return new MuckPackLobbyChestSnapshot(nonce, state, winner, powerup, sequence, position);
        }

        private static bool TryResolveSteamId(int clientId, out ulong steamId)
        {
            steamId = 0;
            if (Server.clients == null || !Server.clients.TryGetValue(clientId, out var client) || client?.player == null)
            {
                return false;
            }
            steamId = client.player.steamId.Value;
            // The connection must also be the connection SteamLobby says
            // owns that SteamID.
            return TryResolveClientId(steamId, out var boundClientId) && boundClientId == clientId;
        }

        private static bool TryResolveClientId(ulong steamId, out int clientId)
        {
            clientId = -1;
            return steamId != 0 && SteamLobby.steamIdToClientId != null && SteamLobby.steamIdToClientId.TryGetValue(steamId, out clientId);
        }

        private static void ClearSceneChestBinding()
        {
            MuckPackLobbySceneChestPresentation.RestoreAndClear();
            sceneChestObject = null;
            sceneChestPosition = Vector3.zero;
            sceneBindingAttempts = 0;
            nextSceneBindingAttempt = 0f;
            discoveryFailureLogged = false;
        }

        private sealed class SceneChestBinding
        {
            public SceneChestBinding(MuckPackLobbySceneChestCandidate candidate, GameObject gameObject)
            {
                Candidate = candidate;
                GameObject = gameObject;
            }

            public MuckPackLobbySceneChestCandidate Candidate { get; }
            public GameObject GameObject { get; }
        }
    }
}
