/*
 * Holds the fixed data for the two abilities (names, prices, icon candidates and messages) along
 * with the process-wide unlock flags. MuckPackAbilityPolicy maps between ability values and item
 * names, so a catalog item counts as an ability purely by its name. MuckPackAbilityRuntime keeps
 * one flag per ability, which only turns on until Reset clears both.
 */
using System;

namespace MuckExpansionPack
{
    public static class MuckPackAbilityPolicy
    {
        public const string ShieldAbilityName = "Shield Ability";
        public const string DualWieldAbilityName = "Dual-Wield Ability";
        public const int ShieldAbilityPrice = 250;
        public const int DualWieldAbilityPrice = 400;
        /// <summary>
        /// Width in UI units given to the buy button of ability trade rows.
        /// </summary>
        public const float AbilityButtonWidth = 118f;

        public static string GetButtonLabel(bool unlocked)
        {
            return unlocked ? "Unlocked" : "Unlock";
        }

        /// <summary>
        /// Comparison is case-insensitive, and a null or unknown name yields None. Any item not
        /// named as one of the two abilities is therefore treated as ordinary.
        /// </summary>
        public static MuckPackAbility ParseAbilityName(string itemName)
        {
            if (string.Equals(itemName, ShieldAbilityName, StringComparison.OrdinalIgnoreCase))
            {
                return MuckPackAbility.Shield;
            }

            if (string.Equals(itemName, DualWieldAbilityName, StringComparison.OrdinalIgnoreCase))
            {
                return MuckPackAbility.DualWield;
            }

            return MuckPackAbility.None;
        }

        public static string GetAbilityName(MuckPackAbility ability)
        {
            switch (ability)
            {
                case MuckPackAbility.Shield:
                    return ShieldAbilityName;
                case MuckPackAbility.DualWield:
                    return DualWieldAbilityName;
                default:
                    // None maps to the empty string, which RegisterAbilityItem uses to skip
                    // registration.
                    return string.Empty;
            }
        }

        public static int GetAbilityPrice(MuckPackAbility ability)
        {
            switch (ability)
            {
                case MuckPackAbility.Shield:
                    return ShieldAbilityPrice;
                case MuckPackAbility.DualWield:
                    return DualWieldAbilityPrice;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Names are listed in order of preference for borrowing an icon; ResolveTemplate returns
        /// the first one present in the catalog.
        /// </summary>
        public static string[] GetIconTemplateNames(MuckPackAbility ability)
        {
            switch (ability)
            {
                case MuckPackAbility.Shield:
                    return new string[] { "Mithril Shield", "Shield", "Wolfskin Helmet", "Coin" };
                case MuckPackAbility.DualWield:
                    return new string[] { "Wyvern Dagger", "Steel Dagger", "Ancient Bow", "Horseshoe", "Coin" };
                default:
                    return new string[0];
            }
        }

        public static string GetUnlockMessage(MuckPackAbility ability)
        {
            switch (ability)
            {
                case MuckPackAbility.Shield:
                    return "Shield Ability unlocked for everyone.";
                case MuckPackAbility.DualWield:
                    return "Dual-Wield Ability unlocked for everyone.";
                default:
                    return string.Empty;
            }
        }

        public static bool CanBuyAbility(MuckPackAbility ability, int coins, bool alreadyUnlocked)
        {
            // For example, Shield with 250 coins and not yet unlocked gives true, and 249 coins
            // gives false; None always gives false, whatever the coins.
            return ability != MuckPackAbility.None && !alreadyUnlocked && coins >= GetAbilityPrice(ability);
        }
    }

    internal static class MuckPackAbilityRuntime
    {
        /// <summary>
        /// The setters are private, so these flags change only through Reset and UnlockLocal.
        /// </summary>
        public static bool ShieldUnlocked { get; private set; }
        public static bool DualWieldUnlocked { get; private set; }

        public static void Reset()
        {
            ShieldUnlocked = false;
            DualWieldUnlocked = false;
        }

        public static bool IsUnlocked(MuckPackAbility ability)
        {
            switch (ability)
            {
                case MuckPackAbility.Shield:
                    return ShieldUnlocked;
                case MuckPackAbility.DualWield:
                    return DualWieldUnlocked;
                default:
                    return false;
            }
        }

        public static bool UnlockLocal(MuckPackAbility ability, bool showStatus)
        {
            // Returns false with no side effects for None or an ability already unlocked. Repeated
            // unlock notices from the network therefore produce at most one log line and one
            // status message.
            if (ability == MuckPackAbility.None || IsUnlocked(ability))
            {
                return false;
            }

            switch (ability)
            {
                case MuckPackAbility.Shield:
                    ShieldUnlocked = true;
                    break;
                case MuckPackAbility.DualWield:
                    DualWieldUnlocked = true;
                    break;
            }

            string message = MuckPackAbilityPolicy.GetUnlockMessage(ability);
            MuckPackRuntime.LogInfo(message);
            // The message is always logged. showStatus only controls the on-screen display, which
            // is skipped when no status message instance exists.
            if (showStatus && StatusMessage.Instance != null)
            {
                StatusMessage.Instance.DisplayMessage(message);
            }

            return true;
        }
    }
}
