/*
 * Copies a mount's pathfinding state from private BaseAI fields, read through Harmony field refs,
 * and turns it into log lines. Capture(MountState) looks up the calling player's position among
 * the loaded players, then delegates to the overload that takes plain values; that overload copies
 * the path list so later AI updates don't change the snapshot. Format writes one summary line with
 * route, caller and query states and distances, followed by point lines of up to 16 points each,
 * capped at 128 points. Log prefixes each line with the mount's id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace TorviTor;

internal static class MountRouteDiagnostics
{
    /// <summary>
    /// Points is null when there was no AI or no path list. Now and LastQueryTime are both read
    /// from Time.time.
    /// </summary>
    internal sealed class Snapshot
    {
        internal bool HasAI;
        internal bool LocalAuthority;
        internal bool LastQueryResult;
        internal string Agent;
        internal Vector3 Position;
        internal Vector3 LastQueryTarget;
        internal long CallingPlayerId;
        internal Vector3? CallerPosition;
        internal IReadOnlyList<Vector3> Points;
        internal float LastQueryTime;
        internal float Now;
    }

    /// <summary>
    /// 128 points at 16 per block gives at most 8 point lines.
    /// </summary>
    internal const int MaximumPrintedPoints = 128;
    internal const int PointsPerBlock = 16;

    /// <summary>
    /// Resolved once when the class initializes; each call then reads the named private field of
    /// the given BaseAI.
    /// </summary>
    private static readonly AccessTools.FieldRef<BaseAI, List<Vector3>>
        Path = AccessTools.FieldRefAccess<BaseAI, List<Vector3>>("m_path");
    private static readonly AccessTools.FieldRef<BaseAI, Vector3>
        LastTarget = AccessTools.FieldRefAccess<BaseAI, Vector3>("m_lastFindPathTarget");
    private static readonly AccessTools.FieldRef<BaseAI, float>
        LastTime = AccessTools.FieldRefAccess<BaseAI, float>("m_lastFindPathTime");
    private static readonly AccessTools.FieldRef<BaseAI, bool>
        LastResult = AccessTools.FieldRefAccess<BaseAI, bool>("m_lastFindPathResult");

    /// <summary>
    /// Returns null without a state or character. callerPosition stays null when no one is calling
    /// or the caller isn't among the players loaded here.
    /// </summary>
    internal static Snapshot Capture(MountState state)
    {
        if (!state || !state.Character) return null;

        long caller = state.CallingPlayerId;
        Vector3? callerPosition = null;
        if (caller != 0)
            foreach (Player player in Player.GetAllPlayers())
                if (player && player.GetPlayerID() == caller)
                {
                    callerPosition = player.transform.position;
                    break;
                }

        return Capture(
            state.AI,
            state.Character.transform.position,
            state.IsOwner,
            caller,
            callerPosition,
            Time.time);
    }

    internal static Snapshot Capture(
        BaseAI ai,
        Vector3 position,
        bool localAuthority,
        long callingPlayerId,
        Vector3? callerPosition,
        float now)
    {
        var snapshot = new Snapshot
        {
            HasAI = ai,
            LocalAuthority = localAuthority,
            Position = position,
            CallingPlayerId = callingPlayerId,
            CallerPosition = callerPosition,
            Now = now
        };
        // Without an AI only the basic fields are filled, and Points stays null.
        if (!ai)
            return snapshot;

        snapshot.Agent = ai.m_pathAgentType.ToString();
        snapshot.LastQueryTarget = LastTarget(ai);
        snapshot.LastQueryTime = LastTime(ai);
        snapshot.LastQueryResult = LastResult(ai);
        List<Vector3> path = Path(ai);
        // Copied so the snapshot keeps this moment's path.
        snapshot.Points = path == null ? null : new List<Vector3>(path);
        return snapshot;
    }

    internal static void Log(MountState state)
    {
        // Uses "none" when the state has no data.
        string identity = state && state.Data != null ?
            state.Data.m_uid.ToString() : "none";
        IReadOnlyList<string> lines = Format(Capture(state));
        for (int i = 0; i < lines.Count; i++)
            WolfPlugin.Log?.LogInfo(
                "TORVITOR_MOUNT_ROUTE id=" + identity + " " + lines[i]);
    }

    internal static IReadOnlyList<string> Format(Snapshot snapshot)
    {
        var lines = new List<string>();
        if (snapshot == null)
        {
            lines.Add("kind=summary routeState=missing-snapshot");
            return lines;
        }

        // -1 marks a missing path list, so routeState can tell "missing-path" from "empty".
        int total = snapshot.Points == null ? -1 : snapshot.Points.Count;
        // For example, 300 points prints 128 and omits 172, with truncated=true and 8 point lines.
        int printed = snapshot.HasAI ?
            Math.Min(MaximumPrintedPoints, Math.Max(0, total)) : 0;
        int invalid = 0;
        bool valid = Finite(snapshot.Position);
        bool validPath = snapshot.HasAI && total >= 0 && valid;
        double length = 0;
        double length3D = 0;
        // Length is measured from the mount's position, so it includes the leg to the first point.
        // For example, from (0,0,0) via (3,0,4) to (3,0,10), XZ length = 5 + 6 = 11.
        Vector3 previous = snapshot.Position;
        if (snapshot.HasAI && total >= 0)
            for (int i = 0; i < total; i++)
            {
                Vector3 point = snapshot.Points[i];
                // A non-finite point invalidates the path, and segments touching it are skipped.
                // With the path invalid, both lengths are then printed as n/a.
                if (!Finite(point)) { ++invalid; validPath = false; }
                if (Finite(previous) && Finite(point))
                {
                    length += DistanceXZ(previous, point);
                    length3D += Distance3D(previous, point);
                }
                previous = point;
            }

        // The first matching condition wins, so a missing AI hides every path state.
        string routeState = !snapshot.HasAI ? "missing-ai" :
            total < 0 ? "missing-path" :
            !validPath ? "invalid-data" :
            total == 0 ? "empty" : "points";

        bool hasEndpoint = validPath && total > 0;
        Vector3 last = hasEndpoint ?
            snapshot.Points[total - 1] : default;
        bool hasCaller = snapshot.CallerPosition.HasValue &&
            Finite(snapshot.CallerPosition.Value);
        string callerState = snapshot.CallingPlayerId == 0 ?
            "not-calling" :
            !snapshot.CallerPosition.HasValue ? "not-loaded-here" :
            hasCaller ? "loaded-here" : "invalid-position";
        double? caller = valid && hasCaller ?
            DistanceXZ(snapshot.Position, snapshot.CallerPosition.Value) : (double?)null;
        double? caller3D = valid && hasCaller ?
            Distance3D(snapshot.Position, snapshot.CallerPosition.Value) : (double?)null;
        double? endpoint = hasEndpoint ?
            DistanceXZ(snapshot.Position, last) : (double?)null;
        // The ratio is computed only when the endpoint is more than 0.1 away, avoiding a division
        // by near zero. In the example above, the direct XZ distance is sqrt(9 + 100) ≈ 10.440,
        // giving a ratio of about 1.054.
        double? ratio = endpoint.HasValue && endpoint.Value > 0.1 ?
            length / endpoint.Value : (double?)null;
        bool timingValid = snapshot.HasAI && Finite(snapshot.Now) &&
            Finite(snapshot.LastQueryTime) && snapshot.Now >= snapshot.LastQueryTime;
        // This exact vector is treated as meaning no query has been recorded.
        bool noQuery = snapshot.LastQueryTarget ==
            new Vector3(-999999f, -999999f, -999999f);
        string queryState = !snapshot.HasAI ? "missing-ai" :
            !Finite(snapshot.LastQueryTarget) ? "invalid-target" :
            noQuery ? "no-query-recorded" :
            !timingValid ? "invalid-clock" : "cached";
        string observation = snapshot.LocalAuthority ?
            "local-authoritative-cache" : "remote-local-cache-not-synchronized";

        // first and last need only an AI and at least one point, so they print even when the path
        // is invalid.
        lines.Add("kind=summary authority=" +
            (snapshot.LocalAuthority ? "local" : "remote") +
            " observation=" + observation +
            " routeState=" + routeState +
            " agent=" + (snapshot.Agent ?? "n/a") +
            " position=" + Vector(snapshot.Position) +
            " callingPlayer=" +
            snapshot.CallingPlayerId.ToString(CultureInfo.InvariantCulture) +
            " callerState=" + callerState +
            " caller=" + (snapshot.CallerPosition.HasValue ?
                Vector(snapshot.CallerPosition.Value) : "n/a") +
            " queryState=" + queryState +
            " queryTarget=" + (snapshot.HasAI ?
                Vector(snapshot.LastQueryTarget) : "n/a") +
            " queryTime=" + (snapshot.HasAI ?
                Number(snapshot.LastQueryTime) : "n/a") +
            " nativeTime=" + Number(snapshot.Now) +
            " queryAgeSeconds=" + (timingValid && !noQuery ?
                Number((double)snapshot.Now - snapshot.LastQueryTime) : "n/a") +
            " nativeResult=" + (snapshot.HasAI ?
                snapshot.LastQueryResult.ToString() : "n/a") +
            " nativeCompleteness=unknown-partial-allowed" +
            $" pointCount={total} printedPoints={printed}" +
            $" omittedPoints={Math.Max(0, total - printed)}" +
            $" truncated={total > printed} invalidPoints={invalid}" +
            " first=" + (snapshot.HasAI && total > 0 ?
                Vector(snapshot.Points[0]) : "n/a") +
            " last=" + (snapshot.HasAI && total > 0 ?
                Vector(snapshot.Points[total - 1]) : "n/a") +
            " remainingLengthXZ=" + (validPath ? Number(length) : "n/a") +
            " remainingLength3D=" + (validPath ? Number(length3D) : "n/a") +
            " directCallerXZ=" + Number(caller) +
            " directCaller3D=" + Number(caller3D) +
            " directEndpointXZ=" + Number(endpoint) +
            " routeToEndpointRatioXZ=" + Number(ratio) +
            " ratioDefinition=remainingXZ/directToLastPointXZ" +
            " endpointCallerGapXZ=" + (hasEndpoint && hasCaller ?
                Number(DistanceXZ(last, snapshot.CallerPosition.Value)) : "n/a"));

        // Splits the printed points into blocks of PointsPerBlock. end is exclusive here but is
        // printed as the last index.
        for (int start = 0; start < printed; start += PointsPerBlock)
        {
            int end = Math.Min(printed, start + PointsPerBlock);
            var line = new StringBuilder("kind=points");
            line.Append(" start=").Append(start.ToString(CultureInfo.InvariantCulture))
                .Append(" end=").Append((end - 1).ToString(CultureInfo.InvariantCulture));
            for (int i = start; i < end; ++i)
                line.Append(" p[")
                    .Append(i.ToString(CultureInfo.InvariantCulture))
                    .Append("]=").Append(Vector(snapshot.Points[i]));
            lines.Add(line.ToString());
        }

        return lines;
    }

    /// <summary>
    /// NaN and both infinities count as not finite.
    /// </summary>
    private static bool Finite(float value) =>
        !float.IsNaN(value) && !float.IsInfinity(value);

    private static bool Finite(Vector3 value) =>
        Finite(value.x) && Finite(value.y) && Finite(value.z);

    /// <summary>
    /// Converts to double before subtracting and ignores height.
    /// </summary>
    private static double DistanceXZ(Vector3 a, Vector3 b)
    {
        double dx = (double)a.x - b.x;
        double dz = (double)a.z - b.z;
        return Math.Sqrt(dx * dx + dz * dz);
    }

    private static double Distance3D(Vector3 a, Vector3 b)
    {
        double dx = (double)a.x - b.x;
        double dy = (double)a.y - b.y;
        double dz = (double)a.z - b.z;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// Null prints "n/a"; other values print with three decimals in invariant culture, for example
    /// 1.5 becomes "1.500".
    /// </summary>
    private static string Number(double? value) =>
        value.HasValue ? value.Value.ToString("F3", CultureInfo.InvariantCulture) : "n/a";

    /// <summary>
    /// For example, "(1.000,2.000,3.000)"; a non-finite component prints as that double's text.
    /// </summary>
    private static string Vector(Vector3 value) =>
        "(" + Number(value.x) + "," + Number(value.y) + "," + Number(value.z) + ")";
}
