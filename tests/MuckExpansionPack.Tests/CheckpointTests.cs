using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using Xunit;

namespace MuckExpansionPack.Tests
{
    /// <summary>Phase-two checkpoints, recovery copies, the save picker and the continued run, driven through the host.</summary>
    [Collection(GameCollection.Name)]
    public sealed class CheckpointTests
    {
        private const ulong HostId = 100UL, ClientId = 201UL;
        private static readonly Type Runtime = AccessTools.TypeByName("MuckExpansionPack.MuckPackCheckpointRuntime");

        private static string Fresh()
        {
            Scene.Clear();
            Scene.Step();
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "muck-check8-" + Guid.NewGuid().ToString("N"));
            AccessTools.Method(Runtime, "ResetSession").Invoke(null, null);
            return Path.Combine(Paths.ConfigPath, "MuckExpansionPack", "checkpoints");
        }

        // A host with its own lobby, one GameManager, and the given remote players (handshaken when asked).
        private static MenuUI Menu;

        private static void Host(bool handshake, params ulong[] remotes)
        {
            SteamClient.SteamId = HostId; SteamClient.Name = "Host";
            var net = new GameObject("Net");
            net.AddComponent<SteamManager>(); net.AddComponent<SteamLobby>(); net.AddComponent<LocalClient>(); net.AddComponent<SteamPacketManager>();
            new GameObject("GameManager").AddComponent<GameManager>();
            Menu = new GameObject("Menu").AddComponent<MenuUI>();
            Menu.mainUi = new GameObject("MainUi"); Menu.mainUi.transform.SetParent(Menu.transform);
            Menu.lobbyUi = new GameObject("LobbyUi"); Menu.lobbyUi.transform.SetParent(Menu.transform); Menu.lobbyUi.SetActive(false);
            Menu.startBtn = new GameObject("HostButton", typeof(RectTransform), typeof(UnityEngine.UI.Button));
            Menu.startBtn.transform.SetParent(Menu.mainUi.transform);
            Menu.gameObject.AddComponent<LobbyVisuals>().menuUi = Menu;
            var row = new GameObject("StartRow", typeof(RectTransform)); row.transform.SetParent(Menu.lobbyUi.transform);
            LobbySettings lobby = new GameObject("LobbySettings").AddComponent<LobbySettings>();
            lobby.transform.SetParent(Menu.lobbyUi.transform);
            lobby.startButton = new GameObject("StartButton", typeof(RectTransform), typeof(UnityEngine.UI.Button));
            lobby.startButton.transform.SetParent(row.transform);
            Scene.Step();
            Menu.StartLobby();
            foreach (ulong remote in remotes)
            {
                SteamLobby.Instance.AddPlayerToLobby(new Friend(remote));
                if (handshake)
                {
                    MuckPackHandshakeDescriptor d = MuckPackHandshakePolicy.Create("0.1.88");
                    Send(remote, 1, "daltetra.handshake", "hello", new[] { d.ProtocolVersion, d.CheckpointVersion }, d.PluginVersion, d.ItemCatalogFingerprint);
                }
            }
            Scene.Step();
            foreach (ulong remote in remotes) Received(remote);
        }

        // Sends a pack transport envelope as the remote would (channel 1 = to the host, 0 = to a client).
        private static void Send(ulong from, int channel, string session, string name, int[] ints, params string[] strings)
        {
            using (var p = new Packet(channel == 1 ? 1950102 : 1950101))
            {
                p.Write(0x4B4D5543); p.Write(1); p.Write(session); p.Write(name);
                p.Write(ints.Length); foreach (int i in ints) p.Write(i);
                p.Write(strings.Length); foreach (string s in strings) p.Write(s);
                p.WriteLength();
                SteamNetworking.SendP2PPacketFrom(new SteamId { Value = from }, new SteamId { Value = SteamClient.SteamId.Value }, p.ToArray(), channel);
            }
        }

        // The pack envelopes sent to a remote: (packet name, ints, strings).
        private static List<(string Name, int[] Ints, string[] Strings)> Received(ulong to, int channel = 0)
        {
            var result = new List<(string, int[], string[])>();
            for (P2Packet? raw = SteamNetworking.ReadP2PPacketSentTo(new SteamId { Value = to }, channel); raw.HasValue; raw = SteamNetworking.ReadP2PPacketSentTo(new SteamId { Value = to }, channel))
            {
                using (var p = new Packet(raw.Value.Data))
                {
                    p.ReadInt(); int id = p.ReadInt();
                    if (id != 1950101 && id != 1950102) continue;
                    p.ReadInt(); p.ReadInt(); p.ReadString(); string name = p.ReadString();
                    int[] ints = new int[p.ReadInt()]; for (int i = 0; i < ints.Length; i++) ints[i] = p.ReadInt();
                    string[] strings = new string[p.ReadInt()]; for (int i = 0; i < strings.Length; i++) strings[i] = p.ReadString();
                    result.Add((name, ints, strings));
                }
            }
            return result;
        }

