/*
 * Three static helpers for the game's networking and AI timers. WolfAiClockNetwork has each client
 * ask the server peer for the host's AI clock every five local seconds until it accepts a reply,
 * while a host is ready as soon as its ZNet wakes. WolfAiTimers copies each object's deadlines
 * onto ".real" keys on that clock, deriving them from world-time values only once per object.
 * WolfBlessingProgress reads boss global keys into a bitmask and treats the first snapshot as a
 * baseline that is never announced. On the server it sends a routed notice when a new boss key
 * raises companion health or armor, and each client announces each boss once; its static state is
 * cleared whenever the ZNet or ZoneSystem instance changes.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Reflection.Emit;
using UnityEngine;

namespace TorviTor
{
    /// <summary>
    /// Hands the host's real-time AI clock to connecting clients.
    /// </summary>
    internal static class WolfAiClockNetwork
    {
        /// <summary>
        /// The server registers Request and clients register Reply, so both sides must use these
        /// exact strings.
        /// </summary>
        private const string Request = "SagaCompanions.WolfClock.Request";
        private const string Reply = "SagaCompanions.WolfClock.Reply";
        /// <summary>
        /// Starting at -10 lets the first Tick send at once: with now at 0, 0 &lt; -10 + 5 is
        /// false, so the request goes out.
        /// </summary>
        private static double lastRequest = -10.0;
        /// <summary>
        /// Once true, Tick and AcceptTime both return early, so a client stops asking after one
        /// accepted reply.
        /// </summary>
        internal static bool Ready { get; private set; }

        /// <summary>
        /// Sends at most one request per five seconds of local elapsed time, for example at 12.0
        /// and then no earlier than 17.0. It stays silent until a ready server peer exists.
        /// </summary>
        internal static void Tick()
        {
            if (Ready || !ZNet.instance) return;
            var now = Core.WolfAiClock.LocalElapsed;
            if (now < lastRequest + 5.0) return;
            var peer = ZNet.instance.GetServerPeer();
            if (peer == null || !peer.IsReady()) return;
            // The send time is both stored and sent as the payload, so the host can echo it and
            // AcceptTime can match it against lastRequest.
            lastRequest = now;
            peer.m_rpc.Invoke(Request, now);
        }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class Session
        {
            private static void Postfix(ZNet __instance)
            {
                // Each new ZNet starts a new session: a server is ready immediately and starts the
                // host clock, while a client must wait for a reply.
                Ready = __instance.IsServer();
                if (Ready) Core.WolfAiClock.BeginHostSession();
                lastRequest = -10.0;
            }
        }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class RegisterClock
        {
            private static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                // Each connection registers only the half it needs, requests on the server and
                // replies on the client.
                if (__instance.IsServer())
                    peer.m_rpc.Register<double>(Request, SendTime);
                else
                    peer.m_rpc.Register<double, double>(Reply, AcceptTime);
            }
        }

        private static void SendTime(ZRpc connection, double request)
        {
            // The host answers only while it is ready and still the server, echoing the request
            // time beside its current clock.
            if (Ready && ZNet.instance && ZNet.instance.IsServer())
                connection.Invoke(Reply, request, Core.WolfAiClock.Now);
        }

        private static void AcceptTime(ZRpc connection, double request, double hostReply)
        {
            // A reply is dropped if the client is already ready, it did not come from the server
            // RPC, or the echoed time is negative or later than the last request sent. It is also
            // dropped if the host time is not positive and finite. The negated comparisons also
            // reject a NaN request, and a reply to an older request still passes.
            if (Ready || !ZNet.instance || ZNet.instance.IsServer() ||
                connection != ZNet.instance.GetServerRPC() || !(request >= 0.0) ||
                !(request <= lastRequest) || hostReply <= 0.0 ||
                double.IsInfinity(hostReply) || double.IsNaN(hostReply)) return;
            // The host time goes in with the echoed send time and the current local time, the two
            // local instants that bound the round trip.
            Core.WolfAiClock.UseHostTime(hostReply, request,
                Core.WolfAiClock.LocalElapsed);
            Ready = true;
        }
    }

    /// <summary>
    /// Moves AI deadlines that were stored against world time onto the
    /// real-time clock the first time an owner prepares them.
    /// </summary>
    internal static class WolfAiTimers
    {
        /// <summary>
        /// Suffix for the real-clock copy of each key, stored as whole milliseconds.
        /// </summary>
        internal const string Real = ".real";
        /// <summary>
        /// Per-object flag. Until it is set, the object counts as legacy and any missing real key
        /// is derived from its world-time value.
        /// </summary>
        private const string Migrated = "torvitor.ai.real-timers";
        /// <summary>
        /// Limit for the block timer, whose duration is fixed here rather than taken from Settings.
        /// </summary>
        internal const double BlockSeconds = 30.0;

        internal static void PrepareOwner(ZDO data)
        {
            // Both clocks are read once, so every timer on the object is converted against the
            // same instants.
            var legacy = !data.GetBool(Migrated);
            var realNow = Core.WolfAiClock.Now;
            var worldNow = WolfState.Now;
            void Restore(string key, double limit)
            {
                var realKey = key + Real;
                // long.MinValue marks a real key that is absent.
                long stored = data.GetLong(realKey, long.MinValue);
                // A legacy object without a real key migrates its world-time millisecond value.
                // Otherwise the stored real value, converted to seconds, goes to RestoreDeadline
                // with the same limit.
                double deadline = stored == long.MinValue && legacy ?
                    Core.WolfAiClock.MigrateDeadline(
                        data.GetLong(key) / 1000.0, worldNow, realNow, limit) :
                    Core.WolfAiClock.RestoreDeadline(
                        stored / 1000.0, realNow, limit);
                // Rounded to milliseconds, so 123.4567 seconds becomes 123457.
                long canonical = (long)Math.Round(deadline * 1000.0);
                // Writes only on a change, and only if the new deadline or the old stored value is
                // positive. An absent or expired timer that stays at zero or below is never
                // written.
                if (canonical != stored &&
                    (deadline > 0.0 || stored > 0L)) data.Set(realKey, canonical);
            }
            // Each key is paired with the longest duration its deadline may use.
            Restore("torvitor_no_aggro", Settings.OrderSuppressionSeconds);
            Restore("torvitor_manual_until", Settings.AttackOrderSeconds);
            Restore("torvitor.return.cooldown", Settings.ReturnCooldownSeconds);
            Restore("torvitor.rescue.cooldown",
                Settings.RescueMaxRetrySeconds);
            Restore("torvitor.combat.alert-until", Settings.AlertSeconds);
            Restore("torvitor.alert.until", Settings.AlertSeconds);
            Restore("torvitor.combat.block.until", BlockSeconds);
            // Set after all seven keys are written, so later calls restore from the real keys
            // only.
            if (legacy) data.Set(Migrated, true);
        }
    }

    /// <summary>
    /// Tracks world boss progress and notifies clients over a routed RPC
    /// when a newly defeated boss strengthens the companions.
    /// </summary>
    internal static class WolfBlessingProgress
    {
        /// <summary>
        /// Array order fixes the bit index: the first key is bit 0, which CountMask requires before
        /// it counts anything.
        /// </summary>
        internal static readonly string[] BossKeys = {
            "defeated_dragon", "defeated_goblinking", "defeated_queen",
            "defeated_fader", "defeated_frozenking"
        };

        /// <summary>
        /// Routed RPC carrying the index of the newly defeated boss.
        /// </summary>
        private const string NoticeRpc = "TorviTor.FenrirBlessing.v1";
        internal const string FinalBossKey = "defeated_frozenking";
        /// <summary>
        /// Cached instances; state tied to them is cleared when the live instances differ.
        /// </summary>
        private static ZNet network;
        private static ZoneSystem zone;
        private static ZRoutedRpc registeredRouter;
        private static bool subscribed;
        /// <summary>
        /// worldReady is set on the server at ZNet.Start and on a client when global keys arrive
        /// from the server. configurationReady matters only on clients. baselineSeeded marks that
        /// the first snapshot has been recorded as already announced.
        /// </summary>
        private static bool worldReady, configurationReady, baselineSeeded;
        private static int bossMask, announcedMask, bossCount;
        /// <summary>
        /// Realtime value before which Tick skips refreshing.
        /// </summary>
        private static float nextRefresh;

        /// <summary>
        /// Both values read as zero until world and configuration are ready.
        /// </summary>
        internal static int BossCount { get { return Ready ? bossCount : 0; } }
        internal static int BossMask { get { return Ready ? bossMask : 0; } }

        internal static bool WorldReady
        {
            get { EnsureContext(); return network && zone && worldReady; }
        }
        internal static bool ConfigurationReady
        {
            // A server always counts as configured, and a client only after its initial
            // synchronization.
            get { EnsureContext(); return network && (network.IsServer() || configurationReady); }
        }
        internal static bool Ready { get { return WorldReady && ConfigurationReady; } }
        internal static string Diagnostics
        {
            get
            {
                // The raw mask is printed even before Ready, unlike the count.
                return string.Format(
                    "worldReady={0} configReady={1} bosses={2}/5 mask={3}",
                    WorldReady, ConfigurationReady, BossCount, bossMask);
            }
        }

        internal static void Initialize()
        {
            // Guard so repeated calls subscribe only once.
            if (subscribed) return;
            Jotunn.Managers.SynchronizationManager.OnConfigurationSynchronized +=
                ConfigurationSynchronized;
            subscribed = true;
        }

        internal static void Shutdown()
        {
            if (subscribed)
                Jotunn.Managers.SynchronizationManager.OnConfigurationSynchronized -=
                    ConfigurationSynchronized;
            subscribed = false;
            Reset();
        }

        /// <summary>
        /// Instances and router are checked every tick, but the keys are reread at most twice per
        /// second.
        /// </summary>
        internal static void Tick()
        {
            EnsureContext();
            EnsureRouter();
            if (!WorldReady) return;
            if (Time.realtimeSinceStartup < nextRefresh) return;
            nextRefresh = Time.realtimeSinceStartup + 0.5f;
            Refresh();
        }

        internal static void Reset()
        {
            network = null;
            zone = null;
            worldReady = configurationReady = baselineSeeded = false;
            bossCount = announcedMask = bossMask = 0;
            nextRefresh = 0f;
        }

        /// <summary>
        /// A new ZNet wipes all state. A replaced ZoneSystem clears only world-derived state and
        /// keeps configurationReady.
        /// </summary>
        private static void EnsureContext()
        {
            var currentNetwork = ZNet.instance;
            if (network != currentNetwork)
            {
                Reset();
                network = currentNetwork;
            }
            var currentZone = ZoneSystem.instance;
            // Clears only when a previous zone existed, so the first assignment from null keeps
            // state.
            if (zone && zone != currentZone)
            {
                worldReady = baselineSeeded = false;
                bossCount = announcedMask = bossMask = 0;
            }
            zone = currentZone;
        }

        private static void EnsureRouter()
        {
            var current = ZRoutedRpc.instance;
            // Registers the receiver once per router instance, and again whenever the router is
            // replaced.
            if (current == registeredRouter) return;
            registeredRouter = current;
            if (current != null) current.Register<int>(NoticeRpc, ReceiveNotice);
        }

        /// <summary>
        /// For example, keys 0 and 2 present give binary 101, which is 5. A null lookup gives 0,
        /// and empty keys are skipped.
        /// </summary>
        internal static int ReadMask(Func<string, bool> hasKey)
        {
            if (hasKey == null) return 0;
            int mask = 0;
            for (int i = 0; i < BossKeys.Length; i++)
                if (BossKeys[i].Length > 0 && hasKey(BossKeys[i])) mask |= 1 << i;
            return mask;
        }

        /// <summary>
        /// Counts the defeated bosses in the mask; nothing counts until the
        /// first boss is defeated.
        /// </summary>
        internal static int CountMask(int mask)
        {
            // Mask 5 counts 2, while mask 6 counts 0 because bit 0 is clear.
            if ((mask & 1) == 0) return 0;
            int count = 0;
            for (int i = 0; i < BossKeys.Length; i++)
                if ((mask & (1 << i)) != 0) count++;
            return count;
        }

        internal static int CountBosses(Func<string, bool> hasKey)
        {
            return CountMask(ReadMask(hasKey));
        }

        /// <summary>
        /// True when the boss at the index is newly defeated and raises the
        /// counted total.
        /// </summary>
        internal static bool IsNewBlessing(int before, int after, int index)
        {
            // before 1, after 3, index 1 gives true, since the count rises from 1 to 2. before 0,
            // after 2, index 1 gives false, since both counts are 0.
            return index >= 0 && index < BossKeys.Length &&
                (before & (1 << index)) == 0 && (after & (1 << index)) != 0 &&
                CountMask(after) > CountMask(before);
        }

        private static void Refresh()
        {
            if (!zone || !worldReady) return;
            bossMask = ReadMask(key => zone.GetGlobalKey(key));
            bossCount = CountMask(bossMask);
            if (!baselineSeeded)
            {
                // The first authoritative/received snapshot is existing state,
                // even when it arrives after the joining player is instantiated.
                announcedMask = bossMask;
                baselineSeeded = true;
            }
        }

        private static void ConfigurationSynchronized(
            object sender, Jotunn.Utils.ConfigurationSynchronizationEventArgs args)
        {
            EnsureContext();
            // Only the initial synchronization of this plugin's configuration
            // marks a client's configuration as ready.
            if (!network || network.IsServer() || args == null ||
                !args.InitialSynchronization || args.UpdatedPluginGUIDs == null ||
                !args.UpdatedPluginGUIDs.Contains("local.valheim.torvitor")) return;
            // Refreshes at once so BossCount is correct without waiting for the next Tick.
            configurationReady = true;
            Refresh();
        }

        private static bool FromServer(long sender)
        {
            if (!network) return false;
            // On the server, a routed notice it sent itself carries its own UID, and that is the
            // only sender accepted.
            if (network.IsServer()) return sender == ZNet.GetUID();
            var peer = network.GetServerPeer();
            return peer != null && sender == peer.m_uid;
        }

        private static void ReceiveNotice(long sender, int index)
        {
            EnsureContext();
            if (!Ready || !FromServer(sender) || index < 0 ||
                index >= BossKeys.Length) return;
            Refresh();
            int bit = 1 << index;
            // Each bit is announced once, and only if the boss is defeated locally. Bosses inside
            // the baseline snapshot are never announced.
            if (!Settings.Enabled || (bossMask & bit) == 0 ||
                (announcedMask & bit) != 0) return;
            announcedMask |= bit;
            WolfPlugin.Log?.LogInfo(string.Format(
                "TORVITOR_BLESSING key={0} bosses={1} source=server",
                BossKeys[index], bossCount));
            if (Settings.ShowBlessingMessage && Player.m_localPlayer)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    "$saga_blessing");
        }

        [HarmonyPatch(typeof(ZNet), "Start")]
        private static class WorldLoaded
        {
            private static void Postfix(ZNet __instance)
            {
                EnsureContext();
                EnsureRouter();
                // Only the server becomes world-ready here; clients wait for the server's key
                // list.
                if (__instance != network || !__instance.IsServer()) return;
                worldReady = true;
                Refresh();
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "RPC_GlobalKeys")]
        private static class WorldKeysReceived
        {
            private static void Postfix(ZoneSystem __instance, long sender)
            {
                EnsureContext();
                EnsureRouter();
                // Client side only, and only for a key list sent by the server peer.
                if (__instance != zone || !network || network.IsServer() ||
                    !FromServer(sender)) return;
                worldReady = true;
                Refresh();
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "RPC_SetGlobalKey")]
        private static class NewWorldKey
        {
            private static void Prefix(ZoneSystem __instance, out int __state)
            {
                // Captures the mask before the key is applied and hands it to Postfix through
                // __state.
                __state = ReadMask(key => __instance.GetGlobalKey(key));
            }

            private static void Postfix(ZoneSystem __instance, string name, int __state)
            {
                EnsureContext();
                EnsureRouter();
                if (!Ready || !network.IsServer() || __instance != zone ||
                    registeredRouter == null) return;
                // Normalizes the name to match the list; an unknown name gives -1.
                int index = Array.IndexOf(BossKeys,
                    name?.Trim().ToLowerInvariant());
                Refresh();
                // After Refresh, it continues only if the bit is set now and was clear before the
                // call.
                if (!Settings.Enabled || index < 0 || (bossMask & (1 << index)) == 0 ||
                    (__state & (1 << index)) != 0) return;
                // Notify clients only when the newly defeated boss changes
                // companion health or armor.
                bool changedHealth = Settings.HealthScalingEnabled &&
                    Settings.HealthPerBossPercent > 0f &&
                    IsNewBlessing(__state, bossMask, index);
                bool changedArmor = TamedArmor.GainsBossArmor(__state, bossMask);
                if (!changedHealth && !changedArmor) return;
                // Target 0L is the routed-RPC address for every peer, so the host and all clients
                // run ReceiveNotice.
                registeredRouter.InvokeRoutedRPC(0L, NoticeRpc, index);
            }
        }
    }
}
