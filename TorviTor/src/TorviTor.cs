/*
 * Carries Attack and Regroup orders from the local player to summoned companions, and turns damage
 * and skill gains by summons into Blood Magic experience for the summoner. SummonCommands sends
 * each eligible summon a per-view RPC addressed to the owner of its ZDO. That owner validates the
 * order, writes it into the ZDO and replies with a routed acknowledgement, while the sender
 * resends until an acknowledgement arrives or three seconds pass. Tick must run before any
 * acknowledgement can arrive, because it is where the routed RPC is bound. SummonExperience uses
 * Harmony patches to spot hits by root and troll summons and skill raises by escorts. It then
 * awards the experience directly, asks the server to validate a client report, or has the server
 * forward the award to the owner's peer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TorviTor.Core;

namespace TorviTor
{
    internal static class SummonCommands
    {
        /// <summary>
        /// ZDO field names holding the last accepted order, its target, its time, its sequence and
        /// a revision counter that increases with every accepted order.
        /// </summary>
        internal const string OrderKey = "sagacompanions.summon.order";
        internal const string TargetKey = "sagacompanions.summon.target";
        internal const string OrderAtKey = "sagacompanions.summon.orderAt";
        internal const string SequenceKey = "sagacompanions.summon.orderSeq";
        internal const string RevisionKey = "sagacompanions.summon.orderRevision";
        /// <summary>
        /// Registered per summon on its ZNetView, while Ack is registered once on the routed RPC
        /// instance in Tick.
        /// </summary>
        const string Rpc = "SagaCompanions.Summon.Command.v1";
        const string Ack = "SagaCompanions.Summon.Ack.v1";
        /// <summary>
        /// Holds the peer that sent the last accepted order, which CommandPolicy compares against
        /// the incoming sender.
        /// </summary>
        const string PeerKey = "sagacompanions.summon.orderPeer";
        static ZRoutedRpc router;
        /// <summary>
        /// In-flight orders keyed by their sequence number, which is also what an acknowledgement
        /// carries back.
        /// </summary>
        static readonly Dictionary<long, Pending> pending = new Dictionary<long, Pending>();
        static readonly Dictionary<long, Window> rates = new Dictionary<long, Window>();
        /// <summary>
        /// Starts at the current UTC tick count and is pre-incremented for each queued order, so
        /// every sequence sent is positive.
        /// </summary>
        static long sequence = DateTime.UtcNow.Ticks;
        sealed class Window { internal float Start; internal int Count; }
        /// <summary>
        /// One order to one summon awaiting acknowledgement. Recipients collects every owner peer
        /// it was sent to, so an acknowledgement from any of them matches even if ownership moved
        /// between resends.
        /// </summary>
        sealed class Pending
        {
            internal SummonState State;
            internal long Actor, Sequence, Revision;
            internal WolfOrder Order;
            internal ZDOID Target;
            internal float Started, Next;
            internal int Sends;
            internal WolfCommands.GroupFeedback Feedback;
            internal readonly HashSet<long> Recipients = new HashSet<long>();
        }

        /// <summary>
        /// The command handler is only attached when the view is valid, but SummonBrain.Ensure runs
        /// either way.
        /// </summary>
        internal static void Register(SummonState state)
        {
            if (state && state.View && state.View.IsValid())
            {
                state.View.Register<ZPackage>(Rpc, (sender, package) => Receive(state, sender, package));
                CompanionInteraction.RegisterSacrifice(state);
            }
            SummonBrain.Ensure(state);
        }

        internal static bool Eligible(SummonState state, Player actor, float range)
        {
            // Distance is measured from the actor's escort anchor position, not the player
            // transform, and the summon must belong to this exact player.
            return SummonSettings.AnyActive && state && state.Ready && actor && !actor.IsDead()
                   && state.OwnerId == actor.GetPlayerID() && !state.Character.IsDead()
                   && Vector3.Distance(WolfEscortAnchor.Position(actor), state.transform.position) <= range;
        }
        /// <summary>
        /// Uses the larger of the recall and attack ranges, so a summon in range for either order
        /// counts.
        /// </summary>
        internal static bool HasEligible(Player actor) => actor && SummonState.All.Any(s => Eligible(s, actor, Mathf.Max(SummonSettings.RecallRange, SummonSettings.AttackRange)));

        /// <summary>
        /// Returns how many summons an order was queued for. Anything other than Attack or Regroup
        /// from the local player yields 0, as does a missing router or an invalid attack target.
        /// </summary>
        internal static int SendGroup(Player actor, WolfOrder order, Character target,
                                      WolfCommands.GroupFeedback feedback)
        {
            if (actor != Player.m_localPlayer || (order != WolfOrder.Attack && order != WolfOrder.Regroup))
                return 0;
            // Ticks first so the router is bound and expired operations are pruned before new ones
            // are counted.
            Tick();
            if (router == null || (order == WolfOrder.Attack
                                   && !WolfCommandAim.IsValidCommandTarget(
                                       actor, target, EscortGroup.Summons)))
                return 0;
            int queued = 0;
            foreach (SummonState state in SummonState.All.ToArray())
            {
                if (!Eligible(state, actor, WolfCommands.RecipientRange(order))) continue;
                // Drops any older pending order for the same summon, so only the newest order
                // keeps being resent.
                foreach (long old in pending.Where(p => p.Value.State == state).Select(p => p.Key).ToArray())
                    pending.Remove(old);
                // Caps in-flight operations at 128; once reached, the remaining summons are
                // skipped for this call.
                if (pending.Count >= 128) break;
                var operation = new Pending
                {
                    State = state,
                    Actor = actor.GetPlayerID(),
                    Sequence = ++sequence,
                    Revision = state.Data.GetLong(RevisionKey, 0L),
                    Order = order,
                    Target = target ? target.GetZDOID() : ZDOID.None,
                    Feedback = feedback,
                    Started = Time.realtimeSinceStartup
                };
                pending.Add(operation.Sequence, operation);
                Send(operation);
                queued++;
            }
            return queued;
        }
        internal static void Tick()
        {
            // When the routed RPC instance changes, all state is cleared and the acknowledgement
            // handler is registered on the new instance.
            if (router != ZRoutedRpc.instance)
            {
                Shutdown(); router = ZRoutedRpc.instance;
                router?.Register<ZPackage>(Ack, ReceiveAck);
            }
            if (!SummonSettings.AnyActive || !Player.m_localPlayer) { pending.Clear(); return; }
            foreach (Pending operation in pending.Values.ToArray())
            {
                // An operation expires after 3 seconds or when its summon is gone. Otherwise it is
                // resent when its 0.7 s timer elapses, up to 3 sends in total (sent at t=0, 0.7
                // and 1.4, then it waits for expiry).
                if (!operation.State || !operation.State.Ready || Time.realtimeSinceStartup - operation.Started > 3f)
                    pending.Remove(operation.Sequence);
                else if (operation.Sends < 3 && Time.realtimeSinceStartup >= operation.Next)
                    Send(operation);
            }
        }

        /// <summary>
        /// The payload starts with a version number of 1, which Receive checks. If the ZDO has no
        /// owner (0), nothing is sent and the send is not counted, so Tick retries.
        /// </summary>
        static void Send(Pending op)
        {
            if (!op.State || op.State.Data == null) return;
            long owner = op.State.Data.GetOwner();
            if (owner == 0) return;
            var package = new ZPackage();
            package.Write(1); package.Write(op.Actor); package.Write(op.Sequence);
            package.Write(op.Revision); package.Write((int)op.Order); package.Write(op.Target);
            op.Recipients.Add(owner);
            op.Next = Time.realtimeSinceStartup + 0.7f; op.Sends++;
            op.State.View.InvokeRPC(owner, Rpc, package);
        }

        /// <summary>
        /// Only the summon's owner handles orders, and packets over 80 bytes are dropped without
        /// any acknowledgement.
        /// </summary>
        static void Receive(SummonState state, long sender, ZPackage package)
        {
            if (!SummonSettings.AnyActive || !state || !state.Ready || !state.IsOwner
                || package == null || package.Size() > 80) return;
            // Declared outside the try so the catch can still reject an order whose sequence was
            // already read.
            long sequence = 0;
            try
            {
                if (package.ReadInt() != 1) return;
                long actorId = package.ReadLong();
                sequence = package.ReadLong();
                long revision = package.ReadLong();
                var order = (WolfOrder)package.ReadInt();
                var target = package.ReadZDOID();
                Player actor = Player.GetPlayer(actorId);
                // The sender peer must own the actor's player object and that player must own the
                // summon, so one peer cannot issue orders for another player.
                if (sequence <= 0 || !actor || state.OwnerId != actorId
                    || actor.GetOwner() != sender || actor.IsDead()
                    || (order != WolfOrder.Attack && order != WolfOrder.Regroup))
                {
                    Acknowledge(state, sender, sequence, false); return;
                }
                ZDO zdo = state.Data;
                // CommandPolicy judges the order against the stored peer, sequence and revision. A
                // Duplicate is acknowledged as accepted, so the sender stops resending and still
                // gets feedback, while other non-Accept results are rejected.
                var disposition = TorviTor.Core.CommandPolicy.Evaluate(
                    sender, zdo.GetLong(PeerKey, 0L), sequence, zdo.GetLong(SequenceKey, 0L),
                    revision, zdo.GetLong(RevisionKey, 0L), true);
                if (disposition != TorviTor.Core.CommandDisposition.Accept)
                {
                    Acknowledge(state, sender, sequence,
                        disposition == TorviTor.Core.CommandDisposition.Duplicate);
                    return;
                }
                // Eligibility is checked again on the owner's side, and the sender's rate budget
                // is charged only for orders that passed the policy.
                if (!Eligible(state, actor, WolfCommands.RecipientRange(order)) || !AllowRate(sender))
                { Acknowledge(state, sender, sequence, false); return; }
                Character found =
                    null;
                if (order == WolfOrder.Attack)
                {
                    // The target is resolved locally from its ZDOID. If it is not instantiated
                    // here, found is null and the validity check rejects the order.
                    GameObject instance = ZNetScene.instance
                                              ? ZNetScene.instance.FindInstance(target)
                                              : null;
                    found = instance ? instance.GetComponent<Character>() : null;
                    if (!WolfCommandAim.IsValidCommandTarget(
                            actor, found, EscortGroup.Summons)
                        || (!WolfCommandAim.IsPracticeDummy(found)
                            && !TamedHostility.CanAttackExplicitly(state.Character, found)))
                    { Acknowledge(state, sender, sequence, false); return; }
                }
                // Stores the order time in milliseconds of WolfState.Now and increments the
                // revision, making any order captured with the previous revision stale.
                zdo.Set(OrderKey, (int)order);
                zdo.Set(TargetKey, found ? found.GetZDOID() : ZDOID.None);
                zdo.Set(OrderAtKey, (long)(WolfState.Now * 1000.0)); zdo.Set(PeerKey, sender);
                zdo.Set(SequenceKey, sequence);
                zdo.Set(RevisionKey, zdo.GetLong(RevisionKey, 0L) + 1L);
                string prefabName = found ? WolfState.PrefabName(found.gameObject) : "-";
                WolfPlugin.Log.LogInfo($"SAGACOMPANIONS_SUMMON_ORDER id={zdo.m_uid} actor={actorId} " +
                                       $"order={order} target={target} targetPrefab={prefabName} " +
                                       $"sequence={sequence} accepted=True");
                Acknowledge(state, sender, sequence, true);
            }
            catch (Exception exception)
            {
                WolfPlugin.Log.LogWarning($"SAGACOMPANIONS_SUMMON_ORDER rejected packet: {exception.GetType().Name}");
                if (sequence > 0) Acknowledge(state, sender, sequence, false);
            }
        }
        /// <summary>
        /// Fixed one-second window per peer allowing 128 orders, so the 129th within the same
        /// second fails. When 128 peers are already tracked, the table is wiped, which resets every
        /// peer's count.
        /// </summary>
        static bool AllowRate(long peer)
        {
            if (!rates.TryGetValue(peer, out Window window) || Time.realtimeSinceStartup - window.Start >= 1f)
            {
                if (rates.Count >= 128) rates.Clear();
                rates[peer] = window = new Window { Start = Time.realtimeSinceStartup };
            }
            return ++window.Count <= 128;
        }
        /// <summary>
        /// Replies through the routed RPC, not the view, and does nothing for non-positive
        /// sequences or before Tick has bound a router.
        /// </summary>
        static void Acknowledge(SummonState state, long peer, long seq, bool accepted)
        {
            if (seq <= 0 || state.Data == null || router == null) return;
            var package = new ZPackage();
            package.Write(state.Data.m_uid);
            package.Write(seq);
            package.Write(accepted);
            router.InvokeRoutedRPC(peer, Ack, package);
        }
        /// <summary>
        /// An acknowledgement only counts if its sequence, summon ZDOID and sending peer all match
        /// a pending operation. Removing the operation stops resends, and feedback fires only on
        /// acceptance. Malformed packets are silently ignored.
        /// </summary>
        static void ReceiveAck(long sender, ZPackage package)
        {
            if (package == null || package.Size() > 64) return;
            try
            {
                ZDOID id = package.ReadZDOID();
                long seq = package.ReadLong();
                bool accepted = package.ReadBool();
                if (!pending.TryGetValue(seq, out Pending op) || !op.State || op.State.Data == null
                    || op.State.Data.m_uid != id || !op.Recipients.Contains(sender)) return;
                pending.Remove(seq);
                if (accepted) op.Feedback?.OnAccepted(id, op.Target);
            }
            catch (Exception) { }
        }
        internal static void Shutdown()
        {
            router = null;
            pending.Clear();
            rates.Clear();
        }
    }

    internal static class SummonExperience
    {
        const string ReportRpc = "SagaCompanions.SummonExperience.Report.v1";
        const string AwardRpc = "SagaCompanions.SummonExperience.Award.v1";
        /// <summary>
        /// Prefab hash used to recognise root summons by comparing with ZDO.GetPrefab.
        /// </summary>
        static readonly int RootPrefab =
            "staff_greenroots_tentaroot".GetStableHashCode();
        static ZRoutedRpc router;
        /// <summary>
        /// Highest report serial accepted from each sender peer, used on the server to reject
        /// replayed or reordered reports.
        /// </summary>
        static readonly Dictionary<long, long> LastSequence = new Dictionary<long, long>();
        /// <summary>
        /// Pre-incremented per report, so the first serial is 1; the server rejects serials of 0 or
        /// below.
        /// </summary>
        static long sequence;
        static int rootAwards, trollAwards, routedEscortAwards;

        internal static void Reset()
        {
            LastSequence.Clear();
            routedEscortAwards = trollAwards = rootAwards = 0;
        }

        internal static void EnsureNetwork()
        {
            // Rebinds and re-registers both RPCs only when the routed RPC instance changes, and
            // forgets serials from the previous session.
            if (router == ZRoutedRpc.instance) return;
            router = ZRoutedRpc.instance;
            LastSequence.Clear();
            if (router == null) return;
            router.Register<ZDOID, ZDOID, long, float>(ReportRpc, ValidateRemoteHit);
            router.Register<long, int, float>(AwardRpc, ReceiveServerAward);
        }

        internal static void LogDiagnostics()
        {
            WolfPlugin.Log?.LogInfo(
                $"SAGACOMPANIONS_SUMMON_XP localRootHits={rootAwards} " +
                "rootFactor=0.5 " +
                $"localTrollHits={trollAwards} trollFactor=0.75 " +
                $"localEscortFallbacks={routedEscortAwards} escortsNormallyUseNative=True");
        }

        /// <summary>
        /// Returns the summoner's player ID, or 0 when the prefab's feature is inactive or its
        /// schema field is not 1. Trolls read the owner from the same key as escort summons, while
        /// roots use their own key.
        /// </summary>
        static long Summoner(ZDO source)
        {
            if (source == null) return 0;
            int prefab = source.GetPrefab();
            if (prefab == RootPrefab)
            {
                return RootSummonSettings.Active &&
                       source.GetInt("sagacompanions.root.schema", 0) == 1
                    ? source.GetLong("sagacompanions.root.owner", 0L) : 0L;
            }
            if (prefab == TrollState.PrefabHash)
            {
                return TrollSettings.Active && source.GetInt("sagacompanions.troll.schema", 0) == 1
                    ? source.GetLong("sagacompanions.summon.owner", 0L) : 0L;
            }
            return SummonSettings.ActiveForPrefab(prefab)
                   && source.GetInt("sagacompanions.summon.schema", 0) == 1
                ? source.GetLong("sagacompanions.summon.owner", 0L)
                : 0L;
        }

        /// <summary>
        /// Only root and troll attackers qualify here. Escorts report through the NativeEscort
        /// patch instead.
        /// </summary>
        static ZDO NewSource(HitData hit)
        {
            if (hit == null || hit.m_attacker.IsNone()
                || (!RootSummons.AnyLoaded && TrollState.All.Count == 0)) return null;
            ZDO zdo = ZDOMan.instance?.GetZDO(hit.m_attacker);
            if (zdo == null || (zdo.GetPrefab() != RootPrefab
                                && zdo.GetPrefab() != TrollState.PrefabHash)
                || Summoner(zdo) == 0)
                return null;
            return zdo;
        }

        /// <summary>
        /// The local owner is awarded directly, a server delivers to the owner, and other clients
        /// send a serial-numbered report to the server peer.
        /// </summary>
        static void Report(ZDO source, ZDOID victim, float escortFactor)
        {
            Player local = Player.m_localPlayer;
            long owner = Summoner(source);
            if (owner == 0) return;
            if (local && local.GetPlayerID() == owner)
            {
                if (!local.IsDead()) Award(local, source.GetPrefab(), escortFactor);
                return;
            }
            if (!ZNet.instance || router == null) return;
            if (ZNet.instance.IsServer()) Deliver(owner, source.GetPrefab(), escortFactor);
            else if (MountOwnership.ServerPeer != 0)
                router.InvokeRoutedRPC(MountOwnership.ServerPeer, ReportRpc,
                    source.m_uid, victim, ++sequence, escortFactor);
        }

        /// <summary>
        /// Server-side check of a client report. The sender must own the hit's victim, and each
        /// serial must be higher than the last one from that peer.
        /// </summary>
        static void ValidateRemoteHit(long sender, ZDOID sourceId, ZDOID victimId,
                                      long serial, float factor)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || sender == 0
                || ZNet.instance.GetPeer(sender) == null || serial <= 0) return;
            ZDO source = ZDOMan.instance?.GetZDO(sourceId);
            long owner = Summoner(source);
            if (owner == 0) return;
            bool escort = SummonState.IsEscortPrefab(source.GetPrefab());
            // Escort reports carry no victim and a factor in (0, 2]; root and troll reports must
            // name a victim and carry factor 0.
            if (escort ? !victimId.IsNone() : (victimId.IsNone() || factor != 0f)) return;
            if (escort && !(factor > 0f && factor <= 2f)) return;
            // For escorts, ownership is checked on the summon itself. A victim ZDO that no longer
            // exists also falls back to the source.
            ZDO victim = escort ? source : ZDOMan.instance.GetZDO(victimId);
            if (victim == null) victim = source;
            if (victim.GetOwner() != sender) return;
            if (LastSequence.TryGetValue(sender, out long last) && serial <= last) return;
            LastSequence[sender] = serial;
            Deliver(owner, source.GetPrefab(), factor);
        }

        /// <summary>
        /// Awards the host's own player if it is the owner. Otherwise it finds the player-list
        /// entry whose player ZDO has the owner's ID and sends the award to that ZDO's owner peer.
        /// The search stops at the first match, even if that peer is not connected.
        /// </summary>
        static void Deliver(long owner, int prefab, float factor)
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer && localPlayer.GetPlayerID() == owner)
            {
                if (!localPlayer.IsDead()) Award(localPlayer, prefab, factor);
                return;
            }
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                if (info.m_characterID.IsNone()) continue;
                ZDO playerZDO = ZDOMan.instance.GetZDO(info.m_characterID);
                if (playerZDO == null || playerZDO.GetLong(ZDOVars.s_playerID, 0L) != owner) continue;
                long peer = playerZDO.GetOwner();
                if (peer != 0 && ZNet.instance.GetPeer(peer) != null)
                    router.InvokeRoutedRPC(peer, AwardRpc, owner, prefab, factor);
                break;
            }
        }

        static void ReceiveServerAward(long sender, long owner, int prefab, float factor)
        {
            Player local = Player.m_localPlayer;
            // Only awards sent by the server for the living local player are applied.
            if (MountOwnership.IsServerSender(sender) && local && !local.IsDead()
                && local.GetPlayerID() == owner)
                Award(local, prefab, factor);
        }

        /// <summary>
        /// Roots always give 0.5 and trolls 0.75, ignoring the reported factor of 0. Escorts use
        /// the reported factor, so value 1 with m_levelUpFactor 0.5 raises Blood Magic by 0.5.
        /// </summary>
        static void Award(Player player, int prefab, float escortFactor)
        {
            float factor;
            if (prefab == RootPrefab) { factor = 0.5f; rootAwards++; }
            else if (prefab == TrollState.PrefabHash) { factor = 0.75f; trollAwards++; }
            else { factor = escortFactor; routedEscortAwards++; }
            player.GetSkills().RaiseSkill(Skills.SkillType.BloodMagic, factor);
        }

        [HarmonyLib.HarmonyPatch(typeof(Character), "RPC_Damage")]
        static class EffectiveCharacterHit
        {
            /// <summary>
            /// Snapshots health before damage only when this client owns the victim and the
            /// attacker is both hostile and an enemy. Otherwise the default state tells Postfix to
            /// do nothing.
            /// </summary>
            static void Prefix(Character __instance, HitData hit, out Hit __state)
            {
                __state = default;
                ZDO source = NewSource(hit);
                if (source == null || !__instance.IsOwner()) return;
                Character attacker = hit.GetAttacker();
                if (!TrollDamage.Hostile(attacker, __instance)
                    || !BaseAI.IsEnemy(attacker, __instance)) return;
                __state = new Hit { Source = source, Victim = __instance.GetZDOID(), Before = __instance.GetHealth() };
            }
            static void Postfix(Character __instance, bool __runOriginal, Hit __state)
            {
                if (!__runOriginal || __state.Source == null) return;
                float after = __instance.GetHealth();
                // Negative health is clamped, so overkill is not counted: with Before 30 and after
                // -5, dealt is 30.
                float dealt = __state.Before - Mathf.Max(0f, after);
                if (dealt <= 0f) return;
                RootSummons.RecordHit(__state.Source, dealt);
                SummonExperience.Report(__state.Source, __state.Victim, 0f);
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
        static class EffectiveTurretHit
        {
            static void Prefix(WearNTear __instance, float damage, HitData hitData, out Hit __state)
            {
                __state = default;
                // Also rejects NaN damage, because the comparison is written as !(damage > 0).
                if (!(damage > 0f)) return;
                ZDO source = NewSource(hitData);
                if (source == null ||
                    !__instance.TryGetComponent(out RootBallistaTarget target) ||
                    !target.Hostile) return;
                ZNetView nview = __instance.GetComponent<ZNetView>();
                if (!nview || !nview.IsValid() || !nview.IsOwner()) return;
                ZDO zdo = nview.GetZDO();
                // Before stores the damage capped at the structure's current health, so 50 damage
                // against 20 health records 20.
                __state = new Hit
                {
                    Source = source,
                    Victim = zdo.m_uid,
                    Before = Mathf.Min(damage, zdo.GetFloat(ZDOVars.s_health, __instance.m_health))
                };
            }
            static void Postfix(bool __result, Hit __state)
            {
                // Records nothing unless ApplyDamage reported that damage was applied.
                if (!__result || __state.Source == null || __state.Before <= 0f) return;
                RootSummons.RecordHit(__state.Source, __state.Before);
                SummonExperience.Report(__state.Source, __state.Victim, 0f);
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.RaiseSkill))]
        static class NativeEscort
        {
            /// <summary>
            /// Lets the original skill raise run for non-summons, for tames without a Blood Magic
            /// level-up skill, and when the owning local player is the summon's follow target.
            /// Non-owner clients suppress the raise. Otherwise the scaled amount is routed as an
            /// escort report when it lies in (0, 2], and the native raise is skipped.
            /// </summary>
            static bool Prefix(Character __instance, float value)
            {
                if (SummonState.All.Count == 0 || !__instance.TryGetComponent(out SummonState state) || !state.Ready) return true;
                if (!state.IsOwner) return false;
                var tameable = __instance.GetComponent<Tameable>();
                if (!tameable || tameable.m_levelUpOwnerSkill != Skills.SkillType.BloodMagic) return true;
                Player owner = Player.m_localPlayer;
                bool owned = owner && owner.GetPlayerID() == state.OwnerId;
                if (owned && state.AI.GetFollowTarget() == owner.gameObject) return true;
                float factor = value * tameable.m_levelUpFactor;
                if (factor > 0f && factor <= 2f)
                    SummonExperience.Report(state.Data, ZDOID.None, factor);
                return false;
            }
        }

        /// <summary>
        /// Passed from Prefix to Postfix; the default value has a null Source, meaning no
        /// qualifying hit.
        /// </summary>
        struct Hit { internal ZDO Source; internal ZDOID Victim; internal float Before; }
    }
}
