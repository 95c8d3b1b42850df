/*
 * Finds a waypoint path from index 0 to index 1. It repeatedly settles the unsettled point with
 * the lowest cost so far plus straight-line distance to the goal, then relaxes legs from that
 * point to every other unsettled point. Leg costs come from the caller's legCost callback, and
 * every call counts against queryBudget. On success, result holds point indices from start to
 * goal.
 */
using System;
using System.Collections.Generic;

namespace TorviTor.Core
{
    /// <summary>Bounded best-first route search over waypoints. Engine-independent.</summary>
    public static class RouteSearch
    {
        /// <summary>Index 0 is the start and index 1 the goal; at most 32 points and the
        /// query budget bound the worst-case search cost.</summary>
        public static bool Find(IReadOnlyList<WorldPoint> points, Func<int, int, float> legCost,
                                int queryBudget, List<int> result)
        {
            result.Clear();
            if (points == null || points.Count < 2 || points.Count > 32 || queryBudget <= 0) return false;
            int count = points.Count;
            var best = new float[count]; var previous = new int[count]; var done = new bool[count];
            for (int i = 0; i < count; ++i)
            {
                if (!points[i].IsFinite) return false;
                best[i] = float.PositiveInfinity; previous[i] = -1;
            }
            best[0] = 0f;
            int queries = 0;
            for (int step = 0; step < count; ++step)
            {
                int current = -1; float currentCost = float.PositiveInfinity;
                for (int i = 0; i < count; ++i)
                {
                    if (done[i]) continue;
                    // Points not yet reached have an infinite best and cannot be picked. When only
                    // such points remain, current stays -1 and the search fails.
                    float heuristic = best[i] + WorldPoint.Distance(points[i], points[1]);
                    if (heuristic < currentCost) { currentCost = heuristic; current = i; }
                }
                if (current < 0) return false;
                if (current == 1)
                {
                    // Walks back through previous. The start's previous is -1, which ends the loop
                    // after adding 0.
                    for (int at = 1; at >= 0; at = previous[at])
                        result.Add(at);
                    result.Reverse();
                    return true;
                }
                done[current] = true;
                // Index 0 is never a relaxation target, because it is settled in the first step.
                for (int next = 1; next < count; ++next)
                {
                    if (done[next] || next == current) continue;
                    // Running out of budget fails the whole search rather than returning a partial
                    // route.
                    if (++queries > queryBudget) return false;
                    float leg = legCost(current, next);
                    // NaN aborts the search, while an infinite or negative cost only marks this
                    // leg as unusable.
                    if (float.IsNaN(leg)) return false;
                    if (!Numbers.IsNonNegativeFinite(leg)) continue;
                    float candidate = best[current] + leg;
                    if (candidate >= best[next]) continue;
                    best[next] = candidate; previous[next] = current;
                }
            }
            return false;
        }
    }
}
