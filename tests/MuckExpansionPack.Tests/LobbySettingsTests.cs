/*
 * Covers the pack's lobby settings panel and the host's Steam lobby. On the host, panel edits go
 * out to client 201 at once and are read into MuckPackRuntime when StartGame is called; on a
 * joined client, the host's settings envelope is applied, shown read-only and its seed is checked
 * against the vanilla start packet. Panel controls are located by row label and driven by invoking
 * their onEndEdit or onClick handlers, as a user's input would. Settings envelopes carry the first
 * PacketIntCount ints in ToPacketInts form, followed by extra values that begin with the vanilla
 * difficulty and end with the seed, or with int.MinValue for a live update.
 */
using System.Linq;
using BepInEx.Logging;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace MuckExpansionPack.Tests
{
    [Collection(GameCollection.Name)]
    public sealed class LobbySettingsTests
    {
        // Defaults, the lobby panel read into ApplySettings at start, the 28-int packet form.
        [Fact]
        public void HostPanelIsReadIntoTheRuntimeAndSentAsPacketInts()
        {
            // Resets the shared settings first so the panel shows the defaults no matter which
            // test ran before.
            LobbyKit.RestoreDefaults();
            LobbyKit.Host(1);
            Assert.NotNull(LobbyKit.Panel());
            Assert.Equal("241", LobbyKit.Shown("Island Size"));
            Assert.Equal(MuckPackLobbyText.GetCustomModifierText(false), LobbyKit.Shown("Custom"));

            // Custom modifier rows start hidden; a control's parent is its row, and that row is
            // what gets toggled.
            Assert.False(LobbyKit.Control("Stamina Drain %").transform.parent.gameObject.activeSelf);
            LobbyKit.Drain(201UL);
            // Type fires onEndEdit directly, and the live envelope is already queued without a
            // Scene.Step.
            LobbyKit.Type("Island Size", "400");
            LobbyKit.Sent live = LobbyKit.Envelopes(201UL, 0).Single(e => e.Name == "ClientHandlePackSettings");
            Assert.Equal(400, live.Ints[9]);
            Assert.Equal(int.MinValue, live.Ints[31]);
            LobbyKit.Click("Custom");
            Assert.True(LobbyKit.Control("Stamina Drain %").transform.parent.gameObject.activeSelf);
            // Stamina drain 80 is kept as typed, the unparsable "lots" leaves jump stamina at 50,
            // and a revive time of 999 is stored as 300.
            LobbyKit.Type("Stamina Drain %", "80");
            LobbyKit.Type("Jump Stamina %", "lots");
            LobbyKit.Type("Revive Time (s)", "999");
            LobbyKit.Type(MuckPackLobbyText.SeedLabel, "12345");
            // Empties the live updates so that Last below finds the start broadcast.
            LobbyKit.Drain(201UL);
            SteamLobby.Instance.StartGame();

            MuckPackSettings applied = MuckPackRuntime.CurrentSettings;
            Assert.Equal(400, applied.MapSettings.IslandSize);
            Assert.True(applied.EnableCustomModifiers);
            Assert.Equal(80, applied.StaminaDrainPercent);
            Assert.Equal(50, applied.JumpStaminaCostPercent);
            Assert.Equal(300, applied.ReviveTimeSeconds);
            LobbyKit.Sent sent = LobbyKit.Envelopes(201UL, 0).Last(e => e.Name == "ClientHandlePackSettings");
            // 32 ints in all: the settings ints plus the trailing extras, with the seed in slot 31
            // and also as text in the first string.
            Assert.Equal(32, sent.Ints.Length);
            Assert.Equal(applied.ToPacketInts(), sent.Ints.Take(MuckPackSettings.PacketIntCount).ToArray());
            Assert.Equal(12345, sent.Ints[31]);
            Assert.Equal("12345", sent.Strings[0]);
            // One step lets the vanilla start pick up the seed sent with the settings.
            Scene.Step();
            Assert.Equal(12345, GameManager.gameSettings.Seed);
            LobbyKit.RestoreDefaults();
        }

        // A joined client shows and applies the host's values read-only; a different seed at start is reported.
        [Fact]
        public void ClientAppliesHostSettingsAndChecksTheSeed()
        {
            LobbyKit.Join();
            // 140 is not among these arguments, so the asserted shrine count is derived from these
            // settings rather than passed in directly.
            MuckPackSettings host = MuckPackSettings.Create(PackGameMode.Classic, PackDifficultySet.Rebalanced, true, true, PackMultiplayerScaling.Disabled, PackNightSpawning.Vanilla, 4, true, 301, 0, 0, 0, 0, 0, 0, 0, 100, 150, 100, 100, 100, 100, 70);
            // The trailing extras are the vanilla difficulty (Gamer), two zeros and seed 777,
            // which is also sent as the string.
            int[] ints = host.ToPacketInts().Concat(new[] { (int)GameSettings.Difficulty.Gamer, 0, 0, 777 }).ToArray();
            SteamNetworking.SendP2PPacketFrom(LobbyKit.HostId, 201UL, LobbyKit.Envelope(LobbyKit.ToClient, "muck.expansionpack.settings.client", "ClientHandlePackSettings", ints, "777"), 0);
            Scene.Step();

            Assert.Equal(301, MuckPackRuntime.CurrentSettings.MapSettings.IslandSize);
            Assert.Equal(140, MuckPackRuntime.CurrentSettings.MapSettings.ShrineCount);
            Assert.Equal(70, MuckPackRuntime.CurrentSettings.StaminaDrainPercent);
            // Applying the settings also writes the static map chunk size, one reason this test
            // ends with RestoreDefaults.
            Assert.Equal(301, MapGenerator.mapChunkSize);
            Assert.Equal("301", LobbyKit.Shown("Island Size"));
            Assert.Equal("Gamer", LobbyKit.Shown(MuckPackLobbyText.DifficultyLabel));
            Assert.Equal("777", LobbyKit.Shown(MuckPackLobbyText.SeedLabel));
            // The client sees the host's values but cannot edit them.
            Assert.False(LobbyKit.Control("Island Size").GetComponent<Selectable>().interactable);

            using (var start = new Packet(2))
            {
                // The vanilla start packet's second value is the seed, 778 here against the 777
                // agreed in the settings, which is enough to trigger the mismatch log.
                foreach (int value in new[] { 0, 778, 0, 0, 2, 0, 1, 0 })
                {
                    start.Write(value);
                }

                start.WriteLength();
                SteamNetworking.SendP2PPacketFrom(LobbyKit.HostId, 201UL, start.ToArray(), 0);
            }

            Scene.Step();
            Assert.Contains(ManualLogSource.Lines, line => line.Contains("Host seed mismatch. Expected 777 but vanilla start packet supplied 778."));
            LobbyKit.RestoreDefaults();
        }

        // Host creates one owned lobby (callbacks suppressed for it) and reuses it on a second Host press.
        [Fact]
        public void HostCreatesAndReusesItsLobby()
        {
            // Host with one verified remote, so the lobby's state can be checked against a client
            // that has joined.
            LobbyKit.Host(1);
            SteamManager manager = SteamManager.Instance;
            Steamworks.Data.Lobby lobby = manager.currentLobby;
            Assert.Equal(LobbyKit.HostId, lobby.Owner.Id.Value);
            Assert.Equal(LobbyKit.HostId, manager.lobbyOwnerSteamId.Value);
            // The retained lobby is kept in a private field, read through Harmony's AccessTools,
            // and must be the lobby now in use.
            Assert.Equal(lobby.Id, ((Steamworks.Data.Lobby)HarmonyLib.AccessTools.Field(typeof(SteamManager), "hostedMultiplayerLobby").GetValue(manager)).Id);
            Assert.True(LobbyVisuals.Instance.menuUi.lobbyUi.activeSelf);
            Assert.True(LocalClient.serverOwner);

            // Steam's callbacks for the owned lobby change nothing: the joined client stays in it.
            HarmonyLib.AccessTools.Method(typeof(SteamManager), "OnLobbyCreatedCallback").Invoke(manager, new object[] { Result.OK, lobby });
            // Invokes the private Steam callbacks directly, as Steam would after a creation; the
            // owned lobby is left alone, so 201's client mapping survives.
            HarmonyLib.AccessTools.Method(typeof(SteamManager), "OnLobbyEnteredCallback").Invoke(manager, new object[] { lobby });
            Assert.True(SteamLobby.steamIdToClientId.ContainsKey(201UL));

            // A second Host press keeps the same lobby id and logs the reuse instead of creating a
            // new lobby.
            manager.StartLobby();
            Assert.Equal(lobby.Id, manager.currentLobby.Id);
            Assert.True(SteamLobby.steamIdToClientId.ContainsKey(201UL));
            Assert.Contains(ManualLogSource.Lines, line => line.Contains("Reused retained Steam lobby instead of creating a new lobby."));

            // Entering another player's lobby still goes the vanilla way.
            Steamworks.Data.Lobby other = Steamworks.Data.Lobby.Create(300UL, 8);
            // A lobby owned by 300 is not the retained one, so entering it replaces currentLobby.
            HarmonyLib.AccessTools.Method(typeof(SteamManager), "OnLobbyEnteredCallback").Invoke(manager, new object[] { other });
            Assert.Equal(other.Id, manager.currentLobby.Id);
        }
    }
}
