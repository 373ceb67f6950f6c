/*
 * Drives a hosted game with remote players onto The Other Muck, then checks the pillar encounters,
 * the pillar beams and the tower gate as both the host and the remotes see them. OtherMuckRun
 * reaches the mod's internal types by name through Harmony reflection. It fakes remote requests by
 * writing pack envelopes that arrive as if from another SteamId. It reads back what the host sent
 * a remote by draining that remote's outgoing queue and keeping only the client-event payloads.
 * Its sequence counter is static and shared by every test in the run, so each remote request
 * carries a higher number than any before it.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using Steamworks;
using Steamworks.Data;
using TheOtherMuck;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace MuckExpansionPack.Tests
{
    /// <summary>A host game with remote players, brought onto The Other Muck through the mod's own voyage steps.</summary>
    internal static class OtherMuckRun
    {
        /// <summary>Reads a static member of one of the mod's internal types.</summary>
        public static object Static(string type, string member) => HarmonyLib.Traverse.Create(HarmonyLib.AccessTools.TypeByName(type)).Property(member).GetValue()
            ?? HarmonyLib.Traverse.Create(HarmonyLib.AccessTools.TypeByName(type)).Field(member).GetValue();
        /// <summary>
        /// Finds the method by name on the type found by name and invokes it with a null target, so
        /// only static methods can be called; args must match its parameters in count and type.
        /// </summary>
        public static object Call(string type, string method, params object[] args) => HarmonyLib.AccessTools.Method(HarmonyLib.AccessTools.TypeByName(type), method).Invoke(null, args);

        /// <summary>Injects a pack envelope as if sent by another SteamId: channel 1 = to the host, 0 = to the clients.</summary>
        public static void Envelope(ulong from, int channel, string session, string name, int[] ints, params string[] strings)
        {
            using Packet packet = new Packet(channel == 1 ? 1950102 : 1950101);
            // The envelope header is a fixed marker int followed by 1; SentEvents skips these same
            // two ints before reading the session, so the field order here must match the reading
            // order there.
            packet.Write(0x4B4D5543);
            packet.Write(1);
            packet.Write(session);
            packet.Write(name);
            // Ints and strings each go as a count followed by the values, so an empty array is
            // sent as a single 0.
            packet.Write(ints.Length);
            foreach (int value in ints) packet.Write(value);
            packet.Write(strings.Length);
            foreach (string value in strings) packet.Write(value);
            packet.WriteLength();
            // Delivers the bytes to the local host as though sent by from on the chosen channel;
            // callers step the scene before checking the result.
            SteamNetworking.SendP2PPacketFrom(from, SteamClient.SteamId, packet.ToArray(), channel);
        }

        /// <summary>Drains what the host sent to a remote on channel 0 and returns the pack events (their ints).</summary>
        public static System.Collections.Generic.List<int[]> SentEvents(ulong to)
        {
            var events = new System.Collections.Generic.List<int[]>();
            // Reads until the queue for to is empty, so each call consumes everything sent so far;
            // tests call it once and discard the result to start the next check from an empty
            // queue.
            for (P2Packet? sent = SteamNetworking.ReadP2PPacketSentTo(to, 0); sent.HasValue; sent = SteamNetworking.ReadP2PPacketSentTo(to, 0))
            {
                using Packet packet = new Packet(sent.Value.Data);
                // Skips the length int, then keeps only packets with the id Envelope uses for
                // channel 0; a skipped packet is still removed from the queue.
                packet.ReadInt();
                if (packet.ReadInt() != 1950101) continue;
                packet.ReadInt();
                packet.ReadInt();
                string session = packet.ReadString();
                packet.ReadString();
                int[] ints = new int[packet.ReadInt()];
                for (int i = 0; i < ints.Length; i++) ints[i] = packet.ReadInt();
                if (session == "muck.expansionpack.events.client") events.Add(ints);
            }
            return events;
        }

        /// <summary>
        /// Takes the last event whose first int is ProgressionSnapshot and drops its first three
        /// ints before decoding: for {ProgressionSnapshot, a, b, s0, s1, …}, FromInts receives {s0,
        /// s1, …}; Enumerable.Last throws InvalidOperationException when no snapshot was sent.
        /// </summary>
        public static OtherMuckNetworkSnapshot LastSnapshot(System.Collections.Generic.IEnumerable<int[]> events) =>
            OtherMuckNetworkSnapshot.FromInts(events.Last(e => e[0] == (int)MuckPackNetworkEvent.ProgressionSnapshot).Skip(3).ToArray());

        /// <summary>Remote request sequences only grow, across tests too (the host keeps the last one per SteamId).</summary>
        private static int sequence = 1000;
        /// <summary>
        /// Pre-increment, so the first request in a run gets 1001 and the next 1002.
        /// </summary>
        public static int NextSequence() => ++sequence;

        public static void CompleteAllPillars()
        {
            // Four registrations at the island centre take the completed-pillar count to four, the
            // count at which the beams, the sky beacon and the gate react in the tests below.
            for (int i = 0; i < 4; i++) TheOtherMuckRuntime.RegisterAncientPillarCompleted(TheOtherMuckRuntime.IslandCenter);
        }

        public static void Run(float seconds)
        {
            // Advances in 0.1 s steps until the summed time reaches seconds; Run(2.6f) takes about
            // 26 steps, and float rounding in t can add one more.
            for (float t = 0f; t < seconds; t += 0.1f) FrameLoop.Step(0.1f);
        }

        public static void HostOnIsland(int remotes = 1, System.Action lobby = null)
        {
            // The lobby callback runs before StartGame, so any setting it changes applies to this
            // game.
            LobbyKit.Host(remotes);
            lobby?.Invoke();
            SteamLobby.Instance.StartGame();
            Scene.Step(2);
            // Starts the voyage without a checkpoint, then runs the voyage's own steps in order:
            // generate the island, move the players to the crash site, prepare the arrival and
            // complete it.
            Assert.True(TheOtherMuckRuntime.DebugBeginVoyageWithoutCheckpoint());
            TheOtherMuckRuntime.GenerateOtherMuckForVoyage();
            TheOtherMuckRuntime.TeleportPlayersToBoatCrashSite();
            TheOtherMuckRuntime.PrepareOtherMuckArrivalPresentation();
            TheOtherMuckRuntime.CompleteVoyageArrival();
            // Unity defers Destroy until the end of the frame, so the controller is gone only
            // after the Step that follows.
            UnityEngine.Object.Destroy(GameObject.Find("The Other Muck Voyage Controller"));
            Scene.Step();
            Assert.Equal(TheOtherMuckState.OnOtherMuck, TheOtherMuckRuntime.State);
        }
    }

    /// <summary>
    /// xUnit runs the tests of one collection one at a time, and these tests share static game
    /// state.
    /// </summary>
    [Collection(GameCollection.Name)]
    public sealed class OtherMuckEncounterTests
    {
        private static void KillAll(System.Collections.Generic.IEnumerable<int> mobIds)
        {
            // ToArray snapshots the ids because hits can remove mobs from MobManager during the
            // loop; ids that are already gone are skipped by TryGetValue.
            foreach (int id in mobIds.ToArray())
            {
                if (MobManager.Instance.mobs.TryGetValue(id, out Mob mob)) mob.hitable.Hit(100000, 1f, 0, mob.transform.position, 0);
            }
        }

        [Fact]
        public void AncientPillarEncounterDropsTheSeededGemAndAPowerupAndShowsTheBeacon()
        {
            OtherMuckRun.HostOnIsland();
            // The pillar type is matched by name and its private pillarIndex is read through
            // Harmony; index 2 is also the index passed to GetGemName below.
            Component pillar = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().First(c => c.GetType().Name == "OtherMuckAncientPillarInteractable"
                && HarmonyLib.Traverse.Create(c).Field("pillarIndex").GetValue<int>() == 2);
            Assert.Equal("Activate Ancient Pillar", ((Interactable)pillar).GetName());
            int[] before = MobManager.Instance.mobs.Keys.ToArray();

            ((Interactable)pillar).Interact();
            Scene.Step();
            int[] spawned = MobManager.Instance.mobs.Keys.Except(before).ToArray();
            Assert.Equal(6 + 2, spawned.Length); // Normal (the lobby's default): six enemies and two brutes
            Assert.Equal(2, spawned.Count(id => MobManager.Instance.mobs[id].gameObject.name.StartsWith("Brute ")));
            Assert.NotNull(pillar.GetComponent<OtherMuckPillarBeacon>());

            KillAll(spawned);
            Scene.Step(60);
            // The expected gem name is computed from the same three inputs the reward uses: game
            // seed, run generation and pillar index.
            string gemName = OtherMuckPillarRewardPolicy.GetGemName(GameManager.GetSeed(), TheOtherMuckRuntime.RunGeneration, 2);
            Assert.Single(ItemManager.Instance.list.Values, drop => drop != null && drop.name == gemName);
            Assert.Single(ItemManager.Instance.list.Values, drop => drop != null && new[] { "Dumbbell", "Orange Juice", "Berserk" }.Contains(drop.name));
            Assert.Equal(1, TheOtherMuckRuntime.AncientPillarsCompleted);
            Assert.Contains(OtherMuckAncientPillarInteractable_Presentation(), entry => entry.Key == 2 && entry.Value);
        }

        [Fact]
        public void FourthPillarBendsTheBeamsOntoTheSummitAndRaisesTheSkyBeacon()
        {
            OtherMuckRun.HostOnIsland();
            OtherMuckRun.CompleteAllPillars();
            OtherMuckPillarBeacon[] beacons = UnityEngine.Object.FindObjectsOfType<OtherMuckPillarBeacon>();
            Assert.Equal(4, beacons.Length);
            Vector3 summit = HarmonyLib.Traverse.Create(UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().First(c => c.GetType().Name == "OtherMuckPillarConvergence")).Field("summit").GetValue<Vector3>();
            Assert.Null(GameObject.Find("Bob's Mommy Translucent Summit Beacon"));

            OtherMuckRun.Run(12.5f);
            // After 12.5 s, each beam's end point (LineRenderer position 1) sits exactly on the
            // summit, and the sky beacon exists with 1200 max particles.
            Assert.All(beacons, beacon => Assert.Equal(summit, beacon.GetComponentInChildren<LineRenderer>().GetPosition(1)));
            GameObject sky = GameObject.Find("Bob's Mommy Translucent Summit Beacon");
            Assert.NotNull(sky);
            Assert.Equal(1200, sky.GetComponentInChildren<ParticleSystem>().main.maxParticles);
        }

        [Fact]
        public void TowerGateCountsDownThenOpensForANearbyPlayerAndClientsGetItsState()
        {
            OtherMuckRun.HostOnIsland();
            Component gate = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().First(c => c.GetType().Name == "OtherMuckTowerGateInteractable");
            Assert.Equal("The gate is locked.", ((Interactable)gate).GetName());
            OtherMuckRun.CompleteAllPillars();
            // The gate is still locked 11 s after the fourth pillar and can be unlocked by 12.5 s,
            // so its countdown ends between the two.
            OtherMuckRun.Run(11f);
            Assert.Equal("The gate is locked.", ((Interactable)gate).GetName());
            OtherMuckRun.Run(1.5f);
            Assert.Equal("Unlock gate.", ((Interactable)gate).GetName());

            // The remote player asks from afar: refused; then from beside the gate: opened by the host.
            int generation = (int)HarmonyLib.Traverse.Create(OtherMuckRun.Static("TheOtherMuck.OtherMuckTowerGateRuntime", "Owner")).Property("Generation").GetValue();
            PlayerManager remote = GameManager.players[1];
            remote.transform.position = gate.transform.position + Vector3.up * 60f;
            // The request carries a fresh sequence number and then the gate's current generation;
            // sent while the remote is 60 m above the gate, it is refused and the gate still
            // offers to unlock.
            OtherMuckRun.Envelope(201UL, 1, "muck.expansionpack.requests.server", "ServerHandlePackRequest", new[] { 17, 0, OtherMuckRun.NextSequence(), generation });
            Scene.Step();
            Assert.Equal("Unlock gate.", ((Interactable)gate).GetName());
            remote.transform.position = gate.GetComponent<Collider>().bounds.center + Vector3.right * 2f;
            Quaternion closed = gate.transform.localRotation;
            OtherMuckRun.SentEvents(201UL);
            OtherMuckRun.Envelope(201UL, 1, "muck.expansionpack.requests.server", "ServerHandlePackRequest", new[] { 17, 0, OtherMuckRun.NextSequence(), generation });
            Scene.Step();
            Assert.True(((Interactable)gate).IsStarted());
            Assert.Equal(OtherMuckTowerGateState.Opening, OtherMuckRun.LastSnapshot(OtherMuckRun.SentEvents(201UL)).GateState);
            // 2.6 s after opening starts, the clients' snapshot reports Open and the gate has
            // turned more than 45° from its closed rotation.
            OtherMuckRun.Run(2.6f);
            Assert.Equal(OtherMuckTowerGateState.Open, OtherMuckRun.LastSnapshot(OtherMuckRun.SentEvents(201UL)).GateState);
            Assert.True(Quaternion.Angle(closed, gate.transform.localRotation) > 45f);
        }

        private static System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<int, bool>> OtherMuckAncientPillarInteractable_Presentation() =>
            (System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<int, bool>>)OtherMuckRun.Call("TheOtherMuck.OtherMuckAncientPillarInteractable", "GetPresentation");

        private readonly ITestOutputHelper output;
        public OtherMuckEncounterTests(ITestOutputHelper output) { this.output = output; }

    }
}
