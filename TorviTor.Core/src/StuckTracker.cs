/*
 * Judges whether a moving character is stuck by comparing each sample with a checkpoint taken at
 * the last progress. Three public entry points pick a mode for ObserveCore: ordinary travel to a
 * destination, escorting a leader anchor, and a guard's return or patrol around home. Each mode
 * moves the checkpoint through Start whenever it sees progress. Stuck is reported once
 * StuckSeconds of game time pass with no progress after the grace period. Invalid input, not
 * trying to move, combat, or, outside guard modes, being within MinDistance all reset the tracker
 * and return Inactive.
 */
using System;

namespace TorviTor.Core
{
    /// <summary>Evidence-only stuck heuristic: <see cref="RescueSettings.ProgressMeters"/>
    /// toward destination or net travel that also closes the distance. Game seconds, no engine access.</summary>
    public sealed class StuckTracker
    {
        private bool initialized;
        private double lastSampleAt;
        private double lastProgressAt;
        private WorldPoint checkpoint;
        private float checkpointDistance;
        /// <summary>
        /// The mode of the current baseline. A call in another mode restarts the baseline instead
        /// of reusing a checkpoint judged by other rules.
        /// </summary>
        private Observation observation;

        /// <summary>Game seconds since progress was last recorded, 0 if none.</summary>
        public double NoProgressSeconds(double now)
        {
            return initialized && Numbers.IsFinite(now) ? Math.Max(0.0, now - lastProgressAt) : 0.0;
        }

        /// <summary>Net travel from the last recorded progress checkpoint; 0 if uninitialized.</summary>
        public float TravelSinceProgress(WorldPoint position)
        {
            return initialized && position.IsFinite ? WorldPoint.Distance(position, checkpoint) : 0f;
        }

        public void Reset() { initialized = false; }

        private enum Observation
        {
            Ordinary,
            Escort,
            GuardReturn,
            GuardPatrol
        }

        public RescueAssessment Observe(double now, WorldPoint position, WorldPoint destination,
            bool attemptingMovement, bool combatBlocksRescue, double graceUntil,
            RescueSettings settings)
        {
            return ObserveCore(now, position, destination, attemptingMovement, combatBlocksRescue, graceUntil, settings, Observation.Ordinary);
        }

        public RescueAssessment ObserveEscort(double now, WorldPoint position, WorldPoint leaderAnchor,
            bool attemptingMovement, bool combatBlocksRescue, double graceUntil,
            RescueSettings settings)
        {
            return ObserveCore(now, position, leaderAnchor, attemptingMovement, combatBlocksRescue, graceUntil, settings, Observation.Escort);
        }

        /// <summary>Owner-specific travel proves progress even when still approaching.</summary>
        public RescueAssessment ObserveGuard(double now, WorldPoint position, WorldPoint home,
            bool attemptingMovement, bool combatBlocksRescue, double graceUntil,
            RescueSettings settings, bool patrolFailure)
        {
            return ObserveCore(now, position, home, attemptingMovement, combatBlocksRescue, graceUntil, settings,
                patrolFailure ? Observation.GuardPatrol : Observation.GuardReturn);
        }

        private RescueAssessment ObserveCore(double now, WorldPoint position, WorldPoint destination,
            bool attemptingMovement, bool combatBlocksRescue, double graceUntil,
            RescueSettings settings, Observation mode)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            // Zero ProgressMeters or StuckSeconds is rejected too, since either would make every
            // sample count as progress or as stuck at once.
            if (!Numbers.IsFinite(now) || !Numbers.IsFinite(graceUntil) || !position.IsFinite
                || !destination.IsFinite || !Numbers.IsNonNegativeFinite(settings.MinDistance)
                || !Numbers.IsNonNegativeFinite(settings.ProgressMeters)
                || settings.ProgressMeters <= 0f || !Numbers.IsFinite(settings.StuckSeconds)
                || settings.StuckSeconds <= 0.0)
            {
                Reset();
                return RescueAssessment.Inactive;
            }

