/*
 * Carries red-sword fireball attacks between players. The local client's attack request is
 * numbered, then either checked directly on the host or sent to the server as a sequence number
 * plus origin and direction written as six strings. The server accepts a request only when the
 * player exists, holds the red sword in the main hand, passes the elapsed-time check, sends a
 * newer sequence, fires from near their position in a valid direction, and passes the per-player
 * cadence. An accepted request spawns the fireball on the host and is broadcast as a spawn packet.
 * Impacts are resolved on the host and broadcast by sequence, and clients resolve that same
 * sequence when the impact packet arrives.
 */
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using IxdeTia;
using MuckExpansionPack.Networking;
using Steamworks;
using UnityEngine;

namespace MuckExpansionPack
{
    [HarmonyPatch]
    internal static class MuckPackGemFireballRuntime
    {
        private const string SessionId = "daltetra.gem_fireball";
        private const string RequestPacket = "request";
        private const string SpawnPacket = "spawn";
        private const string ImpactPacket = "impact";
        private static readonly Session Session = new Session(SessionId);
        /// <summary>
        /// Per-player state keyed by client id: the last accepted request sequence and the
        /// Time.time of the last accepted attack. A leaving player's entries are dropped, and
        /// Cleanup clears them all.
        /// </summary>
        private static readonly Dictionary<int, long> LastRequestSequences = new Dictionary<int, long>();
        private static readonly Dictionary<int, float> LastAttackTimes = new Dictionary<int, float>();
        private static readonly GemToolFireballCadence Cadence = new GemToolFireballCadence();
        /// <summary>
        /// localRequestSequence numbers this machine's own requests. projectileSequence numbers the
        /// fireballs the host spawns and is the id later used for impacts.
        /// </summary>
        private static long localRequestSequence;
        private static long projectileSequence;

        public static void Configure()
        {
            GemToolFireballNetworkRuntime.NetworkAttackRequest = RequestAttack;
        }

        /// <summary>
        /// Clears all per-player tracking and restarts both counters at zero, so the next local
        /// request and the next projectile are each numbered 1.
        /// </summary>
        public static void Cleanup()
        {
            LastRequestSequences.Clear();
            LastAttackTimes.Clear();
            Cadence.Clear();
            localRequestSequence = 0L;
            projectileSequence = 0L;
            GemToolFireballNetworkRuntime.Cleanup();
        }

        /// <summary>
        /// Cleanup runs before Configure so that the request hook is set again after the network
        /// runtime has been cleaned up.
        /// </summary>
        public static void ResetLobbySession()
        {
            Cleanup();
            Configure();
        }

        /// <summary>
        /// Binds the spawn and impact packets that a client receives, and sets up the send mapping
        /// for the request packet, which clients only send.
        /// </summary>
        [HarmonyPatch(typeof(LocalClient), "InitializeClientData")]
        [HarmonyPostfix]
        private static void LocalClientInitializeClientDataPostfix()
        {
            MuckPackPacketBinding.BindClient(Session, SpawnPacket, HandleSpawn);
            MuckPackPacketBinding.BindClient(Session, ImpactPacket, HandleImpact);
            MuckPackPacketBinding.EnsureSendMapping(Session, RequestPacket);
        }

        [HarmonyPatch(typeof(Server), "InitializeServerPackets")]
        [HarmonyPostfix]
        private static void ServerInitializeServerPacketsPostfix()
        {
            MuckPackPacketBinding.BindServer(Session, RequestPacket, HandleRequest);
        }

        /// <summary>
        /// As a prefix, this looks up the client id through steamIdToClientId before the game's
        /// removal method runs. It then removes the leaving player's sequence, timing and cadence
        /// entries.
        /// </summary>
        [HarmonyPatch(typeof(SteamLobby), "RemovePlayerFromLobby")]
        [HarmonyPrefix]
        private static void SteamLobbyRemovePlayerFromLobbyPrefix(Friend friend)
        {
            int clientId;
            if (SteamLobby.steamIdToClientId != null && SteamLobby.steamIdToClientId.TryGetValue(friend.Id.Value, out clientId))
            {
                LastRequestSequences.Remove(clientId);
                LastAttackTimes.Remove(clientId);
                Cadence.Remove(clientId);
            }
        }

        /// <summary>
        /// The sequence is incremented on the host too, so both paths use one counter. The host
        /// validates its own request in-process with isLocalHost true. Clients send the sequence as
        /// an int, and the checked cast throws OverflowException once it exceeds int.MaxValue.
        /// </summary>
        private static void RequestAttack(Vector3 origin, Vector3 direction)
        {
            localRequestSequence++;
            int playerId = LocalClient.instance != null ? LocalClient.instance.myId : 0;
            if (LocalClient.serverOwner)
            {
                TryAccept(playerId, localRequestSequence, origin, direction, true);
                return;
            }

            Session.SendPacketToServer(RequestPacket, new Data
            {
                ints = new[] { checked((int)localRequestSequence) },
                strings = VectorStrings(origin, direction)
            });
        }

        /// <summary>
        /// Reads fields in the order RequestAttack writes them: the sequence int, then origin x, y,
        /// z and direction x, y, z.
        /// </summary>
        private static void HandleRequest(int fromClient, Packet packet)
        {
            long requestSequence = packet.ReadInt(true);
            Vector3 origin = ReadVector(packet);
            Vector3 direction = ReadVector(packet);
            TryAccept(fromClient, requestSequence, origin, direction, false);
        }

