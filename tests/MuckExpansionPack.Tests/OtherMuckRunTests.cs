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
        internal const int Seed = 7177;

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
            SteamClient.SteamId = 100UL;
            SteamClient.Name = "Host";
            GameObject net = new GameObject("Net");
            net.AddComponent<SteamManager>();
            net.AddComponent<SteamLobby>();
            net.AddComponent<LocalClient>();
            net.AddComponent<SteamPacketManager>();
            net.AddComponent<ResourceManager>();
            net.AddComponent<World>().water = new GameObject("Water").transform;
            ItemManager items = net.AddComponent<ItemManager>();
            items.allScriptableItems = new[] { "Coin", "Apple", "Coal", "Blue Gem", "Anvil", "Rock" }.Select(n => Item(n)).ToArray();
            items.allScriptableItems[1].tag = InventoryItem.ItemTag.Food;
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
            GameManager.gameSettings = new GameSettings(Seed, 0, 0, (int)GameSettings.Difficulty.Normal, 0, 1);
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
            string saves = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "MuckExpansionPack", "checkpoints");
            if (System.IO.Directory.Exists(saves))
            {
                System.IO.Directory.Delete(saves, true);
            }
            GameManager.players[2].dead = true;
            InventoryItem heart = MoreMod.MoreItemRegistrar.FindRegisteredItem("Bob's Heart");
            Assert.NotNull(heart);

            GameObject bob = new GameObject("Bob");
            bob.AddComponent<Dragon>();
            Object.Destroy(bob);

            Assert.Equal(TheOtherMuckState.BobDefeated, TheOtherMuckRuntime.State);
            Assert.Contains(System.IO.Directory.GetFiles(saves, "*.json"), file => System.IO.File.ReadAllText(file).Contains(Seed.ToString()));
            Assert.False(GameManager.players[2].dead);
            Assert.Equal(3, Object.FindObjectsOfType<Item>().Count(i => i.item != null && i.item.id == heart.id));
            Assert.Null(Boat.Instance.wheel.GetComponent<Interactable>());

            Scene.Step(60 * 15 + 2);
            Interactable wheel = Boat.Instance.wheel.GetComponent<Interactable>();
            Assert.NotNull(wheel);
            Assert.Equal("Travel to The Other Muck", wheel.GetName());
            Assert.False(wheel.IsStarted());
        }

        /// <summary>The first island's content the island generator copies: a combat shrine and a Coal ore node.</summary>
        internal static void AddFirstIslandContent()
        {
            GameObject shrine = new GameObject("Combat Shrine");
            shrine.AddComponent<ShrineInteractable>();
            shrine.SetActive(false);
            new GameObject("Structures").AddComponent<StructureSpawner>().structurePrefabs = new[] { new StructureSpawner.WeightedSpawn { prefab = shrine, weight = 1f } };
            GameObject coal = new GameObject("Coal Rock");
            HitableResource ore = coal.AddComponent<HitableResource>();
            ore.compatibleItem = InventoryItem.ItemType.Pickaxe;
            ore.dropItem = ItemManager.Instance.GetItemByName("Coal");
            ore.maxHp = ore.hp = 100;
            coal.SetActive(false);
            ResourceGenerator rocks = new GameObject("Rocks").AddComponent<ResourceGenerator>();
            rocks.resourcePrefabs = new[] { new StructureSpawner.WeightedSpawn { prefab = coal, weight = 1f } };
            rocks.randomScale = Vector2.one;
        }

        /// <summary>Bob falls, the wheel turns on after 15 s and a player uses it.</summary>
        internal static void DefeatBobAndUseTheWheel(int remotes)
        {
            StartHostGame(remotes);
            AddFirstIslandContent();
            Boat.Instance.LeaveIsland();
            World.Instance.water.position = new Vector3(0f, 6f, 0f);
            GameObject bob = new GameObject("Bob");
            bob.AddComponent<Dragon>();
            Object.Destroy(bob);
            FrameLoop.Run(15.2f, 0.1f);
            Boat.Instance.wheel.GetComponent<Interactable>().Interact();
        }

        [Fact]
        public void TheVoyageGeneratesTheIslandAndLandsThePlayers()
        {
            DefeatBobAndUseTheWheel(1);
            Assert.Equal(TheOtherMuckState.Voyaging, TheOtherMuckRuntime.State);
            FrameLoop.Run(40f, 0.1f);

            Assert.Equal(TheOtherMuckState.OnOtherMuck, TheOtherMuckRuntime.State);
            GameObject island = GameObject.Find("The Other Muck Island");
            Vector3 center = TheOtherMuckRuntime.IslandCenter;
            Assert.Equal(center, island.transform.position);
            Assert.True(center.x > 1500f && center.x == center.z);
            string[] parts = Enumerable.Range(0, island.transform.childCount).Select(i => island.transform.GetChild(i).name).ToArray();
            Assert.NotNull(island.transform.Find("The Other Muck Terrain").GetComponent<MeshCollider>().sharedMesh);
            Assert.Contains("The Other Muck Surrounding Water", parts);
            Assert.Equal(5, parts.Count(n => n == "Combat Shrine(Clone)"));
            Assert.Equal(4, parts.Count(n => n == "Other Muck Ancient Pillar"));
            Assert.Contains("The Other Bob Arena", parts);
            Assert.Contains("The Other Muck Trader Camp", parts);
            Assert.Contains("Muckshroom", parts);
            Assert.Contains(Object.FindObjectsOfType<HitableResource>(), r => r.dropItem != null && r.dropItem.name == "Coal" && (r.transform.position - center).magnitude < 300f);
            Assert.Equal(0f, World.Instance.water.position.y);
            foreach (PlayerManager player in GameManager.players.Values)
            {
                Vector3 flat = player.transform.position - center;
                flat.y = 0f;
                Assert.True(flat.magnitude < TheOtherMuckPlacementPolicy.TerrainSize / 2f && player.transform.position.y > 0f, player.transform.position.ToString());
            }
        }
    }
}
