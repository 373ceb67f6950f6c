// Stand-in for Facepunch.Steamworks (SteamId, Friend, SteamClient, SteamMatchmaking, SteamNetworking,
// Lobby, P2Packet), written from how the mod and the game stand-in call it. P2P is an in-memory queue
// between the SteamIds of this process; lobbies live in a process-wide table. Not Facepunch's code.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public struct SteamId : IEquatable<SteamId>
    {
        public ulong Value;

        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId id) => id.Value;

        public bool Equals(SteamId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is SteamId other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
    }

    public struct Friend
    {
        public SteamId Id;

        public Friend(SteamId steamid)
        {
            Id = steamid;
        }

        /// <summary>
        /// Other users are named by their id digits in this stub, while Steamworks gives their
        /// persona name.
        /// </summary>
        public string Name => SteamClient.SteamId.Value == Id.Value ? SteamClient.Name : Id.ToString();
    }

    public enum Result { OK = 1 }

    public enum P2PSend { Reliable }

    // The local Steam user of this process; a test or host sets it.
    public static class SteamClient
    {
        public static SteamId SteamId { get; set; }
        public static string Name { get; set; } = string.Empty;
        public static bool IsValid { get; set; }
    }

    public static class SteamMatchmaking
    {
        public static Task<Lobby?> CreateLobbyAsync(int maxMembers = 100)
        {
            return Task.FromResult<Lobby?>(Lobby.Create(SteamClient.SteamId, maxMembers));
        }
    }

    public static class SteamNetworking
    {
        private static readonly Dictionary<(ulong, int), Queue<P2Packet>> queues = new Dictionary<(ulong, int), Queue<P2Packet>>();

        /// <summary>
        /// This stub ignores the send type and always returns true, while Steamworks can report a
        /// failed send.
        /// </summary>
        public static bool SendP2PPacket(SteamId steamid, byte[] data, int length = -1, int nChannel = 0, P2PSend sendType = P2PSend.Reliable)
        {
            return SendP2PPacketFrom(SteamClient.SteamId, steamid, length < 0 ? data : data.AsSpan(0, length).ToArray(), nChannel);
        }

        public static P2Packet? ReadP2PPacket(int channel = 0)
        {
            return ReadP2PPacketSentTo(SteamClient.SteamId, channel);
        }

        // Stand-in only: queues a packet as if the SteamId `from` had sent it to `to`.
        public static bool SendP2PPacketFrom(SteamId from, SteamId to, byte[] data, int channel = 0)
        {
            lock (queues)
            {
                Queue(to, channel).Enqueue(new P2Packet { SteamId = from, Data = (byte[])data.Clone() });
            }
            return true;
        }

        // Stand-in only: takes the oldest packet queued for `to` on the channel (e.g. what the local side sent a remote player).
        public static P2Packet? ReadP2PPacketSentTo(SteamId to, int channel = 0)
        {
            lock (queues)
            {
                Queue<P2Packet> queue = Queue(to, channel);
                return queue.Count > 0 ? queue.Dequeue() : (P2Packet?)null;
            }
        }

        private static Queue<P2Packet> Queue(SteamId to, int channel)
        {
            lock (queues)
            {
                if (!queues.TryGetValue((to.Value, channel), out Queue<P2Packet> queue))
                {
                    queue = new Queue<P2Packet>();
                    queues[(to.Value, channel)] = queue;
                }
                return queue;
            }
        }
    }
}

namespace Steamworks.Data
{
    public struct P2Packet
    {
        public SteamId SteamId;
        public byte[] Data;
    }

    public struct Lobby
    {
        private sealed class State
        {
            public SteamId Owner;
            public int MaxMembers;
            public bool Joinable;
            public bool Public;
            public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
        }

        // Lobby ids are kept apart from user ids.
        private static ulong nextId = 1UL << 60;
        private static readonly Dictionary<ulong, State> lobbies = new Dictionary<ulong, State>();

        private Lobby(SteamId id)
        {
            Id = id;
        }

        public SteamId Id { get; }

        public Friend Owner => new Friend(Find()?.Owner ?? default);

        // Stand-in only: a new lobby owned by any SteamId (CreateLobbyAsync uses it for the local user).
        public static Lobby Create(SteamId owner, int maxMembers)
        {
            var lobby = new Lobby(nextId++);
            lobbies[lobby.Id.Value] = new State { Owner = owner, MaxMembers = maxMembers };
            return lobby;
        }

        public bool SetData(string key, string value)
        {
            State state = Find();
            if (state == null)
            {
                return false;
            }
            state.Data[key] = value;
            return true;
        }

        public bool SetPublic()
        {
            State state = Find();
            if (state != null)
            {
                state.Public = true;
            }
            return state != null;
        }

        public bool SetJoinable(bool b)
        {
            State state = Find();
            if (state != null)
            {
                state.Joinable = b;
            }
            return state != null;
        }

        public void Leave()
        {
            // Leaving deletes the whole lobby in this stub, while in Steam the lobby stays as long
            // as other members remain.
            lobbies.Remove(Id.Value);
        }

        private State Find()
        {
            return lobbies.TryGetValue(Id.Value, out State state) ? state : null;
        }
    }
}
