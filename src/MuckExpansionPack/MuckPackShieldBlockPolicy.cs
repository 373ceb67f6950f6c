/*
 * Resolves a hit against a held shield into a result. Incoming damage, shield name, stamina and
 * block state select no block, guard break, parry or plain block, each with its own reduction and
 * stamina cost. ResolveAuthoritativeImpact derives the parry window from the time since blocking
 * began and forwards to ResolveImpact, while CalculateBlockedDamage keeps only the final damage.
 * Hit costs and hold drain come from a fixed table of five shield definitions and shrink with
 * peanut butter stacks. The same table also holds each shield's crafting materials, station and
 * embedded model resource name.
 */
using System;
using System.Linq;
using UnityEngine;

namespace MuckExpansionPack
{
    /// <summary>
    /// Immutable record of one impact. PreventedDamage and StaminaCost are derived and clamped at
    /// zero, so a final damage above the incoming damage reports 0 prevented.
    /// </summary>
    public sealed class MuckPackShieldImpactResult
    {
        public MuckPackShieldImpactResult(
            MuckPackShieldImpactKind kind,
            int incomingDamage,
            int finalDamage,
            float staminaCost)
        {
            Kind = kind;
            IncomingDamage = incomingDamage;
            FinalDamage = finalDamage;
            PreventedDamage = Mathf.Max(0, incomingDamage - finalDamage);
            StaminaCost = Mathf.Max(0f, staminaCost);
        }

        public MuckPackShieldImpactKind Kind { get; }
        public int IncomingDamage { get; }
        public int FinalDamage { get; }
        public int PreventedDamage { get; }
        public float StaminaCost { get; }
    }

    public static class MuckPackShieldBlockPolicy
    {
        public const float GuardBreakReduction = 0.1f;
        public const float MinimumStaminaForFullBlock = 5f;
        public const float PerfectParryReduction = 0.8f;
        public const float PerfectParryStaminaMultiplier = 0.25f;
        public const float PerfectParryWindowSeconds = 0.18f;

        public static int CalculateBlockedDamage(
            int incomingDamage,
            string shieldName,
            float stamina,
            bool activelyBlocking,
            int damageType)
        {
            // No parry window and zero stacks are passed here, so this path only ever yields a
            // plain block, a guard break or no reduction.
            return ResolveImpact(incomingDamage, shieldName, stamina, activelyBlocking, damageType, false, 0).FinalDamage;
        }

        public static MuckPackShieldImpactResult ResolveImpact(
            int incomingDamage,
            string shieldName,
            float stamina,
            bool activelyBlocking,
            int damageType,
            bool parryWindowActive,
            int peanutButterStacks = 0)
        {
            // Unblocked cases return the incoming damage unchanged with no stamina cost, and
            // non-positive damage passes through as it is.
            if (incomingDamage <= 0 || !activelyBlocking || !IsDamageTypeBlockable(damageType))
                return new MuckPackShieldImpactResult(MuckPackShieldImpactKind.None, incomingDamage, incomingDamage, 0f);

            var reduction = MuckPackOffhandPolicy.GetShieldDamageReduction(shieldName);
            // When the offhand policy reports no positive reduction for this name, the hit is
            // treated as not blocked.
            if (reduction <= 0f) return new MuckPackShieldImpactResult(MuckPackShieldImpactKind.None, incomingDamage, incomingDamage, 0f);
            MuckPackShieldImpactKind kind;
            float usedReduction;
            var staminaMultiplier = 1f;
            // Low stamina is checked before the parry window, so below 5 the guard breaks even
            // during a parry and keeps only a 10% reduction. A parry uses a fixed 80% reduction
            // whatever the shield, at a quarter of the stamina cost.
            if (stamina < MinimumStaminaForFullBlock)
            {
                kind = MuckPackShieldImpactKind.GuardBreak;
                usedReduction = GuardBreakReduction;
            }
            else if (parryWindowActive)
            {
                kind = MuckPackShieldImpactKind.Parry;
                usedReduction = PerfectParryReduction;
                staminaMultiplier = PerfectParryStaminaMultiplier;
            }
            else
            {
                kind = MuckPackShieldImpactKind.Block;
                usedReduction = reduction;
            }

            // Damage is rounded up and floored at 1, so a blocked hit always deals damage. For
            // example, 15 damage at 0.42 gives ceil(8.7) = 9, and a parry gives 3.
            var finalDamage = Mathf.Max(1, Mathf.CeilToInt(incomingDamage * (1f - Mathf.Clamp01(usedReduction))));
            // The cost is computed from the incoming damage, not from the damage that gets
            // through.
            var cost = GetHitStaminaCost(incomingDamage, shieldName, peanutButterStacks) * staminaMultiplier;
            return new MuckPackShieldImpactResult(kind, incomingDamage, finalDamage, cost);
        }

