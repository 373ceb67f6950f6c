/*
 * Relays tower-room chest opening between clients and the host over one packet session. Configure
 * plugs this class's delegates into the tower runtime and chest interactable, then registers the
 * packet handlers. A client's open request carries a rising per-client sequence number. The host
 * checks the sender, drops stale sequence numbers, requires a living player, asks the tower
 * runtime to open, and replies with a manifest snapshot. Powerup rewards become either a chooser
 * offer or a host-side drop announced to clients; presentations that throw are queued and retried
 * by Tick. Clients buffer announced drops until their manifest generation catches up, and Reset
 * clears all of this shared static state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MuckExpansionPack.Networking;
using UnityEngine;
using TheOtherMuck;

namespace MuckExpansionPack
{
    [HarmonyPatch]
    internal static class MuckPackTowerRoomNetworkRuntime
    {
        /// <summary>
        /// One named session carries the "open", "snapshot" and "drop" packets, so both sides bind
        /// handlers against it.
        /// </summary>
        private static readonly Session Session = new Session("daltetra.tower.rooms");
        /// <summary>
        /// Host side: the highest accepted request number per Steam id. Requests that are replayed
        /// or arrive out of order are rejected against it.
        /// </summary>
        private static readonly Dictionary<ulong, int> Sequences = new Dictionary<ulong, int>();
        /// <summary>
        /// Retry actions are keyed "choice:&lt;client id&gt;" or "drop:&lt;drop id&gt;", so a
        /// repeated failure for the same player or drop overwrites its entry instead of adding
        /// another.
        /// </summary>
        private static readonly Dictionary<string, Action> PendingPresentation = new Dictionary<string, Action>();
        /// <summary>
        /// Client side: announced drops keyed by drop id, each holding generation, drop id, powerup
        /// id and the raw bits of x, y and z.
        /// </summary>
        private static readonly Dictionary<int, int[]> PendingDrops = new Dictionary<int, int[]>();
        /// <summary>
        /// Drop ids this client has already applied, so a resent drop packet cannot spawn its
        /// powerup twice.
        /// </summary>
        private static readonly HashSet<int> AppliedDrops = new HashSet<int>();
        private static int sequence;
        private static float nextRetry;

        /// <summary>
        /// Meant to run once at setup. BindClient and BindServer also run as Harmony postfixes, so
        /// handlers are registered again whenever the game builds its packet tables.
        /// </summary>
        public static void Configure()
        {
            OtherMuckTowerChestInteractable.NetworkOpenRequest = Request;
            OtherMuckTowerRoomRuntime.ParticipantCount = CountParticipants;
            OtherMuckTowerRoomRuntime.GrantReward = Reward;
            OtherMuckTowerRoomRuntime.SnapshotChanged = Broadcast;
            OtherMuckTowerRoomRuntime.SessionReset = Reset;
            BindClient();
            BindServer();
        }

        public static void Reset()
        { Sequences.Clear(); sequence = 0; PendingPresentation.Clear(); PendingDrops.Clear(); AppliedDrops.Clear(); nextRetry = 0; }
        /// <summary>
        /// Forgetting a player's sequence lets a later session from that Steam id start numbering
        /// from 1 again.
        /// </summary>
        public static void RemovePlayer(ulong steam) => Sequences.Remove(steam);

        [HarmonyPatch(typeof(LocalClient), "InitializeClientData"), HarmonyPostfix]
        private static void BindClient()
        {
            MuckPackPacketBinding.BindClient(Session, "snapshot", ReadSnapshot);
            MuckPackPacketBinding.BindClient(Session, "drop", ReadDrop);
        }

        [HarmonyPatch(typeof(Server), "InitializeServerPackets"), HarmonyPostfix]
        private static void BindServer() =>
            MuckPackPacketBinding.BindServer(Session, "open", ReadRequest);

        /// <summary>
        /// A client id counts only if all of these hold: it has a player with a nonzero Steam id,
        /// the lobby maps that Steam id back to this same client id, and it is either the local
        /// host or accepted by the handshake runtime.
        /// </summary>
        private static bool Known(int id, out ulong steam)
        {
            steam = 0UL; Client client;
            if (Server.clients == null || !Server.clients.TryGetValue(id, out client) || client?.player == null) return false;
            steam = client.player.steamId.Value; int bound;
            return steam != 0 && SteamLobby.steamIdToClientId != null &&
                   SteamLobby.steamIdToClientId.TryGetValue(steam, out bound) && bound == id &&
                   ((LocalClient.instance != null && id == LocalClient.instance.myId) ||
                    MuckPackHandshakeRuntime.IsClientAccepted(id));
        }

        /// <summary>
        /// The count never drops below 1. For example, three connected clients with two passing
        /// Known gives 2, and none passing gives 1.
        /// </summary>
        private static int CountParticipants() =>
            Server.clients != null ? Math.Max(1, Server.clients.Keys.Count(id => Known(id, out _))) : 1;

        /// <summary>
        /// Liveness is checked against both the game's player manager and the server's client
        /// record, so either one reporting death or zero HP rejects the player. The position is
        /// only meaningful when this returns true.
        /// </summary>
        private static bool Living(int id, out Vector3 position)
        {
            position = Vector3.zero;
            PlayerManager player;
            if (GameManager.state != GameManager.GameState.Game || !Known(id, out _) || GameManager.players == null ||
                !GameManager.players.TryGetValue(id, out player) || player == null || player.dead || player.disconnected ||
                Server.clients[id].player.dead || Server.clients[id].player.currentHp <= 0)
                return false;
            position = player.transform.position;
            return true;
        }

        private static void Request(int generation, int logicalId)
        {
            // Stopping at int.MaxValue keeps the increment from wrapping negative, which the host
            // would reject anyway.
            if (sequence == int.MaxValue || LocalClient.instance == null) return;
            int next = ++sequence;
            // The host handles its own request directly rather than sending it over the network.
            if (LocalClient.serverOwner) Handle(LocalClient.instance.myId, generation, logicalId, next);
            else Session.SendPacketToServer("open", new Data { ints = new[] { 18, generation, logicalId, next } });
        }

        private static void ReadRequest(int id, Packet packet)
        {
            // Exactly four ints with the leading tag 18; anything else is ignored.
            if (!LocalClient.serverOwner || packet.UnreadLength() != sizeof(int) * 4 || packet.ReadInt() != 18) return;
            Handle(id, packet.ReadInt(), packet.ReadInt(), packet.ReadInt());
        }

        private static void Handle(int id, int generation, int logicalId, int next)
        {
            ulong steam;
            // Example: with 5 stored, a request numbered 5 is rejected and one numbered 6 is
            // accepted.
            if (!Known(id, out steam) || next <= 0 || Sequences.TryGetValue(steam, out int previous) && next <= previous) return;
            // The number is recorded before the liveness check, so a request from a dead player
            // still uses up its sequence.
            Sequences[steam] = next;
            Vector3 position;
            if (!Living(id, out position)) return;
            OtherMuckTowerRoomRuntime.TryOpen(id, generation, logicalId, true, position);
            // The requester gets a snapshot whatever TryOpen decided, which lets that client
            // resync its manifest.
            SendSnapshot(id);
        }

        /// <summary>
        /// Returns whether the reward was handled. In rebalanced mode it refuses while an offer is
        /// already pending; if opening the offer throws, it still reports success and queues a
        /// per-player retry.
        /// </summary>
        private static bool Reward(int id, float white, float blue, float gold, Vector3 position)
        {
            Vector3 _;
            if (!Living(id, out _) || ItemManager.Instance == null) return false;
            if (MuckPackRuntime.IsRebalancedActive())
            {
                if (MuckPackPowerupRewardRuntime.HasPendingOffer(id) || Server.clients[id].player.powerups == null) return false;
                try { return MuckPackPowerupRewardRuntime.TryOpenChestOffer(id, white, blue, gold, position); }
                catch (Exception exception)
                {
                    MuckPackRuntime.LogWarning("Tower chooser presentation deferred: " + exception.Message);
                    PendingPresentation["choice:" + id] = () => MuckPackPowerupRewardRuntime.RetryPendingOfferPresentation(id);
                    return true;
                }
            }

            Powerup item = ItemManager.Instance.GetRandomPowerup(white, blue, gold);
            if (item == null) return false;
            // The drop id comes from the item manager so the host and clients refer to the same
            // dropped object.
            int drop = ItemManager.Instance.GetNextId();
            ItemManager.Instance.DropPowerupAtPosition(item.id, position, drop);
            int generation = OtherMuckTowerRoomRuntime.Owner.Current.Generation;
            // Packet layout is tag 25, generation, drop id, powerup id, then x, y and z. The
            // floats travel as their raw bits, so clients rebuild exactly the host's position.
            Data payload = new Data { ints = new[] { 25, generation, drop, item.id,
                BitConverter.ToInt32(BitConverter.GetBytes(position.x), 0),
                BitConverter.ToInt32(BitConverter.GetBytes(position.y), 0),
                BitConverter.ToInt32(BitConverter.GetBytes(position.z), 0) } };
            Action publish = () =>
            {
                // Before each send, the drop must still be in the item list, so a retry does not
                // announce a powerup that was already picked up.
                if (ItemManager.Instance != null && ItemManager.Instance.list.ContainsKey(drop))
                    Session.SendPacketToAllClients("drop", payload);
            };
            try { publish(); }
            catch (Exception exception)
            {
                MuckPackRuntime.LogWarning("Tower drop presentation deferred: " + exception.Message);
                PendingPresentation["drop:" + drop] = publish;
            }
            return true;
        }

        /// <summary>
        /// Expected to be called regularly. Clients only retry buffered drops. The host retries at
        /// most once per second and discards queued work when no manifest is active.
        /// </summary>
        public static void Tick()
        {
            if (!LocalClient.serverOwner) { ApplyPendingDrops(); return; }
            if (!LocalClient.serverOwner || Time.unscaledTime < nextRetry) return;
            nextRetry = Time.unscaledTime + 1f;
            if (OtherMuckTowerRoomRuntime.Owner.Current == null) { PendingPresentation.Clear(); return; }
            // The loop walks a copy because successful entries are removed. Entries that throw
            // stay queued for the next pass.
            foreach (KeyValuePair<string, Action> pending in PendingPresentation.ToArray())
            {
                try { pending.Value(); PendingPresentation.Remove(pending.Key); }
                catch (Exception) { }
            }
        }

        private static void ReadDrop(Packet packet)
        {
            // Requires exactly seven ints with tag 25. The six values after the tag are
            // generation, drop id, powerup id, x, y, z.
            if (LocalClient.serverOwner || packet.UnreadLength() != sizeof(int) * 7 || packet.ReadInt() != 25) return;
            int[] values = new int[6];
            for (int index = 0; index < values.Length; ++index) values[index] = packet.ReadInt();
            // Negative ids or generation, drops already applied, and a full buffer of 32 entries
            // are rejected. A resend of a buffered drop replaces its entry.
            if (values[0] < 0 || values[1] < 0 || values[2] < 0 || AppliedDrops.Contains(values[1]) || PendingDrops.Count >= 32) return;
            PendingDrops[values[1]] = values; ApplyPendingDrops();
        }

        private static void ApplyPendingDrops()
        {
            OtherMuckTowerRoomManifest manifest = OtherMuckTowerRoomRuntime.Owner.Current;
            if (manifest == null || ItemManager.Instance == null || ItemManager.Instance.allPowerups == null) return;
            foreach (KeyValuePair<int, int[]> pending in PendingDrops.ToArray())
            {
                int[] drop = pending.Value;
                // A drop from a newer generation than the local manifest stays buffered until a
                // snapshot catches the manifest up.
                if (drop[0] > manifest.Generation) continue;
                bool applied = OtherMuckTowerRoomPolicy.CanApplyRewardPresentation(
                    drop[0], manifest.Generation, AppliedDrops.Contains(drop[1]));
                // Drops the policy refuses, such as stale or already applied ones, are discarded
                // rather than retried.
                if (!applied) { PendingDrops.Remove(pending.Key); continue; }
                Vector3 position = new Vector3(BitConverter.ToSingle(BitConverter.GetBytes(drop[3]), 0),
                    BitConverter.ToSingle(BitConverter.GetBytes(drop[4]), 0), BitConverter.ToSingle(BitConverter.GetBytes(drop[5]), 0));
                // A non-finite coordinate or an unknown powerup id discards the drop.
                if (!OtherMuckTowerRoomPolicy.Finite(position.x) || !OtherMuckTowerRoomPolicy.Finite(position.y) || !OtherMuckTowerRoomPolicy.Finite(position.z) || !ItemManager.Instance.allPowerups.ContainsKey(drop[2]))
                {
                    PendingDrops.Remove(pending.Key); continue;
                }
                AppliedDrops.Add(drop[1]); PendingDrops.Remove(pending.Key);
                // The spawn is skipped if an item with this id already exists locally, but the id
                // is still marked applied.
                if (!ItemManager.Instance.list.ContainsKey(drop[1])) ItemManager.Instance.DropPowerupAtPosition(drop[2], position, drop[1]);
            }
        }

        private static Data Snapshot()
        {
            OtherMuckTowerRoomManifest manifest = OtherMuckTowerRoomRuntime.Owner.Current;
            // Invalid or missing manifests produce null, and callers then send nothing.
            return OtherMuckTowerRoomPolicy.Valid(manifest) ? new Data { ints = new[] { 25 }, strings = new[] { manifest.ToJson() } } : null;
        }

        public static void Broadcast()
        {
            if (!LocalClient.serverOwner) return;
            Data data = Snapshot();
            if (data != null) Session.SendPacketToAllClients("snapshot", data);
        }

        public static void SendSnapshot(int id)
        {
            Data data = Snapshot();
            if (LocalClient.serverOwner && data != null) Session.SendPacketToClient(id, "snapshot", data);
        }

        /// <summary>
        /// The length is checked before reading: at least 8 bytes and at most 32768 plus 12. After
        /// the string, the packet must be fully consumed.
        /// </summary>
        private static void ReadSnapshot(Packet packet)
        {
            if (LocalClient.serverOwner || packet.UnreadLength() < sizeof(int) * 2 ||
                packet.UnreadLength() > 32768 + sizeof(int) * 3 || packet.ReadInt() != 25) return;
            string manifest = packet.ReadString();
            if (packet.UnreadLength() != 0) return;
            OtherMuckTowerRoomManifest confirmed = OtherMuckTowerRoomManifest.Read(manifest);
            // An unreadable manifest comes back null and is ignored.
            if (confirmed != null) OtherMuckTowerRoomRuntime.ApplyConfirmed(confirmed);
        }
    }
}
