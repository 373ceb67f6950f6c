/*
 * Tests the summit meteor that summons Bob's Mommy, her flight and landing cycle, her fireball
 * damage, and how a joined client mirrors her. The helpers build on each other: ReadyOrb prepares
 * an island with a ready tower gate and a combat-capable Bob mob type, Summon triggers the orb and
 * waits past the meteor's impact, and PackEvents decodes the host's outgoing pack-event packets.
 * Tests call PackEvents with the result ignored to clear earlier events, so a later call holds
 * only what was sent since then.
 */
using System.Collections.Generic;
using System.Linq;
using Steamworks;
using Steamworks.Data;
using TheOtherMuck;
using UnityEngine;
using Xunit;

namespace MuckExpansionPack.Tests
{
    [Collection(GameCollection.Name)]
    public sealed class OtherMuckMommyTests
    {
        /// <summary>What the host sent a remote as pack events: the ints and the text after the lobby-session tag.</summary>
        internal static List<(int[] ints, string text)> PackEvents(ulong to)
        {
            // Each entry pairs the event's int array with its text payload. The text has
            // everything up to and including the first ':' removed, and if there is no ':' the
            // whole text is kept, since IndexOf returns -1.
            var found = new List<(int[], string)>();
            // The loop reads every packet addressed to the given remote on channel 0 and stops at
            // the first empty result.
            for (P2Packet? sent = SteamNetworking.ReadP2PPacketSentTo(to, 0); sent.HasValue; sent = SteamNetworking.ReadP2PPacketSentTo(to, 0))
            {
                using Packet packet = new Packet(sent.Value.Data);
                // The packet's first int is not needed here. It is read only to reach the tag that
                // follows.
                packet.ReadInt();
                // Packets of other kinds are skipped. The using declaration still disposes the
                // packet on continue.
                if (packet.ReadInt() != 1950101) continue;
                packet.ReadInt(); packet.ReadInt();
                // Only packets on the client events session are kept. Requests or other sessions
                // sent to the same remote are read and dropped.
                string session = packet.ReadString();
                packet.ReadString();
                int[] ints = new int[packet.ReadInt()];
                for (int i = 0; i < ints.Length; i++) ints[i] = packet.ReadInt();
                // A text payload is present only when this flag int is positive. Otherwise the
                // entry's text is empty.
                string text = packet.ReadInt() > 0 ? packet.ReadString() : string.Empty;
                if (session == "muck.expansionpack.events.client") found.Add((ints, text.Substring(text.IndexOf(':') + 1)));
            }
            return found;
        }

