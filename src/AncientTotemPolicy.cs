/*
 * Holds the tuning values for the totem trial: enemy counts and health multipliers, reward coins
 * and powerup weights, player-facing text, layer and collider settings, and the offering recipe.
 * The prompt strings spell out the same amounts as RequiredItems, so changing one means updating
 * the other.
 */
using System.Collections.Generic;

namespace MuckExpansionPack
{
    public static class AncientTotemPolicy
    {
        public const int FirstIslandTotemCount = 4;
        public const int BruteCount = 1;
        /// <summary>
        /// BuffNormalEnemyCount plus BruteCount must equal the four enemy slots allocated when a
        /// trial starts.
        /// </summary>
        public const int BuffNormalEnemyCount = 3;
        public const float BruteVisualScale = 3f;
        /// <summary>
        /// This is also the value the spawn patch matches within 0.01 to identify brutes.
        /// </summary>
        public const float BruteHpMultiplier = 5f;
        public const float BuffNormalHpMultiplier = 1.35f;
        public const int CoinReward = 200;
        public const float PowerupWhiteWeight = 0.15f;
        public const float PowerupBlueWeight = 0.55f;
        public const float PowerupOrangeWeight = 0.3f;
        public const string OfferPrompt = "Offer: 1 Ruby, 15 Raw Meat, 15 Wheat";

        public const string MissingOfferingMessage = "Ancient Totem requires 1 Ruby, 15 Raw Meat, and 15 Wheat.";

        public const string InteractionLayerName = "Interact";
        public const string PhysicalLayerName = "Object";
        public const bool InteractionColliderMustBeTrigger = true;
        public const bool PhysicalColliderMustBeTrigger = false;

        /// <summary>
        /// Names must match in-game item names exactly; an unknown name makes HasOffering return
        /// false.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, int> RequiredItems = new Dictionary<string, int>
        {
            { "Ruby", 1 },
            { "Raw Meat", 15 },
            { "Wheat", 15 }
        };
    }
}
