/*
 * Checks that when two players withdraw from the same stack in one shared chest, the host accepts
 * the first update and refuses the second. The host then sends the second player a rollback
 * envelope, and that player's client returns what it took. The test first runs as host with chest
 * 7, feeding it two chest updates. It then joins as a client and replays the captured rollback
 * against a local copy of the chest and one inventory cell.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace MuckExpansionPack.Tests
{
    [Collection(GameCollection.Name)]
    public sealed class SharedChestTests
    {
        private static Chest MakeChest(int id, params InventoryItem[] cells)
        {
            // Reuses the existing manager when one is there, so the host chest and the later
            // client chest are both registered with the same id 7 through one manager.
            ChestManager manager = ChestManager.Instance != null ? ChestManager.Instance : new GameObject("ChestManager").AddComponent<ChestManager>();
            Chest chest = new GameObject("Chest").AddComponent<Chest>();
            chest.cells = cells;
            // One lock flag per cell, all false to start.
            chest.locked = new bool[cells.Length];
            manager.AddChest(chest, id);
            // Gives the game a one-item table whose only item has id 0, the item id the chest
            // updates and rollback ints use.
            ItemManager items = new GameObject("ItemManager").AddComponent<ItemManager>();
            items.allScriptableItems = new[] { Stack(0, 1) };
            items.InitAllItems();
            return chest;
        }

        private static InventoryItem Stack(int id, int amount)
        {
            InventoryItem item = ScriptableObject.CreateInstance<InventoryItem>();
            item.name = "Wood";
            item.id = id;
            item.amount = amount;
            return item;
        }

        /// <summary>
        /// Packs a chest update as game packet 7 in the order chest, cell, item, amount.
        /// WriteLength must come before ToArray so the length is part of the bytes sent on channel
        /// 1.
        /// </summary>
        private static void SendChestUpdate(ulong from, int chest, int cell, int item, int amount)
        {
            using (var packet = new Packet(7))
            {
                packet.Write(chest);
                packet.Write(cell);
                packet.Write(item);
                packet.Write(amount);
                packet.WriteLength();
                Steamworks.SteamNetworking.SendP2PPacketFrom(from, LobbyKit.HostId, packet.ToArray(), 1);
            }
        }

        // One chest open for several players; the second of two withdrawals of the same stack is refused and rolled back by what that player took.
        [Theory]
        [InlineData(10, 0, 0, 10, 12, 2)] // both take the whole stack
        [InlineData(20, 12, 15, 5, 9, 4)] // the first takes 8 of 20; the second, still seeing 20, takes 5
        public void SecondStaleWithdrawalIsRolledBack(int stack, int firstLeaves, int secondLeaves, int rollbackAmount, int held, int kept)
        {
            LobbyKit.Host(2);
            Chest chest = MakeChest(7, Stack(0, stack), null);
            new GameObject("OtherInput").AddComponent<OtherInput>().currentChest = chest;
            Assert.False(chest.IsUsed());

            LobbyKit.Drain(201UL, 202UL);
            // The update carries what the cell holds afterwards: item -1 with amount 0 for an
            // emptied cell. In row two, player 201 leaves 12 of 20, so it took 8.
            SendChestUpdate(201UL, 7, 0, firstLeaves > 0 ? 0 : -1, firstLeaves);
            Scene.Step();
            // A null cell reads as 0, so an emptied cell matches firstLeaves 0.
            Assert.Equal(firstLeaves, chest.cells[0]?.amount ?? 0);
            SendChestUpdate(202UL, 7, 0, secondLeaves > 0 ? 0 : -1, secondLeaves);
            Scene.Step();
            // The accepted first withdrawal must get no rollback; only player 202 receives exactly
            // one.
            Assert.DoesNotContain(LobbyKit.Envelopes(201UL, 0), e => e.Name == "rollback_withdrawal");
            LobbyKit.Sent rollback = LobbyKit.Envelopes(202UL, 0).Single(e => e.Name == "rollback_withdrawal");
            // Ints are the chest, cell, taken item id, the amount the second player took (stack
            // minus secondLeaves: 10−0=10, 20−15=5), then the host's item and amount now in that
            // cell.
            Assert.Equal(new[] { 7, 0, 0, rollbackAmount, firstLeaves > 0 ? 0 : -1, firstLeaves }, rollback.Ints);
            Assert.Equal(firstLeaves, chest.cells[0]?.amount ?? 0);

            // The losing client gives back what it took and sees the host's slot.
            LobbyKit.Join();
            // The client's chest still shows the full stale stack, with the cell locked as if its
            // withdrawal were pending.
            Chest local = MakeChest(7, Stack(0, stack), null);
            local.locked[0] = true;
            InventoryUI inventory = new GameObject("InventoryUI").AddComponent<InventoryUI>();
            InventoryCell cell = new GameObject("Cell").AddComponent<InventoryCell>();
            // The client holds more than the rollback amount: 12−10 leaves 2, and 9−5 leaves 4.
            cell.currentItem = Stack(0, held);
            inventory.cells.Add(cell);
            Steamworks.SteamNetworking.SendP2PPacketFrom(LobbyKit.HostId, 201UL, LobbyKit.Envelope(LobbyKit.ToClient, "daltetra.shared_chest", "rollback_withdrawal", rollback.Ints), 0);
            Scene.Step();
            Assert.Equal(kept, cell.currentItem.amount);
            Assert.False(local.locked[0]);
            // After the rollback the client's slot matches the host's: unlocked and holding
            // firstLeaves.
            Assert.Equal(firstLeaves, local.cells[0]?.amount ?? 0);
            Assert.Equal("That shared chest slot was claimed by another player.", StatusMessage.Instance.text.text);
        }
    }
}
