/*
 * Attaches a component to tamed Lox, Asksvin and Moose characters and keeps mount data (guid,
 * owner, bound flag, home point, calling player) in the character's networked ZDO under prefixed
 * keys. Harmony postfixes on Character.Awake and Character.SetTamed attach it. Awake adds each
 * instance to a static list, and Update then runs once a second to re-initialize and call
 * MountRegistry, MountSaddleRecovery and MountStorage. Every write is guarded so that only the
 * peer owning the ZDO changes it. Static helpers decide whether a ZDO still has a rider, and on a
 * server they can clear a rider ID whose session is proven gone.
 */
using HarmonyLib;
using System.Collections.Generic;
using System;
using System.Reflection;
using UnityEngine;

namespace TorviTor
{
    internal sealed class MountState : MonoBehaviour
    {
        /// <summary>
        /// Every key below is built from this prefix, so changing it moves where saved mount data
        /// is read from and written to.
        /// </summary>
        internal const string Prefix  = "torvitor_mount_";
        internal const string GuidKey = Prefix + "guid";
        internal const string OwnerKey = Prefix + "owner";
        internal const string BoundKey = Prefix + "bound";
        internal const string HomeKey = Prefix + "home";
        internal const string HasHomeKey = Prefix + "has_home";
        internal const string CallerKey  = Prefix + "caller";
        internal const string SaddleKey  = Prefix + "saddle";
        internal const string SaddleVersionKey = Prefix + "saddle_version";

        /// <summary>
        /// Live instances: Awake adds each one, OnDestroy removes it, and All exposes the list
        /// read-only.
        /// </summary>
        private static readonly List<MountState> States = new List<MountState>();
        /// <summary>
        /// These three hashes must match the names accepted by SupportedPrefab, because
        /// IsSupportedZdo compares them against the ZDO prefab hash.
        /// </summary>
        private static readonly int LoxHash = StringExtensionMethods.GetStableHashCode("Lox");
        private static readonly int AsksvinHash = StringExtensionMethods.GetStableHashCode("Asksvin");
        private static readonly int MooseHash = StringExtensionMethods.GetStableHashCode("Moose");
        /// <summary>
        /// Invoked with the null-conditional at the end of ClearVerifiedStaleRider, so if the
        /// method is not found the saddle refresh is skipped rather than failing.
        /// </summary>
        private static readonly MethodInfo RefreshSaddleUser =
            AccessTools.Method(typeof(Sadle), nameof(Sadle.CalculateHaveValidUser));
        internal static IReadOnlyList<MountState> All => States;
        internal static event Action<MountState> Dismounted;
        /// <summary>
        /// Realtime deadline that throttles Update to one refresh per second.
        /// </summary>
        private double nextRefresh;
        private bool supported;

        internal Character Character { get; private set; }
        internal MonsterAI AI { get; private set; }
        internal ZNetView View { get; private set; }
        internal Tameable Tameable { get; private set; }
        internal ZDO Zdo => View && View.IsValid() ? View.GetZDO() : null;
        internal ZDO Data => Zdo;
        internal bool IsOwner => View && View.IsValid() && View.IsOwner();
        internal bool Ready => MountSettings.Enabled && supported && Character &&
            Character.IsTamed() && !Character.IsDead() && Zdo != null &&
            Zdo.GetBool(ZDOVars.s_haveSaddleHash);
        internal string Guid => Zdo?.GetString(GuidKey) ?? "";
        /// <summary>
        /// Only the owner can write. Setting 0 also clears the bound flag, so an owner ID of 0
        /// means unbound.
        /// </summary>
        internal long OwnerId
        {
            get => Zdo?.GetLong(OwnerKey, 0L) ?? 0L;
            set
            {
                if (!IsOwner) return;
                Zdo.Set(OwnerKey, value);
                if (value == 0L) Zdo.Set(BoundKey, false);
            }
        }
        internal bool HasHome => Zdo?.GetBool(HasHomeKey) == true;
        internal Vector3 Home
        {
            // With no ZDO or no stored key this returns the current position, so check HasHome to
            // tell a real home from the fallback.
            get => Zdo?.GetVec3(HomeKey, transform.position) ?? transform.position;
            set => SetHome(value);
        }
        internal long CallingPlayerId
        {
            get => Zdo?.GetLong(CallerKey, 0L) ?? 0L;
            set { if (IsOwner) SetCallingPlayer(Zdo, value); }
        }

