/*
 * Carries named, session-scoped messages over Muck's own packet system by wrapping them in
 * envelope packets under two reserved packet IDs, one per direction. A Session sends through the
 * static transport, which builds the envelope and passes it to the game's send methods, found by
 * reflection. Incoming Steam P2P packets go through TryHandleTransportPacket, which checks frame
 * length, channel and sender before DispatchEnvelope unpacks the payload. It then calls the
 * handler registered with BindClient or BindServer under the session ID and packet name. Handlers
 * live in static dictionaries shared by every session.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;

namespace MuckExpansionPack.Networking
{
    /// <summary>
    /// A message payload: integers first, then strings. Null arrays are treated as empty when the
    /// envelope is built.
    /// </summary>
    internal sealed class Data
    {
        public int[] ints = Array.Empty<int>();
        public string[] strings = Array.Empty<string>();
    }

    /// <summary>
    /// Ties sends to one session ID so handlers bound under that ID receive them. It holds no state
    /// beyond the ID.
    /// </summary>
    internal sealed class Session
    {
        /// <summary>
        /// A blank or whitespace ID is rejected here, so every Session has a usable route prefix.
        /// </summary>
        public Session(string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                throw new ArgumentException("A session ID is required.", nameof(sessionId));
            }

            SessionId = sessionId;
        }

        internal string SessionId { get; }

        /// <summary>
        /// This is a server-side send; it goes out under the client-bound envelope ID.
        /// </summary>
        public void SendPacketToAllClients(string packetName, Data data)
        {
            MuckPackNetworkTransport.SendToAllClients(SessionId, packetName, data);
        }

        public void SendPacketToServer(string packetName, Data data)
        {
            MuckPackNetworkTransport.SendToServer(SessionId, packetName, data);
        }

        public void SendPacketToClient(int clientId, string packetName, Data data)
        {
            MuckPackNetworkTransport.SendToClient(clientId, SessionId, packetName, data);
        }
    }

    internal static class MuckPackNetworkTransport
    {
        /// <summary>
        /// One ID marks envelopes meant for clients and the other marks those meant for the server.
        /// Reception checks each against its own channel.
        /// </summary>
        private const int ClientEnvelopePacketId = 1950101;
        private const int ServerEnvelopePacketId = 1950102;
        /// <summary>
        /// Read back first in DispatchEnvelope. An envelope with a different magic or version is
        /// ignored.
        /// </summary>
        private const int EnvelopeMagic = 0x4B4D5543; // "KMUC"
        private const int EnvelopeVersion = 1;

        /// <summary>
        /// Keyed by RouteKey (session ID, newline, packet name) with ordinal comparison. Binding
        /// the same route again replaces the earlier handler.
        /// </summary>
        private static readonly Dictionary<string, Action<Packet>> ClientHandlers =
            new Dictionary<string, Action<Packet>>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Action<int, Packet>> ServerHandlers =
            new Dictionary<string, Action<int, Packet>>(StringComparer.Ordinal);
        /// <summary>
        /// Stores one key per sender and reason, so each distinct rejection is logged once and
        /// repeats stay silent.
        /// </summary>
        private static readonly HashSet<string> LoggedRejections =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// These are looked up by reflection and may be null if the game lacks a matching method.
        /// EnsureSendMethod turns that into an exception at send time.
        /// </summary>
        private static readonly MethodInfo ClientSendTcp =
            AccessTools.Method(typeof(ClientSend), "SendTCPData");
        private static readonly MethodInfo ServerSendTcpToAll =
            AccessTools.Method(typeof(ServerSend), "SendTCPDataToAll", new[] { typeof(Packet) });
        private static readonly MethodInfo ServerSendTcpToClient =
            AccessTools.Method(typeof(ServerSend), "SendTCPData", new[] { typeof(int), typeof(Packet) });

        /// <summary>
        /// Puts the envelope handler into the game's client handler table, but only once that table
        /// exists. Re-running it just overwrites the same slot.
        /// </summary>
        public static void RegisterClientEnvelopeHandler()
        {
            if (LocalClient.packetHandlers != null)
            {
                LocalClient.packetHandlers[ClientEnvelopePacketId] = HandleClientEnvelope;
            }
        }

        public static void RegisterServerEnvelopeHandler()
        {
            if (Server.PacketHandlers != null)
            {
                Server.PacketHandlers[ServerEnvelopePacketId] = HandleServerEnvelope;
            }
        }

        /// <summary>
        /// Returns false only when there is no packet or its ID is not an envelope ID. Returns true
        /// when the packet is consumed, whether it was dispatched, rejected or malformed.
        /// </summary>
        public static bool TryHandleTransportPacket(P2Packet? p2Packet, int channel)
        {
            if (!p2Packet.HasValue)
            {
                return false;
            }

            // This wrapper is disposed in the finally block on every path, including early returns
            // and exceptions.
            Packet packet = new Packet();
            try
            {
                SteamId sender = p2Packet.Value.SteamId;
                packet.SetBytes(p2Packet.Value.Data);
                // The declared length is the first int and does not count its own 4 bytes. For
                // example, a 24-byte buffer must declare 20.
                int actualLength = packet.Length();
                int declaredLength = packet.ReadInt();
                int packetId = packet.ReadInt();
                // The ID is checked before the length, so a non-envelope packet with any framing
                // is passed back as unhandled.
                if (packetId != ClientEnvelopePacketId && packetId != ServerEnvelopePacketId)
                {
                    return false;
                }

                if (actualLength != declaredLength + 4)
                {
                    MuckPackRuntime.LogWarning("Rejected DalteTra packet with an invalid frame length.");
                    return true;
                }

                // Channel 0 carries only client-bound envelopes and channel 1 only server-bound
                // ones. Anything mixed is dropped.
                bool directionMatches = (channel == 0 && packetId == ClientEnvelopePacketId)
                                        || (channel == 1 && packetId == ServerEnvelopePacketId);
                if (!directionMatches)
                {
                    LogRejectedOnce(sender, "wrong network channel");
                    return true;
                }

                // Without a local client the leader ID is 0, and the check below then treats no
                // sender as the leader.
                ulong leaderSteamId = LocalClient.instance != null
                    ? LocalClient.instance.serverHost.Value
                    : 0UL;
                bool senderMatchesLeader = leaderSteamId != 0UL && sender.Value == leaderSteamId;
                int clientId;
                // On success this also yields the game client ID that server handlers receive. It
                // stays −1 otherwise.
                bool senderIsKnownClient = TryResolveKnownClient(sender, out clientId);
                // The channel sets the direction. For channel 1 the policy needs a known member,
                // so clientId is always resolved whenever the server path runs.
                bool accepted = MuckPackNetworkTransportPolicy.ShouldAccept(
                    channel == 0 ? MuckPackNetworkDirection.ToClient : MuckPackNetworkDirection.ToServer,
                    MuckPackLobbyUi.IsLobbyHost(),
                    senderMatchesLeader,
                    senderIsKnownClient);
                if (!accepted)
                {
                    // The client-side reason includes the expected host and both flags. A change
                    // in any of them gives a new key, so it is logged again.
                    LogRejectedOnce(sender, channel == 0
                        ? "non-owner client packet sender (expected host=" + leaderSteamId + ", known member=" + senderIsKnownClient + ", local host=" + MuckPackLobbyUi.IsLobbyHost() + ")"
                        : "unknown or unauthorized lobby client");
                    return true;
                }

                if (channel == 0)
                {
                    HandleClientEnvelope(packet);
                }
                else
                {
                    HandleServerEnvelope(clientId, packet);
                }

                return true;
            }
            catch (Exception exception)
            {
                // Parsing errors, such as a packet too short to read, are counted as consumed so
                // they are not handled again elsewhere.
                MuckPackRuntime.LogWarning("Rejected malformed DalteTra transport packet: " + exception.Message);
                return true;
            }
            finally
            {
                packet.Dispose();
            }
        }

        /// <summary>
        /// Checks the arguments and stores the handler under its route. It then registers the
        /// client envelope handler, which covers the case where the game table did not exist at an
        /// earlier call.
        /// </summary>
        public static void BindClient(Session session, string packetName, Action<Packet> handler)
        {
            ValidateBinding(session, packetName, handler);
            ClientHandlers[RouteKey(session.SessionId, packetName)] = handler;
            RegisterClientEnvelopeHandler();
        }

        public static void BindServer(Session session, string packetName, Action<int, Packet> handler)
        {
            ValidateBinding(session, packetName, handler);
            ServerHandlers[RouteKey(session.SessionId, packetName)] = handler;
            RegisterServerEnvelopeHandler();
        }

        /// <summary>
        /// Builds, sends and disposes the envelope. It throws MissingMethodException before
        /// building anything if the reflected send method was not found.
        /// </summary>
        public static void SendToAllClients(string sessionId, string packetName, Data data)
        {
            EnsureSendMethod(ServerSendTcpToAll, "server-to-all-clients");
            // The envelope is disposed as soon as the send call returns.
            using (Packet packet = BuildEnvelope(ClientEnvelopePacketId, sessionId, packetName, data))
            {
                ServerSendTcpToAll.Invoke(null, new object[] { packet });
            }
        }

        public static void SendToClient(int clientId, string sessionId, string packetName, Data data)
        {
            EnsureSendMethod(ServerSendTcpToClient, "server-to-client");
            using (Packet packet = BuildEnvelope(ClientEnvelopePacketId, sessionId, packetName, data))
            {
                ServerSendTcpToClient.Invoke(null, new object[] { clientId, packet });
            }
        }

        /// <summary>
        /// The only client-side send; it uses the server-bound envelope ID.
        /// </summary>
        public static void SendToServer(string sessionId, string packetName, Data data)
        {
            EnsureSendMethod(ClientSendTcp, "client-to-server");
            using (Packet packet = BuildEnvelope(ServerEnvelopePacketId, sessionId, packetName, data))
            {
                ClientSendTcp.Invoke(null, new object[] { packet });
            }
        }

        /// <summary>
        /// Writes the packet ID (via the constructor), magic, version, session ID, packet name, int
        /// count and ints, then string count and strings. DispatchEnvelope reads them back in
        /// exactly this order. The caller owns and must dispose the result.
        /// </summary>
        private static Packet BuildEnvelope(int packetId, string sessionId, string packetName, Data data)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                throw new ArgumentException("A session ID is required.", nameof(sessionId));
            }

            if (string.IsNullOrWhiteSpace(packetName))
            {
                throw new ArgumentException("A packet name is required.", nameof(packetName));
            }

            // Null data or null arrays become empty, so an empty message still carries both counts
            // as 0.
            data = data ?? new Data();
            int[] ints = data.ints ?? Array.Empty<int>();
            string[] strings = data.strings ?? Array.Empty<string>();
            Packet packet = new Packet(packetId);
            packet.Write(EnvelopeMagic);
            packet.Write(EnvelopeVersion);
            packet.Write(sessionId);
            packet.Write(packetName);
            packet.Write(ints.Length);
            for (int i = 0; i < ints.Length; i++)
            {
                packet.Write(ints[i]);
            }

            packet.Write(strings.Length);
            for (int i = 0; i < strings.Length; i++)
            {
                // Null strings are sent as empty strings, so the receiver never reads a null.
                packet.Write(strings[i] ?? string.Empty);
            }

            return packet;
        }

        /// <summary>
        /// Runs on the client. An unknown route is logged and the message dropped.
        /// </summary>
        private static void HandleClientEnvelope(Packet packet)
        {
            DispatchEnvelope(packet, (route, payload) =>
            {
                Action<Packet> handler;
                if (ClientHandlers.TryGetValue(route, out handler))
                {
                    handler(payload);
                }
                else
                {
                    MuckPackRuntime.LogWarning("Ignored unknown client packet route " + route + ".");
                }
            });
        }

        /// <summary>
        /// Runs on the server. fromClient is passed to the handler so it knows the sender.
        /// </summary>
        private static void HandleServerEnvelope(int fromClient, Packet packet)
        {
            DispatchEnvelope(packet, (route, payload) =>
            {
                Action<int, Packet> handler;
                if (ServerHandlers.TryGetValue(route, out handler))
                {
                    handler(fromClient, payload);
                }
                else
                {
                    MuckPackRuntime.LogWarning("Ignored unknown server packet route " + route + " from client " + fromClient + ".");
                }
            });
        }

        /// <summary>
        /// Expects the read position to be at the magic value, just after the length and ID. It
        /// rebuilds the payload in a fresh packet that holds only the ints and then the strings.
        /// Any exception is caught and logged as malformed, including ones thrown by the handler
        /// itself.
        /// </summary>
        private static void DispatchEnvelope(Packet packet, Action<string, Packet> dispatch)
        {
            try
            {
                int magic = packet.ReadInt();
                // The version is read only when the magic matches, because || stops at the first
                // true test.
                if (magic != EnvelopeMagic || packet.ReadInt() != EnvelopeVersion)
                {
                    MuckPackRuntime.LogWarning("Ignored an invalid DalteTra packet envelope.");
                    return;
                }

                string sessionId = packet.ReadString();
                string packetName = packet.ReadString();
                int intCount = packet.ReadInt();
                // Counts are limited to 0–4096 ints and 0–1024 strings. Anything outside that
                // throws into the catch below and the packet is dropped.
                if (intCount < 0 || intCount > 4096)
                {
                    throw new InvalidOperationException("Invalid integer payload length.");
                }

                // The handler sees only the payload values, not the envelope header, and reads
                // them in the order they were sent.
                using (Packet inner = new Packet())
                {
                    for (int i = 0; i < intCount; i++)
                    {
                        inner.Write(packet.ReadInt());
                    }

                    int stringCount = packet.ReadInt();
                    if (stringCount < 0 || stringCount > 1024)
                    {
                        throw new InvalidOperationException("Invalid string payload length.");
                    }

                    for (int i = 0; i < stringCount; i++)
                    {
                        inner.Write(packet.ReadString());
                    }

                    // The packet given to the handler is disposed when dispatch returns, so a
                    // handler must read it then and not keep it.
                    using (Packet clone = new Packet(inner.ToArray()))
                    {
                        dispatch(RouteKey(sessionId, packetName), clone);
                    }
                }
            }
            catch (Exception exception)
            {
                MuckPackRuntime.LogWarning("Rejected malformed DalteTra network packet: " + exception.Message);
            }
        }

        /// <summary>
        /// The newline keeps the two parts apart: session "a" with name "b" becomes "a\nb". The
        /// same name in another session gets its own route.
        /// </summary>
        private static string RouteKey(string sessionId, string packetName)
        {
            return sessionId + "\n" + packetName;
        }

        /// <summary>
        /// A sender counts as known only if the lobby maps its Steam ID to a client ID, the server
        /// has that client with a player, and the player's Steam ID matches the sender. Any failed
        /// step returns false with clientId −1.
        /// </summary>
        private static bool TryResolveKnownClient(SteamId sender, out int clientId)
        {
            clientId = -1;
            int resolved;
            if (SteamLobby.steamIdToClientId == null
                || !SteamLobby.steamIdToClientId.TryGetValue(sender.Value, out resolved)
                || Server.clients == null
                || !Server.clients.TryGetValue(resolved, out Client client)
                || client?.player == null
                || client.player.steamId.Value != sender.Value)
            {
                return false;
            }

            clientId = resolved;
            return true;
        }

        private static void LogRejectedOnce(SteamId sender, string reason)
        {
            string key = sender.Value + "|" + reason;
            // HashSet.Add returns false for a key it already holds, and that skips the warning.
            if (LoggedRejections.Add(key))
            {
                MuckPackRuntime.LogWarning("Rejected DalteTra packet from Steam ID " + sender.Value + ": " + reason + ".");
            }
        }

        /// <summary>
        /// Shared by both bind methods. A null session or handler, or a blank name, throws before
        /// anything is stored.
        /// </summary>
        private static void ValidateBinding(Session session, string packetName, Delegate handler)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            if (string.IsNullOrWhiteSpace(packetName))
            {
                throw new ArgumentException("A packet name is required.", nameof(packetName));
            }

            if (handler == null)
            {
                throw new ArgumentNullException(nameof(handler));
            }
        }

        private static void EnsureSendMethod(MethodInfo method, string direction)
        {
            if (method == null)
            {
                throw new MissingMethodException("Muck's " + direction + " transport method was not found.");
            }
        }
    }
}
