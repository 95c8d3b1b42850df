/*
 * Heals tamed animals on a shared cadence of one tick per second. TamedRegenClock.TryAdvance
 * decides when a tick is due and how many seconds it covers, aligning with a tick time passed in
 * from outside and flagging when a stamp should be written. TamedRegenPolicy.HealAmount turns that
 * elapsed time into health, and IsInCombat picks the combat or quiet rate. Invalid values make the
 * clock set a new baseline without healing, make HealAmount return 0 and make IsInCombat report
 * combat.
 */
using System;

namespace TorviTor.Core
{
    /// <summary>Pure tamed regeneration eligibility and capped healing calculation.</summary>
    public static class TamedRegenPolicy
    {
        public static float HealAmount(float currentHealth, float maxHealth, double elapsedSeconds,
            bool inCombat, bool hungry, bool alive, float combatPercent, float quietPercent,
            bool requiresFood)
        {
            // An elapsedSeconds above 2 is refused, matching the clock's maximum gap, so a long
            // pause cannot heal in one burst.
            if (!alive || (requiresFood && hungry) || !Finite(currentHealth) || !Finite(maxHealth)
                || currentHealth <= 0f || maxHealth <= 0f || currentHealth >= maxHealth
                || !Finite(elapsedSeconds) || elapsedSeconds <= 0d || elapsedSeconds > 2d
                || !Finite(combatPercent) || combatPercent < 0f
                || !Finite(quietPercent) || quietPercent < 0f)
                return 0f;

            double rate = inCombat ? combatPercent : quietPercent;
            // The rate is a percent of maximum health per second, capped at the missing health:
            // max 200 at 2% for 1 s gives 4, but at 198 health only 2.
            double raw = maxHealth * (rate / 100d) * elapsedSeconds;
            return (float)Math.Min((double)maxHealth - currentHealth, raw);
        }

        /// <summary>A stamp at least quietSeconds old is quiet; invalid evidence fails closed.</summary>
        public static bool IsInCombat(double now, bool hasTarget, double lastCombatAt,
            double quietSeconds)
        {
            // -1 marks no recorded combat. Any other negative stamp, or a stamp after now, is
            // invalid.
            if (!Finite(now) || now < 0d || !Finite(lastCombatAt)
                || ((lastCombatAt < 0d && lastCombatAt != -1d)
                    || !Finite(quietSeconds) || quietSeconds < 0d || lastCombatAt > now))
                return true;
            // Example: now 100, last combat 95 and quietSeconds 10 is still combat; at 105 it is
            // quiet.
            return hasTarget || (lastCombatAt >= 0d && now - lastCombatAt < quietSeconds);
        }

        public static bool HasActualHealthLoss(float before, float after)
        {
            return Finite(before) && Finite(after) && before > 0f && after >= 0f && after < before;
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }

    /// <summary>Deterministic once-per-second cadence shared by every tamed wolf.</summary>
    public sealed class TamedRegenClock
    {
        public const double TickSeconds = 1d;
        public const double MaximumGapSeconds = 2d;
        private const double Precision = 0.000001d;
        private bool initialized;
        private double lastObserved;
        private double lastTick;

        /// <summary>
        /// Names the branch the last TryAdvance took.
        /// </summary>
        public string LastAdvanceReason { get; private set; } = "inactive";
        /// <summary>
        /// True after a tick or a new baseline, the two cases in which lastTick moves to now.
        /// </summary>
        public bool ShouldWriteStamp { get; private set; }

        public void Reset()
        {
            initialized = false; ShouldWriteStamp = false; LastAdvanceReason = "inactive";
        }

        public bool TryAdvance(double now, double sharedLastTick, bool active, out double elapsed)
        {
            elapsed = 0d; ShouldWriteStamp = false;
            if (!active) { Reset(); return false; }
            if (!Finite(now) || now < 0d) { Reset(); LastAdvanceReason = "invalid-clock"; return false; }

            // -1 means no shared tick. A shared tick ahead of now by more than the tolerance
            // forces a new baseline.
            if (!Finite(sharedLastTick)
                || ((sharedLastTick < 0d && sharedLastTick != -1d) || sharedLastTick > now + Precision))
                return Baseline(now, "shared-clock-reset");
            if (!initialized) return Baseline(now, "initial-baseline");
            if (now < lastObserved) return Baseline(now, "clock-rewind");
            // A gap of more than 2 s between calls sets a new baseline instead of healing for the
            // missed time.
            if (now - lastObserved > MaximumGapSeconds) return Baseline(now, "observation-gap");

            lastObserved = now;
            // Adopts a newer shared tick so that ticks line up with it. With lastTick 10, shared
            // 10.4 and now 11.2, the gap is 0.8 s and is reported as cadence; at 11.4 the tick
            // fires with elapsed 1.0.
            if (sharedLastTick >= 0d)
                lastTick = Math.Max(lastTick, Math.Min(now, sharedLastTick));
            double candidate = now - lastTick;
            if (candidate > MaximumGapSeconds) return Baseline(now, "elapsed-gap");
            // The tolerance lets a tick fire at one second despite rounding.
            if (candidate + Precision < TickSeconds)
            {
                LastAdvanceReason = "cadence";
                return false;
            }

            elapsed = candidate; lastTick = now; ShouldWriteStamp = true;
            LastAdvanceReason = "tick";
            return true;
        }

        /// <summary>
        /// A baseline reports no elapsed time, so the next tick covers time measured from this
        /// call.
        /// </summary>
        private bool Baseline(double now, string reason)
        {
            initialized = true; lastObserved = lastTick = now; ShouldWriteStamp = true;
            LastAdvanceReason = reason;
            return false;
        }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
