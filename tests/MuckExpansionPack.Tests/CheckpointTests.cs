/*
 * Drives the checkpoint runtime through simulated hosts and clients in the test scene. Helpers
 * give each test a fresh config folder and reset the session. They also host a lobby with optional
 * handshaken remotes, and inject or read the pack's transport envelopes on the P2P channels. Tests
 * cover the checkpoint taken when a Dragon named Bob is destroyed, merging the client snapshot,
 * sending and storing recovery copies, and the save picker. Others cover waiting for
 * acknowledgement before a continued start, restoring loadouts, regrouping after failed restores,
 * continuing after game over, and full slots. Each test begins with Fresh, because the runtime
 * session state and Paths.ConfigPath are static and shared across the collection.
 */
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
    public sealed class CheckpointTests : IDisposable
    {
        /// <summary>
        /// Steam ids for the host and its one remote; the client's id also appears as its Username
        /// in merged or restored saves.
        /// </summary>
        internal const ulong HostId = 100UL, ClientId = 201UL;
        /// <summary>
        /// Reached by reflection for its ResetSession method and SessionState property.
        /// </summary>
        private static readonly Type Runtime = AccessTools.TypeByName("MuckExpansionPack.MuckPackCheckpointRuntime");

        internal static BepInEx.BaseUnityPlugin plugin;

        /// <summary>
        /// Captured at construction so Dispose can put back the config path that Fresh replaces.
        /// </summary>
        private readonly string fixtureConfigPath = Paths.ConfigPath;

        /// <summary>
        /// The plugin from the injected PluginHost is kept statically because Fresh, a static
        /// helper, stops its coroutines.
        /// </summary>
        public CheckpointTests(PluginHost host)
        {
            plugin = host.Plugin;
        }

        // Each test writes its saves into a folder of its own; the fixture's folder comes back after it.
        public void Dispose() => Paths.ConfigPath = fixtureConfigPath;

        /// <summary>
        /// Coroutines are stopped and the scene cleared before the config path changes and the
        /// session resets, so work left from the previous test stops before the new folder is used;
        /// returns the checkpoints folder under that path.
        /// </summary>
        internal static string Fresh()
        {
            plugin.StopAllCoroutines();
            Scene.Clear();
            Scene.Step();
            // A GUID-named folder under the temp path keeps each call's saves apart from every
            // other.
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "muck-check8-" + Guid.NewGuid().ToString("N"));
            AccessTools.Method(Runtime, "ResetSession").Invoke(null, null);
            return Path.Combine(Paths.ConfigPath, "MuckExpansionPack", "checkpoints");
        }

        // A host in the menu scene with its own lobby open and the given remote players (handshaken when asked).
        private static MenuUI Menu;

        /// <summary>
        /// Each remote's hello carries protocol and checkpoint versions, plugin version and catalog
        /// fingerprint from a descriptor built for 0.1.88; after one frame every remote's queued
        /// packets are read and discarded, so tests see only later traffic.
        /// </summary>
        internal static void Host(bool handshake, params ulong[] remotes)
        {
            Menu = LobbyKit.Menu(HostId, "Host").GetComponent<MenuUI>();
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

        // The lobby's Start: the start packet arrives and loads the game scene, whose GameManager starts.
        internal static void StartGame()
        {
            SteamLobby.Instance.StartGame();
            Scene.Step(2);
        }

        // Sends a pack transport envelope as the remote would (channel 1 = to the host, 0 = to a client).
        internal static void Send(ulong from, int channel, string session, string name, int[] ints, params string[] strings)
        {
            // Packet id 1950102 goes to the host and 1950101 to a client; the body is a fixed
            // marker int, the int 1, session, name, then length-prefixed ints and strings, the
            // layout Received reads back.
            using (var p = new Packet(channel == 1 ? 1950102 : 1950101))
            {
                p.Write(0x4B4D5543); p.Write(1); p.Write(session); p.Write(name);
                p.Write(ints.Length); foreach (int i in ints) p.Write(i);
                p.Write(strings.Length); foreach (string s in strings) p.Write(s);
                // WriteLength puts the length in front, so a reader takes the length, then the
                // packet id, then the body.
                p.WriteLength();
                SteamNetworking.SendP2PPacketFrom(new SteamId { Value = from }, new SteamId { Value = SteamClient.SteamId.Value }, p.ToArray(), channel);
            }
        }

        // The ids of every packet sent to a remote on the client channel (the game's start packet is 2).
        private static List<int> RawIds(ulong to)
        {
            var ids = new List<int>();
            // Each read removes the packet from the remote's queue, so a later call sees only
            // packets sent after this one.
            for (P2Packet? raw = SteamNetworking.ReadP2PPacketSentTo(new SteamId { Value = to }, 0); raw.HasValue; raw = SteamNetworking.ReadP2PPacketSentTo(new SteamId { Value = to }, 0))
                using (var p = new Packet(raw.Value.Data)) { p.ReadInt(); ids.Add(p.ReadInt()); }
            return ids;
        }

        // The pack envelopes sent to a remote: (packet name, ints, strings).
        internal static List<(string Name, int[] Ints, string[] Strings)> Received(ulong to, int channel = 0)
        {
            var result = new List<(string, int[], string[])>();
            // Like RawIds this drains the queue; packets other than the two envelope ids are
            // discarded without being returned, so a call also clears vanilla traffic.
            for (P2Packet? raw = SteamNetworking.ReadP2PPacketSentTo(new SteamId { Value = to }, channel); raw.HasValue; raw = SteamNetworking.ReadP2PPacketSentTo(new SteamId { Value = to }, channel))
            {
                using (var p = new Packet(raw.Value.Data))
                {
                    p.ReadInt(); int id = p.ReadInt();
                    if (id != 1950101 && id != 1950102) continue;
                    // Skips the marker int, the int 1 and the session string to reach the envelope
                    // name.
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
            LobbyKit.Join();
            LocalClient.instance.myId = myId;
        }

        /// <summary>
        /// Delivers a client checkpoint event as the host would on channel 0, with code and target
        /// as ints and the payload as the one string, then steps a frame so the client handles it;
        /// callers pass -1 or slot 1 as target.
        /// </summary>
        private static void HostEvent(int code, int target, string payload)
        {
            Send(HostId, 0, "muck.expansionpack.checkpoint.client", "ClientHandleCheckpointEvent", new[] { code, target }, payload);
            Scene.Step();
        }

        /// <summary>
        /// Searches inactive objects too but returns only ones active in the hierarchy, the last
        /// when several share a name; null, meaning no active object, is how tests assert a panel
        /// is closed.
        /// </summary>
        internal static GameObject Find(string name) => UnityEngine.Object.FindObjectsOfType<GameObject>(true).LastOrDefault(go => go.name == name && go.activeInHierarchy);
        /// <summary>
        /// OnSubmit presses the button as UI submit would, and the frame after lets the resulting
        /// UI changes land.
        /// </summary>
        internal static void Click(string name) { Find(name).GetComponent<UnityEngine.UI.Button>().OnSubmit(null); Scene.Step(); }
        internal static string Label(string name) => Find(name).GetComponentInChildren<TMPro.TextMeshProUGUI>(true).text;
        /// <summary>
        /// The session state's ToString gives names such as ContinueReady, Restoring and Active,
        /// which tests compare as strings.
        /// </summary>
        private static object Session => AccessTools.Property(Runtime, "SessionState").GetValue(null);

        /// <summary>
        /// Writes an unfinalised save with a single Host player as plain JSON; having no integrity
        /// data, it stands in the folder as an ordinary local slot.
        /// </summary>
        private static MuckPackCheckpointSave WriteSave(string path, string name, int seed)
        {
            var save = new MuckPackCheckpointSave { DisplayName = name, Seed = seed, CreatedUtc = DateTime.UtcNow.ToString("o") };
            save.Players.Add(new MuckPackPlayerCheckpoint { SteamId = HostId.ToString(), Username = "Host" });
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, MuckPackCheckpointSerializer.Serialize(save));
            return save;
        }

        private static MuckPackCheckpointSave Load(string path) => MuckPackCheckpointSerializer.Deserialize(File.ReadAllText(path));

        [Fact]
        public void BobsDeathSavesTheRunIntoTheFirstFreeSlotWithEveryPlayersSnapshot()
        {
            string dir = Fresh();
            Host(true, ClientId);
            StartGame();
            GameManager.instance.currentDay = 5;
            Received(ClientId);

            // Destroying a Dragon named Bob starts the checkpoint; the Received call before it
            // drained earlier traffic, so the Single below sees only this capture's events.
            UnityEngine.Object.Destroy(new GameObject("Bob").AddComponent<Dragon>().gameObject);
            Scene.Step();

            // Event 1 is the capture request, and its first string is echoed back as the prefix of
            // the client's reply.
            var request = Received(ClientId).Single(e => e.Name == "ClientHandleCheckpointEvent" && e.Ints[0] == 1);
            MuckPackCheckpointSave mine = Load(Path.Combine(dir, "checkpoint-slot-1.json"));
            Assert.Equal(GameManager.gameSettings.Seed, mine.Seed);
            Assert.Equal(5, mine.VanillaDay);
            Assert.Equal(new[] { "Host" }, mine.Players.Select(p => p.Username));

            var snapshot = new MuckPackCheckpointSave();
            snapshot.Players.Add(new MuckPackPlayerCheckpoint { Username = "spoofed", Hp = 42f });
            // The reply is the request string, a pipe and a serialized snapshot; the host keeps
            // the snapshot's Hp of 42 but replaces the spoofed username with the sender's id, as
            // the saved player list shows.
            Send(ClientId, 1, "muck.expansionpack.checkpoint.server", "ServerHandleCheckpointRequest", new[] { 1 }, request.Strings[0] + "|" + MuckPackCheckpointSerializer.Serialize(snapshot));
            Scene.Step();

            MuckPackCheckpointSave saved = Load(Path.Combine(dir, "checkpoint-slot-1.json"));
            Assert.Equal(new[] { "Host", ClientId.ToString() }, saved.Players.Select(p => p.Username));
            Assert.Equal(42f, saved.Players[1].Hp);
            // The merged slot is finalised under the current catalog fingerprint, and event 5, the
            // recovery copy, goes to the client.
            Assert.True(MuckPackCheckpointRecoveryPolicy.HasValidIntegrity(saved, MuckPackHandshakePolicy.GetItemCatalogFingerprint()));
            Assert.Contains(Received(ClientId), e => e.Ints[0] == 5);
        }
    

        [Fact]
        public void ALateHandshakeReceivesTheRecoveryCopyWhichTheClientValidatesAndStores()
        {
            Fresh();
            Host(false);
            StartGame();
            UnityEngine.Object.Destroy(new GameObject("Bob").AddComponent<Dragon>().gameObject);
            Scene.Step();
            // The client joins after the checkpoint without a handshake, so no recovery copy
            // (event 5) goes out yet.
            SteamLobby.Instance.AddPlayerToLobby(new Friend(ClientId));
            Scene.Step();
            Assert.DoesNotContain(Received(ClientId), e => e.Name == "ClientHandleCheckpointEvent" && e.Ints[0] == 5);

            MuckPackHandshakeDescriptor d = MuckPackHandshakePolicy.Create("0.1.88");
            // The late handshake releases the copy, addressed to slot 1.
            Send(ClientId, 1, "daltetra.handshake", "hello", new[] { d.ProtocolVersion, d.CheckpointVersion }, d.PluginVersion, d.ItemCatalogFingerprint);
            Scene.Step();
            var copy = Received(ClientId).Single(e => e.Name == "ClientHandleCheckpointEvent" && e.Ints[0] == 5);
            Assert.Equal(1, copy.Ints[1]);
            string id = MuckPackCheckpointSerializer.Deserialize(copy.Strings[0]).CheckpointId;

            // A second Fresh switches to the client side in a new folder, so only files the client
            // writes are checked.
            string dir = Fresh();
            JoinedClient(1);
            MuckPackCheckpointSave tampered = MuckPackCheckpointSerializer.Deserialize(copy.Strings[0]);
            // A copy whose seed was changed fails integrity, and the received folder stays absent
            // or empty.
            tampered.Seed++;
            HostEvent(5, 1, MuckPackCheckpointSerializer.Serialize(tampered));
            Assert.False(Directory.Exists(Path.Combine(dir, "received")) && Directory.GetFiles(Path.Combine(dir, "received")).Length > 0);

            // The intact copy is stored unchanged as recovery-<id>.json, and the client
            // acknowledges on the host channel with code 4 and id|revision.
            HostEvent(5, 1, copy.Strings[0]);
            string[] stored = Directory.GetFiles(Path.Combine(dir, "received"));
            Assert.Equal(new[] { "recovery-" + id + ".json" }, stored.Select(Path.GetFileName));
            Assert.Equal(copy.Strings[0], File.ReadAllText(stored[0]));
            var ack = Received(HostId, 1).Single(e => e.Name == "ServerHandleCheckpointRequest");
            Assert.Equal(new[] { 4 }, ack.Ints);
            Assert.Equal(id + "|1", ack.Strings[0]);
        }
    

        [Fact]
        public void ASecondMenuItemManagerRebindsToThePersistentOneInsteadOfReinitialising()
        {
            Fresh();
            ItemManager persistent = ItemContent.Init();
            int count = persistent.allItems.Count;

            // The duplicate gets the same scriptable item list, so a reinitialisation would show
            // as items on the duplicate or a changed count on the persistent one.
            ItemManager duplicate = new GameObject("MenuItemManager").AddComponent<ItemManager>();
            duplicate.allScriptableItems = persistent.allScriptableItems;
            duplicate.InitAllItems();

            Assert.Same(persistent, ItemManager.Instance);
            Assert.Empty(duplicate.allItems);
            Assert.Equal(count, persistent.allItems.Count);
        }
    

        [Fact]
        public void TheSavePickerListsSlotsAndReceivedCopiesRenamesDeletesAndArmsTheChosenSave()
        {
            string dir = Fresh();
            WriteSave(Path.Combine(dir, "checkpoint-slot-1.json"), "Alpha", 11);
            WriteSave(Path.Combine(dir, "checkpoint-slot-3.json"), "Gamma", 33);
            MuckPackCheckpointSave foreign = WriteSave(Path.Combine(dir, "x.json"), "Far", 44);
            // The foreign save is finalised as coming from host 300 and stored under received with
            // its id in the file name, giving the picker one received copy.
            MuckPackCheckpointRecoveryPolicy.FinalizeForDistribution(foreign, "300", "Far Host", MuckPackHandshakePolicy.GetItemCatalogFingerprint(), 1, null);
            Directory.CreateDirectory(Path.Combine(dir, "received"));
            File.WriteAllText(Path.Combine(dir, "received", "recovery-" + foreign.CheckpointId + ".json"), MuckPackCheckpointSerializer.Serialize(foreign));
            Host(false);

            // The lobby's mode button reads Continue Mucking; clicking it opens the slot list
            // titled for continuing.
            Assert.Equal("Continue Mucking", Label("MuckExpansionPack_ContinueMode"));
            Click("MuckExpansionPack_ContinueMode");
            Assert.Equal("CONTINUE FROM CHECKPOINT", Find("MuckExpansionPack_CheckpointSlots").transform.Find("Title").GetComponent<TMPro.TextMeshProUGUI>().text);
            // A filled slot's label starts with its name, then its slot number; an empty slot
            // reads Empty, cannot be pressed and has no rename button.
            Assert.StartsWith("Alpha\nSlot 1", Label("CheckpointSlot1"));
            Assert.Equal("Slot 2  -  Empty", Label("CheckpointSlot2"));
            Assert.False(Find("CheckpointSlot2").GetComponent<UnityEngine.UI.Button>().interactable);
            Assert.Null(Find("RenameSlot2"));
            Assert.Equal("Received (1)", Label("ReceivedCheckpoints"));

            // Delete removes the slot file, and the label changes to Empty right away.
            Click("DeleteSlot3");
            Assert.False(File.Exists(Path.Combine(dir, "checkpoint-slot-3.json")));
            Assert.Equal("Slot 3  -  Empty", Label("CheckpointSlot3"));

            Click("RenameSlot1");
            // The entered name is trimmed of spaces before it is written as the slot's
            // DisplayName.
            Find("CheckpointNameInput").GetComponent<TMPro.TMP_InputField>().text = "  Renamed ";
            Click("SaveRename");
            Assert.Equal("Renamed", Load(Path.Combine(dir, "checkpoint-slot-1.json")).DisplayName);

            Click("ReceivedCheckpoints");
            Assert.StartsWith("Far\nReceived from Far Host", Label("ReceivedCheckpoint0"));
            Click("BackFromReceived");

            // Choosing a slot closes the picker, arms the session as ContinueReady and leaves the
            // start button reading Start Game.
            Click("CheckpointSlot1");
            Assert.Null(Find("MuckExpansionPack_CheckpointSlots"));
            Assert.Equal("ContinueReady", Session.ToString());
            Assert.Equal("Start Game", LobbySettings.Instance.startButton.GetComponentInChildren<TMPro.TextMeshProUGUI>(true).text);
        }
    

        [Fact]
        public void StartWaitsForEveryClientToAcknowledgeTheChosenSaveWhoseSettingsTheRunTakes()
        {
            string dir = Fresh();
            MuckPackCheckpointSave save = WriteSave(Path.Combine(dir, "checkpoint-slot-1.json"), "Alpha", 1234);
            save.VanillaDifficulty = 2;
            File.WriteAllText(Path.Combine(dir, "checkpoint-slot-1.json"), MuckPackCheckpointSerializer.Serialize(save));
            Host(true, ClientId);
            Click("MuckExpansionPack_ContinueMode");
            Click("CheckpointSlot1");
            // Event 2 announces the chosen save to clients; its payload starts 1|1|Alpha, and the
            // second field is the revision, which the game-over test reads back.
            var mode = Received(ClientId).Last(e => e.Name == "ClientHandleCheckpointEvent" && e.Ints[0] == 2);
            Assert.StartsWith("1|1|Alpha", mode.Strings[0]);

            // gameSettings is nulled so a start that is held back stays visible: without the
            // client's acknowledgement StartGame leaves it null and the session ContinueReady.
            GameManager.gameSettings = null;
            StartGame();
            Assert.Null(GameManager.gameSettings);
            Assert.Equal("ContinueReady", Session.ToString());

            // Code 3 with revision 1 is the client's acknowledgement; after it the start takes
            // seed 1234 and difficulty 2, read as Gamer, from the save and moves to Restoring.
            Send(ClientId, 1, "muck.expansionpack.checkpoint.server", "ServerHandleCheckpointRequest", new[] { 3 }, "1");
            Scene.Step();
            StartGame();
            Assert.Equal(1234, GameManager.gameSettings.Seed);
            Assert.Equal(GameSettings.Difficulty.Gamer, GameManager.gameSettings.difficulty);
            Assert.Equal("Restoring", Session.ToString());
        }
    

        [Fact]
        public void BackFromTheSavePickerReturnsToTheChooserAndOnlyBackFromTheChooserLeavesTheLobby()
        {
            string dir = Fresh();
            WriteSave(Path.Combine(dir, "checkpoint-slot-1.json"), "Alpha", 1);
            Host(false);
            Click("MuckExpansionPack_ContinueMode");
            Assert.NotNull(Find("MuckExpansionPack_CheckpointSlots"));

            // The first LeaveLobby only closes the picker, keeping the Steam lobby and showing the
            // mode chooser; the second leaves for the main menu.
            Menu.LeaveLobby();
            Scene.Step(4);
            Assert.Null(Find("MuckExpansionPack_CheckpointSlots"));
            Assert.True(Menu.lobbyUi.activeSelf);
            Assert.NotEqual(0UL, SteamManager.Instance.currentLobby.Id.Value);
            Assert.True(Find("MuckExpansionPack_ContinueMode").activeSelf);

            Menu.LeaveLobby();
            Scene.Step();
            Assert.Equal(0UL, SteamManager.Instance.currentLobby.Id.Value);
            Assert.True(Menu.mainUi.activeSelf);
            Assert.False(Menu.lobbyUi.activeSelf);
        }
    

        // Back from the save picker keeps the lobby, and with it each client's handshake: Start goes through with no rejoin.
        [Fact]
        public void BackFromTheSavePickerKeepsEveryClientsHandshake()
        {
            string dir = Fresh();
            WriteSave(Path.Combine(dir, "checkpoint-slot-1.json"), "Alpha", 1);
            Host(true, ClientId);
            Click("MuckExpansionPack_ContinueMode");
            Menu.LeaveLobby();
            Scene.Step(4);
            // After backing out, New Game starts without a handshake complaint and the start
            // packet 2 reaches the client.
            Click("MuckExpansionPack_NewGameMode");
            SteamLobby.Instance.StartGame();
            Assert.DoesNotContain("handshake", StatusMessage.Instance.text.text);
            Assert.Contains(2, RawIds(ClientId));
        }

        // A restore that fails (the save names an item the game lacks) brings the host and its client back to the lobby, each time it is started from there.
        [Fact]
        public void ARestoreThatFailsAgainFromTheSameLobbyRegroupsAgain()
        {
            string dir = Fresh();
            MuckPackCheckpointSave save = WriteSave(Path.Combine(dir, "checkpoint-slot-1.json"), "Alpha", 5);
            // No game item is named Lost, so restoring this save fails; the same save object is
            // later fed to the simulated client.
            save.Players[0].Slots.Add(new MuckPackSlotCheckpoint { Area = "hotbar", Index = 0, ItemName = "Lost", Amount = 1 });
            File.WriteAllText(Path.Combine(dir, "checkpoint-slot-1.json"), MuckPackCheckpointSerializer.Serialize(save));
            Host(true, ClientId);
            Click("MuckExpansionPack_ContinueMode");
            Click("CheckpointSlot1");
            Send(ClientId, 1, "muck.expansionpack.checkpoint.server", "ServerHandleCheckpointRequest", new[] { 3 }, "1");
            Scene.Step();
            var regroups = new List<string>();
            // Two starts from the same lobby must each end back in the menu lobby and send the
            // client a regroup event 4, whose generation string is kept for the client half.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                Received(ClientId);
                StartGame();
                // Up to 2400 frames are allowed for the failed restore to bring the menu back.
                for (int i = 0; i < 2400 && UnityEngine.Object.FindObjectOfType<MenuUI>() == null; i++) Scene.Step();
                Scene.Step();
                Assert.True(UnityEngine.Object.FindObjectOfType<MenuUI>().lobbyUi.activeSelf);
                regroups.Add(Received(ClientId).Single(e => e.Name == "ClientHandleCheckpointEvent" && e.Ints[0] == 4).Strings[0]);
            }

            // The client fails its restore in each run started from the lobby, and reports it each time.
            Fresh();
            LobbyKit.Join();
            HostEvent(2, -1, "1|1|Alpha");
            // For each recorded generation the client gets the start packet and the restore
            // payload (event 3) and must report failure with code 6 within 600 frames; the regroup
            // (4) and failed notice (7) then bring it back to its lobby.
            foreach (string generation in regroups)
            {
                LobbyKit.Drain(HostId);
                LobbyKit.StartPacket();
                HostEvent(3, 1, MuckPackCheckpointSerializer.Serialize(save));
                bool reported = false;
                for (int i = 0; i < 600 && !reported; i++) { Scene.Step(); reported = Received(HostId, 1).Any(e => e.Name == "ServerHandleCheckpointRequest" && e.Ints[0] == 6); }
                Assert.True(reported);
                HostEvent(4, -1, generation);
                HostEvent(7, -1, generation + "|failed");
                Assert.True(UnityEngine.Object.FindObjectOfType<MenuUI>().lobbyUi.activeSelf);
            }
        }

        [Fact]
        public void GameOverOnTheOtherMuckOffersContinueFromCheckpointAndRegroupsTheLobby()
        {
            string dir = Fresh();
            Host(true, ClientId);
            StartGame();
            UnityEngine.Object.Destroy(new GameObject("Bob").AddComponent<Dragon>().gameObject);
            Scene.Step();
            // After Bob's checkpoint the voyage begins and up to 3000 frames are allowed to reach
            // the Other Muck; slot 1's seed is kept for comparison after the restart.
            TheOtherMuck.TheOtherMuckRuntime.BeginVoyage();
            for (int i = 0; i < 3000 && !TheOtherMuck.OtherMuckProgressionState.HasEnteredOtherMuck; i++) Scene.Step();
            Assert.True(TheOtherMuck.OtherMuckProgressionState.HasEnteredOtherMuck);
            int seed = Load(Path.Combine(dir, "checkpoint-slot-1.json")).Seed;
            Received(ClientId);

            GameManager.instance.GameOver(-2, 0f);
            Scene.Step(2);
            Assert.Equal("Checkpoint ready", GameManager.instance.gameoverUi.transform.Find("CheckpointStatus").GetComponent<TMPro.TextMeshProUGUI>().text);
            // Continue sends the mode event (2), a generation (6) and a regroup (4) with that same
            // generation; the revision is the second field of the last mode payload.
            Click("ContinueFromCheckpointGameOver");
            var events = Received(ClientId).Where(e => e.Name == "ClientHandleCheckpointEvent").ToList();
            string revision = events.Last(e => e.Ints[0] == 2).Strings[0].Split('|')[1];
            string generation = events.Single(e => e.Ints[0] == 6).Strings[0];
            Assert.Contains(events, e => e.Ints[0] == 4 && e.Strings[0] == generation);

            Scene.Step();
            Assert.NotNull(Find("MuckExpansionPack_AutomaticCheckpointRestart"));
            // The restart waits for both the acknowledgement of the revision (3) and of the
            // generation (5): no start packet 2 goes out until frames run, then the game starts
            // with the saved seed in Restoring.
            Send(ClientId, 1, "muck.expansionpack.checkpoint.server", "ServerHandleCheckpointRequest", new[] { 3 }, revision);
            Send(ClientId, 1, "muck.expansionpack.checkpoint.server", "ServerHandleCheckpointRequest", new[] { 5 }, generation);
            Assert.DoesNotContain(2, RawIds(ClientId));
            Scene.Step(3);
            Assert.Contains(2, RawIds(ClientId));
            Assert.Equal(seed, GameManager.gameSettings.Seed);
            Assert.Equal(GameManager.GameState.Game, GameManager.state);
            Assert.Equal("Restoring", Session.ToString());

            // The client's restore fails on an unknown item: the host's menu loads again with its lobby usable.
            Received(ClientId);
            // A failure report (6) carries generation|message; the client events the host sends
            // afterwards are recorded to replay on the client.
            Send(ClientId, 1, "muck.expansionpack.checkpoint.server", "ServerHandleCheckpointRequest", new[] { 6 }, generation + "|Checkpoint restore preflight could not resolve item Lost.");
            Scene.Step();
            var fallback = Received(ClientId).Where(e => e.Name == "ClientHandleCheckpointEvent").ToList();
            Scene.Step();
            Assert.Null(Find("MuckExpansionPack_AutomaticCheckpointRestart"));
            Assert.True(UnityEngine.Object.FindObjectOfType<MenuUI>().lobbyUi.activeSelf);

            // The client, regrouped from its game for the restart, follows the fallback from the restarted game back into the lobby.
            Fresh();
            LobbyKit.Join();
            Scene.Load(1);
            // Events 6 and 4 for the generation bring up the automatic restart panel; after the
            // scene reloads, the replayed fallback returns the client to its lobby with the host's
            // message shown.
            HostEvent(6, -1, generation);
            HostEvent(4, -1, generation);
            Scene.Step();
            Assert.NotNull(Find("MuckExpansionPack_AutomaticCheckpointRestart"));
            Scene.Load(1);
            foreach (var e in fallback) HostEvent(e.Ints[0], e.Ints[1], e.Strings[0]);
            Scene.Step();
            Assert.True(UnityEngine.Object.FindObjectOfType<MenuUI>().lobbyUi.activeSelf);
            Assert.Null(Find("MuckExpansionPack_AutomaticCheckpointRestart"));
            Assert.Equal("Checkpoint restore preflight could not resolve item Lost.", StatusMessage.Instance.text.text);
        }
    

        [Fact]
        public void StartingTheChosenSaveRestoresLoadoutsPowerupsAndTheDayMatchedBySteamIdThenName()
        {
            string dir = Fresh();
            MuckPackCheckpointSave save = WriteSave(Path.Combine(dir, "checkpoint-slot-1.json"), "Alpha", 5);
            save.VanillaDay = 7;
            save.Players[0].Hp = 50f;
            save.Players[0].Slots.Add(new MuckPackSlotCheckpoint { Area = "hotbar", Index = 0, ItemName = "Rock", Amount = 5 });
            save.Players[0].Powerups.Add(new MuckPackPowerupCheckpoint { Name = "Dumbbell", Amount = 2 });
            // The second player has SteamId 999, which matches nobody, and the client's id as
            // Username, so it can be matched only by name.
            save.Players.Add(new MuckPackPlayerCheckpoint { SteamId = "999", Username = ClientId.ToString() });
            save.Players[1].Powerups.Add(new MuckPackPowerupCheckpoint { Name = "Orange Juice", Amount = 3 });
            File.WriteAllText(Path.Combine(dir, "checkpoint-slot-1.json"), MuckPackCheckpointSerializer.Serialize(save));
            Host(true, ClientId);
            Click("MuckExpansionPack_ContinueMode");
            Click("CheckpointSlot1");
            Send(ClientId, 1, "muck.expansionpack.checkpoint.server", "ServerHandleCheckpointRequest", new[] { 3 }, "1");
            Scene.Step();

            StartGame();
            InventoryUI inventory = InventoryUI.Instance;
            PlayerStatus status = PlayerStatus.Instance;
            List<string> log = BepInEx.Logging.ManualLogSource.Lines;
            int logStart = log.Count;
            // Waits up to 600 frames to leave Restoring, then up to 2400 for a completed or failed
            // line after logStart, so only lines from this restore count.
            for (int i = 0; i < 600 && Session.ToString() == "Restoring"; i++) Scene.Step();
            for (int i = 0; i < 2400 && !log.Skip(logStart).Any(l => l.Contains("Checkpoint restore completed") || l.Contains("Checkpoint restore failed")); i++) Scene.Step();
            Assert.Contains(log.Skip(logStart), l => l.EndsWith("Checkpoint restore completed successfully."));
            Assert.Equal("Active", Session.ToString());
            Assert.Equal("Rock", inventory.hotkeyCells[0].currentItem.name);
            Assert.Equal(5, inventory.hotkeyCells[0].currentItem.amount);
            // The private powerups array is read by reflection; its first entry must hold the
            // restored 2.
            Assert.Equal(2, ((int[])AccessTools.Field(typeof(PowerupInventory), "powerups").GetValue(PowerupInventory.Instance))[0]);
            Assert.Equal(7, GameManager.instance.currentDay);
            Assert.Equal(50f, status.hp);

            Received(ClientId);
            // Code 2 from the client requests its own restore; the reply, event 3 to slot 1,
            // carries only that player's checkpoint, and the host's record of client 1 holds 3 in
            // its second powerup entry.
            Send(ClientId, 1, "muck.expansionpack.checkpoint.server", "ServerHandleCheckpointRequest", new[] { 2 }, "");
            Scene.Step();
            var restore = Received(ClientId).Single(e => e.Name == "ClientHandleCheckpointEvent" && e.Ints[0] == 3);
            Assert.Equal(1, restore.Ints[1]);
            MuckPackPlayerCheckpoint sent = MuckPackCheckpointSerializer.Deserialize(restore.Strings[0]).Players.Single();
            Assert.Equal("Orange Juice", sent.Powerups.Single().Name);
            Assert.Equal(new[] { 0, 3, 0 }, Server.clients[1].player.powerups);

            // The restored run can itself end in game over and continue from its checkpoint.
            GameManager.instance.GameOver(-2, 0f);
            Scene.Step(2);
            Click("ContinueFromCheckpointGameOver");
            // Continuing from the restored run's game over regroups the client again with event 4.
            Assert.Contains(Received(ClientId), e => e.Name == "ClientHandleCheckpointEvent" && e.Ints[0] == 4);
        }
    

        [Fact]
        public void AClientsGameOverScreenShowsOneWaitingLabelAndNoContinueButton()
        {
            Fresh();
            JoinedClient(1);
            Scene.Load(1);
            // The client gets settings, a capture request (event 1) and a finalised copy under the
            // host's id (event 5) before the voyage starts from the network.
            GameManager.gameSettings = new GameSettings(5, 0, 0, 1, 0, 1);
            HostEvent(1, -1, "1");
            var save = new MuckPackCheckpointSave { Seed = 5 };
            MuckPackCheckpointRecoveryPolicy.FinalizeForDistribution(save, HostId.ToString(), "Host", MuckPackHandshakePolicy.GetItemCatalogFingerprint(), 1, null);
            HostEvent(5, 1, MuckPackCheckpointSerializer.Serialize(save));
            TheOtherMuck.TheOtherMuckRuntime.BeginVoyageFromNetwork();
            for (int i = 0; i < 3000 && !TheOtherMuck.OtherMuckProgressionState.HasEnteredOtherMuck; i++) Scene.Step();
            GameObject gameover = GameManager.instance.gameoverUi;

            GameManager.instance.GameOver(-2, 0f);
            Scene.Step(2);

            // Only direct children named CheckpointStatus are counted, and exactly one must exist,
            // showing the waiting text; the client gets no continue button.
            Transform[] labels = gameover.transform.Cast<Transform>().Where(t => t.name == "CheckpointStatus").ToArray();
            Assert.Equal("Waiting for the host to choose...", Assert.Single(labels).GetComponent<TMPro.TextMeshProUGUI>().text);
            Assert.Null(gameover.transform.Find("ContinueFromCheckpointGameOver"));
        }
    

        [Fact]
        public void WithEverySlotFullTheNewCheckpointWaitsAndTheMenuAsksWhichSaveToReplace()
        {
            string dir = Fresh();
            // All six slots are filled with seeds equal to their slot number, so a slot's seed
            // shows whether it was replaced.
            for (int slot = 1; slot <= 6; slot++) WriteSave(Path.Combine(dir, "checkpoint-slot-" + slot + ".json"), "Old" + slot, slot);
            Host(false);
            StartGame();
            UnityEngine.Object.Destroy(new GameObject("Bob").AddComponent<Dragon>().gameObject);
            Scene.Step();
            // With no free slot the new checkpoint is written to pending-checkpoint.json, and slot
            // 4 still holds seed 4.
            int seed = Load(Path.Combine(dir, "pending-checkpoint.json")).Seed;
            Assert.Equal(4, Load(Path.Combine(dir, "checkpoint-slot-4.json")).Seed);

            GameManager.instance.GameOver(-2, 0f);
            Scene.Step();
            // Back in the menu the picker asks which save to replace and offers no close button.
            GameManager.instance.ReturnToMenu();
            Scene.Step(2);
            Menu = UnityEngine.Object.FindObjectOfType<MenuUI>();
            Assert.Equal("CHOOSE A SAVE TO REPLACE", Find("MuckExpansionPack_CheckpointSlots").transform.Find("Title").GetComponent<TMPro.TextMeshProUGUI>().text);
            Assert.Null(Find("CloseSlots"));
            Assert.StartsWith("Replace with new checkpoint\nOld4", Label("CheckpointSlot4"));

            // Picking slot 4 moves the pending save into it, deletes the pending file and arms
            // ContinueReady with the lobby open.
            Click("CheckpointSlot4");
            Assert.False(File.Exists(Path.Combine(dir, "pending-checkpoint.json")));
            Assert.Equal(seed, Load(Path.Combine(dir, "checkpoint-slot-4.json")).Seed);
            Assert.Equal("ContinueReady", Session.ToString());
            Assert.True(Menu.lobbyUi.activeSelf);
        }
    }
}
