/*
 * Remembers up to eight rejected targets per instance for DelaySeconds game seconds so they are
 * not retried at once. Reject records or refreshes a target, Remaining reports how long it is
 * still held back, and the Clear methods lift the hold for one target or for all. The entry array
 * is allocated on the first Reject.
 */
using System;
using System.Collections.Generic;

namespace TorviTor.Core
{
    /// <summary>Per-owner retry debounce for rejected targets, bounded to eight entries.</summary>
    public sealed class HazardTargetRetries<T> where T : struct
    {
        public const double DelaySeconds = 3.0;
        private Entry[] entries;

        private struct Entry { public T Target; public double Until; }

        public static bool WithinNativeReach(float distance, float targetRadius, float attackRange)
        {
            // Compares the attack range against the gap to the target's edge. Distance 5, radius 1
            // and range 4.5 give 4 < 4.5, so the target is in reach; a range of zero or less is
            // never in reach.
            return attackRange > 0f && distance - targetRadius < attackRange;
        }

        public double Remaining(T target, double now)
        {
            if (entries != null)
                foreach (var entry in entries)
                    if (entry.Until > now && EqualityComparer<T>.Default.Equals(entry.Target, target))
                        return entry.Until - now;
            return 0.0;
        }

        public void Reject(T target, double now)
        {
            if (entries == null) entries = new Entry[8];
            int slot = 0;
            for (int i = 0; i < entries.Length; ++i)
            {
                if (EqualityComparer<T>.Default.Equals(entries[i].Target, target)) { slot = i; break; }
                // If the target has no entry, the slot that expires soonest is overwritten. This
                // picks never-used slots (Until 0) or expired ones before live ones.
                if (entries[i].Until < entries[slot].Until) slot = i;
            }
            entries[slot] = new Entry { Target = target, Until = now + DelaySeconds };
        }

        public void Clear(T target)
        {
            if (entries == null) return;
            for (int i = 0; i < entries.Length; ++i)
                if (EqualityComparer<T>.Default.Equals(entries[i].Target, target))
                { entries[i] = default(Entry); return; }
        }

        public void Clear() { entries = null; }
    }
}
