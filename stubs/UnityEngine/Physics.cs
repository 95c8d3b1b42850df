// Stand-in for UnityEngine physics (colliders, rigidbodies, Physics queries, layers, Bounds), plain, so the
// plug-in builds and runs here. The world is the flat ground y = 0 (a terrain collider on the "terrain" layer)
// plus every enabled collider on an active GameObject. Rays and casts march toward each shape by its distance;
// overlaps compare distances.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Physics queries collect every enabled collider on an active object and turn each into a
    /// Shape through ShapeAt. They then either march a swept segment toward that shape (Sweep,
    /// behind the ray, line, sphere and capsule casts) or compare its distance with zero (Overlap,
    /// behind the checks and overlap queries). Unlike Unity, nothing here simulates, so bodies
    /// never move or collide on their own.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    /// <summary>A collider's world shape: a segment inflated by a radius, an oriented box, or the ground half-space.</summary>
    internal struct Shape
    {
        internal Vector3 P0, P1, Extents;
        internal Quaternion Rotation;
        internal float Radius;
        internal bool Box, Ground;

        /// <summary>The nearest point of the shape's core (the segment, the solid box, the ground's solid).</summary>
        internal Vector3 CoreClosest(Vector3 p)
        {
            if (Ground) return new Vector3(p.x, Math.Min(p.y, 0f), p.z);
            if (Box)
            {
                Vector3 local = Quaternion.Inverse(Rotation) * (p - P0);
                local = new Vector3(Mathf.Clamp(local.x, -Extents.x, Extents.x), Mathf.Clamp(local.y, -Extents.y, Extents.y),
                    Mathf.Clamp(local.z, -Extents.z, Extents.z));
                return P0 + Rotation * local;
            }
            return SegmentPoint(P0, P1, p);
        }

        internal static Vector3 SegmentPoint(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            return len < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        internal float Distance(Vector3 p) => (p - CoreClosest(p)).magnitude - Radius;

        internal Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 core = CoreClosest(p), away = p - core;
            float m = away.magnitude;
            return m <= Radius ? p : core + away * (Radius / m);
        }

        /// <summary>Distance from the segment a-b (inflated by radius) to this shape, and the segment point nearest it.</summary>
        internal float Distance(Vector3 a, Vector3 b, float radius, out Vector3 nearest)
        {
            float lo = 0f, hi = 1f;
            if ((b - a).sqrMagnitude > 1e-12f)
                for (int i = 0; i < 40; i++)
                {
                    float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                    if (Distance(Vector3.LerpUnclamped(a, b, m1)) <= Distance(Vector3.LerpUnclamped(a, b, m2))) hi = m2; else lo = m1;
                }
            nearest = Vector3.LerpUnclamped(a, b, (lo + hi) / 2f);
            return Distance(nearest) - radius;
        }

        internal Bounds Bounds()
        {
            if (Ground) return new Bounds(new Vector3(0, -500f, 0), new Vector3(1e6f, 1000f, 1e6f));
            if (Box)
            {
                Vector3 x = Rotation * new Vector3(Extents.x, 0, 0), y = Rotation * new Vector3(0, Extents.y, 0), z = Rotation * new Vector3(0, 0, Extents.z);
                var e = new Vector3(Math.Abs(x.x) + Math.Abs(y.x) + Math.Abs(z.x), Math.Abs(x.y) + Math.Abs(y.y) + Math.Abs(z.y),
                    Math.Abs(x.z) + Math.Abs(y.z) + Math.Abs(z.z));
                return new Bounds(P0, e * 2f);
            }
            var bounds = new Bounds(P0, Vector3.one * (2f * Radius));
            bounds.Encapsulate(new Bounds(P1, Vector3.one * (2f * Radius)));
            return bounds;
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds => WorldShape().Bounds();

        /// <summary>The point itself when inside the collider, else the nearest point on its surface.</summary>
        public Vector3 ClosestPoint(Vector3 position) => WorldShape().ClosestPoint(position);

        internal Shape WorldShape() => ShapeAt(transform.position, transform.rotation);
        internal abstract Shape ShapeAt(Vector3 position, Quaternion rotation);

        internal Vector3 Scale
        {
            get { Vector3 s = transform.lossyScale; return new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)); }
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis of the capsule: 0 = x, 1 = y, 2 = z.</summary>
        public int direction { get; set; } = 1;

        internal override Shape ShapeAt(Vector3 position, Quaternion rotation)
        {
            Vector3 s = Scale, axis = Vector3.zero;
            axis[direction] = 1f;
            float r = radius * Math.Max(s[(direction + 1) % 3], s[(direction + 2) % 3]);
            float half = Math.Max(height * s[direction] / 2f - r, 0f);
            Vector3 c = position + rotation * Vector3.Scale(transform.lossyScale, center);
            return new Shape { P0 = c - rotation * axis * half, P1 = c + rotation * axis * half, Radius = r };
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override Shape ShapeAt(Vector3 position, Quaternion rotation)
        {
            Vector3 s = Scale, c = position + rotation * Vector3.Scale(transform.lossyScale, center);
            return new Shape { P0 = c, P1 = c, Radius = radius * Math.Max(s.x, Math.Max(s.y, s.z)) };
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Shape ShapeAt(Vector3 position, Quaternion rotation)
        {
            Vector3 c = position + rotation * Vector3.Scale(transform.lossyScale, center);
            return new Shape { Box = true, P0 = c, P1 = c, Rotation = rotation, Extents = Vector3.Scale(Scale, size) / 2f };
        }
    }

    /// <summary>No mesh data exists here, so a mesh collider is only the point at its centre.</summary>
    public class MeshCollider : Collider
    {
        public bool convex { get; set; }

        internal override Shape ShapeAt(Vector3 position, Quaternion rotation) =>
            new Shape { Box = true, P0 = position, P1 = position, Rotation = rotation };
    }

    /// <summary>The stand-in world's ground: everything at or below y = 0.</summary>
    public class TerrainCollider : Collider
    {
        internal override Shape ShapeAt(Vector3 position, Quaternion rotation) => new Shape { Ground = true };
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Reads and writes go straight to the transform here, whereas Unity's Rigidbody.position
        /// setter moves the body in the physics scene and updates the transform only after the next
        /// physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Both velocities are only stored and nothing here integrates them, while Unity moves a
        /// non-kinematic body by its velocities on every physics step.
        /// </summary>
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
        public Transform transform => collider ? collider.transform : null;
    }

    public struct Ray
    {
        public Vector3 origin { get; set; }
        /// <summary>
        /// The setter keeps the vector as given, while Unity's Ray normalizes direction when it is
        /// set as well as in the constructor.
        /// </summary>
        public Vector3 direction { get; set; }
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct Bounds
    {
        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }

        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size / 2f; }

        public Vector3 size { get => extents * 2f; set => extents = value / 2f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Expand(float amount) => extents += Vector3.one * (amount / 2f);
        public void Expand(Vector3 amount) => extents += amount / 2f;
        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
        public void Encapsulate(Bounds bounds) { Encapsulate(bounds.min); Encapsulate(bounds.max); }
        public void SetMinMax(Vector3 min, Vector3 max) { extents = (max - min) / 2f; center = min + extents; }

        public bool Contains(Vector3 point) =>
            point.x >= min.x && point.x <= max.x && point.y >= min.y && point.y <= max.y && point.z >= min.z && point.z <= max.z;
        public bool Intersects(Bounds other) =>
            min.x <= other.max.x && max.x >= other.min.x && min.y <= other.max.y && max.y >= other.min.y && min.z <= other.max.z && max.z >= other.min.z;
        public Vector3 ClosestPoint(Vector3 point) => Vector3.Min(Vector3.Max(point, min), max);
        public float SqrDistance(Vector3 point) => (ClosestPoint(point) - point).sqrMagnitude;

        /// <summary>Slab test: the distance along the ray where it enters the box (0 when it starts inside).</summary>
        public bool IntersectRay(Ray ray, out float distance)
        {
            float near = 0f, far = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float o = ray.origin[i], d = ray.direction[i], lo = min[i], hi = max[i];
                if (Math.Abs(d) < 1e-9f) { if (o < lo || o > hi) { distance = 0; return false; } continue; }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                near = Math.Max(near, Math.Min(t1, t2)); far = Math.Min(far, Math.Max(t1, t2));
            }
            distance = near;
            return near <= far;
        }
    }

    public struct LayerMask
    {
        /// <summary>The layers of the stand-in: Unity's builtins and the game's layers the plug-in names.</summary>
        private static readonly string[] Names = new string[32];

        static LayerMask()
        {
            Names[0] = "Default"; Names[1] = "TransparentFX"; Names[2] = "Ignore Raycast"; Names[4] = "Water"; Names[5] = "UI";
            Names[9] = "character"; Names[10] = "piece"; Names[11] = "terrain"; Names[12] = "item"; Names[15] = "static_solid";
            Names[17] = "character_ghost"; Names[18] = "hitbox"; Names[20] = "Default_small"; Names[26] = "character_net";
            Names[28] = "vehicle";
        }

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;
        public static bool queriesHitTriggers { get; set; } = true;

        private static readonly HashSet<(int, int)> IgnoredPairs = new HashSet<(int, int)>();
        private static readonly HashSet<(int, int)> IgnoredLayers = new HashSet<(int, int)>();
        private static TerrainCollider ground;

        /// <summary>The ground of the stand-in world (y = 0, layer "terrain"); made on first use, and again if destroyed.</summary>
        public static TerrainCollider Ground
        {
            get
            {
                if (!ground) ground = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") }.AddComponent<TerrainCollider>();
                return ground;
            }
        }

        private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers)
        {
            _ = Ground;
            bool withTriggers = triggers == QueryTriggerInteraction.Collide || triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (var c in go.components.OfType<Collider>())
                    if (c.enabled && (withTriggers || !c.isTrigger)) yield return c;
            }
        }

        /// <summary>
        /// Sweeps the segment a-b inflated by radius along direction up to maxDistance against every collider.
        /// Colliders touched at the start are left out unless includeStartOverlaps (then distance 0, point zero,
        /// normal against the sweep, as Unity reports them).
        /// </summary>
        private static List<RaycastHit> Sweep(Vector3 a, Vector3 b, float radius, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction triggers, bool includeStartOverlaps)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            // An infinite reach becomes 100000 units and each collider gets at most 100 marching
            // steps, so a far or grazing contact can be missed here. Unity's casts with an
            // infinite distance reach any collider in the scene.
            if (float.IsInfinity(maxDistance)) maxDistance = 1e5f;
            foreach (Collider c in Colliders(layerMask, triggers))
            {
                Shape shape = c.WorldShape();
                float t = 0f, previousT = 0f, previous = float.MaxValue;
                Vector3 nearest, outside = Vector3.zero;
                for (int i = 0; i < 100 && t <= maxDistance; i++)
                {
                    float d = shape.Distance(a + dir * t, b + dir * t, radius, out nearest);
                    if (d < 1e-3f)
                    {
                        if (i == 0 && d < 0)
                        {
                            if (includeStartOverlaps) hits.Add(new RaycastHit { collider = c, normal = -dir });
                            break;
                        }
                        if (i == 0) outside = nearest - shape.CoreClosest(nearest);
                        float m = outside.magnitude;
                        hits.Add(new RaycastHit { collider = c, distance = t, point = shape.ClosestPoint(nearest), normal = m > 0 ? outside / m : -dir });
                        break;
                    }
                    // The distance is convex along the sweep: once it stops falling it never reaches zero, and
                    // neither the distance itself nor the secant through the last two samples steps past the contact.
                    if (d >= previous - 1e-6f) break;
                    float step = i == 0 ? d : Math.Max(d, d * (t - previousT) / (previous - d));
                    outside = nearest - shape.CoreClosest(nearest);
                    previousT = t; previous = d; t += step;
                }
            }
            return hits;
        }

        private static bool First(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Count > 0;
        }

        private static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Sweep(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Sweep(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), results);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Sweep(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CapsuleCast(point1, point2, radius, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Sweep(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        private static IEnumerable<Collider> Overlap(Vector3 point0, Vector3 point1, float radius, int layerMask,
            QueryTriggerInteraction triggers) =>
            Colliders(layerMask, triggers).Where(c => c.WorldShape().Distance(point0, point1, radius, out _) < 0f);

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(start, end, radius, layerMask, queryTriggerInteraction).Any();

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(position, position, radius, layerMask, queryTriggerInteraction).Any();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(position, position, radius, layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results,
            int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (Collider c in Overlap(point0, point1, radius, layerMask, queryTriggerInteraction))
            {
                if (n == results.Length) break;
                results[n++] = c;
            }
            return n;
        }

        /// <summary>
        /// With both colliders placed at the given poses: true when they overlap, with the direction and distance
        /// that move colliderA out of colliderB (measured from A's core segment or centre).
        /// </summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            Shape a = colliderA.ShapeAt(positionA, rotationA), b = colliderB.ShapeAt(positionB, rotationB);
            float gap = b.Distance(a.P0, a.P1, a.Radius, out Vector3 nearest);
            Vector3 away = nearest - b.CoreClosest(nearest);
            direction = away.sqrMagnitude > 0 ? away.normalized : Vector3.up;
            distance = Math.Max(-gap, 0f);
            return gap < 0f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            var key = Pair(collider1.GetInstanceID(), collider2.GetInstanceID());
            if (ignore) IgnoredPairs.Add(key); else IgnoredPairs.Remove(key);
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            IgnoredPairs.Contains(Pair(collider1.GetInstanceID(), collider2.GetInstanceID()));

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (ignore) IgnoredLayers.Add(Pair(layer1, layer2)); else IgnoredLayers.Remove(Pair(layer1, layer2));
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => IgnoredLayers.Contains(Pair(layer1, layer2));

        private static (int, int) Pair(int a, int b) => a < b ? (a, b) : (b, a);
    }
}
