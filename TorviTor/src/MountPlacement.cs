/*
 * Finds and applies landing positions for a mount so that its collision body fits on walkable
 * ground reachable along one continuous surface. TryShape measures up to four solid capsule
 * colliders into a BodyShape. TryGeometry, TryCorridor and TrySameSurface then walk sampled floor
 * points found by downward raycasts in TryFloor, check footprint support, overlap and sweep the
 * capsules, and ask hazard callbacks. Results come back as a root position plus a short reason
 * string and a count of tested candidates. TakePosition and TakeAuthorisedPosition move an owned
 * mount by writing its rigidbody, transform, private Character fields and ZDO, all through shared
 * static buffers reused by every query.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TorviTor;

/// <summary>
/// Same-surface footprint and landing admission.
/// </summary>
internal static class MountPlacement
{
    /// <summary>
    /// Layers treated as solid ground for floor raycasts, body sweeps, column checks and the
    /// layer-collision test in CollidesWithGround.
    /// </summary>
    private static readonly int GroundMask = LayerMask.GetMask(
        "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    /// <summary>
    /// Adds character layers so a final landing is refused where another creature stands. Corridor
    /// walks use GroundMask alone, so characters along the way do not block them.
    /// </summary>
    private static readonly int OccupancyMask = GroundMask | LayerMask.GetMask(
        "character", "character_net", "character_ghost");
    /// <summary>
    /// Fixed-size non-allocating query buffers shared by every method here. A query that fills a
    /// buffer is treated as a failure, because further hits may have been dropped.
    /// </summary>
    private static readonly RaycastHit[] FloorHits = new RaycastHit[24];
    private static readonly Collider[] Occupants = new Collider[48];
    /// <summary>
    /// Reused by TryShape and cleared on each call before children are collected.
    /// </summary>
    private static readonly List<CapsuleCollider> Capsules = new(8);
    /// <summary>
    /// Per-layer cache for CollidesWithGround: the frame stamp says whether GroundCollision already
    /// holds this frame's answer for that layer.
    /// </summary>
    private static readonly int[] GroundCollisionFrames = new int[32];
    private static readonly bool[] GroundCollision = new bool[32];
    /// <summary>
    /// Harmony references to private Character fields. TakeAuthorisedPosition resets them after a
    /// move so no leftover motion state is carried to the new spot.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, float> MaxAirAltitude =
        AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
    private static readonly AccessTools.FieldRef<Character, Vector3> CurrentVelocity =
        AccessTools.FieldRefAccess<Character, Vector3>("m_currentVel");
    private static readonly AccessTools.FieldRef<Character, Vector3> PushForce =
        AccessTools.FieldRefAccess<Character, Vector3>("m_pushForce");
    /// <summary>
    /// Four rings of eight directions tried by TryEscape; the ring is chosen by index / 8.
    /// </summary>
    private static readonly float[] EscapeRadii = { 4f, 8f, 14f, 24f };
    /// <summary>
    /// Starts at -1 so the search budget can always be taken on the first frame.
    /// </summary>
    private static int searchFrame = -1;
    internal const float CallRecoveryRadius = 12f;
    internal const int PlacementCandidates = 8;
    internal const int RecoveryCorridorSamplesMaximum = 233;

    /// <summary>
    /// One placement search per frame.
    /// </summary>
    internal static bool TryTakeSearchBudget()
    {
        // A second request in the same frame gets false. The first caller each frame consumes the
        // budget.
        if (searchFrame == Time.frameCount)
        {
            return false;
        }

        searchFrame = Time.frameCount;
        return true;
    }

    /// <summary>
    /// Aggregate of one to four capsules whose offsets are measured from the root in world
    /// orientation. Radius, HalfSegment, Axis and CenterOffset mirror the first capsule, except
    /// that Radius becomes the largest radius of all used capsules.
    /// </summary>
    internal readonly struct BodyShape
    {
        internal readonly float Radius;
        internal readonly float Height;
        /// <summary>
        /// Half the distance between the capsule endpoints. The capsule itself
        /// is this segment expanded by Radius.
        /// </summary>
        internal readonly float HalfSegment;
        /// <summary>
        /// Largest horizontal reach of any capsule boundary from the root.
        /// </summary>
        internal readonly float FootprintRadius;
        /// <summary>
        /// Root offset below, or above, the support point. Negative means the
        /// centre of origin is above the support point.
        /// </summary>
        internal readonly float BottomOffset;
        /// <summary>
        /// Lowest support-relative capsule boundary. Walkers may legitimately
        /// have negative values because their local origin is elevated.
        /// </summary>
        internal readonly float CapsuleBottom;
        internal readonly Vector3 CenterOffset;
        internal readonly Vector3 Axis;
        private readonly CapsuleShape first;
        private readonly CapsuleShape second;
        private readonly CapsuleShape third;
        private readonly CapsuleShape fourth;
        internal readonly int Count;

        /// <summary>
        /// Upright single capsule. Example: radius .5 and height 2 give HalfSegment .5 and a centre
        /// 1 above the root, so Bottom is 0 and Top is 2.
        /// </summary>
        internal BodyShape(float radius, float height)
            : this(radius, Mathf.Max(0f, height * 0.5f - radius),
                Vector3.up, Vector3.up * (height * 0.5f))
        {
        }

        internal BodyShape(float radius, float halfSegment, Vector3 axis,
            Vector3 center)
            : this(new CapsuleShape(radius, halfSegment, axis, center),
                default, default, default, 1)
        {
        }

        /// <summary>
        /// Only the first count capsules are folded into the extents. Unused slots stay default and
        /// are ignored by the loop and by Valid.
        /// </summary>
        internal BodyShape(CapsuleShape first, CapsuleShape second,
            CapsuleShape third, CapsuleShape fourth, int count)
        {
            this.first = first;
            this.second = second;
            this.third = third;
            this.fourth = fourth;
            Count = count;
            Radius = first.Radius;
            HalfSegment = first.HalfSegment;
            Axis = first.Axis;
            CenterOffset = first.CenterOffset;
            float bottom = first.Bottom;
            float top = first.Top;
            float reach = first.Reach;
            for (int part = 1; part < count; part++)
            {
                CapsuleShape capsule = part == 1 ? second
                    : part == 2 ? third : fourth;
                bottom = Mathf.Min(bottom, capsule.Bottom);
                top = Mathf.Max(top, capsule.Top);
                reach = Mathf.Max(reach, capsule.Reach);
                Radius = Mathf.Max(Radius, capsule.Radius);
            }

            // BottomOffset is clamped to zero or below. A walker whose capsule reaches .3 below
            // its root gets BottomOffset -.3 and Height top + .3. A body whose lowest capsule
            // point is above the root keeps 0, so the root itself counts as the support point.
            CapsuleBottom = bottom;
            BottomOffset = Mathf.Min(0f, CapsuleBottom);
            Height = top - BottomOffset;
            FootprintRadius = reach;
        }

        /// <summary>
        /// Any index above 2 returns the fourth slot. Callers loop only below Count.
        /// </summary>
        internal CapsuleShape Part(int index)
        {
            return index == 0 ? first : index == 1 ? second
                : index == 2 ? third : fourth;
        }

        internal bool Valid
        {
            get
            {
                // Valid only for one to four parts where every used capsule passes
                // CapsuleShape.Valid.
                if (Count is < 1 or > 4 || !first.Valid
                    || Count >= 2 && !second.Valid
                    || Count >= 3 && !third.Valid
                    || Count >= 4 && !fourth.Valid)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Rotates each capsule's axis and centre offset about the root. The constructor then
        /// recomputes extents, reach and bottom for the new facing.
        /// </summary>
        internal BodyShape Rotated(Quaternion turn)
        {
            return new BodyShape(first.Rotated(turn), second.Rotated(turn),
                third.Rotated(turn), fourth.Rotated(turn), Count);
        }

        /// <summary>Where the real body touches its support.</summary>
        internal Vector3 Feet(Vector3 root)
        {
            // BottomOffset is never positive, so the feet are at or below the root.
            return root + Vector3.up * BottomOffset;
        }

        /// <summary>Root position which rests every capsule of the body on a
        /// surface with the given normal.
        /// </summary>
        internal Vector3 RootOnFloor(Vector3 floor, Vector3 normal)
        {
            // The base lift keeps the support point .08 above the floor. Each capsule may then
            // demand more on a slope. Example: BottomOffset -.3 gives at least .38 before any
            // capsule is checked.
            float lift = 0.08f - BottomOffset;
            for (int part = 0; part < Count; part++)
            {
                lift = Mathf.Max(lift, Part(part).Lift(normal));
            }

            return floor + Vector3.up * lift;
        }

        /// <summary>
        /// Uses the first capsule only.
        /// </summary>
        internal void Ends(Vector3 root, out Vector3 first, out Vector3 second)
        {
            this.first.Ends(root, out first, out second);
        }
    }

    /// <summary>Capsule primitive measured from a collider.</summary>
    internal readonly struct CapsuleShape
    {
        internal readonly float Radius;
        internal readonly float HalfSegment;
        internal readonly Vector3 CenterOffset;
        internal readonly Vector3 Axis;

        internal CapsuleShape(float radius, float halfSegment, Vector3 axis,
            Vector3 center)
        {
            Radius = radius;
            HalfSegment = halfSegment;
            Axis = axis.normalized;
            CenterOffset = center;
        }

        /// <summary>
        /// Vertical extent of the capsule relative to the root: a tilted axis contributes only
        /// |Axis.y| of the half segment.
        /// </summary>
        internal float Bottom => CenterOffset.y - Radius
            - Mathf.Abs(Axis.y) * HalfSegment;
        internal float Top => CenterOffset.y + Radius
            + Mathf.Abs(Axis.y) * HalfSegment;
        /// <summary>
        /// Upper bound on horizontal distance from the root: the radius, plus the horizontal part
        /// of the half segment, plus the horizontal centre offset.
        /// </summary>
        internal float Reach => Radius + new Vector2(Axis.x, Axis.z).magnitude
            * HalfSegment + new Vector2(CenterOffset.x, CenterOffset.z).magnitude;
        /// <summary>
        /// Rejects radii outside .1..8, half segments outside 0..10, non-finite vectors and axes
        /// that are not near unit length. The axis test also rejects default, zero-axis capsules.
        /// </summary>
        internal bool Valid => Finite(Radius) && Radius is >= .1f and <= 8f
            && Finite(HalfSegment) && HalfSegment is >= 0f and <= 10f
            && WolfState.IsFinite(CenterOffset) && WolfState.IsFinite(Axis)
            && Axis.sqrMagnitude > .9f;

        internal CapsuleShape Rotated(Quaternion turn)
        {
            return new CapsuleShape(Radius, HalfSegment, turn * Axis,
                turn * CenterOffset);
        }

        /// <summary>
        /// Support distance along the normal is Radius + .08 + HalfSegment·|n·axis|, minus the
        /// centre's own offset along the normal. Dividing by normal.y, floored at .7, turns that
        /// into vertical lift. Example on a flat floor with radius .5, half segment .5 and centre 1
        /// up: .5 + .08 + .5 - 1 = .08.
        /// </summary>
        internal float Lift(Vector3 normal)
        {
            return (Radius + .08f + HalfSegment * Mathf.Abs(
                Vector3.Dot(normal, Axis)) - Vector3.Dot(normal, CenterOffset))
                / Mathf.Max(.7f, normal.y);
        }

        /// <summary>
        /// Segment endpoints in world space. Physics capsule queries take these plus the radius.
        /// </summary>
        internal void Ends(Vector3 root, out Vector3 first, out Vector3 second)
        {
            Vector3 center = root + CenterOffset;
            first = center - Axis * HalfSegment;
            second = center + Axis * HalfSegment;
        }
    }

    /// <summary>
    /// Measures every active solid capsule collider belonging to the mount.
    /// Objects under Sadle are attachment mounts, not support colliders.
    /// </summary>
    internal static bool TryShape(Character character, out BodyShape shape)
    {
        // A destroyed character compares false, so it is passed on as null and measurement fails.
        return TryShape(character ? character.gameObject : null, out shape);
    }

    /// <summary>
    /// Measures a non-instantiated prefab exactly like the spawned creature.
    /// </summary>
    internal static bool TryShape(GameObject root, out BodyShape shape)
    {
        shape = default;
        if (!root)
        {
            return false;
        }

        // Inactive children are included here, and ActiveWithin filters them relative to the root
        // instead. This lets a prefab asset that is not in any active hierarchy be measured the
        // same way as a spawned creature.
        Capsules.Clear();
        root.GetComponentsInChildren(true, Capsules);
        Rigidbody body = root.GetComponent<Rigidbody>();
        CapsuleShape first = default;
        CapsuleShape second = default;
        CapsuleShape third = default;
        CapsuleShape fourth = default;
        int count = 0;
        for (int i = 0; i < Capsules.Count; i++)
        {
            CapsuleCollider capsule = Capsules[i];
            // Skips disabled or trigger colliders, colliders governed by a different rigidbody,
            // anything under a Sadle, branches switched off below the root, and layers that cannot
            // collide with any ground layer.
            if (!capsule || !capsule.enabled || capsule.isTrigger
                || NearestBody(capsule.transform) != body
                || capsule.GetComponentInParent<Sadle>(true)
                || !ActiveWithin(capsule.transform, root.transform)
                || !CollidesWithGround(capsule.gameObject.layer))
            {
                continue;
            }

            CapsuleShape piece = ReadCapsule(root.transform, capsule);
            // More than four qualifying capsules, or any invalid one, fails the whole measurement
            // instead of dropping pieces.
            if (!piece.Valid || count >= 4)
            {
                return false;
            }

            if (count == 0)
            {
                first = piece;
            }
            else if (count == 1)
            {
                second = piece;
            }
            else if (count == 2)
            {
                third = piece;
            }
            else
            {
                fourth = piece;
            }

            count++;
        }

        // With zero qualifying capsules, count is 0 and Valid reports false.
        shape = new BodyShape(first, second, third, fourth, count);
        return shape.Valid;
    }

    private static CapsuleShape ReadCapsule(Transform root,
        CapsuleCollider capsule)
    {
        // Follows the usual capsule scaling: height scales with the axis component of the scale,
        // radius with the larger of the other two. Example: direction 1, scale (2, 3, 1), radius
        // .5, height 4 gives radius 1 and half segment 4·3·.5 - 1 = 5.
        Vector3 scale = capsule.transform.lossyScale;
        scale = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y),
            Mathf.Abs(scale.z));
        int axis = capsule.direction;
        float length = axis == 0 ? scale.x : axis == 1 ? scale.y : scale.z;
        float orthogonal = axis == 0 ? Mathf.Max(scale.y, scale.z)
            : axis == 1 ? Mathf.Max(scale.x, scale.z)
            : Mathf.Max(scale.x, scale.y);
        float radius = capsule.radius * orthogonal;
        float halfSegment = Mathf.Max(0f, capsule.height * length * .5f
            - radius);
        Vector3 axisDirection = axis == 0 ? Vector3.right
            : axis == 1 ? Vector3.up : Vector3.forward;
        Vector3 transformedAxis = capsule.transform
            .TransformDirection(axisDirection).normalized;
        // The centre offset is relative to the root position only, not the root rotation, so the
        // shape matches the current world facing. Rotated is used to predict another facing.
        return new CapsuleShape(radius, halfSegment, transformedAxis,
            capsule.transform.TransformPoint(capsule.center) - root.position);
    }

    private static bool ActiveWithin(Transform child, Transform root)
    {
        // Stops at the root without checking the root itself, so an inactive prefab root still
        // measures.
        for (Transform transform = child; transform && transform != root;
            transform = transform.parent)
        {
            if (!transform.gameObject.activeSelf)
            {
                return false;
            }
        }

        return true;
    }

    private static Rigidbody NearestBody(Transform child)
    {
        // Checks the child first, then each parent. The first rigidbody found decides which body a
        // collider belongs to.
        for (Transform transform = child; transform; transform = transform.parent)
        {
            Rigidbody body = transform.GetComponent<Rigidbody>();
            if (body)
            {
                return body;
            }
        }

        return null;
    }

    private static bool CollidesWithGround(int layer)
    {
        // The stamp is offset by one so the zero-filled arrays never match a real frame stamp.
        int stamp = Time.frameCount + 1;
        if (GroundCollisionFrames[layer] == stamp)
        {
            return GroundCollision[layer];
        }

        GroundCollisionFrames[layer] = stamp;
        bool result = false;
        // A layer qualifies if it is not set to ignore collisions with at least one ground layer.
        for (int other = 0; other < 32; other++)
        {
            if ((GroundMask & (1 << other)) != 0
                && !Physics.GetIgnoreLayerCollision(layer, other))
            {
                result = true;
                break;
            }
        }

        return GroundCollision[layer] = result;
    }

    internal static bool TryNear(Player player, Character mount,
        out Vector3 position)
    {
        // The player's position is the fallback result when any check fails.
        position = player ? player.transform.position : Vector3.zero;
        return player && mount && TryShape(mount, out BodyShape shape)
            && TryNearPlayer(player, shape, mount.transform,
                mount.transform.position, out position);
    }

    internal static bool TryNear(Player player, GameObject prefab,
        out Vector3 position)
    {
        position = player ? player.transform.position : Vector3.zero;
        // The origin is placed far away so the no-relocation distance test in TryGeometry never
        // fires for a prefab, which has no current position.
        return player && TryShape(prefab, out BodyShape shape)
            && TryNearPlayer(player, shape, null,
                new Vector3(float.MaxValue, 0f, 0f), out position);
    }

    internal static bool TryNear(Player player, GameObject prefab,
        Quaternion rotation, out Vector3 position)
    {
        position = player ? player.transform.position : Vector3.zero;
        if (!player || !prefab || !TryShape(prefab, out BodyShape shape)
            || !Finite(rotation.x) || !Finite(rotation.y)
            || !Finite(rotation.z) || !Finite(rotation.w))
        {
            return false;
        }

        // The measured capsule offsets already include the prefab's own rotation. Undoing it and
        // applying the requested rotation yields the body as it would stand spawned with that
        // facing.
        Quaternion turn = rotation * Quaternion.Inverse(prefab.transform.rotation);
        shape = shape.Rotated(turn);
        return TryNearPlayer(player, shape, null,
            new Vector3(float.MaxValue, 0f, 0f), out position);
    }

    private static bool TryNearPlayer(Player player, BodyShape shape,
        Transform ignored, Vector3 origin, out Vector3 position)
    {
        // The search radius is capped at 15, the largest TryGeometry accepts.
        return TryNearPlayer(player, shape, ignored, origin,
            Mathf.Min(15f, MountSettings.ArrivalDistance),
            out position, out _, out _);
    }

    internal static bool TryRecoverNear(Player player, Character mount,
        out Vector3 position, out string reason, out int tested)
    {
        position = player ? player.transform.position : Vector3.zero;
        // These defaults survive when the player, mount or shape check fails before the search
        // runs.
        reason = "invalid-actor";
        tested = 0;
        return player && mount && TryShape(mount, out BodyShape shape)
            && TryNearPlayer(player, shape, mount.transform,
                mount.transform.position, CallRecoveryRadius,
                out position, out reason, out tested);
    }

    private static bool TryNearPlayer(Player player, BodyShape shape,
        Transform ignored, Vector3 origin, float radius,
        out Vector3 position, out string reason, out int tested)
    {
        position = player.transform.position;
        reason = "unavailable-player";
        tested = 0;
        // A player in any of these states is not used as an anchor, and neither is one whose area
        // is not loaded.
        if (player.IsDead() || player.IsTeleporting()
            || player.GetStandingOnShip() || player.IsAttachedToShip()
            || player.IsRiding() || !AreaReady(position))
        {
            return false;
        }

        // The player's position serves as the anchor, and AreaReady and EnvironmentSafe are
        // supplied as the load and hazard tests.
        return TryGeometry(position, origin, shape, ignored, radius,
            AreaReady, EnvironmentSafe, out position, out reason, out tested);
    }

    internal static bool TryHome(Character mount, Vector3 home,
        out Vector3 position)
    {
        return TryRecoverHome(mount, home, out position,
            out _, out _);
    }

    internal static bool TryRecoverHome(Character mount, Vector3 home,
        out Vector3 position, out string reason, out int tested)
    {
        position = home;
        reason = "invalid-mount";
        tested = 0;
        if (!mount || !TryShape(mount, out BodyShape shape))
        {
            return false;
        }

        // Home is a root position, so Feet converts it to a support point before the floor search.
        // The radius is capped at 5, and the mount's colliders are ignored in overlap tests.
        return TryGeometry(shape.Feet(home), mount.transform.position, shape,
            mount.transform, Mathf.Min(5f,
                MountSettings.GuardRadius), AreaReady,
            EnvironmentSafe, out position, out reason, out tested);
    }

    internal static bool TryGeometry(Vector3 anchor, Vector3 origin,
        BodyShape shape, Transform ignored, float maximumRadius,
        System.Func<Vector3, bool> loaded,
        System.Func<Vector3, float, bool> safe,
        out Vector3 landing, out string reason, out int tested)
    {
        landing = anchor;
        reason = "invalid-shape";
        tested = 0;
        // The radius must lie within .5..15; any failed input leaves reason as invalid-shape.
        if (!shape.Valid || !WolfState.IsFinite(anchor)
            || !WolfState.IsFinite(origin) || !Finite(maximumRadius)
            || maximumRadius < 0.5f || maximumRadius > 15f
            || loaded == null || safe == null)
        {
            return false;
        }

        if (!loaded(anchor))
        {
            reason = "anchor-unloaded";
            return false;
        }

        // The anchor must have walkable floor within ±.7 of its own height.
        if (!TryFloor(anchor, anchor.y, .7f, out Vector3 anchorFloor,
            out _))
        {
            reason = "anchor-floor";
            return false;
        }

        for (int candidate = 0; candidate < PlacementCandidates; candidate++)
        {
            tested++;
            // Candidate 0 is the anchor floor itself. Candidates 1–4 stay within min(5, maximum)
            // at 70%, and candidates 5–7 use 95% of the full radius. Neither is ever closer than
            // footprint + 1 unless the maximum caps it. Example with maximum 12 and footprint 1.5:
            // radius 3.5 for 1–4 and 11.4 for 5–7.
            float maximum = candidate < 5 ? Mathf.Min(5f, maximumRadius)
                : maximumRadius;
            float radius = Mathf.Min(maximum,
                Mathf.Max(shape.FootprintRadius + 1f,
                    maximum * (candidate < 5 ? .7f : .95f)));
            // Successive candidates step by about 2.4 radians, so directions spread around the
            // anchor without repeating.
            float angle = candidate * 2.399963f;
            Vector3 floor = candidate == 0 ? anchorFloor
                : anchorFloor + new Vector3(Mathf.Sin(angle), 0f,
                    Mathf.Cos(angle)) * radius;
            if (!loaded(floor))
            {
                reason = "candidate-unloaded";
                continue;
            }

            // The walk replaces floor with the height and normal found at the last corridor
            // sample.
            if (!TryPlacementCorridor(anchorFloor, floor,
                shape.FootprintRadius, ignored, loaded, safe, out floor,
                out Vector3 normal, out reason))
            {
                continue;
            }

            if (!Supported(floor, normal, shape))
            {
                reason = "destination-edge";
                continue;
            }

            Vector3 candidateRoot = shape.RootOnFloor(floor, normal);
            // A spot within .75 of the origin is not a relocation, so the search moves on to the
            // next candidate.
            if (Vector3.Distance(candidateRoot, origin) < 0.75f)
            {
                reason = "no-relocation";
            }
            else if (!ClearBody(candidateRoot, shape, ignored, OccupancyMask))
            {
                reason = "occupied";
            }
            else if (!safe(shape.Feet(candidateRoot), shape.FootprintRadius))
            {
                reason = "unsafe-environment";
            }
            else
            {
                landing = candidateRoot;
                reason = "safe";
                return true;
            }
        }

        // On failure, reason holds whatever the last tested candidate reported.
        return false;
    }

    private static bool TryPlacementCorridor(Vector3 fromFloor,
        Vector3 destination, float footprint, Transform ignored, System.Func<Vector3, bool> loaded,
        System.Func<Vector3, float, bool> safe, out Vector3 floor,
        out Vector3 normal, out string reason)
    {
        floor = fromFloor;
        normal = Vector3.up;
        reason = "placement-corridor";
        // Samples every .25 horizontally, including both ends. Example: 3.5 away gives 14 steps
        // and 15 samples.
        int steps = Mathf.Max(1, Mathf.CeilToInt(
            DistanceXZ(fromFloor, destination) / 0.25f));
        for (int step = 0; step <= steps; step++)
        {
            Vector3 floorSample = Vector3.Lerp(fromFloor, destination,
                (float)step / steps);
            if (!loaded(floorSample))
            {
                reason = "corridor-unloaded";
                return false;
            }

            // Each sample must find floor within .35 of the previous one. A larger step counts as
            // a gap, which keeps the walk on one surface.
            if (!TryFloor(floorSample, floor.y, .35f, out Vector3 next,
                out normal))
            {
                reason = "corridor-gap";
                return false;
            }

            // Only a thin column, radius .2 and .35 to 1.15 above the floor, is tested along the
            // way. The full body is checked only at the chosen candidate.
            if (!ClearArrivalColumn(next, ignored, .2f)
                || (step > 0 && !SweepArrivalColumn(floor, next, 0.2f)))
            {
                reason = "corridor-obstacle";
                return false;
            }

            if (!safe(next, footprint))
            {
                reason = "unsafe-corridor";
                return false;
            }

            floor = next;
        }

        reason = "same-surface";
        return true;
    }

    /// <summary>
    /// Read-only check that a walk from a body root to a floor point stays
    /// on one clear, safe surface.
    /// </summary>
    internal static bool TrySameSurface(Vector3 from, Vector3 to,
        BodyShape shape, Transform ignored, out string reason)
    {
        reason = "distance";
        // From is a body root, so the walk starts at the feet. Targets beyond 15.1 horizontally or
        // 3 vertically are refused outright.
        Vector3 origin = shape.Feet(from);
        if (!shape.Valid || !WolfState.IsFinite(from)
            || !WolfState.IsFinite(to)
            || DistanceXZ(from, to) > 15.1f
            || Mathf.Abs(origin.y - to.y) > 3f)
        {
            return false;
        }

        if (!TryFloor(origin, origin.y, .7f, out Vector3 startFloor,
            out _))
        {
            reason = "origin-floor";
            return false;
        }

        // Samples every .2, with .15-radius columns, for a finer check than placement uses.
        int steps = Mathf.Max(1, Mathf.CeilToInt(
            DistanceXZ(startFloor, to) / .2f));
        Vector3 floor = startFloor;
        for (int step = 0; step <= steps; step++)
        {
            Vector3 horizontal = Vector3.Lerp(startFloor, to,
                (float)step / steps);
            if (!AreaReady(horizontal))
            {
                reason = "arrival-unloaded";
                return false;
            }

            if (!TryFloor(horizontal, floor.y, .35f, out Vector3 next,
                out _))
            {
                reason = "arrival-gap";
                return false;
            }

            if (!ClearArrivalColumn(next, ignored, .15f)
                || (step > 0 && !SweepArrivalColumn(floor, next, .15f)))
            {
                reason = "arrival-obstacle";
                return false;
            }

            if (Dangerous(next, .15f))
            {
                reason = "arrival-unsafe";
                return false;
            }

            floor = next;
        }

        // The final sampled floor must lie within .75 of the target height, or the walk ended on a
        // different layer.
        if (Mathf.Abs(floor.y - to.y) > .75f)
        {
            reason = "different-floor";
            return false;
        }

        reason = "same-surface";
        return true;
    }

    private static bool ClearArrivalColumn(Vector3 floor, Transform ignored,
        float radius)
    {
        // The capsule starts .35 above the floor, so with radius .2 its lowest point is still .15
        // clear of the floor being stood on.
        int count = Physics.OverlapCapsuleNonAlloc(floor + Vector3.up * .35f,
            floor + Vector3.up * 1.15f, radius, Occupants, GroundMask,
            QueryTriggerInteraction.Ignore);
        // A full buffer may hide further hits, so it counts as blocked.
        if (count >= Occupants.Length)
        {
            return false;
        }

        for (int i = 0; i < count; i++)
        {
            // Colliders that are part of the ignored transform, such as the mount itself, do not
            // block.
            if (Occupants[i]
                && (!ignored || !Occupants[i].transform.IsChildOf(ignored)))
            {
                return false;
            }
        }

        return true;
    }

    private static bool SweepArrivalColumn(Vector3 from, Vector3 to,
        float radius)
    {
        Vector3 delta = to - from;
        // A near-zero move counts as clear without a cast.
        return delta.sqrMagnitude < 1e-6f
            || !Physics.CapsuleCast(from + Vector3.up * .35f,
                from + Vector3.up * 1.15f, radius, delta.normalized,
                delta.magnitude, GroundMask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Finds a safe nearby surface reachable from the mount's current
    /// position, swimming out of water when the mount can swim.
    /// </summary>
    internal static bool TryEscape(Character mount, ref int cursor,
        out Vector3 landing)
    {
        landing = mount ? mount.transform.position : Vector3.zero;
        if (!mount || !TryShape(mount, out BodyShape shape)
            || !AreaReady(landing))
        {
            return false;
        }

        Vector3 origin = shape.Feet(landing);
        // A swimmer in water, but not in lava, escapes from where it floats. Other mounts must
        // first snap to a floor within ±.7.
        bool submerged = mount.m_canSwim && mount.InWater()
            && !mount.InLava();
        if (!submerged && !TryFloor(origin, origin.y, .7f, out origin,
            out _))
        {
            return false;
        }

        for (int attempt = 0; attempt < 4; attempt++)
        {
            // The cursor persists across calls through ref, so each call tries the next four of 32
            // probes. Example: cursor 10 gives index 10, which is ring 8 at 90°.
            int index = cursor++ % 32;
            // Every probe clears the body's footprint by at least 2.
            float radius = Mathf.Max(EscapeRadii[index / 8], shape.FootprintRadius + 2f);
            float angle = (index % 8) * (Mathf.PI * 2f / 8f);
            Vector3 floor = origin + new Vector3(Mathf.Sin(angle), 0f,
                Mathf.Cos(angle)) * radius;
            if (!AreaReady(floor))
            {
                continue;
            }

            // Escape passes dangerousStart, so the walk may begin inside a hazard. It then still
            // needs a clear body at the end and a safe environment at the feet.
            if (TryCorridor(origin, floor, shape, mount.transform, AreaReady,
                EnvironmentSafe, true, submerged, out Vector3 next, out _)
                && ClearBody(next, shape, mount.transform, OccupancyMask)
                && EnvironmentSafe(shape.Feet(next), shape.FootprintRadius))
            {
                landing = next;
                return true;
            }
        }

        return false;
    }

    private static bool TryCorridor(Vector3 fromFloor, Vector3 destination,
        BodyShape shape, Transform ignored, System.Func<Vector3, bool> loaded,
        System.Func<Vector3, float, bool> safe, bool dangerousStart,
        bool allowSwim, out Vector3 landing, out string reason)
    {
        landing = fromFloor;
        reason = "corridor-blocked";
        float distance = DistanceXZ(fromFloor, destination);
        // 24.1 covers the largest escape ring of 24.
        if (distance > 24.1f)
        {
            return false;
        }

        int steps = Mathf.Max(1,
            Mathf.CeilToInt(distance / 0.25f));
        bool safeSeen = !dangerousStart;
        // -10000 marks no water for a non-swimmer, so later tests compare against -9999.
        // SurfaceOffset is the start's depth below the water surface, clamped between -Height and
        // -.1, and swimming samples keep that depth.
        float liquid = allowSwim
            ? Floating.GetLiquidLevel(fromFloor, 1f, LiquidType.Water)
            : -10000f;
        float surfaceOffset = allowSwim
            ? Mathf.Clamp(fromFloor.y - liquid, -shape.Height, -0.1f)
            : 0f;
        Vector3 previous = fromFloor;
        Vector3 previousRoot = shape.RootOnFloor(fromFloor, Vector3.up);
        for (int step = 0; step <= steps; step++)
        {
            Vector3 horizontal = Vector3.Lerp(fromFloor, destination,
                (float)step / steps);
            if (!loaded(horizontal))
            {
                reason = "corridor-unloaded";
                return false;
            }

            // Each floor sample must lie within .65 of the previous one.
            bool groundVisible = TryFloor(horizontal, previous.y, .65f,
                out Vector3 floor, out Vector3 normal);
            float waterLevel = allowSwim
                ? Floating.GetLiquidLevel(horizontal, 1f, LiquidType.Water)
                : -10000f;
            // A sample counts as swimming when water exists there and either no ground was found
            // or the ground is more than .1 under the surface. Its floor becomes the water surface
            // plus the kept offset.
            bool submerged = allowSwim && waterLevel > -9999f
                && (!groundVisible || floor.y < waterLevel - .1f);
            if (submerged)
            {
                floor = new Vector3(horizontal.x, waterLevel + surfaceOffset,
                    horizontal.z);
                normal = Vector3.up;
            }
            else if (!groundVisible)
            {
                reason = "corridor-gap";
                return false;
            }
            else if (!Supported(floor, normal, shape))
            {
                reason = "corridor-edge";
                return false;
            }

            Vector3 root = shape.RootOnFloor(floor, normal);
            // The whole body must be clear of ground layers at each sample and swept from the
            // previous root. Here characters are not counted.
            if (!ClearBody(root, shape, ignored, GroundMask)
                || (step > 0 && !SweepBody(previousRoot, root, shape)))
            {
                return false;
            }

            bool current = Dangerous(floor, shape.FootprintRadius);
            // When escaping, boiling water for a non-swimmer or lava for a swimmer always aborts.
            // Dangerous samples are tolerated until the first safe one, and re-entering danger
            // after that aborts the walk.
            if (dangerousStart)
            {
                if ((!allowSwim && WolfLiquidHazards.IsBoilingWater(floor))
                    || (allowSwim && WolfLiquidHazards.LavaAtPoint(floor)))
                {
                    return false;
                }
                if (current && safeSeen)
                {
                    reason = "danger-reentry";
                    return false;
                }
                if (!current)
                {
                    safeSeen = true;
                }
            }
            else if (!safe(floor, shape.FootprintRadius))
            {
                reason = "unsafe-corridor";
                return false;
            }

            // The last sample must be dry ground that passes the safety callback.
            if (step == steps && (submerged
                || !safe(floor, shape.FootprintRadius)))
            {
                reason = "unsafe-destination";
                return false;
            }

            previous = floor;
            previousRoot = root;
        }

        // Returns the body root at the last sample, not the floor point.
        landing = previousRoot;
        reason = "same-surface";
        return true;
    }

    /// <summary>All footprint sample points must have the same support.</summary>
    private static bool Supported(Vector3 floor, Vector3 normal,
        BodyShape shape)
    {
        // Probes four points at 80% of the footprint radius along ±x and ±z. The expected height
        // follows the plane: support = floor.y - (n·offset)/n.y, which on a flat normal is just
        // floor.y. Each probe must land within .25 of it.
        float half = shape.FootprintRadius * .8f;
        for (int direction = 0; direction < 4; direction++)
        {
            Vector3 flat = direction == 0 ? Vector3.right
                : direction == 1 ? Vector3.left
                : direction == 2 ? Vector3.forward : Vector3.back;
            Vector3 offset = flat * half;
            float support = floor.y - Vector3.Dot(normal, offset) / normal.y;
            if (!TryFloor(floor + offset, support, .3f,
                out Vector3 sampled, out _)
                || Mathf.Abs(sampled.y - support) > 0.25f)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Finds static walkable ground closest to the expected height within
    /// the tolerance, ignoring ships and characters.
    /// </summary>
    private static bool TryFloor(Vector3 point, float expected,
        float tolerance, out Vector3 floor, out Vector3 normal)
    {
        floor = point;
        normal = Vector3.up;
        // The ray covers expected ± (tolerance + .1). Example: expected 10 and tolerance .7 start
        // the ray at 10.8 with length 1.6, ending at 9.2.
        int count = Physics.RaycastNonAlloc(new Vector3(point.x,
            expected + tolerance + .1f, point.z), Vector3.down, FloorHits,
            tolerance * 2f + .2f, GroundMask, QueryTriggerInteraction.Ignore);
        // A full hit buffer may hide the wanted surface, so it fails.
        if (count == 0 || count >= FloorHits.Length)
        {
            return false;
        }

        // Accepts only hits within tolerance and keeps the one closest to the expected height. It
        // rejects hits on rigidbodies, normals under .7 in y, ships and characters.
        float nearest = tolerance + .0001f;
        bool found = false;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = FloorHits[i];
            float surfaceDifference = Mathf.Abs(hit.point.y - expected);
            if (hit.collider && !hit.rigidbody && hit.normal.y >= .7f
                && surfaceDifference < nearest
                && !hit.collider.GetComponentInParent<Ship>()
                && !hit.collider.GetComponentInParent<Character>())
            {
                nearest = surfaceDifference;
                floor.y = hit.point.y;
                normal = hit.normal;
                found = true;
            }
        }

        return found;
    }

    /// <summary>All active capsule occupants must belong to the mount tree.</summary>
    private static bool ClearBody(Vector3 root, BodyShape shape,
        Transform ignored, int mask)
    {
        // Each capsule is tested at its place around the root, and any foreign collider fails the
        // check.
        for (int part = 0; part < shape.Count; part++)
        {
            CapsuleShape capsule = shape.Part(part);
            capsule.Ends(root, out Vector3 first, out Vector3 second);
            int count = Physics.OverlapCapsuleNonAlloc(first, second,
                capsule.Radius, Occupants, mask,
                QueryTriggerInteraction.Ignore);
            if (count >= Occupants.Length)
            {
                return false;
            }
            for (int i = 0; i < count; i++)
            {
                if (Occupants[i] && (!ignored
                    || !Occupants[i].transform.IsChildOf(ignored)))
                {
                    return false;
                }
            }
        }

        return true;
    }

    private static bool SweepBody(Vector3 from, Vector3 to,
        BodyShape shape)
    {
        Vector3 delta = to - from;
        if (delta.sqrMagnitude < 1e-6f)
        {
            return true;
        }

        // Each capsule sweeps along the root's displacement. ClearBody at each sample covers
        // overlaps at rest.
        for (int part = 0; part < shape.Count; part++)
        {
            CapsuleShape capsule = shape.Part(part);
            capsule.Ends(from, out Vector3 first, out Vector3 second);
            if (Physics.CapsuleCast(first, second, capsule.Radius,
                delta.normalized, delta.magnitude, GroundMask,
                QueryTriggerInteraction.Ignore))
            {
                return false;
            }
        }
        return true;
    }

    internal static bool TakePosition(Character mount, Vector3 position)
    {
        // Adds placement checks before the authorised move: the mount must be free, in a loaded
        // area and owned locally, and the spot must be safe and unoccupied.
        if (!mount || mount.IsDead() || HasRider(mount) || mount.IsRiding()
            || mount.IsAttachedToShip() || mount.GetStandingOnShip()
            || !WolfState.IsFinite(position) || !AreaReady(position))
        {
            return false;
        }

        ZNetView view = mount.GetComponent<ZNetView>();
        if (!view || !view.IsValid() || !view.IsOwner()
            || !TryShape(mount, out BodyShape shape))
        {
            return false;
        }

        if (!EnvironmentSafe(shape.Feet(position), shape.FootprintRadius)
            || !ClearBody(position, shape, mount.transform, OccupancyMask))
        {
            return false;
        }

        return TakeAuthorisedPosition(mount, position);
    }

    /// <summary>
    /// Moves the mount to the position, keeping its facing, without
    /// placement checks.
    /// </summary>
    internal static bool TakeAuthorisedPosition(Character mount,
        Vector3 position)
    {
        return TakeAuthorisedPosition(mount, position,
            mount ? mount.transform.rotation : Quaternion.identity);
    }

    /// <summary>
    /// Moves the mount to the position and facing without placement checks.
    /// </summary>
    internal static bool TakeAuthorisedPosition(Character mount,
        Vector3 position, Quaternion rotation)
    {
        // The rotation must be finite with squared length within .99..1.01, i.e. a unit
        // quaternion.
        if (!mount || mount.IsDead() || HasRider(mount) || mount.IsRiding()
            || mount.IsAttachedToShip() || mount.GetStandingOnShip()
            || !WolfState.IsFinite(position) || !Finite(rotation.x)
            || !Finite(rotation.y) || !Finite(rotation.z)
            || !Finite(rotation.w)
            || Quaternion.Dot(rotation, rotation) < .99f
            || Quaternion.Dot(rotation, rotation) > 1.01f)
        {
            return false;
        }

        ZNetView view = mount.GetComponent<ZNetView>();
        if (!view || !view.IsValid() || !view.IsOwner()
            || MountStorage.Busy(view.GetZDO()))
        {
            return false;
        }

        // No equipment, storage, riding, or animator mode is touched.
        mount.StopMovement();
        Rigidbody body = mount.GetComponent<Rigidbody>();
        if (body)
        {
            body.position = position;
            body.rotation = rotation;
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }

        mount.transform.SetPositionAndRotation(position, rotation);
        // The recorded peak air altitude starts at the new height rather than the old position,
        // and velocity and push are cleared.
        MaxAirAltitude(mount) = position.y;
        CurrentVelocity(mount) = Vector3.zero;
        PushForce(mount) = Vector3.zero;

        // The ZDO gets the same pose so networked state matches. SyncNow then sends the transform
        // at once rather than waiting for the next sync.
        ZDO zdo = view.GetZDO();
        zdo.SetPosition(position);
        zdo.SetRotation(mount.transform.rotation);

        // These APIs do not cancel/teleport a rider.
        mount.GetComponent<BaseAI>()?.ResetRandomMovement();
        mount.GetComponent<ZSyncTransform>()?.SyncNow();
        return true;
    }

    /// <summary>
    /// A rider counts if the ZDO state, the character itself or the tameable's saddle user reports
    /// one.
    /// </summary>
    internal static bool HasRider(Character mount)
    {
        if (!mount)
        {
            return false;
        }

        ZNetView view = mount.GetComponent<ZNetView>();
        if (view && view.IsValid() && MountState.HasRider(view.GetZDO()))
        {
            return true;
        }

        Tameable tameable = mount.GetComponent<Tameable>();
        return mount.HaveRider()
            || (tameable && tameable.m_saddle
                && tameable.m_saddle.HaveValidUser());
    }

    /// <summary>
    /// Non-finite points count as dangerous. Boiling water and lava always do. With AvoidHazards
    /// set, WolfHazards decides; otherwise only active, non-player-only burning effect areas within
    /// radius of a point .35 above the feet count.
    /// </summary>
    internal static bool Dangerous(Vector3 feet, float radius)
    {
        if (!WolfState.IsFinite(feet))
        {
            return true;
        }

        if (WolfLiquidHazards.IsBoilingWater(feet)
            || WolfLiquidHazards.LavaAtPoint(feet))
        {
            return true;
        }

        if (Settings.AvoidHazards)
        {
            return WolfHazards.IsDangerous(feet, radius);
        }

        List<EffectArea> areas = EffectArea.GetAllAreas();
        Vector3 sample = feet + Vector3.up * 0.35f;
        for (int i = 0; i < areas.Count; i++)
        {
            EffectArea area = areas[i];
            if (!area || !area.isActiveAndEnabled || area.m_playerOnly
                || (area.m_type & EffectArea.Type.Burning) == 0)
            {
                continue;
            }

            Collider collider = area.GetComponent<Collider>();
            if (!collider || !collider.enabled
                || !collider.gameObject.activeInHierarchy)
            {
                continue;
            }

            float distanceSqr = (collider.ClosestPoint(sample)
                - sample).sqrMagnitude;
            if (distanceSqr <= radius * radius)
            {
                return true;
            }
        }
        return false;
    }

    private static bool EnvironmentSafe(Vector3 feet, float radius)
    {
        // Also fails when ZoneSystem is missing or WolfRescuePlacement rejects the spot.
        return !Dangerous(feet, radius)
            && ZoneSystem.instance
            && WolfRescuePlacement.EnvironmentSafe(feet, radius,
                out _);
    }

    private static bool AreaReady(Vector3 point)
    {
        // Both the scene objects and the zone must be loaded at the point.
        return ZNetScene.instance && ZoneSystem.instance
            && ZNetScene.instance.IsAreaReady(point)
            && ZoneSystem.instance.IsZoneLoaded(point);
    }

    private static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    internal static float DistanceXZ(Vector3 first, Vector3 second)
    {
        // The vectors are copies, so zeroing y does not affect the caller's values.
        first.y = second.y = 0f;
        return Vector3.Distance(first, second);
    }
}
