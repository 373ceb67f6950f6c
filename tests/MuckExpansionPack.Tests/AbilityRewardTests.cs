using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static MuckExpansionPack.Tests.CheckpointTests;

namespace MuckExpansionPack.Tests
{
    /// <summary>Team abilities at the Trader, powerup choice chests, powerup toasts and the boss bar.</summary>
    [Collection(GameCollection.Name)]
    public sealed class AbilityRewardTests : System.IDisposable
    {
        /// <summary>
        /// The config path is saved at construction so Dispose can put it back for the next test in
        /// the shared collection.
        /// </summary>
        private readonly string fixtureConfigPath = BepInEx.Paths.ConfigPath;

        public AbilityRewardTests(PluginHost host)
        {
            plugin = host.Plugin;
        }

        public void Dispose() => BepInEx.Paths.ConfigPath = fixtureConfigPath;

        [Fact]
        public void TheTraderSellsTeamAbilitiesForCoinsAndTheUnlockReachesEveryone()
        {
            Fresh();
            Host(true, ClientId);
            StartGame();
            InventoryUI inventory = InventoryUI.Instance;
            // 300 coins: after the shield purchase 50 remain, so the shield costs 250.
            inventory.cells[0].ForceAddItem(ItemManager.Instance.GetItemByName("Coin"), 300);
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
            // Single throws if no row, or more than one row, shows that name.
            TradeUi shield = rows.Single(r => r.name.text == "Shield Ability");
            TradeUi dual = rows.Single(r => r.name.text == "Dual-Wield Ability");
            Assert.Equal("Unlock", shield.buyText.text);
            // This Received call discards the client's earlier packets, so the checks below see
            // only what the purchase sent.
            Received(ClientId);

            shield.BuySell();
            Scene.Step();
            Assert.Equal(50, inventory.GetMoney());
            Assert.Equal("Unlocked", shield.buyText.text);
            var unlock = Received(ClientId).Single(e => e.Name == "ClientHandlePackAbilityUnlock");
            Assert.Equal((int)MuckPackAbility.Shield, unlock.Ints[0]);

            // With 50 coins the dual-wield purchase is refused, and buying the already unlocked
            // shield again costs nothing. So money stays 50 and no unlock packet goes out.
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
            // With no boss set, the name label and the bar's CanvasGroup must not take raycasts,
            // so clicks pass through the bar.
            boss.SetBoss(null);
            Assert.False(boss.bossName.raycastTarget);
            Assert.False(boss.GetComponent<CanvasGroup>().blocksRaycasts);

            new GameObject("InventoryUI").AddComponent<InventoryUI>();
            Scene.Step();
            Assert.False(boss.bossName.enabled);
            Object.Destroy(InventoryUI.Instance.gameObject);
            // After the inventory is destroyed, two frames pass before the name is expected to
            // show again.
            Scene.Step(2);
            Assert.True(boss.bossName.enabled);
        }
    

        /// <summary>
        /// Only the name is set here.
        /// </summary>
        private static Powerup Power(string name)
        {
            var powerup = ScriptableObject.CreateInstance<Powerup>();
            powerup.name = name;
            return powerup;
        }

        // The remote player presses E on a chest: the game's interact packet reaches the host.
        private static void OpenChest(LootContainerInteract chest)
        {
            using (var p = new Packet(6))
            {
                p.Write(chest.GetId());
                p.WriteLength();
                Steamworks.SteamNetworking.SendP2PPacketFrom(ClientId, HostId, p.ToArray(), 1);
            }
            Scene.Step();
        }

        [Fact]
        public void AChoiceChestOffersTwoPowerupsOfOneTierAndTheHostResolvesTheClickOrTheTimeout()
        {
            Fresh();
            Host(true, ClientId);
            StartGame();
            ItemManager items = ItemManager.Instance;
            // The powerup is added before InitAllItems rebuilds allPowerups. The test then expects
            // the blue tier to hold exactly the two ids the chest offers.
            items.powerupsBlue = items.powerupsBlue.Append(Power("Red Pill")).ToArray();
            items.InitAllItems();
            Player remote = Server.clients[1].player;
            remote.powerups = new int[items.allPowerups.Count];
            LootContainerInteract chest = new GameObject("Chest").AddComponent<LootContainerInteract>();
            // Only the blue weight is non-zero, so the chest draws from the blue tier alone.
            chest.SetId(77); chest.white = 0f; chest.blue = 1f; chest.gold = 0f;
            Received(ClientId);

            OpenChest(chest);
            var offer = Received(ClientId).Single(e => e.Name == "ClientHandlePowerupReward");
            // Ints[0] is 19 for an offer and 20 for a resolution. Ints[1] identifies the offer and
            // is echoed back in the choice and the confirmation. Ints[2] and Ints[3] are the
            // offered powerup ids.
            Assert.Equal(19, offer.Ints[0]);
            Assert.Equal(items.powerupsBlue.Select(p => p.id), new[] { offer.Ints[2], offer.Ints[3] }.OrderBy(i => i));
            Assert.InRange(offer.Ints[4], 19950, 20000);
            // Opening the chest again while its offer is pending sends no second offer.
            OpenChest(chest);
            Assert.DoesNotContain(Received(ClientId), e => e.Name == "ClientHandlePowerupReward");

            // The client's choice packet names the offer through offer.Ints[1]. The confirmation
            // then carries offer.Ints[3], and the remote player's count of that powerup becomes 1.
            Send(ClientId, 1, "muck.expansionpack.powerup-rewards.server", "ServerHandlePowerupChoice", new[] { 15, offer.Ints[1], 1, 1 });
            Scene.Step();
            var confirmed = Received(ClientId).Single(e => e.Name == "ClientHandlePowerupReward");
            Assert.Equal(new[] { 20, offer.Ints[1], offer.Ints[3] }, confirmed.Ints.Take(3));
            Assert.Equal(1, remote.powerups[offer.Ints[3]]);

            OpenChest(chest);
            var second = Received(ClientId).Single(e => e.Name == "ClientHandlePowerupReward");
            // No choice is sent this time, so 20.5 seconds of frames let the host resolve the
            // offer itself. Then one blue powerup comes from the click and one from the timeout, a
            // total of 2.
            FrameLoop.Run(20.5f);
            var timedOut = Received(ClientId).Single(e => e.Name == "ClientHandlePowerupReward");
            Assert.Equal(20, timedOut.Ints[0]);
            Assert.Equal(second.Ints[1], timedOut.Ints[1]);
            Assert.Equal(2, items.powerupsBlue.Sum(p => remote.powerups[p.id]));
        }
    

        [Fact]
        public void PickingUpAPowerupShowsAnAcquisitionToastWithTheQuantityChange()
        {
            Fresh();
            ItemContent.Init();
            PowerupInventory inventory = new GameObject("Player").AddComponent<PowerupInventory>();

            // The two pickups of powerup 1 show as two toasts in turn: 0 → 1 first, then 1 → 2.
            inventory.AddPowerup(1);
            inventory.AddPowerup(1);
            Scene.Step();
            GameObject toast = Find("Powerup Acquired");
            Assert.Equal("Qty 0  →  1", toast.transform.Find("Quantity").GetComponent<TMPro.TextMeshProUGUI>().text);

            // Up to 1200 frames are stepped until the first toast is replaced by the next one.
            for (int i = 0; i < 1200 && Find("Powerup Acquired") == toast; i++) Scene.Step();
            Assert.Equal("Qty 1  →  2", Find("Powerup Acquired").transform.Find("Quantity").GetComponent<TMPro.TextMeshProUGUI>().text);
        }
    }
}