        /// <summary>
        /// The host (a local player body) and one remote on the island with the tower gate Ready; Bob's mob type as the game has it:
        /// a dragon server, a fireball attack (an enemy projectile with a splash) and a breath attack.
        /// </summary>
        private static Interactable ReadyOrb()
        {
            OtherMuckRun.HostOnIsland();
            // The splash and fireball objects are flagged as prefab assets, so tests can tell live
            // projectiles and splashes apart from these templates.
            GameManager.instance.gameObject.AddComponent<ProjectileController>();
            GameObject splash = new GameObject("Fireball Splash") { isPrefabAsset = true };
            // The splash has a 6 m radius and falls off with distance. The fireball test relies on
            // this to expect reduced damage for a player 3 m from the blast.
            splash.AddComponent<ImpactDamage>().radius = 6f;
            splash.GetComponent<ImpactDamage>().decreaseWithDistance = true;
            GameObject ball = new GameObject("Fireball") { isPrefabAsset = true };
            ball.AddComponent<Rigidbody>();
            ball.AddComponent<SphereCollider>();
            EnemyProjectile projectile = ball.AddComponent<EnemyProjectile>();
            projectile.hitFx = splash;
            projectile.hideFxDistance = 1000f;
            InventoryItem fireball = ItemManager.Instance.GetItemByName("Fireball");
            fireball.prefab = ball;
            fireball.attackDamage = 40;
            fireball.bowComponent = ScriptableObject.CreateInstance<BowComponent>();
            fireball.bowComponent.projectileSpeed = 100f;
            // The game's own Bob prefab is modified, so every mob spawned from the Bob type gets
            // this dragon server, fireball attack and the two attack clips.
            GameObject bob = MobSpawner.Instance.allMobs.First(t => t.name == "Bob").mobPrefab;
            bob.AddComponent<MobServerDragon>();
            ProjectileAttackNoGravity attack = bob.AddComponent<ProjectileAttackNoGravity>();
            attack.projectile = fireball;
            attack.attackForce = 10f;
            BobMob bobMob = bob.GetComponent<BobMob>();
            bobMob.projectileController = attack;
            bobMob.animator = bob.AddComponent<Animator>();
            // Two attack clips, a bite and a fire breath, with times 1 s and 2 s, give the mob the
            // breath attack used while grounded.
            bobMob.attackAnimations = new[] { new AnimationClip { name = "Bite" }, new AnimationClip { name = "FireBreath" } };
            bobMob.attackTimes = new[] { 1f, 2f };

            GameObject host = PlayerMovement.Instance.gameObject; // the host's own body
            host.AddComponent<Rigidbody>();
            host.AddComponent<CapsuleCollider>();
            // PlayerMovement keeps its rigidbody in a private field, so it is set through Harmony.
            // Later assertions read the launch velocity from this body through GetRb.
            HarmonyLib.Traverse.Create(PlayerMovement.Instance).Field("rb").SetValue(host.GetComponent<Rigidbody>());
            PlayerMovement.Instance.playerCam = new GameObject("Camera").transform;
            // The remote gets a collider on the Player layer, so area damage and collision checks
            // can find its body.
            GameManager.players[1].gameObject.AddComponent<CapsuleCollider>().gameObject.layer = LayerMask.NameToLayer("Player");

            OtherMuckRun.CompleteAllPillars();
            // This runs after all pillars complete, and 13 s is enough for the orb to appear. The
            // orb is then found by type name.
            OtherMuckRun.Run(13f);
            return (Interactable)Object.FindObjectsOfType<MonoBehaviour>().First(c => c.GetType().Name == "OtherBobSummonInteract");
        }

        /// <summary>The host summons at the orb, then both players stand where given when the meteor lands.</summary>
        private static Mob Summon(Interactable orb, Vector3 hostAt, Vector3 remoteAt)
        {
            GameManager.players[0].transform.position = OrbSide(orb);
            orb.Interact();
            // One step lets the summon start before the players are moved to where they should be
            // at impact.
            Scene.Step();
            GameManager.players[0].transform.position = hostAt;
            GameManager.players[1].transform.position = remoteAt;
            // The first test shows the Mommy is absent 11.5 s after summoning and present one
            // second later, so 12.5 s passes the impact.
            OtherMuckRun.Run(12.5f);
            return MobManager.Instance.mobs.Values.Single(m => m.name == "Bob's Mommy");
        }

        /// <summary>
        /// The point 2 m to the right of the orb collider's center counts as beside the orb.
        /// </summary>
        private static Vector3 OrbSide(Interactable orb) => ((Component)orb).GetComponent<Collider>().bounds.center + Vector3.right * 2f;

