/*
 * Works out where and how fast an escorted player is moving, and uses the tamed, saddled mount
 * they ride or stand on when one is found. Resolve first looks for an active ride through
 * RiddenMount, using the loaded saddle controller or the replicated SyncTransform connection.
 * Failing that, it looks at the collider the player last stood on. Position, Velocity and
 * Diagnostic all go through it. For a mount, the anchor is the mount's last ground contact point
 * when TryGroundContact accepts it, and otherwise the mount's root position. GroundHeightAt
 * extends that contact plane to nearby goals.
 */
using System;
using HarmonyLib;
using UnityEngine;
using TorviTor.Core;

namespace TorviTor
{
    internal static class WolfEscortAnchor
    {
        /// <summary>
        /// These field refs read Character's private last-ground point and normal as they were last
        /// stored. TryGroundContact checks them before either is trusted.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Vector3> LastGroundPoint =
            AccessTools.FieldRefAccess<Character, Vector3>("m_lastGroundPoint");
        private static readonly AccessTools.FieldRef<Character, Vector3> LastGroundNormal =
            AccessTools.FieldRefAccess<Character, Vector3>("m_lastGroundNormal");

        /// <summary>
        /// Returns the mount's ground anchor when a mount is found, otherwise the player's root.
        /// Vector3.zero comes back only when the player is null or destroyed.
        /// </summary>
        internal static Vector3 Position(Player player)
        {
            Character mount = SupportingMount(player);
            if (!mount)
            {
                return player ? player.transform.position : Vector3.zero;
            }

            return GroundPosition(mount);
        }

        /// <summary>
        /// Uses the mount's velocity whenever a mount supports the player, so the escort follows
        /// the animal's motion and not the rider's.
        /// </summary>
        internal static Vector3 Velocity(Player player)
        {
            Character mount = SupportingMount(player);
            return mount ? mount.GetVelocity() : (player ? player.GetVelocity() : Vector3.zero);
        }

        /// <summary>
        /// Builds one invariant-culture log fragment from the same checks Position uses. With no
        /// mount it reads player.transform and player.GetVelocity directly, so it expects a live
        /// player.
        /// </summary>
        internal static string Diagnostic(Player player)
        {
            bool riding;
            Character mount = Resolve(player, out riding);
            Vector3 ground;
            // Repeats the contact check so the anchor-source label matches the anchor computed on
            // the next line.
            bool transferredGround = mount && TryGroundContact(mount, out ground, out _);
            Vector3 anchor = mount ? GroundPosition(mount) : player.transform.position;
            Vector3 velocity = mount ? mount.GetVelocity() : player.GetVelocity();
            // leaderGroundOffset is the mount root height minus the anchor height: a root at y
            // 31.20 over a contact at y 30.90 prints 0.30m. It is 0 when there is no mount.
            return FormattableString.Invariant($" leaderMounted={riding} leaderSupport={(mount ? (riding ? "saddle" : "standing-mount") : "player")} leaderMount={(mount ? mount.GetZDOID() : ZDOID.None)} leaderAnchorSource={(mount ? (transferredGround ? "mount-contact" : "mount-root") : "player")} leaderAnchor={anchor} leaderGroundOffset={(mount ? mount.transform.position.y - anchor.y : 0f):0.00}m leaderGroundNormal={(mount ? transferredGround ? LastGroundNormal(mount) : Vector3.zero : Vector3.zero)} leaderSpeedXZ={new Vector2(velocity.x, velocity.z).magnitude:0.00}m/s");
        }

        private static Vector3 GroundPosition(Character mount)
        {
            Vector3 point;
            Vector3 normal;
            return TryGroundContact(mount, out point, out normal) ? point : mount.transform.position;
        }

        /// <summary>
        /// Both out values always receive the raw fields, even when this returns false. A contact
        /// is accepted only on enabled, active, solid, non-rigidbody ground that isn't part of a
        /// Character. The normal must be near unit length with y at least 0.65, which is a slope of
        /// about 49 degrees at most. The point must lie within 2.5 m vertically and within max(0.5,
        /// radius) + 0.5 horizontally: a radius of 0.8 allows 1.3 m.
        /// </summary>
        private static bool TryGroundContact(Character mount, out Vector3 point, out Vector3 normal)
        {
            point = LastGroundPoint(mount);
            normal = LastGroundNormal(mount);
            Collider ground = mount.GetLastGroundCollider();
            Vector3 origin = mount.transform.position;
            float maximumDistance = Mathf.Max(0.5f, mount.GetRadius()) + 0.5f;
            return mount.IsOnGround() && ground && ground.enabled && ground.gameObject.activeInHierarchy &&
                !ground.isTrigger && !ground.attachedRigidbody && !ground.GetComponentInParent<Character>() &&
                WolfState.IsFinite(point) && WolfState.IsFinite(normal) && WolfState.IsFinite(origin) &&
                normal.y >= 0.65f &&
                normal.sqrMagnitude >= 0.9f && normal.sqrMagnitude <= 1.1f &&
                Mathf.Abs(point.y - origin.y) <= 2.5f &&
                new Vector2(point.x - origin.x, point.z - origin.z).sqrMagnitude <=
                    maximumDistance * maximumDistance;
        }

