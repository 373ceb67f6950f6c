/*
 * Runs the mod compatibility handshake between a joining client and the host. When a client is
 * welcomed or the lobby opens, the host marks itself accepted. Each other client creates a small
 * retry object whose Update sends a hello every interval until the host answers. The host checks
 * the sender's slot against the Steam lobby, compares the sender's descriptor with its own,
 * records it by Steam id, replies with the result, and tells the checkpoint runtime about first
 * acceptances. These records later let the host refuse to start a game and let other code ask
 * whether a client is accepted; starting or leaving a lobby resets everything.
 */
using System;
using System.Collections.Generic;
using IxdeTia;
using HarmonyLib;
using MuckExpansionPack.Networking;
using Steamworks;
using UnityEngine;

namespace MuckExpansionPack
{
    [HarmonyPatch]
    internal static class MuckPackHandshakeRuntime
    {
        private const string SessionId = "daltetra.handshake";
        private const string HelloPacketName = "hello";
        private const string ResultPacketName = "result";

        private static readonly Session Session = new Session(SessionId);
        private static readonly MuckPackHandshakeRegistry ClientDescriptors =
            new MuckPackHandshakeRegistry();

        private static MuckPackHandshakeDescriptor localDescriptor;
        private static GameObject retryControllerObject;
        private static MuckPackHandshakeClientState clientState;
        private static bool lobbyOpen;
        private static float nextAttemptAt;

        /// <summary>
        /// Clients handle the host's result packet here; the host handles hello packets below.
        /// </summary>
        [HarmonyPatch(typeof(LocalClient), "InitializeClientData")]
        [HarmonyPostfix]
        private static void LocalClientInitializeClientDataPostfix()
        {
            MuckPackPacketBinding.BindClient(Session, ResultPacketName, HandleResult);
        }

        [HarmonyPatch(typeof(Server), "InitializeServerPackets")]
        [HarmonyPostfix]
        private static void ServerInitializeServerPacketsPostfix()
        {
            MuckPackPacketBinding.BindServer(Session, HelloPacketName, HandleHello);
        }

        [HarmonyPatch(typeof(ClientHandle), "Welcome")]
        [HarmonyPostfix]
        private static void ClientWelcomePostfix()
        {
            BeginClientHandshake();
        }

        [HarmonyPatch(typeof(LobbyVisuals), "OpenLobby")]
        [HarmonyPostfix]
        private static void LobbyVisualsOpenLobbyPostfix()
        {
            BeginClientHandshake();
        }

        /// <summary>
        /// As a prefix, this clears descriptors and retry state from any previous lobby before the
        /// new lobby starts.
        /// </summary>
        [HarmonyPatch(typeof(SteamLobby), "StartLobby")]
        [HarmonyPrefix]
        private static void SteamLobbyStartLobbyPrefix()
        {
            ResetLobbyState();
        }

        /// <summary>
        /// __runOriginal is false when another prefix skipped LeaveLobby, so state is reset only if
        /// the original actually ran.
        /// </summary>
        [HarmonyPatch(typeof(MenuUI), "LeaveLobby")]
        [HarmonyPostfix]
        private static void MenuLeaveLobbyPostfix(bool __runOriginal)
        {
            if (__runOriginal)
            {
                ResetLobbyState();
            }
        }