        public static MuckPackShieldImpactResult ResolveAuthoritativeImpact(
            int incomingDamage,
            string shieldName,
            float stamina,
            bool shieldAbilityUnlocked,
            bool shieldBlocking,
            float secondsSinceBlockStarted,
            int peanutButterStacks = 0)
        {
            // A negative elapsed time means no parry. The small epsilon keeps a hit at exactly
            // 0.18 s inside the window despite float error.
            var parryWindowActive = secondsSinceBlockStarted >= 0f && secondsSinceBlockStarted <= PerfectParryWindowSeconds + 0.0001f;
            // Damage type 0 is passed, so hits resolved here are always of a blockable type.
            return ResolveImpact(
                incomingDamage,
                shieldName,
                stamina,
                shieldAbilityUnlocked && shieldBlocking,
                0,
                parryWindowActive,
                peanutButterStacks);
        }

        public static bool IsParryWindowActive(float now, float blockPressedAt, bool parryAvailable)
        {
            // A press time later than now yields no parry.
            if (!parryAvailable || now < blockPressedAt) return false;
            return now - blockPressedAt <= PerfectParryWindowSeconds + 0.0001f;
        }

        public static string FormatImpactText(MuckPackShieldImpactResult result)
        {
            if (result == null) return string.Empty;
            var label = MuckPackShieldFeedbackPolicy.GetImpactLabel(result.Kind);
            // The result is empty for a kind without a label; otherwise it reads like "BLOCKED 7".
            return string.IsNullOrEmpty(label) ? string.Empty : label + " " + result.PreventedDamage;
        }

        public static bool IsDamageTypeBlockable(int damageType)
        {
            // Only damage types 0 and 1 can be blocked.
            return damageType == 0
                || damageType == 1;
        }

        public static float GetHitStaminaCost(int incomingDamage, string shieldName)
        {
            return GetHitStaminaCost(incomingDamage, shieldName, 0);
        }

        public static float GetHitStaminaCost(int incomingDamage, string shieldName, int peanutButterStacks)
        {
            var definition = MuckPackShieldDefinitions.Get(shieldName);
            // Unknown shield names cost nothing, and negative damage costs nothing.
            float rawCost = Mathf.Max(0f, incomingDamage * (definition != null
                ? definition.HitStaminaCostMultiplier
                : 0f));
            // Each peanut butter stack adds 0.15 to the divisor. For example, 20 damage on a
            // Mithril Shield costs 4, or 4 / 1.3 ≈ 3.08 with 2 stacks. Negative stacks count as
            // zero.
            return rawCost / (1f + 0.15f * Math.Max(0, peanutButterStacks));
        }

        public static float GetHoldStaminaDrainPerSecond(string shieldName)
        {
            return GetHoldStaminaDrainPerSecond(shieldName, 0);
        }

        public static float GetHoldStaminaDrainPerSecond(string shieldName, int peanutButterStacks)
        {
            var definition = MuckPackShieldDefinitions.Get(shieldName);
            return (definition != null ? definition.HoldStaminaDrainPerSecond : 0f)
                / (1f + 0.15f * Math.Max(0, peanutButterStacks));
        }

