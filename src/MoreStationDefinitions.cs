/*
 * Immutable definitions of crafting stations that reuse a base item with a new tint, scale and
 * recipe, together with the list of every station. Both stations share the dark obsidian color and
 * a 1.25 scale.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MoreMod
{
    public sealed class MoreStationDefinition
    {
        public MoreStationDefinition(
            string itemName,
            string baseItemName,
            Color color,
            float scale,
            IReadOnlyDictionary<string, int> requiredItems,
            string description)
        {
            ItemName = itemName;
            BaseItemName = baseItemName;
            Color = color;
            Scale = scale;
            // Stores the caller's dictionary reference as it is; the recipe maps an item name to
            // the count required.
            RequiredItems = requiredItems;
            Description = description;
        }

        public string ItemName { get; }
        public string BaseItemName { get; }
        public Color Color { get; }
        public float Scale { get; }
        public IReadOnlyDictionary<string, int> RequiredItems { get; }
        public string Description { get; }
    }

    public static class MoreStationDefinitions
    {
        /// <summary>
        /// A near-black tint used by both stations.
        /// </summary>
        public static readonly Color ObsidianColor = new Color(0.075f, 0.072f, 0.068f, 1f);

        /// <summary>
        /// The name contains the text that IsBlastFurnace looks for in object names. The recipe
        /// needs 15 Obsidian Ore plus one of the special heart item.
        /// </summary>
        public static readonly MoreStationDefinition BlastFurnace = new MoreStationDefinition(
            "Blast Furnace",
            "Furnace",
            ObsidianColor,
            1.25f,
            new Dictionary<string, int>
            {
                { "Obsidian Ore", 15 },
                { "Bob's Heart", 1 }
            },
            "cremation station");

        /// <summary>
        /// Needs 5 Obsidian Bar, a smelted product, where the Blast Furnace recipe uses raw ore.
        /// </summary>
        public static readonly MoreStationDefinition DarkAnvil = new MoreStationDefinition(
            "Dark Anvil",
            "Anvil",
            ObsidianColor,
            1.25f,
            new Dictionary<string, int>
            {
                { "Obsidian Bar", 5 }
            },
            "a bigger, blacker anvil");

        /// <summary>
        /// Has to follow both station fields, since static initializers run in textual order.
        /// </summary>
        public static readonly IReadOnlyList<MoreStationDefinition> All = new[]
        {
            BlastFurnace,
            DarkAnvil
        };
    }
}
