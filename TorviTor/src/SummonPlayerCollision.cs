/*
 * Makes escort summons pass through players, the items they hold and the carts attached to
 * someone, by setting ignore flags on single collider pairs and clearing them when a pair is no
 * longer seen. Tick runs a sweep every 0.5 seconds, or sooner when marked dirty by a new summon, a
 * player Awake, a cart attaching or a destroyed character. Reconcile gathers the other colliders,
 * calls KeepPair for each escort, then releases every lease not stamped with the current
 * generation. A Harmony postfix on IgnoreCollision records calls from other code into the matching
 * lease, while Write's thread-static flag keeps this class's own calls out of that record.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TorviTor
{
    /// <summary>
    /// Keeps escorting summons from colliding with players, the items those players hold and
    /// the carts they pull.
    ///
    /// Every collider stays enabled. Only matched summon-capsule/other-collider pairs are
    /// ignored, and each pair's original setting is restored when the pair expires, unless
    /// another caller asked for it meanwhile. Never call Physics.IgnoreLayerCollision.
    /// </summary>
    internal static class SummonPlayerCollision
    {
        /// <summary>
        /// Built from the smaller and larger instance ID, so (a, b) and (b, a) give the same key.
        /// </summary>
        private readonly struct PairKey : IEquatable<PairKey>
        {
            private readonly int first;
            private readonly int second;
            internal PairKey(Collider a, Collider b)
            {
                int first = a.GetInstanceID();
                int second = b.GetInstanceID();
                this.first = Math.Min(first, second);
                this.second = Math.Max(first, second);
            }
            public bool Equals(PairKey other) { return first == other.first && second == other.second; }
            public override bool Equals(object value) { return value is PairKey && Equals((PairKey)value); }
            public override int GetHashCode() { return first * 397 ^ second; }
        }

        /// <summary>
        /// One tracked collider pair: Player is null for cart pairs, and Seen holds the generation
        /// of the sweep that last kept it.
        /// </summary>
        private sealed class Lease
        {
            internal SummonState Summon;
            internal Player Player;
            internal Collider SummonBody;
            internal Collider OtherBody;
            /// <summary>
            /// The ignore value preferred outside this class, first read from the physics state and
            /// then updated by ObserveExternalRequest.
            /// </summary>
            internal bool ExternalIgnore;
            /// <summary>
            /// Set only when this class itself turned ignoring on for the pair.
            /// </summary>
            internal bool ChangedBySaga;
            internal uint Seen;
        }

        private const double SweepInterval = 0.5;
        /// <summary>
        /// Reflection accessors for game fields: the static list of cart instances, a humanoid's
        /// visible equipment, and its left and right held item objects.
        /// </summary>
        private static readonly AccessTools.FieldRef<List<Vagon>> LoadedCarts =
            AccessTools.StaticFieldRefAccess<List<Vagon>>(AccessTools.Field(typeof(Vagon), "m_instances"));
        private static readonly AccessTools.FieldRef<Humanoid, VisEquipment> Equipment =
            AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftItem =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightItem =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
        private static readonly int HitboxLayer = LayerMask.NameToLayer("hitbox");
        private static readonly Dictionary<PairKey, Lease> Pairs = new Dictionary<PairKey, Lease>();
        /// <summary>
        /// Reused scratch lists, emptied after each sweep or release so no collider is held between
        /// sweeps.
        /// </summary>
        private static readonly List<PairKey> Expired = new List<PairKey>();
        private static readonly List<(Player Player, Collider Body)> PlayerBodies =
            new List<(Player, Collider)>();
        private static readonly List<Collider> VehicleBodies = new List<Collider>();
        private static readonly List<Collider> Parts = new List<Collider>();

        private static bool initialized, dirty;
        [ThreadStatic] private static bool writing;
        private static double nextSweep;
        /// <summary>
        /// Incremented by each sweep; leases left with an older value expire.
        /// </summary>
        private static uint generation;
        /// <summary>
        /// Identify the session the leases belong to, so a new world or network instance drops
        /// them.
        /// </summary>
        private static ZNet network;
        private static long world;

        internal static void Initialize(Harmony harmony)
        {
            // Patching twice would stack postfixes, so later calls do nothing.
            if (initialized) return;
            var method = AccessTools.Method(typeof(Physics), nameof(Physics.IgnoreCollision),
                new[] { typeof(Collider), typeof(Collider), typeof(bool) });
            // Throws before patching when the reflected overload is missing or has no method body
            // to patch.
            if (method?.GetMethodBody() == null)
                throw new MissingMethodException("Physics.IgnoreCollision has no managed wrapper; " +
                    "summon body collision tracking cannot be installed safely.");
            harmony.Patch(method, postfix: new HarmonyMethod(
                typeof(SummonPlayerCollision), nameof(ObserveExternalRequest)));
            SummonState.Initialized += SummonReady;
            initialized = true;
            dirty = true;
        }

        internal static void Tick()
        {
            if (!initialized) return;
            var current = ZNet.instance;
            long currentWorld = current ? current.GetWorldUID() : 0;
            // A change of network instance or world uid releases the old leases before any sweep
            // in the new session.
            if (!ReferenceEquals(network, current) || world != currentWorld)
            {
                // Release leases owned by the previous world before accepting new ones. External
                // preferences remain authoritative and untouched.
                ReleaseAll();
                network = current;
                world = currentWorld;
                dirty = true;
                nextSweep = 0;
            }
            // Without an active summon setting or a loaded world, all leases are released on every
            // tick.
            if (!SummonSettings.AnyActive || !current || currentWorld == 0)
            {
                ReleaseAll();
                nextSweep = 0;
                return;
            }
            // Real time is used, so the sweep interval ignores game time scaling.
            double time = Time.realtimeSinceStartupAsDouble;
            if (!dirty && time < nextSweep) return;
            dirty = false;
            nextSweep = time + SweepInterval;
            Reconcile();
        }

        /// <summary>A new summon forces a sweep on the next tick.</summary>
        private static void SummonReady(SummonState state) { dirty = true; }

        internal static void Reconcile()
        {
            // Releases and returns when not initialized or inactive; otherwise each call starts a
            // new generation, so any pair not kept below expires.
            if (!initialized || !SummonSettings.AnyActive) { ReleaseAll(); return; }
            generation++;

            // Bodies are only gathered while there are summons; with none, the sweep still runs
            // to release the remaining leases.
            if (SummonState.All.Count > 0)
            {
                // Every player's body and held items, enumerated once per sweep.
                foreach (Player player in Player.GetAllPlayers())
                {
                    // Dead players are skipped, so their pairs expire in this sweep.
                    if (!player || player.IsDead()) continue;
                    var body = Body(player);
                    if (body) PlayerBodies.Add((player, body));
                    var equipment = Equipment(player);
                    if (equipment)
                    {
                        GatherHeldItem(player, LeftItem(equipment));
                        GatherHeldItem(player, RightItem(equipment));
                    }
                }
                GatherPulledVehicles();
            }

            foreach (var companion in SummonState.All)
            {
                // Only ready escort summons with their own solid body get pairs.
                if (!companion || !companion.Ready || !SummonState.IsEscort(companion.Character)) continue;
                var summonBody = Body(companion.Character);
                if (!summonBody) continue;
                foreach (var part in PlayerBodies)
                    KeepPair(companion, summonBody, part.Body, part.Player);
                // Carts count only within 32 units of the summon (1024 is 32 squared).
                foreach (var cart in VehicleBodies)
                    if ((cart.transform.position - summonBody.transform.position).sqrMagnitude < 1024f)
                        KeepPair(companion, summonBody, cart, null);
            }

            Expired.Clear();
            foreach (var pair in Pairs)
                if (pair.Value.Seen != generation) Expired.Add(pair.Key);
            // Keys are collected first because the dictionary cannot change while it is
            // enumerated.
            foreach (var key in Expired)
            {
                Release(Pairs[key]);
                Pairs.Remove(key);
            }
            PlayerBodies.Clear();
            VehicleBodies.Clear();
            Expired.Clear();
        }

        private static void GatherHeldItem(Player player, GameObject held)
        {
            // Only items currently active in the hierarchy count, and only their active children
            // are gathered.
            if (!held || !held.activeInHierarchy) return;
            held.GetComponentsInChildren(false, Parts);
            foreach (var part in Parts)
            {
                // Effect areas and projectiles under the item are left colliding.
                if (PhysicalPart(part) && !part.GetComponentInParent<Aoe>() &&
                    !part.GetComponentInParent<Projectile>())
                    PlayerBodies.Add((player, part));
            }
            Parts.Clear();
        }

        /// <summary>
        /// A solid, enabled collider outside the hitbox layer that moves with a rigidbody.
        /// </summary>
        private static bool PhysicalPart(Collider part)
        {
            return Active(part) && !part.isTrigger && part.gameObject.layer != HitboxLayer &&
                   part.attachedRigidbody;
        }

        /// <summary>Collects the solid colliders of carts that are attached to someone.</summary>
        private static void GatherPulledVehicles()
        {
            foreach (var cart in LoadedCarts())
            {
                // Only carts that are enabled and attached to something are included.
                if (!cart || !cart.isActiveAndEnabled || !cart.IsAttached()) continue;
                cart.GetComponentsInChildren(false, Parts);
                foreach (var part in Parts)
                {
                    // A collider must belong to this cart directly, not to a nested cart, a
                    // character, an effect area or a projectile.
                    if (PhysicalPart(part) && part.GetComponentInParent<Vagon>() == cart &&
                        !part.GetComponentInParent<Character>() && !part.GetComponentInParent<Aoe>() &&
                        !part.GetComponentInParent<Projectile>())
                        VehicleBodies.Add(part);
                }
            }
            Parts.Clear();
        }

        private static void KeepPair(SummonState state, Collider summonBody, Collider otherBody,
            Player player)
        {
            var key = new PairKey(summonBody, otherBody);
            // Matching IDs with different objects means an ID was reused; the old lease is settled
            // first, and then a new one starts.
            if (Pairs.TryGetValue(key, out var lease) &&
                (!ReferenceEquals(lease.SummonBody, summonBody) || !ReferenceEquals(lease.OtherBody, otherBody)))
            {
                // Object identity changed under the same instance IDs: do not restore an obsolete
                // external preference onto a new object graph.
                Release(lease);
                Pairs.Remove(key);
                lease = null;
            }
            if (lease == null)
            {
                lease = new Lease
                {
                    Summon = state, Player = player, SummonBody = summonBody, OtherBody = otherBody,
                    ExternalIgnore = Physics.GetIgnoreCollision(summonBody, otherBody)
                };
                Pairs.Add(key, lease);
            }
            // Stamped before the activity check, so a briefly inactive collider keeps its lease.
            lease.Seen = generation;

            if (!Active(summonBody) || !Active(otherBody)) return;
            // Writes only when ignoring is off; a pair already ignored by other code is never
            // marked as changed here.
            if (!Physics.GetIgnoreCollision(summonBody, otherBody))
            { Write(summonBody, otherBody, true); lease.ChangedBySaga = true; }
        }

        /// <summary>The character's own solid capsule on its own rigidbody, or null.</summary>
        internal static CapsuleCollider Body(Character character)
        {
            if (!character) return null;
            var collider = character.GetCollider();
            // Rejects a collider on a child object, a trigger, a hitbox, or one whose rigidbody
            // sits on another object.
            if (!collider || collider.gameObject != character.gameObject || collider.isTrigger ||
                collider.gameObject.layer == HitboxLayer || !collider.attachedRigidbody ||
                collider.attachedRigidbody.gameObject != character.gameObject) return null;
            return collider;
        }

        private static bool Active(Collider body)
        {
            return body && body.enabled && body.gameObject.activeInHierarchy;
        }

        private static void Write(Collider a, Collider b, bool ignore)
        {
            // Our own write also reaches the postfix; flag it so it is not recorded as an
            // external request.
            var previous = writing; writing = true;
            try { Physics.IgnoreCollision(a, b, ignore); }
            finally { writing = previous; }
        }

        /// <summary>Records a third-party request for the exact lease pair, regardless of whether its
        /// value matches the old saved boolean. Rollback then restores that preference.</summary>
        private static void ObserveExternalRequest(Collider __0, Collider __1, bool __2)
        {
            // Harmony binds __0, __1 and __2 to the call's three arguments by position. Calls made
            // while no lease exists are not recorded.
            if (writing || !initialized || !__0 || !__1 || Pairs.Count == 0) return;
            if (Pairs.TryGetValue(new PairKey(__0, __1), out var lease))
                lease.ExternalIgnore = __2;
        }

        private static void Release(Lease lease)
        {
            // Only restore when the native state is still known to be our value. The preference is
            // rewritten exactly only when our value was current; otherwise it remains untouched.
            if (lease.ChangedBySaga && !lease.ExternalIgnore && lease.SummonBody && lease.OtherBody &&
                Physics.GetIgnoreCollision(lease.SummonBody, lease.OtherBody))
                Write(lease.SummonBody, lease.OtherBody, false);
        }

        /// <summary>
        /// Releases every lease and empties every list, whatever its generation.
        /// </summary>
        private static void ReleaseAll()
        {
            foreach (var pair in Pairs.Values) Release(pair);
            Pairs.Clear(); Expired.Clear(); Parts.Clear(); VehicleBodies.Clear(); PlayerBodies.Clear();
        }

        /// <summary>
        /// Runs from the OnDestroy prefix, before the game's own teardown, so the colliders can
        /// still be reset; pairs of the player or summon are released.
        /// </summary>
        private static void Forget(Character character)
        {
            if (!initialized || !character || Pairs.Count == 0) return;
            Expired.Clear();
            foreach (var pair in Pairs)
                if (ReferenceEquals(pair.Value.Player, character) ||
                    (pair.Value.Summon && ReferenceEquals(pair.Value.Summon.Character, character)))
                    Expired.Add(pair.Key);
            foreach (var key in Expired)
            {
                Release(Pairs[key]);
                Pairs.Remove(key);
            }
            Expired.Clear();
            // The next tick sweeps again so remaining summons pick up changes.
            dirty = true;
        }

        /// <summary>
        /// The Harmony patch stays in place, but with initialized false the postfix returns at
        /// once.
        /// </summary>
        internal static void Shutdown()
        {
            SummonState.Initialized -= SummonReady;
            ReleaseAll();
            initialized = dirty = false;
            nextSweep = 0;
            network = null;
            world = 0;
        }

        internal static void LogDiagnostics()
        {
            int vehiclePairs = 0;
            foreach (var lease in Pairs.Values)
                if (ReferenceEquals(lease.Player, null)) vehiclePairs++;
            WolfPlugin.Log?.LogInfo("SAGACOMPANIONS_SUMMON_COLLISION " +
                $"initialized={initialized} active={SummonSettings.AnyActive} bodyPairs={Pairs.Count} " +
                $"vehiclePairs={vehiclePairs} " +
                "scope=registered-escorts-loaded-players-and-pulled-vehicles");
        }

        /// <summary>
        /// Attaching a cart, a player's Awake and a character's destruction each trigger a sweep on
        /// the next tick.
        /// </summary>
        [HarmonyPatch(typeof(Vagon), "AttachTo")]
        private static class VehicleAttached
        {
            private static void Postfix() { dirty = true; }
        }

        [HarmonyPatch(typeof(Player), "Awake")]
        private static class NewPlayer
        {
            private static void Postfix() { dirty = true; }
        }

        [HarmonyPatch(typeof(Character), "OnDestroy")]
        private static class CharacterRemoved
        {
            private static void Prefix(Character __instance) { Forget(__instance); }
        }
    }
}