        /// <summary>
        /// Solves the contact plane n·(p − point) = 0 for y at the destination's XZ. For example,
        /// normal (0.3, 0.95, 0), contact y 30 and dx 2 give 30 − 0.6/0.95 ≈ 29.37. With no valid
        /// contact, the mount's root height is used.
        /// </summary>
        internal static float GroundHeightAt(Character mount, Vector3 destination)
        {
            Vector3 point;
            Vector3 normal;
            if (!TryGroundContact(mount, out point, out normal))
            {
                return mount.transform.position.y;
            }

            Vector3 delta = destination - point;
            delta.y = 0f;
            // The supporting plane is only used close to the contact; farther goals use the contact height.
            if (!(delta.sqrMagnitude <= 12f * 12f))
            {
                return point.y;
            }

            return point.y - (normal.x * delta.x + normal.z * delta.z) / normal.y;
        }

        internal static Character SupportingMount(Player player)
        {
            bool riding;
            return Resolve(player, out riding);
        }

        /// <summary>
        /// riding is true only for a direct ride. When standing, the collider under the player must
        /// belong to a living, tamed Character other than the player. That Character needs a saddle
        /// component, a valid ZDO whose saddle flag is set, and standing contact. A dead or missing
        /// player yields null.
        /// </summary>
        private static Character Resolve(Player player, out bool riding)
        {
            Character direct = RiddenMount(player);
            riding = direct;
            if (direct || !player || player.IsDead())
            {
                return direct;
            }

            Collider ground = player.GetLastGroundCollider();
            if (!ground)
            {
                return null;
            }

            Character candidate = ground.GetComponentInParent<Character>();
            if (!candidate || candidate == player || candidate.IsDead() || !candidate.IsTamed())
            {
                return null;
            }

            Tameable tameable = candidate.GetComponent<Tameable>();
            ZNetView view = candidate.GetComponent<ZNetView>();
            return tameable && tameable.m_saddle && view && view.IsValid() &&
                view.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false) && HasStandingContact(player, ground)
                ? candidate : null;
        }

        /// <summary>
        /// Requires the support to be the player's current ground collider, and a box, sphere,
        /// capsule or convex mesh, the shapes Collider.ClosestPoint handles. The ground normal's y
        /// must be at least 0.5, about 60 degrees at most, and the support's closest point must be
        /// within 0.75 m of the player's root.
        /// </summary>
        internal static bool HasStandingContact(Player player, Collider support)
        {
            if (!player || !player.IsOnGround() || !support || player.GetLastGroundCollider() != support ||
                !support.enabled || !support.gameObject.activeInHierarchy)
            {
                return false;
            }

            if (!(support is BoxCollider || support is SphereCollider || support is CapsuleCollider ||
                  (support as MeshCollider is { } mesh && mesh.convex)))
            {
                return false;
            }

            Vector3 normal = LastGroundNormal(player);
            Vector3 position = player.transform.position;
            return normal.y >= 0.5f && WolfState.IsFinite(normal) && WolfState.IsFinite(position) &&
                Vector3.SqrMagnitude(support.ClosestPoint(position) - position) <= 0.75f * 0.75f;
        }

        private static Character RiddenMount(Player player)
        {
            if (!player || player.IsDead())
            {
                return null;
            }

            // The saddle the local player is actively using gives the mount directly when its
            // character is alive and tamed.
            if (player.GetDoodadController() is Sadle loadedSaddle && loadedSaddle.IsValid())
            {
                Character loadedMount = loadedSaddle.GetCharacter();
                if (loadedMount && !loadedMount.IsDead() && loadedMount.IsTamed())
                {
                    return loadedMount;
                }
            }

            // Fall back to the player's replicated attachment to a saddled mount.
            ZNetView view = player.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !ZNetScene.instance)
            {
                return null;
            }

            ZDO riderZdo = view.GetZDO();
            // The SyncTransform connection names the object the rider's transform follows; with
            // none, there is no replicated ride.
            ZDOID mountId = riderZdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.SyncTransform);
            if (mountId.IsNone())
            {
                return null;
            }

            GameObject mountObject = ZNetScene.instance.FindInstance(mountId);
            Character mount = mountObject ? mountObject.GetComponent<Character>() : null;
            if (!mount || mount.IsDead() || !mount.IsTamed())
            {
                return null;
            }

            Tameable tameable = mount.GetComponent<Tameable>();
            Sadle saddle = tameable ? tameable.m_saddle : null;
            ZNetView mountView = mount.GetComponent<ZNetView>();
            if (!saddle || !saddle.m_attachPoint || !mountView || !mountView.IsValid())
            {
                return null;
            }

            // Compares the saddle's stored user with the rider's ZDO user ID, and the rider's
            // attach joint name with the saddle's attach point name.
            return MatchesReplicatedRide(riderZdo.m_uid.UserID, mountView.GetZDO().GetLong(ZDOVars.s_user, 0L),
                riderZdo.GetString(ZDOVars.s_attachJointHash, string.Empty),
                saddle.m_attachPoint.name, player.transform.position, saddle.m_attachPoint.position)
                ? mount : null;
        }

        /// <summary>
        /// Requires a nonzero session equal to the saddle user, a non-empty joint name matching
        /// exactly, and finite positions no more than 4 m apart. A rider 3 m from the seat passes
        /// (9 ≤ 16); one 5 m away fails (25 &gt; 16).
        /// </summary>
        internal static bool MatchesReplicatedRide(long playerSession, long saddleUser, string attachedJoint,
            string saddleJoint, Vector3 riderPosition, Vector3 seatPosition)
        {
            return playerSession != 0L && playerSession == saddleUser
                && !string.IsNullOrEmpty(saddleJoint)
                && attachedJoint == saddleJoint
                && WolfState.IsFinite(riderPosition) && WolfState.IsFinite(seatPosition)
                && Vector3.SqrMagnitude(riderPosition - seatPosition) <= 4f * 4f;
        }
    }
}
