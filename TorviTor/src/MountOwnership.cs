/*
 * Routes saddle ride and saddle-removal requests through one routed RPC whose packages begin with
 * an opcode. Harmony prefixes stop the native Sadle handlers on the mount's simulation owner and
 * forward a Request to the server. The server stores a Lease keyed by mount guid and sends a Grant
 * back; the owner runs the native handler under a bypass and reports a Result. A ride completes
 * only when the rider also sends Confirm. Tick must run repeatedly to register the RPC, retry
 * completion, expire leases and drive the rider's confirmation.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace TorviTor;

// Serializes the one native saddle authority per mount. A peer may send the request; the server validates
// distance, stable owner, tame and saddle state, container state and pending leases, and the ZDO simulation
// owner checks stale-rider control before applying native control. Every ride grant must be accepted and
// confirmed by its original caller.
internal static class MountOwnership
{
    /// <summary>
    /// Server-side record of one admitted request, created by HandleRequest and removed by Finish,
    /// a failed or completed Result, or expiry in Tick.
    /// </summary>
    private sealed class Lease
    {
        /// <summary>
        /// Random hex token sent in the Grant; a Result counts only if it echoes this token and
        /// comes from OwnerPeer.
        /// </summary>
        internal string Token;
        internal string Guid;
        internal ZDOID Id;
        /// <summary>
        /// Peer that was simulation owner of the mount when the request arrived; the Grant goes
        /// here and only it may answer with a Result.
        /// </summary>
        internal long OwnerPeer;
        /// <summary>
        /// Peer of the player asking to ride or remove the saddle; notices go here and Confirm must
        /// come from it.
        /// </summary>
        internal long CallerPeer;
        internal long Player;
        /// <summary>
        /// Native user id the rider's character carries; for a ride Finish waits until the mount's
        /// s_user equals it. Removal requests carry 0.
        /// </summary>
        internal long NativeUser;
        /// <summary>
        /// Deadline on realtimeSinceStartup, 12 seconds after admission; Tick drops the lease once
        /// now reaches it.
        /// </summary>
        internal double Expires;
        internal bool Remove;
        /// <summary>
        /// Set when the owner's Result reports success; together with Confirmed it lets Finish run.
        /// </summary>
        internal bool Accepted;
        /// <summary>
        /// Set when the caller's Confirm matches this lease; it may arrive before or after
        /// Accepted, so both handlers call Finish.
        /// </summary>
        internal bool Confirmed;
        /// <summary>
        /// Caller's position at admission; the owner passes it as the user point to native saddle
        /// removal.
        /// </summary>
        internal Vector3 Position;
    }

    /// <summary>
    /// Name of the single routed RPC; every package written below begins with one of the opcodes
    /// that follow.
    /// </summary>
    private const string Rpc = "TorviTor.MountOwnership.v1";
    private const int Request = 1;
    private const int Grant = 2;
    private const int Result = 3;
    private const int Confirm = 4;
    private const int ApplyOwner = 5;
    private const int Notice = 6;
    private const int MountedAck = 7;
    /// <summary>
    /// Reflection handles to the native Sadle handlers, invoked in HandleGrant once the server has
    /// granted the request.
    /// </summary>
    private static readonly MethodInfo NativeRequest = AccessTools.Method(typeof(Sadle), "RPC_RequestControl");
    private static readonly MethodInfo NativeRemove = AccessTools.Method(typeof(Sadle), "RPC_RemoveSaddle");
    /// <summary>
    /// Instance ids of saddles currently running a native handler from HandleGrant; the prefixes
    /// let those calls through instead of forwarding them again.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<int> Bypass = new();
    /// <summary>
    /// At most one lease per mount guid; a second request for the same guid is rejected while one
    /// exists.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, Lease> Leases = new();
    /// <summary>
    /// Owner-side marks, keyed by mount ZDO id, of requests forwarded to the server, valid for 12
    /// seconds.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<ZDOID, double> LocalAdmissions = new();
    /// <summary>
    /// Scratch lists reused each tick so leases can be finished or removed without modifying Leases
    /// while enumerating it.
    /// </summary>
    private static readonly System.Collections.Generic.List<string> Expired = new();
    private static readonly System.Collections.Generic.List<Lease> Work = new();
    private static readonly int PlayerPrefab = "Player".GetStableHashCode();
    private static ZRoutedRpc router;
    /// <summary>
    /// Rider-side state: nextConfirm throttles to once a second, confirmUntil ends the 15-second
    /// window, and confirmingGuid/confirmedGuid track which mount is being confirmed and whether
    /// the server acknowledged it.
    /// </summary>
    private static double nextConfirm, confirmUntil;
    private static string confirmingGuid = "", confirmedGuid = "";
    /// <summary>
    /// Per-phase time before which further rejections of that phase are not logged.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, double> NextRejectionLog = new();

    internal static void Tick()
    {
        // Re-registers the handler whenever ZRoutedRpc.instance is replaced; this runs even when
        // the feature is disabled.
        if (router != ZRoutedRpc.instance) { router = ZRoutedRpc.instance; router?.Register<ZPackage>(Rpc, Receive); }
        if (!MountSettings.Enabled || router == null) return;
        double now = Time.realtimeSinceStartupAsDouble;
        if (MountRegistry.Ready)
        {
            // Copied into Work first because Finish removes completed leases from Leases.
            Work.Clear(); foreach (Lease lease in Leases.Values) Work.Add(lease);
            // Retries ride leases that already have both the owner's result and the rider's
            // confirmation but were still waiting, for example for native authority to move to the
            // rider.
            foreach (Lease lease in Work) if (lease.Accepted && lease.Confirmed && !lease.Remove) Finish(lease);
            // Example: a lease admitted at t=100 expires at t=112 and is removed on the first tick
            // at or after that time.
            Expired.Clear(); foreach (var pair in Leases) if (now >= pair.Value.Expires) Expired.Add(pair.Key);
            foreach (string key in Expired)
            {
                Lease expired = Leases[key]; Leases.Remove(key);
                ZDO zdo = ZDOMan.instance?.GetZDO(expired.Id);
                Rejected("timeout", "confirmation-expired", expired.OwnerPeer, expired.CallerPeer, zdo, expired.NativeUser);
                // Sends the registry's owner, or 0, to the simulation owner so the OwnerId that
                // HandleGrant set before the native call is replaced by the recorded one.
                if (zdo != null) PublishOwner(zdo, expired.Guid, MountRegistry.GetEntry(expired.Guid)?.OwnerId ?? 0);
                Tell(expired.CallerPeer, "$saga_mount_ride_unconfirmed");
            }
        }
        // The rider part runs at most once a second on any instance with a local player.
        if (now < nextConfirm) return; nextConfirm = now + 1.0; Player player = Player.m_localPlayer;
        if (player && player.GetDoodadController() is Sadle saddle)
        {
            MountState state = MountState.For(saddle.GetComponentInParent<Character>());
            if (state && state.Ready) ConfirmRidden(state, player);
            return;
        }
        // Not riding a saddle, so the next mount starts a fresh confirmation window.
        confirmingGuid = confirmedGuid = ""; confirmUntil = 0;
    }

    /// <summary>
    /// Clears all leases, admissions, bypasses, log throttles and confirmation state; any exchange
    /// in flight is forgotten.
    /// </summary>
    internal static void Reset() { Leases.Clear(); LocalAdmissions.Clear(); Expired.Clear(); Work.Clear(); Bypass.Clear(); NextRejectionLog.Clear(); nextConfirm = confirmUntil = 0; confirmingGuid = confirmedGuid = ""; }
    /// <summary>
    /// True while this instance has a forwarded request or holds an unexpired lease for the given
    /// mount ZDO. Stale local marks are removed lazily; leases are keyed by guid, so they are
    /// scanned by ZDO id.
    /// </summary>
    internal static bool AdmissionPending(ZDO data)
    {
        if (data == null) return false;
        double now = Time.realtimeSinceStartupAsDouble;
        if (LocalAdmissions.TryGetValue(data.m_uid, out double until))
        {
            if (now < until) return true; LocalAdmissions.Remove(data.m_uid);
        }
        foreach (Lease lease in Leases.Values) if (lease.Id == data.m_uid && now < lease.Expires) return true;
        return false;
    }

    /// <summary>
    /// On the server the sender must be the local UID; on a client it must be the connected server
    /// peer's UID, falling back to 0 when there is no server peer.
    /// </summary>
    internal static bool IsServerSender(long sender) => ZNet.instance && sender == (ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0);
    /// <summary>
    /// Target for server-bound packages: own UID when hosting, the server peer's UID otherwise, 0
    /// when there is no network.
    /// </summary>
    internal static long ServerPeer => !ZNet.instance ? 0 : (ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid) ?? 0;
    /// <summary>
    /// When this instance is the server the package is handled in place; a fresh ZPackage built
    /// from its bytes gives Receive an unread copy starting at the opcode.
    /// </summary>
    internal static void SendServer(ZPackage package) { long peer = ServerPeer; if (peer == 0 || router == null) return; if (MountRegistry.IsServer) Receive(ZNet.GetUID(), new ZPackage(package.GetArray())); else router.InvokeRoutedRPC(peer, Rpc, package); }
    /// <summary>
    /// Same loopback for packages addressed to this instance itself; peer 0 drops the package.
    /// </summary>
    private static void Send(long peer, ZPackage package) { if (peer == 0 || router == null) return; if (peer == ZNet.GetUID()) Receive(peer, new ZPackage(package.GetArray())); else router.InvokeRoutedRPC(peer, Rpc, package); }
    internal static bool TryIdentity(long peer, out long playerId, out ZDO character) => TryIdentityDetails(peer, out playerId, out character, out _);
    /// <summary>
    /// Resolves a peer to its player character ZDO and player id, requiring the peer to own that
    /// ZDO, the ZDO to be a Player prefab and the id nonzero. On failure reason names the first
    /// failed check; on success reason is empty, which HandleConfirm relies on.
    /// </summary>
    private static bool TryIdentityDetails(long peer, out long playerId, out ZDO character, out string reason)
    {
        playerId = 0; character = null; reason = "network-unavailable";
        if (!ZNet.instance || peer == 0 || ZDOMan.instance == null) return false;
        // For the local peer the character comes from the local player object rather than the peer
        // list.
        if (peer == ZNet.GetUID() && Player.m_localPlayer) character = Player.m_localPlayer.GetComponent<ZNetView>()?.GetZDO();
        else
        {
            ZNetPeer connected = ZNet.instance.GetPeer(peer);
            if (connected == null) { reason = "peer-not-connected"; return false; }
            if (connected.m_characterID.IsNone()) { reason = "character-not-spawned"; return false; }
            character = ZDOMan.instance.GetZDO(connected.m_characterID);
            if (character != null && character.m_uid != connected.m_characterID) { reason = "character-id-mismatch"; return false; }
        }
        if (character == null || !character.IsValid()) { reason = "character-unavailable"; return false; }
        if (character.GetOwner() != peer) { reason = "character-authority-mismatch"; return false; }
        if (character.GetPrefab() != PlayerPrefab) { reason = "character-not-player"; return false; }
        playerId = character.GetLong(ZDOVars.s_playerID); if (playerId == 0) { reason = "character-player-id-missing"; return false; }
        reason = "";
        return true;
    }

    /// <summary>
    /// Logs at most one rejection per phase every 5 seconds; other reasons in the same phase during
    /// that window are dropped, not queued.
    /// </summary>
    private static void Rejected(string phase, string reason, long sender, long caller, ZDO zdo = null, long nativeUser = 0)
    {
        double now = Time.realtimeSinceStartupAsDouble;
        if (NextRejectionLog.TryGetValue(phase, out double until) && now < until) return;
        NextRejectionLog[phase] = now + 5;
        WolfPlugin.Log?.LogInfo($"TORVITOR_MOUNT_OWNERSHIP phase={phase} rejected={reason} sender={sender} caller={caller} mount={zdo?.m_uid.ToString() ?? "none"} authority={zdo?.GetOwner() ?? 0} nativeUser={nativeUser}");
    }
    /// <summary>
    /// Returns the player only when the sender's verified character carries exactly the requested
    /// id.
    /// </summary>
    internal static Player ResolvePlayer(long sender, long requestedId)
    { if (!TryIdentity(sender, out long id, out _) || id != requestedId) return null; return Player.GetPlayer(id); }
    /// <summary>
    /// A ready mount is usable by anyone when unowned (OwnerId 0), otherwise only by its owner.
    /// </summary>
    internal static bool CanUse(MountState state, Player player) => state && player && state.Ready && (state.OwnerId == 0 || state.OwnerId == player.GetPlayerID());
    /// <summary>
    /// Runs on the rider's client; sends Confirm each time it is called for the ridden mount until
    /// MountedAck arrives or 15 seconds pass since this mount was first seen.
    /// </summary>
    internal static void ConfirmRidden(MountState state, Player player)
    {
        if (!state || !state.Ready || player != Player.m_localPlayer || player.GetDoodadController() != state.Tameable.m_saddle) return;
        double now = Time.realtimeSinceStartupAsDouble;
        // Switching mounts resets the window: first seen at t=40, confirms are sent until t=55 at
        // most.
        if (confirmingGuid != state.Guid) { confirmingGuid = state.Guid; confirmedGuid = ""; confirmUntil = now + 15; }
        if (confirmedGuid == state.Guid || now > confirmUntil) return;
        ZPackage package = new(); package.Write(Confirm); package.Write(state.Zdo.m_uid); package.Write(state.Guid); package.Write(player.GetPlayerID()); SendServer(package);
    }

    /// <summary>
    /// Runs where a native saddle handler was intercepted, which must be the mount's simulation
    /// owner; the native call is deferred until the server's Grant.
    /// </summary>
    private static void RequestNative(Sadle saddle, long sender, long nativeUser, bool remove, Vector3 point)
    {
        MountState state = MountState.For(saddle.GetComponentInParent<Character>());
        if (!state || !state.Ready || !state.IsOwner) { Rejected("native-request", !state ? "state-unavailable" : !state.Ready ? "mount-not-ready" : "not-simulation-owner", ZNet.instance ? ZNet.GetUID() : 0, sender, state ? state.Zdo : null, nativeUser); return; }
        // Marks an admission in flight for 12 seconds, matching the server's lease lifetime.
        state.EnsureInitialized(); LocalAdmissions[state.Zdo.m_uid] = Time.realtimeSinceStartupAsDouble + 12;
        ZPackage package = new(); package.Write(Request); package.Write(state.Zdo.m_uid); package.Write(state.Guid); package.Write(sender); package.Write(nativeUser); package.Write(remove); package.Write(point); SendServer(package);
    }
    private static void Receive(long sender, ZPackage package)
    {
        // Packages over 2048 bytes are ignored; read errors below are caught and logged, so a
        // malformed package aborts only its own handling.
        if (!MountSettings.Enabled || package == null || package.Size() > 2048) return;
        try
        {
            int op = package.ReadInt();
            // Request, Result and Confirm are gated on the registry being ready; Grant,
            // ApplyOwner, Notice and MountedAck are accepted only from the server.
            if (op == Request && MountRegistry.Ready) HandleRequest(sender, package);
            else if (op == Grant && IsServerSender(sender)) HandleGrant(package);
            else if (op == Result && MountRegistry.Ready) HandleResult(sender, package);
            else if (op == Confirm && MountRegistry.Ready) HandleConfirm(sender, package);
            else if (op == ApplyOwner && IsServerSender(sender))
            {
                ZDOID id = package.ReadZDOID(); string guid = package.ReadString(); long owner = package.ReadLong();
                MountState state = MountState.FromZdo(ZDOMan.instance?.GetZDO(id));
                // Applied only on the simulation owner and only if the mount's guid still matches;
                // the bound flag mirrors whether an owner is set.
                if (state && state.IsOwner && state.Guid == guid) { state.OwnerId = owner; state.Zdo.Set("torvitor_mount_bound", owner != 0); }
            }
            else if (op == Notice && IsServerSender(sender) && Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, package.ReadString());
            else if (op == MountedAck && IsServerSender(sender))
            {
                string guid = package.ReadString();
                // Acknowledgements for any mount other than the one currently being confirmed are
                // ignored.
                if (guid == confirmingGuid) confirmedGuid = guid;
            }
        }
        catch (System.Exception error) { WolfPlugin.Log?.LogWarning($"Solicitud de montura rechazada: {error.Message}"); }
    }
    /// <summary>
    /// Checks run in order and the first failure ends the request: the rider must be alive, within
    /// 6 units of the mount, and, for rides only, match the native user id the owner forwarded.
    /// </summary>
    private static void HandleRequest(long sender, ZPackage package)
    {
        ZDOID id = package.ReadZDOID(); string guid = package.ReadString(); long caller = package.ReadLong(); long nativeUser = package.ReadLong(); bool remove = package.ReadBool(); package.ReadVector3();
        ZDO mount = ZDOMan.instance?.GetZDO(id);
        if (!MountState.IsSupportedZdo(mount)) { Rejected("request", "mount-unavailable", sender, caller, mount, nativeUser); return; }
        // Only the mount's current simulation owner may forward a request for it, so the Grant
        // returns to the peer that intercepted the native call.
        if (mount.GetOwner() != sender) { Rejected("request", "simulation-owner-mismatch", sender, caller, mount, nativeUser); return; }
        if (!mount.GetBool(ZDOVars.s_tamed) || !mount.GetBool(ZDOVars.s_haveSaddleHash, false)) { Rejected("request", "tame-or-saddle-missing", sender, caller, mount, nativeUser); return; }
        if (!TryIdentityDetails(caller, out long player, out ZDO actor, out string identityReason)) { Rejected("request", identityReason, sender, caller, mount, nativeUser); return; }
        string reject = !MountHealth.IsAlive(actor) ? "actor-not-alive" : !WolfState.IsFinite(actor.GetPosition()) || !WolfState.IsFinite(mount.GetPosition()) ? "position-invalid" : Vector3.Distance(actor.GetPosition(), mount.GetPosition()) > 6 ? "actor-too-far" : !remove && nativeUser != actor.m_uid.UserID ? "native-user-mismatch" : !MountRegistry.EnsureRecord(mount, guid) ? "registry-rejected" : null;
        if (reject != null) { Rejected("request", reject, sender, caller, mount, nativeUser); return; }
        MountRegistry.Entry entry = MountRegistry.GetEntry(guid);
        if (entry.Dead || (entry.OwnerId != 0 && entry.OwnerId != player)) { Rejected("request", entry.Dead ? "mount-dead" : "foreign-owner", sender, caller, mount, nativeUser); Tell(caller, "$saga_mount_other_owner"); return; }
        // Busy storage, or a non-empty saddle on removal, sends only a notice and is not logged.
        if (MountStorage.Busy(mount) || (remove && MountStorage.HasItems(mount))) { Tell(caller, remove ? "$saga_saddle_empty" : "$saga_saddle_close"); return; }
        // An existing lease blocks the request; the other-order notice is sent only when a
        // different caller holds it.
        if (Leases.TryGetValue(guid, out Lease busy)) { Rejected("request", "admission-pending", sender, caller, mount, nativeUser); if (busy.CallerPeer != caller) Tell(caller, "$saga_mount_other_order"); return; }
        if (HasConnectedRider(mount)) { Rejected("request", "occupied", sender, caller, mount, nativeUser); Tell(caller, "$saga_mount_busy"); return; }
        Lease lease = new Lease { Id = id, Guid = guid, Token = System.Guid.NewGuid().ToString("N"), OwnerPeer = sender, CallerPeer = caller, Player = player, NativeUser = nativeUser, Remove = remove, Position = actor.GetPosition(), Expires = Time.realtimeSinceStartupAsDouble + 12 };
        Leases.Add(guid, lease);
        // The Grant carries the stale-rider session the server verified, or 0, so the owner can
        // clear that rider before handing over control.
        ZPackage grant = new(); grant.Write(Grant); grant.Write(id); grant.Write(guid); grant.Write(lease.Token); grant.Write(caller); grant.Write(player); grant.Write(nativeUser); grant.Write(remove); grant.Write(lease.Position); grant.Write(MountState.VerifiedStaleRiderSession(mount)); Send(sender, grant);
    }
    private static bool HasConnectedRider(ZDO mount) => MountState.HasRider(mount);
    /// <summary>
    /// Owner side, reached only from the server: re-checks readiness, ownership, guid, free saddle
    /// and storage, drives the native handler and reports whether it took effect. A Result is sent
    /// either way.
    /// </summary>
    private static void HandleGrant(ZPackage package)
    {
        ZDOID id = package.ReadZDOID(); string guid = package.ReadString(); string token = package.ReadString(); long caller = package.ReadLong(); long player = package.ReadLong(); long nativeUser = package.ReadLong(); bool remove = package.ReadBool(); Vector3 position = package.ReadVector3(); long staleControl = package.ReadLong();
        MountState state = MountState.FromZdo(ZDOMan.instance?.GetZDO(id)); bool ok = false;
        // When the server reports a stale rider, control is handed over only if that exact session
        // is cleared here; 0 means none was reported.
        bool staleProof = staleControl == 0 || (state && state.IsOwner && state.Guid == guid && MountState.ClearVerifiedStaleRider(state.Zdo, staleControl));
        if (state && state.Ready && state.IsOwner && state.Guid == guid && state.Tameable.m_saddle && staleProof && !state.Tameable.m_saddle.HaveValidUser() && !MountStorage.Busy(state.Zdo) && (!remove || !MountStorage.HasItems(state.Zdo)))
        {
            Sadle saddle = state.Tameable.m_saddle; long previous = state.OwnerId;
            // For a ride the owner id is set before the native call; the bound flag is reset only
            // when there was no previous owner.
            if (!remove) { state.OwnerId = player; if (previous == 0) state.Zdo.Set("torvitor_mount_bound", false); }
            // The bypass lets the patched native handler run for this one call; finally removes it
            // even if the invoke throws.
            Bypass.Add(saddle.GetInstanceID());
            try
            {
                if (remove) NativeRemove.Invoke(saddle, new object[] { caller, position });
                else NativeRequest.Invoke(saddle, new object[] { caller, nativeUser });
                // Success is read back from ZDO state: removal must clear the saddle flag, and a
                // ride must leave s_user at the native user with ZDO ownership moved to the
                // caller.
                ok = remove ? !state.Zdo.GetBool(ZDOVars.s_haveSaddleHash, false) : state.Zdo.GetLong(ZDOVars.s_user, 0) == nativeUser && state.Zdo.GetOwner() == caller;
                if (!ok && state.IsOwner) state.OwnerId = previous;
                if (ok && remove) { state.OwnerId = 0; state.ClearCall(); }
            }
            finally { Bypass.Remove(saddle.GetInstanceID()); }
        }
        // The nested conditional logs the first failed precondition, falling back to
        // native-control-rejected.
        if (!ok) Rejected("grant", state ? state.Ready ? state.IsOwner ? state.Guid != guid ? "identity-changed" : !staleProof ? "stale-rider-changed" : "native-control-rejected" : "simulation-owner-changed" : "mount-not-ready" : "state-unavailable", ServerPeer, caller, state ? state.Zdo : null, nativeUser);
        ZPackage result = new(); result.Write(Result); result.Write(guid); result.Write(token); result.Write(ok); SendServer(result);
    }
    /// <summary>
    /// Accepts only a Result with the lease's token from the lease's owner peer. A failure drops
    /// the lease; a removal ends once the registry releases the owner; a ride waits in Finish for
    /// the rider's confirmation.
    /// </summary>
    private static void HandleResult(long sender, ZPackage package)
    {
        string guid = package.ReadString(), token = package.ReadString(); bool ok = package.ReadBool();
        if (!Leases.TryGetValue(guid, out Lease lease) || lease.Token != token || lease.OwnerPeer != sender) { Rejected("result", "lease-or-sender-mismatch", sender, 0, null, 0); return; }
        if (!ok) { Leases.Remove(guid); Tell(lease.CallerPeer, "$saga_mount_ride_failed"); return; }
        lease.Accepted = true;
        if (lease.Remove)
        {
            MountRegistry.Entry entry = MountRegistry.GetEntry(guid);
            // If the release fails, the lease stays until it expires in Tick.
            if (entry != null && (entry.OwnerId == 0 || MountRegistry.Release(guid, lease.Player))) { Leases.Remove(guid); Tell(lease.CallerPeer, "$saga_saddle_removed"); }
            return;
        }
        Finish(lease);
    }
    /// <summary>
    /// A confirmation from the rider's own peer marks its pending ride lease. Without such a lease,
    /// the ride is committed directly when the mount already shows this rider as native user and
    /// owner and the ownership, health and distance checks pass.
    /// </summary>
    private static void HandleConfirm(long sender, ZPackage package)
    {
        ZDOID id = package.ReadZDOID(); string guid = package.ReadString(); long requested = package.ReadLong();
        if (!TryIdentityDetails(sender, out long player, out ZDO actor, out string reason) || player != requested) { Rejected("confirm", player != requested && reason.Length == 0 ? "requested-player-mismatch" : reason, sender, sender); return; }
        ZDO mount = ZDOMan.instance?.GetZDO(id);
        if (!MountState.IsSupportedZdo(mount) || !mount.GetBool(ZDOVars.s_haveSaddleHash, false)) { Rejected("confirm", "mount-unavailable", sender, sender, mount); return; }
        if (Leases.TryGetValue(guid, out Lease lease) && lease.Id == id && lease.CallerPeer == sender && !lease.Remove)
        { lease.Confirmed = true; Finish(lease); }
        else if (MountRegistry.GetEntry(guid) is { } entry && (entry.OwnerId == 0 || entry.OwnerId == player) && !entry.Dead && mount.GetString("torvitor_mount_guid", "") == guid && mount.GetLong(ZDOVars.s_user, 0) == actor.m_uid.UserID && mount.GetOwner() == sender && MountHealth.IsAlive(actor) && WolfState.IsFinite(actor.GetPosition()) && Vector3.Distance(actor.GetPosition(), mount.GetPosition()) <= 6 && MountRegistry.CommitRidden(mount, guid, player)) { PublishOwner(mount, guid, player); AcknowledgeMounted(sender, guid); }
    }
    /// <summary>
    /// Commits a ride once it is both accepted and confirmed. Rejections here leave the lease in
    /// place, so Tick retries until it expires; "awaiting-native-authority" means the mount's ZDO
    /// has not yet moved to the caller.
    /// </summary>
    private static void Finish(Lease lease)
    {
        if (!lease.Accepted || !lease.Confirmed) return;
        ZDO mount = ZDOMan.instance?.GetZDO(lease.Id);
        if (!MountState.IsSupportedZdo(mount) || mount.GetString("torvitor_mount_guid", "") != lease.Guid) { Rejected("finish", "mount-identity-changed", lease.OwnerPeer, lease.CallerPeer, mount, lease.NativeUser); return; }
        if (!TryIdentityDetails(lease.CallerPeer, out long current, out ZDO currentActor, out string reason)) { Rejected("finish", reason, lease.OwnerPeer, lease.CallerPeer, mount, lease.NativeUser); return; }
        string reject = mount.GetOwner() != lease.CallerPeer ? "awaiting-native-authority" : mount.GetLong(ZDOVars.s_user, 0) != lease.NativeUser ? "awaiting-native-rider" : current != lease.Player || currentActor.m_uid.UserID != lease.NativeUser ? "rider-identity-changed" : !MountHealth.IsAlive(currentActor) ? "actor-not-alive" : !WolfState.IsFinite(currentActor.GetPosition()) || !WolfState.IsFinite(mount.GetPosition()) ? "position-invalid" : Vector3.Distance(currentActor.GetPosition(), mount.GetPosition()) > 6 ? "actor-too-far" : !MountRegistry.CommitRidden(mount, lease.Guid, lease.Player) ? "registry-rejected" : null;
        if (reject != null) { Rejected("finish", reject, lease.OwnerPeer, lease.CallerPeer, mount, lease.NativeUser); return; }
        // Lease removal, owner publication and the rider's acknowledgement happen only after
        // CommitRidden succeeded.
        Leases.Remove(lease.Guid); PublishOwner(mount, lease.Guid, lease.Player); AcknowledgeMounted(lease.CallerPeer, lease.Guid);
    }
    private static void AcknowledgeMounted(long peer, string guid) { ZPackage package = new(); package.Write(MountedAck); package.Write(guid); Send(peer, package); }
    /// <summary>
    /// Sent to whoever owns the ZDO now; ApplyOwner takes effect there only if it is still the
    /// simulation owner.
    /// </summary>
    private static void PublishOwner(ZDO zdo, string guid, long player) { ZPackage package = new(); package.Write(ApplyOwner); package.Write(zdo.m_uid); package.Write(guid); package.Write(player); Send(zdo.GetOwner(), package); }
    /// <summary>
    /// Notice texts are localization keys shown centred on the receiving player's screen.
    /// </summary>
    internal static void Tell(long peer, string text) { ZPackage package = new(); package.Write(Notice); package.Write(text); Send(peer, package); }

    /// <summary>
    /// Intercepts native control requests for supported mounts unless called from HandleGrant,
    /// forwarding them to the server instead of running them.
    /// </summary>
    [HarmonyPatch(typeof(Sadle), "RPC_RequestControl")] private static class RequestPatch { private static bool Prefix(Sadle __instance, long sender, long playerID) { if (!MountSettings.Enabled || Bypass.Contains(__instance.GetInstanceID()) || !MountState.IsMount(__instance.GetComponentInParent<Character>())) return true; RequestNative(__instance, sender, playerID, false, Vector3.zero); return false; } }
    /// <summary>
    /// Same interception for saddle removal, with no native user id.
    /// </summary>
    [HarmonyPatch(typeof(Sadle), "RPC_RemoveSaddle")] private static class RemovePatch { private static bool Prefix(Sadle __instance, long sender, Vector3 userPoint) { if (!MountSettings.Enabled || Bypass.Contains(__instance.GetInstanceID()) || !MountState.IsMount(__instance.GetComponentInParent<Character>())) return true; RequestNative(__instance, sender, 0, true, userPoint); return false; } }
    /// <summary>
    /// When the native response grants control, records the local player as the mount's rider.
    /// </summary>
    [HarmonyPatch(typeof(Sadle), "RPC_RequestRespons")] private static class ConfirmPatch { private static void Postfix(Sadle __instance, bool granted) { if (MountSettings.Enabled && granted && Player.m_localPlayer) MountRegistry.RegisterRidden(__instance.GetComponentInParent<Character>(), Player.m_localPlayer); } }
    /// <summary>
    /// Blocks interaction with a saddle owned by another player; the message is shown only for a
    /// fresh press, not for held repeats.
    /// </summary>
    [HarmonyPatch(typeof(Sadle), nameof(Sadle.Interact))] private static class InteractPatch { private static bool Prefix(Sadle __instance, Humanoid character, bool repeat, ref bool __result) { if (!MountSettings.Enabled || character is not Player player) return true; MountState state = MountState.For(__instance.GetComponentInParent<Character>()); if (!state || state.OwnerId == 0 || state.OwnerId == player.GetPlayerID()) return true; if (!repeat) player.Message(MessageHud.MessageType.Center, "$saga_mount_other_owner"); __result = false; return false; } }
    /// <summary>
    /// Appends a line to the hover text telling the local player whether the owned mount is theirs
    /// or another player's.
    /// </summary>
    [HarmonyPatch(typeof(Sadle), nameof(Sadle.GetHoverText))] private static class HoverPatch { private static void Postfix(Sadle __instance, ref string __result) { if (!MountSettings.Enabled) return; MountState state = MountState.For(__instance.GetComponentInParent<Character>()); if (!state || state.OwnerId == 0) return; __result += Player.m_localPlayer && state.OwnerId == Player.m_localPlayer.GetPlayerID() ? "\n<color=yellow>Tu montura</color>" : "\n<color=orange>Montura de otro jugador</color>"; } }
    /// <summary>
    /// The prefix captures the native user before release; if the mount had one and, on the
    /// simulation owner, has none afterwards, the dismount is reported.
    /// </summary>
    [HarmonyPatch(typeof(Sadle), "RPC_ReleaseControl")] private static class DismountPatch { private static void Prefix(Sadle __instance, out long __state) => __state = __instance.GetComponentInParent<ZNetView>()?.GetZDO()?.GetLong(ZDOVars.s_user) ?? 0; private static void Postfix(Sadle __instance, long __state) { if (!MountSettings.Enabled || __state == 0) return; MountState state = MountState.For(__instance.GetComponentInParent<Character>()); if (state && state.IsOwner && state.Zdo.GetLong(ZDOVars.s_user) == 0) MountState.NotifyDismounted(state); } }
}
