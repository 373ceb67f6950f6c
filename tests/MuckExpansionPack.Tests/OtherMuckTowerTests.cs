/*
 * Checks the tower rooms and the decorative lighting the pack builds on the island. PowerupChests
 * installs two chest prefabs on a powerup spawner. CompleteAllPillars followed by 13 s brings the
 * gate to Ready, after which the host's room manifests, sent to remote 201 on the
 * daltetra.tower.rooms session, are decoded by RoomPackets and LastManifest. The first test
 * follows boss awakening and a chest opened through the remote's requests; the second counts torch
 * fixtures, applies the game's torch mesh and checks the glowing chest platforms. Room anchors
 * come from the runtime's private rooms field through Harmony's Traverse.
 */
using System.Collections.Generic;
using System.Linq;
using Steamworks;
using Steamworks.Data;
using TheOtherMuck;
using UnityEngine;
using Xunit;

namespace MuckExpansionPack.Tests
{
    /// <summary>
    /// The shared collection keeps these tests from running in parallel with the other tests in it,
    /// which touch the same static game state.
    /// </summary>
    [Collection(GameCollection.Name)]
    public sealed class OtherMuckTowerTests
    {

        /// <summary>The game's powerup chest prefabs (a cheap white one, a dear gold one) on a powerup spawner in the scene.</summary>
        private static void PowerupChests()
        {
            // A cube chest marked as a prefab asset and placed at y -500, away from play; price
            // and the white and gold weights tell the cheap chest from the dear one.
            GameObject Chest(string name, int price, float white, float gold)
            {
                GameObject prefab = GameObject.CreatePrimitive(PrimitiveType.Cube);
                prefab.name = name;
                prefab.isPrefabAsset = true;
                prefab.transform.position = new Vector3(0f, -500f, 0f);
                LootContainerInteract loot = prefab.AddComponent<LootContainerInteract>();
                loot.price = price; loot.white = white; loot.gold = gold;
                return prefab;
            }
            // Both chests get equal weight 1.
            new GameObject("Powerup Spawner").AddComponent<SpawnPowerupsInLocations>().powerupChests = new[]
            {
                new StructureSpawner.WeightedSpawn { prefab = Chest("Chest", 50, 1f, 0f), weight = 1f },
                new StructureSpawner.WeightedSpawn { prefab = Chest("Gold Chest", 200, 0f, 1f), weight = 1f },
            };
        }

        /// <summary>What the host sent a remote on the tower-rooms session: (name, ints, strings).</summary>
        private static List<(string name, int[] ints, string[] strings)> RoomPackets(ulong to)
        {
            var found = new List<(string, int[], string[])>();
            // Reading drains every packet queued for the remote on channel 0, whether or not it is
            // kept.
            for (P2Packet? sent = SteamNetworking.ReadP2PPacketSentTo(to, 0); sent.HasValue; sent = SteamNetworking.ReadP2PPacketSentTo(to, 0))
            {
                using Packet packet = new Packet(sent.Value.Data);
                packet.ReadInt();
                // The leading int is skipped, and any packet whose second int is not 1950101 is
                // ignored.
                if (packet.ReadInt() != 1950101) continue;
                packet.ReadInt(); packet.ReadInt();
                string session = packet.ReadString(), name = packet.ReadString();
                int[] ints = new int[packet.ReadInt()];
                for (int i = 0; i < ints.Length; i++) ints[i] = packet.ReadInt();
                string[] strings = new string[packet.ReadInt()];
                for (int i = 0; i < strings.Length; i++) strings[i] = packet.ReadString();
                // Packets from every other session are read to the end and then dropped.
                if (session == "daltetra.tower.rooms") found.Add((name, ints, strings));
            }
            return found;
        }

        /// <summary>
        /// Decodes the first string of the newest snapshot packet. Each call drains the queue, so
        /// it needs a fresh snapshot since the previous read, or Last throws.
        /// </summary>
        private static OtherMuckTowerRoomManifest LastManifest(ulong to) =>
            OtherMuckTowerRoomManifest.Read(RoomPackets(to).Last(p => p.name == "snapshot").strings[0]);

