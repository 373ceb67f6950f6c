/*
 * Drives the Smeagull boss fight in a simulated game, once as host and once as a joined client.
 * The host test forces the run to Complete through a network snapshot and spawns the portal
 * sequence. It then advances simulated time with OtherMuckRun.Run and Scene.Step, reading the pack
 * events sent to remote 201 to check boulder volleys, the support-wave shield, hit blocking and
 * the Portal Key drop. The client test builds a bare client scene, spawns the host's mobs by id
 * and feeds it host events, checking that shield, supporter marker and boulder damage are
 * reproduced locally.
 */
using System.Globalization;
using System.Linq;
using Steamworks;
using TheOtherMuck;
using UnityEngine;
using Xunit;

namespace MuckExpansionPack.Tests
{
    /// <summary>
    /// The shared collection keeps these tests from running in parallel with the other tests in it,
    /// which touch the same static game singletons.
    /// </summary>
    [Collection(GameCollection.Name)]
    public sealed class OtherMuckSmeagullTests
    {
        /// <summary>
        /// Reads the IsShielded member of the controller named by its full type-name string through
        /// OtherMuckRun.Static and unboxes it; the cast throws if the result is not a bool.
        /// </summary>
        private static bool Shielded => (bool)OtherMuckRun.Static("TheOtherMuck.OtherMuckSmeagullSupportController", "IsShielded");
        /// <summary>
        /// Finds supporters by their SmeagullSupportMobMarker component, matched by type name;
        /// ToArray takes a snapshot, so later spawns or deaths are not reflected in the returned
        /// array.
        /// </summary>
        private static Mob[] Supports() => MobManager.Instance.mobs.Values.Where(m => m.GetComponents<MonoBehaviour>().Any(c => c.GetType().Name == "SmeagullSupportMobMarker")).ToArray();

        /// <summary>The remote player's melee hit on a mob, sent to the host as the game sends it.</summary>
        private static void RemoteHit(Mob mob, int damage)
        {
            using Packet packet = new Packet(3);
            // The order is fixed: mob id, then damage, then values the test keeps constant (1f, 0,
            // the mob's position, 0).
            packet.Write(mob.GetId()); packet.Write(damage); packet.Write(1f); packet.Write(0); packet.Write(mob.transform.position); packet.Write(0);
            // WriteLength must follow the last field so that the length covers the whole body.
            packet.WriteLength();
            // Delivered as if remote 201 sent it to the local Steam id on P2P channel 1; the
            // following Scene.Step lets the host process it, so hp can be checked right after the
            // call.
            SteamNetworking.SendP2PPacketFrom(201UL, SteamClient.SteamId, packet.ToArray(), 1);
            Scene.Step();
        }

        [Fact]
        public void SmeagullThrowsBouldersShieldsItselfBehindSupportWavesAndDropsThePortalKey()
        {
            // Starts as host; the later reads of events sent to 201 rely on that remote being in
            // the game.
            OtherMuckRun.HostOnIsland();
            PlayerMovement.Instance.playerCam = new GameObject("Camera").transform;
            PlayerStatus host = PlayerStatus.Instance; // the host's own body
            MobManager.Instance.GetNextId(); // an id already used this run: the unspawned prefabs' hitables carry id 0
            // Jumps straight to Complete through the same snapshot path a client receives, so none
            // of the earlier stages have to be played.
            TheOtherMuckRuntime.ApplyNetworkSnapshot(new OtherMuckNetworkSnapshot(TheOtherMuckState.Complete, 4, false, true, true, 0, 0, 0, 2, true, false, -1, -1, 0));
            TheOtherMuckRuntime.SpawnPostStormPortalSequence(); // as the storm's end does
            // The state is already SmeagullSummoned when the call returns, with no time stepped.
            Assert.Equal(TheOtherMuckState.SmeagullSummoned, TheOtherMuckRuntime.State);
            // Single also proves that exactly one mob named Smeagull exists.
            Mob smeagull = MobManager.Instance.mobs.Values.Single(m => m.name == "Smeagull");
            // Called only for its side effect: the result is discarded, so the next read returns
            // only what the volley phase sends.
            OtherMuckMommyTests.PackEvents(201UL);

            // A volley of boulders (Normal, the lobby's default: six) falls on the players after its warning circles; clients are shown the same strikes.
            OtherMuckRun.Run(2.05f);
            // Each strike's text is split on '|'; fields 0-2 are parsed below as the impact
            // position and field 3 as its damage.
            string[][] strikes = OtherMuckMommyTests.PackEvents(201UL).Where(e => e.ints[0] == (int)MuckPackNetworkEvent.SmeagullBoulderStrike).Select(e => e.text.Split('|')).ToArray();
            Assert.Equal(6, strikes.Length);
            // One warning circle per strike exists before impact.
            Assert.Equal(6, Object.FindObjectsOfType<Transform>().Count(t => t.name == "Boulder Impact Warning"));
            Vector3[] impacts = strikes.Select(p => new Vector3(float.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture), float.Parse(p[2], CultureInfo.InvariantCulture))).ToArray();
            host.transform.position = impacts[0]; // the host stands under the first boulder
            float hp = host.hp;
            // 1.3 s more lets every boulder land and its warning be removed.
            OtherMuckRun.Run(1.3f);
            // Every strike within 2.8 m of the first impact also hits the host, and the first
            // strike's damage is used for each. For example, two strikes inside that radius at
            // damage 14 give hp - 28.
            int under = impacts.Count(p => Vector3.Distance(p, impacts[0]) <= 2.8f);
            Assert.Equal(hp - under * int.Parse(strikes[0][3], CultureInfo.InvariantCulture), host.hp);
            Assert.Equal(0, Object.FindObjectsOfType<Transform>().Count(t => t.name == "Boulder Impact Warning"));

