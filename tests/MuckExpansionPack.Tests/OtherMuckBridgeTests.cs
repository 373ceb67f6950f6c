/*
 * Covers the bridge that carries Other Muck state between host and clients. On the host, a
 * client's state-snapshot request is answered with a progression snapshot and a pillar event whose
 * ints mirror what the client's handler reads. On a joined client, a snapshot, a storm timeline
 * and a pillar event sent from host 100 are applied to the static runtimes, the gate owner, the
 * storm controller and the pillar presentation. Both tests inject envelopes through OtherMuckRun
 * and read private state with Harmony's Traverse.
 */
using System.Linq;
using Steamworks;
using Steamworks.Data;
using TheOtherMuck;
using UnityEngine;
using Xunit;

namespace MuckExpansionPack.Tests
{
    [Collection(GameCollection.Name)]
    public sealed class OtherMuckBridgeTests
    {
        private const string Events = "muck.expansionpack.events.client";

        [Fact]
        public void JoiningClientIsSentThePillarStatesInTheFormItsHandlerReads()
        {
            OtherMuckRun.HostOnIsland();
            // The pillar is picked by its private index field, so the test uses index 2
            // specifically.
            Component pillar = Object.FindObjectsOfType<MonoBehaviour>().First(c => c.GetType().Name == "OtherMuckAncientPillarInteractable"
                && HarmonyLib.Traverse.Create(c).Field("pillarIndex").GetValue<int>() == 2);
            ((Interactable)pillar).Interact();
            Scene.Step();
            // Reads and discards the events the interaction queued, so the next read holds only
            // the reply to the request.
            OtherMuckRun.SentEvents(201UL);

            // Requests a state snapshot for client 201, with -1 and a fresh sequence number.
            OtherMuckRun.Envelope(201UL, 1, "muck.expansionpack.requests.server", "ServerHandlePackRequest", new[] { (int)MuckPackNetworkRequest.RequestStateSnapshot, -1, OtherMuckRun.NextSequence() });
            Scene.Step();
            var sent = OtherMuckRun.SentEvents(201UL);
            Assert.Equal(TheOtherMuckState.OnOtherMuck, OtherMuckRun.LastSnapshot(sent).State);
            // Exactly one pillar event is sent, laid out as event id, completed flag and pillar
            // index.
            int[] pillarEvent = sent.Single(e => e[0] == (int)MuckPackNetworkEvent.OtherMuckPillarStarted);
            Assert.Equal(0, pillarEvent[1]); // started, not completed
            Assert.Equal(2, pillarEvent[2]); // the pillar's index
        }

        [Fact]
        public void ClientAppliesTheHostsSnapshotStormAndPillarEvents()
        {
            LobbyKit.JoinGame();
            // The storm timeline string starts with the lobby id and a colon, so the client can
            // match it to its session.
            string session = SteamManager.Instance.currentLobby.Id.Value + ":";

            // The gate is Ready at generation 100000, the same number that leads the storm
            // timeline below.
            int[] snapshot = new OtherMuckNetworkSnapshot(TheOtherMuckState.OnOtherMuck, 4, false, false, false, 0, 0, 0, 2, false, false, -1, -1, 0,
                gateState: OtherMuckTowerGateState.Ready, gateGeneration: 100000, milestoneElapsedMs: 12000, gateRevision: 3).ToInts();
            OtherMuckRun.Envelope(100UL, 0, Events, "ClientHandlePackEvent", new[] { (int)MuckPackNetworkEvent.ProgressionSnapshot, 0, -1 }.Concat(snapshot).ToArray(), string.Empty);
            OtherMuckRun.Envelope(100UL, 0, Events, "ClientHandlePackEvent", new[] { (int)MuckPackNetworkEvent.StormTimeline, 0, -1 }, session + "100000|1|1|0.4|0|0|0");
            // Flag 1 marks pillar 3 as completed, and the presentation check at the end depends on
            // it.
            OtherMuckRun.Envelope(100UL, 0, Events, "ClientHandlePackEvent", new[] { (int)MuckPackNetworkEvent.OtherMuckPillarStarted, 1, 3 }, string.Empty);
            Scene.Step();

            Assert.Equal(TheOtherMuckState.OnOtherMuck, TheOtherMuckRuntime.State);
            // The snapshot alone marks all pillars complete.
            Assert.True(TheOtherMuckRuntime.AreAncientPillarsComplete());
            object owner = OtherMuckRun.Static("TheOtherMuck.OtherMuckTowerGateRuntime", "Owner");
            Assert.Equal(OtherMuckTowerGateState.Ready, HarmonyLib.Traverse.Create(owner).Property("State").GetValue<OtherMuckTowerGateState>());
            Assert.NotNull(GameObject.Find("The Other Muck Storm Controller"));
            var presentation = (System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<int, bool>>)
                OtherMuckRun.Call("TheOtherMuck.OtherMuckAncientPillarInteractable", "GetPresentation");
            Assert.Contains(presentation, entry => entry.Key == 3 && entry.Value);
        }
    }
}
