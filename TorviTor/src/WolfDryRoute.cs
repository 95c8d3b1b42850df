/*
 * Checks whether a route is walkable ground above any liquid. Short downward rays are cast at
 * points at most 0.4 m apart along each leg, and the chosen floor height is compared with a liquid
 * height from a function the caller supplies. PathIsDry and SegmentIsDry each start a budget of
 * 192 samples, test the start point, then pass each leg to CheckLeg, which spends the budget
 * through SampleIsDry. The first failing sample stops the check, and its reason string is
 * returned.
 */
using System;
using UnityEngine;

namespace TorviTor
{
    // Swimming-off only authorizes an ordered approach whose route can safely
    // cross a floor/water boundary. Every leg is sampled from supporting terrain
    // above water; legs longer than the sample lattice are rejected, not waved
    // through. The raycast buffer is deliberately static and non-reentrant.
    internal static class WolfDryRoute
    {
        private const float SampleSpacing = 0.4f;
        private const int MaximumSamples = 192;
        private const float FloorAbove = 0.45f;
        private const float FloorBelow = 0.9f;
        private static readonly RaycastHit[] Hits = new RaycastHit[24];

        /// <summary>
        /// Legs are chained from the start through every path point under one shared budget, so
        /// after the start sample the route can span about 191 × 0.4 = 76.4 m.
        /// </summary>
        internal static bool PathIsDry(Vector3 from, System.Collections.Generic.IList<Vector3> path,
            int solidMask, Func<Vector3, float> liquid, out string reason)
        {
            reason = "dry";
            if (path == null || path.Count == 0 || liquid == null || !WolfState.IsFinite(from))
            { reason = "invalid-route"; return false; }
            int remaining = MaximumSamples;
            if (!SampleIsDry(from, solidMask, liquid, ref remaining, out reason)) return false;
            Vector3 previous = from;
            for (int index = 0; index < path.Count; index++)
            {
                if (!CheckLeg(previous, path[index], solidMask, liquid,
                    ref remaining, out reason)) return false;
                previous = path[index];
            }
            return true;
        }

        /// <summary>
        /// Single-leg variant with its own full budget.
        /// </summary>
        internal static bool SegmentIsDry(Vector3 from, Vector3 to, int solidMask,
            Func<Vector3, float> liquid, out string reason)
        {
            reason = "dry";
            if (liquid == null || !WolfState.IsFinite(from))
            { reason = "invalid-route"; return false; }
            int remaining = MaximumSamples;
            return SampleIsDry(from, solidMask, liquid, ref remaining, out reason) &&
                CheckLeg(from, to, solidMask, liquid, ref remaining, out reason);
        }

        private static bool CheckLeg(Vector3 from, Vector3 to, int solidMask,
            Func<Vector3, float> liquid, ref int remaining, out string reason)
        {
            reason = "dry";
            if (!WolfState.IsFinite(to)) { reason = "invalid-route"; return false; }
            float distance = Vector3.Distance(from, to);
            // Checked before sampling, so an over-long leg fails at once instead of using up
            // samples.
            if (distance > remaining * SampleSpacing) { reason = "sample-limit"; return false; }
            // Samples end at to and exclude from, which was already tested: a 1 m leg gives
            // ceil(2.5) = 3 samples at 1/3, 2/3 and the end, and a zero-length leg still samples
            // once.
            int parts = Mathf.Max(1, Mathf.CeilToInt(distance / SampleSpacing));
            for (int part = 1; part <= parts; part++)
                if (!SampleIsDry(Vector3.Lerp(from, to, part / (float)parts),
                    solidMask, liquid, ref remaining, out reason)) return false;
            return true;
        }

        private static bool SampleIsDry(Vector3 point, int solidMask, Func<Vector3, float> liquid,
            ref int remaining, out string reason)
        {
            reason = "dry";
            if (remaining-- <= 0) { reason = "sample-limit"; return false; }
            // Each ray starts 0.45 m above the point and reaches 0.9 m below it.
            int count = Physics.RaycastNonAlloc(point + Vector3.up * FloorAbove, Vector3.down,
                Hits, FloorAbove + FloorBelow, solidMask, QueryTriggerInteraction.Ignore);
            if (count == 0) { reason = "missing-floor"; return false; }
            // A full buffer may have dropped hits, so that sample is refused.
            if (count >= Hits.Length) { reason = "crowded-floor"; return false; }
            bool supported = false;
            float best = float.MaxValue;
            Vector3 floorPoint = point;
            for (int index = 0; index < count; index++)
            {
                RaycastHit hit = Hits[index];
                // Only static surfaces whose normal has y at least 0.5 (slopes up to 60°) count,
                // and of those the one nearest the point's height is taken as the floor.
                if (!hit.collider || hit.rigidbody || hit.normal.y < 0.5f) continue;
                float error = Mathf.Abs(hit.point.y - point.y);
                if (error >= best) continue;
                best = error;
                floorPoint = hit.point;
                supported = true;
            }
            if (!supported) { reason = "unsupported-floor"; return false; }
            float liquidHeight = liquid(floorPoint);
            // Negative infinity passes this test and the next, so a liquid function can report no
            // liquid that way.
            if (float.IsNaN(liquidHeight) || float.IsPositiveInfinity(liquidHeight))
            { reason = "invalid-liquid"; return false; }
            // Liquid must sit at least 0.05 m below the floor: with the floor at 10.00, liquid at
            // 9.96 fails and 9.94 passes.
            if (liquidHeight > floorPoint.y - 0.05f) { reason = "wet-floor"; return false; }
            return true;
        }
    }
}
