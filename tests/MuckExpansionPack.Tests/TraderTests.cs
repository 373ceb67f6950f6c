/*
 * Builds a local player with a full inventory, a hand-made trader UI and a trader marked as the
 * Other Muck one. It then buys through the UI rows. A buy with no free cell is refused with an
 * "Inventory Full" popup. A buy with room goes through, and the popup is destroyed later. A buy
 * the coins can't cover is refused with the mod's error sound.
 */
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using Xunit;

namespace MuckExpansionPack.Tests
{
    /// <summary>Buying from the Other Muck trader with a full inventory or too few coins: the purchase is cancelled and "Inventory Full" or the error sound follows.</summary>
    [Collection(GameCollection.Name)]
    public sealed class TraderTests
    {
        [Fact]
        public void OtherMuckTraderRefusesAPurchaseWithNoRoomOrTooFewCoins()
        {
            InventoryUI ui = OffhandTests.LocalPlayer(OffhandTests.Item("Rock"), OffhandTests.Item("Dragon Sword", InventoryItem.ItemType.Sword));
            // Cell 0 holds 147 coins and every other cell one coal, so no cell is free.
            for (int i = 0; i < ui.cells.Count; i++)
            {
                ui.cells[i].ForceAddItem(ItemManager.Instance.GetItemByName(i == 0 ? "Coin" : "Coal"), i == 0 ? 147 : 1);
            }

            // The popup is later found under root, and trade rows are spawned under listParent
            // from tradePrefab, which carries TradeUi.
            GameObject traderUiObject = new GameObject("Trader UI");
            TraderUI traderUi = traderUiObject.AddComponent<TraderUI>();
            traderUi.root = new GameObject("Root");
            traderUi.root.transform.SetParent(traderUiObject.transform);
            traderUi.listParent = new GameObject("List").transform;
            traderUi.listParent.SetParent(traderUi.root.transform);
            traderUi.tradePrefab = new GameObject("Trade Row");
            traderUi.tradePrefab.transform.SetParent(traderUiObject.transform);
            traderUi.tradePrefab.AddComponent<TradeUi>();

            TraderInteract trader = new GameObject("Other Muck Trader").AddComponent<TraderInteract>();
            // The marker type is fetched by name from the pack's assembly; its presence makes this
            // trader the Other Muck one.
            trader.gameObject.AddComponent(typeof(MuckPackRuntime).Assembly.GetType("TheOtherMuck.OtherMuckTraderMarker"));
            WoodmanTrades.Trade rock = new WoodmanTrades.Trade { item = ItemManager.Instance.GetItemByName("Rock"), amount = 1, price = 10 };
            WoodmanTrades.Trade sword = new WoodmanTrades.Trade { item = ItemManager.Instance.GetItemByName("Dragon Sword"), amount = 1, price = 280 };
            // The private buy list is set by reflection, so rows[0] is the 10-coin Rock and
            // rows[1] the 280-coin Dragon Sword.
            typeof(TraderInteract).GetField("buy", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(trader, new List<WoodmanTrades.Trade> { rock, sword });
            trader.Interact();

            TradeUi[] rows = traderUi.listParent.GetComponentsInChildren<TradeUi>(true);
            TradeUi row = rows[0];
            row.BuySell();
            // No coins are taken and no Rock appears when the inventory has no room.
            Assert.Equal(147, ui.GetMoney());
            Assert.DoesNotContain(ui.cells, c => c.currentItem != null && c.currentItem.name == "Rock");
            Transform popup = traderUi.root.transform.Find("Trader Capacity Feedback");
            Assert.Equal("Inventory Full", popup.GetComponent<TextMeshProUGUI>().text);

            // With a free cell the purchase goes through; the popup fades away after two seconds.
            ui.cells[3].RemoveItem();
            row.BuySell();
            // 147 − 10 = 137, and the Rock lands in the freed cell.
            Assert.Equal(137, ui.GetMoney());
            Assert.Equal("Rock", ui.cells[3].currentItem.name);
            Scene.Step(150);
            // Unity's == reports a destroyed object as null, which Assert.Null would not see.
            Assert.True(popup == null);

            // 137 coins for the 280-coin Dragon Sword: the coins and the inventory stay as they were and the mod's error sound plays.
            AudioSource sound = GameObject.Find("DalteTra Trader UI Audio").GetComponent<AudioSource>();
            Assert.False(sound.isPlaying);
            rows[1].BuySell();
            Assert.Equal(137, ui.GetMoney());
            Assert.DoesNotContain(ui.cells, c => c.currentItem != null && c.currentItem.name == "Dragon Sword");
            Assert.True(sound.isPlaying);
        }
    }
}
