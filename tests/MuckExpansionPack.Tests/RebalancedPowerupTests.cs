/*
 * Checks the rebalanced powerup formulas by building an ItemManager with only the named white
 * powerups, adding stacks to a PowerupInventory and reading its multipliers. Powerups applies the
 * default settings first. The formula test switches to classic settings and restores the defaults
 * in finally, because settings are shared across tests.
 */
using System.Reflection;
using Steamworks;
using UnityEngine;
using Xunit;

namespace MuckExpansionPack.Tests
{
    /// <summary>Rebalanced powerups: the game asks PowerupInventory for its multipliers and the pack answers with its own formulas.</summary>
    [Collection(GameCollection.Name)]
    public sealed class RebalancedPowerupTests
    {
        private static PowerupInventory Powerups(params string[] names)
        {
            Scene.Clear();
            // InitAllItems fills stringToPowerupId from powerupsWhite, and Add uses that map to
            // turn names into ids.
            MuckPackRuntime.ApplySettings(MuckPackSettings.CreateDefault(true), "test");
            GameObject world = new GameObject("World");
            ItemManager items = world.AddComponent<ItemManager>();
            items.allScriptableItems = new[] { OffhandTests.Item("Coin") };
            Powerup[] white = new Powerup[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                white[i] = ScriptableObject.CreateInstance<Powerup>();
                white[i].name = names[i];
            }
            items.powerupsWhite = white;
            items.InitAllItems();
            return world.AddComponent<PowerupInventory>();
        }

        private static void Add(PowerupInventory inventory, string name, int stacks)
        {
            for (int i = 0; i < stacks; i++)
            {
                inventory.AddPowerup(ItemManager.Instance.stringToPowerupId[name]);
            }
        }

        [Fact]
        public void DumbbellLeavesArrowsAndKeepsMelee()
        {
            PowerupInventory inventory = Powerups("Dumbbell");
            Add(inventory, "Dumbbell", 3);
            SteamClient.SteamId = 200UL;
            LocalClient client = new GameObject("Client").AddComponent<LocalClient>();
            client.serverHost = 100UL;
            // Every queued packet to the host is read and discarded, so the next read returns the
            // one the arrow hit sends.
            while (SteamNetworking.ReadP2PPacketSentTo(100UL, 1).HasValue) { }

            GameObject mobObject = new GameObject("Mob");
            mobObject.AddComponent<BoxCollider>();
            mobObject.AddComponent<HitableMob>().SetId(7);
            Arrow arrow = new GameObject("Arrow").AddComponent<Arrow>();
            arrow.damage = 100;
            // OnCollisionEnter is private, so the hit is triggered through reflection with a
            // collision against the mob.
            typeof(Arrow).GetMethod("OnCollisionEnter", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(arrow, new object[] { new Collision { collider = mobObject.GetComponent<Collider>() } });

            Packet sent = new Packet(SteamNetworking.ReadP2PPacketSentTo(100UL, 1).Value.Data);
            // The first two ints are skipped. Mob id 7 and damage 100 follow, which shows three
            // Dumbbells leave the arrow's damage unchanged.
            sent.ReadInt();
            sent.ReadInt();
            Assert.Equal(7, sent.ReadInt());
            Assert.Equal(100, sent.ReadInt());

            // Outside the arrow's hit (melee and everything else) the three Dumbbells count: +30%.
            Assert.Equal(1.3f, inventory.GetStrengthMultiplier(null), 4);
        }

        [Fact]
        public void FormulasCapAndVanillaRulesOutsideRebalanced()
        {
            PowerupInventory inventory = Powerups("Horseshoe", "Sniper Scope", "Danis Milk", "Wings of Glory");
            // With no stacks, crit is 0.1 and the wings multiplier is 1.
            Assert.Equal(0.1f, inventory.GetCritChance(null), 4);
            Assert.Equal(1f, inventory.GetFallWingsMultiplier(null), 4);
            Add(inventory, "Horseshoe", 5);
            Add(inventory, "Sniper Scope", 2);
            Add(inventory, "Wings of Glory", 1);
            // The expected values weigh 0.07 per Horseshoe, 0.3 per Sniper Scope and 0.22 per
            // Wings stack. For example, 5 Horseshoes give 0.1 + (1 - e^-0.35) * 0.55, about 0.262.
            Assert.Equal(0.1f + (1f - Mathf.Exp(-0.35f)) * 0.55f, inventory.GetCritChance(null), 3);
            Assert.Equal(1f + (1f - Mathf.Exp(-0.6f)) * 70f, inventory.GetSniperScopeDamageMultiplier(null), 2);
            Assert.Equal(1f + (1f - Mathf.Exp(-0.22f)) * 1.15f, inventory.GetFallWingsMultiplier(null), 3);
            Add(inventory, "Horseshoe", 200);
            Add(inventory, "Danis Milk", 200);
            // At 205 Horseshoes the exponential term is close to 1, so crit sits at its ceiling of
            // 0.1 + 0.55 = 0.65. 200 Danis Milk bring defense to 32.
            Assert.Equal(0.65f, inventory.GetCritChance(null), 3);
            Assert.Equal(32f, inventory.GetDefenseMultiplier(null), 2);

            // Under classic difficulty the stacks are ignored: crit drops to 0 and defense to 1.
            MuckPackRuntime.ApplySettings(MuckPackSettings.Create(PackGameMode.Classic, PackDifficultySet.Classic, false, true, PackMultiplayerScaling.Vanilla, PackNightSpawning.Vanilla, 0, true, 241, 112, 8, 10, 1, 3, 1, 3, 100, 100, 100, 100, 100, 100), "test");
            try
            {
                Assert.Equal(0f, inventory.GetCritChance(null));
                Assert.Equal(1f, inventory.GetDefenseMultiplier(null));
            }
            finally
            {
                MuckPackRuntime.ApplySettings(MuckPackSettings.CreateDefault(true), "test");
            }
        }
    }
}
