/*
 * Holds the fixed tuning for the hammer: names, crafting recipe, combat stats, held pose and the
 * base-item search order.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IxdeTia {
    public static class ThorHammerDefinition {
        public const string ItemName = "Captain Bolt";
        public const string StationName = "Anvil";
        public const string Description = "cows speak of its strength in hushed whispers";
        public const string IconResourceName = "IxdeTia.Assets.ThorHammerIcon.png";
        public const string MeshName = "CaptainBoltWarhammerMesh";
        public const string MaterialName = "CaptainBoltWarhammerMaterial";
        /// <summary>
        /// Equals the number of pieces ThorHammerAssets.AddFaceRelief adds: eight boxes and six
        /// slats.
        /// </summary>
        public const int DecorativeReliefBoxCount = 14;
        public const int AttackDamage = 200;
        public const float MovementSpeedMultiplier = 0.80f;
        public const int ResourceDamage = 45;
        public const float AttackSpeed = 0.55f;
        public const float AttackRange = 1.4f;
        public const int CraftAmount = 1;
        public const int LightningEffectId = 0;
        /// <summary>
        /// A lightning proc deals the hit's damage times this value, so 200 becomes 400.
        /// LightningEffectId selects the entry in onHitEffects that is spawned.
        /// </summary>
        public const float LightningDamageMultiplier = 2f;
        public static readonly Vector3 HeldRotationOffset = new Vector3(90f, 0f, -15f);
        public static readonly Vector3 HeldPositionOffset = new Vector3(0f, 0f, 0.2f);
        public const float HeldScale = 0.8f;

        public static readonly Dictionary<string, int> RequiredItems = new Dictionary<string, int> {
            { "Ebony Wood", 5 },
            { "Obsidian Bar", 10 },
            { "Yellow Gem", 1 },
            { "Lightningball", 1 }
        };

        /// <summary>
        /// Tried in this order; the first that exists becomes the template the hammer is copied
        /// from.
        /// </summary>
        public static readonly string[] BaseItemCandidates = {
            "Adamantite Sword",
            "Mithril Sword",
            "Steel Sword",
            "Gold Sword",
            "Iron Sword",
            "Rock"
        };
    }
}
