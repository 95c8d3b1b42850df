/*
 * Keeps a ridden creature's AI alert while its mount senses an enemy, and for a short time after
 * the rider leaves. AfterNativeUpdate times a call to Tick, which scans at most once per second,
 * stores the result in a per-AI Observation and extends a ten-second alert window on each hit.
 * While that window is open the AI is set alerted. Once it closes, only an alert this class raised
 * is cleared, and only when the AI has no target and has not been hurt recently. Describe turns
 * the same state into a text line.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace TorviTor
{
    internal static class MountAwareness
    {
        private const double ScanInterval = 1.0;
        private const double AlertMemory = 10.0;
        /// <summary>
        /// Bound once to BaseAI's non-public SetAlerted by name, so each tick calls a delegate
        /// instead of using reflection.
        /// </summary>
        private static readonly Action<BaseAI, bool> SetAlerted = AccessTools.MethodDelegate<Action<BaseAI, bool>>(
            AccessTools.Method(typeof(BaseAI), "SetAlerted"));
        private static readonly AccessTools.FieldRef<BaseAI, float> SinceHurt
            = AccessTools.FieldRefAccess<BaseAI, float>("m_timeSinceHurt");
        /// <summary>
        /// Weak keys let an entry go away with its MonsterAI; Reset swaps in an empty table,
        /// dropping every observation at once.
        /// </summary>
        private static ConditionalWeakTable<MonsterAI, Observation> observations = new ConditionalWeakTable<MonsterAI, Observation>();

        private sealed class Observation
        {
            internal double NextScan;
            internal double AlertUntil;
            /// <summary>
            /// Negative means never scanned, which Describe reports as a perception age of -1.0.
            /// </summary>
            internal double LastScan = -1.0;
            internal bool LastThreat;
            /// <summary>
            /// Set only when this class raised the alert, so ReleaseAlert never clears an alert the
            /// AI raised on its own.
            /// </summary>
            internal bool IntroducedAlert;
        }

        internal static void Reset()
        {
            observations = new ConditionalWeakTable<MonsterAI, Observation>();
        }

        internal static void AfterNativeUpdate(MonsterAI ai, float dt)
        {
            using (WolfPerf.Measure())
                Tick(ai, Time.realtimeSinceStartupAsDouble);
        }

        internal static string Describe(MountState state)
        {
            if (!state || !state.AI)
                return "awareness=unavailable";
            double now = Time.realtimeSinceStartupAsDouble;
            observations.TryGetValue(state.AI, out Observation observation);
            // No observation gives "none"; an observation with no rider means the post-dismount
            // window is still running.
            string mode = observation == null ? "none" : state.AI.HaveRider() ? "mounted" : "dismount-memory";
            return FormattableString.Invariant(
                $"mountedDetection={MountSettings.MountedDetectRange:0.#}m alerted={state.AI.IsAlerted()} perceived={observation?.LastThreat == true} awarenessMode={mode} awarenessRemaining={Math.Max(0.0, (observation?.AlertUntil ?? 0.0) - now):0.0}s perceptionAge={(observation != null && observation.LastScan >= 0.0 ? Math.Max(0.0, now - observation.LastScan) : -1.0):0.0}s");
        }

        internal static void Tick(MonsterAI ai, double now)
        {
            // A NaN or infinite time would make every window comparison below meaningless, so such
            // ticks are ignored.
            if (!ai || double.IsNaN(now) || double.IsInfinity(now))
                return;
            MountState state = ai.GetComponent<MountState>();
            if (!MountSettings.Enabled || !state || !state.Ready || !state.IsOwner)
            {
                if (observations.TryGetValue(ai, out Observation released))
                {
                    // Alert state is only touched on the owning instance; elsewhere the entry is
                    // just forgotten.
                    if (state && state.IsOwner)
                        ReleaseAlert(ai, released);
                    observations.Remove(ai);
                }
                return;
            }
            if (!ai.HaveRider())
            {
                if (observations.TryGetValue(ai, out Observation memory))
                {
                    if (now < memory.AlertUntil)
                    {
                        MaintainAlert(ai, memory);
                    }
                    else
                    {
                        ReleaseAlert(ai, memory);
                        observations.Remove(ai);
                    }
                }
                return;
            }
            // Example: a scan at now=5 that finds a threat sets NextScan=6 and AlertUntil=15;
            // later scans without a threat leave 15 in place, so the alert holds until then.
            Observation observation = observations.GetValue(ai, _ => new Observation());
            if (now >= observation.NextScan)
            {
                observation.NextScan = now + ScanInterval;
                observation.LastScan = now;
                observation.LastThreat = HasPerceivedThreat(ai, state.Character);
                if (observation.LastThreat)
                    observation.AlertUntil = now + AlertMemory;
            }
            if (now < observation.AlertUntil)
            {
                MaintainAlert(ai, observation);
                return;
            }
            ReleaseAlert(ai, observation);
        }

        private static void MaintainAlert(MonsterAI ai, Observation observation)
        {
            if (ai.IsAlerted())
                return;
            observation.IntroducedAlert = true;
            SetAlerted(ai, true);
        }

        private static void ReleaseAlert(MonsterAI ai, Observation observation)
        {
            if (!observation.IntroducedAlert)
                return;
            // Keeps the alert while the AI targets something or was hurt within the last ten
            // seconds; IntroducedAlert stays true so later ticks try again.
            if (ai.GetTargetCreature() || SinceHurt(ai) < AlertMemory)
                return;
            SetAlerted(ai, false);
            observation.IntroducedAlert = false;
        }

        internal static bool HasPerceivedThreat(MonsterAI ai, Character mount)
        {
            if (!ai || !mount || mount.m_aiCannotTargetOthers || !mount.m_eye)
                return false;
            // Example: hear 20, view 30, detect 40 gives hearing 40, sight 40, range 40 and a
            // squared limit of 1600.
            float hearing = Mathf.Max(ai.m_hearRange, MountSettings.MountedDetectRange);
            float sight = Mathf.Max(ai.m_viewRange, MountSettings.MountedDetectRange);
            float range = Mathf.Max(hearing, sight);
            float maximumDistanceSquared = range * range;
            Vector3 origin = mount.transform.position;
            foreach (Character candidate in Character.GetAllCharacters())
            {
                if (!candidate || candidate == mount || candidate.m_aiSkipTarget || candidate.IsDead())
                    continue;
                // Squared distance avoids a square root and rejects far characters before the
                // costlier enemy and sensing checks.
                if ((candidate.transform.position - origin).sqrMagnitude > maximumDistanceSquared)
                    continue;
                if (!BaseAI.IsEnemy(mount, candidate))
                    continue;
                BaseAI candidateAI = candidate.GetBaseAI();
                if (candidateAI && candidateAI.IsSleeping())
                    continue;
                // Senses from the mount's position and eye, but with the AI's view angle, alert
                // state and vision flags.
                if (BaseAI.CanSenseTarget(mount.transform, mount.m_eye.position, hearing, sight,
                        ai.m_viewAngle, ai.IsAlerted(), ai.m_mistVision, candidate,
                        ai.m_passiveAggresive, true))
                    return true;
            }
            return false;
        }
    }
}
