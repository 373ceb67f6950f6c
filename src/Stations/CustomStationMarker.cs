/*
 * Tags a GameObject with a station display name and sets IsBlastFurnace when that name equals
 * "Blast Furnace", ignoring case.
 */
using System;
using UnityEngine;

namespace MoreMod
{
    internal sealed class CustomStationMarker : MonoBehaviour
    {
        public string DisplayName { get; private set; }
        public bool IsBlastFurnace { get; private set; }

        public void Configure(string displayName)
        {
            DisplayName = displayName;
            IsBlastFurnace = string.Equals(displayName, "Blast Furnace", StringComparison.OrdinalIgnoreCase);
        }
    }
}