            // Below its first health threshold (66-84 %, above the second's 41-59 %) a shield rises and a support wave spawns; while any supporter lives Smeagull takes no hit.
            smeagull.hitable.Hit(smeagull.hitable.maxHp * 38 / 100, 1f, 0, smeagull.transform.position, 0);
            Scene.Step();
            Assert.True(Shielded);
            Mob[] wave = Supports();
            Assert.NotEmpty(wave);
            Assert.NotNull(smeagull.transform.Find("Smeagull Support Barrier"));
            var events = OtherMuckMommyTests.PackEvents(201UL);
            // The presentation events sent to the remote must name exactly the spawned supporters;
            // both sides are sorted, so spawn order does not matter.
            Assert.Equal(wave.Select(m => m.GetId()).OrderBy(id => id), events.Where(e => e.ints[0] == (int)MuckPackNetworkEvent.SmeagullSupportMobPresentation).Select(e => e.ints[1]).OrderBy(id => id));
            // The newest progression snapshot in the events must report the shield to clients too.
            Assert.True(OtherMuckRun.LastSnapshot(events.Select(e => e.ints)).SmeagullShielded);
            int shieldedHp = smeagull.hitable.hp;
            RemoteHit(smeagull, 10);
            // The remote's hit of 10 is dropped while shielded, so hp stays at the value captured
            // before it.
            Assert.Equal(shieldedHp, smeagull.hitable.hp);
            OtherMuckRun.Run(12f);
            // 12 s is far past the roughly 2 s the first volley took, yet no strike may reach the
            // remote while the shield is up.
            Assert.DoesNotContain(OtherMuckMommyTests.PackEvents(201UL), e => e.ints[0] == (int)MuckPackNetworkEvent.SmeagullBoulderStrike); // no volleys behind the shield

            // The wave cleared: the shield drops and hits land again.
            foreach (Mob support in wave) support.hitable.Hit(100000, 1f, 0, support.transform.position, 0);
            // One step lets the encounter see that the wave is gone and lower the shield.
            Scene.Step();
            Assert.False(Shielded);
            Assert.Null(smeagull.transform.Find("Smeagull Support Barrier"));
            Assert.False(OtherMuckRun.LastSnapshot(OtherMuckMommyTests.PackEvents(201UL).Select(e => e.ints)).SmeagullShielded);
            RemoteHit(smeagull, 10);
            // Exactly 10 less shows that the new hit lands and that the earlier blocked hit was
            // not applied later.
            Assert.Equal(shieldedHp - 10, smeagull.hitable.hp);

            // Killed: the Portal Key and the boss coins drop, the encounter's controllers are gone.
            smeagull.hitable.Hit(100000, 1f, 0, smeagull.transform.position, 0);
            // The state changes with the killing hit itself, before any step.
            Assert.Equal(TheOtherMuckState.SmeagullDefeated, TheOtherMuckRuntime.State);
            // Exactly one Portal Key is dropped, while coins only need to exist.
            Assert.Single(Object.FindObjectsOfType<Item>(), i => i.item != null && i.item.name == "Portal Key");
            Assert.Contains(Object.FindObjectsOfType<Item>(), i => i.item != null && i.item.name == "Coin");
            // Object.Destroy takes effect at the end of a frame, so the controller lookup comes
            // after a step.
            Scene.Step();
            Assert.Null(GameObject.Find("Smeagull Support Spawn Controller"));
        }

