/*
 * Keeps presentation data for displaying remote players. A state object holds canonical hand item
 * keys, a full-dragon-armor flag and shield blocking, and null keys are stored as empty strings.
 * The policy builds these states and reports when one differs from the previous state. The
 * registry refuses any sequence number that is not newer than the last one accepted for the same
 * Steam ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MuckExpansionPack;

/// <summary>
/// Rejects stale state and decides when presentation needs to be reapplied.
/// </summary>
public sealed class MuckPackPlayerPresentationSequenceRegistry
{
    private readonly Dictionary<ulong, long> sequences = new();

    public bool TryAccept(ulong steamId, long sequence)
    {
        // A player with no entry counts as last sequence 0, so the first accepted sequence must be
        // at least 1; after 5 is accepted, 5 or 4 is refused and 6 is kept.
        var last = sequences.TryGetValue(steamId, out var value) ? value : 0L;
        // The same ID is passed as both expected and received, so apart from ordering this check
        // refuses only Steam ID 0.
        if (!MuckPackPlayerPresentationPolicy.ShouldApplyState(steamId, steamId, last, sequence))
            return false;

        sequences[steamId] = sequence;
        return true;
    }

    public void Remove(ulong steamId) => sequences.Remove(steamId);

    public void Clear() => sequences.Clear();
}

public sealed class MuckPackPlayerPresentationState
{
    public MuckPackPlayerPresentationState(ulong steamId, string offhandKey, string mainhandKey, bool fullDragonSet, bool shieldBlocking = false)
    {
        SteamId = steamId;
        OffhandKey = offhandKey ?? string.Empty;
        MainhandKey = mainhandKey ?? string.Empty;
        FullDragonSet = fullDragonSet;
        ShieldBlocking = shieldBlocking;
    }

    public ulong SteamId { get; }
    public string OffhandKey { get; }
    public string MainhandKey { get; }
    public bool FullDragonSet { get; }
    public bool ShieldBlocking { get; }
}

public static class MuckPackPlayerPresentationPolicy
{
    private static readonly HashSet<string> DragonArmorNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Dragon Helmet",
        "Dragon Chestplate",
        "Dragon Pants",
        "Dragon Boots"
    };

    public static MuckPackPlayerPresentationState CreateState(ulong steamId, string offhandNameOrKey, string mainhandNameOrKey, IEnumerable<string> armorNames, bool shieldBlocking = false)
    {
        return new MuckPackPlayerPresentationState(
            steamId,
            Canonicalize(offhandNameOrKey),
            Canonicalize(mainhandNameOrKey),
            IsFullDragonSet(armorNames),
            shieldBlocking);
    }

    public static bool ShouldApplyState(ulong expectedSteamId, ulong receivedSteamId, long lastSequence, long receivedSequence)
    {
        return expectedSteamId != 0UL && expectedSteamId == receivedSteamId && receivedSequence > lastSequence;
    }

    public static bool HasAppearanceChanged(
        MuckPackPlayerPresentationState previous,
        MuckPackPlayerPresentationState current)
    {
        // The same reference, including both being null, means no change; exactly one null side
        // counts as a change.
        if (ReferenceEquals(previous, current))
            return false;
        if (previous == null || current == null)
            return true;
        return previous.SteamId != current.SteamId
            || !string.Equals(previous.OffhandKey, current.OffhandKey, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(previous.MainhandKey, current.MainhandKey, StringComparison.OrdinalIgnoreCase)
            || previous.FullDragonSet != current.FullDragonSet
            || previous.ShieldBlocking != current.ShieldBlocking;
    }

    public static bool IsFullDragonSet(IEnumerable<string> armorNames)
    {
        if (armorNames == null)
            return false;
        // Blank names are dropped and the rest trimmed, and duplicates collapse; the set must
        // equal the four dragon pieces exactly, so any other armor name makes the result false.
        var names = armorNames.Where(name => !string.IsNullOrWhiteSpace(name)).Select(name => name.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return names.SetEquals(DragonArmorNames);
    }

    private static string Canonicalize(string nameOrKey)
    {
        // Blank input becomes empty; anything else is converted to the item catalog's canonical
        // key.
        return string.IsNullOrWhiteSpace(nameOrKey) ? string.Empty : MuckPackItemCatalog.GetCanonicalKey(nameOrKey);
    }
}
