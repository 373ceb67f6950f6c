/*
 * Holds armor set data and decides whether a full set is worn. A set counts as full when the
 * equipped names contain the set word followed by Helmet, Chestplate, Pants and Boots. The per-set
 * public checks take either a plain list of names or a PlayerStatus. A PlayerStatus has its armor
 * turned into names first, then goes through the same name check.
 */
namespace MoreMod
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Immutable record of one armor set: every value is fixed by the constructor and exposed
    /// through getter-only properties.
    /// </summary>
    public sealed class MoreArmorSetDefinition
    {
        public MoreArmorSetDefinition(
            string setName,
            string barItemName,
            UnityEngine.Color color,
            float armorMultiplier,
            float staminaDrainMultiplier,
            float speedMultiplier,
            float staminaRegenMultiplier,
            float jumpStaminaDrainMultiplier,
            float attackSpeedMultiplier,
            float strengthMultiplier,
            int flatArmorBonus,
            float knockbackMultiplier,
            string setBonusText)
        {
            SetName = setName;
            BarItemName = barItemName;
            Color = color;
            ArmorMultiplier = armorMultiplier;
            StaminaDrainMultiplier = staminaDrainMultiplier;
            SpeedMultiplier = speedMultiplier;
            StaminaRegenMultiplier = staminaRegenMultiplier;
            JumpStaminaDrainMultiplier = jumpStaminaDrainMultiplier;
            AttackSpeedMultiplier = attackSpeedMultiplier;
            StrengthMultiplier = strengthMultiplier;
            FlatArmorBonus = flatArmorBonus;
            KnockbackMultiplier = knockbackMultiplier;
            SetBonusText = setBonusText;
        }

        public string SetName { get; }

        public string BarItemName { get; }

        public UnityEngine.Color Color { get; }

        public float ArmorMultiplier { get; }

        public float StaminaDrainMultiplier { get; }

        public float SpeedMultiplier { get; }

        public float StaminaRegenMultiplier { get; }

        public float JumpStaminaDrainMultiplier { get; }

        public float AttackSpeedMultiplier { get; }

        public float StrengthMultiplier { get; }

        public int FlatArmorBonus { get; }

        public float KnockbackMultiplier { get; }

        public string SetBonusText { get; }
    }

    public static class MoreArmorSetPolicy
    {
        /// <summary>
        /// Each set check below only fixes the prefix. The name-list overloads serve callers that
        /// have item names rather than a PlayerStatus, such as ids already resolved to names.
        /// </summary>
        public static bool IsFullRuneSet(IEnumerable<string> equippedItemNames)
        {
            return IsFullSet(equippedItemNames, "Rune");
        }

        public static bool IsFullTitaniumSet(IEnumerable<string> equippedItemNames)
        {
            return IsFullSet(equippedItemNames, "Titanium");
        }

        public static bool IsFullDragonSet(IEnumerable<string> equippedItemNames)
        {
            return IsFullSet(equippedItemNames, "Dragon");
        }

        public static bool IsFullObsidianSet(IEnumerable<string> equippedItemNames)
        {
            return IsFullSet(equippedItemNames, "Obsidian");
        }

        public static bool IsFullRuneSet(PlayerStatus status)
        {
            return IsFullSet(status, "Rune");
        }

        public static bool IsFullTitaniumSet(PlayerStatus status)
        {
            return IsFullSet(status, "Titanium");
        }

        public static bool IsFullDragonSet(PlayerStatus status)
        {
            return IsFullSet(status, "Dragon");
        }

        public static bool IsFullObsidianSet(PlayerStatus status)
        {
            return IsFullSet(status, "Obsidian");
        }

        private static bool IsFullSet(PlayerStatus status, string prefix)
        {
            // A null status or null armor list means no set. Empty armor entries become null
            // names, so they are dropped later instead of throwing.
            if (status == null || status.armor == null)
            {
                return false;
            }

            return IsFullSet(status.armor.Select(item => item == null ? null : item.name), prefix);
        }

        private static bool IsFullSet(IEnumerable<string> equippedItemNames, string prefix)
        {
            if (equippedItemNames == null)
            {
                return false;
            }

            // Names are compared case-insensitively, null or empty names are dropped and
            // duplicates collapse. Slot order and extra items therefore do not matter.
            var equipped = new HashSet<string>(
                equippedItemNames.Where(name => !string.IsNullOrEmpty(name)),
                System.StringComparer.OrdinalIgnoreCase);

            // All four pieces must be present. For prefix Rune, the names "rune helmet", "Rune
            // Chestplate", "RUNE PANTS" and "Rune Boots" match, but three Rune pieces plus another
            // set's boots do not.
            return equipped.Contains(prefix + " Helmet")
                && equipped.Contains(prefix + " Chestplate")
                && equipped.Contains(prefix + " Pants")
                && equipped.Contains(prefix + " Boots");
        }
    }
}
