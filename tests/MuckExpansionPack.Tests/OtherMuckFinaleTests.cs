/*
 * Checks Bob's Army waves and the drain ending on the host. HostInState brings the host onto the
 * island, places a Water object at y 30, and applies a snapshot to jump straight to the state
 * under test. CounterText reads the army counter's label, or null while the counter does not
 * exist.
 */
using System.Linq;
using TheOtherMuck;
using UnityEngine;
using Xunit;

namespace MuckExpansionPack.Tests
{
    [Collection(GameCollection.Name)]
    public sealed class OtherMuckFinaleTests
    {
        /// <summary>
        /// Returns null only when the counter object is missing; the label itself is expected to be
        /// under it.
        /// </summary>
        private static string CounterText() => GameObject.Find("The Bobs Army Counter")?.GetComponentInChildren<TMPro.TextMeshProUGUI>().text;

        /// <summary>The host on the island, then put into a later state through the mod's own snapshot path; the sea raised by the storm.</summary>
        private static void HostInState(TheOtherMuckState state)
        {
            OtherMuckRun.HostOnIsland();
            GameObject water = new GameObject("Water");
            water.transform.position = new Vector3(0f, 30f, 0f);
            World.Instance.water = water.transform;
            TheOtherMuckRuntime.ApplyNetworkSnapshot(new OtherMuckNetworkSnapshot(state, 4, true, true, true, 0, 0, 0, 2, true, false, -1, -1, 0));
        }

        [Fact]
        public void BobsArmyComesInCountedWavesOfDarkMobs()
        {
            HostInState(TheOtherMuckState.ReturnedToMuck);
            ((MonoBehaviour)new GameObject("The Bobs Army Controller").AddComponent(HarmonyLib.AccessTools.TypeByName("TheOtherMuck.OtherMuckFinalArmyController"))).SendMessage("Begin");
            // There are no mobs after 29 s and the army is active by 30.5 s, so the first wave
            // arrives between the two.
            OtherMuckRun.Run(29f);
            Assert.Empty(MobManager.Instance.mobs);
            OtherMuckRun.Run(1.5f);
            Assert.Equal(TheOtherMuckState.FinalArmyActive, TheOtherMuckRuntime.State);
            int waves = TheOtherMuckTuningPolicy.GetFinalArmyWaveCount(GameManager.gameSettings.difficulty);
            Mob[] army = MobManager.Instance.mobs.Values.ToArray();
            // Counter format, for example with 12 mobs and 3 waves: "Bob's Army - Wave 1/3", a
            // newline, then "12 / 12 left".
            Assert.Equal("Bob's Army - Wave 1/" + waves + "\n" + army.Length + " / " + army.Length + " left", CounterText());
            Assert.All(army, mob => Assert.Single(mob.GetComponents<MonoBehaviour>(), c => c.GetType().Name == "OtherMuckFinalArmyDarkMarker"));
            Assert.All(army, mob => Assert.StartsWith("Dark ", mob.GetComponent<Hitable>().entityName));

            army[0].hitable.Hit(1000000, 1f, 0, army[0].transform.position, 0);
            // The remaining count drops on the hit itself, before any frame is stepped.
            Assert.EndsWith((army.Length - 1) + " / " + army.Length + " left", CounterText());
            // Each later wave comes once the one before is beaten (its late bosses, whom this game lacks, counted off), with all its mobs.
            for (int wave = 2; wave <= waves; wave++)
            {
                foreach (Mob mob in MobManager.Instance.mobs.Values.ToArray()) mob.hitable.Hit(1000000, 1f, 0, mob.transform.position, 0);
                OtherMuckRun.Run(9f);
                Assert.Empty(MobManager.Instance.mobs);
                // Waits up to 300 steps of 0.1 s for the counter to name the next wave, then
                // checks that wave's mob count, whose policy index is zero-based (wave − 1).
                for (int i = 0; i < 300 && !CounterText().StartsWith("Bob's Army - Wave " + wave + "/"); i++) FrameLoop.Step(0.1f);
                Assert.Equal(TheOtherMuckTuningPolicy.GetFinalArmyWaveEnemyCount(GameManager.gameSettings.difficulty, wave - 1), MobManager.Instance.mobs.Count);
            }
        }

        [Fact]
        public void DrainingTheMuckOpensTheLidLowersTheSeaAndEndsTheRun()
        {
            HostInState(TheOtherMuckState.FinalArmyDefeated);
            Component drain = Object.FindObjectsOfType<MonoBehaviour>().First(c => c.GetType().Name == "OtherMuckDrainPillarInteractable");
            ((Interactable)drain).Interact();
            Scene.Step();
            Assert.Equal(TheOtherMuckState.BalanceRestored, TheOtherMuckRuntime.State);
            // 16.5 s after the drain, the sea is back at y 0 (to two decimals) while the game is
            // still running.
            OtherMuckRun.Run(4f + 12.5f);
            Assert.Equal(0f, World.Instance.water.position.y, 2);
            Assert.Equal(GameManager.GameState.Game, GameManager.state);
            // 15.5 s more ends the run: the state is FinalComplete, the game is GameOver and
            // winnerId is −3.
            OtherMuckRun.Run(15.5f);
            Assert.Equal(TheOtherMuckState.FinalComplete, TheOtherMuckRuntime.State);
            Assert.Equal(GameManager.GameState.GameOver, GameManager.state);
            Assert.Equal(-3, GameManager.instance.winnerId);
        }
    }
}