        /// <summary>
        /// Unlike the supported flag set in Awake, this also requires the character to be tamed, so
        /// For attaches nothing to wild animals until the SetTamed patch runs.
        /// </summary>
        internal static bool IsMount(Character character) =>
            character && character.IsTamed() &&
            SupportedPrefab(WolfState.PrefabName(character.gameObject)) &&
            character.GetComponent<MonsterAI>() && character.GetComponent<Tameable>();

        internal static bool SupportedPrefab(string prefab) =>
            prefab == "Lox" || prefab == "Asksvin" || prefab == "Moose";

        internal static bool IsSupportedZdo(ZDO zdo) =>
            zdo != null && zdo.IsValid() &&
            (zdo.GetPrefab() == LoxHash || zdo.GetPrefab() == AsksvinHash ||
             zdo.GetPrefab() == MooseHash);

        /// <summary>
        /// Reuses an existing component, so the two Harmony patches calling this for the same
        /// character never add a duplicate.
        /// </summary>
        internal static MountState For(Character character)
        {
            if (!character) return null;
            var state = character.GetComponent<MountState>();
            if (state) return state;
            return IsMount(character) ? character.gameObject.AddComponent<MountState>() : null;
        }

        internal static MountState FromZdo(ZDO zdo)
        {
            if (zdo == null || !ZNetScene.instance) return null;
            var view = ZNetScene.instance.FindInstance(zdo);
            return view ? For(view.GetComponent<Character>()) : null;
        }

        /// <summary>
        /// A stored user ID counts as a rider unless the server has proven that exact session
        /// stale. With no stored user, the loaded saddle's own check decides.
        /// </summary>
        internal static bool HasRider(ZDO zdo)
        {
            if (zdo == null) return false;
            long user = zdo.GetLong(ZDOVars.s_user, 0L);
            if (user != 0L) return VerifiedStaleRiderSession(zdo) != user;
            var state = FromZdo(zdo);
            return state && state.Tameable && state.Tameable.m_saddle &&
                state.Tameable.m_saddle.HaveValidUser();
        }

        // Returns a user ID only after a loaded server can prove it is gone.
        internal static long VerifiedStaleRiderSession(ZDO zdo)
        {
            var user = zdo?.GetLong(ZDOVars.s_user, 0L) ?? 0L;
            var net = ZNet.instance;
            // Returns 0 unless this is a server and the registry is ready, so clients never treat
            // a rider as stale.
            if (user == 0L || !net || !net.IsServer() || !MountRegistry.Ready ||
                ZDOMan.instance == null) return 0L;
            try
            {
                var local = net.LocalPlayerCharacterID;
                if (!local.IsNone() && local.UserID == user) return 0L;
                // On a listen server the host's own character must be loaded, or the scan below
                // cannot be complete.
                if (!net.IsDedicated() && (local.IsNone() ||
                    ZDOMan.instance.GetZDO(local) == null)) return 0L;
                // Any peer that is not ready or has no loaded character aborts with 0. For
                // example, with user 42 stored and peers 10 and 11 both loaded, 42 is returned
                // only if no character ZDO belongs to 42.
                foreach (var peer in net.GetPeers())
                {
                    if (peer == null || !peer.IsReady() || peer.m_characterID.IsNone())
                        return 0L;
                    if (peer.m_characterID.UserID == user) return 0L;
                    if (ZDOMan.instance.GetZDO(peer.m_characterID) == null) return 0L;
                }
                return RiderSessionMissing(user, net.GetAllCharacterZDOS(), true) ? user : 0L;
            }
            catch (Exception)
            {
                // Any failure is treated as unproven, never as stale.
                return 0L;
            }
        }

        /// <summary>
        /// True only when complete is set and every entry is a valid ZDO owned by someone else. A
        /// null or invalid entry returns false, and an empty list with complete set returns true.
        /// </summary>
        internal static bool RiderSessionMissing(long user, IReadOnlyList<ZDO> characters,
            bool complete)
        {
            if (!complete || user == 0L || characters == null) return false;
            foreach (var character in characters)
                if (character == null || !character.IsValid() ||
                    character.m_uid.UserID == user) return false;
            return true;
        }

