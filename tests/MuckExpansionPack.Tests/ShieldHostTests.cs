using System.Collections.Generic;
using System.Linq;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using Xunit;

namespace MuckExpansionPack.Tests
{
    /// <summary>A lobby hosted by the local player (client 0, SteamId 100) with remote players 201.. as clients 1..N, and the pack's envelopes on the wire.</summary>
    internal static class HostLobby
    {
        /// <summary>
        /// Remote players are numbered from this id: Remote(1) is 201.
        /// </summary>
        public const ulong Host = 100UL;

        public sealed class Envelope
        {
            public string Session, Name;
            public int[] Ints;
            public string[] Strings;
        }

        // The lobby hosted through the menu with the given items added to the game's table, the match started by the start packet, every remote handshaken;
        // on top of the game scene: the local player's left-hand cell and first-person camera.
        public static void Start(int remotes, params InventoryItem[] extra)
        {
            // The lobby is hosted before the extra items are added and before the game starts.
            LobbyKit.Host(remotes);
            if (extra.Length > 0)
            {
                ItemContent.Add(extra);
            }
            // The scene is stepped before the left hand and camera are built below, so they sit on
            // the game scene.
            SteamLobby.Instance.StartGame();
            Scene.Step(2);
            InventoryUI.Instance.leftHand = new GameObject("Left Hand").AddComponent<InventoryCell>();
            MoveCamera camera = new GameObject("Camera").AddComponent<MoveCamera>();
            camera.mainCam = camera.gameObject.AddComponent<Camera>();
            // The shield tests raise the shield by holding Mouse1, so right click is bound to it
            // here.
            InputManager.rightClick = KeyCode.Mouse1;
            for (int i = 1; i <= remotes; i++)
            {
                // Reading each remote's frames empties its queue, so later reads see only what the
                // host sends from here on.
                Received(Remote(i));
            }
        }

        // Powerups the game's item tables hold besides the ones given to InitAllItems.
        public static void AddPowerups(params string[] names)
        {
            foreach (string name in names)
            {
                Powerup powerup = ScriptableObject.CreateInstance<Powerup>();
                powerup.name = name;
                // The id is the table's size before insertion, so each added powerup takes the
                // next id after the ones already there.
                powerup.id = ItemManager.Instance.allPowerups.Count;
                ItemManager.Instance.allPowerups[powerup.id] = powerup;
                ItemManager.Instance.stringToPowerupId[name] = powerup.id;
                ItemManager.Instance.powerupsWhite = ItemManager.Instance.powerupsWhite.Append(powerup).ToArray();
            }
        }

        /// <summary>
        /// The client id is added to Host + 100, so client 3 is 203.
        /// </summary>
        public static ulong Remote(int clientId) => Host + 100UL + (ulong)clientId;

        // A game packet from a remote player to the host (channel 1).
        public static void SendGame(ulong from, Packet packet)
        {
            // The length goes in front, as Received expects when it skips the first int.
            packet.WriteLength();
            // Remotes send to the host on channel 1; the host's frames are read back on channel 0.
            SteamNetworking.SendP2PPacketFrom(from, Host, packet.ToArray(), 1);
        }

        // A pack envelope from a remote player to the host, handled on the next frame.
        public static void Send(ulong from, string session, string name, int[] ints, params string[] strings)
        {
            // Envelopes from a remote carry 1950102; the host's envelopes are matched against
            // 1950101 in Received.
            Packet packet = new Packet(1950102);
            packet.Write(0x4B4D5543);
            packet.Write(1);
            packet.Write(session);
            packet.Write(name);
            packet.Write(ints.Length);
            foreach (int value in ints) packet.Write(value);
            packet.Write(strings.Length);
            foreach (string value in strings) packet.Write(value);
            SendGame(from, packet);
        }

        // Every frame the host sent to one remote player: game packets by id, pack envelopes decoded.
        public static List<Packet> Received(ulong to, List<Envelope> envelopes = null)
        {
            List<Packet> game = new List<Packet>();
            // The loop drains the queue, so a second call returns only frames sent after the
            // first.
            for (P2Packet? p = SteamNetworking.ReadP2PPacketSentTo(to, 0); p.HasValue; p = SteamNetworking.ReadP2PPacketSentTo(to, 0))
            {
                Packet packet = new Packet(p.Value.Data);
                packet.ReadInt();
                if (packet.ReadInt() != 1950101)
                {
                    // A game packet is reread from the start with only the length skipped, leaving
                    // its id as the first int a caller reads.
                    packet = new Packet(p.Value.Data);
                    packet.ReadInt();
                    game.Add(packet);
                    continue;
                }
                // These two ints match the two ints Send writes after its id.
                packet.ReadInt();
                packet.ReadInt();
                Envelope envelope = new Envelope { Session = packet.ReadString(), Name = packet.ReadString() };
                envelope.Ints = new int[packet.ReadInt()];
                for (int i = 0; i < envelope.Ints.Length; i++) envelope.Ints[i] = packet.ReadInt();
                envelope.Strings = new string[packet.ReadInt()];
                for (int i = 0; i < envelope.Strings.Length; i++) envelope.Strings[i] = packet.ReadString();
                // With no list given, envelopes are still read off and dropped.
                envelopes?.Add(envelope);
            }
            return game;
        }
    }