        [Fact]
        public void TowerRoomsGetAChestManifestDormantBossesAndChestsOpenedThroughTheHost()
        {
            OtherMuckRun.HostOnIsland();
            PowerupChests();
            OtherMuckRun.CompleteAllPillars();
            // 13 s after the pillars complete, the gate is Ready.
            OtherMuckRun.Run(13f);

            // Gate Ready: two rooms of (players + 1) chests, the second room's first chest the dearest tier, a dormant boss in each room.
            OtherMuckTowerRoomManifest manifest = LastManifest(201UL);
            // With two players, host and remote, each room gets 3 chests: indices 0-2 are in room
            // 0 and 3-5 in room 1.
            Assert.Equal(new[] { 0, 0, 0, 1, 1, 1 }, manifest.Chests.Select(c => c.Room));
            // Index 3 is the first chest of room 1, which holds the dearest tier.
            Assert.Equal(1, manifest.Chests[3].Tier);
            Assert.All(manifest.Bosses, b => Assert.True(b.Spawned && !b.Awakened));
            // The manifest's mob ids point to the two room bosses in the mob registry.
            Mob gronk = MobManager.Instance.mobs[manifest.Bosses[0].MobId], chief = MobManager.Instance.mobs[manifest.Bosses[1].MobId];
            Assert.StartsWith("Gronk", gronk.mobType.name);
            Assert.StartsWith("Chief", chief.mobType.name);
            // The runtime is found by type name, and its private rooms array is read through
            // Traverse; Anchor pulls one Vector3 field from a room entry.
            Component roomsRuntime = Object.FindObjectsOfType<MonoBehaviour>().First(c => c.GetType().Name == "OtherMuckTowerRoomRuntime");
            var anchors = HarmonyLib.Traverse.Create(roomsRuntime).Field("rooms").GetValue<System.Array>();
            Vector3 Anchor(int room, string field) => HarmonyLib.Traverse.Create(anchors.GetValue(room)).Field(field).GetValue<Vector3>();

            // The remote player walks into room 0: its boss wakes, the other stays dormant until it is hit.
            PlayerManager remote = GameManager.players[1];
            remote.transform.position = Anchor(0, "FloorCenter") + Vector3.up;
            // 0.6 s gives the room check time to see the remote.
            OtherMuckRun.Run(0.6f);
            manifest = LastManifest(201UL);
            Assert.True(manifest.Bosses[0].Awakened);
            Assert.False(manifest.Bosses[1].Awakened);
            chief.hitable.Hit(1, 1f, 0, chief.transform.position, 0);
            // A 1-damage hit wakes the dormant boss at once; the manifest sent after it shows this
            // with no step.
            Assert.True(LastManifest(201UL).Bosses[1].Awakened);

            // The remote asks to open a room-0 chest: from the doorway it is refused; from beside it the host opens it, removes it and rewards the opener.
            OtherMuckTowerChestState chest = manifest.Chests[0];
            Vector3 at = new Vector3(chest.X, chest.Y, chest.Z);
            var generation = manifest.Generation;
            // 20 m from the floor centre along the entrance direction puts the remote in the
            // doorway, far from the chest.
            remote.transform.position = Anchor(0, "FloorCenter") + Anchor(0, "EntranceDirection") * 20f + Vector3.up;
            // The ints are 18, the manifest's generation, the chest's logical id and a fresh
            // sequence number.
            OtherMuckRun.Envelope(201UL, 1, "daltetra.tower.rooms", "open", new[] { 18, generation, chest.LogicalId, OtherMuckRun.NextSequence() });
            Scene.Step();
            Assert.False(LastManifest(201UL).Chests[0].Opened);
            // The powerup total and the chest's resource entry are recorded so they can be
            // compared after the open.
            int powerupsBefore = Server.clients[1].player.powerups.Sum();
            Assert.True(ResourceManager.Instance.list.ContainsKey(chest.ResourceId));
            // 2 m to the side of the chest counts as beside it.
            remote.transform.position = at + Vector3.right * 2f;
            // The retry uses a new sequence number rather than reusing the refused one.
            OtherMuckRun.Envelope(201UL, 1, "daltetra.tower.rooms", "open", new[] { 18, generation, chest.LogicalId, OtherMuckRun.NextSequence() });
            Scene.Step();
            Assert.True(LastManifest(201UL).Chests[0].Opened);
            Assert.Equal(powerupsBefore + 1, Server.clients[1].player.powerups.Sum()); // Rebalanced (the lobby default): a powerup of the chest's tier for the opener
            // Opening also removes the chest from the resource registry.
            Assert.False(ResourceManager.Instance.list.ContainsKey(chest.ResourceId));
        }

