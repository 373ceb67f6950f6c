/*
 * Harmony patches that apply full-armor-set bonuses to the game's player stats, each decided
 * through MoreArmorSetPolicy from the equipped armor. A full Rune set scales the stamina fields
 * only while PlayerStatus.Stamina runs. Titanium, Dragon and Obsidian sets multiply the speed and
 * attack speed results, and Titanium and Obsidian also multiply strength. Titanium or Obsidian
 * adds a flat armor bonus to both the armor ratio and Player.totalArmor, and a full Dragon set
 * keeps a glow component shown. The PowerupInventory and GetArmorRatio postfixes read
 * PlayerStatus.Instance rather than a patched instance.
 */
namespace MoreMod
{
    using HarmonyLib;

    [HarmonyPatch]
    internal static class MoreArmorPatches
    {
        [HarmonyPatch(typeof(PlayerStatus), "Stamina")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static void StaminaPrefix(PlayerStatus __instance, ref float ___staminaDrainRate, ref float ___staminaRegenRate, ref float ___jumpDrain, out StaminaPatchState __state)
        {
            // The originals are captured before the set check so the postfix can restore them on
            // every call, whether the set is worn or not. Priority.Last lets other prefixes run
            // first, so their changes are captured too.
            __state = new StaminaPatchState(___staminaDrainRate, ___staminaRegenRate, ___jumpDrain);
            if (!MoreArmorSetPolicy.IsFullRuneSet(__instance))
            {
                return;
            }

            // The scaled fields are meant only for the original Stamina body. Without the postfix
            // restore they would compound: a 0.5 multiplier would leave 0.25 after two calls.
            ___staminaDrainRate = ___staminaDrainRate * MoreArmorDefinitions.RuneSet.StaminaDrainMultiplier;
            ___staminaRegenRate = ___staminaRegenRate * MoreArmorDefinitions.RuneSet.StaminaRegenMultiplier;
            ___jumpDrain = ___jumpDrain * MoreArmorDefinitions.RuneSet.JumpStaminaDrainMultiplier;
        }

        [HarmonyPatch(typeof(PlayerStatus), "Stamina")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        private static void StaminaPostfix(ref float ___staminaDrainRate, ref float ___staminaRegenRate, ref float ___jumpDrain, StaminaPatchState __state)
        {
            // Priority.First makes this restore run before other postfixes, so those postfixes see
            // the unscaled fields.
            ___staminaDrainRate = __state.StaminaDrainRate;
            ___staminaRegenRate = __state.StaminaRegenRate;
            ___jumpDrain = __state.JumpDrain;
        }

        [HarmonyPatch(typeof(PowerupInventory), "GetSpeedMultiplier")]
        [HarmonyPostfix]
        private static void GetSpeedMultiplierPostfix(ref float __result)
        {
            // Each worn set multiplies independently, so bonuses from more than one full set would
            // stack multiplicatively.
            if (MoreArmorSetPolicy.IsFullTitaniumSet(PlayerStatus.Instance))
            {
                __result = __result * MoreArmorDefinitions.TitaniumSet.SpeedMultiplier;
            }

            if (MoreArmorSetPolicy.IsFullDragonSet(PlayerStatus.Instance))
            {
                __result = __result * MoreArmorDefinitions.DragonSet.SpeedMultiplier;
            }

            if (MoreArmorSetPolicy.IsFullObsidianSet(PlayerStatus.Instance))
            {
                __result = __result * MoreArmorDefinitions.ObsidianSet.SpeedMultiplier;
            }
        }

        [HarmonyPatch(typeof(PowerupInventory), "GetAttackSpeedMultiplier")]
        [HarmonyPostfix]
        private static void GetAttackSpeedMultiplierPostfix(ref float __result)
        {
            if (MoreArmorSetPolicy.IsFullTitaniumSet(PlayerStatus.Instance))
            {
                __result = __result * MoreArmorDefinitions.TitaniumSet.AttackSpeedMultiplier;
            }

            if (MoreArmorSetPolicy.IsFullDragonSet(PlayerStatus.Instance))
            {
                __result = __result * MoreArmorDefinitions.DragonSet.AttackSpeedMultiplier;
            }

            if (MoreArmorSetPolicy.IsFullObsidianSet(PlayerStatus.Instance))
            {
                __result = __result * MoreArmorDefinitions.ObsidianSet.AttackSpeedMultiplier;
            }
        }

        [HarmonyPatch(typeof(PowerupInventory), "GetStrengthMultiplier")]
        [HarmonyPostfix]
        private static void GetStrengthMultiplierPostfix(ref float __result)
        {
            if (MoreArmorSetPolicy.IsFullTitaniumSet(PlayerStatus.Instance))
            {
                __result = __result * MoreArmorDefinitions.TitaniumSet.StrengthMultiplier;
            }

            if (MoreArmorSetPolicy.IsFullObsidianSet(PlayerStatus.Instance))
            {
                __result = __result * MoreArmorDefinitions.ObsidianSet.StrengthMultiplier;
            }
        }

        [HarmonyPatch(typeof(PlayerStatus), "GetArmorRatio")]
        [HarmonyPostfix]
        private static void GetArmorRatioPostfix(ref float __result)
        {
            // The flat bonus is in armor points and the ratio in hundredths, so a bonus of 10 adds
            // 0.1.
            __result = __result + GetEquippedFlatArmorBonus(PlayerStatus.Instance) / 100f;
        }

        [HarmonyPatch(typeof(PlayerStatus), "Update")]
        [HarmonyPostfix]
        private static void PlayerStatusUpdatePostfix(PlayerStatus __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // The glow component is added on the first frame a full Dragon set is seen and is
            // reused after that. When the set comes off, the component is hidden, not destroyed.
            var glow = __instance.GetComponent<DragonArmorGlowController>();
            if (MoreArmorSetPolicy.IsFullDragonSet(__instance))
            {
                if (glow == null)
                {
                    glow = __instance.gameObject.AddComponent<DragonArmorGlowController>();
                }

                glow.EnsureGlow();
            }
            else if (glow != null)
            {
                glow.HideGlow();
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateArmor")]
        [HarmonyPostfix]
        private static void PlayerUpdateArmorPostfix(Player __instance)
        {
            if (__instance == null || __instance.armor == null)
            {
                return;
            }

            // Adds the flat set bonus on top of the totalArmor the game has just computed. The
            // guard above returns early when the player has no armor.
            __instance.totalArmor = __instance.totalArmor + GetEquippedFlatArmorBonus(__instance.armor);
        }

        /// <summary>
        /// Titanium is checked before Obsidian, so at most one flat bonus is returned. The result
        /// is 0 when neither full set is worn or when status is null.
        /// </summary>
        private static int GetEquippedFlatArmorBonus(PlayerStatus status)
        {
            if (MoreArmorSetPolicy.IsFullTitaniumSet(status))
            {
                return MoreArmorDefinitions.TitaniumSet.FlatArmorBonus;
            }

            if (MoreArmorSetPolicy.IsFullObsidianSet(status))
            {
                return MoreArmorDefinitions.ObsidianSet.FlatArmorBonus;
            }

            return 0;
        }

        private static int GetEquippedFlatArmorBonus(int[] armorIds)
        {
            // Returns 0 when the ids or the item registry are unavailable.
            if (armorIds == null || ItemManager.Instance == null || ItemManager.Instance.allItems == null)
            {
                return 0;
            }

            var names = new string[armorIds.Length];
            for (var index = 0; index < armorIds.Length; index++)
            {
                InventoryItem item;
                // Negative ids, and ids missing from allItems, become null names. IsFullSet skips
                // nulls, so an empty slot just leaves the set incomplete.
                names[index] = armorIds[index] >= 0 &&
                    ItemManager.Instance.allItems.TryGetValue(armorIds[index], out item) &&
                    item != null
                        ? item.name
                        : null;
            }

            if (MoreArmorSetPolicy.IsFullTitaniumSet(names))
            {
                return MoreArmorDefinitions.TitaniumSet.FlatArmorBonus;
            }

            if (MoreArmorSetPolicy.IsFullObsidianSet(names))
            {
                return MoreArmorDefinitions.ObsidianSet.FlatArmorBonus;
            }

            return 0;
        }

        /// <summary>
        /// Carries the three pre-call stamina fields from StaminaPrefix to StaminaPostfix through
        /// Harmony's __state.
        /// </summary>
        private readonly struct StaminaPatchState
        {
            public StaminaPatchState(float staminaDrainRate, float staminaRegenRate, float jumpDrain)
            {
                StaminaDrainRate = staminaDrainRate;
                StaminaRegenRate = staminaRegenRate;
                JumpDrain = jumpDrain;
            }

            public float StaminaDrainRate { get; }

            public float StaminaRegenRate { get; }

            public float JumpDrain { get; }
        }
    }
}
