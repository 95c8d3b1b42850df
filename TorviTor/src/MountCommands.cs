/*
 * Runs a server-coordinated order, sent over routed RPCs, that either calls a player's registered
 * mount to walk to them (whistle) or moves it next to them (horn). The client sends a request to
 * the server, which validates it and keeps one pending operation per requesting peer. For a horn,
 * the server first asks the requesting client for a landing spot. The server then has the mount's
 * current ZDO owner apply the move, or applies it directly when nobody else simulates the mount,
 * and finally reports a result back to the client. Tick must run regularly: it registers the
 * handlers when the router changes, resends stalled operations and times them out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace TorviTor;

internal static class MountCommands
{
    /// <summary>
    /// Message names for the exchange in order: client Request, server Prepare to the requester
    /// (horn only), Prepared back, Apply to the mount's owner, Applied back, and Result to the
    /// requester.
    /// </summary>
    private const string RequestRpc = "TorviTor.Mount.Request.v1";
    private const string PrepareRpc = "TorviTor.Mount.Prepare.v1";
    private const string PreparedRpc = "TorviTor.Mount.Prepared.v1";
    private const string ApplyRpc = "TorviTor.Mount.Apply.v1";
    private const string AppliedRpc = "TorviTor.Mount.Applied.v1";
    private const string ResultRpc = "TorviTor.Mount.Result.v1";
    /// <summary>
    /// ZDO keys written on the mount. The pair CommandPeer/CommandSequence records the last command
    /// applied, so a resent Apply or Dispatch can recognise work already done instead of repeating
    /// it.
    /// </summary>
    private const string CommandPeer = "torvitor_mount_cmd_peer";
    private const string CommandSequence = "torvitor_mount_cmd_seq";
    private const string GuidKey = "torvitor_mount_guid";
    private const string OwnerKey = "torvitor_mount_owner";
    private const string BoundKey = "torvitor_mount_bound";
    /// <summary>
    /// Stored as DateTime UTC ticks, but divided by 10,000,000 into seconds before it is compared
    /// against the current time.
    /// </summary>
    private const string HornUntilKey = "torvitor_mount_horn_until";

    /// <summary>
    /// Server-side state of one in-flight order. Stage 0 means a horn order is waiting for the
    /// client's landing spot; stage 1 means Apply has been or is being sent. Simulator is the owner
    /// that Apply went to, and only its Applied reply is accepted.
    /// </summary>
    private sealed class Operation
    {
        internal long Peer;
        internal long Actor;
        internal long Sequence;
        internal long Simulator;
        internal ZDOID Id;
        internal string Guid;
        internal bool Horn;
        internal int Stage;
        /// <summary>
        /// Realtime when the order was created; Tick fails the order once it is more than 10 s old.
        /// </summary>
        internal float Started;
        /// <summary>
        /// Realtime of the last Dispatch; Tick resends stage-1 orders when this is at least 1 s
        /// old.
        /// </summary>
        internal float Sent;
        internal Vector3 Destination;
        internal Quaternion Rotation;
    }

    /// <summary>
    /// Server maps keyed by requesting peer: the pending order, and the highest request sequence
    /// seen (a replay guard).
    /// </summary>
    private static readonly Dictionary<long, Operation> Pending = new();
    private static readonly Dictionary<long, long> Seen = new();
    /// <summary>
    /// Per-sender realtime before which a new request only gets a wait reply; it is pushed 0.8 s
    /// forward on every request that passes the replay guard.
    /// </summary>
    private static readonly Dictionary<long, float> NextRequest = new();
    /// <summary>
    /// Horn cooldown per actor player ID, in seconds since the DateTime epoch, kept alongside the
    /// cooldown stored on the mount ZDO.
    /// </summary>
    private static readonly Dictionary<long, double> NextHorn = new();
    private static ZRoutedRpc router;
    /// <summary>
    /// Seeded from the current UTC ticks so a restarted client normally starts above sequences it
    /// sent earlier; otherwise the server's replay guard and AlreadyApplied could treat them as
    /// old.
    /// </summary>
    private static long sequence = DateTime.UtcNow.Ticks;
    /// <summary>
    /// Client side: the sequence of this client's outstanding request, or 0 when none; only a
    /// Result carrying this sequence is accepted.
    /// </summary>
    private static long localPending;
    private static float localStarted;
    private static float nextInput;

    /// <summary>
    /// On the server this is the server's own UID; on a client it is the server peer's UID, or 0
    /// while no server peer is known, which blocks requests.
    /// </summary>
    internal static long ServerPeer =>
        ZNet.instance
            ? (ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0L)
            : 0L;

    internal static void Tick()
    {
        // A different router instance means a new network session, so all state is cleared and the
        // handlers are registered again on the new instance.
        if (!ReferenceEquals(router, ZRoutedRpc.instance))
        {
            Reset();
            router = ZRoutedRpc.instance;
            if (router != null)
            {
                router.Register<ZPackage>(RequestRpc, ReceiveRequest);
                router.Register<ZPackage>(PrepareRpc, Prepare);
                router.Register<ZPackage>(PreparedRpc, Prepared);
                router.Register<ZPackage>(ApplyRpc, Apply);
                router.Register<ZPackage>(AppliedRpc, Applied);
                router.Register<ZPackage>(ResultRpc, Result);
            }
        }

        // Client-side safety net: if no Result arrives within 12 s, the local order is dropped so
        // a new one can be made. This is longer than the server's 10 s limit, which normally
        // answers first.
        if (localPending != 0L && Time.realtimeSinceStartup - localStarted > 12f)
        {
            localPending = 0L;
            Tell("$saga_mount_order_timeout");
        }

        if (!ZNet.instance || !ZNet.instance.IsServer() || Pending.Count == 0) return;
        if (!MountSettings.Enabled)
        {
            // ToArray copies the values because Finish removes entries from Pending while the loop
            // runs.
            foreach (var op in Pending.Values.ToArray()) Finish(op, false, "$saga_mount_disabled");
            return;
        }
        foreach (var op in Pending.Values.ToArray())
        {
            if (Time.realtimeSinceStartup - op.Started > 10f)
            {
                Finish(op, false, "$saga_mount_contact_failed");
            }
            else if (op.Stage == 1 && Time.realtimeSinceStartup - op.Sent >= 1f)
            {
                Dispatch(op);
            }
        }
    }

    /// <summary>
    /// Client entry point for whistle (horn false) and horn (horn true). It refuses while riding,
    /// attached, attacking or dodging, while an order is outstanding, or within 1 s of the last
    /// send. Tick runs first so the handlers exist before the first send.
    /// </summary>
    internal static void Request(bool horn)
    {
        var player = Player.m_localPlayer;
        if (!MountSettings.Enabled || !WolfPlugin.CanReadEscortInput(player) || player.IsRiding() ||
            player.IsAttached() || player.InAttack() || player.InDodge()) return;
        if (localPending != 0L || Time.realtimeSinceStartup < nextInput) return;
        Tick();
        if (router == null || ServerPeer == 0L) return;
        nextInput = Time.realtimeSinceStartup + 1f;
        localPending = ++sequence;
        localStarted = Time.realtimeSinceStartup;
        var package = new ZPackage();
        package.Write(player.GetPlayerID());
        package.Write(localPending);
        package.Write(horn);
        router.InvokeRoutedRPC(ServerPeer, RequestRpc, package);
    }

    /// <summary>
    /// Server-only check that a peer really controls the claimed player: the identity looked up for
    /// the peer must equal the claimed ID. The player's ZDO must be valid, owned by that peer,
    /// alive and at a finite position. For the host's own peer, a dead local player also fails.
    /// </summary>
    internal static bool TryActor(long peer, long id, out ZDO actor)
    {
        actor = null;
        if (!ZNet.instance || !ZNet.instance.IsServer() || id == 0L || peer == 0L ||
            ZDOMan.instance == null) return false;
        if (!MountOwnership.TryIdentity(peer, out var actual, out actor) ||
            actual != id)
        {
            actor = null;
            return false;
        }
        if (peer == ZNet.GetUID() && Player.m_localPlayer && Player.m_localPlayer.IsDead())
        {
            actor = null;
            return false;
        }

        return actor != null && actor.IsValid() && actor.GetOwner() == peer &&
               MountHealth.IsAlive(actor) && WolfState.IsFinite(actor.GetPosition());
    }

    /// <summary>
    /// Server handler for a client request. Checks run in a fixed order: payload bound, actor
    /// identity, horn equipped, replay guard, rate limit, one order per peer, mount lookup and
    /// eligibility, transport rules, whistle range, horn cooldown. Only then is an Operation stored
    /// and started.
    /// </summary>
    private static void ReceiveRequest(long sender, ZPackage package)
    {
        if (!MountSettings.Enabled || !ZNet.instance || !ZNet.instance.IsServer() || package == null ||
            package.Size() > 32) return;
        try
        {
            var actorId = package.ReadLong();
            var seq = package.ReadLong();
            var hornRequest = package.ReadBool();
            if (seq <= 0L || !TryActor(sender, actorId, out var actorData)) return;
            if (hornRequest &&
                !CallingHorn.Accepts(actorData.GetInt(ZDOVars.s_rightItem, 0)))
            {
                Reply(sender, seq, false, true, "$saga_mount_equip_horn");
                return;
            }

            // Stale or repeated sequences get no reply at all. Because Seen is updated before the
            // later checks, a sequence that is rejected further down still cannot be reused.
            if (Seen.TryGetValue(sender, out var previousSequence) && seq <= previousSequence)
                return;
            // At most 128 distinct senders are tracked. When full, senders that are no longer
            // connected are dropped first; if it is still full, requests from further new senders
            // are ignored without a reply.
            if (Seen.Count >= 128 && !Seen.ContainsKey(sender))
            {
                foreach (var stale in Seen.Keys
                             .Where(k => k != ZNet.GetUID() && ZNet.instance.GetPeer(k) == null).ToList())
                    Seen.Remove(stale);
                if (Seen.Count >= 128) return;
            }
            Seen[sender] = seq;
            if (NextRequest.TryGetValue(sender, out var notBefore) &&
                Time.realtimeSinceStartup < notBefore)
            {
                Reply(sender, seq, false, hornRequest, "$saga_mount_wait");
                return;
            }

            NextRequest[sender] = Time.realtimeSinceStartup + 0.8f;
            if (Pending.ContainsKey(sender))
            {
                Reply(sender, seq, false, hornRequest, "$saga_mount_order_pending");
                return;
            }

            if (!MountRegistry.TryGetLast(actorId, out var mount, out var reason))
            {
                Reply(sender, seq, false, hornRequest, reason);
                return;
            }
            if (!Eligible(mount, actorId, out reason))
            {
                Reply(sender, seq, false, hornRequest, reason);
                return;
            }
            if (!MountStorage.CanTransport(mount, hornRequest, out reason))
            {
                Reply(sender, seq, false, hornRequest, reason);
                return;
            }
            // The range limit applies only to whistles; a horn order may reach a mount at any
            // distance.
            if (!hornRequest && Vector3.Distance(
                    actorData.GetPosition(), mount.GetPosition()) >
                MountSettings.CallRange)
            {
                Reply(sender, seq, false, hornRequest, "$saga_mount_whistle_far");
                return;
            }

            // Both sides are converted to seconds. Example: with a 60 s cooldown, a horn applied
            // at t seconds stores ticks for t+60, and a new horn at t+30 gets the cooldown reply.
            var now = DateTime.UtcNow.Ticks / 10000000.0;
            var cooldownUntil = mount.GetLong(HornUntilKey, 0L) / 10000000.0;
            if (hornRequest &&
                (cooldownUntil > now ||
                 NextHorn.TryGetValue(actorId, out var nextAllowed) && nextAllowed > now))
            {
                Reply(sender, seq, false, true, "$saga_mount_horn_cooldown");
                return;
            }

            var op = new Operation
            {
                Peer = sender,
                Actor = actorId,
                Sequence = seq,
                Id = mount.m_uid,
                Guid = mount.GetString(GuidKey, ""),
                Horn = hornRequest,
                Rotation = mount.GetRotation(),
                Started = Time.realtimeSinceStartup
            };
            // Stored before anything is sent so that Prepared, Applied and Tick can find the order
            // by the requester's peer ID.
            Pending[sender] = op;
            if (hornRequest)
            {
                // The landing request carries the prefab hash and rotation, so the client can look
                // for a spot with room for this mount and send it back.
                var landing = new ZPackage();
                landing.Write(seq);
                landing.Write(mount.GetPrefab());
                landing.Write(mount.m_uid);
                landing.Write(op.Guid);
                landing.Write(op.Rotation);
                router.InvokeRoutedRPC(sender, PrepareRpc, landing);
            }
            else
            {
                op.Stage = 1;
                Dispatch(op);
            }
        }
        catch (Exception exception)
        {
            WolfPlugin.Log.LogWarning("TORVITOR_MOUNT request rejected: " +
                                      exception.GetType().Name);
        }
    }

    /// <summary>
    /// Shared eligibility check used when a request arrives, on each Dispatch and on the owner in
    /// Apply. It defaults to the generic unavailable reason and returns false for a null ZDO. The
    /// mount must be alive, bound to this actor, tamed and saddled, and without a rider.
    /// </summary>
    private static bool Eligible(ZDO mount, long actor, out string reason)
    {
        reason = "$saga_mount_unavailable";
        if (mount == null || !MountState.IsSupportedZdo(mount)) return false;
        if (
            !MountHealth.IsAlive(mount))
        {
            reason = "$saga_mount_unresponsive";
            return false;
        }

        if (
            mount.GetLong(OwnerKey, 0L) != actor)
        {
            reason = "$saga_mount_released";
            return false;
        }

        if (!mount.GetBool(ZDOVars.s_tamed, false) ||
            !mount.GetBool(ZDOVars.s_haveSaddleHash, false))
        {
            reason = "$saga_mount_needs_saddle";
            return false;
        }

        if (MountState.HasRider(mount))
        {
            reason = "$saga_mount_has_rider";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Client handler for the horn landing request: it finds a spot near the local player for the
    /// mount prefab and replies with ready and destination. On any failure it still replies, with
    /// ready false and a zero vector.
    /// </summary>
    private static void Prepare(long sender, ZPackage package)
    {
        if (sender != ServerPeer || package == null || package.Size() > 160 ||
            !Player.m_localPlayer) return;
        try
        {
            var seq = package.ReadLong();
            var prefabHash = package.ReadInt();
            package.ReadZDOID();
            package.ReadString();
            var rotation = package.ReadQuaternion();
            // A request for a different or already finished local order is ignored without a
            // reply; the server then times it out.
            if (seq != localPending || !MountSettings.Enabled) return;

            var player = Player.m_localPlayer;
            var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefabHash) : null;
            var destination = Vector3.zero;
            var ready = !player.IsDead() && !player.IsTeleporting() && !player.IsRiding() && prefab &&
                        MountPlacement.TryNear(
                            player,
                            prefab,
                            rotation,
                            out destination);
            var reply = new ZPackage();
            reply.Write(seq);
            reply.Write(ready);
            reply.Write(destination);
            router.InvokeRoutedRPC(ServerPeer, PreparedRpc, reply);
        }
        catch (Exception exception)
        {
            WolfPlugin.Log.LogWarning("TORVITOR_MOUNT placement failed: " + exception.GetType().Name);
        }
    }

    /// <summary>
    /// Server handler for the landing reply. It accepts only a horn order still at stage 0 with a
    /// matching sequence. It rejects the spot if it is not ready, not finite, or more than 20 units
    /// from the actor's server-side position.
    /// </summary>
    private static void Prepared(long sender, ZPackage package)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer() || package == null || package.Size() > 40) return;
        try
        {
            var seq = package.ReadLong();
            var ready = package.ReadBool();
            var destination = package.ReadVector3();
            if (!Pending.TryGetValue(sender, out var op) || op.Sequence != seq || !op.Horn ||
                op.Stage != 0) return;
            if (!ready || !TryActor(sender, op.Actor, out var actor) ||
                !WolfState.IsFinite(destination) ||
                Vector3.Distance(destination, actor.GetPosition()) > 20f)
            {
                Finish(op, false, "$saga_mount_unsafe_landing");
                return;
            }

            op.Destination = destination;
            op.Stage = 1;
            Dispatch(op);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Server step that routes an order, called once when the order starts and again each second by
    /// Tick. It first checks whether the mount ZDO already records this command, so a retry after a
    /// lost Applied reply still succeeds. It then checks the actor, eligibility, GUID and transport
    /// rules again on the current ZDO.
    /// </summary>
    private static void Dispatch(Operation op)
    {
        if (!Pending.ContainsKey(op.Peer)) return;
        if (!MountSettings.Enabled)
        {
            Finish(op, false, "$saga_mount_disabled");
            return;
        }

        op.Sent = Time.realtimeSinceStartup;
        var data = ZDOMan.instance?.GetZDO(op.Id);
        // The GUID comparison makes sure the ZDO ID still refers to the same registered mount
        // before a recorded command is trusted.
        if (data != null && data.GetString(GuidKey, "") == op.Guid &&
            AlreadyApplied(data, op.Peer, op.Sequence))
        {
            Finish(op, true, op.Horn ? "$saga_mount_horn_arrival" : "$saga_mount_confirmed");
            return;
        }

        if (!TryActor(op.Peer, op.Actor, out var actor) ||
            !Eligible(data, op.Actor, out var reason) ||
            data.GetString(GuidKey, "") != op.Guid)
        {
            Finish(op, false, "$saga_mount_order_unavailable");
            return;
        }

        if (!MountStorage.CanTransport(data, op.Horn, out reason))
        {
            Finish(op, false, reason);
            return;
        }

        var owner = data.GetOwner();
        var staleRiderSession = MountState.VerifiedStaleRiderSession(data);
        // The mount counts as loaded when its owner is the server or a still-connected peer; an
        // owner of 0 or a departed peer means nobody is simulating it.
        var loaded = owner != 0L && (owner == ZNet.GetUID() ||
                                   ZNet.instance.GetPeer(owner) != null);
        var mountInstance = ZNetScene.instance
            ? ZNetScene.instance.FindInstance(op.Id)
            : null;
        // For a horn when the server holds no instance of the mount, the server moves the ZDO
        // itself if nobody else simulates it. If another connected peer owns it, the order falls
        // through to the normal Apply path.
        if (op.Horn && !mountInstance)
        {
            if (!loaded || owner == ZNet.GetUID())
            {
                // The server takes ownership first so its writes to the ZDO are authoritative,
                // including clearing a stale rider.
                data.SetOwner(ZNet.GetUID());
                if (staleRiderSession != 0L &&
                    !MountState.ClearVerifiedStaleRider(
                        data, staleRiderSession))
                {
                    Finish(op, false, "$saga_mount_still_ridden");
                    return;
                }

                if (!AlreadyApplied(data, op.Peer, op.Sequence))
                {
                    data.SetPosition(op.Destination);
                    data.SetRotation(op.Rotation);
                    MountState.SetHome(data, op.Destination);
                    MountState.ClearCall(data);
                    MarkApplied(data, op.Peer, op.Sequence, horn: true);
                    // Ownership is handed to the requester, whose game will load the mount at the
                    // landing spot near them. The ZDO is force-sent to everyone and then directly
                    // to the requester.
                    data.SetOwner(op.Peer);
                    ZDOMan.instance.ForceSendZDO(op.Id);
                    ZDOMan.instance.ForceSendZDO(op.Peer, op.Id);
                }

                Finish(op, true, "$saga_mount_horn_arrival");
                return;
            }
        }

        if (!loaded)
        {
            Finish(op, false, "$saga_mount_unloaded");
            return;
        }

        // Remembering the owner binds the reply: Applied accepts only an answer from this peer for
        // this order.
        op.Simulator = owner;
        var package = new ZPackage();
        package.Write(op.Peer);
        package.Write(op.Actor);
        package.Write(op.Sequence);
        package.Write(op.Id);
        package.Write(op.Guid);
        package.Write(op.Horn);
        package.Write(op.Destination);
        package.Write(op.Rotation);
        package.Write(staleRiderSession);
        router.InvokeRoutedRPC(owner, ApplyRpc, package);
    }

    /// <summary>
    /// Runs on the mount's current owner, at the server's request. It re-validates against its own
    /// copy of the ZDO and performs the move or the call. It always replies to the server with
    /// applied and a reason, defaulting to unloaded here when it does not own the ZDO or the GUID
    /// differs.
    /// </summary>
    private static void Apply(long sender, ZPackage package)
    {
        if (!MountSettings.Enabled || sender != ServerPeer || package == null ||
            package.Size() > 180) return;
        try
        {
            var replyPeer = package.ReadLong();
            var actor = package.ReadLong();
            var seq = package.ReadLong();
            var id = package.ReadZDOID();
            var guid = package.ReadString();
            var horn = package.ReadBool();
            var destination = package.ReadVector3();
            var rotation = package.ReadQuaternion();
            var staleRider = package.ReadLong();
            var data = ZDOMan.instance?.GetZDO(id);
            var local = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
            var mount = local ? local.GetComponent<Character>() : null;
            var applied = false;
            var reason = "$saga_mount_unloaded_here";
            if (data != null && data.IsOwner() &&
                data.GetString(GuidKey, "") == guid)
            {
                // A stale rider reported by the server must be cleared here before anything moves;
                // if that fails, the order is refused.
                if (staleRider != 0L &&
                    !MountState.ClearVerifiedStaleRider(data, staleRider))
                    reason = "$saga_mount_still_ridden";
                else if (AlreadyApplied(data, replyPeer, seq))
                {
                    applied = true;
                    reason = "$saga_mount_confirmed";
                }
                else if (Eligible(data, actor, out reason) &&
                         MountStorage.CanTransport(data, horn, out reason))
                {
                    if (horn && WolfState.IsFinite(destination))
                    {
                        // With a live instance, the position goes through MountPlacement; with
                        // only a ZDO, position and rotation are written directly and always count
                        // as applied.
                        if (mount)
                            applied = MountPlacement.TakeAuthorisedPosition(
                                mount, destination, rotation);
                        else
                        {
                            data.SetPosition(destination);
                            data.SetRotation(rotation);
                            applied = true;
                        }

                        if (applied)
                        {
                            MountState.SetHome(data, destination);
                            MountState.ClearCall(data);
                            reason = "$saga_mount_horn_arrival";
                        }
                        else
                        {
                            reason = "$saga_mount_travel_failed";
                        }
                    }
                    else if (mount)
                    {
                        // A whistle needs the calling player to be present on this machine, owned
                        // by the requester, alive and within call range of the mount. If the mount
                        // is already coming to this actor, the order reports that and stays
                        // unapplied.
                        var player = Player.GetPlayer(actor);
                        if (!player || player.GetOwner() != replyPeer || player.IsDead() ||
                            Vector3.Distance(player.transform.position,
                                mount.transform.position) >
                            MountSettings.CallRange)
                            reason = "$saga_mount_call_far";
                        else if (MountState.For(mount).CallingPlayerId == actor)
                            reason = "$saga_mount_already_coming";
                        else
                        {
                            applied = MountBrain.BeginCall(mount, player);
                            reason = applied ? "$saga_mount_coming" : "$saga_mount_call_failed";
                        }
                    }
                    else reason = "$saga_mount_unloaded_here";

                    if (applied)
                    {
                        MarkApplied(data, replyPeer, seq, horn);
                        // As in the server path, after a horn move the requester becomes the owner
                        // so the mount is simulated next to them.
                        if (horn) data.SetOwner(replyPeer);
                        ZDOMan.instance.ForceSendZDO(id);
                        if (horn)
                            ZDOMan.instance.ForceSendZDO(replyPeer, id);
                    }
                }
            }

            var reply = new ZPackage();
            reply.Write(replyPeer);
            reply.Write(seq);
            reply.Write(applied);
            reply.Write(reason);
            router.InvokeRoutedRPC(ServerPeer, AppliedRpc, reply);
        }
        catch (Exception exception)
        {
            WolfPlugin.Log.LogWarning("TORVITOR_MOUNT apply failed: " + exception.GetType().Name);
        }
    }

    /// <summary>
    /// True when the mount records a command from the same peer with a sequence at least this high.
    /// Example: a stored sequence of 50 for peer P makes a repeated 50, or an older 49, from P
    /// count as done.
    /// </summary>
    private static bool AlreadyApplied(ZDO data, long peer, long seq)
    {
        return data.GetLong(CommandPeer, 0L) == peer && data.GetLong(CommandSequence, 0L) >= seq;
    }

    /// <summary>
    /// Records the command on the mount's ZDO. A horn also stores its cooldown end on the mount as
    /// UTC ticks now plus the cooldown, which ReceiveRequest later compares in seconds.
    /// </summary>
    private static void MarkApplied(ZDO data, long peer, long seq, bool horn)
    {
        data.Set(CommandPeer, peer);
        data.Set(CommandSequence, seq);
        if (horn)
            data.Set(HornUntilKey,
                DateTime.UtcNow.AddSeconds(MountSettings.HornCooldownSeconds).Ticks);
    }

    /// <summary>
    /// Server handler for the owner's answer. It is accepted only for the matching pending order at
    /// stage 1 and only from the Simulator peer.
    /// </summary>
    private static void Applied(long sender, ZPackage package)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer() || package == null || package.Size() > 1024) return;
        try
        {
            var peer = package.ReadLong();
            var seq = package.ReadLong();
            var applied = package.ReadBool();
            var reason = package.ReadString();
            if (!Pending.TryGetValue(peer, out var op) || op.Sequence != seq || op.Stage != 1 ||
                op.Simulator != sender) return;
            // A failure within 2 s of the order's start is ignored, so Tick's one-second resends
            // still get a chance. Example: a refusal at 0.5 s is dropped and Apply is sent again;
            // a refusal at 2.3 s ends the order.
            if (!applied && Time.realtimeSinceStartup - op.Started < 2f) return;
            Finish(op, applied, reason);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Ends an order: removes it from Pending, starts the actor's horn cooldown after a successful
    /// horn, and sends the result to the requester.
    /// </summary>
    private static void Finish(Operation op, bool ok, string reason)
    {
        Pending.Remove(op.Peer);
        if (ok && op.Horn)
            NextHorn[op.Actor] = DateTime.UtcNow.Ticks / 10000000.0 +
                                 MountSettings.HornCooldownSeconds;
        Reply(op.Peer, op.Sequence, ok, op.Horn, reason);
        WolfPlugin.Log.LogInfo(
            $"TORVITOR_MOUNT_COMMAND actor={op.Actor} mount={op.Guid} horn={op.Horn} accepted={ok} reason={reason}");
    }

    /// <summary>
    /// Sends the Result message. A null reason is replaced so the client always receives a message
    /// key.
    /// </summary>
    private static void Reply(long peer, long seq, bool ok, bool horn, string reason)
    {
        var package = new ZPackage();
        package.Write(seq);
        package.Write(ok);
        package.Write(horn);
        package.Write(reason ?? "$saga_mount_missing");
        router?.InvokeRoutedRPC(peer, ResultRpc, package);
    }

    /// <summary>
    /// Client handler for the final answer. Only the Result for the current local order clears it,
    /// shows the reason in the centre of the screen and, on success, plays the acceptance sound.
    /// </summary>
    private static void Result(long sender, ZPackage package)
    {
        if (sender != ServerPeer || package == null || package.Size() > 1024) return;
        try
        {
            var seq = package.ReadLong();
            var accepted = package.ReadBool();
            var horn = package.ReadBool();
            var reason = package.ReadString();
            if (seq != localPending || localPending == 0L) return;
            localPending = 0L;
            WolfPlugin.Log.LogInfo(
                $"TORVITOR_MOUNT_RESULT actor={Player.m_localPlayer?.GetPlayerID() ?? 0L} horn={horn} accepted={accepted} reason={reason}");
            Tell(reason);
            if (accepted && Player.m_localPlayer)
                MountSounds.PlayAccepted(Player.m_localPlayer, horn);
        }
        catch (Exception)
        {
        }
    }

    internal static void Tell(string message)
    {
        if (Player.m_localPlayer)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
    }

    /// <summary>
    /// Writes one log line for each tracked mount that still has a character and a ZDO, then the
    /// route details, the count of pending orders and the horn animation state.
    /// </summary>
    internal static void LogDiagnostics()
    {
        foreach (var state in MountState.All)
        {
            if (!state || !state.Character || state.Data == null) continue;
            WolfPlugin.Log.LogInfo(
                $"TORVITOR_MOUNT_STATE guid={state.Guid} id={state.Data.m_uid} name={state.Data.GetString(ZDOVars.s_tamedName, state.Character.name)} owner={state.OwnerId} localAuthority={state.IsOwner} ready={state.Ready} bound={state.Data.GetBool(BoundKey, false)} saddle={state.Data.GetBool(ZDOVars.s_haveSaddleHash, false)} mapEligible={WolfMapTrackingData.TryReadRecord(state.Data, out _)} {MountHealth.Describe(state.Data)} rider={MountState.HasRider(state.Data)} calling={state.CallingPlayerId} hasHome={state.HasHome} home={state.Home} position={state.transform.position} {state.GetComponent<MountBrain>()?.Diagnostics} {MountAwareness.Describe(state)}");
            MountRouteDiagnostics.Log(state);
        }

        WolfPlugin.Log.LogInfo(
            $"TORVITOR_MOUNT_NETWORK pending={Pending.Count} localPending={localPending != 0L}");
        CallingHornAnimation.LogDiagnostics();
    }

    /// <summary>
    /// Clears every piece of client and server state along with the router. Tick calls this when
    /// the routed RPC instance changes, so a new session starts without old orders or sequences.
    /// </summary>
    internal static void Reset()
    {
        router = null;
        localPending = 0L;
        nextInput = 0f;
        Pending.Clear();
        Seen.Clear();
        NextRequest.Clear();
        NextHorn.Clear();
    }
}

/// <summary>
/// Harmony prefix on Humanoid.StartAttack that turns a primary attack with the horn into a horn
/// order. Returning false skips the original method, and __result false reports that no attack
/// started.
/// </summary>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
internal static class MountHornUse
{
    private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
    {
        // Only the local player's attacks are intercepted; other humanoids run the original
        // method.
        if (__instance != Player.m_localPlayer) return true;
        var item = __instance.GetCurrentWeapon();
        if (CallingHorn.IsOwn(item))
        {
            // The mod's own horn never performs a secondary attack, and is blocked entirely while
            // the feature is disabled or the horn is not ready.
            if (secondaryAttack || !MountSettings.Enabled || !CallingHorn.Ready)
            {
                __result = false;
                return false;
            }
        }

        if (!MountSettings.Enabled ||
            secondaryAttack || !CallingHorn.IsHorn(item)) return true;
        // A primary attack with an accepted horn sends a horn order instead of attacking; all
        // other cases fall through to the original attack.
        MountCommands.Request(true);
        __result = false;
        return false;
    }
}