        [Fact]
        public void TheOrbSummonsBobsMommyWhoseSummitMeteorHurtsAndLaunchesThePlayersOnTheSummit()
        {
            Interactable orb = ReadyOrb();
            Assert.Equal("Summon Bob's Mommy", orb.GetName());
            Vector3 side = OrbSide(orb);
            GameManager.players[0].transform.position = side;
            // Clears events sent before the summon so the later checks see only its own.
            PackEvents(201UL);

            // The remote player asks from afar: refused; then from beside the orb: the host summons.
            int generation = (int)HarmonyLib.Traverse.Create(OtherMuckRun.Static("TheOtherMuck.OtherMuckTowerGateRuntime", "Owner")).Property("Generation").GetValue();
            void Ask() => OtherMuckRun.Envelope(201UL, 1, "muck.expansionpack.requests.server", "ServerHandlePackRequest", new[] { (int)MuckPackNetworkRequest.SummonBobsMommy, -1, OtherMuckRun.NextSequence(), generation });
            // At 40 m above the orb the remote is too far away, so the state stays OnOtherMuck. At
            // 3 m in front of it the request succeeds.
            GameManager.players[1].transform.position = side + Vector3.up * 40f;
            Ask();
            Scene.Step();
            Assert.Equal(TheOtherMuckState.OnOtherMuck, TheOtherMuckRuntime.State);
            GameManager.players[1].transform.position = side + Vector3.forward * 3f;
            Ask();
            Scene.Step();

            // The meteor is on its way: clients are told where it comes from; nothing spawns before it lands.
            Assert.Equal(TheOtherMuckState.OtherBobSummoned, TheOtherMuckRuntime.State);
            // The orb's name becomes empty once the summon is used.
            Assert.Equal(string.Empty, orb.GetName());
            Assert.NotNull(GameObject.Find("Other Muck Summit Fireball Effect"));
            // The SummitBlast event's second text field is -1 while the meteor is still falling.
            Assert.Contains(PackEvents(201UL), e => e.ints[0] == (int)MuckPackNetworkEvent.SummitBlast && e.text.Split('|')[1] == "-1");
            OtherMuckRun.Run(11.5f);
            Assert.DoesNotContain(MobManager.Instance.mobs.Values, m => m.name == "Bob's Mommy");

            // Impact: the Mommy spawns, each player on the summit loses 10% of max HP (never the last point) and is launched off it.
            Server.clients[0].player.currentHp = 5;
            OtherMuckRun.Run(1f);
            Mob mommy = MobManager.Instance.mobs.Values.Single(m => m.name == "Bob's Mommy");
            Assert.Equal(1.5f, mommy.transform.localScale.x, 3);
            Assert.Equal(90, Server.clients[1].player.currentHp);
            Assert.Equal(1, Server.clients[0].player.currentHp);
            // The launch message is the only event with 13 text fields whose second field is 1.
            // Its third field names remote 201.
            string[] launch = PackEvents(201UL).Select(e => e.text.Split('|')).Single(p => p.Length == 13 && p[1] == "1");
            Assert.Equal("201", launch[2]);
            Assert.Equal(45f, float.Parse(launch[8], System.Globalization.CultureInfo.InvariantCulture), 3); // upward launch speed
            // Damage returns the remaining HP. While in flight the remote stays at 90.
            Assert.Equal(90, Server.clients[1].player.Damage(30)); // protected while in flight
            Assert.NotNull(GameObject.Find("Other Muck Summit Collision Clearance")); // the host's own body is carried off
            Assert.Equal(45f, PlayerMovement.Instance.GetRb().velocity.y, 3);
            // The host's local body is protected too, so 50 damage leaves it at 100.
            PlayerStatus.Instance.DealDamage(50);
            Assert.Equal(100f, PlayerStatus.Instance.hp);

            // After 12.5 s more, the clearance object is gone and the remote's protection has
            // ended: 90 − 30 = 60.
            OtherMuckRun.Run(12.5f);
            Assert.Null(GameObject.Find("Other Muck Summit Collision Clearance"));
            Assert.Equal(60, Server.clients[1].player.Damage(30));
        }

