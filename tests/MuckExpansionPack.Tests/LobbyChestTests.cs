/*
 * Checks the lobby loot chest. Pressing E out of range changes nothing, and walking closer then
 * pressing E makes the host publish a consumed snapshot naming the claimer and a powerup. Starting
 * the game must then grant exactly that one powerup.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace MuckExpansionPack.Tests
{
    [Collection(GameCollection.Name)]
    public sealed class LobbyChestTests
    {
        private static void Walk(int frames)
        {
            // The axis is reset in finally, so a failing step never leaves later tests walking.
            Input.SetAxis("Vertical", 1f);
            try
            {
                Scene.Step(frames);
            }
            finally
            {
                Input.SetAxis("Vertical", 0f);
            }
        }

        private static void PressE()
        {
            // The key is held for one step and released on the next, so the press registers once.
            Input.SetKey(KeyCode.E, true);
            Scene.Step();
            Input.SetKey(KeyCode.E, false);
            Scene.Step();
        }

        // E within 6 m claims the lobby's chest, the host picks a common powerup, every client is told, the winner gets it at the match start.
        [Fact]
        public void ChestIsClaimedWithinSixMetresAndRewardedAtStart()
        {
            LobbyKit.Host(1);

            // The chest is named LootChestBlue under a Background parent, 10 m ahead, with a
            // renderer and collider.
            var background = new GameObject("Background");
            var chest = new GameObject("LootChestBlue");
            chest.transform.SetParent(background.transform);
            chest.transform.position = new Vector3(0f, 0f, 10f);
            chest.AddComponent<MeshRenderer>();
            chest.AddComponent<BoxCollider>();
            // Draining packets to 201 first means later Envelopes reads see only this test's
            // traffic.
            LobbyKit.Drain(201UL);
            Scene.Step(120);

            PressE();
            Assert.DoesNotContain(LobbyKit.Envelopes(201UL, 0), e => e.Name == "snapshot" && e.Ints[0] != 0);
            // About 7 m per 60 frames gives roughly 5.25 m in 45 frames, bringing the avatar
            // within six metres of the chest.
            Walk(45);
            PressE();
            LobbyKit.Sent opened = LobbyKit.Envelopes(201UL, 0).Last(e => e.Name == "snapshot");
            Assert.Equal((int)MuckPackLobbyChestState.Consumed, opened.Ints[0]);
            Assert.Equal(1000, opened.Ints[4]);
            Assert.Equal("100", opened.Strings[1]);
            Assert.Contains(opened.Strings[2], new[] { "Dumbbell", "Orange Juice" });

            SteamLobby.Instance.StartGame();
            Scene.Step(3);
            // PowerupInventory's private powerups array is read by reflection. Its sum of 1 proves
            // nothing else was granted.
            int[] powerups = (int[])HarmonyLib.AccessTools.Field(typeof(PowerupInventory), "powerups").GetValue(PowerupInventory.Instance);
            Assert.Equal(1, powerups[ItemManager.Instance.stringToPowerupId[opened.Strings[2]]]);
            Assert.Equal(1, powerups.Sum());
        }
    }
}
