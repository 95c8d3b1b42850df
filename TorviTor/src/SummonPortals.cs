/*
 * Carries the local player's tamed escort companions along when that player teleports, by
 * splitting each trip between the teleporting client, the server and whichever peer simulates each
 * companion. A Harmony postfix on Player.TeleportTo opens a LocalTrip and sends Begin to the
 * server, which checks the portal link and records a ServerTrip in Pending. The server replies
 * with the owned roster and body sizes. After arrival the client grounds its anchor, finds one
 * landing per companion and proposes it with Place. The server moves unloaded records itself or
 * forwards Apply to the owner, and answers each companion with Result before the client moves to
 * the next index. Every packet starts with the world UID, and Tick drives the timeouts, resends
 * and RPC registration.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace TorviTor;

// World portals are local Unity/raycast operations. The player owns that first hop; the server
// authorizes the exact roster and radius-sized positions, then sends each index only after the
// simulating peer accepts the previous one. Identities are kept in a stable order.
internal static class SummonPortals
{
    /// <summary>
    /// Routed RPC instance that the handlers are registered on. Tick resets all trip state and
    /// registers again whenever ZRoutedRpc.instance changes.
    /// </summary>
    private static ZRoutedRpc router;
    private static ZNet network;
    /// <summary>
    /// Seeded from the UTC tick count and pre-incremented per trip, so sequences stay positive and
    /// rising, which Begin needs: it wants seq &gt; 0 and above the sender's last accepted value.
    /// world holds the world UID last seen by Tick.
    /// </summary>
    private static long sequence = DateTime.UtcNow.Ticks, world;
    /// <summary>
    /// Server-side trips keyed by the requesting peer, so a new Begin from the same peer replaces
    /// its earlier trip.
    /// </summary>
    private static readonly Dictionary<long, ServerTrip> Pending = new();
    /// <summary>
    /// Server-side rate limit per sender: the last accepted sequence and the realtime it was
    /// accepted, capped at 128 senders by Begin.
    /// </summary>
    private static readonly Dictionary<long, (long Sequence, float Time)> Seen = new();
    /// <summary>
    /// Direct accessors to private Character motion fields, written by ApplyAuthorizedMove after a
    /// companion is repositioned.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, float> AirAltitude =
        AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
    private static readonly AccessTools.FieldRef<Character, Vector3> Velocity =
        AccessTools.FieldRefAccess<Character, Vector3>("m_currentVel");
    private static readonly AccessTools.FieldRef<Character, Vector3> Push =
        AccessTools.FieldRefAccess<Character, Vector3>("m_pushForce");
    /// <summary>
    /// Layers that the arrival raycast may stand on. Other layers are passed through, not treated
    /// as floor.
    /// </summary>
    private static readonly int ArrivalGroundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
    /// <summary>
    /// Hash of the owner key, used to look up every ZDO that has a long value under it when the
    /// server builds a roster.
    /// </summary>
    private static readonly int OwnerHash = "sagacompanions.summon.owner".GetStableHashCode();
    private static LocalTrip local;
    /// <summary>
    /// Set only while TeleportWorld.Teleport runs (see PortalScope), so Started can tell a
    /// world-portal hop from any other teleport.
    /// </summary>
    private static ZDOID sourcePortal;
    private static bool compatibilityPending;
    private static Harmony harmony;
    private static MethodInfo allyFilter;
    /// <summary>
    /// Diagnostic strings only, printed by LogDiagnostics and the compatibility log lines.
    /// </summary>
    private static string compatibility = "not-initialized", lastResult = "none";
    internal const string TeleportEverythingGuid = "zenox.teleporteverything";
    /// <summary>
    /// The roster cap keeps the Roster reply within MaximumRosterPacketBytes, which the client
    /// enforces as its size limit.
    /// </summary>
    internal const int MaximumRoster = 40, MaximumRosterPacketBytes = 1024;
    /// <summary>
    /// Lifetime bounds a server trip. EntryRange and ExitRange bound how far the origin may be from
    /// the actor and source portal, and the exit from the linked portal.
    /// </summary>
    private const float Lifetime = 60f, EntryRange = 12f, ExitRange = 30f;
    private const float ArrivalGroundWait = 8f, ArrivalGroundDrop = 2.5f;
    private const string Prefix = "SagaCompanions.Summon.Portal.";
    /// <summary>
    /// ZDO stamps written by MarkApplied, so a repeated or redispatched move for the same peer and
    /// sequence is recognised and not applied twice.
    /// </summary>
    private const string AppliedPeerKey = "sagacompanions.summon.portalPeer";
    private const string AppliedSequenceKey = "sagacompanions.summon.portalSeq";

    /// <summary>
    /// Only records the Harmony instance. The plugin lookup waits for the first Tick, when other
    /// plugins' registry entries can be expected to exist.
    /// </summary>
    internal static void Initialize(Harmony owner)
    {
        harmony = owner;
        compatibilityPending = true;
        compatibility = "awaiting-plugin-startup";
    }

    /// <summary>
    /// Runs once from Tick. The outcome ends up in the compatibility string, and allyFilter is left
    /// non-null only when the postfix was attempted on a matching method.
    /// </summary>
    private static void InitializeCompatibility()
    {
        compatibilityPending = false;
        compatibility = "teleport-everything-absent";
        if (!Chainloader.PluginInfos.TryGetValue(TeleportEverythingGuid, out var plugin) ||
            plugin?.Instance == null || harmony == null) return;
        allyFilter = AccessTools.DeclaredMethod(plugin.Instance.GetType(), "GetTransportableAllies",
            new[] { typeof(Vector3), typeof(GameObject), typeof(bool) });
        // Only the exact version 1.2.10 with a static GetTransportableAllies(Vector3, GameObject,
        // bool) returning List<Character> is patched. Any other shape or version is left
        // untouched.
        if (plugin.Metadata.Version != new Version(1, 2, 10) || allyFilter == null ||
            !allyFilter.IsStatic || allyFilter.ReturnType != typeof(List<Character>))
        {
            allyFilter = null;
            compatibility = "teleport-everything-unsupported";
            return;
        }
        try
        {
            harmony.Patch(allyFilter, postfix: new HarmonyMethod(typeof(SummonPortals),
                nameof(FilterOtherTransport)));
            compatibility = "teleport-everything-1.2.10-selective";
            WolfPlugin.Log?.LogInfo($"SAGACOMPANIONS_SUMMON_PORTAL_COMPAT {compatibility}");
        }
        catch (Exception error)
        {
            compatibility = "teleport-everything-adapter-unavailable";
            WolfPlugin.Log?.LogWarning($"SAGACOMPANIONS_SUMMON_PORTAL_COMPAT " +
                                       $"{compatibility}: {error.GetType().Name}");
        }
    }

    // Companions that this module already carries are removed from Teleport Everything's ally
    // list so they are not transported a second time.
    private static void FilterOtherTransport(List<Character> __result)
    {
        if (__result == null) return;
        // An entry is dropped when it is an escort whose SummonState is Ready, or a troll whose
        // TrollState is Registered. Every other character the plugin returned stays in the list.
        __result.RemoveAll(c =>
            SummonState.IsEscort(c) && c.TryGetComponent(out SummonState s) && s.Ready ||
            TrollState.IsTroll(c) && c.TryGetComponent(out TrollState troll) && troll.Registered);
    }

    /// <summary>
    /// A record qualifies only when the owner is non-zero and matches the stored owner long, the
    /// schema int is 1, the prefab is an active escort prefab, and it is tamed, alive and at a
    /// finite position.
    /// </summary>
    internal static bool Eligible(ZDO data, long owner) => owner != 0 && data != null && data.IsValid() &&
        SummonState.IsEscortPrefab(data.GetPrefab()) && SummonSettings.ActiveForPrefab(data.GetPrefab()) &&
        data.GetInt("sagacompanions.summon.schema", 0) == 1 && data.GetLong("sagacompanions.summon.owner", 0L) == owner &&
        data.GetBool(ZDOVars.s_tamed, false) && MountHealth.IsAlive(data) &&
        WolfState.IsFinite(data.GetPosition());

    /// <summary>
    /// Arrival tolerance: within 6 units horizontally and 8 vertically of the requested point. For
    /// example, a landing 5 across and 7 down passes, while one 7 across fails.
    /// </summary>
    internal static bool ArrivedAt(Vector3 actual, Vector3 requested) =>
        WolfState.IsFinite(actual) && WolfState.IsFinite(requested) &&
        SummonMovement.Horizontal(actual, requested) <= 6f && Mathf.Abs(actual.y - requested.y) <= 8f;

    /// <summary>
    /// Always returns an anchor; on failure it is the unchanged arrival and reason tells why. The
    /// ray starts 0.15 above the arrival and runs 2.65 down, so it finds floor up to 2.5 below the
    /// arrival point.
    /// </summary>
    internal static bool TryGroundArrival(Vector3 arrival, out Vector3 anchor, out string reason)
    {
        anchor = arrival;
        reason = "arrival-floor-unavailable";
        if (!WolfState.IsFinite(arrival)) { reason = "arrival-nonfinite"; return false; }
        if (!Physics.Raycast(arrival + Vector3.up * 0.15f, Vector3.down, out RaycastHit hit, 2.65f,
                ArrivalGroundMask, QueryTriggerInteraction.Ignore)) return false;
        // Moving bodies, ships and characters are not floor, and a normal.y below 0.7 (a slope
        // steeper than about 45.6 degrees) is rejected as support.
        if (!hit.collider || hit.rigidbody || hit.collider.GetComponentInParent<Ship>() ||
            hit.collider.GetComponentInParent<Character>() || hit.normal.y < 0.7f)
        { reason = "arrival-support-invalid"; return false; }
        // Keeps the horizontal arrival position and lifts the anchor 0.08 above the hit surface.
        anchor = new Vector3(arrival.x, hit.point.y + 0.08f, arrival.z);
        reason = "arrival-grounded";
        return true;
    }

    /// <summary>
    /// For example, (3, 0) gives complete, (2, 1) gives partial, and (0, 3) gives none-transported.
    /// </summary>
    internal static string CompletionReason(int transported, int failed) =>
        failed == 0 ? "complete" : transported > 0 ? "partial" : "none-transported";

    /// <summary>
    /// The actor must be within 30 of the exit portal, the point within ArrivalRadius + 2 of the
    /// actor, and the point within 30 of the portal. Any non-finite vector fails.
    /// </summary>
    internal static bool DestinationWithin(Vector3 point, Vector3 actor, Vector3 portal) =>
        WolfState.IsFinite(point) &&
        WolfState.IsFinite(actor) && WolfState.IsFinite(portal) &&
        Vector3.Distance(actor, portal) <= ExitRange &&
        Vector3.Distance(point, actor) <= SummonSettings.ArrivalRadius + 2f &&
        Vector3.Distance(point, portal) <= ExitRange;

    /// <summary>
    /// Duplicate IDs are removed before resolving, records that fail Eligible (including unresolved
    /// nulls) are dropped, and the result is sorted by SummonPresentation.CompareIdentities before
    /// taking at most 40. Client and server therefore walk the same order.
    /// </summary>
    internal static List<ZDO> OwnedRoster(long actorId, IEnumerable<ZDOID> identities, Func<ZDOID, ZDO> resolve) =>
        identities.Distinct().Select(resolve).Where(data => Eligible(data, actorId))
            .OrderBy(data => data.m_uid, Comparer<ZDOID>.Create(SummonPresentation.CompareIdentities))
            .Take(MaximumRoster).ToList();

    /// <summary>
    /// Returns (radius, height). A loaded Character gives its live radius, at least 0.35, and a
    /// height of at least twice that. Otherwise the prefab capsule is used, and a missing prefab,
    /// capsule or Character yields zero, which the client's Roster bounds reject.
    /// </summary>
    private static Vector2 ReadBodySize(ZDO data)
    {
        ZNetScene scene = ZNetScene.instance;
        Character instance = scene.FindInstance(data)?.GetComponent<Character>();
        if (instance)
        {
            float radius = Mathf.Max(.35f, instance.GetRadius());
            return new Vector2(radius, Mathf.Max(2f * radius, instance.GetHeight()));
        }
        GameObject prefab = scene.GetPrefab(data.GetPrefab());
        if (!prefab || !prefab.TryGetComponent(out CapsuleCollider collider) ||
            !prefab.TryGetComponent(out Character characterPrefab)) return Vector2.zero;
        Vector3 scale = data.GetVec3(ZDOVars.s_scaleHash, prefab.transform.localScale);
        // Unless alternate scaling is set, the capsule radius is multiplied by the scale vector's
        // length. A 0.5 radius at scale (1,1,1) becomes 0.5 × 1.732 ≈ 0.87.
        float fallback = Mathf.Max(.35f, collider.radius *
            (characterPrefab.m_useAltStatusEffectScaling ? 1f : scale.magnitude));
        return new Vector2(fallback, Mathf.Max(2f * fallback, collider.height));
    }

    /// <summary>
    /// Brackets TeleportWorld.Teleport so any Player.TeleportTo inside it sees the portal's ZDOID
    /// in sourcePortal.
    /// </summary>
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
    private static class PortalScope
    {
        [HarmonyPrefix]
        private static void Prefix(TeleportWorld __instance, out ZDOID __state)
        {
            // The previous value is kept in __state so nested or overlapping calls restore the
            // outer scope rather than clearing it.
            __state = sourcePortal;
            sourcePortal = __instance.GetComponent<ZNetView>()?.GetZDO()?.m_uid ?? ZDOID.None;
        }

        [HarmonyFinalizer]
        private static void Finalizer(ZDOID __state)
        {
            // Harmony preserves a finalizer's exception. Restoring the scope here keeps a normal
            // game failure from attributing a later teleport to an abandoned world portal.
            sourcePortal = __state;
        }
    }

    /// <summary>
    /// Runs last among postfixes so the decision uses the final __result after other patches.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    private static class PortalAccepted
    {
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Postfix(Player __instance, Vector3 pos, bool __result) =>
            Started(__instance, pos, __result);
    }

    /// <summary>
    /// The prefix records whether a teleport was active before the update, and the postfix sees the
    /// update that ends it.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdateTeleport")]
    private static class PortalArrival
    {
        [HarmonyPrefix] private static void Prefix(Player __instance, out bool __state) =>
            __state = __instance.IsTeleporting();

        [HarmonyPostfix]
        private static void Postfix(Player __instance, bool __state) => ObserveArrival(__instance, __state);
    }

    /// <summary>
    /// Only the living local player, a finite target and a move of at least 0.1 units (squared
    /// distance 0.01) open a trip, and only once a router and server peer are known.
    /// </summary>
    private static void Started(Player player, Vector3 target, bool accepted)
    {
        if (!accepted || !player || player != Player.m_localPlayer || player.IsDead() ||
            !SummonSettings.AnyActive || !WolfState.IsFinite(target)) return;
        Vector3 origin = player.transform.position;
        if (!WolfState.IsFinite(origin) || (target - origin).sqrMagnitude < .01f) return;

        // Captured before Tick, because Tick can call Reset on a network or world change, and
        // Reset clears sourcePortal.
        ZDOID source = sourcePortal;
        Tick();
        if (router == null || MountCommands.ServerPeer == 0L) return;
        // A new teleport ends any unfinished trip first, sending Cancel for it and possibly
        // showing the unconfirmed message.
        if (local != null) FinishLocal("superseded", true);
        local = new LocalTrip { Actor = player.GetPlayerID(), Sequence = ++sequence, Origin = origin, Target = target,
            Began = Time.realtimeSinceStartup };
        // The label is used only in the log line.
        string transition = !source.IsNone() ? "world-portal" :
            Character.InInterior(origin) != Character.InInterior(target) ? "interior-transition" : "player-teleport";
        WolfPlugin.Log?.LogInfo($"SAGACOMPANIONS_SUMMON_PORTAL_BEGIN seq={local.Sequence} actor={local.Actor} kind={transition} source={origin} target={target}");
        // Layout after the world UID: actor, sequence, source portal ZDOID, origin, target. Begin
        // reads the fields in this order.
        ZPackage packet = Package();
        packet.Write(local.Actor); packet.Write(local.Sequence); packet.Write(source);
        packet.Write(origin); packet.Write(target);
        router.InvokeRoutedRPC(MountCommands.ServerPeer, Prefix + "Begin.v2", packet);
    }

    /// <summary>
    /// Acts only on the update where the local player stops teleporting. Landing outside ArrivedAt
    /// tolerance, or dying, ends the trip. Otherwise the real position becomes the ungrounded
    /// arrival.
    /// </summary>
    private static void ObserveArrival(Player player, bool wasTeleporting)
    {
        if (local == null || player != Player.m_localPlayer || !wasTeleporting || player.IsTeleporting()) return;
        if (!ArrivedAt(player.transform.position, local.Target) || player.IsDead())
        {
            FinishLocal("player-portal-failed", true);
            return;
        }
        local.Arrival = player.transform.position;
        local.Arrived = true;
        local.ArrivedAt = Time.realtimeSinceStartup;
        local.GroundedArrival = false;
        WolfPlugin.Log?.LogInfo($"SAGACOMPANIONS_SUMMON_PORTAL_ARRIVAL seq={local.Sequence} actual={local.Arrival} target={local.Target}");
    }

    /// <summary>
    /// Called every frame by its caller. Server duties run first, then the client state machine
    /// advances at most one step per call.
    /// </summary>
    internal static void Tick()
    {
        if (compatibilityPending) InitializeCompatibility();
        long uid = ZNet.instance ? ZNet.instance.GetWorldUID() : 0L;
        // A different ZNet instance or world UID discards every trip, so IDs and sequences from
        // another session are never mixed in.
        if (!ReferenceEquals(network, ZNet.instance) || uid != world)
        {
            Reset();
            network = ZNet.instance;
            world = uid;
        }
        if (router != ZRoutedRpc.instance)
        {
            Reset();
            router = ZRoutedRpc.instance;
            if (router != null)
            {
                router.Register<ZPackage>(Prefix + "Begin.v2", Begin);
                router.Register<ZPackage>(Prefix + "Roster.v2", Roster);
                router.Register<ZPackage>(Prefix + "Place.v1", Place);
                router.Register<ZPackage>(Prefix + "Apply.v1", Apply);
                router.Register<ZPackage>(Prefix + "Skip.v1", Skip);
                router.Register<ZPackage>(Prefix + "Ack.v1", Ack);
                router.Register<ZPackage>(Prefix + "Result.v1", Result);
                router.Register<ZPackage>(Prefix + "Cancel.v1", Cancel);
            }
        }
        // With every setting inactive, the local trip ends without a player message and server
        // trips are dropped.
        if (!SummonSettings.AnyActive)
        {
            if (local != null) FinishLocal("disabled", false);
            Pending.Clear();
            return;
        }
        float now = Time.realtimeSinceStartup;
        // Iterates a snapshot because expired trips or trips with an unavailable actor are removed
        // inside the loop.
        if (Pending.Count > 0 && ZNet.instance && ZNet.instance.IsServer())
        {
            foreach (ServerTrip trip in Pending.Values.ToArray())
            {
                if (now - trip.Began > Lifetime || !MountCommands.TryActor(trip.Peer, trip.Actor, out ZDO actor))
                {
                    Pending.Remove(trip.Peer);
                    continue;
                }
                // Arrival is latched: once the actor's position is within ArrivedAt tolerance of
                // the exit, it stays true for the trip.
                if (!trip.Arrived) trip.Arrived = ArrivedAt(actor.GetPosition(), trip.Exit);
                // While one companion is in flight, Dispatch repeats at most once per second until
                // Complete, Skip or expiry clears Applying.
                if (trip.Applying != ZDOID.None && now - trip.Sent >= 1f) Dispatch(trip);
            }
        }
        if (local == null) return;
        // Player death, logout, another player, or a silent peer ends the bounded local sequence.
        Player player = Player.m_localPlayer;
        // The 58-second cap ends the client side just before the server's 60-second Lifetime
        // discards the trip.
        if (!player || player.IsDead() || player.GetPlayerID() != local.Actor || now - local.Began > 58f)
        {
            FinishLocal("local-timeout-or-player-unavailable", true);
            return;
        }
        // Placement waits until the player has arrived, the server has sent the roster and no new
        // teleport is underway.
        if (!local.Arrived || !local.Accepted || player.IsTeleporting()) return;
        if (local.Waiting)
        {
            // After 6 seconds without a Result the companion is skipped on both sides. Its
            // proposed point stays reserved because the move may still have happened.
            if (now - local.Sent > 6f)
            {
                ZPackage skip = Package();
                skip.Write(local.Sequence); skip.Write(local.Roster[local.Index]);
                router.InvokeRoutedRPC(MountCommands.ServerPeer, Prefix + "Skip.v1", skip);
                local.Reserved.Add(local.Proposed);
                local.ReservedRadii.Add(local.ProposedRadius);
                SkipLocal("transport-unconfirmed");
            }
            else if (now >= local.NextSend) SendPlacement(now);
            return;
        }
        if (local.Index >= local.Roster.Count)
        {
            FinishLocal(CompletionReason(local.Succeeded, local.Failed), local.Failed > 0);
            return;
        }
        // If the player has walked more than 4 from the arrival, grounding starts over at the new
        // position with a fresh 8-second wait.
        if (Vector3.Distance(player.transform.position, local.Arrival) > 4f)
        {
            local.Arrival = player.transform.position;
            local.ArrivedAt = now;
            local.NextGroundProbe = 0f;
            local.GroundedArrival = false;
        }
        if (!local.GroundedArrival)
        {
            if (now - local.ArrivedAt > ArrivalGroundWait)
            {
                FinishLocal("arrival-floor-unavailable", true);
                return;
            }
            if (now < local.NextGroundProbe) return;
            local.NextGroundProbe = now + .25f;
            // Probes at most every 0.25 s, and only when the area around the arrival is ready and
            // a rescue slice is available from WolfBrain.
            if (!SummonMovement.AreaReady(local.Arrival) || !WolfBrain.TryTakeRescueSlice()) return;
            if (!TryGroundArrival(local.Arrival, out Vector3 grounded, out string reason)) return;
            Vector3 exact = local.Arrival;
            local.Arrival = grounded;
            local.GroundedArrival = true;
            // The placement time budget starts when the anchor is grounded, not at arrival.
            local.Placement.Reset(now);
            WolfPlugin.Log?.LogInfo($"SAGACOMPANIONS_SUMMON_PORTAL_GROUND seq={local.Sequence} arrival={exact} anchor={grounded} reason={reason}");
            return;
        }
        if (local.Placement.Expired(now))
        {
            SkipLocal("placement-timeout");
            return;
        }
        if (!local.Placement.CanStep(now) || !WolfBrain.TryTakeRescueSlice()) return;
        // A companion whose Roster reply had out-of-range sizes has no entry here and is skipped.
        if (!local.BodySizes.TryGetValue(local.Roster[local.Index], out Vector2 body))
        {
            SkipLocal("body-unavailable");
            return;
        }
        float radius = body.x, height = body.y;
        bool wasWaiting = local.Placement.WaitingForArea;
        // The callback rejects points that overlap an earlier companion's reserved landing and
        // points that fail the portal environment check.
        WolfRescuePlacement.Result result = local.Placement.Step(now, local.Arrival, local.Origin,
            radius, height, SummonMovement.AreaReady,
            (point, itemRadius) => ReservationClear(local.Reserved, local.ReservedRadii, point, itemRadius) &&
                                   WolfRescuePlacement.PortalEnvironmentSafe(point, itemRadius),
            out Vector3 landing, out string resultReason);
        // Logs only on transitions into and out of waiting for the destination area, not on every
        // step.
        if (local.Placement.WaitingForArea && !wasWaiting)
            WolfPlugin.Log?.LogInfo($"SAGACOMPANIONS_SUMMON_PORTAL_WAIT seq={
                    local.Sequence} id={local.Roster[local.Index]} index={local.Index} reason=destination-scene-loading");
        else if (wasWaiting && !local.Placement.WaitingForArea)
            WolfPlugin.Log?.LogInfo($"SAGACOMPANIONS_SUMMON_PORTAL_READY seq={
                    local.Sequence} id={local.Roster[local.Index]} index={local.Index} " +
                    $"waited={local.Placement.LastWaitSeconds:0.00}s");
        if (result == WolfRescuePlacement.Result.Pending) return;
        if (result != WolfRescuePlacement.Result.Found)
        {
            SkipLocal(resultReason);
            return;
        }
        // The found point is stored so a confirmed success, or a 6-second timeout, can reserve it
        // with this radius.
        local.Proposed = landing;
        local.ProposedRadius = radius;
        local.Waiting = true;
        local.Sent = now;
        SendPlacement(now);
    }

    /// <summary>
    /// Sends sequence, current roster ID and proposed point after the world UID, and schedules the
    /// next resend one second later.
    /// </summary>
    private static void SendPlacement(float now)
    {
        local.NextSend = now + 1f;
        ZPackage packet = Package();
        packet.Write(local.Sequence); packet.Write(local.Roster[local.Index]); packet.Write(local.Proposed);
        router.InvokeRoutedRPC(MountCommands.ServerPeer, Prefix + "Place.v1", packet);
    }

    // A point reserved for an earlier companion is not a landing point; each reservation keeps
    // its own radius as the exclusion.
    internal static bool ReservationClear(IReadOnlyList<Vector3> points, IReadOnlyList<float> radii,
        Vector3 candidate, float radius)
    {
        for (int index = 0; index < points.Count; index++)
        {
            // If radii is shorter than points, the candidate's own radius stands in for the
            // missing reserved radius.
            float reserved = index < radii.Count ? radii[index] : radius;
            // Rejection distance is the sum of both radii plus 0.3. For example, radii 0.5 and 0.6
            // give 1.4, so a candidate 1.3 away horizontally is refused.
            if (SummonMovement.Horizontal(candidate, points[index]) <= radius + reserved + .3f) return false;
        }
        return true;
    }

    /// <summary>
    /// Server side of a trip start. Any read failure or check failure drops the request silently,
    /// except for a logged exception type.
    /// </summary>
    private static void Begin(long sender, ZPackage package)
    {
        if (!SummonSettings.AnyActive || !ZNet.instance || !ZNet.instance.IsServer() || package == null ||
            package.Size() > 64) return;
        try
        {
            if (!ReadWorld(package)) return;
            long actorId = package.ReadLong(), seq = package.ReadLong();
            ZDOID source = package.ReadZDOID();
            Vector3 origin = package.ReadVector3(), target = package.ReadVector3();
            // With 128 senders stored, entries are pruned if they are not the server itself, have
            // no pending trip and are no longer connected peers.
            if (Seen.Count >= 128)
            {
                foreach (long key in Seen.Keys.Where(p => p != ZNet.GetUID() && !Pending.ContainsKey(p) && ZNet.instance.GetPeer(p) == null).ToArray())
                    Seen.Remove(key);
            }
            float now = Time.realtimeSinceStartup;
            // Rejects non-positive or non-increasing sequences, a repeat within 1.5 s of the last
            // accepted Begin, a new sender while the table is still full, a negligible move, and
            // an origin more than 12 from the actor's server-side position.
            if (seq <= 0L || !MountCommands.TryActor(sender, actorId, out ZDO actor) ||
                Seen.TryGetValue(sender, out var accepted) && (seq <= accepted.Sequence || now - accepted.Time < 1.5f) ||
                Seen.Count >= 128 && !Seen.ContainsKey(sender) || !WolfState.IsFinite(origin) ||
                !WolfState.IsFinite(target) || (target - origin).sqrMagnitude < .01f ||
                Vector3.Distance(actor.GetPosition(), origin) > EntryRange) return;

            ZDOID destinationPortal = ZDOID.None;
            Vector3 linkedPortal = default;
            // For a world portal, the source must be linked to another world portal, the origin
            // must be within 12 of the source and the target within 30 of the destination. The
            // destination position is stored for LinkedExitStillValid.
            if (!source.IsNone())
            {
                ZDO sourcePortalData = ZDOMan.instance.GetZDO(source);
                destinationPortal = sourcePortalData?.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) ?? ZDOID.None;
                ZDO destination = ZDOMan.instance.GetZDO(destinationPortal);
                if (!IsWorldPortal(sourcePortalData) || !IsWorldPortal(destination) ||
                    Vector3.Distance(origin, sourcePortalData.GetPosition()) > EntryRange ||
                    !WolfState.IsFinite(destination.GetPosition()) ||
                    Vector3.Distance(target, destination.GetPosition()) > ExitRange) return;
                linkedPortal = destination.GetPosition();
            }
            var trip = new ServerTrip { Peer = sender, Actor = actorId, Sequence = seq, Began = Time.realtimeSinceStartup,
                Exit = target, LinkedPortalPosition = linkedPortal, SourcePortal = source,
                TargetPortal = destinationPortal };
            // The roster comes from the server's own owner records, not from anything the client
            // sent.
            List<ZDO> roster = OwnedRoster(actorId, ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.Long, OwnerHash), ZDOMan.instance.GetZDO);
            // Seen and Pending are updated only after all checks pass, so rejected requests do not
            // use up the sender's rate limit.
            Seen[sender] = (seq, now);
            Pending[sender] = trip;
            ZPackage response = Package();
            response.Write(seq); response.Write(roster.Count);
            foreach (ZDO data in roster)
            {
                trip.Roster.Add(data.m_uid);
                Vector2 size = ReadBodySize(data);
                response.Write(data.m_uid); response.Write(size.x); response.Write(size.y);
            }
            WolfPlugin.Log?.LogInfo($"SAGACOMPANIONS_SUMMON_PORTAL_AUTH seq={seq} actor={actorId} accepted={trip.Roster.Count} source=world-owner-records exit={trip.Exit}");
            router.InvokeRoutedRPC(sender, Prefix + "Roster.v2", response);
        }
        catch (Exception error) { WolfPlugin.Log?.LogWarning($"SAGACOMPANIONS_SUMMON_PORTAL begin rejected: {error.GetType().Name}"); }
    }

    /// <summary>
    /// Accepted only from the server, for the current sequence, once per trip. A packet over the
    /// roster byte limit is ignored.
    /// </summary>
    private static void Roster(long sender, ZPackage package)
    {
        if (sender != MountCommands.ServerPeer || local == null || package == null ||
            package.Size() > SummonPortals.MaximumRosterPacketBytes) return;
        try
        {
            if (!ReadWorld(package)) return;
            long seq = package.ReadLong();
            int count = package.ReadInt();
            if (seq != local.Sequence || count < 0 || count > MaximumRoster || local.Accepted) return;
            List<ZDOID> identities = new(count);
            for (int index = 0; index < count; index++)
            {
                ZDOID id = package.ReadZDOID();
                float radius = package.ReadSingle(), height = package.ReadSingle();
                // A missing or repeated ID drops the whole reply, so the trip stays unaccepted
                // until the local timeout.
                if (id.IsNone() || identities.Contains(id)) return;
                identities.Add(id);
                // Sizes are kept only when 0.1 ≤ radius ≤ 12, height is at least twice the radius
                // and height ≤ 30. For example, (0.5, 1.0) is kept and (0.5, 0.9) is not.
                if (radius >= .1f && radius <= EntryRange && height >= radius * 2f && height <= ExitRange)
                    local.BodySizes[id] = new Vector2(radius, height);
            }
            local.Roster.AddRange(identities);
            local.Accepted = true;
            // An empty roster finishes at once without a player message.
            if (count == 0) FinishLocal("no-owned-escorts", false);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Server check of one proposed landing. Only one companion per trip may be in flight, and a
    /// different ID is ignored until Applying clears.
    /// </summary>
    private static void Place(long sender, ZPackage package)
    {
        if (!SummonSettings.AnyActive || !ZNet.instance || !ZNet.instance.IsServer() || package == null || package.Size() > 48) return;
        try
        {
            if (!ReadWorld(package)) return;
            long seq = package.ReadLong(); ZDOID id = package.ReadZDOID(); Vector3 point = package.ReadVector3();
            if (!Pending.TryGetValue(sender, out ServerTrip trip) || trip.Sequence != seq ||
                !trip.Roster.Contains(id) || (trip.Applying != ZDOID.None && trip.Applying != id) ||
                !MountCommands.TryActor(sender, trip.Actor, out ZDO actor)) return;
            // A companion already confirmed is answered again, so a client that missed the first
            // Result can advance.
            if (trip.Completed.Contains(id)) { Reply(trip, id, true, "already-applied"); return; }
            if (!AtAuthorizedLanding(trip, point, actor.GetPosition())) return;
            // A repeated proposal for the in-flight ID does not restart dispatch. Tick's
            // one-second retry covers it.
            if (trip.Applying == id) return;
            trip.Applying = id; trip.Position = point; Dispatch(trip);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Moves the in-flight companion or asks its simulating peer to. Each exit calls Complete,
    /// except the Apply request, which waits for Ack or a Tick retry.
    /// </summary>
    private static void Dispatch(ServerTrip trip)
    {
        trip.Sent = Time.realtimeSinceStartup;
        ZDO data = ZDOMan.instance?.GetZDO(trip.Applying);
        // The ZDO stamp shows a previous pass, or the simulator, already moved it for this peer
        // and sequence.
        if (AlreadyApplied(data, trip.Peer, trip.Sequence))
        {
            Complete(trip, true, "already-applied");
            return;
        }
        // Everything Place checked is checked again, because time has passed since the proposal
        // and Dispatch also runs from Tick.
        if (!Eligible(data, trip.Actor) || !MountCommands.TryActor(trip.Peer, trip.Actor, out ZDO actor) ||
            !LinkedExitStillValid(trip) || !AtAuthorizedLanding(trip, trip.Position, actor.GetPosition()))
        {
            Complete(trip, false, "identity-or-arrival-unavailable");
            return;
        }
        long owner = data.GetOwner();
        bool simulatorReachable = owner != 0L && (owner == ZNet.GetUID() || ZNet.instance.GetPeer(owner) != null);
        // An owner without a local object has no position-change authority. If the previous owner
        // is unreachable, the server-observed ZDO can be taken before the original move. Otherwise
        // keep its simulation exclusive rather than racing a living character's replication.
        if (!(ZNetScene.instance ? ZNetScene.instance.FindInstance(trip.Applying) : null) &&
            (!simulatorReachable || owner == ZNet.GetUID()))
        {
            // The server takes ownership only long enough to write the position and stamps, then
            // hands ownership to the requesting peer and pushes the ZDO.
            data.SetOwner(ZNet.GetUID());
            if (!ApplyAuthorizedMove(data, null, trip.Actor, trip.Peer, trip.Sequence, trip.Position))
            {
                Complete(trip, false, "unloaded-move-refused");
                return;
            }
            data.SetOwner(trip.Peer);
            ZDOMan.instance.ForceSendZDO(trip.Applying);
            ZDOMan.instance.ForceSendZDO(trip.Peer, trip.Applying);
            Complete(trip, true, "existing-unloaded-zdo");
            return;
        }
        if (!simulatorReachable)
        {
            Complete(trip, false, "simulation-unavailable");
            return;
        }
        // Ack is accepted only from this peer, so a stale or foreign acknowledgement cannot
        // complete the companion.
        trip.Simulator = owner;
        ZPackage request = Package();
        // Expiry five seconds ahead by WolfState.Now. The receiver accepts it only while it lies
        // between its own now and now + 8.
        request.Write(WolfState.Now + 5d);
        request.Write(trip.Peer); request.Write(trip.Actor); request.Write(trip.Sequence);
        request.Write(trip.Applying); request.Write(trip.Position);
        router.InvokeRoutedRPC(owner, Prefix + "Apply.v1", request);
    }

    /// <summary>
    /// Runs on the companion's simulating peer. It replies with an Ack even when nothing moved,
    /// reporting changed = false.
    /// </summary>
    private static void Apply(long sender, ZPackage package)
    {
        if (!SummonSettings.AnyActive ||
            sender != MountCommands.ServerPeer || package == null || package.Size() > 80) return;
        try
        {
            // The world UID is read directly here because AuthorizedDelivery compares it together
            // with the sender and expiry.
            long worldUid = package.ReadLong();
            double worldExpires = package.ReadDouble();
            if (!AuthorizedDelivery(sender, MountCommands.ServerPeer, worldUid,
                ZNet.instance ? ZNet.instance.GetWorldUID() : 0L,
                worldExpires, WolfState.Now)) return;
            long peer = package.ReadLong(), actor = package.ReadLong(), seq = package.ReadLong();
            ZDOID id = package.ReadZDOID(); Vector3 point = package.ReadVector3();
            ZDO data = ZDOMan.instance?.GetZDO(id);
            bool changed = false;
            if (Eligible(data, actor))
            {
                GameObject instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
                Character body = instance ? instance.GetComponent<Character>() : null;
                // A loaded object without a Character is not moved. An unloaded record is moved
                // through the ZDO alone.
                changed = (!instance || body) && ApplyAuthorizedMove(data, body, actor, peer, seq, point);
                // After a successful move, ownership passes to the teleporting peer, which then
                // simulates the companion at its new place.
                if (changed && data.IsOwner())
                {
                    data.SetOwner(peer);
                    ZDOMan.instance.ForceSendZDO(id);
                    ZDOMan.instance.ForceSendZDO(peer, id);
                }
            }
            ZPackage acknowledgement = Package();
            acknowledgement.Write(peer); acknowledgement.Write(seq);
            acknowledgement.Write(id); acknowledgement.Write(changed);
            router.InvokeRoutedRPC(MountCommands.ServerPeer, Prefix + "Ack.v1", acknowledgement);
        }
        catch (Exception error) { WolfPlugin.Log?.LogWarning($"SAGACOMPANIONS_SUMMON_PORTAL apply failed: {error.GetType().Name}"); }
    }

    /// <summary>
    /// A stamp with the same peer and an equal or later sequence counts as applied, so a newer
    /// trip's move is not overwritten by an older one.
    /// </summary>
    internal static bool AlreadyApplied(ZDO data, long peer, long seq) => data != null && seq > 0L && peer != 0L &&
        data.GetLong(AppliedPeerKey, 0L) == peer && data.GetLong(AppliedSequenceKey, 0L) >= seq;

    /// <summary>
    /// Returns true if the move was applied now or earlier. It requires ownership of the ZDO and,
    /// when a body is given, a living escort whose ZDOID matches.
    /// </summary>
    internal static bool ApplyAuthorizedMove(ZDO data, Character body, long actor,
        long peer, long seq, Vector3 point)
    {
        if (peer == 0L || seq <= 0L || !Eligible(data, actor) || !WolfState.IsFinite(point))
            return false;
        if (AlreadyApplied(data, peer, seq)) return true;
        if (!data.IsOwner() || body && (body.IsDead() || body.GetZDOID() != data.m_uid ||
                                        !SummonState.IsEscort(body))) return false;
        if (body)
        {
            // The rigidbody, transform and recorded air altitude, velocity and push force are all
            // set to the landing values, so no motion state from the old position carries over.
            body.StopMovement();
            Rigidbody rigidbody = body.GetComponent<Rigidbody>();
            if (rigidbody)
            {
                rigidbody.position = point;
                rigidbody.linearVelocity = rigidbody.angularVelocity = Vector3.zero;
            }
            body.transform.position = point;
            AirAltitude(body) = point.y;
            Velocity(body) = Push(body) = Vector3.zero;
            body.GetComponent<SummonBrain>()?.ResetAfterTransport();
        }
        // The ZDO position and stamps are written for both the loaded and unloaded cases, and the
        // transform is synced right after.
        data.SetPosition(point);
        MarkApplied(data, peer, seq);
        body?.GetComponent<ZSyncTransform>()?.SyncNow();
        return true;
    }

    /// <summary>
    /// Besides the applied stamps, it sets order to 0, sets target to none and increments
    /// orderRevision by one.
    /// </summary>
    private static void MarkApplied(ZDO data, long peer, long seq)
    {
        data.Set(AppliedPeerKey, peer);
        data.Set(AppliedSequenceKey, seq);
        data.Set("sagacompanions.summon.order", 0);
        data.Set("sagacompanions.summon.target", ZDOID.None);
        data.Set("sagacompanions.summon.orderRevision", data.GetLong("sagacompanions.summon.orderRevision", 0L) + 1L);
    }

    /// <summary>
    /// Matches the acknowledgement by requester, sequence, in-flight ID and the peer that Apply was
    /// sent to.
    /// </summary>
    private static void Ack(long sender, ZPackage package)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer() || package == null || package.Size() > 48) return;
        try
        {
            if (!ReadWorld(package)) return;
            long requester = package.ReadLong(), seq = package.ReadLong();
            ZDOID id = package.ReadZDOID(); bool changed = package.ReadBool();
            if (!Pending.TryGetValue(requester, out ServerTrip trip) || trip.Sequence != seq ||
                trip.Applying != id || trip.Simulator != sender) return;
            // A false acknowledgement leaves Applying set, so Tick dispatches again after a second
            // until the trip expires.
            if (changed) Complete(trip, true, "simulation-ack");
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Clears the in-flight slot before replying so the next Place can be accepted.
    /// </summary>
    private static void Complete(ServerTrip trip, bool success, string reason)
    {
        ZDOID id = trip.Applying; trip.Applying = ZDOID.None;
        // Success goes into Completed, so later Places get already-applied. Failure removes the ID
        // from the roster, so later Places for it are refused.
        if (success) trip.Completed.Add(id); else trip.Roster.Remove(id);
        Reply(trip, id, success, reason);
        WolfPlugin.Log?.LogInfo($"SAGACOMPANIONS_SUMMON_PORTAL actor={trip.Actor} seq={trip.Sequence} id={
                id} accepted={success} reason={reason} destination={trip.Position}");
    }

    private static void Reply(ServerTrip trip, ZDOID id, bool success, string reason)
    {
        ZPackage result = Package();
        result.Write(trip.Sequence); result.Write(id); result.Write(success); result.Write(reason);
        router.InvokeRoutedRPC(trip.Peer, Prefix + "Result.v1", result);
    }

    /// <summary>
    /// Counts only a Result for the companion currently waiting at the current index. Late replies
    /// for earlier indices are ignored.
    /// </summary>
    private static void Result(long sender, ZPackage package)
    {
        if (sender != MountCommands.ServerPeer || local == null || package == null || package.Size() > 256) return;
        try
        {
            if (!ReadWorld(package)) return;
            long seq = package.ReadLong(); ZDOID id = package.ReadZDOID();
            bool success = package.ReadBool(); string reason = package.ReadString();
            if (seq != local.Sequence || !local.Waiting || local.Index >= local.Roster.Count ||
                local.Roster[local.Index] != id) return;
            if (success)
            {
                local.Succeeded++;
                // Only confirmed landings are reserved, so later companions keep clear of them.
                local.Reserved.Add(local.Proposed);
                local.ReservedRadii.Add(local.ProposedRadius);
            }
            else local.Failed++;
            AdvanceLocal();
            lastResult = reason;
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Counts a local failure without asking the server. The caller sends Skip where the server
    /// needs to drop the ID.
    /// </summary>
    private static void SkipLocal(string reason)
    {
        WolfPlugin.Log?.LogInfo($"SAGACOMPANIONS_SUMMON_PORTAL id={local.Roster[local.Index]} accepted=False reason={reason} {local.Placement.Summary}");
        local.Failed++;
        AdvanceLocal();
    }

    /// <summary>
    /// Each companion gets a fresh placement search and time budget.
    /// </summary>
    private static void AdvanceLocal()
    {
        local.Index++;
        local.Waiting = false;
        local.Placement.Reset(Time.realtimeSinceStartup);
    }

    /// <summary>
    /// Clears local before sending Cancel, so this call and anything it reaches see no trip.
    /// Calling it again is harmless.
    /// </summary>
    private static void FinishLocal(string reason, bool notify)
    {
        LocalTrip finished = local;
        local = null;
        if (finished == null) return;
        lastResult = reason;
        ZPackage cancel = Package();
        cancel.Write(finished.Sequence);
        router?.InvokeRoutedRPC(MountCommands.ServerPeer, Prefix + "Cancel.v1", cancel);
        // Unconfirmed counts failures plus companions never reached. For example, roster 5, index
        // 3 and 1 failure give 1 + 2 = 3.
        int unconfirmed = finished.Failed + Math.Max(0, finished.Roster.Count - finished.Index);
        WolfPlugin.Log?.LogInfo($"SAGACOMPANIONS_SUMMON_PORTAL_RESULT seq={finished.Sequence} arrived={finished.Arrived} transported={finished.Succeeded} unconfirmed={unconfirmed} reason={reason}");
        if (notify && unconfirmed > 0 && Player.m_localPlayer)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, unconfirmed + (unconfirmed == 1 ? " $saga_portal_one" : " $saga_portal_many"));
    }

    /// <summary>
    /// Drops the sender's trip only when the sequence matches, so a stale Cancel does not end a
    /// newer trip.
    /// </summary>
    private static void Cancel(long sender, ZPackage package)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer() || package == null || package.Size() > 16) return;
        try { if (ReadWorld(package) && Pending.TryGetValue(sender, out ServerTrip trip) && trip.Sequence == package.ReadLong()) Pending.Remove(sender); }
        catch (Exception) { }
    }

    /// <summary>
    /// Removes the companion from the authorized roster and frees the slot if it was in flight, so
    /// a late Ack for it no longer matches.
    /// </summary>
    private static void Skip(long sender, ZPackage package)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer() || package == null ||
            package.Size() > MaximumRoster) return;
        try
        {
            if (!ReadWorld(package) || !Pending.TryGetValue(sender, out ServerTrip trip) || trip.Sequence != package.ReadLong()) return;
            ZDOID id = package.ReadZDOID();
            trip.Roster.Remove(id);
            if (trip.Applying == id) trip.Applying = ZDOID.None;
        }
        catch (Exception) { }
    }

    /// <summary>
    /// The actor must be at the exit, checked once and latched, and the landing must share the
    /// exit's interior state and lie within ArrivalRadius + 2 of the actor's current position.
    /// </summary>
    private static bool AtAuthorizedLanding(ServerTrip trip, Vector3 point, Vector3 actor)
    {
        if (!trip.Arrived) trip.Arrived = DestinationWithin(point, actor, trip.Exit) && ArrivedAt(actor, trip.Exit);
        return trip.Arrived && WolfState.IsFinite(point) && WolfState.IsFinite(actor) &&
               Character.InInterior(point) == Character.InInterior(trip.Exit) &&
               Vector3.Distance(point, actor) <= SummonSettings.ArrivalRadius + 2f;
    }

    internal static void LogDiagnostics()
    {
        WolfPlugin.Log?.LogInfo(
            $"SAGACOMPANIONS_SUMMON_PORTAL_STATE local={local != null} arrived={local?.Arrived == true} " +
            $"grounded={local?.GroundedArrival == true} waiting={local?.Waiting == true} " +
            $"areaWaiting={local?.Placement.WaitingForArea == true} roster={local?.Roster.Count ?? 0} " +
            $"index={local?.Index ?? 0} serverPending={Pending.Count} last={lastResult} " +
            $"compat={compatibility}");
    }

    /// <summary>
    /// Every message starts with the sender's world UID, or 0 with no ZNet. ReadWorld and
    /// AuthorizedDelivery compare it on receipt.
    /// </summary>
    private static ZPackage Package()
    {
        ZPackage package = new ZPackage();
        package.Write(ZNet.instance ? ZNet.instance.GetWorldUID() : 0L);
        return package;
    }

    /// <summary>
    /// Consumes the leading long, so it must be called before reading any other field.
    /// </summary>
    private static bool ReadWorld(ZPackage packet) =>
        ZNet.instance && packet.ReadLong() == ZNet.instance.GetWorldUID();

    /// <summary>
    /// For example, with now = 100, any expiry from 100 to 108 passes, while 99.9 or 108.1 fail, as
    /// does any NaN or infinite value.
    /// </summary>
    internal static bool AuthorizedDelivery(long sender, long server, long packetWorld,
        long expectedWorld, double expires, double now) =>
        sender != 0 && server != 0 && sender == server && packetWorld == expectedWorld &&
        !double.IsNaN(expires) && !double.IsInfinity(expires) &&
        !double.IsNaN(now) && !double.IsInfinity(now) && expires >= now && expires <= now + 8d;

    /// <summary>
    /// For portal trips, the source must still link to the same target, and the target must not
    /// have moved 0.1 or more since Begin.
    /// </summary>
    private static bool LinkedExitStillValid(ServerTrip trip)
    {
        if (trip.SourcePortal.IsNone()) return true;
        ZDO source = ZDOMan.instance?.GetZDO(trip.SourcePortal);
        ZDO target = ZDOMan.instance?.GetZDO(trip.TargetPortal);
        return source != null && target != null &&
               source.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == trip.TargetPortal &&
               WolfState.IsFinite(target.GetPosition()) &&
               Vector3.Distance(target.GetPosition(), trip.LinkedPortalPosition) < .1f;
    }

    /// <summary>
    /// A record counts as a world portal when its prefab carries a TeleportWorld component.
    /// </summary>
    private static bool IsWorldPortal(ZDO data)
    {
        GameObject prefab = data != null && ZNetScene.instance ? ZNetScene.instance.GetPrefab(data.GetPrefab()) : null;
        return prefab && prefab.GetComponent<TeleportWorld>();
    }

    /// <summary>
    /// Drops all trip and rate-limit state without sending Cancel.
    /// </summary>
    private static void Reset()
    {
        local = null; sourcePortal = ZDOID.None; Pending.Clear(); Seen.Clear();
    }

    /// <summary>
    /// Undoes everything Tick and InitializeCompatibility set up, so a later Initialize starts
    /// clean.
    /// </summary>
    internal static void Shutdown()
    {
        Reset();
        router = null; network = null; world = 0L;
        // Remove the exact adapter postfix by its method identity.
        if (harmony != null && allyFilter != null)
            harmony.Unpatch(allyFilter, AccessTools.Method(typeof(SummonPortals),
                nameof(FilterOtherTransport)));
        allyFilter = null; harmony = null; compatibilityPending = false;
    }

    /// <summary>
    /// Client state for one trip, from Begin until FinishLocal.
    /// </summary>
    private sealed class LocalTrip
    {
        internal long Actor, Sequence;
        internal Vector3 Target;
        internal Vector3 Arrival, Origin;
        internal float Began;
        internal float Sent;
        internal float NextSend, ArrivedAt, NextGroundProbe;
        internal int Index, Succeeded, Failed;
        internal bool Arrived, Accepted, Waiting, GroundedArrival;
        internal Vector3 Proposed;
        internal float ProposedRadius;
        /// <summary>
        /// Roster is the server's order. Reserved and ReservedRadii are parallel lists read by
        /// ReservationClear.
        /// </summary>
        internal readonly List<ZDOID> Roster = [];
        internal readonly List<Vector3> Reserved = [];
        internal readonly Dictionary<ZDOID, Vector2> BodySizes = new();
        internal readonly List<float> ReservedRadii = [];
        internal readonly PortalPlacement Placement = new();
    }
    /// <summary>
    /// Wraps one placement search with an 8-second budget, polling every 0.25 s while the
    /// destination area is not ready.
    /// </summary>
    internal sealed class PortalPlacement
    {
        private const float MaximumSeconds = 8f, ScenePollSeconds = .25f;
        private readonly WolfRescuePlacement.Search search = new();
        private float started, nextProbe, waitingSince;
        internal bool WaitingForArea { get; private set; }
        internal float LastWaitSeconds { get; private set; }
        internal string Summary => search.Summary;
        internal bool Expired(float now) => now - started > MaximumSeconds;
        internal bool CanStep(float now) => now >= nextProbe;
        internal void Reset(float now)
        {
            search.Reset(); started = now; nextProbe = 0f;
            waitingSince = 0f; WaitingForArea = false; LastWaitSeconds = 0f;
        }
        /// <summary>
        /// Returns Exhausted once the budget has passed and Pending between polls. Otherwise it
        /// runs one geometry step of the shared search.
        /// </summary>
        internal WolfRescuePlacement.Result Step(float now, Vector3 anchor, Vector3 origin,
            float radius, float height, Func<Vector3, bool> areaReady,
            Func<Vector3, float, bool> environmentSafe, out Vector3 landing, out string reason)
        {
            landing = anchor;
            if (Expired(now)) { reason = "placement-timeout"; return WolfRescuePlacement.Result.Exhausted; }
            if (!CanStep(now)) { reason = "destination-scene-loading"; return WolfRescuePlacement.Result.Pending; }
            WolfRescuePlacement.Result result = search.StepGeometry(anchor, origin, radius, height,
                null, true, SummonSettings.ArrivalRadius, areaReady, environmentSafe,
                out landing, out reason);
            // A portal transition can finish before the destination chunks have generated.
            // That is ordinary asynchronous loading, not a failed companion placement.
            if (result == WolfRescuePlacement.Result.Exhausted && reason == "anchor-area-unavailable")
            {
                // The wait start is kept across repeated misses, so LastWaitSeconds covers the
                // whole wait.
                if (!WaitingForArea) waitingSince = now;
                WaitingForArea = true; nextProbe = now + ScenePollSeconds;
                reason = "destination-scene-loading";
                return WolfRescuePlacement.Result.Pending;
            }
            // Records how long the finished wait lasted, then makes the next step eligible right
            // away.
            if (WaitingForArea) LastWaitSeconds = Mathf.Max(0f, now - waitingSince);
            WaitingForArea = false; nextProbe = 0f;
            return result;
        }
    }
    /// <summary>
    /// Server state for one peer's trip. Roster is the set still authorized, Completed the set
    /// confirmed, and Applying the single in-flight ID, or None.
    /// </summary>
    private sealed class ServerTrip
    {
        internal long Peer, Actor, Sequence, Simulator;
        internal float Began, Sent;
        internal bool Arrived;
        internal Vector3 Exit, LinkedPortalPosition, Position;
        internal ZDOID Applying, SourcePortal, TargetPortal;
        internal readonly HashSet<ZDOID> Roster = [], Completed = [];
    }
}