        // Clear only the exact session observed stale, and only on the owner.
        internal static bool ClearVerifiedStaleRider(ZDO zdo, long expectedUser)
        {
            if (zdo == null || !zdo.IsOwner()) return false;
            var user = zdo.GetLong(ZDOVars.s_user, 0L);
            // An already empty user counts as success.
            if (user == 0L) return true;
            if (expectedUser == 0L || user != expectedUser) return false;
            var state = FromZdo(zdo);
            var saddle = state && state.Tameable ? state.Tameable.m_saddle : null;
            // The local player is still steering this saddle, so the rider is not stale here.
            if (saddle && Player.m_localPlayer &&
                Player.m_localPlayer.GetDoodadController() == saddle) return false;
            zdo.Set(ZDOVars.s_user, 0L);
            // Lets the saddle recompute its cached user state after the ZDO user is cleared.
            if (saddle) RefreshSaddleUser?.Invoke(saddle, null);
            return true;
        }

        internal void SetHome(Vector3 point)
        {
            if (IsOwner) SetHome(Zdo, point);
        }

        internal void ClearCall()
        {
            if (IsOwner) ClearCall(Zdo);
        }

        internal static void SetHome(ZDO zdo, Vector3 point)
        {
            // Points that WolfState.IsFinite rejects are dropped, and HasHome is set only together
            // with a real point.
            if (zdo == null || !zdo.IsOwner() || !WolfState.IsFinite(point)) return;
            zdo.Set(HomeKey, point);
            zdo.Set(HasHomeKey, true);
        }

        internal static void ClearCall(ZDO zdo) => SetCallingPlayer(zdo, 0L);

        internal static void SetCallingPlayer(ZDO zdo, long playerId)
        {
            if (zdo != null && zdo.IsOwner()) zdo.Set(CallerKey, playerId);
        }

        private void Awake()
        {
            Character = GetComponent<Character>();
            AI = GetComponent<MonsterAI>();
            View = GetComponent<ZNetView>();
            Tameable = GetComponent<Tameable>();
            // Computed once, without the tamed check; EnsureInitialized checks taming on each
            // call.
            supported = Character && AI && Tameable && SupportedPrefab(WolfState.PrefabName(gameObject));
            States.Add(this);
            EnsureInitialized();
        }

        private void Update()
        {
            // When the setting is off, refresh and all registration calls stop entirely.
            if (!MountSettings.Enabled || Time.realtimeSinceStartupAsDouble < nextRefresh) return;
            nextRefresh = Time.realtimeSinceStartupAsDouble + 1.0;
            EnsureInitialized();
            MountRegistry.Register(this);
            MountSaddleRecovery.Register(this);
            MountStorage.Ensure(this);
        }

        private void OnDestroy()
        {
            States.Remove(this);
            MountSaddleRecovery.Unregister(this);
        }

        internal void EnsureInitialized()
        {
            if (!MountSettings.Enabled || !IsOwner || !supported ||
                !Character || !Character.IsTamed()) return;
            // The guid is kept as 32 hex digits ("N" format). Any missing or unparsable value is
            // replaced, and only by the owner.
            if (!System.Guid.TryParseExact(Guid, "N", out _)) Zdo.Set(GuidKey, System.Guid.NewGuid().ToString("N"));
            // The first home becomes wherever the mount stands when it is first initialized by its
            // owner.
            if (!HasHome) SetHome(transform.position);
        }

        /// <summary>
        /// Clears the caller and moves home to the dismount spot before raising the event, so
        /// handlers see the updated data.
        /// </summary>
        internal static void NotifyDismounted(MountState state)
        {
            if (!state || !state.IsOwner) return;
            state.ClearCall();
            state.SetHome(state.transform.position);
            Dismounted?.Invoke(state);
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
        private static class Attach
        {
            private static void Postfix(Character __instance)
            {
                // Runs after every Character.Awake. For adds the component only if the character
                // is already a tamed supported mount.
                if (MountSettings.Enabled) For(__instance);
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.SetTamed))]
        private static class Tamed
        {
            private static void Postfix(Character __instance, bool tamed)
            {
                // Catches animals tamed after they spawned, which the Awake patch skipped.
                if (MountSettings.Enabled && tamed) For(__instance);
            }
        }
    }
}
