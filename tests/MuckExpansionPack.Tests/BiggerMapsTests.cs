/*
 * Checks the map modifier from lobby to world. With Island Size 250 and Houses 12 typed into the
 * lobby, the started game uses 250 as the map chunk size. The spawners then take their shrine,
 * house, cave and chunk counts from those settings. Terrain mesh and colour texture are built from
 * a 250 by 250 height map. A later game hosted after clicking Map reports the modifier off and
 * falls back to the 241 chunk size.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace MuckExpansionPack.Tests
{
    [Collection(GameCollection.Name)]
    public sealed class BiggerMapsTests
    {
        /// <summary>
        /// The object is made inactive before the component is added, so the spawner's start-up
        /// code waits until SetActive(true); that leaves room to empty the prefab lists first.
        /// </summary>
        private static T Spawner<T>(string name) where T : Component
        {
            var go = new GameObject(name);
            go.SetActive(false);
            T spawner = go.AddComponent<T>();
            return spawner;
        }

        // The host's map settings size the island, the spawner counts, the chunks, the terrain mesh and the colour texture; a later game without the modifier is vanilla again.
        [Fact]
        public void BigMapSettingsShapeTheWorldAndAreUndoneWhenOff()
        {
            LobbyKit.RestoreDefaults();
            LobbyKit.Host(0);
            LobbyKit.Type("Island Size", "250");
            LobbyKit.Type("Houses", "12");
            SteamLobby.Instance.StartGame();
            Scene.Step(2);
            Assert.Equal(250, MapGenerator.mapChunkSize);

            StructureSpawner shrines = Spawner<StructureSpawner>("ShrineGenerator");
            StructureSpawner houses = Spawner<StructureSpawner>("HouseGen");
            CaveSpawner caves = Spawner<CaveSpawner>("CaveGen");
            DrawChunks chunks = Spawner<DrawChunks>("Chunks");
            // With empty prefab arrays the spawners have nothing to instantiate, so only the
            // counts they derive are observed.
            shrines.structurePrefabs = houses.structurePrefabs = caves.structurePrefabs = new StructureSpawner.WeightedSpawn[0];
            foreach (Component spawner in new Component[] { shrines, houses, caves, chunks })
            {
                spawner.gameObject.SetActive(true);
            }

            Scene.Step();
            // From Island Size 250 and Houses 12 the expected counts are 112 shrines, 12 houses, 1
            // to 3 caves and 265 chunks.
            Assert.Equal(112, shrines.nShrines);
            Assert.Equal(12, houses.nShrines);
            Assert.Equal(1, caves.minCaves);
            Assert.Equal(3, caves.maxCaves);
            Assert.Equal(265, chunks.nChunks);

            // Heights rise linearly along x, from 0 at x=0 to 1 at x=249, and stay constant along
            // y, so a vertex's height identifies its x column.
            float[,] heights = new float[250, 250];
            for (int x = 0; x < 250; x++)
            {
                for (int y = 0; y < 250; y++)
                {
                    heights[x, y] = x / 249f;
                }
            }

            // A 250-sample map yields 63 by 63 vertices, so every triangle index must lie in
            // 0..3968; vertex 62 ends the first row at x 123.5, height 10 × 248/249 and z 124.5.
            MeshData mesh = MeshGenerator.GenerateTerrainMesh(heights, 10f, AnimationCurve.Linear(0f, 0f, 1f, 1f), 0);
            Assert.Equal(63 * 63, mesh.vertices.Length);
            Assert.All(mesh.triangles, index => Assert.InRange(index, 0, 63 * 63 - 1));
            Assert.Equal(new Vector3(124.5f - 1f, 10f * 248f / 249f, 124.5f), mesh.vertices[62]);
            // Pixel x=249 holds the top sample, 1, so its red channel is expected to be 1 to three
            // decimals.
            Texture2D texture = TextureGenerator.ColorTextureFromHeightMap(heights);
            Assert.Equal(1f, texture.GetPixel(249, 0).r, 3);

            // Hosting again and clicking Map leaves the map settings disabled; defaults are
            // restored at the end so later tests in the shared collection start from vanilla.
            LobbyKit.Host(0);
            LobbyKit.Click("Map");
            SteamLobby.Instance.StartGame();
            Scene.Step(2);
            Assert.False(MuckPackRuntime.CurrentSettings.MapSettings.Enabled);
            Assert.Equal(241, MapGenerator.mapChunkSize);
            LobbyKit.RestoreDefaults();
        }
    }
}