        [Fact]
        public void BobsMommyFliesHerLoopLandsToBreatheFireAndTakesOffAgainWithClientsFollowingHerPhases()
        {
            Interactable orb = ReadyOrb();
            BobMob mommy = (BobMob)Summon(orb, TheOtherMuckRuntime.IslandCenter, TheOtherMuckRuntime.IslandCenter);
            // Clears the summon's events so the phase check below sees only this test's messages.
            PackEvents(201UL);

            // Flying: she goes round the loop's nodes, firing at the players.
            var nodes = new HashSet<Vector3>();
            // 150 steps of 0.1 s give 15 s of flight. Each distinct desiredPos counts as a loop
            // node she has headed for.
            float flown = 0f;
            for (int i = 0; i < 150; i++)
            {
                Vector3 from = mommy.transform.position;
                OtherMuckRun.Run(0.1f);
                flown += Vector3.Distance(from, mommy.transform.position);
                nodes.Add(mommy.desiredPos);
            }
            Assert.True(nodes.Count >= 3 && flown > 300f, "nodes " + nodes.Count + ", flown " + flown);
            Assert.Equal(BobMob.DragonState.Alive, mommy.state);
            // Live fireballs are told apart from the template by the prefab flag.
            EnemyProjectile[] fireballs = Object.FindObjectsOfType<EnemyProjectile>().Where(p => !p.gameObject.isPrefabAsset).ToArray();
            Assert.NotEmpty(fireballs);
            Assert.All(fireballs, p => Assert.Equal(0, p.damage)); // the mod deals the damage itself on impact

            // Every 18 s she lands on the arena for 6 s of breath attacks, then takes off and flies on.
            float grounded = -1f;
            // Waits up to 20 s in 0.1 s steps for her to land, which is enough to cover the 18 s
            // flight window.
            for (int i = 0; i < 200 && grounded < 0f; i++) { OtherMuckRun.Run(0.1f); if (mommy.state == BobMob.DragonState.Grounded) grounded = Time.time; }
            Assert.True(grounded > 0f);
            // 1.5 s after landing she is attacking a current player. After 5 s more, 6.5 s in
            // total, she has taken off.
            OtherMuckRun.Run(1.5f);
            Assert.True(mommy.IsAttacking());
            Assert.Contains(mommy.targetPlayerId, GameManager.players.Keys);
            OtherMuckRun.Run(5f);
            Assert.NotEqual(BobMob.DragonState.Grounded, mommy.state);
            // The fourth text field of each MommyPhase event is the phase. Over this whole cycle
            // the distinct phases must be exactly 0 through 3.
            string[] phases = PackEvents(201UL).Where(e => e.ints[0] == (int)MuckPackNetworkEvent.MommyPhase).Select(e => e.text.Split('|')[3]).Distinct().ToArray();
            Assert.Equal(new[] { "0", "1", "2", "3" }, phases.OrderBy(p => p));
        }

        [Fact]
        public void AMommyFireballDealsItsFrozenShareOfMaxHpToThePlayerItHitsAndLessToThoseNearby()
        {
            Interactable orb = ReadyOrb();
            // The remote stands 10 m right of the center and is the fireball's target, from player
            // index 1.
            BobMob mommy = (BobMob)Summon(orb, TheOtherMuckRuntime.IslandCenter, TheOtherMuckRuntime.IslandCenter + Vector3.right * 10f);
            int hostBefore = Server.clients[0].player.currentHp;
            mommy.SetTarget(1);
            mommy.projectileController.SpawnProjectilePredictNextPosition();
            // Projectiles are only ever added, so the last live one is the fireball just spawned.
            EnemyProjectile fireball = Object.FindObjectsOfType<EnemyProjectile>().Last(p => !p.gameObject.isPrefabAsset);

            // The fireball strikes the remote player; the host stands 3 m from the blast.
            fireball.transform.position = GameManager.players[1].transform.position;
            PlayerMovement.Instance.transform.position = fireball.transform.position + Vector3.forward * 3f;
            // The collision is built by hand and delivered with SendMessage, so the projectile's
            // OnCollisionEnter runs without physics.
            Collision hit = new Collision { collider = GameManager.players[1].GetComponent<Collider>(), contacts = new[] { new ContactPoint { normal = Vector3.up } } };
            fireball.SendMessage("OnCollisionEnter", hit);
            // The direct hit is the policy's FinalDamage for the current difficulty, 100 max HP
            // and a full share.
            int direct = OtherMuckMommyDamagePolicy.FinalDamage(GameManager.gameSettings.difficulty, 100, 1f);
            Assert.Equal(100 - direct, Server.clients[1].player.currentHp);
            // The host, 3 m away, loses direct × 4/6 rounded half away from zero. For example, a
            // direct hit of 30 costs it 20.
            Assert.Equal(hostBefore - (int)System.Math.Round(direct * 4f / 6f, System.MidpointRounding.AwayFromZero), Server.clients[0].player.currentHp);
            Assert.All(Object.FindObjectsOfType<ImpactDamage>().Where(d => !d.gameObject.isPrefabAsset), d => Assert.Equal(0, d.baseDamage)); // the splash deals nothing itself
            // The fireball is destroyed on impact. Unity's equality operator reports a destroyed
            // object as null.
            Assert.True(fireball == null);
        }

