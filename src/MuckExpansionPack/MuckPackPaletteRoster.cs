/*
 * Tracks which identity holds each palette slot. An update is accepted only if its epoch is
 * current or newer and its revision beats both the identity's and the slot's last accepted
 * revision.
 */
using System;
using System.Collections.Generic;

namespace MuckExpansionPack;

/// <summary>
/// Revision-aware roster for palette slot synchronization. Higher revisions replace both the
/// identity and the slot entries.
/// </summary>
public sealed class MuckPackPaletteRoster
{
    private readonly Dictionary<ulong, int> revisions = [];
    private readonly Dictionary<int, int> slotRevisions = [];
    private int latestRevision;
    public long Epoch { get; private set; }
    public readonly Dictionary<int, ulong> Slots = [];

    /// <summary>Adopts a newer session epoch and discards the obsolete roster.</summary>
    public bool Begin(long epoch)
    {
        // A non-positive or older epoch is refused; a newer one clears all state first, and the
        // same epoch is accepted unchanged.
        if (epoch <= 0 || epoch < Epoch)
        {
            return false;
        }

        if (epoch > Epoch)
        {
            Reset();
            Epoch = epoch;
        }

        return true;
    }

    public bool Accept(long epoch, int revision, int slot, ulong identity)
    {
        if (epoch <= 0 || epoch < Epoch || identity == 0 || revision <= 0)
        {
            return false;
        }

        _ = Begin(epoch);
        if (revisions.TryGetValue(identity, out int acceptedIdentityRevision) && revision <= acceptedIdentityRevision)
        {
            return false;
        }

        if (slot >= 0 && slotRevisions.TryGetValue(slot, out int acceptedSlotRevision) && revision <= acceptedSlotRevision)
        {
            return false;
        }

        // Keys are copied because entries are removed during the loop, which keeps each identity
        // in at most one slot; a negative slot only records the revision and leaves the identity
        // unslotted.
        foreach (int occupied in new List<int>(Slots.Keys))
        {
            if (Slots[occupied] == identity && occupied != slot)
            {
                _ = Slots.Remove(occupied);
            }
        }

        revisions[identity] = revision;
        if (slot >= 0)
        {
            Slots[slot] = identity;
            slotRevisions[slot] = revision;
        }

        latestRevision = Math.Max(latestRevision, revision);
        return true;
    }

    public void Remove(ulong identity)
    {
        // Stamps the identity and its freed slots with the highest revision seen, so a later
        // update must exceed it: with latest 5, revision 5 is refused and 6 is accepted.
        revisions[identity] = latestRevision;
        foreach (int occupied in new List<int>(Slots.Keys))
        {
            if (Slots[occupied] == identity)
            {
                _ = Slots.Remove(occupied);
                slotRevisions[occupied] = latestRevision;
            }
        }
    }

    public void Reset()
    {
        revisions.Clear();
        Slots.Clear();
        slotRevisions.Clear();
        latestRevision = 0;
        Epoch = 0;
    }
}
