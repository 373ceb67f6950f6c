/*
 * Immutable descriptions of special items that reuse an existing base item, together with the list
 * of every such item. Each definition holds a name, base item, tint, description and icon source,
 * all fixed at construction.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MoreMod
{
    public sealed class MoreSpecialItemDefinition
    {
        public MoreSpecialItemDefinition(
            string itemName,
            string baseItemName,
            Color color,
            string description,
            string iconSourceItemName = null,
            bool important = false)
        {
            ItemName = itemName;
            BaseItemName = baseItemName;
            Color = color;
            Description = description;
            // When no icon source is given, the icon falls back to the base item.
            IconSourceItemName = iconSourceItemName ?? baseItemName;
            Important = important;
        }

        public string ItemName { get; }
        public string BaseItemName { get; }
        public Color Color { get; }
        public string Description { get; }
        public string IconSourceItemName { get; }
        public bool Important { get; }
    }

    public static class MoreSpecialItemDefinitions
    {
        /// <summary>
        /// The only entry is an Apple-based item that is flagged important. Its name is also a
        /// Blast Furnace ingredient in MoreStationDefinitions.
        /// </summary>
        public static readonly MoreSpecialItemDefinition BobsHeart = new MoreSpecialItemDefinition("Bob's Heart", "Apple", new Color(0.62f, 0.015f, 0.01f, 1f), "the heart wants what the heart wants", "Apple", true);

        /// <summary>
        /// Has to be declared after BobsHeart, because static fields initialize in textual order
        /// and an earlier All would hold null.
        /// </summary>
        public static readonly IReadOnlyList<MoreSpecialItemDefinition> All = new[]
        {
            BobsHeart
        };
    }
}