            float distance = WorldPoint.Distance(position, destination);
            bool guardMode = mode == Observation.GuardReturn || mode == Observation.GuardPatrol;
            // Guard modes skip the MinDistance exit, so a guard close to home can still be judged
            // while it keeps trying to move.
            if (!Numbers.IsNonNegativeFinite(distance) || !attemptingMovement
                || combatBlocksRescue || (!guardMode && distance <= settings.MinDistance))
            {
                Reset();
                return RescueAssessment.Inactive;
            }

            // A first sample, a backwards clock or a mode change only sets a fresh baseline, so no
            // progress test runs against stale data.
            if (!initialized || now < lastSampleAt || observation != mode)
            {
                observation = mode;
                Start(now, position, distance);
                return now < graceUntil ? RescueAssessment.GracePeriod : RescueAssessment.Waiting;
            }
            lastSampleAt = now;
            // During grace the baseline follows the character on every sample, so time spent in
            // grace never counts as lack of progress.
            if (now < graceUntil)
            {
                Start(now, position, distance);
                return RescueAssessment.GracePeriod;
            }

            float sinceCheckpoint = WorldPoint.Distance(position, checkpoint);
            // Guard return accepts plain travel of max(1.5, 3 × ProgressMeters) in any direction:
            // 0.5 gives 1.5 m and 1.0 gives 3 m. Shorter moves still get the destination tests
            // below.
            if (mode == Observation.GuardReturn
                && sinceCheckpoint >= Math.Max(1.5f, settings.ProgressMeters * 3f))
            {
                Start(now, position, distance);
                return RescueAssessment.Progressing;
            }
            // Escort and patrol count only travel from the checkpoint. Patrol uses ProgressMeters
            // itself and escort the larger guard-return threshold.
            if (mode == Observation.Escort || mode == Observation.GuardPatrol)
            {
                float threshold = mode == Observation.GuardPatrol
                    ? settings.ProgressMeters
                    : Math.Max(1.5f, settings.ProgressMeters * 3f);
                if (sinceCheckpoint >= threshold)
                {
                    Start(now, position, distance);
                    return RescueAssessment.Progressing;
                }
                // Timed from the later of last progress and grace end: progress at 100, grace
                // until 95 and StuckSeconds 8 give Stuck from 108.
                if (now - Math.Max(lastProgressAt, graceUntil) >= settings.StuckSeconds)
                    return RescueAssessment.Stuck;
                return RescueAssessment.Waiting;
            }

            float dx = destination.X - checkpoint.X;
            float dy = destination.Y - checkpoint.Y;
            float dz = destination.Z - checkpoint.Z;
            double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // Projects the movement onto the direction from the checkpoint to the destination.
            // With the checkpoint at the origin, destination (10,0,0) and position (0.6,0,3), it
            // is 0.6, which passes a 0.5 threshold despite the sideways step. A destination on the
            // checkpoint gives 0.
            double towardDestination = length <= 0.0001 ? 0.0
                : ((position.X - checkpoint.X) * dx + (position.Y - checkpoint.Y) * dy
                   + (position.Z - checkpoint.Z) * dz) / length;
            bool getCloser = towardDestination >= settings.ProgressMeters;
            // As an alternative test, the character has both moved ProgressMeters and closed the
            // straight distance to the destination by ProgressMeters.
            bool netTravel = sinceCheckpoint >= settings.ProgressMeters
                && checkpointDistance - distance >= settings.ProgressMeters;
            if (getCloser || netTravel)
            {
                Start(now, position, distance);
                return RescueAssessment.Progressing;
            }
            if (now - Math.Max(lastProgressAt, graceUntil) >= settings.StuckSeconds)
                return RescueAssessment.Stuck;
            return RescueAssessment.Waiting;
        }

        /// <summary>
        /// Each new checkpoint also records the sample time and the destination distance used by
        /// the net-travel test.
        /// </summary>
        private void Start(double now, WorldPoint position, float distance)
        {
            initialized = true;
            lastSampleAt = now;
            lastProgressAt = now;
            checkpoint = position;
            checkpointDistance = distance;
        }
    }
}
