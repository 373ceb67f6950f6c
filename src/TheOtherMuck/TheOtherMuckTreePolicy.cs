/*
 * Sets the mix of tree types on the island as named wood items with relative weights, and maps an
 * item name to its weight, a display entity name, the template item to copy, and a boosted HP for
 * Ebony. Name matching is case-insensitive everywhere except the suffix removal in GetEntityName.
 */
using System;

namespace TheOtherMuck
{
    /// <summary>
    /// Pure tree-composition policy that owns the testable weighting rules.
    /// </summary>
    public static class TheOtherMuckTreePolicy
    {
        public const string Wood = "Wood";
        public const string FirWood = "Fir Wood";
        public const string BirchWood = "Birch Wood";
        public const string OakWood = "Oak Wood";
        public const string DarkOakWood = "Dark Oak Wood";
        public const string EbonyWood = "Ebony Wood";

        public const string EbonyTemplateItemName = Wood;
        public const string EbonyHpTemplateItemName = DarkOakWood;
        public const int EbonyMinTier = 6;
        public const float EbonyHpMultiplier = 1.30f;

        /// <summary>
        /// The weights add up to 100, so each one is also its percentage of TotalWeight; Ebony, for
        /// example, is 30 of 100.
        /// </summary>
        public static readonly TreeWeight[] TreeWeights =
        {
            new TreeWeight(Wood, 10f),
            new TreeWeight(FirWood, 10f),
            new TreeWeight(BirchWood, 10f),
            new TreeWeight(OakWood, 15f),
            new TreeWeight(DarkOakWood, 25f),
            new TreeWeight(EbonyWood, 30f)
        };

        /// <summary>
        /// Summed again on every read instead of cached.
        /// </summary>
        public static float TotalWeight
        {
            get
            {
                float total = 0f;
                for (int i = 0; i < TreeWeights.Length; i++)
                {
                    total += TreeWeights[i].Weight;
                }
                return total;
            }
        }

        public static float GetWeight(string itemName)
        {
            for (int i = 0; i < TreeWeights.Length; i++)
            {
                if (string.Equals(TreeWeights[i].ItemName, itemName, StringComparison.OrdinalIgnoreCase))
                {
                    return TreeWeights[i].Weight;
                }
            }
            // A name not in the table weighs 0.
            return 0f;
        }

        public static string GetEntityName(string itemName)
        {
            // A null or empty name gives "Tree".
            if (string.IsNullOrEmpty(itemName)) return "Tree";
            if (string.Equals(itemName, EbonyWood, StringComparison.OrdinalIgnoreCase)) return "Ebony";

            // "Dark Oak Wood" becomes "Dark Oak". Replace is case-sensitive, so "Fir WOOD" keeps
            // its suffix.
            return itemName
                .Replace(" Wood", string.Empty)
                .Replace(" wood", string.Empty);
        }

        public static string GetTemplateItemName(string itemName)
        {
            // Only Dark Oak is redirected, to Oak; every other name, Ebony included, is its own
            // template.
            if (string.Equals(itemName, DarkOakWood, StringComparison.OrdinalIgnoreCase))
                return OakWood;
            return itemName;
        }

        /// <summary>
        /// This is the exact negation of AllowsIntentionalTemplateFallback: Ebony and Dark Oak are
        /// the only names that need no exact template.
        /// </summary>
        public static bool RequiresExactTemplate(string itemName)
        {
            return !string.Equals(itemName, EbonyWood, StringComparison.OrdinalIgnoreCase) &&
                   !string.Equals(itemName, DarkOakWood, StringComparison.OrdinalIgnoreCase);
        }

        public static bool AllowsIntentionalTemplateFallback(string itemName)
        {
            return string.Equals(itemName, EbonyWood, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(itemName, DarkOakWood, StringComparison.OrdinalIgnoreCase);
        }

        public static int GetEbonyMaxHp(int darkOakHp, int fallbackHp)
        {
            // A positive Dark Oak HP is preferred; otherwise the fallback is used, and both are
            // floored at 1. For example, (0, 200) gives 200×1.3 = 260, and (0, 0) gives a base of
            // 1, so ceil(1.3) = 2.
            int baseHp = Math.Max(1, darkOakHp > 0 ? darkOakHp : fallbackHp);
            return Math.Max(1, (int)Math.Ceiling(baseHp * EbonyHpMultiplier));
        }

        public sealed class TreeWeight
        {
            public TreeWeight(string itemName, float weight)
            {
                ItemName = itemName;
                Weight = weight;
            }

            public string ItemName { get; private set; }
            public float Weight { get; private set; }
        }
    }
}
