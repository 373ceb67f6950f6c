/*
 * Drives the run from Bob's defeat through the voyage to the Other Muck island, its survival
 * waves, the boss routing of dragon deaths, and a client taking over the host's snapshot.
 * StartHostGame hosts a seeded match with a boat, DefeatBobAndUseTheWheel adds first-island
 * content and defeats Bob, and ArriveOnOtherMuck waits out the voyage; the Mommy tests build on
 * these helpers too. AddMobs makes the game loop spawn a chosen mob type, adding a bare type when
 * the scene lacks it.
 */
using System.Linq;
using TheOtherMuck;
using UnityEngine;
using Xunit;

namespace MuckExpansionPack.Tests
{
    [Collection(GameCollection.Name)]
    public sealed class OtherMuckRunTests
    {
        /// <summary>
        /// The seed is typed into the lobby's seed field, and the first test later searches the
        /// checkpoint JSON for it.
        /// </summary>
        internal const int Seed = 7177;

        /// <summary>A hosted match on the seed with the given number of remote players, started from the lobby, and a boat with its wheel.</summary>
        internal static void StartHostGame(int remotes)
        {
            LobbyKit.Host(remotes);
            LobbyKit.Type(MuckPackLobbyText.SeedLabel, Seed.ToString());
            SteamLobby.Instance.StartGame();
            Scene.Step(2);
            GameObject boat = new GameObject("Boat");
            // The wheel is a child of the boat, and the run later adds the voyage Interactable to
            // it.
            boat.AddComponent<Boat>().wheel = new GameObject("Wheel");
            boat.GetComponent<Boat>().wheel.transform.SetParent(boat.transform);
        }

        [Fact]
        public void BobDefeatedContinuesTheRunAndOffersTheVoyage()
        {
            StartHostGame(2);
            // Old checkpoints are deleted, so a JSON file containing the seed must have been
            // written by this run.
            string saves = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "MuckExpansionPack", "checkpoints");
            if (System.IO.Directory.Exists(saves))
            {
                System.IO.Directory.Delete(saves, true);
            }
            GameManager.players[2].dead = true;
            InventoryItem heart = MoreMod.MoreItemRegistrar.FindRegisteredItem("Bob's Heart");
            Assert.NotNull(heart);

            // Destroying an object that carries a Dragon is what the run treats as Bob's death.
            GameObject bob = new GameObject("Bob");
            bob.AddComponent<Dragon>();
            Object.Destroy(bob);

            Assert.Equal(TheOtherMuckState.BobDefeated, TheOtherMuckRuntime.State);
            Assert.Contains(System.IO.Directory.GetFiles(saves, "*.json"), file => System.IO.File.ReadAllText(file).Contains(Seed.ToString()));
            // Bob's defeat revives player 2, who was dead. Three hearts are expected in this match
            // of the host and two remotes.
            Assert.False(GameManager.players[2].dead);
            Assert.Equal(3, Object.FindObjectsOfType<Item>().Count(i => i.item != null && i.item.id == heart.id));
            Assert.Null(Boat.Instance.wheel.GetComponent<Interactable>());

            // 902 steps, written as 60 × 15 + 2, pass the wheel's 15 s wait.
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
            // Both templates are inactive, so only clones placed by the island generator appear in
            // the world. The island test counts five shrine clones and expects coal within 300 m.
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
            // A scale range of one keeps generated rocks at their template size.
            rocks.randomScale = Vector2.one;
        }

