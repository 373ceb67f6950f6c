/*
 * Pure rules and constants for the offhand slot. They decide which items may go there, classify
 * items by name and type, gate and time dagger attacks, and look up shield damage reduction. They
 * also decide when a bow stows the offhand and return fixed hold offsets for the torch and shield.
 * Remote shield and torch placements are forwarded to the remote grip policy.
 */
using System;

namespace MuckExpansionPack
{
    // Pure offhand rules.
    public static class MuckPackOffhandPolicy
    {
        public const string DarkTorchName = "Dark Torch";
        public const string MithrilShieldName = "Mithril Shield";

        public static bool CanEquipInOffhand(
            string itemName,
            InventoryItem.ItemType itemType,
            InventoryItem.ItemTag itemTag,
            bool shieldAbilityUnlocked,
            bool dualWieldUnlocked)
        {
            // Checks run in order, with names compared case-insensitively. The dark torch is
            // always allowed, and a shield needs only the shield ability, even if its name
            // contains "Dagger". Any other item needs dual wield and must be a dagger.
            if (string.IsNullOrEmpty(itemName)) return false;
            if (IsDarkTorch(itemName)) return true;
            if (IsShield(itemName, itemType)) return shieldAbilityUnlocked;
            return dualWieldUnlocked && IsDagger(itemName, itemType, itemTag);
        }

        public static bool IsDarkTorch(string itemName)
        {
            return string.Equals(itemName, DarkTorchName, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsShield(string itemName, InventoryItem.ItemType itemType)
        {
            // Either the shield item type or a name with a shield definition is enough.
            return itemType == InventoryItem.ItemType.Shield || MuckPackShieldDefinitions.Get(itemName) != null;
        }

        public static bool IsDagger(string itemName, InventoryItem.ItemType itemType, InventoryItem.ItemTag itemTag)
        {
            if (itemType != InventoryItem.ItemType.Sword) return false;
            // Only Sword-type items whose name contains "Dagger" in any letter case count as
            // daggers.
            return !string.IsNullOrEmpty(itemName) && itemName.IndexOf("Dagger", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool CanAttackWithDagger(
            bool unlocked, bool daggerEquipped, bool playing, bool alive,
            bool menuOpen, bool inputHeld, float now, float readyAt)
        {
            // Every condition must hold. An attack is allowed at exactly readyAt.
            return unlocked && daggerEquipped && playing && alive && !menuOpen && inputHeld && now >= readyAt;
        }

        public static float GetDaggerAttackDuration(float clipSeconds, float itemSpeed, float powerupSpeed)
        {
            // Computes 0.725 × clip / (itemSpeed × powerupSpeed), with the clip floored at 0.1,
            // the speed product at 0.01 and the result at 0.08. Clip 1.0 at speeds 1.25 and 1.0
            // gives 0.58. A zero speed product with clip 1.0 gives 72.5.
            return Math.Max(0.08f, 0.725f * Math.Max(0.1f, clipSeconds) /
                Math.Max(0.01f, itemSpeed * powerupSpeed));
        }

        public static float GetShieldDamageReduction(string itemName)
        {
            var definition = MuckPackShieldDefinitions.Get(itemName);
            // Names without a shield definition give no reduction.
            return definition == null ? 0f : definition.DamageReduction;
        }

        public static bool ShouldSuppressBowUse(
            string offhandItemName, InventoryItem.ItemType offhandItemType, bool shieldAbilityUnlocked)
        {
            return false;
        }

        public static bool ShouldStowOffhand(bool hasOffhandItem, InventoryItem.ItemType? mainhandType)
        {
            // A bow stows the held offhand item.
            return hasOffhandItem && mainhandType == InventoryItem.ItemType.Bow;
        }

        public static UnityEngine.Vector3 GetDarkTorchHeldPosition()
        {
            return new UnityEngine.Vector3(-0.42f, -0.660f, 0.620f);
        }
        public static UnityEngine.Vector3 GetDarkTorchHeldRotation()
        {
            return new UnityEngine.Vector3(12f, 205f, -12f);
        }
        public static UnityEngine.Vector3 GetShieldIdlePosition()
        {
            return new UnityEngine.Vector3(-0.640f, -0.910f, 0.780f);
        }
        public static float GetShieldHeldScale() { return 0.48f; }
        public static UnityEngine.Vector3 GetShieldIdleRotation()
        {
            return new UnityEngine.Vector3(0f, -40f, -18f);
        }
        public static UnityEngine.Vector3 GetShieldBlockPosition()
        {
            return new UnityEngine.Vector3(-0.56f, -0.44f, 0.68f);
        }
        public static UnityEngine.Vector3 GetShieldBlockRotation()
        {
            return new UnityEngine.Vector3(-9f, 2f, -4f);
        }
        public static UnityEngine.Vector3 GetRemoteShieldPosition(bool blocking)
        {
            return MuckPackRemoteGripPolicy.ShieldPosition(blocking);
        }
        public static float GetRemoteShieldScale() { return 0.5f; }
        public static UnityEngine.Vector3 GetRemoteShieldRotation(bool blocking)
        {
            return MuckPackRemoteGripPolicy.ShieldRotation(blocking);
        }
        public static UnityEngine.Vector3 GetRemoteDarkTorchPosition()
        {
            return MuckPackRemoteGripPolicy.TorchPosition;
        }
        public static UnityEngine.Vector3 GetRemoteDarkTorchRotation()
        {
            return MuckPackRemoteGripPolicy.UprightLeftRotation;
        }
        public static float GetRemoteDarkTorchScale() { return 0.75f; }
    }
}
