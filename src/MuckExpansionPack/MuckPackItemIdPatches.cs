/*
 * After the game builds its item table, moves each pack item to an ID computed from its name, so
 * players with the same items resolve them to the same numbers. The postfix finds the pack items
 * in ItemManager.allItems and computes their stable IDs. It removes their current entries and
 * reinserts them under the stable IDs where those are free. Finally it hands the table to
 * MuckPackItemIntegrity for its audit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using IxdeTia;
using ObamiumToolsMod;
using MoreMod;

namespace MuckExpansionPack;

/// <summary>
/// Muck's own inventory and weapon code resolves through item IDs. Assigns each custom item a
/// stable ID derived from its name so that all players resolve the same items.
/// </summary>
[HarmonyPatch]
internal static class MuckPackItemIdPatches
{
    /// <summary>
    /// Priority.Last makes this postfix run after other postfixes on InitAllItems, so items they
    /// add are already in the table.
    /// </summary>
    [HarmonyPatch(typeof(ItemManager), "InitAllItems")]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void NormalizePackItemIds()
    {
        ItemManager manager = ItemManager.Instance;
        if (manager == null || manager.allItems == null)
        {
            return;
        }

        // When several entries share a name, the first one enumerated is the one normalized.
        Dictionary<string, InventoryItem> itemsByName = manager.allItems.Values
            .Where(item => item != null && !string.IsNullOrWhiteSpace(item.name))
            .GroupBy(item => item.name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        // Sorting by name makes collision handling the same on every machine: of two names with
        // the same hash, the alphabetically earlier one keeps the ID, and the later one is skipped
        // and keeps its current ID.
        List<InventoryItem> definitions = MuckPackItemCatalog.GetPackItemNames()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(name => itemsByName.TryGetValue(name, out InventoryItem item) ? item : null)
            .Where(item => item != null)
            .OrderBy(item => item.name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        Dictionary<int, InventoryItem> expected = [];
        foreach (InventoryItem item in definitions)
        {
            int id = MuckPackItemIdPolicy.GetStableId(item.name);
            if (expected.TryGetValue(id, out InventoryItem collision))
            {
                MuckPackRuntime.LogWarning("Custom item ID collision: " + item.name + " and " + collision.name + " both map to " + id + ".");
                continue;
            }

            expected.Add(id, item);
        }

        HashSet<InventoryItem> packItemSet = [.. expected.Values];
        // All current entries of the chosen items are cleared first; otherwise one item's old ID
        // that equals another pack item's stable ID would block that assignment as an occupant.
        int[] staleIds = manager.allItems
            .Where(pair => packItemSet.Contains(pair.Value))
            .Select(pair => pair.Key)
            .ToArray();
        foreach (int staleId in staleIds)
        {
            _ = manager.allItems.Remove(staleId);
        }

        List<InventoryItem> unassigned = [];
        foreach (KeyValuePair<int, InventoryItem> pair in expected)
        {
            // A slot held by a non-pack item is left alone; the pack item keeps its old id and is
            // handled below.
            if (manager.allItems.TryGetValue(pair.Key, out InventoryItem occupant) && occupant != pair.Value)
            {
                MuckPackRuntime.LogWarning(
                    "Cannot assign stable custom item ID " + pair.Key + " to " + pair.Value.name +
                    " because it is already used by " + (occupant != null ? occupant.name : "an unknown item") +
                    ". All players must use the same mod profile.");
                unassigned.Add(pair.Value);
                continue;
            }

            pair.Value.id = pair.Key;
            manager.allItems[pair.Key] = pair.Value;
        }

        // Items that lost their slot go back under their unchanged old id if nothing else holds it
        // now.
        foreach (InventoryItem item in unassigned)
        {
            if (!manager.allItems.ContainsKey(item.id))
            {
                manager.allItems[item.id] = item;
            }
        }

        MuckPackRuntime.LogInfo("Normalized " + expected.Count + " custom item IDs for multiplayer.");
        MuckPackItemIntegrity.AuditAndRepair(manager);
    }
}
