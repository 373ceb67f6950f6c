using System.Linq;
using Steamworks;
using Steamworks.Data;
using TheOtherMuck;
using UnityEngine;
using Xunit;

namespace MuckExpansionPack.Tests
{
    [Collection(GameCollection.Name)]
    public sealed class OtherMuckRunTests
    {
        private static InventoryItem Item(string name, InventoryItem.ItemType type = InventoryItem.ItemType.Item)
        {
            InventoryItem item = ScriptableObject.CreateInstance<InventoryItem>();
            item.name = name;
            item.type = type;
            return item;
        }

        /// <summary>A hosted match with the given number of remote players, the base items the mod copies and a boat with its wheel.</summary>
        internal static void StartHostGame(int remotes)
        {
            Scene.Clear();
            TheOtherMuckRuntime.CheckpointRequested = null;
            SteamClient.SteamId = 100UL;
            SteamClient.Name = "Host";
            GameObject net = new GameObject("Net");
            net.AddComponent<SteamManager>();
            net.AddComponent<SteamLobby>();
            net.AddComponent<LocalClient>();
            net.AddComponent<SteamPacketManager>();
            net.AddComponent<ResourceManager>();
            ItemManager items = net.AddComponent<ItemManager>();
            items.allScriptableItems = new[] { "Coin", "Apple", "Coal", "Blue Gem", "Anvil", "Rock" }.Select(n => Item(n)).ToArray();
            items.InitAllItems();
            new GameObject("GameManager").AddComponent<GameManager>();
            GameObject boat = new GameObject("Boat");
            boat.AddComponent<Boat>().wheel = new GameObject("Wheel");
            boat.GetComponent<Boat>().wheel.transform.SetParent(boat.transform);
            SteamLobby.Instance.StartLobby(SteamClient.SteamId, SteamMatchmaking.CreateLobbyAsync(8).Result.Value);
            for (int i = 0; i < remotes; i++)
            {
                SteamLobby.Instance.AddPlayerToLobby(new Friend(201UL + (ulong)i));
            }
            // The match starts the way the game's StartGame handler starts it (the pack's lobby handshake is another issue's job).
            GameManager.players.Clear();
            GameManager.gameSettings = new GameSettings(7, 0, 0, (int)GameSettings.Difficulty.Normal, 0, 1);
            GameManager.instance.StartGame();
            for (int i = 0; i <= remotes; i++)
            {
                GameManager.instance.SpawnPlayer(i, i == 0 ? "Host" : "P" + i);
            }
            Scene.Step();
        }

        [Fact]
        public void BobDefeatedContinuesTheRunAndOffersTheVoyage()
        {
            StartHostGame(2);
            int requested = 0;
            TheOtherMuckRuntime.CheckpointRequested = () => requested++;
            GameManager.players[2].dead = true;
            InventoryItem heart = MoreMod.MoreItemRegistrar.FindRegisteredItem("Bob's Heart");
            Assert.NotNull(heart);

            GameObject bob = new GameObject("Bob");
            bob.AddComponent<Dragon>();
            Object.Destroy(bob);

            Assert.Equal(TheOtherMuckState.BobDefeated, TheOtherMuckRuntime.State);
            Assert.Equal(1, requested);
            Assert.False(GameManager.players[2].dead);
            Assert.Equal(3, Object.FindObjectsOfType<Item>().Count(i => i.item != null && i.item.id == heart.id));
            Assert.Null(Boat.Instance.wheel.GetComponent<Interactable>());

            Scene.Step(60 * 15 + 2);
            Interactable wheel = Boat.Instance.wheel.GetComponent<Interactable>();
            Assert.NotNull(wheel);
            Assert.Equal("Travel to The Other Muck", wheel.GetName());
            Assert.False(wheel.IsStarted());
        }
    }
}
