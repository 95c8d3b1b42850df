/*
 * Enforces a per-owner summon cap on the server. The owning peer reports each new summon ZDO with
 * a small versioned RPC and repeats it every second for 20 seconds. The server queues the report
 * in Waiting and admits it once the ZDO is visible, tamed, alive and born within a minute, which
 * marks the owner Pending. Pending owners are scanned one at a time across ticks, prefab by
 * prefab, and the oldest summons beyond capacity go into Retiring. Retirements are sent to
 * whichever peer owns each ZDO, while ZDOs with no live owner are destroyed by the server
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TorviTor
{
    internal static class SummonLimit
    {
        /// <summary>
        /// One summon report, used by the client for resend timing and by the server for queueing
        /// and admission.
        /// </summary>
        private sealed class Request
        {
            internal ZDOID Spawn;
            internal long Sender, Owner;
            internal double Expires, NextSend;
            internal int Limit;
        }

        /// <summary>
        /// A summon the server has chosen to retire, retried every second until it stops counting
        /// as owned or 30 seconds pass.
        /// </summary>
        private sealed class Removal
        {
            internal ZDOID Id;
            internal long Owner;
            internal double Expires, NextSend;
        }

        /// <summary>
        /// Payloads start with version 1 and the world UID, and receivers drop anything else.
        /// </summary>
        private const string RequestRpc = "SagaCompanions.SummonLimit.v1";
        private const string RetireRpc = "SagaCompanions.SummonRetire.v1";
        /// <summary>
        /// Prefab names that StepScan walks in order; the troll is scanned but judged through
        /// TrollSummons rather than EscortPrefabs.
        /// </summary>
        private static readonly string[] Prefabs =
        {
            "Skeleton_Friendly",
            "Wolf_spiritcaller",
            "Boar_spiritcaller",
            "Moose_spiritcaller",
            "Bjorn_spiritcaller",
            "Troll_Summoned",
        };
        private static readonly HashSet<int> EscortPrefabs = new HashSet<int>
        {
            "Skeleton_Friendly".GetStableHashCode(),
            "Wolf_spiritcaller".GetStableHashCode(),
            "Boar_spiritcaller".GetStableHashCode(),
            "Moose_spiritcaller".GetStableHashCode(),
            "Bjorn_spiritcaller".GetStableHashCode(),
        };
        private static readonly int TrollPrefab = "Troll_Summoned".GetStableHashCode();
        private static readonly MethodInfo UnSummon = AccessTools.Method(typeof(Tameable), "UnSummon");
        /// <summary>
        /// Server side: reports received but not yet admitted, keyed by summon ZDO and capped at
        /// 128.
        /// </summary>
        private static readonly Dictionary<ZDOID, Request> Waiting = new Dictionary<ZDOID, Request>();
        /// <summary>
        /// Server side: one admitted request per owner; a newer admission for the same owner
        /// replaces the older one.
        /// </summary>
        private static readonly Dictionary<long, Request> Pending = new Dictionary<long, Request>();
        /// <summary>
        /// Server side: summons chosen for retirement. They are excluded from later scans, so they
        /// no longer count against capacity.
        /// </summary>
        private static readonly Dictionary<ZDOID, Removal> Retiring = new Dictionary<ZDOID, Removal>();
        /// <summary>
        /// Client side: reports of this peer's spawns, resent until they expire.
        /// </summary>
        private static readonly Dictionary<ZDOID, Request> LocalRequests = new Dictionary<ZDOID, Request>();
        /// <summary>
        /// Server side: summon IDs admitted in the last 90 seconds, so the client's repeated
        /// reports are not queued again.
        /// </summary>
        private static readonly Dictionary<ZDOID, double> Accepted = new Dictionary<ZDOID, double>();
        /// <summary>
        /// Scratch list shared by the sweeps, which collect keys first because a dictionary cannot
        /// be changed while it is being enumerated.
        /// </summary>
        private static readonly List<ZDOID> RemoveIds = new List<ZDOID>();
        private static readonly List<ZDO> Batch = new List<ZDO>();
        private static readonly Dictionary<ZDOID, ZDO> Found = new Dictionary<ZDOID, ZDO>();
        private static readonly List<ZDO> Ordered = new List<ZDO>();
        /// <summary>
        /// Request whose owner is being scanned; together with prefabIndex and scanIndex it lets
        /// one scan span many ticks.
        /// </summary>
        private static Request scanning;
        private static int scanIndex, prefabIndex;
        private static double nextStep;
        private static ZRoutedRpc router;
        private static ZNet network;
        private static long world;

        /// <summary>
        /// Calls Tameable's private UnSummon on a loaded instance through reflection.
        /// </summary>
        internal static void RetireLoaded(Tameable tame) { UnSummon.Invoke(tame, null); }
        internal static void Initialize() { }

        internal static void OnSpawned(SummonState state)
        {
            // Only a Ready state that this peer owns and that has an owner sends a report.
            if (state == null || !state.Ready || !state.IsOwner || state.OwnerId == 0)
            {
                return;
            }

            OnSpawned(state.Data);
        }

        /// <summary>
        /// Requires this peer to own the ZDO and the ZDO to carry a summon owner. The first send
        /// happens now, and NextSend lets RetryLocal resend from one second later until 20 seconds
        /// pass.
        /// </summary>
        internal static void OnSpawned(ZDO data)
        {
            if (!SharedSummonSettings.Active || data == null || !data.IsOwner()
                || data.GetLong("sagacompanions.summon.owner", 0L) == 0L)
            {
                return;
            }

            double now = Time.realtimeSinceStartupAsDouble;
            LocalRequests[data.m_uid] = new Request
            {
                Spawn = data.m_uid,
                Expires = now + 20,
                NextSend = now + 1,
            };
            SendRequest(data.m_uid);
        }

        /// <summary>
        /// Server-side entry point: builds the same payload as SendRequest and hands it to Receive
        /// as if casterPeer had sent it, so the owner is still resolved from that peer.
        /// </summary>
        internal static void OnServerSpawned(ZDO data, long casterPeer)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || data == null)
            {
                return;
            }

            var package = new ZPackage();
            package.Write(1);
            package.Write(ZNet.instance.GetWorldUID());
            package.Write(data.m_uid);
            DeliverLocal(Receive, casterPeer, package);
        }

        internal static void Tick()
        {
            ZNet current = ZNet.instance;
            long currentWorld = current ? current.GetWorldUID() : 0L;
            // Any change of network or world clears every queue through Shutdown before the new
            // network and world are stored.
            if (network != current || world != currentWorld)
            {
                Shutdown();
                network = current;
                world = currentWorld;
            }

            // The handlers are registered again whenever ZRoutedRpc.instance is replaced.
            if (!ReferenceEquals(router, ZRoutedRpc.instance))
            {
                router = ZRoutedRpc.instance;
                if (router != null)
                {
                    router.Register<ZPackage>(RequestRpc, Receive);
                    router.Register<ZPackage>(RetireRpc, ReceiveRetire);
                }
            }

            if (!SharedSummonSettings.Active || !network || world == 0L || router == null
                || ZDOMan.instance == null)
            {
                return;
            }

            double now = Time.realtimeSinceStartupAsDouble;
            if (now < nextStep)
            {
                return;
            }

            // Clients only resend their reports; everything after RetryLocal runs on the server
            // only.
            nextStep = now + 0.1;
            RetryLocal(now);
            if (!network.IsServer())
            {
                return;
            }

            // Admissions older than 90 seconds are dropped, after which the same ID could be
            // queued again.
            RemoveIds.Clear();
            foreach (KeyValuePair<ZDOID, double> pair in Accepted)
            {
                if (now >= pair.Value)
                {
                    RemoveIds.Add(pair.Key);
                }
            }

            foreach (ZDOID id in RemoveIds)
            {
                Accepted.Remove(id);
            }

            // Order matters: admission feeds Pending, the scan step moves chosen summons into
            // Retiring, and retirement messages go out in the same tick.
            AdmitWaiting(now);
            StepScan();
            RetireApproved(now);
        }

        internal static void Shutdown()
        {
            Waiting.Clear();
            Pending.Clear();
            Retiring.Clear();
            LocalRequests.Clear();
            Accepted.Clear();
            RemoveIds.Clear();
            Batch.Clear();
            Found.Clear();
            Ordered.Clear();
            scanning = null;
            scanIndex = 0;
            prefabIndex = 0;
            nextStep = 0;
            network = null;
            world = 0L;
        }

        private static void SendRequest(ZDOID id)
        {
            // Nothing is sent until the server peer is known, even on the server, which delivers
            // to itself without using the router.
            long server = MountOwnership.ServerPeer;
            if (server == 0L || router == null || !ZNet.instance)
            {
                return;
            }

            var package = new ZPackage();
            package.Write(1);
            package.Write(ZNet.instance.GetWorldUID());
            package.Write(id);
            if (ZNet.instance.IsServer())
            {
                DeliverLocal(Receive, ZNet.GetUID(), package);
            }
            else
            {
                router.InvokeRoutedRPC(server, RequestRpc, package);
            }
        }

        private static void DeliverLocal(Action<long, ZPackage> receive, long sender, ZPackage outgoing)
        {
            // Give the local receiver its own read/write cursor.
            receive(sender, new ZPackage(outgoing.GetArray()));
        }

        /// <summary>
        /// No acknowledgment exists, so entries leave only on expiry: a report is repeated about
        /// once a second for 20 seconds, and the server's duplicate checks absorb the repeats.
        /// </summary>
        private static void RetryLocal(double now)
        {
            RemoveIds.Clear();
            foreach (KeyValuePair<ZDOID, Request> pair in LocalRequests)
            {
                if (now >= pair.Value.Expires)
                {
                    RemoveIds.Add(pair.Key);
                }
                else if (now >= pair.Value.NextSend)
                {
                    pair.Value.NextSend = now + 1.0;
                    SendRequest(pair.Key);
                }
            }

            foreach (ZDOID id in RemoveIds)
            {
                LocalRequests.Remove(id);
            }
        }

        /// <summary>
        /// Runs only on the server and rejects payloads over 64 bytes before reading. An ID that is
        /// already waiting, retiring or recently accepted is ignored, as is a sender with no player
        /// identity or a full queue. Read errors from a malformed payload are caught and logged by
        /// exception type.
        /// </summary>
        private static void Receive(long sender, ZPackage package)
        {
            if (!SharedSummonSettings.Active || !ZNet.instance || !ZNet.instance.IsServer()
                || package == null || package.GetArray().Length > 64)
            {
                return;
            }

            try
            {
                if (package.ReadInt() != 1 || package.ReadLong() != ZNet.instance.GetWorldUID())
                {
                    return;
                }

                ZDOID id = package.ReadZDOID();
                if (id.IsNone() || Waiting.ContainsKey(id) || Retiring.ContainsKey(id)
                    || Accepted.ContainsKey(id) || !MountOwnership.TryIdentity(sender, out long owner, out _)
                    || owner == 0L || Waiting.Count >= 128)
                {
                    return;
                }

                // The request has twenty seconds to become admissible in AdmitWaiting.
                Waiting[id] = new Request
                {
                    Spawn = id,
                    Sender = sender,
                    Owner = owner,
                    Expires = Time.realtimeSinceStartupAsDouble + 20,
                };
            }
            catch (Exception exception)
            {
                WolfPlugin.Log?.LogWarning("SAGACOMPANIONS_SUMMON_CAP rejected malformed request: "
                                           + exception.GetType().Name);
            }
        }

        private static bool OwnedSkeleton(ZDO data, long owner)
        {
            return OwnedSummon(data, owner);
        }

        /// <summary>
        /// Trolls are judged by TrollSummons. Any other summon must be an escort prefab with this
        /// owner, schema 1, tamed and alive. A null ZDO or a zero owner never counts.
        /// </summary>
        internal static bool OwnedSummon(ZDO data, long owner)
        {
            if (data == null || owner == 0L)
            {
                return false;
            }

            if (data.GetPrefab() == TrollPrefab)
            {
                return TrollSummons.IsOwnedData(data, owner);
            }

            return EscortPrefabs.Contains(data.GetPrefab())
                && data.GetLong("sagacompanions.summon.owner", 0L) == owner
                && data.GetInt("sagacompanions.summon.schema", 0) == 1
                && data.GetBool(ZDOVars.s_tamed, false)
                && MountHealth.IsAlive(data);
        }

        /// <summary>
        /// A troll costs SharedSummonSettings.TrollCost slots; everything else, including null,
        /// costs one.
        /// </summary>
        internal static int SlotCost(ZDO data)
        {
            return data == null || data.GetPrefab() != TrollPrefab
                ? 1 : SharedSummonSettings.TrollCost;
        }

        /// <summary>
        /// Keeps only the owner's live summons, once each, and sums their slot costs. It sorts them
        /// oldest born first (ties broken by ZDOID user, then ID) and takes from the front until
        /// the total fits the capacity. With capacity 2 and three one-slot summons born at 10, 20
        /// and 30, the total of 3 exceeds 2, so the one born at 10 is taken, the total drops to 2
        /// and the loop stops.
        /// </summary>
        internal static List<ZDO> SelectRetirements(IEnumerable<ZDO> candidates, long owner,
            int capacity)
        {
            var ordered = new List<ZDO>();
            var unique = new HashSet<ZDOID>();
            int total = 0;
            foreach (ZDO data in candidates)
            {
                if (OwnedSummon(data, owner) && unique.Add(data.m_uid))
                {
                    ordered.Add(data);
                    total += SlotCost(data);
                }
            }

            ordered.Sort((left, right) =>
            {
                int order = left.GetLong("sagacompanions.summon.born", 0L)
                    .CompareTo(right.GetLong("sagacompanions.summon.born", 0L));
                if (order != 0)
                {
                    return order;
                }

                order = left.m_uid.UserID.CompareTo(right.m_uid.UserID);
                return order != 0 ? order : left.m_uid.ID.CompareTo(right.m_uid.ID);
            });
            var result = new List<ZDO>();
            foreach (ZDO data in ordered)
            {
                // A negative capacity is treated as zero, which retires every owned summon.
                if (total <= Math.Max(0, capacity))
                {
                    break;
                }

                result.Add(data);
                total -= SlotCost(data);
            }

            return result;
        }

        private static void AdmitWaiting(double now)
        {
            RemoveIds.Clear();
            foreach (KeyValuePair<ZDOID, Request> pair in Waiting)
            {
                Request request = pair.Value;
                if (now >= request.Expires)
                {
                    RemoveIds.Add(pair.Key);
                    continue;
                }

                // A ZDO that is not yet known here, or not yet tamed and stamped, stays waiting
                // until it appears or its request expires.
                ZDO data = ZDOMan.instance.GetZDO(request.Spawn);
                if (!OwnedSkeleton(data, request.Owner))
                {
                    continue;
                }

                // The sender must still resolve to the same player, or the request is dropped.
                if (!MountOwnership.TryIdentity(request.Sender, out long playerId, out ZDO _)
                    || playerId != request.Owner)
                {
                    RemoveIds.Add(pair.Key);
                    continue;
                }

                int capacity = SharedSummonSettings.Capacity;
                long born = data.GetLong("sagacompanions.summon.born", 0L);
                // The summon must carry a positive born stamp within 60000 of WolfState.Now times
                // 1000, which limits admission to recent spawns.
                if (born <= 0L || Math.Abs(WolfState.Now * 1000.0 - born) > 60000.0)
                {
                    // A mismatched request is purged rather than admitted or enforced.
                    RemoveIds.Add(pair.Key);
                    continue;
                }

                // Admission holds the ID for 90 seconds and queues one scan for the owner; the
                // capacity is read again when that scan finishes.
                Accepted[request.Spawn] = now + 90.0;
                request.Limit = capacity;
                Pending[playerId] = request;
                RemoveIds.Add(pair.Key);
            }

            foreach (ZDOID id in RemoveIds)
            {
                Waiting.Remove(id);
            }
        }

        /// <summary>
        /// Does one iterative batch per call. It takes any pending owner out of Pending and walks
        /// Prefabs one at a time, gathering that owner's summons that are not already retiring.
        /// </summary>
        private static void StepScan()
        {
            if (scanning == null)
            {
                if (Pending.Count == 0)
                {
                    return;
                }

                foreach (Request request in Pending.Values)
                {
                    scanning = request;
                    break;
                }

                Pending.Remove(scanning.Owner);
                scanIndex = 0;
                prefabIndex = 0;
                Found.Clear();
            }

            Batch.Clear();
            // done becomes true once scanIndex has passed every ZDO of the current prefab; until
            // then the next call continues the same prefab.
            bool done = ZDOMan.instance.GetAllZDOsWithPrefabIterative(Prefabs[prefabIndex], Batch, ref scanIndex);
            foreach (ZDO data in Batch)
            {
                if (OwnedSkeleton(data, scanning.Owner) && !Retiring.ContainsKey(data.m_uid))
                {
                    Found[data.m_uid] = data;
                }
            }

            if (!done)
            {
                return;
            }

            if (++prefabIndex < Prefabs.Length)
            {
                scanIndex = 0;
                return;
            }

            // If the owner was admitted again during the scan, the partial result is dropped and
            // the new Pending entry starts a fresh scan.
            if (Pending.ContainsKey(scanning.Owner))
            {
                scanning = null;
                Found.Clear();
                return;
            }

            Ordered.Clear();
            foreach (KeyValuePair<ZDOID, ZDO> pair in Found)
            {
                // Each ZDO is looked up again, because one seen earlier in the scan may since have
                // been destroyed or changed.
                ZDO data = ZDOMan.instance.GetZDO(pair.Key);
                if (OwnedSkeleton(data, scanning.Owner) && !Retiring.ContainsKey(data.m_uid))
                {
                    Ordered.Add(data);
                }
            }
            // Total slots held, reported in the log line.
            int total = 0;
            foreach (ZDO data in Ordered)
            {
                total += SlotCost(data);
            }
            var retired = new List<ZDOID>();
            foreach (ZDO data in SelectRetirements(Ordered, scanning.Owner,
                SharedSummonSettings.Capacity))
            {
                Retiring[data.m_uid] = new Removal
                {
                    Id = data.m_uid,
                    Owner = scanning.Owner,
                    Expires = Time.realtimeSinceStartupAsDouble + 30.0,
                };
                retired.Add(data.m_uid);
            }

            WolfPlugin.Log?.LogInfo(string.Format(
                "SAGACOMPANIONS_SUMMON_CAP owner={0} limit={1} count={2} slots={3} retiring={4} rootsExcluded=True",
                scanning.Owner, SharedSummonSettings.Capacity, Ordered.Count, total,
                retired.Count));

            scanning = null;
            Found.Clear();
            Ordered.Clear();
        }

        /// <summary>
        /// An entry is dropped once its summon stops counting as owned (gone, untamed or dead) or
        /// after 30 seconds; otherwise a retire message goes out at most once per second.
        /// </summary>
        private static void RetireApproved(double now)
        {
            RemoveIds.Clear();
            foreach (KeyValuePair<ZDOID, Removal> pair in Retiring)
            {
                Removal removal = pair.Value;
                ZDO data = ZDOMan.instance.GetZDO(removal.Id);
                if (!OwnedSkeleton(data, removal.Owner) || now >= removal.Expires)
                {
                    RemoveIds.Add(pair.Key);
                    continue;
                }
                if (now < removal.NextSend)
                {
                    continue;
                }

                removal.NextSend = now + 1.0;
                long data_owner = data.GetOwner();
                GameObject loaded = ZNetScene.instance
                    ? ZNetScene.instance.FindInstance(removal.Id) : null;
                // Repair a zero or departed owner and delete the copy instead
                // of leaving quota held.
                bool staleOwner = !loaded && data_owner != ZNet.GetUID()
                    && (data_owner == 0 || ZNet.instance.GetPeer(data_owner) == null);
                // A ZDO with no owner, or one that is not loaded here and whose owner is no longer
                // connected, is claimed and destroyed by the server directly.
                if (data_owner == 0 || staleOwner)
                {
                    data.SetOwner(ZNet.GetUID());
                    ZDOMan.instance.DestroyZDO(data);
                    continue;
                }

                // Payload: version, world, summon ID and the expected owner, which the receiver
                // checks again.
                var package = new ZPackage();
                package.Write(1);
                package.Write(world);
                package.Write(removal.Id);
                package.Write(removal.Owner);
                // The server delivers to itself when it owns the ZDO.
                if (data_owner == ZNet.GetUID())
                {
                    DeliverLocal(ReceiveRetire, data_owner, package);
                }
                else
                {
                    router.InvokeRoutedRPC(data_owner, RetireRpc, package);
                }
            }

            foreach (ZDOID id in RemoveIds)
            {
                Retiring.Remove(id);
            }
        }

        /// <summary>
        /// Runs on the ZDO's owner and acts only on messages from the server peer. It checks again
        /// that the summon still belongs to the named owner and that this peer owns the ZDO. Trolls
        /// go to TrollSummons.Retire, loaded summons are unsummoned through Tameable, and unloaded
        /// ones have their ZDO destroyed.
        /// </summary>
        private static void ReceiveRetire(long sender, ZPackage package)
        {
            if (!SharedSummonSettings.Active || !MountOwnership.IsServerSender(sender)
                || package == null || package.GetArray().Length > 80)
            {
                return;
            }

            try
            {
                if (package.ReadInt() != 1 || !ZNet.instance || package.ReadLong() != ZNet.instance.GetWorldUID())
                {
                    return;
                }

                ZDOID id = package.ReadZDOID();
                long owner = package.ReadLong();
                ZDO data = ZDOMan.instance?.GetZDO(id);
                if (!OwnedSkeleton(data, owner) || !data.IsOwner())
                {
                    return;
                }

                if (data.GetPrefab() == TrollPrefab)
                {
                    TrollSummons.Retire(data, owner, false);
                    return;
                }

                GameObject instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
                Tameable tame = instance ? instance.GetComponent<Tameable>() : null;
                if (tame)
                {
                    RetireLoaded(tame);
                }
                else
                {
                    ZDOMan.instance.DestroyZDO(data);
                }
            }
            catch (Exception exception)
            {
                WolfPlugin.Log?.LogWarning("SAGACOMPANIONS_SUMMON_CAP rejected retirement: "
                                           + exception.GetType().Name);
            }
        }
    }
}
