/*
 * Drives a hosted run through an Ancient Totem trial and checks each stage by assertion. Building
 * the navmesh places four totems at height 0.7 on a flat ground collider. An interaction without
 * the offering spawns no mobs. One with a Ruby, 15 Raw Meat and 15 Wheat in the first three
 * inventory cells empties those cells and spawns four mobs. Killing the mobs drops a powerup and
 * 200 coins. The steps depend on the scene state each earlier step leaves, so their order matters.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace MuckExpansionPack.Tests
{
    /// <summary>Ancient Totems on the first island: placed when the navmesh is built, the offering taken, the trial fought, the reward dropped.</summary>
    [Collection(GameCollection.Name)]
    public sealed class AncientTotemTests
    {
        [Fact]
        public void FourTotemsTakeTheOfferingSummonTheTrialAndPayOut()
        {
            LobbyKit.Host(0);
            // Ruby and Raw Meat are registered before the game starts because the offering step
            // below looks both up by name; Wheat is looked up the same way but is not added here.
            ItemContent.Add(MuckScenes.Make("Ruby"), MuckScenes.Make("Raw Meat"));
            SteamLobby.Instance.StartGame();
            Scene.Step(2);
            InventoryUI ui = InventoryUI.Instance;
            // A 4000 by 4000 collider on the Ground layer gives navmesh generation a surface to
            // build on; the totems' y of 0.7 is checked against this flat ground.
            GameObject ground = new GameObject("Ground") { layer = LayerMask.NameToLayer("Ground") };
            ground.AddComponent<BoxCollider>().size = new Vector3(4000f, 1f, 4000f);
            Scene.Step();

            new GameObject("Navmesh").AddComponent<GenerateNavmesh>().GenerateNavMesh();
            // Totems are picked from every MonoBehaviour that implements Interactable, by exact
            // name, so only objects named Ancient Totem count toward the four.
            Interactable[] totems = Object.FindObjectsOfType<MonoBehaviour>().OfType<Interactable>().Where(t => ((MonoBehaviour)t).name == "Ancient Totem").ToArray();
            Assert.Equal(4, totems.Length);
            Assert.All(totems, t => Assert.Equal(0.7f, ((MonoBehaviour)t).transform.position.y, 3));

            // Without the offering nothing starts.
            Interactable totem = totems[0];
            totem.Interact();
            Assert.Empty(MobManager.Instance.mobs);

            ui.cells[0].ForceAddItem(ItemManager.Instance.GetItemByName("Ruby"), 1);
            ui.cells[1].ForceAddItem(ItemManager.Instance.GetItemByName("Raw Meat"), 15);
            ui.cells[2].ForceAddItem(ItemManager.Instance.GetItemByName("Wheat"), 15);
            totem.Interact();
            // A cell passes if its item was cleared or left at amount 0, so either way of taking
            // the offering satisfies the check.
            Assert.All(ui.cells.Take(3), cell => Assert.True(cell.currentItem == null || cell.currentItem.amount == 0));
            Mob[] trial = MobManager.Instance.mobs.Values.ToArray();
            Assert.Equal(4, trial.Length);
            // The order of mobs.Values is read as spawn order: three mobs at multiplier 1.35, then
            // a fourth at 5 whose name starts with Brute.
            Assert.Equal(new[] { 1.35f, 1.35f, 1.35f, 5f }, trial.Select(m => m.multiplier));
            Assert.StartsWith("Brute ", trial[3].name);

            foreach (Mob mob in trial)
            {
                // Each mob takes a 1000-damage hit; the 40 frames after the loop let the deaths
                // and reward drops play out before the drop list is read.
                mob.hitable.Hit(1000, 1f, 0, mob.transform.position, 0);
            }
            Scene.Step(40);
            GameObject[] drops = ItemManager.Instance.list.Values.ToArray();
            // The reward must include one of the three named powerups and a coin stack of exactly
            // 200, after which the totem reports the name Ancient trial.
            Assert.Contains(drops, d => new[] { "Dumbbell", "Orange Juice", "Berserk" }.Contains(d.name));
            Assert.Contains(drops, d => d.name == "Coin" && d.GetComponent<Item>().item.amount == 200);
            Assert.Equal("Ancient trial", totem.GetName());
        }
    }
}
