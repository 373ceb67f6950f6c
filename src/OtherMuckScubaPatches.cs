/*
 * Harmony patches that change stamina and swimming behaviour when the scuba item is equipped and
 * the local player is underwater. SlowUpdate and WaterMovement each use a prefix/postfix pair
 * sharing `__state`: the prefix lifts zero stamina to 0.01 for the call, and the postfix writes
 * the saved value back. The Stamina transpiler redirects its underwater check and grounded read to
 * helpers that defer to OtherMuckSpecialItems. Update shows the mask overlay while protection
 * applies.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections.Generic;
using Steamworks;
using System.Collections;
using TMPro;
using UnityEngine.UI;

namespace TheOtherMuck
{
[HarmonyPatch]
internal static class OtherMuckScubaPatches
{
    // Ensure the zero-stamina underwater exception remains usable for protected players.
    [HarmonyPatch(typeof(PlayerStatus), "SlowUpdate")]
    [HarmonyPrefix]
    static void SlowUpdatePrefix(PlayerStatus __instance, ref float __state)
    {
        // NaN tells the postfix that nothing was changed; for example, stamina 0 is saved as 0,
        // runs SlowUpdate as 0.01, and is restored to 0.
        __state = float.NaN;
        if (!IsProtectedUnderwater(__instance) || __instance.stamina > 0f) return;

        __state = __instance.stamina;
        // Only non-positive stamina is lifted, so any real positive value passes through
        // untouched.
        __instance.stamina = 0.01f;
    }

    [HarmonyPatch(typeof(PlayerStatus), "SlowUpdate")]
    [HarmonyPostfix]
    static void SlowUpdatePostfix(PlayerStatus __instance, float __state)
    {
        if (float.IsNaN(__state)) return;
        __instance.stamina = __state;
    }

    [HarmonyPatch(typeof(PlayerStatus), "Update")]
    [HarmonyPostfix]
    static void UpdatePostfix(PlayerStatus __instance)
    {
        OtherMuckScubaMaskOverlay.SetVisible(IsProtectedUnderwater(__instance));
    }

    [HarmonyPatch(typeof(PlayerStatus), "Stamina")]
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> StaminaTranspiler(
        IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo underwater = AccessTools.Method(
            typeof(PlayerMovement), "IsUnderWater");
        FieldInfo grounded = AccessTools.Field(typeof(PlayerMovement), "grounded");

        foreach (CodeInstruction instruction in instructions)
        {
            // Swapping to a static Call keeps the stack balanced, because the PlayerMovement
            // already pushed as the receiver becomes the helper's only argument.
            if (instruction.Calls(underwater))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(OtherMuckScubaPatches),
                    nameof(IsStaminaUnderwater));
            }
            else if (instruction.opcode == OpCodes.Ldfld &&
                     object.Equals(instruction.operand, grounded))
            {
                // Ldfld pops the object and pushes a bool, which matches a static method taking
                // PlayerMovement and returning bool.
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(OtherMuckScubaPatches),
                    nameof(CanRegenerateSwimmingStamina));
            }
            yield return instruction;
        }
    }

    static bool IsStaminaUnderwater(PlayerMovement player)
    {
        // The scuba check reads PlayerStatus.Instance rather than anything tied to the passed
        // player.
        return OtherMuckSpecialItems.ShouldDrainUnderwaterStamina(
            OtherMuckSpecialItems.IsScubaEquipped(PlayerStatus.Instance),
            player.IsUnderWater());
    }

    static bool CanRegenerateSwimmingStamina(PlayerMovement player)
    {
        return OtherMuckSpecialItems.CanRegenerateStamina(
            OtherMuckSpecialItems.IsScubaEquipped(PlayerStatus.Instance),
            player.IsUnderWater(),
            player.grounded);
    }

    [HarmonyPatch(typeof(PlayerMovement), "WaterMovement")]
    [HarmonyPrefix]
    static void WaterMovementPrefix(ref float __state)
    {
        __state = float.NaN;
        // The static instance is checked first because the prefix has no PlayerStatus of its own.
        if (PlayerStatus.Instance == null || !IsProtectedUnderwater(PlayerStatus.Instance) ||
            PlayerStatus.Instance.stamina > 0f) return;

        __state = PlayerStatus.Instance.stamina;
        PlayerStatus.Instance.stamina = 0.01f;
    }

    [HarmonyPatch(typeof(PlayerMovement), "WaterMovement")]
    [HarmonyPostfix]
    static void WaterMovementPostfix(float __state)
    {
        if (float.IsNaN(__state) || PlayerStatus.Instance == null) return;
        PlayerStatus.Instance.stamina = __state;
    }

    static bool IsProtectedUnderwater(PlayerStatus status)
    {
        // All three conditions must hold, and the null check guards the IsUnderWater call.
        return OtherMuckSpecialItems.IsScubaEquipped(status) &&
            PlayerMovement.Instance != null &&
            PlayerMovement.Instance.IsUnderWater();
    }
}
}
