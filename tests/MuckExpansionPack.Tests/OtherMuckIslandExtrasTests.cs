using System.Linq;
using TheOtherMuck;
using UnityEngine;
using Xunit;

namespace MuckExpansionPack.Tests
{
    [Collection(GameCollection.Name)]
    public sealed class OtherMuckIslandExtrasTests
    {
        [Fact]
        public void RedFlashesLightTheIslandNightsAndTheMommysRewardDropsCarryFollowingBeaconsUntilTheSkiesClear()
        {
            OtherMuckRun.HostOnIsland();
            Light flash = GameObject.Find("Other Muck Red Flash Light").GetComponent<Light>();
            // Samples the light every 0.05 s, 200 samples over 10 s, and keeps the peak.
            float Brightest(float seconds)
            {
                float max = 0f;
                for (float t = 0f; t < seconds; t += 0.05f) { FrameLoop.Step(0.05f); max = Mathf.Max(max, flash.intensity); }
                return max;
            }
            Assert.InRange(Brightest(10f), 1f, 1.35f); // one flash at least every 9 s
            Assert.True(RenderSettings.fog && RenderSettings.fogColor.r > 2f * RenderSettings.fogColor.g); // the forced red night frame

            // Bob's Mommy dies: a beacon on each Black Lung drop, following it until it is picked up.
            TheOtherMuckRuntime.ApplyNetworkSnapshot(new OtherMuckNetworkSnapshot(TheOtherMuckState.OtherBobSummoned, 15, false, false, false, 0, 0, 0, 2, false, false, -1, -1, 0));
            // Destroying a Dragon named "Bob's Mommy" is treated as her death, which drops the
            // Black Lung.
            GameObject mommy = new GameObject("Bob's Mommy");
            mommy.AddComponent<Dragon>();
            Object.Destroy(mommy);
            int[] drops = ItemManager.Instance.list.Where(pair => pair.Value != null && pair.Value.name == "Black Lung").Select(pair => pair.Key).ToArray();
            // She drops two Black Lung; each needs its own beacon.
            Assert.Equal(2, drops.Length);
            GameObject[] Beacons() => Object.FindObjectsOfType<GameObject>().Where(o => o.name == "The Other Muck Quest Drop Beacon").ToArray();
            Assert.Equal(2, Beacons().Length);
            Assert.All(drops, id => Assert.Contains(Beacons(), b => b.transform.position == ItemManager.Instance.list[id].transform.position));
            ItemManager.Instance.list[drops[0]].transform.position += new Vector3(4f, -1f, 0f); // the drop rolls away
            Scene.Step();
            // After one frame the beacon has moved to the drop's new position.
            Assert.Contains(Beacons(), b => b.transform.position == ItemManager.Instance.list[drops[0]].transform.position);
            ItemManager.Instance.PickupItem(drops[0]);
            // Two frames, so a beacon being removed is gone and none is brought back.
            Scene.Step(2);
            Assert.Single(Beacons()); // and stays gone, even where another object shares the picked-up drop's id

            // 15 s later the ending clears the skies: no more red flashes; the other beacon fades after its 300 s.
            OtherMuckRun.Run(15.5f);
            Assert.Equal(0f, Brightest(10f));
            // With the 15.5 s run and the 10 s sample, the remaining beacon is about 295.5 s old
            // here and 305.5 s after the next run, either side of its 300 s.
            FrameLoop.Run(270f, 0.5f);
            Assert.Single(Beacons());
            FrameLoop.Run(10f, 0.5f);
            Assert.Empty(Beacons());
        }
        [Fact]
        public void AnIslandShrineDropsTheIslandsPowerupBesideItAndTakesItsWholeStructureAway()
        {
            string[] names = { "Dumbbell", "Orange Juice", "Berserk" };
            OtherMuckRunTests.ArriveOnOtherMuck(0, () =>
            {
                // The game's three powerup tiers, one powerup each.
                Powerup[] powerups = names.Select(name => { Powerup p = ScriptableObject.CreateInstance<Powerup>(); p.name = name; return p; }).ToArray();
                // Each powerup takes the next free id, the registry's count at the time.
                foreach (Powerup p in powerups) { p.id = ItemManager.Instance.allPowerups.Count; ItemManager.Instance.allPowerups[p.id] = p; }
                ItemManager.Instance.powerupsWhite = new[] { powerups[0] };
                ItemManager.Instance.powerupsBlue = new[] { powerups[1] };
                ItemManager.Instance.powerupsOrange = new[] { powerups[2] };
                // The game's combat shrine: a prefab asset whose interactable sits on a child.
                GameObject shrinePrefab = new GameObject("Combat Shrine") { isPrefabAsset = true };
                new GameObject("Shrine Interact").AddComponent<ShrineInteractable>().transform.SetParent(shrinePrefab.transform);
                Object.FindObjectOfType<StructureSpawner>().structurePrefabs = new[] { new StructureSpawner.WeightedSpawn { prefab = shrinePrefab, weight = 1f } };
            });
            Transform island = GameObject.Find("The Other Muck Island").transform;
            int Shrines() => Enumerable.Range(0, island.childCount).Count(i => island.GetChild(i).name == "Combat Shrine(Clone)");
            // The island spawns five shrines from the single weighted prefab.
            Assert.Equal(5, Shrines());
            ShrineInteractable shrine = island.GetComponentsInChildren<ShrineInteractable>().First();
            int[] before = ItemManager.Instance.list.Keys.ToArray();

            // The game drops the shrine's powerup once its wave is beaten, then removes the shrine.
            shrine.DropPowerup();
            // The reward is the one item not registered before the drop.
            GameObject reward = ItemManager.Instance.list.Where(pair => !before.Contains(pair.Key)).Select(pair => pair.Value).Single();
            Assert.Contains(reward.name, names);
            Vector3 offset = reward.transform.position - shrine.transform.position;
            // The reward lies 3 m along x and 2 m along z from the shrine.
            Assert.Equal(3f, offset.x, 3);
            Assert.Equal(2f, offset.z, 3);
            Assert.InRange(offset.y, 1f, 4f); // 2.5 m over the ground beside the shrine
            shrine.RemoveObject();
            Scene.Step();
            Assert.Equal(4, Shrines()); // the whole structure, not only its interactable
            // Unity's == reports a destroyed object as null.
            Assert.True(shrine == null);
        }
        [Fact]
        public void TheLocalPlayersWindParticlesAreMadeWhiteAndKeptWhite()
        {
            Scene.Clear();
            // The game's local player: its status holds the wind particles, tinted and textured.
            GameObject player = new GameObject("Player");
            // Kept inactive until the wind is assigned, so the status first runs with its
            // particles in place.
            player.SetActive(false);
            GameObject wind = new GameObject("Wind");
            wind.transform.SetParent(player.transform);
            ParticleSystem particles = wind.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = particles.main;
            main.startColor = new Color(0.4f, 0.1f, 0.1f, 0.6f);
            ParticleSystem.ColorBySpeedModule bySpeed = particles.colorBySpeed;
            bySpeed.color = new ParticleSystem.MinMaxGradient(Color.red, new Color(0.2f, 0.2f, 0.9f, 0.3f));
            Texture2D streak = new Texture2D(4, 4);
            ParticleSystemRenderer renderer = wind.GetComponent<ParticleSystemRenderer>();
            renderer.material = new Material(Shader.Find("Standard")) { color = Color.gray, mainTexture = streak };
            player.AddComponent<PlayerStatus>().windParticles = wind;
            player.SetActive(true);
            Scene.Step();

            // Only the colour turns white; the 0.6 alpha is kept.
            Assert.Equal(new Color(1f, 1f, 1f, 0.6f), particles.main.startColor.color);
            Assert.Equal(new Color(1f, 1f, 1f, 1f), particles.colorBySpeed.color.colorMin);
            Assert.Equal(new Color(1f, 1f, 1f, 0.3f), particles.colorBySpeed.color.colorMax);
            // The renderer gets its own white material; the original streak texture carries over.
            Assert.Equal("Other Muck White Vanilla Wind Material", renderer.sharedMaterial.name);
            Assert.Equal(Color.white, renderer.sharedMaterial.color);
            Assert.Same(streak, renderer.sharedMaterial.mainTexture);
            Assert.Equal(Color.white, renderer.trailMaterial.color);

            // The game tints it again: white at the end of the frame.
            main.startColor = Color.red;
            Scene.Step();
            Assert.Equal(Color.white, particles.main.startColor.color);
        }
    }
}
