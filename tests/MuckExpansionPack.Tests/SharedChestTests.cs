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
            ChestManager manager = ChestManager.Instance != null ? ChestManager.Instance : new GameObject("ChestManager").AddComponent<ChestManager>();
            Chest chest = new GameObject("Chest").AddComponent<Chest>();
            chest.cells = cells;
            chest.locked = new bool[cells.Length];
            manager.AddChest(chest, id);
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

        // Job 6: one chest open for several players; the second of two withdrawals of the same stack is refused and rolled back.
        [Fact]
        public void SecondStaleWithdrawalIsRolledBack()
        {
            LobbyKit.Host(2);
            Chest chest = MakeChest(7, Stack(0, 10), null);
            new GameObject("OtherInput").AddComponent<OtherInput>().currentChest = chest;
            Assert.False(chest.IsUsed());

            LobbyKit.Drain(201UL, 202UL);
            SendChestUpdate(201UL, 7, 0, -1, 0);
            Scene.Step();
            Assert.Null(chest.cells[0]);
            SendChestUpdate(202UL, 7, 0, -1, 0);
            Scene.Step();
            Assert.DoesNotContain(LobbyKit.Envelopes(201UL, 0), e => e.Name == "rollback_withdrawal");
            LobbyKit.Sent rollback = LobbyKit.Envelopes(202UL, 0).Single(e => e.Name == "rollback_withdrawal");
            Assert.Equal(new[] { 7, 0, 0, 10, -1, 0 }, rollback.Ints);
            Assert.Null(chest.cells[0]);

            // The losing client gives the double-claimed wood back and sees the host's slot.
            LobbyKit.Join();
            Chest local = MakeChest(7, Stack(0, 10), null);
            local.locked[0] = true;
            InventoryUI inventory = new GameObject("InventoryUI").AddComponent<InventoryUI>();
            InventoryCell cell = new GameObject("Cell").AddComponent<InventoryCell>();
            cell.currentItem = Stack(0, 12);
            inventory.cells.Add(cell);
            Steamworks.SteamNetworking.SendP2PPacketFrom(LobbyKit.HostId, 201UL, LobbyKit.Envelope(LobbyKit.ToClient, "daltetra.shared_chest", "rollback_withdrawal", rollback.Ints), 0);
            Scene.Step();
            Assert.Equal(2, cell.currentItem.amount);
            Assert.False(local.locked[0]);
            Assert.Null(local.cells[0]);
            Assert.Equal("That shared chest slot was claimed by another player.", StatusMessage.Instance.text.text);
        }
    }
}
