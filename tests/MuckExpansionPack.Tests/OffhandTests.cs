/*
 * Covers the offhand slot: which items the left-hand cell accepts for each unlocked ability, the
 * first-person torch visual under the camera, and shield blocking while right click is held.
 * LocalPlayer builds a minimal world from scratch, with an ItemManager seeded with base items, a
 * player carrying PlayerStatus, InventoryUI and Hotbar, four cells, a left-hand cell and a camera.
 * It also resets the ability runtime and pack settings, so each test starts with no abilities
 * unlocked. Mithril Shield and Dark Torch are not in the seeded list, yet they are found by name
 * once InitAllItems has run. Unlock and the reset reach the ability runtime by type name through
 * reflection.
 */
using System;
using System.Linq;
using System.Reflection;
using Xunit;
using UnityEngine;
using UnityEngine.EventSystems;

namespace MuckExpansionPack.Tests
{
    /// <summary>Offhand slot, torch visuals and shield blocking, driven through the inventory cell, the camera's LateUpdate and right click.</summary>
    [Collection(GameCollection.Name)]
    public sealed class OffhandTests
    {
        /// <summary>
        /// Each call makes a new ScriptableObject, so tests never share item instances; every item
        /// is a single stackable unit with a cap of 999.
        /// </summary>
        internal static InventoryItem Item(string name, InventoryItem.ItemType type = InventoryItem.ItemType.Item)
        {
            InventoryItem item = ScriptableObject.CreateInstance<InventoryItem>();
            item.name = name;
            item.type = type;
            item.amount = 1;
            item.max = 999;
            item.stackable = true;
            return item;
        }

        // The base items the pack copies by name, a local player with an inventory, a left-hand cell and a first-person camera.
        internal static InventoryUI LocalPlayer(params InventoryItem[] extra)
        {
            Scene.Clear();
            // The ability runtime is looked up by name in the plugin assembly and reset, which
            // clears unlocks left behind by earlier tests.
            Type abilities = typeof(MuckPackRuntime).Assembly.GetType("MuckExpansionPack.MuckPackAbilityRuntime");
            abilities.GetMethod("Reset").Invoke(null, null);
            MuckPackRuntime.ApplySettings(MuckPackSettings.CreateDefault(true), "test");
            GameManager.gameSettings = new GameSettings(1234, 0, 0, 1, 0, 0);
            GameObject world = new GameObject("World");
            GameObject torchPrefab = new GameObject("Torch Prefab");
            torchPrefab.transform.SetParent(world.transform);
            // The Torch item gets a prefab with a child particle system named Flame; the held Dark
            // Torch visual asserted later includes a flame.
            new GameObject("Flame").AddComponent<ParticleSystem>().transform.SetParent(torchPrefab.transform);
            InventoryItem torch = Item("Torch");
            torch.prefab = torchPrefab;
            ItemManager items = world.AddComponent<ItemManager>();
            items.allScriptableItems = new[] { Item("Coin"), torch, Item("Coal"), Item("Ebony Wood"), Item("Workbench"), Item("Wolfskin"), Item("Mithril bar"), Item("Anvil"), Item("Wood Sword", InventoryItem.ItemType.Sword) }.Concat(extra).ToArray();
            items.InitAllItems();

            GameObject player = new GameObject("Player");
            player.AddComponent<PlayerStatus>();
            InventoryUI ui = player.AddComponent<InventoryUI>();
            player.AddComponent<Hotbar>();
            // The four cells give a refused item somewhere to go once it is back on the mouse.
            for (int i = 0; i < 4; i++)
            {
                ui.cells.Add(new GameObject("Cell " + i).AddComponent<InventoryCell>());
            }
            ui.leftHand = new GameObject("Left Hand").AddComponent<InventoryCell>();
            MoveCamera moveCamera = new GameObject("Camera").AddComponent<MoveCamera>();
            moveCamera.mainCam = moveCamera.gameObject.AddComponent<Camera>();
            // Right click is mapped to Mouse1 and released, so blocking starts off.
            InputManager.rightClick = KeyCode.Mouse1;
            Input.SetKey(KeyCode.Mouse1, false);
            // One step lets the new components initialise before the test uses them.
            Scene.Step();
            return ui;
        }

        internal static void Unlock(string ability)
        {
            Type runtime = typeof(MuckPackRuntime).Assembly.GetType("MuckExpansionPack.MuckPackAbilityRuntime");
            Type kind = typeof(MuckPackRuntime).Assembly.GetType("MuckExpansionPack.MuckPackAbility");
            // The ability name is parsed into the runtime's enum and passed along with false.
            runtime.GetMethod("UnlockLocal").Invoke(null, new[] { Enum.Parse(kind, ability), (object)false });
        }