    /// <summary>Shield blocks decided by the host for every player: a PvP hit on a remote player who reports blocking with a shield.</summary>
    [Collection(GameCollection.Name)]
    public sealed class ShieldHostTests
    {
        private const string Presentation = "daltetra.player_presentation";

        private static int HitClient(ulong attacker, int victim, int damage, out int sentDamage, List<HostLobby.Envelope> toVictim)
        {
            Packet hit = new Packet(5);
            hit.Write(damage);
            hit.Write(victim);
            hit.Write(0f);
            hit.Write(0);
            hit.Write(Vector3.zero);
            HostLobby.SendGame(attacker, hit);
            Scene.Step();
            // Single asserts the host sent the victim exactly one packet with id 10; the predicate
            // reads that id off the packet.
            Packet sent = HostLobby.Received(HostLobby.Remote(victim), toVictim).Single(p => { int id = p.ReadInt(); return id == 10; });
            // The id is already consumed, so this skips the field after it.
            sent.ReadInt();
            sentDamage = sent.ReadInt();
            return Server.clients[victim].player.currentHp;
        }

        [Fact]
        public void HostCutsAHitOnABlockingRemotePlayer()
        {
            HostLobby.Start(2);
            HostLobby.AddPowerups("Peanut Butter");
            OffhandTests.Unlock("Shield");
            ulong victim = HostLobby.Remote(1);
            // The array is sized after AddPowerups, so the Peanut Butter index falls inside it.
            Server.clients[1].player.powerups = new int[ItemManager.Instance.allPowerups.Count];

            // Not blocking: the hit goes through whole.
            Assert.Equal(60, HitClient(HostLobby.Remote(2), 1, 40, out int sent, null));
            // 100 - 40 = 60 and the whole 40 is forwarded.
            Assert.Equal(40, sent);

            // Client 1 reports the Mithril Shield raised and full stamina; a hit at once falls in the parry window: 80% off.
            Server.clients[1].player.currentHp = 100;
            HostLobby.Send(victim, Presentation, "set", new[] { 1, 0, 1 }, "Mithril Shield", "");
            // The first int rises with each report of the same name; the second is stamina in
            // thousandths, 100000 here against 4000 below for "below 5".
            HostLobby.Send(victim, Presentation, "shield_stamina_v1", new[] { 1, 100000, 0 });
            Scene.Step();
            List<HostLobby.Envelope> envelopes = new List<HostLobby.Envelope>();
            Assert.Equal(92, HitClient(HostLobby.Remote(2), 1, 40, out sent, envelopes));
            // 80% off 40 leaves 8, so 100 - 8 = 92.
            Assert.Equal(8, sent);
            HostLobby.Envelope resolution = envelopes.Single(e => e.Name == "shield_resolution");
            // After the first int, the resolution carries the raw damage and the damage that went
            // through.
            Assert.Equal(new[] { 40, 8 }, resolution.Ints.Skip(1).Take(2));
            Assert.Contains(envelopes, e => e.Name == "shield_impact" && e.Ints[0] == 1);

            // After the window: the Mithril Shield's 35%.
            Scene.Step(20);
            Server.clients[1].player.currentHp = 100;
            Assert.Equal(61, HitClient(HostLobby.Remote(2), 1, 60, out sent, null));
            // 35% off 60 leaves 39, so 100 - 39 = 61.
            Assert.Equal(39, sent);

            // The client's stamina below 5: a weak block, 10% only.
            HostLobby.Send(victim, Presentation, "shield_stamina_v1", new[] { 2, 4000, 1 });
            Scene.Step();
            Server.clients[1].player.currentHp = 100;
            Assert.Equal(46, HitClient(HostLobby.Remote(2), 1, 60, out sent, null));
            // 10% off 60 leaves 54, so 100 - 54 = 46.
            Assert.Equal(54, sent);
        }
    
        [Fact]
        public void ImpactsTheClientReportsAndImpactsTheHostDecidesAreAllRelayed()
        {
            HostLobby.Start(2);
            HostLobby.AddPowerups("Peanut Butter");
            OffhandTests.Unlock("Shield");
            ulong blocker = HostLobby.Remote(1);
            // The array is sized after AddPowerups, so the Peanut Butter index falls inside it.
            Server.clients[1].player.powerups = new int[ItemManager.Instance.allPowerups.Count];
            HostLobby.Send(blocker, Presentation, "set", new[] { 1, 0, 1 }, "Mithril Shield", "");
            HostLobby.Send(blocker, Presentation, "shield_stamina_v1", new[] { 1, 100000, 0 });
            // The blocker's own client reports a block it resolved itself (a mob's hit), then the host resolves a player's hit on it, then the client reports again.
            HostLobby.Send(blocker, Presentation, "shield_impact_set", new[] { 1, 1 });
            Scene.Step();
            HitClient(HostLobby.Remote(2), 1, 40, out int _, null);
            HostLobby.Send(blocker, Presentation, "shield_impact_set", new[] { 2, 1 });
            Scene.Step();

            List<HostLobby.Envelope> seen = new List<HostLobby.Envelope>();
            // Remote 2's queue was last drained in Start, so this holds every relay from all three
            // impacts.
            HostLobby.Received(HostLobby.Remote(2), seen);
            int[] kinds = seen.Where(e => e.Name == "shield_impact" && e.Ints[0] == 1).Select(e => e.Ints[2]).ToArray();
            // The host's own resolution lands between the two client reports, in the order they
            // happened.
            Assert.Equal(new[] { 1, 2, 1 }, kinds);
        }
    }
}
