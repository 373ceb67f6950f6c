/*
 * Runs a debug start of the Other Muck voyage from the host. It checks the start policy, gives
 * each connected player a distinct test profile, restores that profile's powerups on the server,
 * and then waits for each player to confirm that it applied the matching kit locally. The host
 * applies its own profile directly and acknowledges itself, while remote clients receive a packet,
 * apply it through ApplyAssignedProfileFromNetwork and answer into Acknowledge. All state is
 * static and shared by these paths, and a generation number ties each acknowledgement to one
 * attempt. Once every assignment is acknowledged the clock moves to day 17 and the voyage begins,
 * while any failure or the ten-second timeout checked in Update aborts the attempt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TheOtherMuck;
using UnityEngine;

namespace MuckExpansionPack;

internal static class MuckPackOtherMuckTestStartRuntime
{
    /// <summary>
    /// Maps client ID to profile ID for the current attempt; its keys are the players that must
    /// acknowledge before travel.
    /// </summary>
    private static readonly Dictionary<int, int> PendingAssignments = new();
    /// <summary>
    /// Holds clients whose successful acknowledgement was accepted for the current attempt; as a
    /// set, repeated acknowledgements count once.
    /// </summary>
    private static readonly HashSet<int> AcknowledgedClients = [];
    /// <summary>
    /// ResetSession does not clear this counter, so each attempt gets a new generation even across
    /// sessions.
    /// </summary>
    private static int nextGeneration;
    private static int pendingGeneration;
    /// <summary>
    /// Unscaled-time deadline that Update compares against.
    /// </summary>
    private static float expiresAt;
    private static bool pending;
    private static bool anyFailure;
    private static Action<string> logInfo = _ => { };
    private static Action<string> logWarning = _ => { };
    /// <summary>
    /// Client-side record of the last profile applied successfully, used to recognise a repeated
    /// assignment packet; -1 means none.
    /// </summary>
    private static int lastAppliedGeneration;
    private static int lastAppliedProfile = -1;

    public static bool IsPending => pending;

    public static void Configure(Action<string> info, Action<string> warning)
    {
        // Null delegates become no-ops, so later log calls need no null check.
        logInfo = info ?? (_ => { });
        logWarning = warning ?? (_ => { });
        // Starts from the hotkey always count as debug-enabled.
        MuckPackDebugHotkeys.StartOtherMuckPresetTest = () => TryStart(true);
    }

    public static bool TryStart(bool debugEnabled)
    {
        var host = LocalClient.instance != null && LocalClient.serverOwner;
        var clientIds = GetActiveClientIds();
        if (!MuckPackOtherMuckTestStartPolicy.CanStart(
                debugEnabled,
                host,
                MuckPackRuntime.IsRebalancedActive(),
                TheOtherMuckRuntime.State == TheOtherMuckState.Inactive,
                pending,
                clientIds.Length))
        {
            logWarning("Other Muck test start requires a Rebalanced host game, inactive expansion state, and one to three connected players.");
            return false;
        }

        // Wraps from int.MaxValue back to 1 instead of overflowing, so a generation is never zero
        // or negative, which the receiving side rejects.
        nextGeneration = nextGeneration == int.MaxValue ? 1 : nextGeneration + 1;
        pendingGeneration = nextGeneration;
        var seed = Environment.TickCount ^ pendingGeneration;
        foreach (var id in clientIds)
            seed = unchecked((seed * 397) ^ id);
        var assignments = MuckPackOtherMuckTestStartPolicy.AssignProfiles(clientIds, seed);
        // Returns before any state is touched, so a failed assignment leaves no attempt pending.
        if (assignments.Count != clientIds.Length)
        {
            logWarning("Other Muck test start could not create distinct player profiles.");
            return false;
        }

        PendingAssignments.Clear();
        AcknowledgedClients.Clear();
        foreach (var assignment in assignments)
            PendingAssignments[assignment.ClientId] = assignment.ProfileId;
        // Set before the loop because the host's own acknowledgement inside it is ignored unless
        // an attempt is pending.
        pending = true;
        anyFailure = false;
        // Unscaled time keeps the ten-second window running even if the game's time scale changes.
        expiresAt = Time.unscaledTime + 10f;
        var host2 = LocalClient.instance.myId;
        var powerupGate = new MuckPackPowerupRestoreGate();
        foreach (var assignment in assignments)
        {
            var profile = MuckPackOtherMuckTestStartPolicy.GetProfile(assignment.ProfileId);
            // A missing profile, server client, player or item data, or a refused powerup restore
            // aborts the whole attempt.
            if (profile == null
                || Server.clients == null
                || !Server.clients.TryGetValue(assignment.ClientId, out var client)
                || client?.player == null
                || ItemManager.Instance == null
                || !powerupGate.TryRestore(
                    client.player,
                    ref client.player.powerups,
                    profile.Powerups.Select(powerup => new MuckPackPowerupCheckpoint { Name = powerup.Name, Amount = powerup.Amount }),
                    ItemManager.Instance.stringToPowerupId))
            {
                Abort("Could not prepare authoritative test-profile powerups.");
                return false;
            }

            logInfo("Other Muck test profile assignment: client=" + assignment.ClientId + ", profile=" + profile.Name + " (" + profile.TotalPowerupStacks + " stacks).");
            // The host applies and acknowledges itself synchronously; remote clients answer later
            // through the network acknowledgement path.
            if (assignment.ClientId == host2)
            {
                var applied = TryApplyProfile(assignment.ProfileId, out var failure);
                Acknowledge(host2, MuckPackOtherMuckTestStartPolicy.EncodeAcknowledgement(pendingGeneration, assignment.ProfileId, applied), failure);
            }
            else
            {
                MuckPackMultiplayerPatches.SendDebugOtherMuckTestPreset(assignment.ClientId, assignment.ProfileId, pendingGeneration);
            }
        }
        TryComplete();
        // Reports success while clients are still awaited or once the voyage has started; after an
        // abort it returns false unless the expansion state has left Inactive.
        return pending || TheOtherMuckRuntime.State != TheOtherMuckState.Inactive;
    }

    public static void ApplyAssignedProfileFromNetwork(int targetClientId, int profileId, int generation)
    {
        // Only the targeted client acts, and a generation of 0 or less is never valid because the
        // host's counter skips it.
        if (LocalClient.instance == null
            || LocalClient.instance.myId != targetClientId
            || generation <= 0)
        {
            return;
        }

        bool applied;
        string failure = string.Empty;
        // A repeated packet for the generation and profile already applied is acknowledged as
        // success without applying the kit again.
        if (generation == lastAppliedGeneration && profileId == lastAppliedProfile)
        {
            applied = true;
        }
        else
        {
            // Older generations are dropped with no acknowledgement.
            if (generation < lastAppliedGeneration)
                return;
            applied = TryApplyProfile(profileId, out failure);
            // Only a successful apply is recorded, so a failed one is attempted again if the same
            // packet arrives.
            if (applied)
            {
                lastAppliedGeneration = generation;
                lastAppliedProfile = profileId;
            }
        }

        MuckPackMultiplayerPatches.SendDebugOtherMuckTestPresetAcknowledgement(
            MuckPackOtherMuckTestStartPolicy.EncodeAcknowledgement(generation, profileId, applied));
        if (!applied)
            logWarning("Could not apply remote Other Muck test profile: " + failure);
    }

    public static void Acknowledge(int clientId, int payload, string failure = "")
    {
        // Acknowledgements outside an attempt, or ones that fail to decode, are ignored silently.
        if (!pending || !MuckPackOtherMuckTestStartPolicy.TryDecodeAcknowledgement(payload, out var generation, out var profileId, out var success))
            return;
        // Ignores clients without an assignment in this attempt and payloads that the policy
        // rejects for their generation or profile.
        if (!PendingAssignments.TryGetValue(clientId, out var assignedProfile)
            || !MuckPackOtherMuckTestStartPolicy.ShouldAcceptAcknowledgement(pendingGeneration, generation, assignedProfile, profileId, pending))
            return;
        // One failed client aborts the attempt for everyone.
        if (!success)
        {
            anyFailure = true;
            Abort("Client " + clientId + " failed to apply its test profile" + (string.IsNullOrWhiteSpace(failure) ? "." : ": " + failure));
            return;
        }
        AcknowledgedClients.Add(clientId);
        logInfo("Other Muck test profile acknowledged by client " + clientId + ".");
        TryComplete();
    }

    public static void Update()
    {
        // Only the host tracks the timeout.
        if (!pending || LocalClient.instance == null || !LocalClient.serverOwner)
            return;
        if (Time.unscaledTime >= expiresAt)
        {
            // Lists unacknowledged client IDs in ascending order for the warning; clients 5 and 3
            // appear as "3, 5".
            var missing = PendingAssignments.Keys.Where(clientId => !AcknowledgedClients.Contains(clientId)).OrderBy(clientId => clientId).ToArray();
            Abort("Other Muck test start timed out waiting for clients: " + string.Join(", ", missing.Select(value => value.ToString()).ToArray()) + ".");
        }
    }

    public static void ResetSession()
    {
        // Also clears the client-side duplicate record, but leaves nextGeneration untouched.
        pending = false;
        anyFailure = false;
        pendingGeneration = 0;
        expiresAt = 0f;
        PendingAssignments.Clear();
        AcknowledgedClients.Clear();
        lastAppliedGeneration = 0;
        lastAppliedProfile = -1;
    }

    private static bool TryApplyProfile(int profileId, out string failure)
    {
        failure = string.Empty;
        var profile = MuckPackOtherMuckTestStartPolicy.GetProfile(profileId);
        if (profile == null)
        {
            failure = "Unknown profile ID " + profileId + ".";
            return false;
        }
        // Slots start empty and are filled below, and the profile's powerups are copied into new
        // checkpoint entries.
        var checkpoint = new MuckPackPlayerCheckpoint
        {
            Hp = 100000f,
            Stamina = 100000f,
            Hunger = 100000f,
            DraculaStacks = 0,
            IsNewPlayer = false,
            Slots = [],
            Powerups = profile.Powerups.Select(powerup => new MuckPackPowerupCheckpoint { Name = powerup.Name, Amount = powerup.Amount }).ToList()
        };
        // Each armor item needs a matching equipment cell; a single unresolved item fails the
        // whole profile.
        for (var index = 0; index < MuckPackOtherMuckTestStartPolicy.ArmorItems.Length; index++)
        {
            var itemName = MuckPackOtherMuckTestStartPolicy.ArmorItems[index];
            var cell = ResolveArmorCellIndex(itemName);
            if (cell < 0)
            {
                failure = "Could not resolve an equipment slot for " + itemName + ".";
                return false;
            }
            checkpoint.Slots.Add(Slot("armor", cell, itemName, 1));
        }
        for (var index = 0; index < MuckPackOtherMuckTestStartPolicy.HotbarItems.Length; index++)
            checkpoint.Slots.Add(Slot("hotbar", index, MuckPackOtherMuckTestStartPolicy.HotbarItems[index], 1));
        // The soup takes the first hotbar index after the listed items, with a stack of 20; with
        // three hotbar items it lands at index 3.
        checkpoint.Slots.Add(Slot("hotbar", MuckPackOtherMuckTestStartPolicy.HotbarItems.Length, "Weird Soup", 20));
        return MuckPackCheckpointRuntime.TryApplyLocalDebugPreset(checkpoint, out failure);
    }

    private static int ResolveArmorCellIndex(string itemName)
    {
        var item = ItemManager.Instance != null ? ItemManager.Instance.GetItemByName(itemName) : null;
        var cells = InventoryUI.Instance != null ? InventoryUI.Instance.armorCells : null;
        if (item == null || cells == null)
            return -1;
        // Returns the first armor cell whose tags contain the item's tag, or -1 when the item, the
        // inventory UI or a matching cell is absent.
        for (var index = 0; index < cells.Length; index++)
        {
            var cell = cells[index];
            if (cell?.tags != null && cell.tags.Contains(item.tag))
                return index;
        }
        return -1;
    }

    /// <summary>
    /// Only pack items get a catalog key; vanilla items get an empty key.
    /// </summary>
    private static MuckPackSlotCheckpoint Slot(string area, int index, string itemName, int amount) =>
        new()
        {
            Area = area,
            Index = index,
            ItemName = itemName,
            ItemKey = MuckPackItemCatalog.IsPackItem(itemName) ? MuckPackItemCatalog.GetCanonicalKey(itemName) : string.Empty,
            Amount = amount
        };

    private static int[] GetActiveClientIds()
    {
        if (GameManager.players == null)
            return Array.Empty<int>();
        // Skips null and disconnected players; sorting gives a stable order for the seed mix and
        // for profile assignment.
        return GameManager.players
            .Where(entry => entry.Value != null && !entry.Value.disconnected)
            .Select(entry => entry.Key)
            .Distinct()
            .OrderBy(clientId => clientId)
            .ToArray();
    }

    private static void TryComplete()
    {
        // Proceeds only once the policy reports every assigned client acknowledged with no
        // failure.
        if (!pending || !MuckPackOtherMuckTestStartPolicy.IsReadyToTravel(PendingAssignments.Keys, AcknowledgedClients, anyFailure))
            return;
        // Cleared before travel starts, so a later acknowledgement cannot start the voyage a
        // second time.
        pending = false;
        if (!MuckPackCheckpointRuntime.TrySetVanillaDayForDebug(17, 0.25f, out var clockFailure))
        {
            Abort("Could not set the day-17 test clock: " + clockFailure);
            return;
        }
        logInfo("All Other Muck test profiles were acknowledged. Starting day-17 voyage.");
        if (!TheOtherMuckRuntime.DebugBeginVoyageWithoutCheckpoint())
            Abort("Could not begin the debug voyage from the inactive expansion state.");
    }

    private static void Abort(string reason)
    {
        // Ends the attempt and marks it failed; later acknowledgements are then ignored because
        // pending is false.
        pending = false;
        anyFailure = true;
        logWarning(reason);
    }
}
