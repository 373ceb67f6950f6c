/*
 * Builds a minimal local match from hand-made game objects and checks the pack's quality-of-life
 * changes: hotbar-first pickups, shift-click deposit into an open chest, items kept on death,
 * custom-modifier effects on stamina, graves, torches and built stations, bow zoom with its hint,
 * and greyed map markers for dead players. Each test sets up content and the game scene, then
 * drives the game's own methods or steps frames. Settings, singletons, held keys and
 * GameManager.state are shared between tests, so the tests reset the ones they change.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace MuckExpansionPack.Tests
{
    [Collection(GameCollection.Name)]
    public sealed class QualityOfLifeTests
    {
        /// <summary>
        /// Every test item is stackable with a max of 69, which the chest test relies on to split
        /// one deposit across two cells.
        /// </summary>
        private static InventoryItem Item(string name, InventoryItem.ItemType type = InventoryItem.ItemType.Item)
        {
            InventoryItem item = ScriptableObject.CreateInstance<InventoryItem>();
            item.name = name;
            item.type = type;
            item.stackable = true;
            item.max = 69;
            return item;
        }

        private static InventoryCell[] Cells(Transform parent, int count, InventoryCell.CellType type)
        {
            // Each cell is named after the parent plus its index and gets that index as cellId.
            return Enumerable.Range(0, count).Select(i =>
            {
                var cell = new GameObject(parent.name + i).AddComponent<InventoryCell>();
                cell.transform.SetParent(parent);
                cell.cellType = type;
                cell.cellId = i;
                return cell;
            }).ToArray();
        }

        /// <summary>A local player in a match loaded as the game loads it, with the base items and these on top.</summary>
        private static ItemManager LocalPlayer(params InventoryItem[] content)
        {
            // Content is registered before the game scene loads. OtherInput and StatusMessage are
            // added after the load, and StatusMessage gets a text component to write into.
            ItemManager items = ItemContent.Init(content);
            Scene.Load(1);
            new GameObject("OtherInput").AddComponent<OtherInput>();
            new GameObject("StatusMessage").AddComponent<StatusMessage>().text = new GameObject("StatusText").AddComponent<TextMeshProUGUI>();
            return items;
        }

        private static InventoryItem Stack(string name, int amount)
        {
            // The id is copied from the registered item of that name, so this fresh instance is
            // treated as that item, and amount sets the stack size.
            return Item(name).Also(i => { i.id = ItemContent.Get(name).id; i.amount = amount; });
        }

        // Pickups go to the hotbar first, shift-click puts a stack into the open chest, and items are kept on death.
        [Fact]
        public void InventoryPicksUpToHotbarDepositsAndKeepsItemsOnDeath()
        {
            LobbyKit.RestoreDefaults();
            LocalPlayer();
            InventoryUI ui = InventoryUI.Instance;
            ui.AddItemToInventory(Stack("Wood", 5));
            ui.AddItemToInventory(Stack("Rock", 40));
            Assert.Equal("Wood", ui.hotkeyCells[0].currentItem.name);
            Assert.Equal("Rock", ui.hotkeyCells[1].currentItem.name);

            var chestObject = new GameObject("Chest");
            Chest chest = chestObject.AddComponent<Chest>();
            chest.cells = new InventoryItem[2];
            chest.locked = new bool[2];
            chest.id = 3;
            var chestUi = new GameObject("ChestUI").AddComponent<ChestUI>();
            chestUi.cells = Cells(chestUi.transform, 2, InventoryCell.CellType.Chest);
            // The chest's first slot already holds 60 Rock. With a max of 69, only 9 of the 40
            // shifted Rock fit there, and the other 31 go to the second slot.
            chestUi.cells[0].currentItem = Stack("Rock", 60);
            OtherInput.Instance.craftingState = OtherInput.CraftingState.Chest;
            OtherInput.Instance.currentChest = chest;
            OtherInput.Instance.chest = chestUi;
            // Packets sent to the host are read back from this id at the end of the deposit check.
            LocalClient.instance.serverHost = 555UL;
            LobbyKit.Drain(555UL);
            Input.SetKey(KeyCode.LeftShift, true);
            // The key is released in finally, so a failed click cannot leave shift held for the
            // tests that follow.
            try
            {
                ui.hotkeyCells[1].OnPointerDown(new PointerEventData(null) { button = PointerEventData.InputButton.Left });
            }
            finally
            {
                Input.SetKey(KeyCode.LeftShift, false);
            }

            Assert.Null(ui.hotkeyCells[1].currentItem);
            Assert.Equal(69, chestUi.cells[0].currentItem.amount);
            Assert.Equal(31, chestUi.cells[1].currentItem.amount);
            Assert.Equal(31, chest.cells[1].amount);
            // Up to five packets are read and exactly two must exist, so any third packet would
            // fail the count.
            Assert.Equal(2, Enumerable.Range(0, 5).Select(_ => Steamworks.SteamNetworking.ReadP2PPacketSentTo(555UL, 1)).Count(p => p.HasValue));

            PlayerStatus.Instance.armor[0] = Item("Helmet");
            // 500 damage kills the player. The hotbar stack and the helmet must still be in place
            // afterwards.
            PlayerStatus.Instance.DealDamage(500);
            Assert.Equal("Wood", ui.hotkeyCells[0].currentItem.name);
            Assert.Equal("Helmet", PlayerStatus.Instance.armor[0].name);
        }

        // With custom modifiers the stamina and revive settings apply; torches burn brighter once however often items load; custom stations are active when built.
        [Fact]
        public void CustomModifiersTorchesAndStationsApply()
        {
            // Custom modifiers are switched on through the lobby settings. These values lead to
            // the stamina, torch and grave figures checked below, and RestoreDefaults near the end
            // undoes them.
            MuckPackRuntime.ApplySettings(MuckPackSettings.Create(PackGameMode.Classic, PackDifficultySet.Rebalanced, true, true, PackMultiplayerScaling.Vanilla, PackNightSpawning.Vanilla, 0, false, 241, 0, 0, 0, 0, 0, 0, 0, 100, 100, 100, 100, 100, 100, 50, 200, 50, 25), "host lobby");
            // The station prefab is inactive, so an active built station shows that building turns
            // it on.
            var stationPrefab = new GameObject("DarkAnvilPrefab") { isPrefabAsset = true };
            stationPrefab.SetActive(false);
            ItemManager items = LocalPlayer(Item("Dark Anvil").Also(i => i.prefab = stationPrefab));
            var torchPrefab = new GameObject("TorchPrefab") { isPrefabAsset = true };
            Light flame = new GameObject("Flame").AddComponent<Light>();
            flame.transform.SetParent(torchPrefab.transform);
            flame.range = 8f;
            flame.intensity = 2f;
            ItemContent.Get("Torch").prefab = torchPrefab;
            // Loading items twice must still give 14 range and 2.5 intensity, not a light boosted
            // a second time.
            items.InitAllItems();
            items.InitAllItems();
            Assert.Equal(14f, flame.range, 3);
            Assert.Equal(2.5f, flame.intensity, 3);

            BuildManager builder = new GameObject("BuildManager").AddComponent<BuildManager>();
            GameObject station = builder.BuildItem(items.GetItemByName("Dark Anvil").id, 1, Vector3.zero);
            Assert.True(station.activeSelf);

            PlayerStatus status = PlayerStatus.Instance;
            // The first 60 frames run with the player lowered to y = -1 and should end at 94
            // stamina. The second run, grounded at the origin and starting from 10, should end at
            // 40.
            PlayerMovement.Instance.transform.position = new Vector3(0f, -1f, 0f);
            Scene.Step(60);
            Assert.Equal(94f, status.stamina, 1);
            PlayerMovement.Instance.transform.position = Vector3.zero;
            PlayerMovement.Instance.grounded = true;
            status.stamina = 10f;
            Scene.Step(60);
            Assert.Equal(40f, status.stamina, 1);

            GraveInteract grave = new GameObject("Grave").AddComponent<GraveInteract>();
            // A 30 s revive timer becomes 25 s under the custom settings and stays 30 s once
            // defaults are restored.
            grave.SetTime(30f);
            Assert.Equal(25f, grave.timeLeft);

            LobbyKit.RestoreDefaults();
            grave.SetTime(30f);
            Assert.Equal(30f, grave.timeLeft);
        }

        // A held bow zooms on right click with a 5 s "Right click to aim" hint; dead players' map markers are greyed until they respawn.
        [Fact]
        public void BowZoomsWithHintAndDeadPlayersAreGreyedOnTheMap()
        {
            LocalPlayer(Item("Bow", InventoryItem.ItemType.Bow));
            // The bow goes straight into hotbar slot 0 while the inventory UI is hidden, then the
            // hotbar is refreshed.
            InventoryUI.Instance.gameObject.SetActive(false);
            InventoryUI.Instance.hotkeyCells[0].ForceAddItem(ItemContent.Get("Bow"), 1);
            Hotbar.Instance.UpdateHotbar();
            var cameraRig = new GameObject("Camera").AddComponent<MoveCamera>();
            cameraRig.mainCam = cameraRig.gameObject.AddComponent<Camera>();
            cameraRig.mainCam.fieldOfView = 90f;
            new GameObject("CurrentSettings").AddComponent<CurrentSettings>().fov = 90f;
            GameManager game = GameManager.instance;
            InputManager.rightClick = KeyCode.Mouse1;
            Scene.Step();
            // Passing true includes inactive objects, so the hint is found whether or not it is
            // showing.
            GameObject hint = Object.FindObjectsOfType<GameObject>(true).Single(g => g.name == "Muck Expansion Bow Aim Hint");
            Assert.True(hint.activeSelf);
            Assert.Equal("Right click to aim", hint.GetComponentInChildren<TextMeshProUGUI>(true).text);
            Input.SetKey(KeyCode.Mouse1, true);
            // Holding for 120 frames takes the 90 degree field of view down to 61.2. Then 240
            // frames after release, it is back at 90 and the hint is hidden.
            Scene.Step(120);
            Assert.Equal(61.2f, cameraRig.mainCam.fieldOfView, 1);
            Input.SetKey(KeyCode.Mouse1, false);
            Scene.Step(240);
            Assert.Equal(90f, cameraRig.mainCam.fieldOfView, 1);
            Assert.False(hint.activeSelf);

            var map = new GameObject("Map").AddComponent<Map>();
            var marker = new GameObject("Marker", typeof(RectTransform), typeof(RawImage));
            new GameObject("Name", typeof(RectTransform), typeof(TextMeshProUGUI)).transform.SetParent(marker.transform);
            marker.GetComponentInChildren<TextMeshProUGUI>().text = "Bob";
            map.mapMarkers.Add(new Map.MapMarker { type = Map.MarkerType.Player, marker = marker });
            game.SpawnPlayer(1, "Bob");
            game.KillPlayer(1);
            // Death tints the marker half-bright, half-transparent grey, and respawning returns it
            // to white.
            Assert.Equal(new Color(0.5f, 0.5f, 0.5f, 0.5f), marker.GetComponent<RawImage>().color);
            game.RespawnPlayer(1);
            Assert.Equal(Color.white, marker.GetComponent<RawImage>().color);
            // GameManager.state is static, so it is reset for later tests.
            GameManager.state = 0;
        }
    }

    internal static class QualityOfLifeFluent
    {
        /// <summary>
        /// Runs change on value and returns that same value, so an object can be set up inline
        /// inside an expression.
        /// </summary>
        public static T Also<T>(this T value, System.Action<T> change)
        {
            change(value);
            return value;
        }
    }
}
