/*
 * Decides which ores need a blast furnace and how much faster a blast furnace runs; the
 * FurnaceSync patches call both rules.
 */
using System;
using UnityEngine;

namespace MoreMod
{
    public static class MoreSmeltingPolicy
    {
        public const float BlastFurnaceSpeedMultiplier = 2f;

        public static bool RequiresBlastFurnace(string itemName)
        {
            return string.Equals(itemName, MoreDefinitions.DragonOre.ItemName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(itemName, MoreDefinitions.ObsidianOre.ItemName, StringComparison.OrdinalIgnoreCase);
        }

        public static bool CanProcessInStation(string itemName, bool isBlastFurnace)
        {
            // Unrestricted items, including a null name, pass in any station. Dragon and Obsidian
            // ore pass only when isBlastFurnace is true.
            return !RequiresBlastFurnace(itemName) || isBlastFurnace;
        }

        public static float GetStationProcessTime(float vanillaTimeToProcess, bool isBlastFurnace)
        {
            if (!isBlastFurnace)
            {
                return vanillaTimeToProcess;
            }

            // Halves the time with a floor of 0.1: 6 becomes 3, and 0.15 becomes 0.1.
            return Mathf.Max(0.1f, vanillaTimeToProcess / BlastFurnaceSpeedMultiplier);
        }
    }
}
