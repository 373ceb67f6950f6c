/*
 * Cleans up pack items after ID normalization. It removes repeated pack entries from the
 * scriptable item array and forces two named crafting stations into a single, non-stackable
 * buildable form. It then logs how many pack names still appear under several IDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxdeTia;
using ObamiumToolsMod;
using MoreMod;

namespace MuckExpansionPack;

/// <summary>
/// Keeps one custom definition per item in the scriptable item list and marks the placeable
/// crafting stations as buildable.
/// </summary>
internal static class MuckPackItemIntegrity
{
    public static void AuditAndRepair(ItemManager manager)
    {
        if (manager == null || manager.allItems == null)
        {
            return;
        }

        HashSet<string> customNames = new(MuckPackItemCatalog.GetPackItemNames(), StringComparer.OrdinalIgnoreCase);
        // Holds the first entry per name in allItems; only the stations below are read from it.
        Dictionary<string, InventoryItem> canonical = manager.allItems.Values
            .Where(item => item != null && customNames.Contains(item.name))
            .GroupBy(item => item.name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        if (manager.allScriptableItems != null)
        {
            HashSet<string> seenCustom = new(StringComparer.OrdinalIgnoreCase);
            // HashSet.Add returns true only the first time a name is seen, so each pack name keeps
            // its first array entry; nulls and non-pack items always pass.
            manager.allScriptableItems = manager.allScriptableItems
                .Where(item => item == null || !customNames.Contains(item.name) || seenCustom.Add(item.name))
                .ToArray();
        }

        // Stations missing from the table are skipped.
        foreach (string stationName in new[] { "Dark Anvil", "Blast Furnace" })
        {
            if (!canonical.TryGetValue(stationName, out InventoryItem stationItem) || stationItem == null)
            {
                continue;
            }

            stationItem.type = InventoryItem.ItemType.Buildable;
            stationItem.buildable = true;
            stationItem.stackable = false;
            stationItem.max = 1;
            stationItem.grid = false;
            if (stationItem.prefab != null)
            {
                MoreItemRegistrar.StampCustomStationIdentity(stationItem.prefab, stationName);
            }
        }

        // Duplicates in allItems itself are only counted here, not removed; a name with three IDs
        // counts once.
        int duplicateCount = manager.allItems.Values
            .Where(item => item != null && customNames.Contains(item.name))
            .GroupBy(item => item.name, StringComparer.OrdinalIgnoreCase)
            .Count(group => group.Count() > 1);
        MuckPackRuntime.LogInfo(
            "Custom item integrity audit complete: " + canonical.Count + " canonical items, " +
            duplicateCount + " duplicate names remaining.");
    }
}
