/*
 * Settles conflicting withdrawals from a chest slot shared between players. On the server, a
 * Harmony prefix on ServerHandle.UpdateChest remembers, for each chest and slot, which client last
 * changed it, what the slot held before and when. A request the transaction policy judges stale is
 * refused, and the sender gets a rollback packet. On the client, HandleRollback unlocks the slot,
 * takes the claimed items back from the cursor and inventory and writes the server's slot
 * contents; a postfix on ChestManager.UpdateChest then refreshes the chest window if it is open.
 */
using HarmonyLib;
using MuckExpansionPack.Networking;
using System.Collections.Generic;
using UnityEngine;

namespace MuckExpansionPack
{
	[HarmonyPatch]
	internal static class MuckPackSharedChestRuntime
	{
		private const string SessionId = "daltetra.shared_chest";
		private const string RollbackPacket = "rollback_withdrawal";
		private static readonly Session Session = new Session(SessionId);
		/// <summary>
		/// Each accepted update replaces the entry for its slot, so only the latest mutation per
		/// slot is compared.
		/// </summary>
		private static readonly Dictionary<long, AcceptedMutation> LastMutations = new Dictionary<long, AcceptedMutation>();

		public static void BindClientPackets()
		{
			MuckPackPacketBinding.BindClient(Session, RollbackPacket, HandleRollback);
		}

		[HarmonyPatch(typeof(ServerHandle), "UpdateChest")]
		[HarmonyPrefix]
		private static bool ServerChestUpdatePrefix(int __0, ref Packet __1)
		{
			// Missing packet or chest data passes the update to the game's handler unchanged.
			if (__1 == null || ChestManager.Instance == null || ChestManager.Instance.chests == null)
			{
				return true;
			}
			// The unread bytes are copied into a separate packet and parsed from there; the
			// original __1 is what the game's handler receives when this prefix returns true.
			using (Packet packet = new Packet(__1.ReadBytes(__1.UnreadLength(), false)))
			{
				int chestId = packet.ReadInt(true);
				int cellId = packet.ReadInt(true);
				int newItemId = packet.ReadInt(true);
				int newAmount = packet.ReadInt(true);
				Chest chest;
				if (!ChestManager.Instance.chests.TryGetValue(chestId, out chest) || chest == null || chest.cells == null || cellId < 0 || cellId >= chest.cells.Length)
				{
					return true;
				}
				InventoryItem current = chest.cells[cellId];
				int oldItemId = current != null ? current.id : -1;
				int oldAmount = current != null ? current.amount : 0;
				// Chest id in the high 32 bits, slot in the low: chest 3, slot 5 gives 3 * 2^32 +
				// 5 = 12884901893. The uint cast keeps the slot from sign-extending into the chest
				// bits.
				long key = ((long)chestId << 32) | (uint)cellId;
				AcceptedMutation previous;
				// Passes the earlier change, the current slot, this request, the sender and the
				// seconds since that change; MuckPackSharedChestTransactionPolicy makes the
				// decision.
				if (LastMutations.TryGetValue(key, out previous) && MuckPackSharedChestTransactionPolicy.IsStaleWithdrawalRequest(previous.ClientId, __0, previous.OldItemId, previous.OldAmount, oldItemId, oldAmount, newItemId, newAmount, Time.realtimeSinceStartup - previous.AcceptedAt))
				{
					int rollbackAmount = MuckPackSharedChestTransactionPolicy.GetWithdrawalRollbackAmount(previous.OldAmount, newAmount);
					// Six ints in the order HandleRollback reads them: the item and amount the
					// sender must give back, then the slot's current item and amount.
					Session.SendPacketToClient(__0, RollbackPacket, new Data { ints = new int[] { chestId, cellId, previous.OldItemId, rollbackAmount, oldItemId, oldAmount } });
					MuckPackRuntime.LogWarning("Rejected conflicting shared-chest withdrawal from client " + __0 + " at chest " + chestId + ", slot " + cellId + ".");
					// Returning false skips the game's handler, so the refused request leaves the
					// chest unchanged.
					return false;
				}
				// Only requests that pass are recorded, along with the slot contents from before
				// this change.
				LastMutations[key] = new AcceptedMutation(__0, oldItemId, oldAmount, Time.realtimeSinceStartup);
				return true;
			}
		}

