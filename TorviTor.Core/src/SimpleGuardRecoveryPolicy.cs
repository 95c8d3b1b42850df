/*
 * Decides when a guard with a pending return has gone without progress long enough to be Ready.
 * Observe samples at most once per game second and counts movement of 1.5 m from the last
 * checkpoint as progress. It reports Ready after stuckSeconds without progress, unless a cooldown
 * set by Attempted or RestoreCooldown is still running. Attempted starts that cooldown and
 * restarts observation.
 */
using System;

namespace TorviTor.Core
{
    /// <summary>Time detects waiting; position evidence detects progress.</summary>
    public sealed class SimpleGuardRecoveryPolicy
    {
        private bool observing;
        private WorldPoint checkpoint;
        private double lastProgress, lastSample, nextSample, cooldownUntil;

        public void ResetObservation() { observing = false; nextSample = 0.0; }
        public void RestoreCooldown(double now, bool pending, double cooldownSeconds)
        {
            ResetObservation(); lastSample = now;
            // Only a pending flag is passed in, so a restored pending cooldown restarts at full
            // length from now; otherwise it has already ended.
            cooldownUntil = pending ? now + Duration(cooldownSeconds, 120.0) : now;
        }
        public void Attempted(double now, double cooldownSeconds)
        {
            observing = false;
            cooldownUntil = now + Duration(cooldownSeconds, 120.0);
        }
        public double CooldownRemaining(double now)
        {
            if (!Numbers.IsFinite(now)) return 0.0;
            return Math.Max(0.0, cooldownUntil - now);
        }
        public double NoProgressSeconds(double now)
        {
            if (!observing || !Numbers.IsFinite(now)) return 0.0;
            return Math.Max(0.0, now - lastProgress);
        }

        public SimpleGuardRecoveryAssessment Observe(double now, WorldPoint position,
            bool pendingReturn, double stuckSeconds)
        {
            if (!Numbers.IsFinite(now) || !position.IsFinite) { ResetObservation(); return SimpleGuardRecoveryAssessment.Inactive; }
            // On a rewind, the remaining cooldown is kept relative to the new time. A cooldown
            // until 200 with last sample 150 and now 10 leaves 50 s, so it ends at 60.
            if (now < lastSample)
            {
                double remaining = Math.Max(0.0, cooldownUntil - lastSample);
                cooldownUntil = now + remaining; ResetObservation();
            }
            // A call within a second of the last sample changes nothing. A rewind has already
            // cleared nextSample, so it is sampled at once.
            if (now < nextSample) return SimpleGuardRecoveryAssessment.NotSampled;
            lastSample = now; nextSample = now + 1.0;
            if (!pendingReturn) { observing = false; return SimpleGuardRecoveryAssessment.Inactive; }
            bool coolingDown = now < cooldownUntil;
            if (!observing)
            {
                // The first sample of a pending return only sets the checkpoint, and the wait is
                // timed from here.
                observing = true; checkpoint = position; lastProgress = now;
                return coolingDown ? SimpleGuardRecoveryAssessment.Cooldown
                                   : SimpleGuardRecoveryAssessment.Waiting;
            }
            if (WorldPoint.Distance(position, checkpoint) >= 1.5f)
            {
                checkpoint = position; lastProgress = now;
                return coolingDown ? SimpleGuardRecoveryAssessment.Cooldown
                                   : SimpleGuardRecoveryAssessment.Progressing;
            }
            if (coolingDown) return SimpleGuardRecoveryAssessment.Cooldown;
            // An invalid stuckSeconds falls back to 30 s, just as an invalid cooldown falls back
            // to 120 s.
            return now - lastProgress >= Duration(stuckSeconds, 30.0)
                ? SimpleGuardRecoveryAssessment.Ready : SimpleGuardRecoveryAssessment.Waiting;
        }

        private static double Duration(double value, double fallback)
        {
            return Numbers.IsFinite(value) && value > 0.0 ? value : fallback;
        }
    }
}
