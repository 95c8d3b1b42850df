using UnityEngine;

namespace TorviTor;

/// Walkability of a straight path by physical probing of the loaded world: each
/// sample needs a floor, a step no higher than the allowed rise, room for the
/// body capsule, and a clear sweep from the previous sample.
internal static class StairGeometry
{
    const float Spacing = 0.2f;
    const float RiserStep = 0.42f;

    internal static bool TryTrace(Vector3 from, Vector3 to, float radius, float height,
        int layerMask, System.Collections.Generic.List<Vector3> path, RaycastHit[] hits, out string reason)
    {
        path.Clear();
        reason = "step-span";
        Vector3 d = to - from;
        d.y = 0f;
        float span = d.magnitude;
        if (span < 0.05f || span > 4.5f || Mathf.Abs(to.y - from.y) > span * 1.3f + 0.25f) return false;
        // A span of 1.0 gives 5 intervals and 6 samples, both ends included.
        int n = Mathf.CeilToInt(span / Spacing);
        Vector3 step = d / span * 0.06f;
        // Radius 0.5 gives min(0.42, 0.325) = 0.325 as the largest allowed step.
        float maxRise = Mathf.Min(RiserStep, radius * 0.65f);
        float prev = 0f;
        Vector3 prevPoint = default;
        for (int i = 0; i <= n; i++)
        {
            Vector3 p = Vector3.Lerp(from, to, i / (float)n);
            bool hasFloor = FindFloor(p, layerMask, hits, out float y);
            // A sample with no floor, or one far below it or the previous step,
            // may sit right at a joint; the floor on both sides of it stands in.
            if (!hasFloor || p.y - y > 0.4f || (i > 0 && prev - y > maxRise))
            {
                if (AcrossJoint(p, step, layerMask, hits, out float rim)
                    || AcrossJoint(p, Vector3.Cross(Vector3.up, step), layerMask, hits, out rim))
                { y = hasFloor ? Mathf.Max(y, rim) : rim; hasFloor = true; }
            }
            if (!hasFloor) { reason = "missing-floor"; return false; }
            if (i > 0 && Mathf.Abs(y - prev) > maxRise) { reason = "riser-too-high"; return false; }
            // prev keeps the ray floor, not the rounded support, so risers and the final level
            // compare raw floors.
            prev = y;
            float support = RoundedSupport(p, y, radius, layerMask, hits);
            if (float.IsNaN(support)) { reason = "crowded-support"; return false; }
            p.y = support;
            // The 0.045 lift keeps the capsule off the floor it stands on.
            var lo = p + Vector3.up * (radius + 0.045f);
            var hi = p + Vector3.up * (Mathf.Max(2f * radius, height) - radius + 0.045f);
            if (Physics.CheckCapsule(lo, hi, radius, layerMask, QueryTriggerInteraction.Ignore))
            { reason = "body-clearance"; return false; }
            if (i > 0)
            {
                Vector3 jump = p - prevPoint;
                // Starting one jump back, the sweep runs from the previous point's capsule to this
                // one.
                if (Physics.CapsuleCast(lo - jump, hi - jump, radius, jump.normalized, out RaycastHit hit, jump.magnitude,
                    layerMask, QueryTriggerInteraction.Ignore))
                { reason = hit.normal.y > 0.5f ? "floor-sweep" : "blocked-sweep"; return false; }
            }
            path.Add(p);
            prevPoint = p;
        }
        // The last floor reached must lie on the target's level.
        if (Mathf.Abs(prev - to.y) > 0.5f) { reason = "different-floor"; return false; }
        reason = "supported";
        return true;
    }

    /// A sample that slipped beside a rim still sees the deck on both sides of
    /// the wall; two rays that carry the same surface witness the transition
    /// under the middle of the step, and the level between them stands in for
    /// the ground this point cannot see.
    static bool AcrossJoint(Vector3 sample, Vector3 offset, int mask, RaycastHit[] hits, out float level)
    {
        level = 0f;
        if (!FindFloor(sample - offset, mask, hits, out float a)
            || !FindFloor(sample + offset, mask, hits, out float b)
            || Mathf.Abs(b - a) > 0.2f) return false;
        level = (a + b) * 0.5f;
        return true;
    }

    static bool FindFloor(Vector3 sample, int layerMask, RaycastHit[] hits, out float floor)
    {
        floor = 0f;
        // The ray starts 0.8 above the sample and reaches 0.85 below it; the hit nearest the
        // sample's height within 0.66 wins.
        int n = Physics.RaycastNonAlloc(sample + Vector3.up * 0.8f, Vector3.down, hits, 1.65f,
            layerMask, QueryTriggerInteraction.Ignore);
        // A full buffer may have dropped the real floor, so the sample counts as floorless rather
        // than trusting a partial list.
        if (n == hits.Length) return false;
        float offset = 0.66f;
        for (int i = 0; i < n; i++)
        {
            var hit = hits[i];
            float distance = Mathf.Abs(hit.point.y - sample.y);
            // Movable bodies and surfaces whose normal rises less than 0.5 are never taken as
            // floor.
            if (hit.rigidbody || hit.normal.y < 0.5f || distance >= offset) continue;
            floor = hit.point.y;
            offset = distance;
        }
        return offset < 0.66f;
    }

    /// Where a floor surface rounds away, the body's sphere rests on it above the
    /// ray's floor point; the highest such support close to the floor is used.
    static float RoundedSupport(Vector3 sample, float floor, float radius, int layerMask, RaycastHit[] hits)
    {
        sample.y = floor + radius + 0.55f;
        int n = Physics.SphereCastNonAlloc(sample, radius, Vector3.down, hits, 0.62f,
            layerMask, QueryTriggerInteraction.Ignore);
        // A full buffer here yields NaN, which the caller reports as crowded-support.
        if (n == hits.Length) return float.NaN;
        float support = floor;
        for (int i = 0; i < n; i++)
        {
            var hit = hits[i];
            if (hit.rigidbody || hit.distance <= 0f || hit.normal.y < 0.35f) continue;
            // Height of the sphere's bottom when it touches this hit.
            float bottom = sample.y - hit.distance - radius;
            if (bottom - floor > 0.45f) continue;
            support = Mathf.Max(support, bottom);
        }
        return support;
    }
}
