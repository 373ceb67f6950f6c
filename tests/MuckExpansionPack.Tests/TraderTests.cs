using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using Xunit;

namespace MuckExpansionPack.Tests
{
    /// <summary>Buying from the Other Muck trader with a full inventory: the purchase is cancelled and "Inventory Full" shows.</summary>
    [Collection(GameCollection.Name)]
    public sealed class TraderTests
    {
        [Fact]
        public void OtherMuckTraderRefusesAPurchaseWithNoRoom()
        {
            InventoryUI ui = OffhandTests.LocalPlayer(OffhandTests.Item("Rock"));
            for (int i = 0; i < ui.cells.Count; i++)
            {
                ui.cells[i].ForceAddItem(ItemManager.Instance.GetItemByName(i == 0 ? "Coin" : "Coal"), i == 0 ? 500 : 1);
            }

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
            trader.gameObject.AddComponent(typeof(MuckPackRuntime).Assembly.GetType("TheOtherMuck.OtherMuckTraderMarker"));
            WoodmanTrades.Trade rock = new WoodmanTrades.Trade { item = ItemManager.Instance.GetItemByName("Rock"), amount = 1, price = 10 };
            typeof(TraderInteract).GetField("buy", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(trader, new List<WoodmanTrades.Trade> { rock });
            trader.Interact();

            TradeUi row = traderUi.listParent.GetComponentsInChildren<TradeUi>(true).Single();
            row.BuySell();
            Assert.Equal(500, ui.GetMoney());
            Assert.DoesNotContain(ui.cells, c => c.currentItem != null && c.currentItem.name == "Rock");
            Transform popup = traderUi.root.transform.Find("Trader Capacity Feedback");
            Assert.Equal("Inventory Full", popup.GetComponent<TextMeshProUGUI>().text);

            // With a free cell the purchase goes through; the popup fades away after two seconds.
            ui.cells[3].RemoveItem();
            row.BuySell();
            Assert.Equal(490, ui.GetMoney());
            Assert.Equal("Rock", ui.cells[3].currentItem.name);
            Scene.Step(150);
            Assert.True(popup == null);
        }
    }
}