        /// <summary>
        /// Runs first among StartGame prefixes, and returning false skips the original so the game
        /// does not start. Non-hosts pass straight through. The host is blocked when the checkpoint
        /// runtime refuses, and its reason is logged and shown.
        /// </summary>
        [HarmonyPatch(typeof(SteamLobby), "StartGame")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool SteamLobbyStartGamePrefix()
        {
            if (!MuckPackLobbyUi.IsLobbyHost())
            {
                return true;
            }

            if (MuckPackCheckpointRuntime.TryPrepareActualGameStart(out string checkpointRejection))
            {
                return true;
            }

            MuckPackRuntime.LogWarning(checkpointRejection);
            DisplayStatus(checkpointRejection);
            return false;
        }

        /// <summary>
        /// Returns true with an empty message for non-hosts, or when no active client has a
        /// problem. Otherwise it joins every problem into one message, such as "Cannot start:
        /// player 2 (name) has not completed the mod handshake".
        /// </summary>
        internal static bool TryValidateHostStart(out string message)
        {
            message = string.Empty;
            if (!MuckPackLobbyUi.IsLobbyHost())
            {
                return true;
            }

            List<string> problems = GetActiveClientProblems();
            if (problems.Count == 0)
            {
                return true;
            }

            message = "Cannot start: " + string.Join("; ", problems);
            return false;
        }

        /// <summary>
        /// Builds a fresh local descriptor and clears the lobby flag so no hello is sent. It also
        /// destroys the retry object, so the next BeginClientHandshake creates a new one.
        /// </summary>
        public static void ResetLobbyState()
        {
            ClientDescriptors.Clear();
            localDescriptor = MuckPackHandshakePolicy.Create("0.1.88");
            lobbyOpen = false;
            clientState = MuckPackHandshakeClientState.Idle;
            nextAttemptAt = 0f;
            if (retryControllerObject != null)
            {
                UnityEngine.Object.Destroy(retryControllerObject);
                retryControllerObject = null;
            }
        }

        /// <summary>
        /// The host needs no handshake with itself, so it returns as Accepted without creating a
        /// retry object. Clients reset to Idle with nextAttemptAt 0, so the immediate tick below
        /// sends the first hello at once.
        /// </summary>
        private static void BeginClientHandshake()
        {
            lobbyOpen = true;
            if (MuckPackLobbyUi.IsLobbyHost())
            {
                clientState = MuckPackHandshakeClientState.Accepted;
                return;
            }

            clientState = MuckPackHandshakeClientState.Idle;
            nextAttemptAt = 0f;
            if (retryControllerObject == null)
            {
                retryControllerObject = new GameObject("DalteTra_HandshakeRetryController");
                retryControllerObject.AddComponent<HandshakeRetryController>();
            }

            TickClientHandshake();
        }

        /// <summary>
        /// Called every frame by the retry object. After a send, the state is AwaitingResult and
        /// the next attempt is one interval later. With the 1 second interval, a silent host gets a
        /// hello about once per second until a result arrives.
        /// </summary>
        private static void TickClientHandshake()
        {
            if (!MuckPackHandshakePolicy.ShouldSendHello(
                clientState,
                lobbyOpen,
                Time.unscaledTime,
                nextAttemptAt))
            {
                return;
            }

            SendHello();
            clientState = MuckPackHandshakeClientState.AwaitingResult;
            nextAttemptAt = Time.unscaledTime + MuckPackHandshakePolicy.RetryIntervalSeconds;
        }

        /// <summary>
        /// Gives the static handshake a per-frame Update. It keeps ticking after a result arrives,
        /// but ShouldSendHello then returns false.
        /// </summary>
        private sealed class HandshakeRetryController : MonoBehaviour
        {
            private void Update()
            {
                TickClientHandshake();
            }
        }

        /// <summary>
        /// Writes two ints and then two strings, the order HandleHello reads them. A send failure
        /// is logged and swallowed. The caller still moves to AwaitingResult, so the next interval
        /// retries.
        /// </summary>
        private static void SendHello()
        {
            try
            {
                if (localDescriptor == null)
                {
                    localDescriptor = MuckPackHandshakePolicy.Create("0.1.88");
                }

                Session.SendPacketToServer(HelloPacketName, new Data
                {
                    ints = new[]
                    {
                        localDescriptor.ProtocolVersion,
                        localDescriptor.CheckpointVersion
                    },
                    strings = new[]
                    {
                        localDescriptor.PluginVersion,
                        localDescriptor.ItemCatalogFingerprint
                    }
                });
            }
            catch (Exception exception)
            {
                MuckPackRuntime.LogWarning("Could not send DalteTra compatibility handshake: " + exception.Message);
            }
        }

        /// <summary>
        /// The sender's identity is checked before any field is read. Any failure, including a slot
        /// that does not match the lobby, is logged with no reply, so that client keeps resending
        /// hellos.
        /// </summary>
        private static void HandleHello(int fromClient, Packet packet)
        {
            try
            {
                if (!TryResolveClient(fromClient, out Client client))
                {
                    throw new InvalidOperationException("Client identity is not active in the Steam lobby.");
                }

                var descriptor = new MuckPackHandshakeDescriptor(
                    packet.ReadInt(true),
                    packet.ReadInt(true),
                    packet.ReadString(true),
                    packet.ReadString(true));
                var local = MuckPackHandshakePolicy.Create("0.1.88");
                bool compatible = MuckPackHandshakePolicy.IsCompatible(local, descriptor);
                ulong steamId = client.player.steamId.Value;
                // Looks up the earlier record before overwriting it, so the checkpoint runtime is
                // notified only on a client's first compatible hello. An incompatible hello is
                // still recorded and later shows up as a start problem.
                bool alreadyAccepted = ClientDescriptors.TryGet(steamId, out MuckPackHandshakeDescriptor previous)
                    && MuckPackHandshakePolicy.IsCompatible(local, previous);
                ClientDescriptors.Record(steamId, descriptor);
                string message = compatible
                    ? "DalteTra multiplayer compatibility confirmed."
                    : "DalteTra version or item catalog does not match the host.";
                Session.SendPacketToClient(fromClient, ResultPacketName, new Data
                {
                    ints = new[] { compatible ? 1 : 0 },
                    strings = new[] { message }
                });
                if (MuckPackHandshakePolicy.ShouldNotifyRecoveryAccepted(compatible, alreadyAccepted))
                {
                    MuckPackCheckpointRuntime.OnClientHandshakeAccepted(fromClient);
                }

                MuckPackRuntime.LogInfo(
                    "Handshake " + (compatible ? "accepted" : "rejected") +
                    ": player=" + client.player.username +
                    ", steamId=" + steamId +
                    ", slot=" + fromClient +
                    ", version=" + descriptor.PluginVersion +
                    ", protocol=" + descriptor.ProtocolVersion +
                    ", checkpoint=" + descriptor.CheckpointVersion +
                    ", catalog=" + descriptor.ItemCatalogFingerprint + ".");
            }
            catch (Exception exception)
            {
                MuckPackRuntime.LogWarning("Rejected compatibility handshake from client " + fromClient + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Either Accepted or Rejected ends the hello retries. A rejection is also shown on screen
        /// with the host's message.
        /// </summary>
        private static void HandleResult(Packet packet)
        {
            bool compatible = packet.ReadInt(true) != 0;
            string message = packet.ReadString(true);
            clientState = compatible
                ? MuckPackHandshakeClientState.Accepted
                : MuckPackHandshakeClientState.Rejected;
            if (!compatible)
            {
                DisplayStatus(message);
                MuckPackRuntime.LogWarning(message);
                return;
            }

            MuckPackRuntime.LogInfo("DalteTra multiplayer compatibility confirmed by host.");
        }

        /// <summary>
        /// Forgets the leaving player's descriptor so an old acceptance is not found for that Steam
        /// id later.
        /// </summary>
        [HarmonyPatch(typeof(SteamLobby), "RemovePlayerFromLobby")]
        [HarmonyPostfix]
        private static void SteamLobbyRemovePlayerFromLobbyPostfix(Friend friend)
        {
            ClientDescriptors.Remove(friend.Id.Value);
        }

        /// <summary>
        /// Walks every server client except the one with this machine's Steam id. It reports each
        /// player who has no recorded descriptor, or whose descriptor does not match a freshly
        /// built local one. An empty list means every remote player passed.
        /// </summary>
        private static List<string> GetActiveClientProblems()
        {
            var problems = new List<string>();
            MuckPackHandshakeDescriptor local = MuckPackHandshakePolicy.Create("0.1.88");
            ulong localSteamId = SteamManager.Instance != null ? SteamManager.Instance.PlayerSteamId.Value : 0UL;
            if (Server.clients == null)
            {
                return problems;
            }

            foreach (KeyValuePair<int, Client> pair in Server.clients)
            {
                Client client = pair.Value;
                if (client == null || client.player == null || client.player.steamId.Value == localSteamId)
                {
                    continue;
                }

                int clientId = client.player.id;
                ulong steamId = client.player.steamId.Value;
                if (!ClientDescriptors.TryGet(steamId, out MuckPackHandshakeDescriptor remote))
                {
                    problems.Add("player " + clientId + " (" + client.player.username + ") has not completed the mod handshake");
                }
                else if (!MuckPackHandshakePolicy.IsCompatible(local, remote))
                {
                    problems.Add("player " + clientId + " (" + client.player.username + ") has a different DalteTra build");
                }
            }

            return problems;
        }

        /// <summary>
        /// True only when the slot resolves to an active lobby player whose recorded descriptor
        /// matches this build.
        /// </summary>
        internal static bool IsClientAccepted(int clientId)
        {
            if (!TryResolveClient(clientId, out Client client))
            {
                return false;
            }

            return ClientDescriptors.TryGet(client.player.steamId.Value, out MuckPackHandshakeDescriptor remote)
                && MuckPackHandshakePolicy.IsCompatible(
                    MuckPackHandshakePolicy.Create("0.1.88"),
                    remote);
        }

        /// <summary>
        /// Any error from the status display is swallowed, so a missing or failing message UI
        /// cannot break the handshake or the start check.
        /// </summary>
        private static void DisplayStatus(string message)
        {
            try
            {
                if (StatusMessage.Instance != null)
                {
                    StatusMessage.Instance.DisplayMessage(message);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Requires the slot to hold a player, and the lobby's Steam-id map to point that player's
        /// Steam id back to the same slot. For example, slot 2 whose Steam id maps to slot 3 fails.
        /// </summary>
        private static bool TryResolveClient(int clientId, out Client client)
        {
            client = null;
            return Server.clients != null
                && Server.clients.TryGetValue(clientId, out client)
                && client?.player != null
                && SteamLobby.steamIdToClientId != null
                && SteamLobby.steamIdToClientId.TryGetValue(client.player.steamId.Value, out int actualClientId)
                && actualClientId == clientId;
        }
    }
}
