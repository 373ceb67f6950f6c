/*
 * Lets every player in the lobby walk their own avatar and choose four palette color indices, and
 * keeps both in sync through the host. A hidden controller object calls Tick each frame: the local
 * avatar moves from keyboard input and stays within a radius of its starting spot, and its
 * position goes out every 0.08 seconds. The host broadcasts positions directly. A client sends
 * them to the host, which clamps them and relays them, and the other clients then ease their
 * avatars toward the relayed targets. Color changes follow the same route: the host checks the
 * lobby id, the roster epoch and a rising request id, then broadcasts with a revision number that
 * the receivers' PaletteRoster accepts or rejects. All state sits in static dictionaries keyed by
 * Steam id. The Bind methods must register the packet handlers before any traffic,
 * EnsureLobbyRuntime sets things up while lobby visuals exist, and Cleanup or RemovePlayer tear it
 * down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MuckExpansionPack.Networking;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace MuckExpansionPack
{
    internal static class MuckPackLobbyAvatarRuntime
    {
        /// <summary>
        /// Session ids and packet names shared with MuckPackPacketBinding. Clients receive on the
        /// client pair, and the host receives on the server pair.
        /// </summary>
        private const string ClientSessionId = "muck.expansionpack.lobbyavatar.client";
        private const string ServerSessionId = "muck.expansionpack.lobbyavatar.server";
        private const string ClientPacketName = "ClientHandleLobbyAvatar";
        private const string ServerPacketName = "ServerHandleLobbyAvatar";
        /// <summary>
        /// The first int of every payload selects one of these three message kinds, and both
        /// handlers branch on it.
        /// </summary>
        private const int PositionMessage = 1;
        private const int ColorMessage = 2;
        private const int ColorEpochMessage = 3;

        private static readonly MuckPackPaletteRoster PaletteRoster = new MuckPackPaletteRoster();
        /// <summary>
        /// Holds the dictionary that PaletteRoster.Slots returns when the type initializes.
        /// ResolveSteamId reads it as its first lookup from player id to Steam id.
        /// </summary>
        private static readonly Dictionary<int, ulong> PlayerIdentities = PaletteRoster.Slots;
        /// <summary>
        /// Roster epoch that the host stamps on color broadcasts. It starts from the current UTC
        /// ticks and is only ever raised with Math.Max(epoch + 1, now), so it keeps rising even if
        /// the clock steps back.
        /// </summary>
        private static long hostRosterEpoch = DateTime.UtcNow.Ticks;
        /// <summary>
        /// Revision counter for host color broadcasts within one epoch. It restarts at 0 whenever
        /// the epoch is bumped, and each broadcast pre-increments it, so the first broadcast in an
        /// epoch carries revision 1.
        /// </summary>
        private static int hostColorRevision;
        /// <summary>
        /// Lobby id that the roster state belongs to. Zero means no lobby is bound yet, and
        /// incoming color and epoch packets must match it.
        /// </summary>
        private static ulong activeLobbyId;
        /// <summary>
        /// Host-side record of the last color request id seen from each sender. Packets with an id
        /// equal to or lower than it are dropped.
        /// </summary>
        private static readonly Dictionary<ulong, int> ColorRequests = new Dictionary<ulong, int>();
        /// <summary>
        /// Client-side request id. It is pre-incremented on each color send, so each request
        /// carries a strictly higher id than the one before.
        /// </summary>
        private static int localColorRequestRevision;
        private static GameObject controllerObject;
        private static GameObject colorPanel;
        private static GameObject colorButton;
        /// <summary>
        /// Vertical state of the local avatar only. Remote avatars are driven by RemoteMotions
        /// instead.
        /// </summary>
        private static float verticalVelocity;
        private static bool grounded;
        private static float nextSend;
        private static readonly Session ClientSession = new Session(ClientSessionId);
        private static readonly Session ServerSession = new Session(ServerSessionId);
        /// <summary>
        /// Each avatar's first active position, recorded once per Steam id. Movement radius and the
        /// host-side clamping are measured from it.
        /// </summary>
        private static readonly Dictionary<ulong, Vector3> HomePositions = new Dictionary<ulong, Vector3>();
        private static readonly Dictionary<ulong, int[]> Colors = new Dictionary<ulong, int[]>();
        /// <summary>
        /// Steam ids whose colors came from their owner or from the host. Only these are painted
        /// and relayed, and entries in Colors without confirmation stay unused.
        /// </summary>
        private static readonly HashSet<ulong> ConfirmedColors = new HashSet<ulong>();
        private static readonly Dictionary<ulong, AvatarMaterials> MaterialCache = new Dictionary<ulong, AvatarMaterials>();
        private static readonly Dictionary<ulong, float> FootOffsets = new Dictionary<ulong, float>();
        /// <summary>
        /// Host-side memory of the last clamped position and the time it arrived for each sender.
        /// Both feed ClampRequestedPosition.
        /// </summary>
        private static readonly Dictionary<ulong, Vector3> LastAcceptedPositions = new Dictionary<ulong, Vector3>();
        private static readonly Dictionary<ulong, float> LastPositionTimes = new Dictionary<ulong, float>();
        private static readonly Dictionary<ulong, RemoteMotionTarget> RemoteMotions = new Dictionary<ulong, RemoteMotionTarget>();
        /// <summary>
        /// Last jump flag for each Animator instance id. Animate uses it to fire jump triggers only
        /// when the flag turns on.
        /// </summary>
        private static readonly Dictionary<int, bool> AnimatorJumpStates = new Dictionary<int, bool>();
        /// <summary>
        /// Reads zero when there is no SteamManager. The color handlers reject zero, so no color
        /// packets are accepted outside a lobby.
        /// </summary>
        internal static ulong CurrentLobbyId => SteamManager.Instance != null
            ? SteamManager.Instance.currentLobby.Id.Value
            : 0;

        public static void BindClientPackets()
        {
            // Client side: listen on the client session and also map the server packet name so
            // SendPosition and SendLocalColors can send to the host.
            MuckPackPacketBinding.BindClient(ClientSession, ClientPacketName, HandleClientMessage);
            MuckPackPacketBinding.EnsureSendMapping(ServerSession, ServerPacketName);
        }

        public static void BindServerPackets()
        {
            MuckPackPacketBinding.BindServer(ServerSession, ServerPacketName, HandleServerMessage);
        }

        /// <summary>
        /// Runs while lobby visuals exist. It can be called again safely: the controller and UI are
        /// created only once, and home positions are recorded only once per id.
        /// </summary>
        public static void EnsureLobbyRuntime()
        {
            if (LobbyVisuals.Instance == null) return;
            // Entering a different lobby clears the roster and starts a fresh epoch at revision 0,
            // so packets from the previous lobby's epoch no longer match.
            if (CurrentLobbyId != 0 && activeLobbyId != CurrentLobbyId)
            {
                activeLobbyId = CurrentLobbyId;
                PaletteRoster.Reset();
                hostRosterEpoch = Math.Max(hostRosterEpoch + 1, DateTime.UtcNow.Ticks);
                hostColorRevision = 0;
            }
            if (controllerObject == null)
            {
                controllerObject = new GameObject("MuckExpansionPack_LobbyAvatarController");
                controllerObject.AddComponent<LobbyAvatarController>();
            }
            CacheLobbyAvatars();
            var localId = GetLocalSteamId();
            if (localId != 0)
            {
                // Makes sure the local player has a normalized color entry, all zeros by default,
                // and counts it as confirmed without waiting for the host.
                GetColors(localId);
                ConfirmedColors.Add(localId);
            }
            CreateColorUi();
            ApplyAllLobbyColors();
            SendLocalColors();
            // The host re-announces every relay-eligible player that has a visible avatar, sending
            // the colors and then the current pose with speed 0 and grounded, so players who join
            // late see everyone.
            if (MuckPackLobbyUi.IsLobbyHost())
            {
                var playerIds = Colors.Keys.ToArray();
                foreach (var id in playerIds)
                {
                    if (!MuckPackLobbyAvatarPolicy.ShouldRelayColor(id == localId, ConfirmedColors.Contains(id))) continue;
                    if (FindLobbyAvatar(id) == null) continue;
                    BroadcastColors(id, GetColors(id));
                    var avatar = FindLobbyAvatar(id);
                    if (avatar != null)
                        BroadcastPosition(id, avatar.transform.position, avatar.transform.eulerAngles.y,
                            new MuckPackLobbyMotion(0f, true, false));
                }
            }
        }

        /// <summary>
        /// Destroys the objects this runtime created and restores every cached avatar material to
        /// its original color before the cache is emptied. Colors, confirmations, request ids and
        /// the roster stay as they are.
        /// </summary>
        public static void Cleanup()
        {
            if (controllerObject != null) UnityEngine.Object.Destroy(controllerObject);
            if (colorPanel != null) UnityEngine.Object.Destroy(colorPanel);
            if (colorButton != null) UnityEngine.Object.Destroy(colorButton);
            controllerObject = null;
            colorPanel = null;
            colorButton = null;
            foreach (var materials in MaterialCache.Values) materials.Restore();
            MaterialCache.Clear();
            HomePositions.Clear();
            FootOffsets.Clear();
            LastAcceptedPositions.Clear();
            LastPositionTimes.Clear();
            RemoteMotions.Clear();
            AnimatorJumpStates.Clear();
            verticalVelocity = 0f;
        }

        /// <summary>
        /// Keeps only the local player's colors. Setting activeLobbyId to 0 makes the next
        /// EnsureLobbyRuntime in a lobby treat it as new and bump the epoch. Cached materials are
        /// restored but stay in the cache.
        /// </summary>
        public static void ResetLobbySessionColors()
        {
            foreach (var materials in MaterialCache.Values) materials.Restore();
            PaletteRoster.Reset();
            activeLobbyId = 0;
            ColorRequests.Clear();
            var localId = GetLocalSteamId();
            foreach (var id in Colors.Keys.Where(id => id != localId).ToArray())
            {
                Colors.Remove(id);
                ConfirmedColors.Remove(id);
            }
        }

        /// <summary>
        /// Drops every per-player entry for a departing Steam id, restoring its lobby avatar's
        /// materials first so the avatar does not keep the custom tint.
        /// </summary>
        public static void RemovePlayer(ulong steamId)
        {
            if (MaterialCache.TryGetValue(steamId, out var materials)) materials.Restore();
            PaletteRoster.Remove(steamId);
            ColorRequests.Remove(steamId);
            Colors.Remove(steamId);
            ConfirmedColors.Remove(steamId);
            MaterialCache.Remove(steamId);
            HomePositions.Remove(steamId);
            FootOffsets.Remove(steamId);
            LastAcceptedPositions.Remove(steamId);
            LastPositionTimes.Remove(steamId);
            RemoteMotions.Remove(steamId);
        }

        /// <summary>
        /// Paints an in-game player. Channel 0 of the color set also becomes PlayerManager.color,
        /// taken from the first palette with the index clamped into range.
        /// </summary>
        public static void ApplyGameplayColors(int playerId, PlayerManager player)
        {
            if (player == null) return;
            var steamId = ResolveSteamId(playerId);
            if (steamId == 0) return;
            // Remote players without confirmed colors keep their default look. The local player
            // always counts as owned.
            if (!TryGetOwnedColors(steamId, out var colors))
                return;
            player.color = Palettes[0][MuckPackLobbyAvatarPolicy.ClampPaletteIndex(colors[0], Palettes[0].Length)];
            ApplyColorsToObject(steamId, player.gameObject, colors, false);
        }

        /// <summary>
        /// Copies each confirmed channel-0 color onto the server's player records. Clients whose
        /// colors are unknown are skipped.
        /// </summary>
        public static void ApplyColorsToServerPlayers()
        {
            if (Server.clients == null) return;
            foreach (var client in Server.clients.Values)
            {
                if (client?.player == null) continue;
                if (!TryGetOwnedColors(client.player.steamId.Value, out var colors)) continue;
                client.player.color = Palettes[0][MuckPackLobbyAvatarPolicy.ClampPaletteIndex(colors[0], Palettes[0].Length)];
            }
        }

        /// <summary>
        /// At the handoff to gameplay, the host starts a new epoch with an empty roster and
        /// rebroadcasts every confirmed color set, so the revisions begin again at 1 under the new
        /// epoch.
        /// </summary>
        public static void PrepareGameplayColors()
        {
            ApplyColorsToServerPlayers();
            if (!MuckPackLobbyUi.IsLobbyHost()) return;
            hostRosterEpoch = Math.Max(hostRosterEpoch + 1, DateTime.UtcNow.Ticks);
            hostColorRevision = 0;
            PaletteRoster.Reset();
            foreach (var id in Colors.Keys.ToArray())
            {
                if (ConfirmedColors.Contains(id)) BroadcastColors(id, GetColors(id));
            }
        }

        /// <summary>
        /// Paints the player now and attaches one GameplayColorApplier, reusing an existing one,
        /// which repaints every 0.5 seconds. The local player also re-announces their colors.
        /// </summary>
        public static void QueueGameplayColors(int playerId, PlayerManager player)
        {
            if (player == null) return;
            ApplyGameplayColors(playerId, player);
            var applier = player.GetComponent<GameplayColorApplier>() ?? player.gameObject.AddComponent<GameplayColorApplier>();
            applier.Initialize(playerId);
            if (LocalClient.instance != null && playerId == LocalClient.instance.myId) SendLocalColors();
        }

        /// <summary>
        /// Runs once per frame through LobbyAvatarController. It refreshes home positions, moves
        /// remote avatars toward their targets, then moves the local avatar unless a text field has
        /// focus.
        /// </summary>
        private static void Tick()
        {
            CacheLobbyAvatars();
            if (LobbyVisuals.Instance == null) return;
            ApplyRemoteMotion();
            var steamId = GetLocalSteamId();
            var avatar = FindLobbyAvatar(steamId);
            if (avatar == null || IsTextInputFocused()) return;

            var axis = new Vector2(Input.GetAxisRaw("Horizontal"), Input.GetAxisRaw("Vertical"));
            // Diagonal input such as (1,1) has a length of about 1.41 and is normalized to length
            // 1, so diagonal movement is not faster.
            if (axis.sqrMagnitude > 1f) axis.Normalize();
            var camera = Camera.main;
            // Movement is relative to the camera, flattened onto the ground plane. Without a main
            // camera the world axes are used.
            var forward = camera != null
                ? Vector3.ProjectOnPlane(camera.transform.forward, Vector3.up).normalized
                : Vector3.forward;
            var right = camera != null
                ? Vector3.ProjectOnPlane(camera.transform.right, Vector3.up).normalized
                : Vector3.right;
            var movement = forward * axis.y + right * axis.x;
            var origin = avatar.transform.position;
            var home = HomePositions.TryGetValue(steamId, out var storedHome) ? storedHome : origin;
            // Moves 7 units per second on unscaled time, so a paused or slowed timescale does not
            // freeze lobby movement.
            var desired = origin + movement * 7f * Time.unscaledDeltaTime;
            var flatOffset = Vector3.ProjectOnPlane(desired - home, Vector3.up);
            var maxRadius = GetMovementRadius(home);
            // Keeps the avatar on a horizontal circle around home. With radius 38, a flat offset
            // of 40 is pulled back to 38 in the same direction, and the height stays at origin.y.
            if (flatOffset.magnitude > maxRadius)
                desired = home + flatOffset.normalized * maxRadius + Vector3.up * (origin.y - home.y);
            var footOffset = GetFootOffset(steamId, avatar);
            // Casts down for the floor under the target spot, falling back to home.y minus the
            // foot offset. The policy turns this and the foot offset into the root height that
            // acts as the floor below.
            var homeGround = MuckPackLobbyAvatarPolicy.GroundedRootY(FindGroundY(avatar, desired, home.y - footOffset), footOffset);
            grounded = MuckPackLobbyAvatarPolicy.IsGrounded(origin.y, homeGround, verticalVelocity);
            if (grounded)
            {
                origin.y = homeGround;
                // With gravity 19, the launch speed 10.6066017 reaches its peak at about 2.96
                // units, because 112.5 / 38 ≈ 2.96. The jump only starts on the frame Space is
                // pressed while grounded.
                verticalVelocity = Input.GetKeyDown(KeyCode.Space) ? 10.6066017f : 0f;
            }
            else
            {
                verticalVelocity -= 19f * Time.unscaledDeltaTime;
            }
            // Integrates the vertical speed, but never lets the root drop below the floor height.
            desired.y = Mathf.Max(homeGround, origin.y + verticalVelocity * Time.unscaledDeltaTime);
            avatar.transform.position = desired;
            if (movement.sqrMagnitude > 0.01f)
                avatar.transform.rotation = Quaternion.Slerp(avatar.transform.rotation, Quaternion.LookRotation(movement), Time.unscaledDeltaTime * 12f);

            // The same SanitizeMotion call that the receivers use, so local animation and relayed
            // animation see the same values. Jumping means airborne and still rising.
            var motion = MuckPackLobbyAvatarPolicy.SanitizeMotion(
                movement.magnitude,
                grounded,
                !grounded && verticalVelocity > 0f);
            Animate(avatar, motion.Speed, motion.Grounded, motion.Jumping);
            // Position is sent about 12.5 times per second. The host broadcasts its own pose
            // directly, and clients route theirs through the host to be clamped.
            if (Time.unscaledTime >= nextSend)
            {
                nextSend = Time.unscaledTime + 0.08f;
                if (MuckPackLobbyUi.IsLobbyHost())
                    BroadcastPosition(steamId, desired, avatar.transform.eulerAngles.y, motion);
                else
                    SendPosition(desired, avatar.transform.eulerAngles.y, motion);
            }
        }

        /// <summary>
        /// Records a home only for avatars that are active and whose name entry has a nonzero Steam
        /// id. Only the first sighting is kept, so later movement does not shift the home.
        /// </summary>
        private static void CacheLobbyAvatars()
        {
            var visuals = LobbyVisuals.Instance;
            if (visuals?.lobbyPlayers == null || visuals.lobbyPlayerNames == null) return;
            for (var i = 0; i < visuals.lobbyPlayers.Length && i < visuals.lobbyPlayerNames.Length; i++)
            {
                var avatar = visuals.lobbyPlayers[i];
                var steamId = visuals.lobbyPlayerNames[i] != null ? visuals.lobbyPlayerNames[i].steamId.Value : 0UL;
                if (avatar != null && avatar.activeInHierarchy && steamId != 0 && !HomePositions.ContainsKey(steamId))
                    HomePositions[steamId] = avatar.transform.position;
            }
        }

        /// <summary>
        /// Pairs lobbyPlayers with lobbyPlayerNames by index, scanning up to the shorter of the two
        /// arrays. Returns null when the id is not shown.
        /// </summary>
        private static GameObject FindLobbyAvatar(ulong steamId)
        {
            var visuals = LobbyVisuals.Instance;
            if (visuals?.lobbyPlayers == null || visuals.lobbyPlayerNames == null) return null;
            for (var i = 0; i < visuals.lobbyPlayers.Length && i < visuals.lobbyPlayerNames.Length; i++)
            {
                if (visuals.lobbyPlayerNames[i] != null && visuals.lobbyPlayerNames[i].steamId.Value == steamId)
                    return visuals.lobbyPlayers[i];
            }
            return null;
        }

        private static float FindGroundY(GameObject avatar, Vector3 position, float fallback)
        {
            // The ray starts 12 units above the point and runs 30 units down, so it covers from 12
            // above to 18 below. Hits are sorted nearest first.
            var hits = Physics.RaycastAll(position + Vector3.up * 12f, Vector3.down, 30f)
                .OrderBy(hit => hit.distance);
            foreach (var hit in hits)
            {
                if (hit.collider == null) continue;
                // Skips the avatar's own colliders so the avatar does not stand on itself.
                if (hit.collider.transform.IsChildOf(avatar.transform) || hit.collider.gameObject == avatar) continue;
                return hit.point.y;
            }
            return fallback;
        }

        /// <summary>
        /// Distance from the avatar root down to its lowest solid collider, cached per Steam id
        /// until Cleanup or RemovePlayer clears it.
        /// </summary>
        private static float GetFootOffset(ulong steamId, GameObject avatar)
        {
            if (FootOffsets.TryGetValue(steamId, out var cached)) return cached;
            var lowest = float.PositiveInfinity;
            foreach (var collider in avatar.GetComponentsInChildren<Collider>(true))
            {
                if (collider != null && !collider.isTrigger) lowest = Mathf.Min(lowest, collider.bounds.min.y);
            }
            if (float.IsPositiveInfinity(lowest))
            {
                // With no solid colliders, falls back to renderer bounds and skips renderers whose
                // names suggest text, names or UI, since those could lower the estimate.
                foreach (var renderer in avatar.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer == null) continue;
                    var rendererName = renderer.name.ToLowerInvariant();
                    if (rendererName.Contains("text") || rendererName.Contains("name") || rendererName.Contains("ui")) continue;
                    lowest = Mathf.Min(lowest, renderer.bounds.min.y);
                }
            }
            // Uses 1.1 when nothing was found, then clamps to between 0.1 and 4. For example, a
            // root at y 5 with its lowest bound at y 0.2 gives 4.8, which clamps to 4.
            var offset = float.IsPositiveInfinity(lowest) ? 1.1f : avatar.transform.position.y - lowest;
            offset = Mathf.Clamp(offset, 0.1f, 4f);
            FootOffsets[steamId] = offset;
            return offset;
        }

        /// <summary>
        /// Without a chest snapshot the radius is 38. With one, the chest policy derives the radius
        /// from the home and the chest position, with 38 passed as the base.
        /// </summary>
        private static float GetMovementRadius(Vector3 home)
        {
            var chest = MuckPackLobbyChestRuntime.Snapshot;
            return chest != null
                ? MuckPackLobbyChestPolicy.CalculateRequiredMovementRadius(home, chest.Position, 38f)
                : 38f;
        }

        private static void Animate(GameObject avatar, float speed, bool isGrounded, bool isJumping)
        {
            // Sets only the parameters that the controller declares, so animators with different
            // parameter sets do not log missing-parameter warnings.
            var animator = avatar.GetComponentInChildren<Animator>();
            if (animator == null) return;
            var animatorId = animator.GetInstanceID();
            var wasJumping = AnimatorJumpStates.TryGetValue(animatorId, out var previous) && previous;
            foreach (var parameter in animator.parameters)
            {
                // Speed arrives as the input magnitude, between 0 and 1, and is scaled by the 7
                // units per second walk speed.
                if (parameter.name == "Speed") animator.SetFloat("Speed", speed * 7f);
                else if (parameter.name == "Grounded") animator.SetBool("Grounded", isGrounded);
                else if ((parameter.name == "Jumping" || parameter.name == "IsJumping" || parameter.name == "Jump")
                    && parameter.type == AnimatorControllerParameterType.Bool)
                    animator.SetBool(parameter.name, isJumping);
                else if ((parameter.name == "Jumping" || parameter.name == "IsJumping" || parameter.name == "Jump")
                    && parameter.type == AnimatorControllerParameterType.Trigger && isJumping && !wasJumping)
                    animator.SetTrigger(parameter.name);
            }
            AnimatorJumpStates[animatorId] = isJumping;
        }

        /// <summary>
        /// Searches the scene every call. Tick uses it to stop movement while the player is typing.
        /// </summary>
        public static bool IsTextInputFocused()
        {
            return UnityEngine.Object.FindObjectsOfType<TMP_InputField>().Any(input => input != null && input.isFocused);
        }

        public static bool IsMovementActive()
        {
            return LobbyVisuals.Instance != null && controllerObject != null;
        }

        /// <summary>
        /// Prefers the clamped position the host last accepted, which exists only on the host for
        /// remote senders, and otherwise uses the avatar's transform. Returns false with
        /// Vector3.zero when neither exists.
        /// </summary>
        public static bool TryGetLobbyPosition(ulong steamId, out Vector3 position)
        {
            if (LastAcceptedPositions.TryGetValue(steamId, out position)) return true;
            var avatar = FindLobbyAvatar(steamId);
            position = avatar != null ? avatar.transform.position : Vector3.zero;
            return avatar != null;
        }

        public static bool TryGetLocalLobbyPosition(out Vector3 position)
        {
            return TryGetLobbyPosition(GetLocalSteamId(), out position);
        }

        public static ulong GetLocalSteamIdValue()
        {
            return GetLocalSteamId();
        }

        /// <summary>
        /// Payload: the kind, then x, y, z, yaw and speed as hundredths, then the grounded and
        /// jumping flags. The string is left empty because the host identifies the sender from its
        /// own client table.
        /// </summary>
        private static void SendPosition(Vector3 position, float yaw, MuckPackLobbyMotion motion)
        {
            ServerSession.SendPacketToServer(ServerPacketName, new Data
            {
                ints = new[] { PositionMessage, Q(position.x), Q(position.y), Q(position.z), Q(yaw),
                    Q(motion.Speed), motion.Grounded ? 1 : 0, motion.Jumping ? 1 : 0 },
                strings = new[] { string.Empty }
            });
        }

        /// <summary>
        /// Marks the local player as confirmed. The host broadcasts directly, while a client sends
        /// a request with a new request id and a "lobby|epoch" context that the host checks.
        /// </summary>
        private static void SendLocalColors()
        {
            var localId = GetLocalSteamId();
            var colors = GetColors(localId);
            ConfirmedColors.Add(localId);
            if (MuckPackLobbyUi.IsLobbyHost())
            {
                BroadcastColors(localId, colors);
                return;
            }
            ServerSession.SendPacketToServer(ServerPacketName, new Data
            {
                ints = new[] { ColorMessage, colors[0], colors[1], colors[2], colors[3],
                    ++localColorRequestRevision },
                strings = new[] { CurrentLobbyId + "|" + PaletteRoster.Epoch }
            });
        }

        /// <summary>
        /// Host side. The fields are read in exactly the order SendPosition and SendLocalColors
        /// write them. The sender comes from the server's client table and not from the packet, and
        /// unknown clients are ignored.
        /// </summary>
        private static void HandleServerMessage(int fromClient, Packet packet)
        {
            var message = packet.ReadInt();
            var sender = ResolveServerSteamId(fromClient);
            if (sender == 0) return;

            if (message == PositionMessage)
            {
                var requested = new Vector3(
                    D(packet.ReadInt()),
                    D(packet.ReadInt()),
                    D(packet.ReadInt()));
                // Yaw is sanitized against the sender avatar's current yaw, or 0 when no avatar is
                // shown.
                var yaw = D(packet.ReadInt());
                var motion = MuckPackLobbyAvatarPolicy.SanitizeMotion(
                    D(packet.ReadInt()),
                    packet.ReadInt() != 0,
                    packet.ReadInt() != 0);
                var senderAvatar = FindLobbyAvatar(sender);
                yaw = MuckPackLobbyAvatarPolicy.SanitizeYaw(
                    yaw,
                    senderAvatar != null ? senderAvatar.transform.eulerAngles.y : 0f);
                // The home falls back first to the avatar's position, then to the requested point
                // itself when no avatar is visible.
                var home = HomePositions.TryGetValue(sender, out var storedHome)
                    ? storedHome
                    : senderAvatar != null ? senderAvatar.transform.position : requested;
                var previous = LastAcceptedPositions.TryGetValue(sender, out var storedPrevious) ? storedPrevious : home;
                var now = Time.unscaledTime;
                // The first packet from a sender assumes the normal 0.08 second send interval, so
                // the clamp has a time span to scale against.
                var elapsed = LastPositionTimes.TryGetValue(sender, out var storedElapsed) ? now - storedElapsed : 0.08f;
                // The policy limits the request using home, radius, the previous accepted point
                // and elapsed time. The clamped result is what gets stored and relayed.
                var position = MuckPackLobbyAvatarPolicy.ClampRequestedPosition(
                    home,
                    previous,
                    requested,
                    elapsed,
                    GetMovementRadius(home));
                LastAcceptedPositions[sender] = position;
                LastPositionTimes[sender] = now;
                BroadcastPosition(sender, position, yaw, motion);
            }
            else if (message == ColorMessage)
            {
                var colors = new[] { packet.ReadInt(), packet.ReadInt(), packet.ReadInt(), packet.ReadInt() };
                var requestId = packet.ReadInt();
                var context = packet.ReadString().Split('|');
                // The context must be exactly "lobby|epoch", with the lobby matching the host's
                // current nonzero lobby. Anything else is dropped silently.
                if (context.Length != 2
                    || !ulong.TryParse(context[0], out var lobbyId)
                    || lobbyId != CurrentLobbyId
                    || lobbyId == 0
                    || !long.TryParse(context[1], out var epoch))
                    return;
                // A stale epoch is not applied. The host replies to that client alone with its
                // current epoch, so the client can rebase its roster and resend.
                if (epoch != hostRosterEpoch)
                {
                    ClientSession.SendPacketToClient(fromClient, ClientPacketName, new Data
                    {
                        ints = new[] { ColorEpochMessage },
                        strings = new[] { CurrentLobbyId + "|" + hostRosterEpoch }
                    });
                    return;
                }
                // Drops repeated or out-of-order requests. With 5 stored, requests 5 and 4 are
                // ignored and 6 is accepted.
                if (ColorRequests.TryGetValue(sender, out var previousRequest) && requestId <= previousRequest) return;
                ColorRequests[sender] = requestId;
                NormalizeColors(colors);
                Colors[sender] = colors;
                ConfirmedColors.Add(sender);
                // After announcing the sender's new colors, the host rebroadcasts every other
                // confirmed set, so a newcomer receives the whole lobby.
                BroadcastColors(sender, colors);
                foreach (var id in ConfirmedColors.ToArray())
                    if (id != sender) BroadcastColors(id, GetColors(id));
            }
        }

        /// <summary>
        /// Client side. Reads the fields in the order BroadcastPosition, BroadcastColors and the
        /// epoch reply write them.
        /// </summary>
        private static void HandleClientMessage(Packet packet)
        {
            var message = packet.ReadInt();
            if (message == ColorEpochMessage)
            {
                var context = packet.ReadString().Split('|');
                // An epoch reply counts only for the lobby this runtime is bound to, and only if
                // PaletteRoster.Begin accepts the epoch. The colors are then resent under it.
                if (context.Length == 2
                    && ulong.TryParse(context[0], out var lobbyId)
                    && lobbyId != 0
                    && lobbyId == activeLobbyId
                    && lobbyId == CurrentLobbyId
                    && long.TryParse(context[1], out var epoch)
                    && PaletteRoster.Begin(epoch))
                    SendLocalColors();
                return;
            }

            if (message == PositionMessage)
            {
                var position = new Vector3(
                    D(packet.ReadInt()),
                    D(packet.ReadInt()),
                    D(packet.ReadInt()));
                var yaw = D(packet.ReadInt());
                var motion = MuckPackLobbyAvatarPolicy.SanitizeMotion(
                    D(packet.ReadInt()),
                    packet.ReadInt() != 0,
                    packet.ReadInt() != 0);
                ulong steamId = 0;
                ulong.TryParse(packet.ReadString(), out steamId);
                // The host relays everyone's pose, including this player's own. The local entry is
                // dropped so it does not fight local input.
                if (steamId == 0 || steamId == GetLocalSteamId()) return;
                // Only the latest target is kept for each player. ApplyRemoteMotion eases toward
                // it over the following frames.
                RemoteMotions[steamId] = new RemoteMotionTarget(position, yaw, motion);
            }
            else if (message == ColorMessage)
            {
                var colors = new[] { packet.ReadInt(), packet.ReadInt(), packet.ReadInt(), packet.ReadInt() };
                var ownerSlot = packet.ReadInt();
                var revision = packet.ReadInt();
                var steamId = 0UL;
                var context = packet.ReadString().Split('|');
                // The context must be exactly "steam|lobby|epoch", with a nonzero Steam id and
                // lobby matching both the current and the bound lobby. PaletteRoster.Accept then
                // decides whether this epoch, revision and slot are applied.
                if (context.Length != 3
                    || !ulong.TryParse(context[0], out steamId)
                    || !ulong.TryParse(context[1], out var lobbyId)
                    || steamId == 0
                    || lobbyId == 0
                    || lobbyId != CurrentLobbyId
                    || activeLobbyId != lobbyId
                    || !long.TryParse(context[2], out var epoch)
                    || !PaletteRoster.Accept(epoch, revision, ownerSlot, steamId))
                    return;
                NormalizeColors(colors);
                Colors[steamId] = colors;
                ConfirmedColors.Add(steamId);
                ApplyLobbyColors(steamId);
                // Also repaints any in-game player that resolves to this Steam id, for colors that
                // arrive after gameplay has started.
                if (GameManager.players != null)
                {
                    foreach (var pair in GameManager.players)
                    {
                        if (ResolveSteamId(pair.Key) == steamId) QueueGameplayColors(pair.Key, pair.Value);
                    }
                }
            }
        }

        /// <summary>
        /// The string carries the owner's Steam id, so receivers know which avatar the pose belongs
        /// to.
        /// </summary>
        private static void BroadcastPosition(ulong steamId, Vector3 position, float yaw, MuckPackLobbyMotion motion)
        {
            ClientSession.SendPacketToAllClients(ClientPacketName, new Data
            {
                ints = new[] { PositionMessage, Q(position.x), Q(position.y), Q(position.z), Q(yaw),
                    Q(motion.Speed), motion.Grounded ? 1 : 0, motion.Jumping ? 1 : 0 },
                strings = new[] { steamId.ToString() }
            });
        }

        private static void BroadcastColors(ulong steamId, int[] colors)
        {
            // Refused unless ShouldRelayColor allows it for this id's local and confirmed state.
            // Every color path on the host goes through this gate.
            if (!MuckPackLobbyAvatarPolicy.ShouldRelayColor(steamId == GetLocalSteamId(), ConfirmedColors.Contains(steamId))) return;
            // Stores a copy, so later edits to the caller's array do not change the stored state
            // without a broadcast.
            Colors[steamId] = (int[])colors.Clone();
            ConfirmedColors.Add(steamId);
            ApplyLobbyColors(steamId);
            // Owner slot lookup: first the server client whose player has this Steam id, then the
            // lobby's Steam-id-to-client map. It stays -1 when neither knows the id.
            var ownerSlot = -1;
            if (Server.clients != null)
            {
                foreach (var pair in Server.clients)
                {
                    if (pair.Value?.player != null && pair.Value.player.steamId.Value == steamId)
                    {
                        ownerSlot = pair.Key;
                        break;
                    }
                }
            }
            if (ownerSlot < 0 && SteamLobby.steamIdToClientId != null &&
                SteamLobby.steamIdToClientId.TryGetValue(steamId, out var lobbySlot))
                ownerSlot = lobbySlot;
            var revision = ++hostColorRevision;
            // The host feeds its own roster the same epoch, revision and slot that the packet
            // carries, so its identity map matches what clients accept.
            PaletteRoster.Accept(hostRosterEpoch, revision, ownerSlot, steamId);
            ClientSession.SendPacketToAllClients(ClientPacketName, new Data
            {
                ints = new[] { ColorMessage, colors[0], colors[1], colors[2], colors[3], ownerSlot, revision },
                strings = new[] { steamId + "|" + CurrentLobbyId + "|" + hostRosterEpoch }
            });
        }

        private static void ApplyAllLobbyColors()
        {
            foreach (var steamId in Colors.Keys.ToArray()) if (ConfirmedColors.Contains(steamId)) ApplyLobbyColors(steamId);
        }

        /// <summary>
        /// Iterates a snapshot so handlers can change RemoteMotions during the loop. Entries whose
        /// avatar is not shown are kept for later frames.
        /// </summary>
        private static void ApplyRemoteMotion()
        {
            var localId = GetLocalSteamId();
            foreach (var pair in RemoteMotions.ToArray())
            {
                if (pair.Key == localId) continue;
                var avatar = FindLobbyAvatar(pair.Key);
                if (avatar == null) continue;
                // Exponential easing. At 60 frames per second the blend is about 14 × 0.0167 ≈
                // 0.23 of the remaining gap per frame, clamped to 1 on long frames.
                var blend = Mathf.Clamp01(Time.unscaledDeltaTime * 14f);
                avatar.transform.position = Vector3.Lerp(avatar.transform.position, pair.Value.Position, blend);
                avatar.transform.rotation = Quaternion.Slerp(avatar.transform.rotation, Quaternion.Euler(0f, pair.Value.Yaw, 0f), blend);
                Animate(avatar, pair.Value.Motion.Speed, pair.Value.Motion.Grounded, pair.Value.Motion.Jumping);
            }
        }

        private static void ApplyLobbyColors(ulong steamId)
        {
            var avatar = FindLobbyAvatar(steamId);
            if (avatar != null && TryGetOwnedColors(steamId, out var colors)) ApplyColorsToObject(steamId, avatar, colors, true);
        }

        /// <summary>
        /// Lobby avatars cache their material scan per Steam id and rescan if the avatar object
        /// changed. In-game players, with cache set to false, are rescanned on every call.
        /// </summary>
        private static void ApplyColorsToObject(ulong steamId, GameObject root, int[] colors, bool cache)
        {
            if (!cache || !MaterialCache.TryGetValue(steamId, out var materials) || materials.Root != root)
            {
                materials = AvatarMaterials.Create(root);
                if (cache) MaterialCache[steamId] = materials;
            }
            foreach (var entry in materials.Entries)
            {
                // Category -1 marks materials that are not customizable, and they get their
                // original color back. Any other category is clamped to channels 0 to 3 and
                // colored from that channel's palette.
                if (entry.Category == -1) entry.Material.color = entry.OriginalColor;
                else
                {
                    var channel = Mathf.Clamp(entry.Category, 0, 3);
                    entry.Material.color = Palettes[channel][MuckPackLobbyAvatarPolicy.ClampPaletteIndex(colors[channel], Palettes[channel].Length)];
                }
            }
        }

        /// <summary>
        /// Always returns the stored array, creating it as all zeros if needed. Callers such as
        /// SelectLocalColor edit colors by writing into it.
        /// </summary>
        private static int[] GetColors(ulong steamId)
        {
            if (!Colors.TryGetValue(steamId, out var colors))
            {
                colors = new[] { 0, 0, 0, 0 };
                Colors[steamId] = colors;
            }
            NormalizeColors(colors);
            return colors;
        }

        /// <summary>
        /// Local colors are always available and become confirmed. Remote colors count only once
        /// confirmed, and a stored but unconfirmed set returns false.
        /// </summary>
        private static bool TryGetOwnedColors(ulong steamId, out int[] colors)
        {
            if (steamId == GetLocalSteamId())
            {
                colors = GetColors(steamId);
                ConfirmedColors.Add(steamId);
                return true;
            }
            if (ConfirmedColors.Contains(steamId) && Colors.TryGetValue(steamId, out colors))
            {
                NormalizeColors(colors);
                return true;
            }
            colors = null;
            return false;
        }

        /// <summary>
        /// Clamps each of the four channels in place to its own palette length, which is 10, 7, 9
        /// and 7, so indices from the network cannot go past a palette.
        /// </summary>
        private static void NormalizeColors(int[] colors)
        {
            for (var channel = 0; channel < 4; channel++)
                colors[channel] = MuckPackLobbyAvatarPolicy.ClampPaletteIndex(colors[channel], Palettes[channel].Length);
        }

        /// <summary>
        /// Built once, as long as colorButton exists, under the root of the lobby settings UI. The
        /// button toggles the panel, and the panel starts hidden.
        /// </summary>
        private static void CreateColorUi()
        {
            if (colorButton != null || LobbySettings.Instance == null) return;
            var parent = LobbySettings.Instance.transform.root;
            colorButton = CreatePanelObject(parent, "MuckExpansionPack_ColorButton",
                new Vector2(192f, 192f), new Vector2(1f, 0f), new Vector2(-72f, 245f), new Color(0.05f, 0.13f, 0.16f, 0.94f));
            colorButton.AddComponent<Button>().onClick.AddListener(() =>
            {
                if (colorPanel != null) colorPanel.SetActive(!colorPanel.activeSelf);
            });
            var icon = MuckPackLobbyUi.GetIconSprite("character_color");
            var buttonImage = colorButton.GetComponent<Image>();
            if (icon != null)
            {
                buttonImage.sprite = icon;
                buttonImage.color = Color.white;
                buttonImage.preserveAspect = true;
            }
            colorPanel = CreatePanelObject(parent, "MuckExpansionPack_ColorPanel",
                new Vector2(356f, 420f), new Vector2(1f, 1f), new Vector2(-198f, -235f), new Color(0.035f, 0.1f, 0.13f, 0.95f));
            var layout = colorPanel.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(16, 16, 14, 14);
            layout.spacing = 8f;
            layout.childControlHeight = false;
            layout.childControlWidth = false;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = false;
            layout.childAlignment = TextAnchor.UpperCenter;
            AddLayoutText(colorPanel.transform, "CHARACTER COLORS", 20f, new Color(1f, 0.6f, 0.32f, 1f), 324f, 34f);
            foreach (var category in MuckPackLobbyAvatarPolicy.VisibleColorCategories)
                CreatePaletteRow(colorPanel.transform, category);
            var close = CreatePanelObject(colorPanel.transform, "CloseCharacterColors",
                new Vector2(30f, 30f), new Vector2(1f, 1f), new Vector2(-18f, -18f), new Color(0.04f, 0.08f, 0.1f, 0.98f));
            // The close button ignores the vertical layout, so it stays in the panel's top-right
            // corner instead of joining the stacked rows.
            close.AddComponent<LayoutElement>().ignoreLayout = true;
            var closeButton = close.AddComponent<Button>();
            closeButton.targetGraphic = close.GetComponent<Image>();
            closeButton.onClick.AddListener(() => { if (colorPanel != null) colorPanel.SetActive(false); });
            AddText(close.transform, "X", 16f, new Color(1f, 0.6f, 0.32f, 1f), TextAlignmentOptions.Center,
                Vector2.zero, Vector2.one);
            var randomize = new GameObject("RandomizeColors", typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            randomize.transform.SetParent(colorPanel.transform, false);
            SetSize(randomize, 324f, 38f);
            var randomizeImage = randomize.GetComponent<Image>();
            randomizeImage.color = new Color(0.58f, 0.36f, 0.13f, 0.95f);
            var randomizeButton = randomize.GetComponent<Button>();
            randomizeButton.targetGraphic = randomizeImage;
            randomizeButton.onClick.AddListener(RandomizeLocalColors);
            AddText(randomize.transform, "Randomize Colors", 15f, Color.white, TextAlignmentOptions.Center, Vector2.zero, Vector2.one);
            colorPanel.SetActive(false);
        }

        /// <summary>
        /// The category number is used directly as the palette index, so each visible category must
        /// be between 0 and 3.
        /// </summary>
        private static void CreatePaletteRow(Transform parent, int category)
        {
            var name = MuckPackLobbyAvatarPolicy.GetColorCategoryLabel(category);
            var row = new GameObject("Palette_" + name, typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(LayoutElement));
            row.transform.SetParent(parent, false);
            SetSize(row, 324f, 88f);
            var layout = row.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 4f;
            layout.childControlHeight = false;
            layout.childControlWidth = false;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = false;
            AddLayoutText(row.transform, name, 14f, new Color(1f, 0.6f, 0.32f, 1f), 324f, 24f);
            var swatches = new GameObject("Swatches", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            swatches.transform.SetParent(row.transform, false);
            SetSize(swatches, 324f, 42f);
            var group = swatches.GetComponent<HorizontalLayoutGroup>();
            group.spacing = 7f;
            group.childControlHeight = false;
            group.childControlWidth = false;
            group.childForceExpandHeight = false;
            group.childForceExpandWidth = false;
            for (var index = 0; index < Palettes[category].Length; index++)
            {
                // The C# for-loop variable is shared by all closures made in the loop. This copy
                // lets each swatch remember its own index instead of the final value of index.
                var selected = index;
                var swatch = CreatePanelObject(swatches.transform, "Swatch_" + category + "_" + index,
                    new Vector2(27f, 36f), new Vector2(0.5f, 0.5f), Vector2.zero, Palettes[category][index]);
                var button = swatch.AddComponent<Button>();
                button.targetGraphic = swatch.GetComponent<Image>();
                button.onClick.AddListener(() => SelectLocalColor(category, selected));
            }
        }

        /// <summary>
        /// Writes into the stored local array, repaints the local avatar right away, then sends the
        /// change to the host or broadcasts it.
        /// </summary>
        private static void SelectLocalColor(int category, int index)
        {
            var localId = GetLocalSteamId();
            GetColors(localId)[category] = index;
            ApplyLobbyColors(localId);
            SendLocalColors();
        }

        private static void RandomizeLocalColors()
        {
            var localId = GetLocalSteamId();
            var colors = GetColors(localId);
            foreach (var category in MuckPackLobbyAvatarPolicy.VisibleColorCategories)
                colors[category] = UnityEngine.Random.Range(0, Palettes[category].Length);
            ApplyLobbyColors(localId);
            SendLocalColors();
        }

        private static GameObject CreatePanelObject(Transform parent, string name, Vector2 size,
            Vector2 anchor, Vector2 position, Color color)
        {
            var obj = new GameObject(name, typeof(RectTransform), typeof(Image));
            obj.transform.SetParent(parent, false);
            var rect = obj.GetComponent<RectTransform>();
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            obj.GetComponent<Image>().color = color;
            return obj;
        }

        private static void AddLayoutText(Transform parent, string value, float fontSize, Color color, float width, float height)
        {
            var text = CreateUiTextObject(parent, value, fontSize, width, height);
            text.color = color;
            text.alignment = TextAlignmentOptions.Left;
            text.fontStyle = FontStyles.Bold;
        }

        private static TextMeshProUGUI CreateUiTextObject(Transform parent, string value, float fontSize, float width, float height)
        {
            var obj = new GameObject(value.Replace(" ", string.Empty), typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement));
            obj.transform.SetParent(parent, false);
            SetSize(obj, width, height);
            var text = obj.GetComponent<TextMeshProUGUI>();
            text.text = value;
            text.fontSize = fontSize;
            text.alignment = TextAlignmentOptions.Center;
            text.color = Color.white;
            return text;
        }

        private static void AddText(Transform parent, string value, float size, Color color,
            TextAlignmentOptions alignment, Vector2 anchorMin, Vector2 anchorMax)
        {
            var obj = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            obj.transform.SetParent(parent, false);
            var rect = obj.GetComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            var text = obj.GetComponent<TextMeshProUGUI>();
            text.text = value;
            text.fontSize = size;
            text.color = color;
            text.alignment = alignment;
            text.fontStyle = FontStyles.Bold;
        }

        /// <summary>
        /// Sets both the RectTransform size and the LayoutElement minimum and preferred size, so
        /// the size holds whether or not a layout group controls the child.
        /// </summary>
        private static void SetSize(GameObject obj, float width, float height)
        {
            var rect = obj.GetComponent<RectTransform>();
            if (rect != null) rect.sizeDelta = new Vector2(width, height);
            var layout = obj.GetComponent<LayoutElement>() ?? obj.AddComponent<LayoutElement>();
            layout.minWidth = layout.preferredWidth = width;
            layout.minHeight = layout.preferredHeight = height;
        }

        /// <summary>
        /// Returns 0 for unknown clients or clients without a player. HandleServerMessage treats 0
        /// as "ignore".
        /// </summary>
        private static ulong ResolveServerSteamId(int clientId)
        {
            if (Server.clients == null || !Server.clients.TryGetValue(clientId, out var client) || client?.player == null)
                return 0;
            return client.player.steamId.Value;
        }

        /// <summary>
        /// Fixed-point encoding for network ints in hundredths. For example, 1.237 becomes 124 and
        /// decodes to 1.24, and values beyond about ±21 million units overflow int.
        /// </summary>
        private static int Q(float value) { return Mathf.RoundToInt(value * 100f); }
        private static float D(int value) { return value / 100f; }

        /// <summary>
        /// Tries the roster's player-to-Steam map first, then the policy, which gets the lobby's
        /// client map, the local client id, the local Steam id and the lobby owner (0 outside a
        /// lobby).
        /// </summary>
        private static ulong ResolveSteamId(int playerId)
        {
            if (PlayerIdentities.TryGetValue(playerId, out var known)) return known;
            return MuckPackLobbyAvatarPolicy.ResolvePlayerIdentity(
                playerId,
                SteamLobby.steamIdToClientId,
                LocalClient.instance != null ? LocalClient.instance.myId : -1,
                GetLocalSteamId(),
                SteamManager.Instance != null && SteamManager.Instance.currentLobby.Id.Value != 0
                    ? SteamManager.Instance.currentLobby.Owner.Id.Value
                    : 0);
        }

        private static ulong GetLocalSteamId()
        {
            return SteamManager.Instance != null ? SteamManager.Instance.PlayerSteamId.Value : 0;
        }

        private static Color C(float r, float g, float b) { return new Color(r, g, b, 1f); }

        private sealed class LobbyAvatarController : MonoBehaviour
        {
            private void Update() { Tick(); }
        }

        /// <summary>
        /// Repaints an in-game player every 0.5 seconds, so colors confirmed later, or overwritten
        /// by other code, are applied again.
        /// </summary>
        private sealed class GameplayColorApplier : MonoBehaviour
        {
            private int playerId;
            private float nextApply;

            /// <summary>
            /// Resetting nextApply to 0 makes the next Update repaint at once.
            /// </summary>
            public void Initialize(int id) { playerId = id; nextApply = 0; }

            private void Update()
            {
                if (Time.unscaledTime < nextApply) return;
                ApplyGameplayColors(playerId, GetComponent<PlayerManager>());
                nextApply = Time.unscaledTime + 0.5f;
            }
        }

        /// <summary>
        /// Remembers each customizable material of an avatar with its original color, so Restore
        /// can undo the tint.
        /// </summary>
        private sealed class AvatarMaterials
        {
            public GameObject Root;
            public readonly List<MaterialEntry> Entries = new List<MaterialEntry>();

            public void Restore()
            {
                foreach (var entry in Entries)
                    if (entry.Material != null) entry.Material.color = entry.OriginalColor;
            }

            public static AvatarMaterials Create(GameObject root)
            {
                var materials = new AvatarMaterials { Root = root };
                foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
                {
                    // In Unity, Renderer.materials returns per-renderer material instances, so
                    // tinting them leaves the shared material assets unchanged.
                    var renderedMaterials = renderer.materials;
                    for (var index = 0; index < renderedMaterials.Length; index++)
                    {
                        var material = renderedMaterials[index];
                        if (material == null || !material.HasProperty("_Color")) continue;
                        var path = BuildHierarchyPath(renderer.transform, root.transform);
                        // The policy assigns each material a color channel, or -1, from the
                        // renderer name, material name, hierarchy path and slot position.
                        var category = MuckPackLobbyAvatarPolicy.ClassifyMaterial(
                            renderer.name,
                            material.name,
                            path,
                            index,
                            renderedMaterials.Length);
                        materials.Entries.Add(new MaterialEntry
                        {
                            Material = material,
                            Category = category,
                            OriginalColor = material.color
                        });
                    }
                }
                return materials;
            }

            /// <summary>
            /// Builds a slash path such as "Root/Body/Mesh" by walking up the parents and stopping
            /// once the root's name has been added.
            /// </summary>
            private static string BuildHierarchyPath(Transform transform, Transform root)
            {
                var path = transform != null ? transform.name : string.Empty;
                for (var parent = transform != null ? transform.parent : null; parent != null; parent = parent.parent)
                {
                    path = parent.name + "/" + path;
                    if (parent == root) break;
                }
                return path;
            }
        }

        private sealed class MaterialEntry
        {
            public Material Material;
            public int Category;
            public Color OriginalColor;
        }

        /// <summary>
        /// Immutable snapshot of the latest relayed pose for one remote avatar.
        /// </summary>
        private sealed class RemoteMotionTarget
        {
            public RemoteMotionTarget(Vector3 position, float yaw, MuckPackLobbyMotion motion)
            {
                Position = position;
                Yaw = yaw;
                Motion = motion;
            }

            public Vector3 Position { get; }
            public float Yaw { get; }
            public MuckPackLobbyMotion Motion { get; }
        }

        /// <summary>
        /// One palette per color channel, indexed by channel and category. Their lengths set the
        /// clamping range for every stored index.
        /// </summary>
        private static readonly Color[][] Palettes = new Color[][]
        {
            new[]
            {
                C(0.48f, 0.48f, 0.16f), C(0.9f, 0.34f, 0.08f), C(0.68f, 0.12f, 0.14f),
                C(0.46f, 0.16f, 0.62f), C(0.1f, 0.35f, 0.68f), C(0.08f, 0.68f, 0.72f),
                C(0.18f, 0.62f, 0.12f), C(0.82f, 0.82f, 0.82f), C(0.45f, 0.3f, 0.14f), C(0.06f, 0.07f, 0.08f)
            },
            new[]
            {
                C(0.2f, 0.05f, 0.06f), C(0.84f, 0.27f, 0.06f), C(0.08f, 0.25f, 0.55f),
                C(0.25f, 0.55f, 0.08f), C(0.34f, 0.23f, 0.1f), C(0.72f, 0.72f, 0.72f), C(0.04f, 0.04f, 0.05f)
            },
            new[]
            {
                C(0.04f, 0.05f, 0.06f), C(0.18f, 0.22f, 0.28f), C(0.08f, 0.25f, 0.55f),
                C(0.58f, 0.1f, 0.12f), C(0.84f, 0.27f, 0.06f), C(0.25f, 0.55f, 0.08f),
                C(0.46f, 0.16f, 0.62f), C(0.34f, 0.23f, 0.1f), C(0.72f, 0.72f, 0.72f)
            },
            new[]
            {
                C(0.04f, 0.05f, 0.06f), C(0.28f, 0.12f, 0.05f), C(0.74f, 0.28f, 0.04f),
                C(0.92f, 0.62f, 0.05f), C(0.72f, 0.72f, 0.7f), C(0.95f, 0.95f, 0.94f), C(0.76f, 0.12f, 0.58f)
            }
        };
    }
}