        /// <summary>Bob falls, the wheel turns on after 15 s and a player uses it.</summary>
        internal static void DefeatBobAndUseTheWheel(int remotes, System.Action content = null)
        {
            StartHostGame(remotes);
            AddFirstIslandContent();
            // Extra content is added before Bob falls, so island generation can copy it.
            content?.Invoke();
            Boat.Instance.LeaveIsland();
            // The water is raised to y = 6. The voyage test expects it back at 0 after arrival.
            World.Instance.water.position = new Vector3(0f, 6f, 0f);
            GameObject bob = new GameObject("Bob");
            bob.AddComponent<Dragon>();
            Object.Destroy(bob);
            // 15.2 s in 0.1 s steps pass the wheel's 15 s delay before it is used.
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
            // The island lies far from the first one, on the diagonal where x equals z.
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
                // Every player must land within half the terrain size of the center horizontally
                // and above y = 0.
                Assert.True(flat.magnitude < TheOtherMuckPlacementPolicy.TerrainSize / 2f && player.transform.position.y > 0f, player.transform.position.ToString());
            }
        }

        /// <summary>The game scene's mob types with these names (one it lacks is added to the spawner); the loop spawns the first.</summary>
        internal static MobType[] AddMobs(params string[] names)
        {
            MobType[] types = names.Select(name => MobSpawner.Instance.allMobs.FirstOrDefault(t => t.name == name) ?? AddMobType(name)).ToArray();
            // The first named type becomes the loop's only spawn at full weight, with the mob cap
            // raised to 50.
            GameLoop.Instance.mobs = new[] { new GameLoop.MobSpawn { mob = types[0], maxWeight = 1f, currentWeight = 1f } };
            GameLoop.currentMobCap = 50;
            return types;
        }

        private static MobType AddMobType(string name)
        {
            MobType type = ScriptableObject.CreateInstance<MobType>();
            type.name = name;
            // The id equals the array length before the append, so it matches the type's index
            // afterwards.
            type.id = MobSpawner.Instance.allMobs.Length;
            type.behaviour = MuckScenes.Kind(name);
            type.mobPrefab = new GameObject(name) { isPrefabAsset = true };
            type.mobPrefab.AddComponent<HitableMob>().maxHp = 100;
            MobSpawner.Instance.allMobs = MobSpawner.Instance.allMobs.Append(type).ToArray();
            return type;
        }

        internal static void ArriveOnOtherMuck(int remotes, System.Action content = null)
        {
            DefeatBobAndUseTheWheel(remotes, content);
            // Waits 36 s in 0.25 s steps for the voyage to finish.
            FrameLoop.Run(36f, 0.25f);
            Assert.Equal(TheOtherMuckState.OnOtherMuck, TheOtherMuckRuntime.State);
        }

        [Fact]
        public void SurvivalOnTheIslandHoldsVanillaSpawnsAndSendsDarkNightPressure()
        {
            MobType[] types = null;
            ArriveOnOtherMuck(0, () => types = AddMobs("Goblin", "Golem"));
            Vector3 center = TheOtherMuckRuntime.IslandCenter;

            // Night starts and a spawn check runs at once, yet no vanilla mob appears on the
            // island.
            GameLoop.Instance.SendMessage("StartNight");
            GameLoop.Instance.SendMessage("CheckMobSpawns");
            Assert.Empty(MobManager.Instance.mobs);

            // Still none after 30 s. After 20 s more, only "Dark " pressure mobs are present, all
            // within 700 m of the center.
            FrameLoop.Run(30f, 0.25f);
            Assert.Empty(MobManager.Instance.mobs);
            FrameLoop.Run(20f, 0.25f);
            Mob[] pressure = MobManager.Instance.mobs.Values.ToArray();
            OtherMuckArrivalSnapshot scaling = TheOtherMuckRuntime.ArrivalScalingSnapshot;
            Assert.Equal(TheOtherMuckRuntime.RunGeneration, scaling.Generation);
            // With no remotes, the arrival snapshot counts one active player.
            Assert.Equal(1, scaling.ActivePlayers);
            Assert.True(scaling.CommonHpAtArrival > 0f && scaling.MedianOffense > 0f);
            Assert.NotEmpty(pressure);
            Assert.All(pressure, mob => Assert.StartsWith("Dark ", mob.gameObject.name));
            Assert.All(pressure, mob => Assert.True((mob.transform.position - center).magnitude < 700f));

            int day = GameManager.instance.currentDay;
            // Advancing the game day by one makes it Other Muck day 1.
            GameManager.instance.UpdateDay(day + 1);
            Assert.Equal(1, OtherMuckProgressionState.OtherMuckDay);

            int golemId = MobManager.Instance.GetNextId();
            MobSpawner.Instance.ServerSpawnNewMob(golemId, types[1].id, center + Vector3.up * 40f, 1f, 2f, Mob.BossType.None, -1);
            Assert.Equal("Dark Golem", MobManager.Instance.mobs[golemId].gameObject.name);
            int before = MobManager.Instance.mobs.Count;
            // A 1000-point hit kills the Dark Golem. It splits into two smaller mobs with higher
            // ids, so the count rises by one net.
            MobManager.Instance.mobs[golemId].hitable.Hit(1000, 1f, 0, center, 0);
            Mob[] children = MobManager.Instance.mobs.Where(pair => pair.Key > golemId).Select(pair => pair.Value).ToArray();
            Assert.Equal(before + 1, MobManager.Instance.mobs.Count);
            Assert.Equal(2, children.Length);
            Assert.All(children, child => Assert.True(child.transform.localScale.x < 1f));
        }

        [Fact]
        public void DragonDestroyedRoutesBobAndBobsMommy()
        {
            MobType bob = null;
            ArriveOnOtherMuck(1, () =>
            {
                bob = AddMobs("Golem", "Bob")[1];
                bob.mobPrefab.AddComponent<Dragon>();
                Boat.Instance.dragonBoss = bob;
            });
            InventoryItem blackLung = ItemManager.Instance.GetItemByName("Black Lung");
            InventoryItem coin = ItemManager.Instance.GetItemByName("Coin");
            System.Func<InventoryItem, int> dropped = item => Object.FindObjectsOfType<Item>().Where(i => i.item != null && i.item.id == item.id).Sum(i => i.item.amount);

            // Another dragon dying on the island ends nothing and drops nothing.
            GameObject stray = new GameObject("Stray Dragon");
            stray.AddComponent<Dragon>();
            // Destroying a dragon other than Bob on the island neither changes the state nor drops
            // Black Lung.
            Object.Destroy(stray);
            Assert.Equal(TheOtherMuckState.OnOtherMuck, TheOtherMuckRuntime.State);
            Assert.Equal(0, dropped(blackLung));

            int mommyId = MobManager.Instance.GetNextId();
            // Spawning the Bob type as a Dragon boss over the arena produces Bob's Mommy and
            // itself moves the state to OtherBobSummoned.
            MobSpawner.Instance.ServerSpawnNewMob(mommyId, bob.id, TheOtherMuckRuntime.BossArenaPosition + Vector3.up * 30f, 1f, 2.5f, Mob.BossType.Dragon, -1);
            Mob mommy = MobManager.Instance.mobs[mommyId];
            Assert.Equal("Bob's Mommy", mommy.gameObject.name);
            Assert.Equal(TheOtherMuckState.OtherBobSummoned, TheOtherMuckRuntime.State);
            Assert.True(TheOtherMuckRuntime.IsOtherBob(mommy));

            mommy.hitable.Hit(100000, 1f, 0, mommy.transform.position, 0);
            Assert.Equal(TheOtherMuckState.Complete, TheOtherMuckRuntime.State);
            // The kill completes the run and drops two Black Lung, in this match of the host and
            // one remote, plus 1000 coins in total.
            Assert.Equal(2, dropped(blackLung));
            Assert.Equal(1000, dropped(coin));

            GameObject late = new GameObject("Late Dragon");
            late.AddComponent<Dragon>();
            Object.Destroy(late);
            Assert.Equal(TheOtherMuckState.Complete, TheOtherMuckRuntime.State);
            Assert.Equal(2, dropped(blackLung));
        }

        [Fact]
        public void ClientTakesOverTheHostSnapshotAndItsFinalArmyWave()
        {
            StartHostGame(0);
            // Clearing serverOwner makes the runtime take snapshots as a client would.
            LocalClient.serverOwner = false;
            int waves = TheOtherMuckTuningPolicy.GetFinalArmyWaveCount(GameSettings.Difficulty.Normal);
            int[] sent = { (int)TheOtherMuckState.FinalArmyActive, 4, 1, 1, 1, 20, 3, 0, 1, 0, 0, -1, -1, 1250, 1, 70000, 600000, 210000, 82800, 1, 0, -1, 0, 0, 0, 0, 0 };
            TheOtherMuckRuntime.ApplyNetworkSnapshot(OtherMuckNetworkSnapshot.FromInts(sent));

            int[] rebuilt = TheOtherMuckRuntime.BuildNetworkSnapshot().ToInts();
            // Only these positions are compared between the sent and rebuilt snapshots. The others
            // are not checked.
            foreach (int i in new[] { 0, 1, 2, 3, 4, 5, 6, 8, 13, 14, 15, 16, 17, 18, 19 })
            {
                Assert.True(sent[i] == rebuilt[i], "int " + i + ": sent " + sent[i] + ", rebuilt " + rebuilt[i]);
            }
            // Int 15 is 70000 and MedianOffense reads 70, a factor of 1000.
            Assert.Equal(70f, TheOtherMuckRuntime.ArrivalScalingSnapshot.MedianOffense, 3);
            Assert.False(TheOtherMuckRuntime.IsCurrentFinalArmyWaveCleared);
            Assert.True(TheOtherMuckRuntime.HasUnspawnedFinalArmySlots);

            // Setting int 6 to 0 and int 19 to the difficulty's final-wave count must clear the
            // current wave and leave no unspawned slots.
            sent[6] = 0;
            sent[19] = waves;
            TheOtherMuckRuntime.ApplyNetworkSnapshot(OtherMuckNetworkSnapshot.FromInts(sent));
            Assert.True(TheOtherMuckRuntime.IsCurrentFinalArmyWaveCleared);
            Assert.False(TheOtherMuckRuntime.HasUnspawnedFinalArmySlots);

            // 99 is not a known state, and applying it leaves the runtime Inactive.
            sent[0] = 99;
            TheOtherMuckRuntime.ApplyNetworkSnapshot(OtherMuckNetworkSnapshot.FromInts(sent));
            Assert.Equal(TheOtherMuckState.Inactive, TheOtherMuckRuntime.State);
            // Restores host ownership for later tests in the shared game collection.
            LocalClient.serverOwner = true;
        }
    }
}
