/*
 * Coordinates summoning a troll companion from the red troll staff, with the server deciding each
 * summon through a request, grant, confirm and apply exchange over one routed RPC. On the client,
 * AdmissionPatch blocks the staff attack and sends a Request. HandleGrant then replays the attack
 * with bypass set, and RememberCast ties the SpawnAbility to the granted Cast. The patched spawn
 * coroutine and CaptureExactSpawn tag the troll that appears and send Confirm. On the server, a
 * Lease per player tracks the grant until Finalize commits it to TrollLedger and Apply reaches the
 * troll's ZDO owner, whose Ack releases the lease, while Tick drives retries, timeouts, lease
 * expiry and per-troll upkeep and Shutdown clears all static state on a session change.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TorviTor;

internal static class TrollSummons
{
    /// <summary>
    /// Name of the single routed RPC; every message starts with one of the opcodes below followed
    /// by the world UID (see Packet).
    /// </summary>
    private const string Rpc = "SagaCompanions.Troll.v2";
    private const int Request = 1;
    private const int Grant = 2;
    private const int Cancel = 3;
    private const int Confirm = 4;
    private const int Apply = 5;
    private const int Ack = 6;
    private const int Notice = 7;
    private const int Remove = 8;
    private const int QueryPersonal = 9;
    private const int Personal = 10;
    private const int CastConfirmed = 11;
    /// <summary>
    /// Lifetime in real-time seconds of both a server Lease and a client Cast; Tick drops either
    /// once it passes.
    /// </summary>
    private const double LeaseSeconds = 20;
    /// <summary>
    /// Stable hash of the staff prefab name, compared with the drop prefab hash in IsStaff and with
    /// the player's right-hand item ZDO value in HandleRequest.
    /// </summary>
    private static readonly int StaffHash = "StaffRedTroll".GetStableHashCode();
    /// <summary>
    /// Scope of the spawn-coroutine step now running on this thread; set in BeginStep, read by
    /// CaptureExactSpawn, restored to Previous in EndStep.
    /// </summary>
    [ThreadStatic] private static Scope current;
    /// <summary>
    /// Server side: at most one pending or committed lease per owner player id.
    /// </summary>
    private static readonly Dictionary<long, Lease> Leases = new Dictionary<long, Lease>();
    /// <summary>
    /// Snapshot of Leases so Tick can remove entries while iterating.
    /// </summary>
    private static readonly List<Lease> Work = new List<Lease>();
    /// <summary>
    /// Real-time throttle per troll ZDO so Retire, RestoreCommitted and RemoveUncommitted send at
    /// most one message per 5 seconds for it.
    /// </summary>
    private static readonly Dictionary<ZDOID, double> NextRetire = new Dictionary<ZDOID, double>();
    private static readonly List<ZDOID> RetirePrune = new List<ZDOID>();
    /// <summary>
    /// Snapshot of TrollState.All so the per-troll pass can destroy or retire trolls while
    /// iterating.
    /// </summary>
    private static readonly List<TrollState> Live = new List<TrollState>();
    /// <summary>
    /// Field of the Spawn iterator that refers back to its SpawnAbility, resolved once in
    /// Initialize.
    /// </summary>
    private static FieldInfo iteratorAbility;
    private static bool initialized;
    /// <summary>
    /// Set only while HandleGrant replays StartAttack so AdmissionPatch lets that call through.
    /// </summary>
    private static bool bypass;
    /// <summary>
    /// Client request counter; each Request carries a new value so a Grant or Notice can be matched
    /// to the request in flight, and 0 matches none.
    /// </summary>
    private static long sequence;
    private static long world;
    private static double nextTick;
    private static double nextRequest;
    private static double nextNotice;
    private static double nextStates;
    /// <summary>
    /// Player id whose personal cooldown the server has already reported; Tick keeps querying every
    /// 5 seconds until it matches the local player.
    /// </summary>
    private static long syncedPlayer;
    private static double nextPersonalQuery;
    /// <summary>
    /// Maps a SpawnAbility instance to the Cast admitted for it without keeping the ability alive;
    /// BeginStep looks casts up here.
    /// </summary>
    private static ConditionalWeakTable<SpawnAbility, Cast> Casts = new ConditionalWeakTable<SpawnAbility, Cast>();
    private static ZNet network;
    private static ZRoutedRpc router;
    /// <summary>
    /// Client: the Request awaiting a Grant, at most one at a time.
    /// </summary>
    private static RequestState request;
    /// <summary>
    /// Client: the granted cast being spawned and confirmed, at most one at a time.
    /// </summary>
    private static Cast cast;

    /// <summary>
    /// Raised on the troll's owner when HandleApply registers a troll for the first time.
    /// </summary>
    internal static event Action<TrollState> OnRegistered;
    /// <summary>
    /// Raised on the server after Finalize commits a troll to the ledger, with its ZDO and the
    /// requesting peer.
    /// </summary>
    internal static event Action<ZDO, long> OnCommitted;

    /// <summary>
    /// Patches MoveNext of the SpawnAbility.Spawn iterator so each step of the native coroutine
    /// runs inside BeginStep, FinishStep and EndStep. The iterator type comes from the method's
    /// IteratorStateMachineAttribute, falling back to a nested type looked up by name; if MoveNext
    /// or the field back to the ability cannot be found it throws instead of leaving troll spawns
    /// unpatched.
    /// </summary>
    internal static void Initialize(Harmony harmony)
    {
        if (initialized) return;
        Type state = AccessTools.Method(typeof(SpawnAbility), "Spawn")
            .GetCustomAttribute<IteratorStateMachineAttribute>()?.StateMachineType ?? AccessTools.Inner(typeof(SpawnAbility), "<Spawn>d__3");
        iteratorAbility = state == null ? null : AccessTools.Field(state, "<>4__this");
        MethodInfo move = state == null ? null : AccessTools.Method(state, "MoveNext");
        if (move == null || iteratorAbility == null) throw new MissingMethodException("Native troll spawn coroutine unavailable.");
        harmony.Patch(move, new HarmonyMethod(typeof(TrollSummons), nameof(BeginStep)), new HarmonyMethod(typeof(TrollSummons), nameof(FinishStep)), finalizer: new HarmonyMethod(typeof(TrollSummons), nameof(EndStep)));
        initialized = true;
    }

    /// <summary>
    /// Called repeatedly; session and router bookkeeping happen on every call, the main work at
    /// most every 0.25 s of real time, and the per-troll pass at most once a second.
    /// </summary>
    internal static void Tick()
    {
        ZNet network = ZNet.instance;
        long world = network ? network.GetWorldUID() : 0;
        // A new ZNet or world UID means a new session, so leases, casts and caches from the old
        // one are dropped first.
        if (TrollSummons.network != network || TrollSummons.world != world) { Shutdown(); TrollSummons.network = network; TrollSummons.world = world; }
        // Registers the handler again whenever the router instance changes, so it is always on the
        // router now in use.
        if (!ReferenceEquals(router, ZRoutedRpc.instance))
        {
            router = ZRoutedRpc.instance;
            if (router != null) router.Register<ZPackage>(Rpc, Receive);
        }
        TrollLedger.Tick();
        if (!network || world == 0 || router == null) return;
        double now = Time.realtimeSinceStartupAsDouble;
        if (now < nextTick) return;
        nextTick = now + 0.25;
        TrollStaffCooldown.ApplyCosts();
        Player local = Player.m_localPlayer;
        // Asks the server for the local player's personal cooldown until an answer for this player
        // id arrives (the Personal handler sets syncedPlayer).
        if (local && local.GetPlayerID() != syncedPlayer && now >= nextPersonalQuery && TrollSettings.Active)
        {
            nextPersonalQuery = now + 5;
            SendServer(Packet(QueryPersonal));
        }
        // A request unanswered after 5 seconds is dropped with a notice so a new one can be sent.
        if (request != null && now > request.Until) { request = null; Show("$saga_troll_unconfirmed"); }
        if (cast != null)
        {
            // Once the troll is published (CastConfirmed or Apply arrived) nothing more is resent.
            if (cast.Published) cast = null;
            else if (now > cast.Until)
            {
                // On timeout an unregistered spawn is destroyed and the server lease released with
                // Cancel.
                if (cast.Spawned && !cast.Spawned.Registered) DestroyPending(cast.Spawned);
                SendCancel(cast.Token);
                cast = null;
            }
            else if (cast.Spawned && now >= cast.NextConfirm)
            {
                // Resends Confirm every second in case the one from FinishStep, or the server's
                // answer, was lost.
                cast.NextConfirm = now + 1;
                ZPackage packet = Packet(Confirm);
                packet.Write(cast.Token); packet.Write(cast.Spawned.Data.m_uid);
                SendServer(packet);
            }
        }
        if (network.IsServer())
        {
            Work.Clear();
            foreach (Lease lease in Leases.Values) Work.Add(lease);
            foreach (Lease lease in Work)
            {
                // An expired lease is dropped whether committed or not; if it was never committed
                // but named a troll ZDO, that troll is removed too.
                if (now > lease.Until)
                {
                    Leases.Remove(lease.Owner);
                    if (!lease.Committed && !lease.Id.IsNone()) RejectSpawn(lease);
                    continue;
                }
                // A lease with a known ZDO is finalized again each second, which resends Apply
                // until the owner's Ack removes the lease.
                if (!lease.Id.IsNone() && now >= lease.Next)
                {
                    lease.Next = now + 1;
                    Finalize(lease);
                }
            }
        }
        if (now >= nextStates)
        {
            nextStates = now + 1;
            Live.Clear();
            foreach (TrollState state in TrollState.All) if (state) Live.Add(state);
            foreach (TrollState state in Live)
            {
                if (!state) continue;
                if (!state.Registered)
                {
                    // An unregistered troll carries an abort deadline in milliseconds on the
                    // WolfState.Now clock, and its owner destroys it once that passes:
                    // pendinguntil 120000 with Now at 121.5 s gives 121500 ≥ 120000, so it goes.
                    long abortUntil = state.Data.GetLong("sagacompanions.troll.pendinguntil", 0);
                    if (WolfBlessingProgress.ConfigurationReady && state.IsOwner && state.OwnerId != 0 && abortUntil > 0 && WolfState.Now * 1000 >= abortUntil) DestroyPending(state);
                    continue;
                }
                state.ApplyAllegiance();
                TrollDamage.Remember(state);
                // The steps below change the troll, so only its ZDO owner runs them.
                if (!state.IsOwner) continue;
                // Expired trolls, or every troll while the feature is inactive, are retired
                // instead of maintained.
                if (ShouldRetire(state)) { Retire(state.Data, state.OwnerId); continue; }
                TrollBrain.Ensure(state);
                state.ApplyHealth(false);
                TrollSpawnGround.Check(state);
            }
        }
        // Throttle entries more than 30 seconds past their slot are pruned so the map only holds
        // recently handled trolls.
        RetirePrune.Clear();
        foreach (KeyValuePair<ZDOID, double> entry in NextRetire) if (now > entry.Value + 30) RetirePrune.Add(entry.Key);
        foreach (ZDOID id in RetirePrune) NextRetire.Remove(id);
        TrollDamage.Tick();
    }

    /// <summary>
    /// Resets every static field to its starting value, including initialized, and restores staff
    /// costs and the cooldown HUD, ledger and damage helpers; Tick calls it on each session change.
    /// </summary>
    internal static void Shutdown()
    {
        Leases.Clear(); Work.Clear(); Live.Clear(); NextRetire.Clear(); RetirePrune.Clear(); Casts = new ConditionalWeakTable<SpawnAbility, Cast>();
        current = null; request = null; cast = null; bypass = initialized = false; network = null; world = 0; nextStates = nextNotice = nextRequest = nextTick = 0; syncedPlayer = 0; nextPersonalQuery = 0;
        TrollStaffCooldown.RestoreCosts();
        TrollCooldownHud.Reset();
        TrollLedger.Reset();
        TrollDamage.Reset();
    }

    /// <summary>
    /// True for a registered troll ZDO of this owner whose millisecond expiry is still ahead of
    /// WolfState.Now and that is still alive.
    /// </summary>
    internal static bool IsOwnedData(ZDO data, long owner)
    {
        return RegisteredIdentity(data, owner) && data.GetLong("sagacompanions.troll.expires", 0) > WolfState.Now * 1000.0
            && MountHealth.IsAlive(data);
    }

    /// <summary>
    /// Nothing retires until the configuration is ready; state.Expires is compared directly with
    /// WolfState.Now, unlike the millisecond ZDO value used elsewhere.
    /// </summary>
    internal static bool ShouldRetire(TrollState state)
    {
        return state && state.Registered && WolfBlessingProgress.ConfigurationReady && (WolfState.Now >= state.Expires || !TrollSettings.Active);
    }

    /// <summary>
    /// A troll counts as registered only with schema 1 (which RestoreCommitted writes) and a token
    /// that parses as a GUID in "N" format, 32 hex digits with no dashes.
    /// </summary>
    private static bool RegisteredIdentity(ZDO data, long owner)
    {
        return data != null && owner != 0 && data.GetPrefab() == TrollState.PrefabHash
            && data.GetLong("sagacompanions.summon.owner", 0) == owner
            && data.GetInt("sagacompanions.troll.schema", 0) == 1
            && Guid.TryParseExact(data.GetString("sagacompanions.troll.token", ""), "N", out _);
    }

    /// <summary>
    /// Removes a registered troll. Its ZDO owner destroys it, playing expiry effects when the
    /// instance is loaded; the server instead claims an ownerless ZDO and retries as owner, or
    /// sends a throttled Remove to the current owner. Other clients do nothing.
    /// </summary>
    internal static void Retire(ZDO data, long owner, bool expiryConfirmed = false)
    {
        if (!RegisteredIdentity(data, owner) || ZDOMan.instance == null || !ZNet.instance) return;
        // The expired flag travels with Remove so the owner plays expiry effects only for a real
        // timeout; a missing expires value reads as long.MaxValue and counts as not expired.
        bool expired = expiryConfirmed || WolfState.Now * 1000.0 >= data.GetLong("sagacompanions.troll.expires", long.MaxValue);
        if (data.IsOwner())
        {
            GameObject instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(data.m_uid) : null;
            if (instance)
            {
                TrollState state = instance.GetComponent<TrollState>();
                // finally destroys the instance even if remembering damage or the effects throw.
                try { if (state) { TrollDamage.Remember(state); state.PlayExpiryEffects(expiryConfirmed); } }
                finally { ZNetScene.instance.Destroy(instance); }
            }
            else ZDOMan.instance.DestroyZDO(data);
            return;
        }
        if (!ZNet.instance.IsServer()) return;
        double now = Time.realtimeSinceStartupAsDouble;
        if (NextRetire.TryGetValue(data.m_uid, out double next) && now < next) return;
        NextRetire[data.m_uid] = now + 5;
        // Taking ownership makes the recursive call take the owner branch above and destroy the
        // troll directly.
        if (!data.HasOwner()) { data.SetOwner(ZNet.GetUID()); Retire(data, owner, expired); return; }
        ZPackage packet = Packet(Remove);
        packet.Write(data.m_uid);
        packet.Write(owner);
        packet.Write(data.GetString("sagacompanions.troll.token", ""));
        packet.Write(expired);
        Send(data.GetOwner(), packet);
    }

    /// <summary>
    /// Server side: brings a troll ZDO whose owner and token match a ledger entry, but which is not
    /// yet schema 1, up to the ledger's born, expiry and health values.
    /// </summary>
    internal static void RestoreCommitted(ZDO data, TrollLedger.Entry entry)
    {
        if (data == null || entry == null || !ZNet.instance || !ZNet.instance.IsServer() ||
            data.GetPrefab() != TrollState.PrefabHash ||
            data.GetLong("sagacompanions.summon.owner", 0) != entry.Owner ||
            data.GetString("sagacompanions.troll.token", "") != entry.Token) return;
        if (data.GetInt("sagacompanions.troll.schema", 0) == 1) return;
        double now = Time.realtimeSinceStartupAsDouble;
        if (NextRetire.TryGetValue(data.m_uid, out double next) && now < next) return;
        NextRetire[data.m_uid] = now + 5;
        // A stored maximum of 0 or less falls back to the health for the ZDO's quality, default 1.
        float maximum = entry.Maximum > 0 ? entry.Maximum : TrollSettings.HealthFor(data.GetInt("sagacompanions.troll.quality", 1));
        if (!data.HasOwner()) data.SetOwner(ZNet.GetUID());
        // When this server owns the ZDO and no instance is loaded, the values are written straight
        // into it; otherwise the owner is sent Apply, as Finalize does.
        if (data.IsOwner() && (!ZNetScene.instance || !ZNetScene.instance.FindInstance(data.m_uid)))
        {
            data.Set("sagacompanions.summon.born", entry.Born);
            data.Set("sagacompanions.troll.expires", entry.Expires);
            data.Set("sagacompanions.troll.maxhealth", maximum);
            data.Set("sagacompanions.troll.schema", 1);
            return;
        }
        ZPackage packet = Packet(Apply);
        packet.Write(data.m_uid); packet.Write(entry.Owner); packet.Write(entry.Token);
        packet.Write(entry.Born); packet.Write(entry.Expires); packet.Write(maximum);
        Send(data.GetOwner(), packet);
    }

    /// <summary>
    /// Server side: deletes a troll ZDO of this owner and token that is still schema 0, directly
    /// when owned here and otherwise through a throttled Remove to its owner.
    /// </summary>
    internal static void RemoveUncommitted(ZDO data, long owner, string token)
    {
        if (data == null || !ZNet.instance || !ZNet.instance.IsServer() ||
            data.GetPrefab() != TrollState.PrefabHash || data.GetLong("sagacompanions.summon.owner", 0) != owner ||
            data.GetString("sagacompanions.troll.token", "") != token || data.GetInt("sagacompanions.troll.schema", 0) != 0) return;
        if (!data.HasOwner()) data.SetOwner(ZNet.GetUID());
        if (data.IsOwner())
        {
            GameObject instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(data.m_uid) : null;
            // A loaded instance goes through DestroyPending, which acts only on unregistered
            // trolls.
            if (instance) DestroyPending(TrollState.For(instance.GetComponent<Character>()));
            else ZDOMan.instance.DestroyZDO(data);
            return;
        }
        double now = Time.realtimeSinceStartupAsDouble;
        if (NextRetire.TryGetValue(data.m_uid, out double next) && now < next) return;
        NextRetire[data.m_uid] = now + 5;
        ZPackage packet = Packet(Remove);
        packet.Write(data.m_uid); packet.Write(owner); packet.Write(token);
        Send(data.GetOwner(), packet);
    }

    /// <summary>
    /// Writes one summary line of ledger, lease, request, cooldown and slot state, then a snapshot
    /// and brain diagnostic for each registered troll.
    /// </summary>
    internal static void LogDiagnostics()
    {
        Player player = Player.m_localPlayer;
        ItemDrop.ItemData item = player ? player.GetCurrentWeapon() : null;
        WolfPlugin.Log?.LogInfo($"SAGACOMPANIONS_TROLL_LEDGER serverReady={TrollLedger.Ready} pending={Leases.Count} localRequest={request != null} localCast={cast != null} cooldown={TrollSettings.Cooldown:0.##}s personalRemaining={TrollStaffCooldown.Remaining(player ? player.m_customData : null)}s equippedStaffRemaining={(IsStaff(item) ? TrollStaffCooldown.Remaining(item.m_customData) : 0)}s baseEitr={TrollSettings.EitrCost:0.##} baseCurrentHealthPct={TrollSettings.HealthCostPercent:0.##} slots={SharedSummonSettings.TrollCost}/{SharedSummonSettings.Capacity}");
        foreach (TrollState state in TrollState.All)
            if (state && state.Registered)
            {
                state.Log("snapshot");
                TrollBrain brain = state.GetComponent<TrollBrain>();
                if (brain) WolfPlugin.Log?.LogInfo("SAGACOMPANIONS_TROLL " + brain.Diagnostic);
            }
    }

    /// <summary>
    /// Matches only the staff's spawn ability with exactly one spawn prefab, the summoned troll, so
    /// other spawn abilities keep native behaviour.
    /// </summary>
    private static bool IsAbility(SpawnAbility ability)
    {
        return ability && WolfState.PrefabName(ability.gameObject) == "staff_redtroll_spawn" &&
               ability.m_spawnPrefab != null && ability.m_spawnPrefab.Length == 1 &&
               ability.m_spawnPrefab[0] && WolfState.PrefabName(ability.m_spawnPrefab[0]) == "Troll_Summoned";
    }

    /// <summary>
    /// Requires both the shared item name and the drop prefab hash to match.
    /// </summary>
    internal static bool IsStaff(ItemDrop.ItemData item)
    {
        return item?.m_shared?.m_name == "$item_staffredtroll" &&
               item.m_dropPrefab && item.m_dropPrefab.name.GetStableHashCode() == StaffHash;
    }

    /// <summary>
    /// Used to reject NaN or infinite skill values before they are clamped or turned into
    /// durations.
    /// </summary>
    private static bool Finite(float number) { return !float.IsNaN(number) && !float.IsInfinity(number); }

    /// <summary>
    /// Shows at most one centre message every 1.5 seconds; messages in between are dropped.
    /// </summary>
    private static void Show(string text)
    {
        if (!Player.m_localPlayer || Time.realtimeSinceStartupAsDouble < nextNotice) return;
        nextNotice = Time.realtimeSinceStartupAsDouble + 1.5;
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
    }

    /// <summary>
    /// Every message starts with the opcode and the sender's world UID; Receive discards messages
    /// whose UID differs from its own.
    /// </summary>
    private static ZPackage Packet(int op)
    {
        ZPackage packet = new ZPackage(); packet.Write(op);
        packet.Write(ZNet.instance ? ZNet.instance.GetWorldUID() : 0L);
        return packet;
    }

    /// <summary>
    /// A message addressed to this peer is handed to Receive directly as a new package built from
    /// the bytes, so it is read from the start; peer 0 means no target and sends nothing.
    /// </summary>
    private static void Send(long peer, ZPackage packet)
    {
        if (router == null || peer == 0 || !ZNet.instance) return;
        if (peer == ZNet.GetUID()) { Receive(peer, new ZPackage(packet.GetArray())); return; }
        router.InvokeRoutedRPC(peer, Rpc, packet);
    }

    private static void SendServer(ZPackage packet) { Send(MountOwnership.ServerPeer, packet); }

    /// <summary>
    /// The serial lets the client drop the matching pending request; Finalize passes 0, which
    /// matches none.
    /// </summary>
    private static void Tell(long peer, long serial, string text)
    {
        ZPackage packet = Packet(Notice); packet.Write(serial); packet.Write(text); Send(peer, packet);
    }

    private static void SendCancel(string token)
    {
        ZPackage packet = Packet(Cancel); packet.Write(token); SendServer(packet);
    }

    /// <summary>
    /// Dispatches by opcode, accepting client-to-server opcodes only on the server and
    /// server-to-client opcodes only from the server peer. Packets over 1024 bytes are ignored, and
    /// a read past the end throws and is logged as malformed.
    /// </summary>
    private static void Receive(long sender, ZPackage p)
    {
        if (p == null || p.Size() > 1024 || !ZNet.instance || ZNet.instance.GetWorldUID() == 0) return;
        try
        {
            int op = p.ReadInt();
            if (p.ReadLong() != ZNet.instance.GetWorldUID()) return;
            bool server = ZNet.instance.IsServer();
            bool fromServer = MountOwnership.IsServerSender(sender);
            if (op == Request && server) HandleRequest(sender, p);
            else if (op == Grant && fromServer) HandleGrant(p);
            else if (op == Confirm && server) HandleConfirm(sender, p);
            else if (op == Apply && fromServer) HandleApply(p);
            else if (op == CastConfirmed && fromServer)
            {
                string token = p.ReadString();
                if (cast != null && cast.Token == token) cast.Published = true;
            }
            else if (op == QueryPersonal && server && TrollLedger.Ready && MountOwnership.TryIdentity(sender, out long requester, out _))
            {
                ZPackage answer = Packet(Personal);
                answer.Write(requester); answer.Write(TrollLedger.Get(requester)?.CooldownUtc ?? 0);
                Send(sender, answer);
            }
            else if (op == Personal && fromServer)
            {
                long playerId = p.ReadLong(), utc = p.ReadLong();
                Player local = Player.m_localPlayer;
                // Stores the deadline on the player and marks this player synced, which stops
                // Tick's queries.
                if (local && local.GetPlayerID() == playerId) { TrollStaffCooldown.Remember(local.m_customData, utc); syncedPlayer = playerId; }
            }
            else if (op == Cancel && server)
            {
                string token = p.ReadString();
                // Only the peer holding the lease, with its token, can cancel it, and never after
                // commit.
                if (MountOwnership.TryIdentity(sender, out long owner, out _) && Leases.TryGetValue(owner, out Lease lease) && lease.Peer == sender && lease.Token == token && !lease.Committed) Leases.Remove(owner);
            }
            else if (op == Ack && server)
            {
                string token = p.ReadString(); long owner = p.ReadLong(); ZDOID id = p.ReadZDOID();
                ZDO confirmed = ZDOMan.instance?.GetZDO(id);
                // The Ack must come from the ZDO's current owner and match a committed lease;
                // removing the lease ends Finalize's Apply retries.
                if (confirmed != null && confirmed.GetOwner() == sender && Leases.TryGetValue(owner, out Lease lease) && lease.Id == id && lease.Token == token && lease.Committed)
                    Leases.Remove(owner);
            }
            else if (op == Notice && fromServer)
            {
                long staleSerial = p.ReadLong(); string text = p.ReadString();
                // A notice naming the pending request's serial ends that request so the player can
                // try again.
                if (request != null && request.Sequence == staleSerial) request = null;
                Show(text);
            }
            else if (op == Remove && fromServer)
            {
                ZDOID id = p.ReadZDOID(); long owner = p.ReadLong(); string token = p.ReadString();
                ZDO data = ZDOMan.instance?.GetZDO(id);
                if (data == null || !data.IsOwner() || data.GetPrefab() != TrollState.PrefabHash ||
                    data.GetLong("sagacompanions.summon.owner", 0) != owner ||
                    data.GetString("sagacompanions.troll.token", "") != token) return;
                // The expiry flag is optional and reads as false when absent; RemoveUncommitted
                // sends none.
                bool expiryConfirmed = p.GetPos() < p.Size() && p.ReadBool();
                // Registered trolls retire through Retire; an unregistered one is destroyed only
                // if its instance is loaded.
                if (RegisteredIdentity(data, owner)) Retire(data, owner, expiryConfirmed);
                else
                {
                    GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
                    if (go) DestroyPending(go.GetComponent<TrollState>());
                }
            }
        }
        catch (Exception error) { WolfPlugin.Log?.LogWarning("SAGACOMPANIONS_TROLL rejected malformed message: " + error.GetType().Name); }
    }

    /// <summary>
    /// Server side: checks the request against identity, the held staff, the ledger, shared
    /// capacity and both cooldowns, then grants a 20-second lease with a fresh token. The first
    /// checks and the 128-lease cap fail silently; the rest answer with a Notice carrying the
    /// client's serial.
    /// </summary>
    private static void HandleRequest(long sender, ZPackage p)
    {
        long serial = p.ReadLong(); string staffId = p.ReadString();
        if (!Guid.TryParseExact(staffId, "N", out _) || !TrollSettings.Active ||
            !MountOwnership.TryIdentity(sender, out long owner, out ZDO data) || !MountHealth.IsAlive(data) ||
            data.GetInt(ZDOVars.s_rightItem, 0) != StaffHash) return;
        if (!TrollLedger.CanReserve(owner, out string reason)) { Tell(sender, serial, reason); return; }
        if (SharedSummonSettings.TrollCost > SharedSummonSettings.Capacity) { Tell(sender, serial, "$saga_troll_capacity"); return; }
        // One live lease per player; an expired one is overwritten below.
        if (Leases.TryGetValue(owner, out _) && Time.realtimeSinceStartupAsDouble < Leases[owner].Until) { Tell(sender, serial, "$saga_troll_pending"); return; }
        int staffCooldown = TrollStaffCooldown.Seconds(TrollLedger.StaffDeadline(staffId), TrollLedger.UtcNow);
        if (staffCooldown > 0) { Tell(sender, serial, "$saga_troll_staff_cooldown " + staffCooldown + " s."); return; }
        // A staff already named in any live lease cannot be granted again.
        foreach (Lease pending in Leases.Values) if (pending.StaffId == staffId && Time.realtimeSinceStartupAsDouble < pending.Until) { Tell(sender, serial, "$saga_troll_pending"); return; }
        if (Leases.Count >= 128) return;
        // Cooldown deadline in UTC ticks: a 60 s cooldown adds 60 × 10,000,000 = 600,000,000 ticks
        // to now.
        Lease chosen = new Lease { Owner = owner, Peer = sender, Sequence = serial, StaffId = staffId,
            CooldownUtc = TrollLedger.UtcNow + (long)(TrollSettings.Cooldown * TimeSpan.TicksPerSecond) };
        chosen.Token = Guid.NewGuid().ToString("N"); chosen.Until = Time.realtimeSinceStartupAsDouble + LeaseSeconds; Leases[owner] = chosen;
        ZPackage reply = Packet(Grant); reply.Write(serial); reply.Write(chosen.Token); reply.Write(owner); reply.Write(chosen.CooldownUtc); Send(sender, reply);
    }

    /// <summary>
    /// Client side: accepts a Grant only for the current request and player, within the request's 5
    /// seconds, with the same staff still held; any mismatch returns the token with Cancel so the
    /// server frees the lease.
    /// </summary>
    private static void HandleGrant(ZPackage p)
    {
        long serial = p.ReadLong(); string token = p.ReadString(); long playerId = p.ReadLong(); long utc = p.ReadLong();
        Player player = Player.m_localPlayer; RequestState state = request;
        if (state == null || state.Sequence != serial || !player || player.GetPlayerID() != playerId || player.IsDead() ||
            !TrollSettings.Active || Time.realtimeSinceStartupAsDouble > state.Until || player.GetCurrentWeapon() != state.Weapon ||
            !IsStaff(state.Weapon) || !Guid.TryParseExact(token, "N", out _)) { SendCancel(token); return; }
        request = null;
        // The cooldowns stored on the player and on the staff can still refuse the cast here,
        // which also releases the lease.
        string cooldownNotice = CarriedCooldownNotice(player, state.Weapon);
        if (cooldownNotice != null) { SendCancel(token); Show(cooldownNotice); return; }
        float skill = player.GetSkillLevel(Skills.SkillType.BloodMagic); if (!Finite(skill)) { SendCancel(token); return; }
        // Quality and skill are clamped to 1–100 and 0–100 before CaptureExactSpawn hands them to
        // the troll.
        cast = new Cast { Owner = playerId, Token = token, Weapon = state.Weapon, StaffId = TrollStaffCooldown.Identity(state.Weapon),
            GrantTime = Time.realtimeSinceStartupAsDouble, CooldownUtc = utc,
            Quality = Mathf.Clamp(state.Weapon.m_quality, 1, 100), Skill = Mathf.Clamp(skill, 0, 100),
            Until = Time.realtimeSinceStartupAsDouble + LeaseSeconds };
        // Replays the blocked attack with bypass set so AdmissionPatch lets it through; if it does
        // not start, the grant is cancelled and the cast dropped.
        bool started = false; bypass = true;
        try { started = player.StartAttack(state.Target, state.Secondary); }
        finally { bypass = false; if (!started) { SendCancel(token); cast = null; } }
    }

    /// <summary>
    /// Server side: links a lease to the troll ZDO the client spawned and finalizes it. When no
    /// lease exists, a committed one is rebuilt from the ledger for 10 seconds, so a late Confirm
    /// for a saved troll still resends Apply.
    /// </summary>
    private static void HandleConfirm(long sender, ZPackage p)
    {
        string token = p.ReadString(); ZDOID id = p.ReadZDOID();
        if (id.IsNone() || !MountOwnership.TryIdentity(sender, out long owner, out _)) return;
        if (!Leases.TryGetValue(owner, out Lease pending))
        {
            TrollLedger.Entry saved = TrollLedger.Get(owner);
            if (saved == null || saved.Token != token || saved.Id != id) return;
            ZDO zdo = ZDOMan.instance?.GetZDO(id);
            if (zdo == null || zdo.GetString("sagacompanions.troll.token", "") != token) return;
            pending = new Lease { Owner = owner, Peer = sender, Token = token, Id = id,
                Born = saved.Born, Expires = saved.Expires, Maximum = TrollSettings.HealthFor(zdo.GetInt("sagacompanions.troll.quality", 1)),
                Committed = true, Until = Time.realtimeSinceStartupAsDouble + 10 };
            Leases[owner] = pending;
        }
        // The ZDO id can be set only once; a later Confirm naming another troll is ignored.
        if (pending.Peer != sender || pending.Token != token || Time.realtimeSinceStartupAsDouble > pending.Until ||
            (!pending.Id.IsNone() && pending.Id != id)) return;
        pending.Id = id;
        Finalize(pending);
    }

    /// <summary>
    /// Checks the lease's ZDO, commits it to the ledger on the first valid pass, then sends Apply
    /// to whoever owns the ZDO. Tick calls it again each second, and a committed lease skips the
    /// ledger step and only resends Apply.
    /// </summary>
    private static void Finalize(Lease pending)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(pending.Id);
        // A missing ZDO just waits for the next retry.
        if (zdo == null) return;
        if (zdo.GetPrefab() != TrollState.PrefabHash || zdo.GetLong("sagacompanions.summon.owner", 0) != pending.Owner || zdo.GetString("sagacompanions.troll.token", "") != pending.Token) return;
        if (!pending.Committed)
        {
            if (zdo.GetString("sagacompanions.troll.staffId", "") != pending.StaffId) return;
            if (!TrollSettings.Active || !TrollLedger.CanReserve(pending.Owner, out string reason)) { RejectSpawn(pending); Leases.Remove(pending.Owner); return; }
            // Quality and skill factor are read from the troll's ZDO; out-of-range values leave
            // the lease retrying until it expires.
            int quality = zdo.GetInt(ZDOVars.s_maxInstances, 0); float skill = zdo.GetFloat(ZDOVars.s_randomSkillFactor, 0);
            if (quality < 1 || quality > 100 || !Finite(skill) || skill < 1 || skill > 3.001f) return;
            // Skill factor 1–3 maps back to Blood Magic 0–100: 2.0 gives (2 − 1) / 0.02 = 50.
            float bloodMagic = Mathf.Clamp((skill - 1) / 0.02f, 0, 100);
            // Born and Expires are milliseconds on the WolfState.Now clock; Born is at least 1 so
            // it never equals the 0 default.
            pending.Born = Math.Max(1, (long)(WolfState.Now * 1000.0));
            pending.Expires = pending.Born + (long)(TrollSettings.DurationFor(bloodMagic) * 1000.0);
            pending.Maximum = TrollSettings.HealthFor(quality);
            long zdoTime = zdo.GetLong("sagacompanions.troll.staffCooldownUTC", 0);
            // The ZDO's cooldown can only push the deadline later, by at most 200,000,000 ticks
            // (20 s): with lease deadline D, a ZDO value of D + 5 s gives D + 5 s, D + 60 s gives
            // D + 20 s, and D − 5 s leaves D.
            pending.CooldownUtc = Math.Max(pending.CooldownUtc, Math.Min(pending.CooldownUtc + 200000000L, zdoTime));
            // A failed ledger write removes the troll and tells the player, with serial 0 so no
            // request is cleared.
            if (!TrollLedger.Commit(pending.Owner, pending.Token, pending.Id, pending.Born, pending.Expires, pending.Maximum, pending.StaffId, pending.CooldownUtc)) { RejectSpawn(pending); Leases.Remove(pending.Owner); Tell(pending.Peer, 0, "$saga_troll_save_failed"); return; }
            pending.Committed = true;
            ZPackage notice = Packet(CastConfirmed); notice.Write(pending.Token); Send(pending.Peer, notice);
            OnCommitted?.Invoke(zdo, pending.Peer);
            WolfPlugin.Log?.LogInfo($"SAGACOMPANIONS_TROLL admitted owner={pending.Owner} id={pending.Id} quality={quality} bloodMagic={bloodMagic:0.##} health={pending.Maximum:0.##} lifetime={(pending.Expires - pending.Born)/1000.0:0.##}s cooldown={TrollSettings.Cooldown:0.##}s");
        }
        // An ownerless ZDO is claimed so Apply has a target.
        if (!zdo.HasOwner()) zdo.SetOwner(ZNet.GetUID());
        ZPackage packet = Packet(Apply);
        packet.Write(pending.Id); packet.Write(pending.Owner); packet.Write(pending.Token);
        packet.Write(pending.Born); packet.Write(pending.Expires); packet.Write(pending.Maximum);
        Send(zdo.GetOwner(), packet);
    }

    /// <summary>
    /// On the troll's owner: approves the loaded instance with the server's lifetime and health,
    /// marks the local cast published and acknowledges so the server drops the lease. A missing
    /// instance or a failed Approve sends no Ack, so the server keeps retrying while the lease
    /// lives.
    /// </summary>
    private static void HandleApply(ZPackage p)
    {
        ZDOID id = p.ReadZDOID(); long owner = p.ReadLong(); string token = p.ReadString();
        long born = p.ReadLong(), expires = p.ReadLong(); float maximum = p.ReadSingle();
        GameObject instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
        TrollState state = instance ? TrollState.For(instance.GetComponent<Character>()) : null;
        if (!state || !state.IsOwner || state.OwnerId != owner || state.Data.GetString("sagacompanions.troll.token", "") != token) return;
        // Taken before Approve so OnRegistered fires only on the first registration, not on
        // Finalize's repeats.
        bool newlyRegistered = !state.Registered;
        if (!state.Approve(born, expires, maximum)) return;
        TrollDamage.Remember(state);
        if (cast != null && cast.Token == token) cast.Published = true;
        ZPackage ack = Packet(Ack); ack.Write(token); ack.Write(owner); ack.Write(id);
        SendServer(ack);
        if (newlyRegistered) { state.Log("registered"); OnRegistered?.Invoke(state); }
    }

    private static void RejectSpawn(Lease pending)
    {
        RemoveUncommitted(ZDOMan.instance?.GetZDO(pending.Id), pending.Owner, pending.Token);
    }

    /// <summary>
    /// Destroys only an unregistered troll owned here; registered trolls go through Retire.
    /// </summary>
    private static void DestroyPending(TrollState state)
    {
        if (state && state.IsOwner && !state.Registered && ZNetScene.instance)
            ZNetScene.instance.Destroy(state.gameObject);
    }

    /// <summary>
    /// The personal cooldown is reported ahead of the staff's own.
    /// </summary>
    private static string CarriedCooldownNotice(Player player, ItemDrop.ItemData weapon)
    {
        int personal = TrollStaffCooldown.Remaining(player.m_customData);
        if (personal > 0) return "$saga_troll_cooldown " + personal + " s.";
        int staff = TrollStaffCooldown.Remaining(weapon.m_customData);
        return staff <= 0 ? null : "$saga_troll_staff_cooldown " + staff + " s.";
    }

    /// <summary>
    /// Harmony prefix on each MoveNext of the spawn coroutine: for an ability with an admitted
    /// troll cast it pushes a Scope, saving m_maxSpawned and setting it to 0 for the step. Steps of
    /// any other ability get a null state and are left alone.
    /// </summary>
    private static void BeginStep(object __instance, out Scope __state)
    {
        __state = null;
        if (iteratorAbility.GetValue(__instance) is not SpawnAbility ability || !IsAbility(ability) || !Casts.TryGetValue(ability, out Cast admitted)) return;
        __state = new Scope { Previous = current, Cast = admitted, Ability = ability, NativeMaximum = ability.m_maxSpawned };
        ability.m_maxSpawned = 0;
        // Scopes chain through Previous so EndStep restores whatever scope was active before.
        current = __state;
    }

    /// <summary>
    /// Postfix: once the step has produced a troll owned here, records it on the cast and sends the
    /// first Confirm; Tick resends from one second later.
    /// </summary>
    private static void FinishStep(Scope __state)
    {
        if (__state == null || !__state.Spawned || !__state.Spawned.IsOwner) return;
        __state.Cast.Spawned = __state.Spawned;
        __state.Cast.NextConfirm = Time.realtimeSinceStartupAsDouble + 1;
        ZPackage packet = Packet(Confirm); packet.Write(__state.Cast.Token); packet.Write(__state.Spawned.Data.m_uid);
        SendServer(packet);
    }

    /// <summary>
    /// Finalizer: runs even when the step throws, so the scope and m_maxSpawned are restored either
    /// way; on an exception a captured troll still unregistered is destroyed. Returning the
    /// exception rethrows it unchanged.
    /// </summary>
    private static Exception EndStep(Exception __exception, Scope __state)
    {
        if (__state != null)
        {
            if (__exception != null && __state.Spawned) DestroyPending(__state.Spawned);
            current = __state.Previous;
            if (__state.Ability) __state.Ability.m_maxSpawned = __state.NativeMaximum;
        }
        return __exception;
    }

    /// <summary>
    /// Server record of one grant. Until and Next are real-time seconds, Born and Expires are
    /// milliseconds on WolfState.Now, CooldownUtc is UTC ticks, and Id stays None until the first
    /// valid Confirm.
    /// </summary>
    private sealed class Lease
    {
        internal long Owner, Peer, Sequence, Born, Expires;
        internal string Token;
        internal string StaffId;
        internal long CooldownUtc;
        internal ZDOID Id;
        internal double Until, Next;
        internal float Maximum;
        internal bool Committed;
    }

    /// <summary>
    /// Client record of a granted cast. Captured lets only one SpawnAbility.Setup bind to it, and
    /// Published stops Confirm resends and the timeout cleanup.
    /// </summary>
    private sealed class Cast
    {
        internal long Owner;
        internal string Token;
        internal string StaffId;
        internal long CooldownUtc;
        internal ItemDrop.ItemData Weapon;
        internal int Quality;
        internal float Skill;
        internal double Until, NextConfirm, GrantTime;
        internal TrollState Spawned;
        internal bool Captured, Published;
    }

    /// <summary>
    /// Client record of a blocked attack, kept so HandleGrant can replay it with the same target
    /// and mode and check the same weapon is still held.
    /// </summary>
    private sealed class RequestState
    {
        internal long Sequence;
        internal Character Target;
        internal bool Secondary;
        internal ItemDrop.ItemData Weapon;
        internal double Until;
    }

    /// <summary>
    /// Per-step state handed from BeginStep to FinishStep and EndStep.
    /// </summary>
    private sealed class Scope
    {
        internal Scope Previous;
        internal Cast Cast;
        internal SpawnAbility Ability;
        internal int NativeMaximum;
        internal TrollState Spawned;
    }

    /// <summary>
    /// Prefix on StartAttack for the local player holding the staff: instead of attacking it sends
    /// a Request, and the attack only runs when HandleGrant replays it.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static class AdmissionPatch
    {
        private static bool Prefix(Humanoid __instance, Character target, bool secondaryAttack, ref bool __result)
        {
            if (bypass || __instance is not Player player || player != Player.m_localPlayer || !IsStaff(player.GetCurrentWeapon())) return true;
            // Until the rules arrive the staff cannot be used at all; while the feature is
            // inactive it attacks natively.
            if (!WolfBlessingProgress.ConfigurationReady) { __result = false; Show("$saga_troll_wait_rules"); return false; }
            if (!TrollSettings.Active) return true;
            __result = false;
            double now = Time.realtimeSinceStartupAsDouble;
            // One request or cast at a time, at most one request per 0.75 s, none while attacking,
            // dodging, staggering, unable to move or dead; each refusal still suppresses the
            // attack.
            if (request != null || cast != null || now < nextRequest || player.InAttack() || player.InDodge() || !player.CanMove() || player.IsStaggering() || player.IsDead()) return false;
            nextRequest = now + 0.75;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            TrollStaffCooldown.ApplyCosts();
            request = new RequestState { Sequence = ++sequence, Target = target, Secondary = secondaryAttack, Weapon = weapon, Until = now + 5 };
            ZPackage packet = Packet(Request); packet.Write(request.Sequence);
            packet.Write(TrollStaffCooldown.Identity(weapon));
            SendServer(packet);
            return false;
        }
    }

    /// <summary>
    /// Prefix on SpawnAbility.Setup for the troll ability: binds the admitted cast to this ability
    /// instance and stores the cooldown on the staff and the player, or skips Setup when no
    /// matching cast exists.
    /// </summary>
    [HarmonyPatch(typeof(SpawnAbility), nameof(SpawnAbility.Setup))]
    private static class RememberCast
    {
        private static bool Prefix(SpawnAbility __instance, Character owner, ItemDrop.ItemData item)
        {
            if (!IsAbility(__instance)) return true;
            // Returning false skips the native Setup.
            if (owner is Player requester && requester.IsOwner() && !WolfBlessingProgress.ConfigurationReady) return false;
            if (!TrollSettings.Active) return true;
            if (owner is not Player player || !player.IsOwner() || cast == null || cast.Captured ||
                cast.Owner != player.GetPlayerID() || Time.realtimeSinceStartupAsDouble > cast.Until || !IsStaff(item)) return false;
            // The exact staff object that was granted must still be in the inventory.
            if (!ReferenceEquals(item, cast.Weapon) || !player.GetInventory().ContainsItem(item)) return false;
            // The deadline shifts by the time between grant and setup: a setup 0.4 s after the
            // grant moves it 4,000,000 ticks later.
            double elapsed = Math.Max(0, Time.realtimeSinceStartupAsDouble - cast.GrantTime);
            cast.CooldownUtc += (long)(elapsed * TimeSpan.TicksPerSecond);
            TrollStaffCooldown.Remember(item.m_customData, cast.CooldownUtc);
            TrollStaffCooldown.Remember(player.m_customData, cast.CooldownUtc);
            cast.Captured = true;
            Casts.Add(__instance, cast);
            return true;
        }
    }

    /// <summary>
    /// Postfix on Humanoid.Awake: the first troll that wakes inside an admitted spawn step is
    /// captured for that cast and stamped with the staff id and cooldown that Finalize checks;
    /// other registered trolls just reapply allegiance.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Awake))]
    private static class CaptureExactSpawn
    {
        private static void Postfix(Humanoid __instance)
        {
            if (!TrollState.IsTroll(__instance)) return;
            TrollState state = TrollState.For(__instance);
            if (current != null && !current.Spawned && state.Capture(current.Cast.Owner, current.Cast.Skill, current.Cast.Quality, current.Cast.Token))
            {
                state.Data.Set("sagacompanions.troll.staffId", current.Cast.StaffId);
                state.Data.Set("sagacompanions.troll.staffCooldownUTC", current.Cast.CooldownUtc);
                current.Spawned = state;
            }
            else if (state.Registered) state.ApplyAllegiance();
        }
    }
}
