/*
 * Holds three engine-independent helpers for dagger attacks. The first collects a source hierarchy
 * breadth-first, skipping one excluded node. The second accepts a presentation cue only for hand 0
 * or 1, a swing time of 80 to 10000, and the current equipment sequence. The third alternates left
 * and right swings. A caller starts a swing with TryStart, may arm a fallback with
 * ScheduleHitFallback, polls TryGetDueHit, and ends with TryConsumeHit or Cancel.
 */
using System;
using System.Collections.Generic;

namespace MuckExpansionPack
{
    // Breadth-first snapshot of a dagger source hierarchy, bounded in size.
    public static class MuckPackDaggerHierarchyPolicy
    {
        /// <summary>
        /// Null nodes and any node equal to excluded are skipped before their children are read, so
        /// excluding a node drops its whole subtree. Reaching one node twice, whether by a cycle or
        /// a shared child, throws. So does collecting more than 4096 distinct nodes.
        /// </summary>
        public static List<T> Snapshot<T>(T root, T excluded, Func<T, IEnumerable<T>> children) where T : class
        {
            var result = new List<T>();
            var pending = new Queue<T>();
            var visited = new HashSet<T>();
            pending.Enqueue(root);
            while (pending.Count > 0)
            {
                T item = pending.Dequeue();
                if (item == null || EqualityComparer<T>.Default.Equals(item, excluded)) continue;
                if (!visited.Add(item) || visited.Count > 4096)
                    throw new InvalidOperationException("Invalid or oversized dagger source hierarchy.");
                result.Add(item);
                foreach (var child in children(item)) pending.Enqueue(child);
            }
            return result;
        }
    }

    // Presentation cues must name a known hand, a bounded swing time and the
    // current equipment generation.
    public static class MuckPackDaggerPresentationPolicy
    {
        public static bool IsValidCue(int hand, int milliseconds, long equipmentSequence, long currentSequence)
        {
            return (hand == 0 ||
                    hand == 1) &&
                milliseconds >= 80 && milliseconds <= 10000 &&
                equipmentSequence > 0 && equipmentSequence == currentSequence;
        }
    }

    // Left/right repeats alternate only under one serialized scheduler. `when`
    // is in seconds.
    public sealed class MuckPackDaggerSequence
    {
        private float readyAt;
        private float hitFallbackAt = float.PositiveInfinity;
        private bool nextLeft;
        private bool activeLeft;
        private bool pendingHit;

        public void ScheduleHitFallback(float when)
        {
            // Invalid numerics cannot produce an early, uncancellable damage release.
            if (pendingHit && !float.IsNaN(when) && !float.IsInfinity(when)) hitFallbackAt = when;
        }
        public bool TryGetDueHit(float now, out bool left)
        {
            left = activeLeft;
            return pendingHit && !float.IsNaN(now) && !float.IsInfinity(now) && now >= hitFallbackAt;
        }

        /// <summary>
        /// A start succeeds only once now reaches readyAt. The next start is held off by at least
        /// 0.08, so interval 0.02 at now 5.0 gives readyAt 5.08. Each start flips the hand, arms a
        /// pending hit and clears any earlier fallback time.
        /// </summary>
        public bool TryStart(float now, float interval, out bool left)
        {
            left = nextLeft;
            if (now < readyAt) return false;
            readyAt = now + Math.Max(0.08f, interval);
            activeLeft = left;
            nextLeft = !left;
            pendingHit = true;
            hitFallbackAt = float.PositiveInfinity;
            return true;
        }

        public bool TryConsumeHit(bool left)
        {
            // Only the hand of the current swing can consume its hit, and only once.
            if (!pendingHit || left != activeLeft) return false;
            pendingHit = false;
            return true;
        }

        public void Cancel()
        {
            pendingHit = false;
            nextLeft = false;
        }
    }
}
