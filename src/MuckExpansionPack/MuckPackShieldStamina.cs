/*
 * Tracks each player's shield stamina by combining stamina samples, numbered by sequence, with
 * impact costs that are charged at once and kept pending until a sample acknowledges them. All
 * methods share one dictionary keyed by Steam ID. Debit records impacts, Accept or
 * AcceptWhileHolding folds in samples and drops acknowledged impacts, and Read drains the value
 * for the time elapsed, returning it only while the latest sample is fresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using UnityEngine;

namespace MuckExpansionPack
{
    public sealed class MuckPackShieldStaminaLedger
    {
        private sealed class Entry
        {
            public int SampleSequence;
            public int ImpactSequence;
            public int AcknowledgedImpact;
            public float Stamina;
            public float UpdatedAt;
            public float SampledAt;
            /// <summary>
            /// Costs of impacts not yet acknowledged by a sample, keyed by impact sequence.
            /// </summary>
            public readonly Dictionary<int, float> Pending = new Dictionary<int, float>();
        }

        private readonly Dictionary<ulong, Entry> entries = new Dictionary<ulong, Entry>();

        public bool Accept(ulong steamId, int sequence, int acknowledgedImpact, float stamina, float now) =>
            AcceptCore(steamId, sequence, acknowledgedImpact, stamina, now, 0f);

        public bool AcceptWhileHolding(ulong steamId, int sequence, int acknowledgedImpact, float stamina,
            float now, float holdDrain) =>
            AcceptCore(steamId, sequence, acknowledgedImpact, stamina, now, holdDrain);

        private bool AcceptCore(ulong steamId, int sequence, int acknowledgedImpact, float stamina, float now,
            float holdDrain)
        {
            if (steamId == 0 || sequence <= 0 || !Finite(stamina) || stamina < 0f || stamina > 100f ||
                !Finite(now) || !Finite(holdDrain) || holdDrain < 0f)
                return false;
            // A new entry is stored only if the sample passes every check, so rejected samples for
            // unknown players leave no trace.
            if (!entries.TryGetValue(steamId, out Entry entry)) entry = new Entry();
            // Rejects replayed or out-of-order samples, acknowledgements that move backwards or
            // point past the last debited impact, and time that runs backwards.
            if (sequence <= entry.SampleSequence || acknowledgedImpact < entry.AcknowledgedImpact ||
                acknowledgedImpact > entry.ImpactSequence || now < entry.UpdatedAt)
                return false;
            foreach (int key in entry.Pending.Keys.Where(key => key <= acknowledgedImpact).ToArray())
                entry.Pending.Remove(key);
            // The sample does not yet reflect pending impacts, so their costs are subtracted. For
            // example, a sample of 60 with 10 still pending gives 50.
            float authoritative =
                Math.Max(0f, stamina - entry.Pending.Values.Sum());
            // While holding, the lower of the sample and the locally drained value wins. For
            // example, 50 at t=10 with a drain of 5 per second, sampled as 48 at t=11, gives 45.
            // The first sample is taken as it is.
            entry.Stamina = holdDrain <= 0f || entry.SampleSequence <= 0
                ? authoritative
                : Math.Min(authoritative, Math.Max(0f,
                    entry.Stamina - holdDrain * (now - entry.UpdatedAt)));
            entry.SampleSequence = sequence;
            entry.AcknowledgedImpact = acknowledgedImpact;
            entry.UpdatedAt = entry.SampledAt = now;
            entries[steamId] = entry;
            return true;
        }

        public float Read(ulong steamId, float now, float holdDrain)
        {
            // Returns 0 for unknown players, time that runs backwards, or a latest sample more
            // than one second old.
            if (!entries.TryGetValue(steamId, out Entry entry) || !Finite(now) || now < entry.UpdatedAt ||
                now - entry.SampledAt > 1f || !Finite(holdDrain) || holdDrain < 0f) return 0f;
            entry.Stamina = Math.Max(0f, entry.Stamina - holdDrain * (now - entry.UpdatedAt));
            entry.UpdatedAt = now;
            return entry.Stamina;
        }

        public bool Debit(ulong steamId, int impactSequence, float cost)
        {
            if (steamId == 0 || !Finite(cost) || cost < 0f) return false;
            if (!entries.TryGetValue(steamId, out Entry entry)) entry = new Entry();
            // Impact sequences must strictly increase, so a duplicated or replayed impact is not
            // charged twice.
            if (impactSequence <= entry.ImpactSequence) return false;
            entry.ImpactSequence = impactSequence;
            entry.Pending[impactSequence] = cost;
            entry.Stamina = Math.Max(0f, entry.Stamina - cost);
            entries[steamId] = entry;
            return true;
        }

        public void Remove(ulong steamId) => entries.Remove(steamId);

        public void Clear() => entries.Clear();

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
