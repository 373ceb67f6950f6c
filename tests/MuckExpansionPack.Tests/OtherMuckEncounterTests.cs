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
        public static object Call(string type, string method, params object[] args) => HarmonyLib.AccessTools.Method(HarmonyLib.AccessTools.TypeByName(type), method).Invoke(null, args);

        /// <summary>Injects a pack envelope as if sent by another SteamId: channel 1 = to the host, 0 = to the clients.</summary>
        public static void Envelope(ulong from, int channel, string session, string name, int[] ints, params string[] strings)
        {
            using Packet packet = new Packet(channel == 1 ? 1950102 : 1950101);
            packet.Write(0x4B4D5543);
            packet.Write(1);
            packet.Write(session);
            packet.Write(name);
            packet.Write(ints.Length);
            foreach (int value in ints) packet.Write(value);
            packet.Write(strings.Length);
            foreach (string value in strings) packet.Write(value);
            packet.WriteLength();
            SteamNetworking.SendP2PPacketFrom(from, SteamClient.SteamId, packet.ToArray(), channel);
        }

        public static void HostOnIsland(int remotes = 1)
        {
            Scene.Clear();
            SteamClient.SteamId = 100UL;
            SteamClient.Name = "Host";
            GameObject net = new GameObject("Net");
            net.AddComponent<SteamManager>();
            net.AddComponent<SteamLobby>();
            net.AddComponent<LocalClient>();
            net.AddComponent<SteamPacketManager>();
            GameObject game = new GameObject("Game");
            game.AddComponent<GameManager>();
            game.AddComponent<MobManager>();
            game.AddComponent<MobSpawner>();
            game.AddComponent<ResourceManager>();
            game.AddComponent<World>();
            SteamLobby.Instance.StartLobby(SteamClient.SteamId, SteamMatchmaking.CreateLobbyAsync(8).Result.Value);
            MuckPackHandshakeDescriptor hello = MuckPackHandshakePolicy.Create("0.1.88");
            for (int i = 0; i < remotes; i++)
            {
                SteamLobby.Instance.AddPlayerToLobby(new Friend(201UL + (ulong)i));
                Envelope(201UL + (ulong)i, 1, "daltetra.handshake", "hello", new[] { hello.ProtocolVersion, hello.CheckpointVersion },
                    hello.PluginVersion, hello.ItemCatalogFingerprint);
            }
            Scene.Step();
            SteamLobby.Instance.StartGame();
            Scene.Step();
            TheOtherMuckRuntime.ResetForNewGame();
            Assert.True(TheOtherMuckRuntime.DebugBeginVoyageWithoutCheckpoint());
            TheOtherMuckRuntime.GenerateOtherMuckForVoyage();
            TheOtherMuckRuntime.TeleportPlayersToBoatCrashSite();
            TheOtherMuckRuntime.PrepareOtherMuckArrivalPresentation();
            TheOtherMuckRuntime.CompleteVoyageArrival();
            UnityEngine.Object.Destroy(GameObject.Find("The Other Muck Voyage Controller"));
            Scene.Step();
            Assert.Equal(TheOtherMuckState.OnOtherMuck, TheOtherMuckRuntime.State);
        }
    }

    [Collection(GameCollection.Name)]
    public sealed class OtherMuckEncounterTests
    {
        private readonly ITestOutputHelper output;
        public OtherMuckEncounterTests(ITestOutputHelper output) { this.output = output; }

        [Fact]
        public void Explore()
        {
            int before = ManualLogSource.Lines.Count;
            try { OtherMuckRun.HostOnIsland(); }
            finally { foreach (string l in ManualLogSource.Lines.Skip(before)) output.WriteLine(l); }
            output.WriteLine("gate=" + OtherMuckRun.Static("TheOtherMuck.OtherMuckTowerGateRuntime", "Instance") + " " + OtherMuckRun.Static("TheOtherMuck.OtherMuckTowerGateRuntime", "Owner"));
        }
    }
}
