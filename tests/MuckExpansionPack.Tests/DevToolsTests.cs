/*
 * Tests for the developer tools, in two groups. The hotkey test starts a hosted game and presses
 * F-keys through the fake input layer. It then checks inventory contents, the expansion's state
 * and new log lines, first with the Debug switch off and then with it on. The other tests start
 * the built host example as a child process, once per flag, and check its log and the files it
 * writes into a temporary dist folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using Steamworks;
using TheOtherMuck;
using UnityEngine;
using Xunit;

namespace MuckExpansionPack.Tests
{
    /// <summary>The developer tools: debug hotkeys behind [Debug] EnableDebugHotkeys, and the --codex-… runs of the host example.</summary>
    [Collection(GameCollection.Name)]
    public sealed class DevToolsTests
    {
        private readonly PluginHost host;
        public DevToolsTests(PluginHost host) { this.host = host; }

        /// <summary>
        /// Each key is held down for one Scene.Step and then released for a second step, so
        /// handlers see a press frame and then a release frame. All keys given in one call go down
        /// in the same step.
        /// </summary>
        private static void Press(params KeyCode[] keys)
        {
            foreach (KeyCode key in keys) Input.SetKey(key, true);
            Scene.Step();
            foreach (KeyCode key in keys) Input.SetKey(key, false);
            Scene.Step();
        }

        /// <summary>
        /// Adds up the amounts in every cell holding the named item, so a stack split across cells
        /// is counted whole; it returns 0 when no cell holds it.
        /// </summary>
        private static int Held(string itemName) =>
            InventoryUI.Instance.cells.Where(cell => cell.currentItem != null && cell.currentItem.name == itemName).Sum(cell => cell.currentItem.amount);

        [Fact]
        public void DebugHotkeysActOnlyWhenTheDebugSwitchIsOn()
        {
            LobbyKit.Host(0);
            SteamLobby.Instance.StartGame();
            Scene.Step(2);
            // Bind returns the entry for section Debug, key EnableDebugHotkeys. The test then sets
            // Value directly, so the false default does not decide the switch.
            ConfigEntry<bool> debugSwitch = host.Plugin.Config.Bind("Debug", "EnableDebugHotkeys", false, "");
            KeyCode[] all = { KeyCode.F3, KeyCode.F4, KeyCode.F5, KeyCode.F6, KeyCode.F7, KeyCode.F8, KeyCode.F9, KeyCode.F10, KeyCode.F11, KeyCode.F12 };
            try
            {
                debugSwitch.Value = false;
                // Snapshot of the log length, so only lines written after this point are checked
                // for debug output.
                int before = ManualLogSource.Lines.Count;
                Press(all);
                Assert.All(InventoryUI.Instance.cells, cell => Assert.Null(cell.currentItem));
                Assert.Equal(TheOtherMuckState.Inactive, TheOtherMuckRuntime.State);
                Assert.DoesNotContain(ManualLogSource.Lines.Skip(before), line => line.Contains("Debug") || line.Contains("Granted"));

                debugSwitch.Value = true;
                // With the switch on, one press of these three keys grants the three items
                // asserted below.
                Press(KeyCode.F8, KeyCode.F9, KeyCode.F12);
                Assert.Equal(1, Held("Captain Bolt"));
                Assert.Equal(1, Held(IxdeTia.GemToolDefinitions.PinkAxe.ItemName));
                Assert.Equal(40, Held("Obsidian Bar"));

                // F5 moves the expansion straight to BobDefeated. In that state both F4 and F3 are
                // refused, and each writes its reason to the log.
                Press(KeyCode.F5);
                Assert.Equal(TheOtherMuckState.BobDefeated, TheOtherMuckRuntime.State);
                before = ManualLogSource.Lines.Count;
                Press(KeyCode.F4);
                Press(KeyCode.F3);
                string[] lines = ManualLogSource.Lines.Skip(before).ToArray();
                Assert.Contains(lines, line => line.EndsWith("Bob's Mommy summon shortcut ignored because state is BobDefeated."));
                Assert.Contains(lines, line => line.Contains("Other Muck test start requires a Rebalanced host game, inactive expansion state"));

                // The voyage takes the local player, one object with its PlayerManager, onto the island; after the fourth pillar the gate opens beside it.
                Press(KeyCode.F6);
                // Capped at 6000 steps. A voyage that never arrives ends the loop, and the
                // assertions below then fail instead of the test hanging.
                for (int i = 0; i < 6000 && TheOtherMuckRuntime.State != TheOtherMuckState.OnOtherMuck; i++) Scene.Step();
                Assert.Same(PlayerMovement.Instance.gameObject, GameManager.players[0].gameObject);
                Assert.InRange((PlayerMovement.Instance.transform.position - TheOtherMuckRuntime.IslandCenter).magnitude, 0f, TheOtherMuckPlacementPolicy.TerrainSize / 2f);
                var gate = (Interactable)UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().First(c => c.GetType().Name == "OtherMuckTowerGateInteractable");
                OtherMuckRun.CompleteAllPillars();
                OtherMuckRun.Run(12.5f);
                Assert.Equal("Unlock gate.", gate.GetName());
                // Places the player 2 units to the right of the gate collider's centre, beside the
                // gate, before interacting.
                PlayerMovement.Instance.transform.position = ((Component)gate).GetComponent<Collider>().bounds.center + Vector3.right * 2f;
                gate.Interact();
                OtherMuckRun.Run(3f);
                Assert.Equal(OtherMuckTowerGateState.Open, ((OtherMuckTowerGateOwner)OtherMuckRun.Static("TheOtherMuck.OtherMuckTowerGateRuntime", "Owner")).State);
                // With the gate open, F4 now summons Other Bob, where earlier the same key was
                // ignored.
                Press(KeyCode.F4);
                Assert.Equal(TheOtherMuckState.OtherBobSummoned, TheOtherMuckRuntime.State);
            }
            finally
            {
                // Turns the switch off and clears the scene even if an assertion failed, so later
                // tests in the collection start with hotkeys disabled.
                debugSwitch.Value = false;
                Scene.Clear();
            }
        }

        /// <summary>Runs the built host example with one flag, its outputs pointed at a folder of its own; returns that folder and the run's log.</summary>
        private static (string dist, string log) RunHost(string flag)
        {
            // A GUID makes the folder unique to each run, so runs never share outputs.
            string work = Path.Combine(Path.GetTempPath(), "muck-host-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            // Uses the dotnet host named by DOTNET_HOST_PATH when it is set, otherwise dotnet from
            // PATH.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                WorkingDirectory = work,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MuckHost.dll"));
            start.ArgumentList.Add(flag);
            // MUCK_DIST_DIR sends the host's outputs into this run's dist subfolder, which is the
            // path returned below.
            start.Environment["MUCK_DIST_DIR"] = Path.Combine(work, "dist");
            using (Process process = Process.Start(start))
            {
                // stderr is read asynchronously while stdout is read to the end, so a full stderr
                // pipe cannot block the child while stdout is being drained.
                var error = process.StandardError.ReadToEndAsync();
                string log = process.StandardOutput.ReadToEnd();
                // The run must finish within 60 seconds and exit with 0, or the test fails.
                Assert.True(process.WaitForExit(60000), "host run did not finish");
                Assert.Equal(0, process.ExitCode);
                // The log is all of stdout followed by all of stderr.
                return (Path.Combine(work, "dist"), log + error.Result);
            }
        }

        [Fact]
        public void GemToolVisualTestEquipsCaptainBoltCapturesAndQuits()
        {
            (string dist, string log) = RunHost("--codex-thor-hammer-visual-test");
            Assert.Contains("[GemWeapons] Visual test: equipped Captain Bolt in hotbar slot 1.", log);
            Assert.True(File.Exists(Path.Combine(dist, "captain-bolt-held.png")));
        }

        [Fact]
        public void OtherMuckVisualTestRunsTheVoyageCapturesAndQuits()
        {
            (string dist, string log) = RunHost("--codex-the-other-muck-visual-test");
            Assert.Contains("[TheOtherMuck] Visual test: starting direct voyage.", log);
            Assert.Contains("Generated 4 ancient pillars on The Other Muck.", log);
            Assert.True(File.Exists(Path.Combine(dist, "the-other-muck-visual-test.png")));
        }

        [Fact]
        public void DataExtractorWritesTheGameItemsAsJsonAndMarkdown()
        {
            (string dist, string log) = RunHost("--codex-muck-data-extract");
            string json = File.ReadAllText(Path.Combine(dist, "muck-runtime-data.json"));
            // Single demands exactly one line naming Captain Bolt, so the item's fields checked
            // below must appear on that same line.
            string captainBolt = json.Split('\n').Single(line => line.Contains("\"name\": \"Captain Bolt\""));
            Assert.Contains("\"stationRequirement\": \"Anvil\"", captainBolt);
            Assert.Contains("\"craftable\": true", captainBolt);
            Assert.StartsWith("# Muck Runtime Data Summary", File.ReadAllText(Path.Combine(dist, "muck-runtime-data-summary.md")));
        }
    }
}
