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
            GameObject mommy = new GameObject("Bob's Mommy");
            mommy.AddComponent<Dragon>();
            Object.Destroy(mommy);
            int[] drops = ItemManager.Instance.list.Where(pair => pair.Value != null && pair.Value.name == "Black Lung").Select(pair => pair.Key).ToArray();
            Assert.Equal(2, drops.Length);
            GameObject[] Beacons() => Object.FindObjectsOfType<GameObject>().Where(o => o.name == "The Other Muck Quest Drop Beacon").ToArray();
            Assert.Equal(2, Beacons().Length);
            Assert.All(drops, id => Assert.Contains(Beacons(), b => b.transform.position == ItemManager.Instance.list[id].transform.position));
            ItemManager.Instance.list[drops[0]].transform.position += new Vector3(4f, -1f, 0f); // the drop rolls away
            Scene.Step();
            Assert.Contains(Beacons(), b => b.transform.position == ItemManager.Instance.list[drops[0]].transform.position);
            ItemManager.Instance.PickupItem(drops[0]);
            Scene.Step(2);
            Assert.Single(Beacons()); // and stays gone, even where another object shares the picked-up drop's id

            // 15 s later the ending clears the skies: no more red flashes; the other beacon fades after its 300 s.
            OtherMuckRun.Run(15.5f);
            Assert.Equal(0f, Brightest(10f));
            FrameLoop.Run(270f, 0.5f);
            Assert.Single(Beacons());
            FrameLoop.Run(10f, 0.5f);
            Assert.Empty(Beacons());
        }
    }
}
