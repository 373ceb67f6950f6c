/*
 * Defines the two Obamium tool recipes, a pickaxe and an axe, as immutable data records. Each
 * record names the crafted item, its kind, a base item, an item to take the colour from, a
 * description, ingredient counts, a tier and a stat multiplier. The station ("Anvil") and output
 * count (one) are fixed by the record type rather than set per tool. `All` collects both records
 * in one list.
 */
using System.Collections.Generic;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace ObamiumToolsMod
{
    /// <summary>
    /// Every property is get-only. `RequiredItems` keeps the dictionary reference passed to the
    /// constructor, without copying it.
    /// </summary>
    public sealed class ObamiumToolDefinition
    {
        public ObamiumToolDefinition(
            string itemName, string kind, string baseItemName,
            string colorSourceItemName, string description,
            IReadOnlyDictionary<string, int> requiredItems,
            int tier, float statMultiplier)
        {
            ItemName = itemName;
            Kind = kind;
            BaseItemName = baseItemName;
            ColorSourceItemName = colorSourceItemName;
            Description = description;
            RequiredItems = requiredItems;
            Tier = tier;
            StatMultiplier = statMultiplier;
        }

        public string ItemName { get; }
        public string Kind { get; }
        public string BaseItemName { get; }
        public string ColorSourceItemName { get; }
        public string Description { get; }
        public IReadOnlyDictionary<string, int> RequiredItems { get; }
        public int Tier { get; }
        public float StatMultiplier { get; }
        /// <summary>
        /// These two values are the same for every definition and cannot be passed in: each recipe
        /// is made at "Anvil" and yields one item.
        /// </summary>
        public string StationName { get { return "Anvil"; } }
        public int CraftAmount { get { return 1; } }
    }

    public static class ObamiumToolDefinitions
    {
        public const int ObamiumTier = 5;

        /// <summary>
        /// Both tools pass this value of 2.0 as their `StatMultiplier`.
        /// </summary>
        public const float AdamantiteStatMultiplier = 2.0f;

        /// <summary>
        /// Costs 5 Obamium bar, 10 Dark Oak Wood and 5 Bark. It builds on the Adamantite Pickaxe
        /// and takes its colour from the Obamium Sword.
        /// </summary>
        public static readonly ObamiumToolDefinition Pickaxe
            = new ObamiumToolDefinition(
                "Obamium Pickaxe", "Pickaxe", "Adamantite Pickaxe",
                "Obamium Sword", "its pickaxe",
                new Dictionary<string, int>
                {
                    { "Obamium bar", 5 },
                    { "Dark Oak Wood", 10 },
                    { "Bark", 5 },
                },
                ObamiumTier, AdamantiteStatMultiplier);

        /// <summary>
        /// Needs the same ingredient counts as `Pickaxe`, but through a separate dictionary
        /// instance.
        /// </summary>
        public static readonly ObamiumToolDefinition Axe
            = new ObamiumToolDefinition(
                "Obamium Axe", "Axe", "Adamantite Axe",
                "Obamium Sword", "its axe",
                new Dictionary<string, int>
                {
                    { "Obamium bar", 5 },
                    { "Dark Oak Wood", 10 },
                    { "Bark", 5 },
                },
                ObamiumTier, AdamantiteStatMultiplier);

        /// <summary>
        /// Static initializers run in textual order, so `Pickaxe` and `Axe` are already set when
        /// this array is built. Declared above them, it would hold two nulls.
        /// </summary>
        public static readonly IReadOnlyList<ObamiumToolDefinition> All
            = new[] { Pickaxe, Axe };
    }
}
