/*
 * Decides when an attempt to reach a food item should give up, and remembers given-up ids for
 * RetryDelay game seconds so they are skipped. Observe and ObserveDeferred are called repeatedly
 * with the current item and game time. They track one active attempt at a time, and on NoRoute,
 * NoProgress or TimeLimit they call Block, which also ends the attempt. Block, IsBlocked, Observe
 * and ObserveDeferred first pass the time through CheckClock, so a clock that moves backwards
 * drops the attempt and every block.
 */
using System.Collections.Generic;

namespace TorviTor.Core
{
    /// <summary>Bounded failed-route memory in game seconds. No logging or engine access.</summary>
    public sealed class FoodAttemptPolicy
    {
        public double ProgressTimeout { get; set; } = 8.0;
        public double AttemptTimeout { get; set; } = 30.0;
        public double RetryDelay { get; set; } = 45.0;
        public float ProgressMeters { get; set; } = 0.4f;

        /// <summary>
        /// Maps an item id to the game time its block ends. Block caps it at 32 entries, and
        /// IsBlocked removes an expired entry only when it looks that entry up.
        /// </summary>
        private readonly Dictionary<int, double> blockedUntil = new Dictionary<int, double>();
        private bool active;
        private int target;
        private float bestRemaining;
        private double startedAt;
        private double progressAt;
        private double lastNow;

        public void ResetAttempt() { active = false; }

        public void ClearBlock(int id) { blockedUntil.Remove(id); }

        public bool IsBlocked(int id, double now)
        {
            CheckClock(now);
            double until;
            if (!blockedUntil.TryGetValue(id, out until)) return false;
            if (now < until) return true;
            blockedUntil.Remove(id);
            return false;
        }

        public void Block(int id, double now)
        {
            CheckClock(now);
            if (!Numbers.IsFinite(now)) return;
            const int Max = 32;
            // When the map is full and the id is new, the entry with the earliest expiry is
            // evicted to make room. Re-blocking an id already present only moves its expiry.
            if (blockedUntil.Count >= Max && !blockedUntil.ContainsKey(id))
            {
                int expired = 0; double oldest = double.MaxValue;
                foreach (var pair in blockedUntil)
                    if (pair.Value < oldest) { expired = pair.Key; oldest = pair.Value; }
                blockedUntil.Remove(expired);
            }
            blockedUntil[id] = now + RetryDelay;
            // Blocking the tracked target ends the attempt, so a later Observe for it starts fresh
            // once the block expires.
            if (active && target == id) ResetAttempt();
        }

        public FoodAttemptResult Observe(int id, double now, float remainingRoute, bool routeAvailable)
        {
            CheckClock(now);
            if (IsBlocked(id, now)) return FoodAttemptResult.Blocked;
            // A missing route or a negative or non-finite distance blocks the id and ends any
            // attempt on it. With a non-finite clock, Block stores nothing.
            if (!routeAvailable || !Numbers.IsNonNegativeFinite(remainingRoute) || !Numbers.IsFinite(now))
            {
                Block(id, now);
                return FoodAttemptResult.NoRoute;
            }
            if (!active)
            {
                active = true; target = id; bestRemaining = remainingRoute; startedAt = progressAt = now;
                return FoodAttemptResult.Continue;
            }
            // Switching to another item restarts the progress baseline but keeps startedAt, so
            // AttemptTimeout still counts from when the attempt first became active.
            if (target != id)
            {
                target = id; bestRemaining = remainingRoute; progressAt = now;
            }
            // Progress needs the route to shrink by at least ProgressMeters below the best seen.
            // With the default 0.4, a best of 10 is beaten by 9.5 but not by 9.8.
            if (remainingRoute <= bestRemaining - ProgressMeters) { bestRemaining = remainingRoute; progressAt = now; }
            // TimeLimit wins over NoProgress when both apply. With the defaults, an attempt begun
            // at 100 hits TimeLimit at 130 even if progress was made at 129.
            FoodAttemptResult r = now - startedAt >= AttemptTimeout ? FoodAttemptResult.TimeLimit
                : (now - progressAt >= ProgressTimeout ? FoodAttemptResult.NoProgress : FoodAttemptResult.Continue);
            if (r != FoodAttemptResult.Continue) Block(id, now);
            return r;
        }

        public FoodAttemptResult ObserveDeferred(int id, double now)
        {
            CheckClock(now);
            if (IsBlocked(id, now)) return FoodAttemptResult.Blocked;
            if (!Numbers.IsFinite(now)) return FoodAttemptResult.NoRoute;
            if (!active || target != id)
            {
                if (!active) startedAt = now;
                active = true; target = id;
                // Used when no route length is known. The infinite best means the next Observe for
                // this id with any finite distance counts as progress and sets a real baseline.
                bestRemaining = float.PositiveInfinity; progressAt = now;
            }
            if (now - startedAt >= AttemptTimeout)
            {
                Block(id, now); return FoodAttemptResult.TimeLimit;
            }
            return FoodAttemptResult.Continue;
        }

        private void CheckClock(double now)
        {
            if (!Numbers.IsFinite(now)) { ResetAttempt(); return; }
            // A backwards clock makes every stored expiry time unreliable, so the attempt and all
            // blocks are dropped.
            if (now < lastNow)
            {
                ResetAttempt();
                blockedUntil.Clear();
            }
            lastNow = now;
        }
    }
}