        [Fact]
        public void AJoinedClientShowsTheHostsShieldSupportsAndBoulders()
        {
            // Builds a client by hand on an empty scene: a network object for 201 in client mode,
            // the game managers, one mob type and a lobby owned by 100.
            Scene.Clear();
            GameObject net = Scene.Network(201UL, "Client");
            GameObject game = new GameObject("Game");
            game.AddComponent<GameManager>();
            game.AddComponent<MobManager>();
            MobType golem = ScriptableObject.CreateInstance<MobType>();
            golem.name = "Golem";
            golem.behaviour = MuckScenes.Kind(golem.name);
            game.AddComponent<MobSpawner>().allMobs = new[] { golem };
            Steamworks.Data.Lobby lobby = Steamworks.Data.Lobby.Create(100UL, 8);
            SteamManager.Instance.currentLobby = lobby;
            SteamLobby.Instance.StartLobby(100UL, lobby);
            GameManager.state = GameManager.GameState.Game;
            // Clears pack state left over from earlier tests before any host event arrives.
            TheOtherMuckRuntime.ResetForNewGame();
            PlayerStatus local = new GameObject("Local Player").AddComponent<PlayerStatus>();
            // 1 m from the strike at (5, 1, 6) sent below, close enough for its damage of 14 to
            // apply.
            local.transform.position = new Vector3(5f, 1f, 5f);
            // Wraps a pack event as host 100 sends it to the client handler: the ints are event
            // id, value and -1, followed by any extra ints.
            void Send(MuckPackNetworkEvent e, int value, string payload, params int[] extra) =>
                OtherMuckRun.Envelope(100UL, 0, "muck.expansionpack.events.client", "ClientHandlePackEvent", new[] { (int)e, value, -1 }.Concat(extra).ToArray(), payload);

            // The host's Smeagull (7) and one of its supporters (8), spawned as the client's game applies the host's spawns.
            MobSpawner.Instance.SpawnMob(7, golem.id, Vector3.zero, 60f, 1f, Mob.BossType.Actual, -1);
            MobSpawner.Instance.SpawnMob(8, golem.id, Vector3.right * 15f, 1f, 1f, Mob.BossType.None, -1);
            // Mob 7 is among the snapshot's fields; once the snapshot is applied, the client names
            // that mob Smeagull, as asserted below.
            Send(MuckPackNetworkEvent.ProgressionSnapshot, 0, string.Empty, new OtherMuckNetworkSnapshot(TheOtherMuckState.SmeagullSummoned, 15, false, true, true, 0, 0, 0, 2, true, false, 7, -1, 0,
                smeagullShielded: true, smeagullWaveIndex: 1, gateState: OtherMuckTowerGateState.Open, gateGeneration: 100000).ToInts());
            Send(MuckPackNetworkEvent.SmeagullSupportMobPresentation, 8, string.Empty);
            // The payload holds impact x, y and z (5, 1, 6), damage 14 and a fifth field.
            Send(MuckPackNetworkEvent.SmeagullBoulderStrike, 0, "5|1|6|14|1.25");
            // One step applies all three queued events.
            Scene.Step();
            Mob smeagull = MobManager.Instance.mobs[7];
            Assert.Equal("Smeagull", smeagull.name);
            Assert.True(Shielded);
            Assert.NotNull(smeagull.transform.Find("Smeagull Support Barrier"));
            // The presentation event adds exactly one marker to supporter 8.
            Assert.Single(MobManager.Instance.mobs[8].GetComponents<MonoBehaviour>(), c => c.GetType().Name == "SmeagullSupportMobMarker");
            Assert.NotNull(GameObject.Find("Boulder Impact Warning"));
            OtherMuckRun.Run(1.3f);
            Assert.Equal(100f - 14f, local.hp); // the boulder lands 1 m from the local player
            Assert.Null(GameObject.Find("Boulder Impact Warning"));

            // The host's wave is cleared: the shield drops on the client too.
            Send(MuckPackNetworkEvent.ProgressionSnapshot, 0, string.Empty, new OtherMuckNetworkSnapshot(TheOtherMuckState.SmeagullSummoned, 15, false, true, true, 0, 0, 0, 2, true, false, 7, -1, 0,
                smeagullShielded: false, smeagullWaveIndex: 1, gateState: OtherMuckTowerGateState.Open, gateGeneration: 100000).ToInts());
            // Only the shield flag differs from the earlier snapshot, so this step isolates the
            // shield dropping.
            Scene.Step();
            Assert.False(Shielded);
            Assert.Null(smeagull.transform.Find("Smeagull Support Barrier"));
        }
    }
}
