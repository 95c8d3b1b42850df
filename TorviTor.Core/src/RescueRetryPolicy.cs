/*
 * Doubles the base delay for each failure after the first and stops at the maximum. With base 15
 * and maximum 100, failures 1 to 4 give 15, 30, 60, then 100, because a delay at or above half the
 * maximum jumps straight to it. A bad base falls back to 15, and a bad maximum falls back to the
 * base.
 */
using System;

namespace TorviTor.Core
{
    /// <summary>Backoff in game seconds; deterministic and immune to wall-clock changes.</summary>
    public static class RescueRetryPolicy
    {
        public static double DelaySeconds(int consecutiveFailures, double baseSeconds,
            double maximumSeconds)
        {
            if (!Numbers.IsFinite(baseSeconds) || baseSeconds <= 0.0) baseSeconds = 15.0;
            if (!Numbers.IsFinite(maximumSeconds) || maximumSeconds < baseSeconds) maximumSeconds = baseSeconds;
            double delay = baseSeconds;
            for (int i = 1; i < Math.Min(consecutiveFailures, 31) && delay < maximumSeconds; ++i)
                delay = delay >= maximumSeconds / 2.0 ? maximumSeconds : delay * 2.0;
            return delay;
        }
    }
}