        private static void TryAccept(int playerId, long requestSequence, Vector3 origin, Vector3 direction, bool isLocalHost)
        {
            // The local host counts as existing without a Server.clients entry; a remote player
            // needs a client with a non-null player.
            bool playerExists = isLocalHost
                || (Server.clients != null && Server.clients.TryGetValue(playerId, out Client client) && client?.player != null);
            bool ownsRedSword = MuckPackPlayerPresentationRuntime.HostPlayerMainhandIs(playerId, GemToolDefinitions.RedSword.ItemName);
            float now = Time.time;
            // With no previous attack the default is negative infinity, so a player's first
            // request sees an elapsed time of positive infinity. With no previous sequence the
            // default is 0.
            float previousAttackTime = LastAttackTimes.TryGetValue(playerId, out float previous) ? previous : float.NegativeInfinity;
            long previousSequence = LastRequestSequences.TryGetValue(playerId, out long lastSequence) ? lastSequence : 0L;
            Vector3 sourcePosition = ResolvePlayerPosition(playerId);
            if (!GemToolFireballNetworkPolicy.ShouldAcceptBasic(playerExists, ownsRedSword, now - previousAttackTime)
                || !GemToolFireballNetworkPolicy.IsNewSequence(previousSequence, requestSequence)
                || !GemToolFireballNetworkPolicy.IsOriginNearPlayer(origin, sourcePosition)
                || !GemToolFireballNetworkPolicy.IsValidDirection(direction))
            {
                return;
            }

            // Time and sequence are recorded before the cadence check. A request the cadence
            // refuses therefore still uses up its sequence and restarts the elapsed-time
            // measurement.
            LastAttackTimes[playerId] = now;
            LastRequestSequences[playerId] = requestSequence;
            if (!Cadence.AcceptSwing(playerId))
            {
                return;
            }

            // Runs on the host only. The projectile id and damage 75 are fixed here and sent to
            // clients, and only this host-side spawn receives BroadcastImpact as its impact
            // callback.
            long sequence = ++projectileSequence;
            int damage = 75;
            GemToolFireballNetworkRuntime.SpawnConfirmed(sequence, playerId, origin, direction, damage, true, BroadcastImpact);
            Session.SendPacketToAllClients(SpawnPacket, new Data
            {
                ints = new[] { checked((int)sequence), playerId, damage },
                strings = VectorStrings(origin, direction)
            });
        }

        /// <summary>
        /// Clients spawn the confirmed fireball with no impact callback; they rely on the host's
        /// impact packet to resolve it.
        /// </summary>
        private static void HandleSpawn(Packet packet)
        {
            long sequence = packet.ReadInt(true);
            int playerId = packet.ReadInt(true);
            int damage = packet.ReadInt(true);
            Vector3 origin = ReadVector(packet);
            Vector3 direction = ReadVector(packet);
            GemToolFireballNetworkRuntime.SpawnConfirmed(sequence, playerId, origin, direction, damage, false, null);
        }

        /// <summary>
        /// Resolves the impact on the host first, then sends the sequence and impact point to all
        /// clients.
        /// </summary>
        private static void BroadcastImpact(long sequence, Vector3 point)
        {
            GemToolFireballNetworkRuntime.ResolveImpact(sequence);
            Session.SendPacketToAllClients(ImpactPacket, new Data
            {
                ints = new[] { checked((int)sequence) },
                strings = new[] { F(point.x), F(point.y), F(point.z) }
            });
        }

        /// <summary>
        /// The point is read only to consume the packet's strings; clients resolve the impact by
        /// sequence alone.
        /// </summary>
        private static void HandleImpact(Packet packet)
        {
            long sequence = packet.ReadInt(true);
            ReadVector(packet);
            GemToolFireballNetworkRuntime.ResolveImpact(sequence);
        }

        /// <summary>
        /// Uses the player's transform when GameManager has one. Otherwise it falls back to the
        /// local PlayerMovement, and without that to a point with infinite x, far from any finite
        /// origin.
        /// </summary>
        private static Vector3 ResolvePlayerPosition(int playerId)
        {
            if (GameManager.players != null && GameManager.players.TryGetValue(playerId, out PlayerManager player) && player != null)
            {
                return player.transform.position;
            }

            return PlayerMovement.Instance != null
                ? PlayerMovement.Instance.transform.position
                : new Vector3(float.PositiveInfinity, 0f, 0f);
        }

        private static string[] VectorStrings(Vector3 first, Vector3 second)
        {
            return new[] { F(first.x), F(first.y), F(first.z), F(second.x), F(second.y), F(second.z) };
        }

        private static Vector3 ReadVector(Packet packet)
        {
            return new Vector3(
                Parse(packet.ReadString(true)),
                Parse(packet.ReadString(true)),
                Parse(packet.ReadString(true)));
        }

        /// <summary>
        /// The round-trip "R" format with the invariant culture produces a string that Parse turns
        /// back into the same float, whatever decimal separator the machine's locale uses.
        /// </summary>
        private static string F(float value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Text that cannot be parsed becomes NaN instead of throwing, and that NaN is what the
        /// validity and proximity checks receive.
        /// </summary>
        private static float Parse(string value)
        {
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)
                ? parsed
                : float.NaN;
        }
    }
}
