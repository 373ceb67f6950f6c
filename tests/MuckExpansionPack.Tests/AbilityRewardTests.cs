using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static MuckExpansionPack.Tests.CheckpointTests;

namespace MuckExpansionPack.Tests
{
    /// <summary>Team abilities at the Trader, powerup choice chests, powerup toasts and the boss bar.</summary>
    [Collection(GameCollection.Name)]
    public sealed class AbilityRewardTests
    {
        public AbilityRewardTests(PluginHost host)
        {
            plugin = host.Plugin;
        }

        private static InventoryItem Item(string name)
        {
            var item = ScriptableObject.CreateInstance<InventoryItem>();
            item.name = name;
            return item;
        }

        private static InventoryUI Inventory(InventoryItem item, int amount)
        {
            InventoryUI ui = new GameObject("InventoryUI").AddComponent<InventoryUI>();
            InventoryCell cell = new GameObject("Cell").AddComponent<InventoryCell>();
            cell.transform.SetParent(ui.transform);
            ui.cells.Add(cell);
            ui.cells.Add(new GameObject("Cell2").AddComponent<InventoryCell>());
            cell.ForceAddItem(item, amount);
            return ui;
        }

        [Fact]
        public void TheTraderSellsTeamAbilitiesForCoinsAndTheUnlockReachesEveryone()
        {
            Fresh();
            Host(true, ClientId);
            StartGame();
            ItemManager items = new GameObject("ItemManager").AddComponent<ItemManager>();
            items.allScriptableItems = new[] { Item("Coin"), Item("Mithril Shield"), Item("Wyvern Dagger") };
            items.InitAllItems();
            InventoryUI inventory = Inventory(items.GetItemByName("Coin"), 300);
            new GameObject("Woodman").AddComponent<WoodmanTrades>();
            TraderInteract trader = new GameObject("Trader").AddComponent<TraderInteract>();
            trader.SetType(WoodmanBehaviour.WoodmanType.Trader, null);
            // The trader window fills one row per trade of the trader's buy list.
            TradeUi[] rows = Traverse.Create(trader).Field("buy").GetValue<System.Collections.Generic.List<WoodmanTrades.Trade>>().Select(trade =>
            {
                TradeUi row = new GameObject("Trade").AddComponent<TradeUi>();
                row.name = new GameObject("Name").AddComponent<TMPro.TextMeshProUGUI>();
                row.buyText = new GameObject("BuyText").AddComponent<TMPro.TextMeshProUGUI>();
                row.overlay = new GameObject("Overlay");
                row.SetTrade(trade, true);
                return row;
            }).ToArray();
            TradeUi shield = rows.Single(r => r.name.text == "Shield Ability");
            TradeUi dual = rows.Single(r => r.name.text == "Dual-Wield Ability");
            Assert.Equal("Unlock", shield.buyText.text);
            Received(ClientId);

            shield.BuySell();
            Scene.Step();
            Assert.Equal(50, inventory.GetMoney());
            Assert.Equal("Unlocked", shield.buyText.text);
            var unlock = Received(ClientId).Single(e => e.Name == "ClientHandlePackAbilityUnlock");
            Assert.Equal((int)MuckPackAbility.Shield, unlock.Ints[0]);

            dual.BuySell();
            shield.BuySell();
            Scene.Step();
            Assert.Equal(50, inventory.GetMoney());
            Assert.Equal("Unlock", dual.buyText.text);
            Assert.DoesNotContain(Received(ClientId), e => e.Name == "ClientHandlePackAbilityUnlock");
        }

        [Fact]
        public void TheBossBarLetsClicksThroughAndHidesTheNameWhileTheInventoryIsOpen()
        {
            Fresh();
            BossUI boss = new GameObject("BossUI").AddComponent<BossUI>();
            boss.bossName = new GameObject("Name").AddComponent<TMPro.TextMeshProUGUI>();
            boss.bossName.transform.SetParent(boss.transform);
            boss.hpText = new GameObject("Hp").AddComponent<TMPro.TextMeshProUGUI>();
            boss.hpText.transform.SetParent(boss.transform);
            boss.SetBoss(null);
            Assert.False(boss.bossName.raycastTarget);
            Assert.False(boss.GetComponent<CanvasGroup>().blocksRaycasts);

            new GameObject("InventoryUI").AddComponent<InventoryUI>();
            Scene.Step();
            Assert.False(boss.bossName.enabled);
            Object.Destroy(InventoryUI.Instance.gameObject);
            Scene.Step(2);
            Assert.True(boss.bossName.enabled);
        }
    }
}