        // The player clicks the item held on the mouse onto the emptied left hand; a refused item stays on the mouse.
        private static bool ClickIntoLeftHand(InventoryUI ui, string name)
        {
            // The hand is emptied first, so each call tests one fresh placement.
            ui.leftHand.RemoveItem();
            ui.currentMouseItem = ItemManager.Instance.GetItemByName(name);
            ui.leftHand.OnPointerDown(new PointerEventData(null) { button = PointerEventData.InputButton.Left });
            Scene.Step();
            // This holds either way: a placed item sits in the hand, and a refused one stays on
            // the mouse.
            Assert.Equal(name, (ui.leftHand.currentItem ?? ui.currentMouseItem).name);
            return ui.leftHand.currentItem != null;
        }

        [Fact]
        public void LeftHandTakesTorchShieldAndDaggerOnlyWithTheirAbilities()
        {
            InventoryUI ui = LocalPlayer(Item("Crimson Dagger", InventoryItem.ItemType.Sword));

            // With no abilities unlocked, a sword is refused.
            Assert.False(ClickIntoLeftHand(ui, "Wood Sword"));
            // Dropping the refused sword into cell 0 clears the mouse for the next attempt.
            ui.cells[0].OnPointerDown(new PointerEventData(null) { button = PointerEventData.InputButton.Left });
            Assert.Equal("Wood Sword", ui.cells[0].currentItem.name);
            Assert.False(ClickIntoLeftHand(ui, "Mithril Shield"));
            Assert.False(ClickIntoLeftHand(ui, "Crimson Dagger"));
            Unlock("Shield");
            Unlock("DualWield");
            Assert.True(ClickIntoLeftHand(ui, "Mithril Shield"));
            Assert.True(ClickIntoLeftHand(ui, "Crimson Dagger"));
            // Even with both abilities unlocked, a plain Wood Sword is still refused.
            Assert.False(ClickIntoLeftHand(ui, "Wood Sword"));

            // The torch in the left hand: a first-person model under the camera with the flame, a warm light and the player's accent light.
            Assert.True(ClickIntoLeftHand(ui, "Dark Torch"));
            // The visual is parented under the main camera, so it follows the first-person view.
            Transform held = MoveCamera.Instance.mainCam.transform.Find("MuckExpansionPack Offhand Visual");
            Assert.NotNull(held);
            Assert.NotNull(held.Find("Dark Torch Held Flame"));
            Light warm = held.GetComponent<Light>();
            Assert.Equal(27f, warm.range);
            Light accent = held.Find("Dark Torch Player Accent").GetComponent<Light>();
            // The accent colour is derived from the game seed and player index 0.
            Assert.Equal(MuckPackTorchAccentPolicy.GetAccentColor(GameManager.GetSeed(), 0), accent.color);

            // A bow in the main hand stows it.
            InventoryItem bow = Item("Bow", InventoryItem.ItemType.Bow);
            // Once the hotbar holds a bow, the next step removes the offhand visual.
            Hotbar.Instance.currentItem = bow;
            Scene.Step();
            Assert.Null(MoveCamera.Instance.mainCam.transform.Find("MuckExpansionPack Offhand Visual"));
        }

        [Fact]
        public void HeldRightClickBlocksWithTheShield()
        {
            InventoryUI ui = LocalPlayer();
            Unlock("Shield");
            ClickIntoLeftHand(ui, "Mithril Shield");
            PlayerStatus status = PlayerStatus.Instance;

            // Not blocking: the hit goes through whole.
            status.Damage(Mathf.RoundToInt(status.hp) - 40);
            Assert.Equal(60f, status.hp);

            // Right click pressed: the first hit inside the parry window is cut by 80% and costs a quarter of the stamina.
            status.hp = 100f;
            status.stamina = 100f;
            // One step with right click held starts the block and takes a sliver of stamina,
            // leaving it between 99 and 100.
            Input.SetKey(KeyCode.Mouse1, true);
            Scene.Step();
            Assert.True(status.stamina < 100f && status.stamina > 99f);
            float before = status.stamina;
            // The parry cuts the 40 by 80%, so 8 lands and hp is 92, and it costs a quarter of
            // that 8, which is 2 stamina.
            status.Damage(Mathf.RoundToInt(status.hp) - 40);
            Assert.Equal(92f, status.hp);
            Assert.Equal(before - 40 * 0.20f * 0.25f, status.stamina, 3);

            // After the window: the Mithril Shield's 35%.
            Scene.Step(20);
            status.hp = 100f;
            status.Damage(60);
            Assert.Equal(74f, status.hp);

            // Below 5 stamina: a weak block, 10% only.
            status.stamina = 4f;
            status.hp = 100f;
            status.Damage(60);
            Assert.Equal(64f, status.hp);
            // Releasing the key, with a step, leaves the static input unblocked for the next test.
            Input.SetKey(KeyCode.Mouse1, false);
            Scene.Step();
        }
    }
}
