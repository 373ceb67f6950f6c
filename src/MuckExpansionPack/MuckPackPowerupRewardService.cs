/*
 * Grants powerups confirmed by the choice-chest reward flow and reports acquisitions to the reward
 * UI. The grant service writes the inventory's private powerup-count array through reflection,
 * grows the array when an ID lies past its end, and then repeats the vanilla pickup notifications
 * before raising AcquisitionConfirmed. The Harmony patches send loot chest opening into the
 * choice-offer runtime when the policy selects it. They also block chest interaction and item use
 * while an offer or the UI requires it, and wrap vanilla AddPowerup to capture counts before and
 * after the call so vanilla acquisitions reach the same event.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MuckExpansionPack;

/// <summary>
/// Applies a confirmed powerup reward using the same vanilla state mutations and
/// notifications as an ordinary acquisition.
/// </summary>
internal static class MuckPackPowerupGrantService
{
    /// <summary>
    /// Reflection handle to the inventory's private count array, indexed by powerup ID; GetAmounts
    /// and EnsureAmounts check it for null before use.
    /// </summary>
    private static readonly FieldInfo PowerupsField = AccessTools.Field(typeof(PowerupInventory), "powerups");

    /// <summary>
    /// Raised after a powerup acquisition is confirmed, with the quantities
    /// before and after it.
    /// </summary>
    public static System.Action<Powerup, int, int> AcquisitionConfirmed { get; set; }

    public static int GetLocalQuantity(int powerupId)
    {
        var amounts = GetAmounts();
        // Returns -1 when the inventory or array is missing or the ID is outside the array;
        // callers treat a negative value as unknown.
        return amounts != null && powerupId >= 0 && powerupId < amounts.Length ? amounts[powerupId] : -1;
    }

    public static void ApplyConfirmedLocalGrant(int offerId, int powerupId, Vector3 chestPosition)
    {
        if (PowerupInventory.Instance == null || ItemManager.Instance == null
            || ItemManager.Instance.allPowerups == null
            || !ItemManager.Instance.allPowerups.TryGetValue(powerupId, out var powerup)
            || powerup == null)
        {
            MuckPackRuntime.LogWarning("Could not apply confirmed powerup reward " + offerId + " because local metadata for ID " + powerupId + " was unavailable.");
            return;
        }
        // Grows the array so that powerupId is a valid index before the increment.
        var amounts = EnsureAmounts(powerupId + 1);
        if (amounts == null)
        {
            MuckPackRuntime.LogWarning("Could not apply confirmed powerup reward " + offerId + " because the local powerup inventory was unavailable.");
            return;
        }

        var before = amounts[powerupId];
        // A count of 2 becomes 3, and 2 and 3 are later passed to AcquisitionConfirmed.
        amounts[powerupId] = before + 1;
        PowerupsField.SetValue(PowerupInventory.Instance, amounts);
        // Follows the vanilla pickup sequence of UI event, stats refresh, powerup bar, chat line,
        // effect and achievement, skipping each step whose singleton is absent.
        if (UiEvents.Instance != null)
            UiEvents.Instance.AddPowerup(powerup);
        PlayerStatus.Instance?.UpdateStats();
        if (PowerupUI.Instance != null)
            PowerupUI.Instance.AddPowerup(powerupId);
        if (ChatBox.Instance != null)
            ChatBox.Instance.SendMessage("Picked up <color=" + powerup.GetColorName() + ">(" + powerup.name + ")<color=white>");
        SpawnPickupEffect(powerup, chestPosition);
        AchievementManager.Instance?.PickupPowerup(powerup.name);
        if (GameManager.instance != null)
            GameManager.instance.powerupsPickedup = true;
        AcquisitionConfirmed?.Invoke(powerup, before, before + 1);
    }

    public static void ObserveVanillaAcquisition(int powerupId, int beforeQuantity, bool restoring)
    {
        // Read after the vanilla call has run, so it holds the new count.
        var afterQuantity = GetLocalQuantity(powerupId);
        if (!MuckPackPowerupRewardPolicy.ShouldEnqueueAcquisition(
                MuckPackRuntime.IsRebalancedActive(), beforeQuantity, afterQuantity, restoring)
            || ItemManager.Instance == null || ItemManager.Instance.allPowerups == null
            || !ItemManager.Instance.allPowerups.TryGetValue(powerupId, out var powerup)
            || powerup == null)
        {
            return;
        }
        AcquisitionConfirmed?.Invoke(powerup, beforeQuantity, afterQuantity);
    }

    /// <summary>
    /// Drops all subscribers.
    /// </summary>
    public static void Cleanup() => AcquisitionConfirmed = null;

    private static int[] EnsureAmounts(int minimumLength)
    {
        if (PowerupInventory.Instance == null || PowerupsField == null)
            return null;
        var amounts = GetAmounts();
        // Sizes the array to at least the number of known powerups; length 10 with minimum 12 and
        // 11 known powerups becomes a new 12-slot array holding the ten copied counts and two
        // zeros.
        var required = Mathf.Max(minimumLength, ItemManager.Instance?.allPowerups?.Count ?? 0);
        if (amounts != null && amounts.Length >= required)
            return amounts;
        var next = new int[required];
        if (amounts != null)
            System.Array.Copy(amounts, next, amounts.Length);
        // Installed on the inventory so that the returned array is the live one.
        PowerupsField.SetValue(PowerupInventory.Instance, next);
        return next;
    }

    private static int[] GetAmounts()
    {
        return PowerupInventory.Instance != null && PowerupsField != null
            ? PowerupsField.GetValue(PowerupInventory.Instance) as int[]
            : null;
    }

    // Recreates the pickup feedback of vanilla AddPowerup without adding a powerup.
    private static void SpawnPickupEffect(Powerup powerup, Vector3 position)
    {
        var fx = PowerupInventory.Instance != null ? PowerupInventory.Instance.powerupFx : null;
        if (fx == null) return;
        var effect = Object.Instantiate(fx, position, Quaternion.identity);
        var particles = effect.GetComponent<ParticleSystem>();
        if (particles == null) return;
        var main = particles.main;
        // Particle colour follows the powerup's outline colour; orange-tier powerups also replace
        // the sound list with the good-powerup clip.
        main.startColor = powerup.GetOutlineColor();
        if (powerup.tier == Powerup.PowerTier.Orange && PowerupInventory.Instance.goodPowerupSfx != null)
        {
            var sound = effect.GetComponent<RandomSfx>();
            if (sound != null)
            {
                sound.sounds = new[] { PowerupInventory.Instance.goodPowerupSfx };
                sound.Randomize(0f);
            }
        }
    }
}

/// <summary>
/// Vanilla patch points for choice chests and powerup acquisition tracking.
/// </summary>
[HarmonyPatch]
internal static class MuckPackPowerupRewardPatches
{
    public static void ConfigureBridges()
    {
        // Connects runtime callbacks to the UI and grant service; call this before any offers or
        // confirmations arrive.
        MuckPackPowerupRewardRuntime.LocalOfferReceived = MuckPackPowerupRewardUi.ShowOffer;
        MuckPackPowerupRewardRuntime.LocalRewardConfirmed = MuckPackPowerupGrantService.ApplyConfirmedLocalGrant;
        MuckPackPowerupRewardRuntime.LocalCleanup = MuckPackPowerupRewardUi.Cleanup;
        MuckPackPowerupGrantService.AcquisitionConfirmed = MuckPackPowerupRewardUi.EnqueueAcquisition;
    }

    [HarmonyPatch(typeof(LootContainerInteract), nameof(LootContainerInteract.ServerExecute))]
    [HarmonyPrefix]
    private static bool LootContainerServerExecutePrefix(LootContainerInteract __instance, int fromClient)
    {
        // Returning true lets vanilla ServerExecute run, which happens when the policy does not
        // select a choice chest or when opening the offer fails; vanilla is skipped once an offer
        // opens.
        if (__instance == null
            || !MuckPackPowerupRewardPolicy.ShouldUseChoiceChest(MuckPackRuntime.IsRebalancedActive(), __instance.price, false))
        {
            return true;
        }
        return !MuckPackPowerupRewardRuntime.TryOpenChestOffer(fromClient, __instance.white, __instance.blue, __instance.gold, __instance.transform.position);
    }

    [HarmonyPatch(typeof(LootContainerInteract), nameof(LootContainerInteract.Interact))]
    [HarmonyPrefix]
    private static bool LootContainerInteractPrefix()
    {
        // Blocks local chest interaction in Rebalanced mode while an offer is still pending.
        return !MuckPackRuntime.IsRebalancedActive() || !MuckPackPowerupRewardRuntime.HasPendingLocalOffer;
    }

    [HarmonyPatch(typeof(UseInventory), nameof(UseInventory.Use))]
    [HarmonyPrefix]
    private static bool UseInventoryUsePrefix()
    {
        // Suppresses item use while the reward UI asks for the primary action to be blocked.
        return !MuckPackPowerupRewardUi.ShouldBlockPrimaryAction;
    }

    // The quantity before the call is passed to the postfix through Harmony's
    // state argument.
    [HarmonyPatch(typeof(PowerupInventory), nameof(PowerupInventory.AddPowerup))]
    [HarmonyPrefix]
    private static void AddPowerupPrefix(int powerupId, ref AcquisitionState __state)
    {
        // __state stays null when Rebalanced is off or the count is unknown, and the postfix then
        // does nothing.
        if (!MuckPackRuntime.IsRebalancedActive())
            return;
        var before = MuckPackPowerupGrantService.GetLocalQuantity(powerupId);
        if (before < 0)
            return;
        __state = new AcquisitionState { PowerupId = powerupId, BeforeQuantity = before };
    }

    [HarmonyPatch(typeof(PowerupInventory), nameof(PowerupInventory.AddPowerup))]
    [HarmonyPostfix]
    private static void AddPowerupPostfix(AcquisitionState __state)
    {
        if (__state == null)
            return;
        // Vanilla pickups seen here are never marked as restoring.
        MuckPackPowerupGrantService.ObserveVanillaAcquisition(__state.PowerupId, __state.BeforeQuantity, false);
    }

    /// <summary>
    /// Carries the powerup ID and its pre-call count from the prefix to the postfix.
    /// </summary>
    internal sealed class AcquisitionState
    {
        public int PowerupId;
        public int BeforeQuantity;
    }
}