        [Fact]
        public void AJoinedClientShowsTheHostsMeteorAndFollowsTheMommysLatestPhaseOnly()
        {
            LobbyKit.Join();
            Scene.Load(1);
            MobType bob = MobSpawner.Instance.allMobs.First(t => t.name == "Bob");
            Lobby lobby = SteamManager.Instance.currentLobby;
            void Send(MuckPackNetworkEvent e, string payload, params int[] extra) =>
                OtherMuckRun.Envelope(100UL, 0, "muck.expansionpack.events.client", "ClientHandlePackEvent", new[] { (int)e, 0, -1 }.Concat(extra).ToArray(), payload);
            // The snapshot puts the client into OtherBobSummoned with the gate open at generation
            // 100000, which the payloads below repeat as their first field.
            Send(MuckPackNetworkEvent.ProgressionSnapshot, string.Empty, new OtherMuckNetworkSnapshot(TheOtherMuckState.OtherBobSummoned, 15, false, false, false, 0, 0, 0, 2, false, false, -1, -1, 0,
                gateState: OtherMuckTowerGateState.Open, gateGeneration: 100000, gateRevision: 4).ToInts());
            Scene.Step();
            // Spawning the Bob type as a Dragon boss while OtherBobSummoned gets the name Bob's
            // Mommy on the client.
            MobSpawner.Instance.SpawnMob(7, bob.id, new Vector3(0f, 60f, 0f), 1f, 1f, Mob.BossType.Dragon, -1); // the host's spawn, as the client's game applies it
            BobMob mommy = (BobMob)MobManager.Instance.mobs[7];
            Assert.Equal("Bob's Mommy", mommy.name);

            // Payloads carry the lobby id and ':' in front, as PackEvents trims on the host side.
            string session = lobby.Id.Value + ":";
            Send(MuckPackNetworkEvent.SummitBlast, session + "100000|-1|0|-1|10|90|10|670|330|10|10|90|10");
            // Both phase messages are for mob 7. The third field is 5 here and 4 in the late
            // message, and the message with 5 must win.
            Send(MuckPackNetworkEvent.MommyPhase, session + "100000|7|5|2|20|30|40|0|1|20|30|40");
            Send(MuckPackNetworkEvent.MommyPhase, session + "100000|7|4|3|20|30|40|0|1|20|60|40"); // an older revision arriving late
            // The client lands her at (20, 30, 40) from the newer message. The late message would
            // otherwise apply its phase 3 and its changed value of 60.
            Scene.Step(2);
            Assert.Equal(new Vector3(10f, 90f, 10f), GameObject.Find("Other Muck Summit Fireball Effect").transform.position); // the meteor falls on the host's impact point
            Assert.Equal(BobMob.DragonState.Grounded, mommy.state);
            Assert.Equal(new Vector3(20f, 30f, 40f), mommy.transform.position); // held on the landing point
        }
    }
}
