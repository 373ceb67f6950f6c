/*
 * Pure helpers for judging a loadout. Swords, axes and wands count as usable weapons, and bows
 * only with arrows. Base offense is the better of melee and bow, falling back to sword damage (at
 * least 1) when both are zero. Adaptive mode stops the health multiplier from scaling attack
 * spawns.
 */
using System;

namespace TheOtherMuck
{
    public static class OtherMuckLoadoutPolicy
    {
        public const int ObamiumSwordDamage = 70;

        public static bool IsUsableWeapon(InventoryItem.ItemType type, int amount, int damage, bool hasArrows)
        {
            return amount > 0 && damage > 0 && (type == InventoryItem.ItemType.Sword || type == InventoryItem.ItemType.Axe || type == InventoryItem.ItemType.Wand || (type == InventoryItem.ItemType.Bow && hasArrows));
        }

        public static float BaseOffense(float bestMelee, float bestBow, float swordDamage)
        {
            float offense = Math.Max(bestMelee, bestBow);
            return offense > 0f ? offense : Math.Max(1f, swordDamage);
        }

        public static float AttackSpawnMultiplier(bool adaptive, float healthMultiplier)
        {
            return adaptive ? 1f : healthMultiplier;
        }
    }
}