        [Fact]
        public void TowerTorchesLightTheStairsRampAndRoomsAndGlowingPlatformsCarryTheRearChests()
        {
            OtherMuckRun.HostOnIsland();
            PowerupChests();
            Transform lighting = GameObject.Find("Tower Decorative Lighting").transform;
            // Torch fixtures are counted by object name anywhere under the lighting root.
            int Count(string name) => lighting.GetComponentsInChildren<Transform>().Count(t => t.name == name);
            Assert.Equal(2 * 3, Count("Stair Torch")); // read from the up-facing treads of both stair flights
            Assert.Equal(18, Count("Ramp Torch"));
            Assert.Equal(2, Count("Room Torch 0"));
            Assert.Equal(2, Count("Room Torch 1"));
            Assert.Equal(8, Count("Tunnel Torch"));

            // Once the game's torch item (mesh, material) is found, every fixture shows it instead of the placeholder.
            Mesh torchMesh = GameObject.CreatePrimitive(PrimitiveType.Cylinder).GetComponent<MeshFilter>().sharedMesh;
            InventoryItem darkTorch = ItemManager.Instance.GetItemByName("Dark Torch");
            darkTorch.mesh = torchMesh;
            darkTorch.material = new Material(Shader.Find("Standard"));
            // Intensities are captured now and compared after 2.5 s.
            float[] before = lighting.GetComponentsInChildren<Light>().Select(l => l.intensity).ToArray();
            OtherMuckRun.Run(2.5f);
            // Either the Dark Torch mesh or the Torch mesh is accepted on each fixture.
            Mesh[] torchMeshes = Resources.FindObjectsOfTypeAll<InventoryItem>().Where(i => i.name == "Dark Torch" || i.name == "Torch").Select(i => i.mesh).ToArray();
            Assert.All(lighting.GetComponentsInChildren<MeshFilter>().Where(m => m.name == "Torch Visual"), m => Assert.Contains(m.sharedMesh, torchMeshes));
            // Only the first before.Length lights are compared, so any lights added since do not
            // affect the check.
            Assert.NotEqual(before, lighting.GetComponentsInChildren<Light>().Select(l => l.intensity).Take(before.Length).ToArray()); // flicker

            // Gate Ready: the rear chests of each room stand on a glowing, solid, NavMesh-carving platform with four corner torches.
            OtherMuckRun.CompleteAllPillars();
            OtherMuckRun.Run(13f);
            OtherMuckTowerRoomManifest manifest = LastManifest(201UL);
            for (int room = 0; room < 2; room++)
            {
                GameObject platform = GameObject.Find("Shared Glowing Chest Platform Room " + room);
                Assert.NotNull(platform.GetComponent<BoxCollider>());
                Assert.True(platform.GetComponent<UnityEngine.AI.NavMeshObstacle>().carving);
                // The platform's top, its centre y plus half its height, must match the first
                // chest's y to 3 decimals; a centre of 10 and a height of 0.4 give 10.2.
                Assert.Equal(manifest.Chests.First(c => c.Room == room).Y, platform.transform.position.y + platform.transform.localScale.y * 0.5f, 3);
                // Each chest is tested at the platform's own y, so only x and z have to fall
                // inside the collider's bounds.
                Assert.All(manifest.Chests.Where(c => c.Room == room), c => Assert.True(platform.GetComponent<Collider>().bounds.Contains(new Vector3(c.X, platform.transform.position.y, c.Z))));
                Assert.Equal(4, GameObject.Find("Platform Corner Torches Room " + room).transform.childCount);
            }
        }
    }
}