        public static float GetMovementSpeedMultiplier(string shieldName)
        {
            var definition = MuckPackShieldDefinitions.Get(shieldName);
            // Unknown shields leave movement speed unchanged.
            return definition == null ? 1f : definition.BlockingMovementSpeedMultiplier;
        }
    }

    /// <summary>
    /// Stats and crafting recipe for one shield, keyed by its item name.
    /// </summary>
    public sealed class MuckPackShieldDefinition
    {
        public MuckPackShieldDefinition(
            string itemName,
            float damageReduction,
            float hitStaminaCostMultiplier,
            float holdStaminaDrainPerSecond,
            float blockingMovementSpeedMultiplier,
            string metalItemName,
            int metalAmount,
            string woodItemName,
            int woodAmount,
            string stationName)
        {
            ItemName = itemName;
            DamageReduction = damageReduction;
            HitStaminaCostMultiplier = hitStaminaCostMultiplier;
            HoldStaminaDrainPerSecond = holdStaminaDrainPerSecond;
            BlockingMovementSpeedMultiplier = blockingMovementSpeedMultiplier;
            MetalItemName = metalItemName;
            MetalAmount = metalAmount;
            WoodItemName = woodItemName;
            WoodAmount = woodAmount;
            StationName = stationName;
            // Spaces are stripped for the resource name, so "Rune Shield" becomes
            // MuckExpansionPack.Assets.Shields.RuneShield.glb.
            ModelResourceName = "MuckExpansionPack.Assets.Shields."
                + itemName.Replace(" ", string.Empty) + ".glb";
        }

        public string ItemName { get; }
        public float DamageReduction { get; }
        public float HitStaminaCostMultiplier { get; }
        public float HoldStaminaDrainPerSecond { get; }
        public float BlockingMovementSpeedMultiplier { get; }
        public string MetalItemName { get; }
        public int MetalAmount { get; }
        public string WoodItemName { get; }
        public int WoodAmount { get; }
        public string StationName { get; }
        public string ModelResourceName { get; }
    }

    public static class MuckPackShieldDefinitions
    {
        /// <summary>
        /// The table is ordered from weakest to strongest, and reduction, hit cost multiplier and
        /// hold drain rise together along it. The Mithril Shield uses a null wood name with amount
        /// 0, meaning it needs only metal.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<MuckPackShieldDefinition> All = new[]
        {
            new MuckPackShieldDefinition("Mithril Shield", 0.35f, 0.20f, 8f, 0.30f,
                "Mithril bar", 10, null, 0, "Anvil"),
            new MuckPackShieldDefinition("Adamantite Shield", 0.42f, 0.24f, 9f, 0.30f,
                "Adamantite bar", 10, "Dark Oak Wood", 5, "Anvil"),
            new MuckPackShieldDefinition("Obamium Shield", 0.48f, 0.28f, 10f, 0.32f,
                "Obamium bar", 10, "Dark Oak Wood", 5, "Anvil"),
            new MuckPackShieldDefinition("Rune Shield", 0.56f, 0.32f, 11f, 0.35f,
                "Rune Bar", 10, "Dark Oak Wood", 5, "Dark Anvil"),
            new MuckPackShieldDefinition("Dragon Shield", 0.60f, 0.36f, 12f, 0.45f,
                "Dragon Bar", 10, "Ebony Wood", 5, "Dark Anvil"),
        };

        public static MuckPackShieldDefinition Get(string itemName)
        {
            // Names are matched case-insensitively, and an unknown name gives null.
            return All.FirstOrDefault(definition => string.Equals(definition.ItemName, itemName,
                StringComparison.OrdinalIgnoreCase));
        }

        public static MuckPackShieldDefinition GetByNameOrCanonicalKey(string itemNameOrKey)
        {
            // A definition also matches its catalog canonical key, and the first match in table
            // order wins.
            return All.FirstOrDefault(definition =>
                string.Equals(definition.ItemName, itemNameOrKey, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(MuckPackItemCatalog.GetCanonicalKey(definition.ItemName),
                    itemNameOrKey, StringComparison.OrdinalIgnoreCase));
        }
    }
}
