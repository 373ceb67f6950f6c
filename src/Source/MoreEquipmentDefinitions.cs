/*
 * Immutable description of one craftable equipment item, set once through its constructor.
 * stationName defaults to Anvil, fixedAttackDamage defaults to 0, and CraftAmount is always 1. The
 * RequiredItems dictionary is stored as given, and MoreDebugHotkeys sums it per item to size its
 * resource grant.
 */
namespace MoreMod
{
    using System.Collections.Generic;

    public sealed class MoreEquipmentDefinition
    {
        public MoreEquipmentDefinition(
            string itemName,
            string kind,
            string baseItemName,
            string barItemName,
            string description,
            UnityEngine.Color color,
            int tier,
            float adamantiteStatMultiplier,
            IReadOnlyDictionary<string, int> requiredItems,
            int fixedAttackDamage = 0,
            string stationName = "Anvil")
        {
            ItemName = itemName;
            Kind = kind;
            BaseItemName = baseItemName;
            BarItemName = barItemName;
            Description = description;
            Color = color;
            Tier = tier;
            AdamantiteStatMultiplier = adamantiteStatMultiplier;
            RequiredItems = requiredItems;
            FixedAttackDamage = fixedAttackDamage;
            StationName = stationName;
        }

        public string ItemName { get; }

        public string Kind { get; }

        public string BaseItemName { get; }

        public string BarItemName { get; }

        public string Description { get; }

        public UnityEngine.Color Color { get; }

        public int Tier { get; }

        public float AdamantiteStatMultiplier { get; }

        public int FixedAttackDamage { get; }

        /// <summary>
        /// Held by reference, so changes made through the caller's dictionary show through here.
        /// </summary>
        public IReadOnlyDictionary<string, int> RequiredItems { get; }

        public string StationName { get; }

        public int CraftAmount => 1;
    }
}