        private static bool MuckPackLobbyUi_IsHost() => (bool)AccessTools.Method(AccessTools.TypeByName("MuckExpansionPack.MuckPackLobbyUi"), "IsLobbyHost").Invoke(null, null);
        // A client joined to the host's lobby, with the slot id the host's Welcome gives it.
        private static void JoinedClient(int myId)
        {
            SteamClient.SteamId = ClientId; SteamClient.Name = "Client";
            var net = new GameObject("Net");
            net.AddComponent<SteamManager>(); net.AddComponent<SteamLobby>(); net.AddComponent<LocalClient>(); net.AddComponent<SteamPacketManager>();
            Lobby lobby = Lobby.Create(HostId, 8);
            SteamManager.Instance.currentLobby = lobby;
            SteamLobby.Instance.StartLobby(HostId, lobby);
            LocalClient.instance.myId = myId;
        }

        private static void HostEvent(int code, int target, string payload)
        {
            Send(HostId, 0, "muck.expansionpack.checkpoint.client", "ClientHandleCheckpointEvent", new[] { code, target }, payload);
            Scene.Step();
        }

        private static MuckPackCheckpointSave Load(string path) => MuckPackCheckpointSerializer.Deserialize(File.ReadAllText(path));

        [Fact]
        public void BobsDeathSavesTheRunIntoTheFirstFreeSlotWithEveryPlayersSnapshot()
        {
            string dir = Fresh();
            Host(true, ClientId);
            SteamLobby.Instance.StartGame();
            Scene.Step();
            GameManager.instance.currentDay = 5;
            Received(ClientId);

            UnityEngine.Object.Destroy(new GameObject("Bob").AddComponent<Dragon>().gameObject);
            Scene.Step();

            var request = Received(ClientId).Single(e => e.Name == "ClientHandleCheckpointEvent" && e.Ints[0] == 1);
            MuckPackCheckpointSave mine = Load(Path.Combine(dir, "checkpoint-slot-1.json"));
            Assert.Equal(GameManager.gameSettings.Seed, mine.Seed);
            Assert.Equal(5, mine.VanillaDay);
            Assert.Equal(new[] { "Host" }, mine.Players.Select(p => p.Username));

            var snapshot = new MuckPackCheckpointSave();
            snapshot.Players.Add(new MuckPackPlayerCheckpoint { Username = "spoofed", Hp = 42f });
            Send(ClientId, 1, "muck.expansionpack.checkpoint.server", "ServerHandleCheckpointRequest", new[] { 1 }, request.Strings[0] + "|" + MuckPackCheckpointSerializer.Serialize(snapshot));
            Scene.Step();

            MuckPackCheckpointSave saved = Load(Path.Combine(dir, "checkpoint-slot-1.json"));
            Assert.Equal(new[] { "Host", ClientId.ToString() }, saved.Players.Select(p => p.Username));
            Assert.Equal(42f, saved.Players[1].Hp);
            Assert.True(MuckPackCheckpointRecoveryPolicy.HasValidIntegrity(saved, MuckPackHandshakePolicy.GetItemCatalogFingerprint()));
            Assert.Contains(Received(ClientId), e => e.Ints[0] == 5);
        }
    

        [Fact]
        public void ALateHandshakeReceivesTheRecoveryCopyWhichTheClientValidatesAndStores()
        {
            Fresh();
            Host(false);
            SteamLobby.Instance.StartGame();
            Scene.Step();
            UnityEngine.Object.Destroy(new GameObject("Bob").AddComponent<Dragon>().gameObject);
            Scene.Step();
            SteamLobby.Instance.AddPlayerToLobby(new Friend(ClientId));
            Scene.Step();
            Assert.DoesNotContain(Received(ClientId), e => e.Name == "ClientHandleCheckpointEvent" && e.Ints[0] == 5);

            MuckPackHandshakeDescriptor d = MuckPackHandshakePolicy.Create("0.1.88");
            Send(ClientId, 1, "daltetra.handshake", "hello", new[] { d.ProtocolVersion, d.CheckpointVersion }, d.PluginVersion, d.ItemCatalogFingerprint);
            Scene.Step();
            var copy = Received(ClientId).Single(e => e.Name == "ClientHandleCheckpointEvent" && e.Ints[0] == 5);
            Assert.Equal(1, copy.Ints[1]);
            string id = MuckPackCheckpointSerializer.Deserialize(copy.Strings[0]).CheckpointId;

            string dir = Fresh();
            JoinedClient(1);
            MuckPackCheckpointSave tampered = MuckPackCheckpointSerializer.Deserialize(copy.Strings[0]);
            tampered.Seed++;
            HostEvent(5, 1, MuckPackCheckpointSerializer.Serialize(tampered));
            Assert.False(Directory.Exists(Path.Combine(dir, "received")) && Directory.GetFiles(Path.Combine(dir, "received")).Length > 0);

            HostEvent(5, 1, copy.Strings[0]);
            string[] stored = Directory.GetFiles(Path.Combine(dir, "received"));
            Assert.Equal(new[] { "recovery-" + id + ".json" }, stored.Select(Path.GetFileName));
            Assert.Equal(copy.Strings[0], File.ReadAllText(stored[0]));
            var ack = Received(HostId, 1).Single(e => e.Name == "ServerHandleCheckpointRequest");
            Assert.Equal(new[] { 4 }, ack.Ints);
            Assert.Equal(id + "|1", ack.Strings[0]);
        }
    }
}