		private static void HandleRollback(Packet packet)
		{
			int chestId = packet.ReadInt(true);
			int cellId = packet.ReadInt(true);
			int claimedItemId = packet.ReadInt(true);
			int claimedAmount = packet.ReadInt(true);
			int authoritativeItemId = packet.ReadInt(true);
			int authoritativeAmount = packet.ReadInt(true);
			// With nothing to give back, the slot lock and contents are left as they are.
			if (claimedAmount <= 0)
			{
				return;
			}
			Chest chest;
			if (ChestManager.Instance != null && ChestManager.Instance.chests != null && ChestManager.Instance.chests.TryGetValue(chestId, out chest) && chest != null && chest.locked != null && cellId >= 0 && cellId < chest.locked.Length)
			{
				chest.locked[cellId] = false;
			}
			RemoveFromLocalPossession(claimedItemId, claimedAmount);
			// Goes through ChestManager.UpdateChest, so the postfix also refreshes the open chest
			// window.
			ApplyAuthoritativeSlot(chestId, cellId, authoritativeItemId, authoritativeAmount);
			if (StatusMessage.Instance != null)
			{
				StatusMessage.Instance.DisplayMessage("That shared chest slot was claimed by another player.");
			}
		}

		[HarmonyPatch(typeof(ChestManager), "UpdateChest")]
		[HarmonyPostfix]
		private static void ChestManagerUpdateChestPostfix(int chestId)
		{
			RefreshOpenChest(chestId);
		}

		private readonly struct AcceptedMutation
		{
			public AcceptedMutation(int clientId, int oldItemId, int oldAmount, float acceptedAt)
			{
				ClientId = clientId;
				OldItemId = oldItemId;
				OldAmount = oldAmount;
				AcceptedAt = acceptedAt;
			}

			public int ClientId { get; }
			public int OldItemId { get; }
			public int OldAmount { get; }
			public float AcceptedAt { get; }
		}

		private static void ApplyAuthoritativeSlot(int chestId, int cellId, int itemId, int amount)
		{
			if (ChestManager.Instance == null || ChestManager.Instance.chests == null || !ChestManager.Instance.chests.ContainsKey(chestId))
			{
				return;
			}
			ChestManager.Instance.UpdateChest(chestId, cellId, itemId, amount);
		}

		private static void RefreshOpenChest(int chestId)
		{
			Chest chest;
			if (OtherInput.Instance == null || OtherInput.Instance.currentChest == null || OtherInput.Instance.currentChest.id != chestId || ChestManager.Instance == null || ChestManager.Instance.chests == null || !ChestManager.Instance.chests.TryGetValue(chestId, out chest))
			{
				return;
			}
			// Redraws only when the open chest view is a ChestUI.
			ChestUI ui = OtherInput.Instance.chest as ChestUI;
			if (ui != null)
			{
				ui.CopyChest(chest, false);
			}
		}

		private static void RemoveFromLocalPossession(int itemId, int amount)
		{
			// Takes from the cursor item first, then from inventory cells in order: removing 5
			// with 3 on the cursor empties the cursor and takes 2 from the first matching cells.
			// Any amount not found stays unremoved.
			if (InventoryUI.Instance == null || amount <= 0)
			{
				return;
			}
			InventoryItem mouse = InventoryUI.Instance.currentMouseItem;
			if (mouse != null && mouse.id == itemId)
			{
				int amountToRemove = Mathf.Min(amount, mouse.amount);
				mouse.amount -= amountToRemove;
				amount -= amountToRemove;
				if (mouse.amount <= 0)
				{
					InventoryUI.Instance.currentMouseItem = null;
				}
			}
			if (amount > 0 && InventoryUI.Instance.cells != null)
			{
				foreach (InventoryCell cell in InventoryUI.Instance.cells)
				{
					if (cell == null || cell.currentItem == null || cell.currentItem.id != itemId)
					{
						continue;
					}
					int amountToRemove = Mathf.Min(amount, cell.currentItem.amount);
					cell.currentItem.amount -= amountToRemove;
					amount -= amountToRemove;
					if (cell.currentItem.amount <= 0)
					{
						cell.currentItem = null;
					}
					cell.UpdateCell();
					if (amount <= 0)
					{
						break;
					}
				}
			}
			if (Hotbar.Instance != null)
			{
				Hotbar.Instance.UpdateHotbar();
			}
		}
	}
}
