/*
 * When a player saddles a mount, the saddle item is serialized and kept on the mount's ZDO so it
 * can be given back to its owner after the mount dies. On death, QueueDeath turns that copy, or
 * the tameable's own saddle item, into a recovery record. The server queues it in MountRegistry
 * directly. A client writes it to a per-world outbox file and reports it to the server until
 * acknowledged. Tick resends reports and offers pending recoveries to the owner's peer, which adds
 * the item to its inventory and records receipt keys in profile custom data. It acknowledges only
 * after a profile save containing those keys succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TorviTor;

// Escrow: serialized copy in the mount ZDO, a durable command in the registry, and transfer directly into the owner's profile/inventory.
internal static class MountSaddleRecovery
{
    /// <summary>
    /// Single routed RPC for all four message kinds; every payload starts with the kind int and the
    /// world id, which Receive checks before anything else.
    /// </summary>
    private const string Rpc = "TorviTor.MountSaddle.v1";
    /// <summary>
    /// Per-view RPC on the mount, used by the client that equipped a saddle to send the serialized
    /// item to the mount's owner.
    /// </summary>
    private const string SnapshotRpc = "TorviTor.MountSaddleSnapshot.v1";
    /// <summary>
    /// Mount ZDO key set to the mount guid once a death recovery has been stored, so a repeated
    /// OnDeath does not queue it twice.
    /// </summary>
    private const string DeathKey = "torvitor_mount_death_pending";
    /// <summary>
    /// Full profile key is this prefix + world id + "_" + recovery id; appending "_notice" gives
    /// the key for the death notification.
    /// </summary>
    private const string ReceiptPrefix = "torvitor_mount_receipt_";
    /// <summary>
    /// Message kinds: client-to-server death report, server-to-client report ack, server-to-owner
    /// offer, owner-to-server delivery ack.
    /// </summary>
    private const int Report = 1;
    private const int ReportAck = 2;
    private const int Offer = 3;
    private const int DeliveryAck = 4;
    /// <summary>
    /// Last ZRoutedRpc instance seen; a different instance means a new session, and Rpc is
    /// registered on it once.
    /// </summary>
    private static ZRoutedRpc router;
    /// <summary>
    /// Client-side death reports not yet acknowledged by the server, keyed by recovery id and
    /// mirrored to OutboxPath.
    /// </summary>
    private static readonly Dictionary<string, Outbound> Outbox = new();
    /// <summary>
    /// Offers whose profile changes still wait for a successful profile save before the delivery
    /// ack is sent.
    /// </summary>
    private static readonly Dictionary<string, Receipt> AwaitingSave = new();
    /// <summary>
    /// Sender and time of the last RPC_AddSaddle per mount ZDO; ReceiveSnapshot accepts a snapshot
    /// only from that sender within 10 seconds.
    /// </summary>
    private static readonly Dictionary<ZDOID, EquipReceipt> EquipReceipts = new();
    /// <summary>
    /// Views with SnapshotRpc registered, so each view registers once and Reset can unregister them
    /// all.
    /// </summary>
    private static readonly HashSet<ZNetView> Registered = new();
    /// <summary>
    /// World whose outbox is in memory; outboxLoaded/outboxFailed apply only while this matches
    /// MountRegistry.WorldId.
    /// </summary>
    private static long outboxWorld;
    private static bool outboxLoaded, outboxFailed;
    private static double nextTick;
    /// <summary>
    /// Last offer time per recovery id; limits re-offers of one recovery to once every 12 seconds.
    /// </summary>
    private static readonly Dictionary<string, double> OfferedAt = new();

    private sealed class Outbound { internal MountRegistry.Recovery Recovery; internal string Prefab; internal long Reporter; }
    private sealed class EquipReceipt { internal long Sender; internal double At; }
    private sealed class Receipt { internal string Id; internal long Player; internal bool Delivered, Notified, Captured; internal double LastSaveAttempt; }
    /// <summary>
    /// One outbox file per world id inside the registry's storage directory.
    /// </summary>
    private static string OutboxPath => Path.Combine(MountRegistry.StorageDirectory, "outbox-" + outboxWorld + ".bin");

    /// <summary>
    /// Called repeatedly; does work at most once every 3 seconds. Resends outbox reports first,
    /// then, once the registry is ready, offers pending recoveries to their owners, with at most
    /// four of each per pass.
    /// </summary>
    internal static void Tick()
    {
        // A new router instance gets the handler registered; before one exists nothing else can
        // run.
        if (router != ZRoutedRpc.instance)
        {
            router = ZRoutedRpc.instance;
            if (router != null) router.Register<ZPackage>(Rpc, Receive);
        }
        if (!MountSettings.Enabled || router == null || MountRegistry.WorldId == 0) return;
        EnsureOutbox();
        double now = Time.realtimeSinceStartupAsDouble;
        if (now < nextTick) return;
        nextTick = now + 3;
        int sent = 0;
        // Iterates a copy because SendReport can reach Receive locally, and a ReportAck removes
        // entries from Outbox.
        foreach (Outbound outbound in new List<Outbound>(Outbox.Values))
        {
            // Only the player who reported the death resends it; with no local player every entry
            // is sent.
            if (Player.m_localPlayer && Player.m_localPlayer.GetPlayerID() != outbound.Reporter)
                continue;
            SendReport(outbound);
            if (++sent >= 4) break;
        }
        if (!MountRegistry.Ready) return;
        sent = 0;
        foreach (MountRegistry.Recovery recovery in MountRegistry.Pending)
        {
            // Recoveries both delivered and notified need no offer, though they stay in Pending
            // until the registry drops them.
            if (recovery.Delivered && recovery.Notified) continue;
            // Example: offered at t=100, a tick at t=109 skips it and the tick at t=112 offers
            // again.
            if (OfferedAt.TryGetValue(recovery.Id, out double offered) && now - offered < 12) continue;
            long peer = PeerForPlayer(recovery.OwnerId);
            // Owner not connected: the recovery waits for a later tick when the owner's peer is
            // found.
            if (peer == 0) continue;
            ZPackage package = new(); package.Write(Offer); package.Write(MountRegistry.WorldId); WriteRecovery(package, recovery);
            OfferedAt[recovery.Id] = now; Send(peer, package);
            if (++sent >= 4) break;
        }
    }

    // Reset the escrow bookkeeping.
    internal static void Reset()
    {
        // Pending equip receipts, unsaved delivery acks and offer timestamps are discarded with
        // the session; the outbox is reloaded from disk on the next EnsureOutbox.
        Outbox.Clear(); AwaitingSave.Clear(); EquipReceipts.Clear(); OfferedAt.Clear();
        foreach (ZNetView view in Registered)
            if (view) view.Unregister(SnapshotRpc);
        Registered.Clear(); outboxWorld = 0; outboxLoaded = outboxFailed = false; nextTick = 0;
    }

    internal static void Register(MountState state)
    {
        // Views already registered are skipped, so calling this from several hooks is harmless.
        if (!state || !state.View || !state.View.IsValid() || Registered.Contains(state.View)) return;
        state.View.Register<ZPackage>(SnapshotRpc, (sender, package) => ReceiveSnapshot(state, sender, package));
        Registered.Add(state.View);
    }

    internal static void Unregister(MountState state)
    {
        if (state && state.View && Registered.Remove(state.View)) state.View.Unregister(SnapshotRpc);
    }

    /// <summary>
    /// Any other mount name gives "", which never equals a saddle prefab name, so DeserializeItem
    /// with this expectation rejects everything.
    /// </summary>
    private static string SaddlePrefab(string mount) => mount == "Lox" ? "SaddleLox" : mount == "Asksvin" ? "SaddleAsksvin" : mount == "Moose" ? "SaddleMoose" : "";

    /// <summary>
    /// Serializes one unequipped copy of the item; the wire form is the drop prefab name followed
    /// by the item's own save bytes. Returns null if there is no drop prefab or the result exceeds
    /// 64 KiB, so callers must treat null as "no snapshot".
    /// </summary>
    internal static byte[] SerializeItem(ItemDrop.ItemData source, GameObject prefab = null)
    {
        if (source == null) return null;
        ItemDrop.ItemData item = source.Clone();
        item.m_stack = 1; item.m_equipped = false; if (prefab) item.m_dropPrefab = prefab;
        if (!item.m_dropPrefab) return null;
        ZPackage data = new(); item.Save(data);
        ZPackage package = new(); package.Write(item.m_dropPrefab.name); package.Write(data.GetArray());
        byte[] bytes = package.GetArray();
        return bytes.Length <= 64 * 1024 ? bytes : null;
    }

    /// <summary>
    /// Reverses SerializeItem, accepting only item versions 101 to 110 and only the three saddle
    /// prefabs, and also expectedPrefab when given. Any malformed input or read exception yields
    /// null, which callers use as their validity test.
    /// </summary>
    internal static ItemDrop.ItemData DeserializeItem(byte[] bytes, int version, string expectedPrefab = null)
    {
        // Fewer than 8 bytes can't hold a prefab name and data, so the empty array written when a
        // saddle is removed counts as no snapshot.
        if (bytes == null || bytes.Length < 8 || bytes.Length > 64 * 1024 || !ObjectDB.instance || version < 101 || version > 110) return null;
        try
        {
            ZPackage package = new(bytes); string prefabName = package.ReadString();
            if (prefabName != "SaddleLox" && prefabName != "SaddleAsksvin" && prefabName != "SaddleMoose") return null;
            if (expectedPrefab != null && prefabName != expectedPrefab) return null;
            byte[] data = package.ReadByteArray();
            if (data.Length > 64 * 1024) return null;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName); ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop) return null;
            // Starts from the prefab's item data so shared fields come from ObjectDB and only
            // per-instance state comes from the bytes.
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            // Load returns the stable hash of the prefab it read; a mismatch means the inner data
            // belongs to another item.
            if (ItemDrop.ItemData.Load(new ZPackage(data), item, version) != prefabName.GetStableHashCode()) return null;
            item.m_dropPrefab = prefab; item.m_stack = 1; item.m_equipped = false;
            return item;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Runs on the mount's owner. It stores the snapshot only if an equip receipt from the same
    /// sender exists and is under 10 seconds old, and the mount now reports a saddle.
    /// </summary>
    private static void ReceiveSnapshot(MountState state, long sender, ZPackage package)
    {
        if (!MountSettings.Enabled || !state || !state.IsOwner || package == null || package.Size() > 65560 ||
            !EquipReceipts.TryGetValue(state.Zdo.m_uid, out EquipReceipt receipt) || receipt.Sender != sender ||
            Time.realtimeSinceStartupAsDouble - receipt.At > 10 || !state.Zdo.GetBool(ZDOVars.s_haveSaddleHash)) return;
        try
        {
            int version = package.ReadInt(); byte[] bytes = package.ReadByteArray();
            // The snapshot must decode as this mount kind's saddle before it replaces what the ZDO
            // holds.
            if (DeserializeItem(bytes, version, SaddlePrefab(WolfState.PrefabName(state.gameObject))) == null) return;
            state.Zdo.Set("torvitor_mount_saddle", bytes); state.Zdo.Set("torvitor_mount_saddle_version", version);
            // Removing the receipt limits each equip to one accepted snapshot.
            EquipReceipts.Remove(state.Zdo.m_uid);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Captures the exact saddle item a player uses on an unsaddled mount and sends it to the
    /// mount's owner.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.UseItem))]
    private static class CaptureSaddle
    {
        private static void Prefix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, out byte[] __state)
        {
            __state = null;
            if (!MountSettings.Enabled || user is not Player || !__instance.m_saddleItem || item == null) return;
            MountState state = MountState.For(__instance.GetComponent<Character>());
            // Nothing is captured if the mount already has a saddle or the used item's name
            // differs from the mount's saddle item.
            if (!state || state.Zdo == null || state.Zdo.GetBool(ZDOVars.s_haveSaddleHash) ||
                item.m_shared.m_name != __instance.m_saddleItem.m_itemData.m_shared.m_name) return;
            MountSaddleRecovery.Register(state);
            // Serialized in the prefix, while the item data is still intact before UseItem acts on
            // it.
            __state = MountSaddleRecovery.SerializeItem(item, __instance.m_saddleItem.gameObject);
        }
        private static void Postfix(Tameable __instance, bool __result, byte[] __state)
        {
            // A failed UseItem or a rejected item sends nothing.
            if (!__result || __state == null) return;
            MountState state = MountState.For(__instance.GetComponent<Character>());
            if (!state || state.Zdo == null) return;
            // The version written is 110, the upper bound DeserializeItem accepts.
            ZPackage package = new(); package.Write(110); package.Write(__state);
            state.View.InvokeRPC(SnapshotRpc, package);
        }
    }

    /// <summary>
    /// On the owner, records who is adding the saddle, before the saddle flag is set, so
    /// ReceiveSnapshot can match the later snapshot to this sender.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.RPC_AddSaddle))]
    private static class Equipped
    {
        private static void Prefix(Tameable __instance, long sender)
        {
            if (!MountSettings.Enabled) return;
            MountState state = MountState.For(__instance.GetComponent<Character>());
            if (!state || !state.IsOwner || state.Zdo.GetBool(ZDOVars.s_haveSaddleHash)) return;
            MountSaddleRecovery.Register(state);
            EquipReceipts[state.Zdo.m_uid] = new EquipReceipt { Sender = sender, At = Time.realtimeSinceStartupAsDouble };
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.OnDeath))]
    private static class Death
    {
        /// <summary>
        /// Returning false skips Tameable.OnDeath, which happens only when QueueDeath has stored a
        /// recovery.
        /// </summary>
        private static bool Prefix(Tameable __instance) =>
            !MountSettings.Enabled || !__instance.m_dropSaddleOnDeath || !MountSaddleRecovery.QueueDeath(__instance);
    }

    /// <summary>
    /// Returns true when a recovery for this mount exists, either stored now or earlier. It
    /// requires an owned, bound mount with an owner id and a saddle.
    /// </summary>
    private static bool QueueDeath(Tameable tameable)
    {
        MountState state = MountState.For(tameable.GetComponent<Character>());
        if (!state || !state.IsOwner || state.OwnerId == 0 || !state.Zdo.GetBool("torvitor_mount_bound") ||
            !state.Zdo.GetBool(ZDOVars.s_haveSaddleHash)) return false;
        state.EnsureInitialized();
        // Already queued for this guid: true keeps the original death handling suppressed without
        // storing again.
        if (state.Zdo.GetString(DeathKey) == state.Guid) return true;
        byte[] bytes = state.Zdo.GetByteArray("torvitor_mount_saddle");
        int version = state.Zdo.GetInt("torvitor_mount_saddle_version", 110);
        string prefab = WolfState.PrefabName(state.gameObject);
        // With no valid stored snapshot, falls back to a fresh serialization of the tameable's
        // saddle item at version 110.
        if (DeserializeItem(bytes, version, SaddlePrefab(prefab)) == null)
        {
            if (!tameable.m_saddleItem) return false;
            bytes = SerializeItem(tameable.m_saddleItem.m_itemData, tameable.m_saddleItem.gameObject);
            version = 110;
        }
        if (bytes == null) return false;
        MountRegistry.Recovery recovery = new()
        {
            Id = state.Guid, MountGuid = state.Guid, OwnerId = state.OwnerId,
            MountName = state.Character.GetHoverName(), Item = bytes, ItemVersion = version
        };
        bool stored;
        // The server stores the record in the registry directly; the reporter id is 0 when there
        // is no local player.
        if (MountRegistry.IsServer)
            stored = MountRegistry.EnsureRecord(state.Zdo, state.Guid) &&
                     MountRegistry.QueueRecovery(recovery, prefab, Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0);
        else
        {
            EnsureOutbox();
            // A client can only escrow through a readable outbox; otherwise it returns false and
            // the original OnDeath runs.
            if (outboxFailed || !outboxLoaded || !Player.m_localPlayer) return false;
            Outbound outbound = new()
            {
                Recovery = recovery, Prefab = prefab, Reporter = Player.m_localPlayer.GetPlayerID()
            };
            Outbox[recovery.Id] = outbound;
            stored = SaveOutbox();
            // The entry stays in memory only if it was written to disk, so the file and the
            // dictionary agree.
            if (stored) SendReport(outbound); else Outbox.Remove(recovery.Id);
        }
        if (!stored) return false;
        // Marked only after storage succeeded.
        state.Zdo.Set(DeathKey, state.Guid);
        return true;
    }

    /// <summary>
    /// Report payload: kind, world id, reporter player id, mount prefab, then the recovery fields
    /// in WriteRecovery order.
    /// </summary>
    private static void SendReport(Outbound outbound)
    {
        ZPackage package = new();
        package.Write(Report); package.Write(MountRegistry.WorldId); package.Write(outbound.Reporter);
        package.Write(outbound.Prefab); WriteRecovery(package, outbound.Recovery);
        Send(MountOwnership.ServerPeer, package);
    }

    /// <summary>
    /// Dispatches by kind after checking size and world id. Acks and offers are accepted only from
    /// the server, report and delivery-ack handling only where the registry is ready, and read
    /// errors are logged and dropped.
    /// </summary>
    private static void Receive(long sender, ZPackage package)
    {
        if (!MountSettings.Enabled || package == null || package.Size() > 70_000) return;
        try
        {
            int type = package.ReadInt(); long world = package.ReadLong();
            if (world == 0 || world != MountRegistry.WorldId) return;
            if (type == Report && MountRegistry.Ready) ReceiveReport(sender, package);
            else if (type == ReportAck && MountOwnership.IsServerSender(sender))
            {
                string id = package.ReadString();
                // If the shortened outbox can't be saved, the entry is put back so it is reported
                // again.
                if (Outbox.TryGetValue(id, out Outbound outbound)) { Outbox.Remove(id); if (!SaveOutbox()) Outbox[id] = outbound; }
            }
            else if (type == Offer && MountOwnership.IsServerSender(sender)) ReceiveOffer(ReadRecovery(package));
            else if (type == DeliveryAck && MountRegistry.Ready)
            {
                string id = package.ReadString(); long player = package.ReadLong();
                bool delivered = package.ReadBool(), notified = package.ReadBool();
                // A delivery ack counts only when the sending peer's identity is the player named
                // in it.
                if (MountOwnership.TryIdentity(sender, out long actual, out _) && actual == player)
                    MountRegistry.Acknowledge(id, player, delivered, notified);
            }
        }
        catch (Exception exception) { WolfPlugin.Log?.LogWarning("Recuperación de silla rechazada: " + exception.Message); }
    }

    /// <summary>
    /// Server side: validates a client's death report against the registry, queues it, and replies
    /// with ReportAck. The reporter must be the sender's identity, and the id must be a valid guid
    /// equal to the mount guid. Owner, prefab and saddle bytes must match the registry entry.
    /// </summary>
    private static void ReceiveReport(long sender, ZPackage package)
    {
        long reporter = package.ReadLong(); string prefab = package.ReadString();
        MountRegistry.Recovery recovery = ReadRecovery(package);
        if (!MountOwnership.TryIdentity(sender, out long peerPlayer, out _) || peerPlayer != reporter ||
            !MountRegistry.ValidGuid(recovery.Id) || recovery.Id != recovery.MountGuid) return;
        MountRegistry.Entry entry = MountRegistry.GetEntry(recovery.MountGuid);
        if (entry == null || entry.OwnerId != recovery.OwnerId || entry.Prefab != prefab ||
            DeserializeItem(recovery.Item, recovery.ItemVersion, SaddlePrefab(prefab)) == null) return;

        bool stored;
        // Already queued: acks again without requeueing, so a report resent after a lost ack still
        // clears the client's outbox.
        if (MountRegistry.GetRecovery(recovery.Id) != null)
            stored = true;
        else
        {
            ZDO zdo;
            if (MountRegistry.TryResolveGuid(recovery.MountGuid, out zdo))
            {
                // If the mount ZDO still resolves, the sender must own it and its health must be
                // at or below zero; a missing health value counts as alive.
                if (zdo.GetOwner() != sender || zdo.GetFloat("health", 1) > 0f) return;
            }
            else if (!entry.Dead || entry.LastSimulationPlayer != reporter) return;
            // Delivery flags sent by the client are ignored; a new recovery starts undelivered.
            recovery.Delivered = recovery.Notified = false;
            stored = MountRegistry.QueueRecovery(recovery, prefab, reporter);
        }
        if (!stored) return;
        ZPackage ack = new(); ack.Write(ReportAck); ack.Write(MountRegistry.WorldId); ack.Write(recovery.Id); Send(sender, ack);
    }

    /// <summary>
    /// Owner side: delivers the offered saddle at most once, using a profile key and an inventory
    /// marker, and shows the death notice once. It then either acks at once or waits for a profile
    /// save.
    /// </summary>
    private static void ReceiveOffer(MountRegistry.Recovery value)
    {
        Player player = Player.m_localPlayer;
        if (!player || player.IsDead() || player.GetPlayerID() != value.OwnerId || !MountRegistry.ValidGuid(value.Id)) return;
        string profileKey = ReceiptPrefix + MountRegistry.WorldId + "_" + value.Id;
        bool delivered = player.m_customData.ContainsKey(profileKey);
        bool notified = player.m_customData.ContainsKey(profileKey + "_notice");
        bool changed = false;
        // The server already knows of delivery, so the profile only records it.
        if (value.Delivered && !delivered)
        {
            player.m_customData[profileKey] = "1"; delivered = true; changed = true;
        }
        if (!delivered && !value.Delivered)
        {
            ItemDrop.ItemData item = DeserializeItem(value.Item, value.ItemVersion);
            if (item == null) return;
            // An item carrying this key as marker means an earlier delivery whose profile key was
            // never saved; it counts as delivered instead of adding a duplicate.
            foreach (ItemDrop.ItemData current in player.GetInventory().GetAllItems())
                if (current.m_customData.TryGetValue("torvitor_recovery", out string marker) && marker == profileKey) { delivered = true; break; }
            // With a full inventory nothing is added; the notice reports the recovery as pending
            // and a later offer retries.
            if (!delivered && player.GetInventory().CanAddItem(item, 1))
            {
                item.m_customData["torvitor_recovery"] = profileKey;
                delivered = player.GetInventory().AddItem(item);
                if (delivered) player.Message(MessageHud.MessageType.Center, "$saga_saddle_recovered " + DisplayName(value) + ".");
            }
            if (delivered)
            {
                player.m_customData[profileKey] = "1"; changed = true;
            }
        }
        if (!notified && !value.Notified)
        {
            player.Message(MessageHud.MessageType.Center, DisplayName(value) + " " + (delivered || value.Delivered ? "$saga_mount_dead_recovered" : "$saga_mount_dead_pending"));
            player.m_customData[profileKey + "_notice"] = "1"; notified = true; changed = true;
        }

        // Nothing new to save: acks only where local state is ahead of the server's flags.
        if (!changed && !AwaitingSave.ContainsKey(value.Id))
        {
            if ((delivered && !value.Delivered) || (notified && !value.Notified)) SendDeliveryAck(value.Id, value.OwnerId, delivered || value.Delivered, notified || value.Notified);
            return;
        }
        // An unchanged re-offer while a save is pending does nothing for 30 seconds, then retries
        // the save.
        if (!changed && AwaitingSave.TryGetValue(value.Id, out Receipt pending) && Time.realtimeSinceStartupAsDouble - pending.LastSaveAttempt < 30) return;
        AwaitingSave[value.Id] = new Receipt
        {
            Id = value.Id, Player = value.OwnerId, Delivered = delivered || value.Delivered, Notified = notified || value.Notified,
            LastSaveAttempt = Time.realtimeSinceStartupAsDouble
        };
        // The ack is sent from ProfileSaved, after this save succeeds and its captured data holds
        // the keys.
        if (Game.instance) Game.instance.SavePlayerProfile(false, false);
    }

    [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.Save))]
    private static class Saved
    {
        private static void Postfix(PlayerProfile __instance, bool __result) =>
            MountSaddleRecovery.ProfileSaved(__instance, __result);
    }

    /// <summary>
    /// SavePlayerData copies player state into the profile; Captured records which pending receipts
    /// made it into that copy.
    /// </summary>
    [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.SavePlayerData))]
    private static class Captured
    {
        private static void Postfix(PlayerProfile __instance, Player player) =>
            MountSaddleRecovery.ProfileCaptured(__instance, player);
    }

    /// <summary>
    /// Only receipts marked Captured by the latest capture are acked and dropped; the others keep
    /// waiting for a later save.
    /// </summary>
    private static void ProfileSaved(PlayerProfile profile, bool success)
    {
        if (!success || !Game.instance || profile != Game.instance.GetPlayerProfile() || !Player.m_localPlayer) return;
        long player = Player.m_localPlayer.GetPlayerID();
        foreach (Receipt receipt in new List<Receipt>(AwaitingSave.Values))
            if (receipt.Player == player && receipt.Captured)
            {
                SendDeliveryAck(receipt.Id, receipt.Player, receipt.Delivered, receipt.Notified);
                AwaitingSave.Remove(receipt.Id);
            }
    }

    private static void SendDeliveryAck(string id, long player, bool delivered, bool notified)
    {
        ZPackage package = new();
        package.Write(DeliveryAck); package.Write(MountRegistry.WorldId); package.Write(id);
        package.Write(player); package.Write(delivered); package.Write(notified);
        Send(MountOwnership.ServerPeer, package);
    }

    /// <summary>
    /// A receipt is captured only if every key it claims is present, e.g. Delivered with no profile
    /// key leaves it false.
    /// </summary>
    private static void ProfileCaptured(PlayerProfile profile, Player player)
    {
        if (!Game.instance || profile != Game.instance.GetPlayerProfile() || player != Player.m_localPlayer) return;
        foreach (Receipt receipt in AwaitingSave.Values)
        {
            string key = ReceiptPrefix + MountRegistry.WorldId + "_" + receipt.Id;
            receipt.Captured = receipt.Player == player.GetPlayerID() &&
                              (!receipt.Delivered || player.m_customData.ContainsKey(key)) &&
                              (!receipt.Notified || player.m_customData.ContainsKey(key + "_notice"));
        }
    }

    /// <summary>
    /// On the owner, drops the stored copy of the equipped saddle instead of spawning a default
    /// one. The original SpawnSaddle is skipped only when DropItem returned an object.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.SpawnSaddle))]
    private static class PreserveRemovedSaddle
    {
        private static bool Prefix(Tameable __instance)
        {
            if (!MountSettings.Enabled) return true;
            MountState state = MountState.For(__instance.GetComponent<Character>());
            if (!state || !state.IsOwner) return true;
            ItemDrop.ItemData item = MountSaddleRecovery.DeserializeItem(
                state.Zdo.GetByteArray("torvitor_mount_saddle"),
                state.Zdo.GetInt("torvitor_mount_saddle_version", 110),
                MountSaddleRecovery.SaddlePrefab(WolfState.PrefabName(state.gameObject)));
            if (item == null) return true;
            return ItemDrop.DropItem(item, 1, state.transform.TransformPoint(__instance.m_dropSaddleOffset), Quaternion.identity) == null;
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.DropSaddle))]
    private static class Removed
    {
        /// <summary>
        /// After a successful removal, the stored copy and any pending equip receipt are cleared so
        /// the next saddle starts fresh.
        /// </summary>
        private static void Postfix(Tameable __instance, bool __result)
        {
            if (!MountSettings.Enabled || !__result) return;
            MountState state = MountState.For(__instance.GetComponent<Character>());
            if (state && state.IsOwner)
            {
                state.Zdo.Set("torvitor_mount_saddle", Array.Empty<byte>());
                MountSaddleRecovery.EquipReceipts.Remove(state.Zdo.m_uid);
            }
        }
    }

    /// <summary>
    /// Returns the peer uid for a player id, checking the local peer first for a hosting player,
    /// then connected peers; 0 means not reachable.
    /// </summary>
    private static long PeerForPlayer(long player)
    {
        if (player == 0 || !ZNet.instance) return 0;
        long self = ZNet.GetUID();
        if (MountOwnership.TryIdentity(self, out long ownPlayer, out _) && ownPlayer == player) return self;
        foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
            if (MountOwnership.TryIdentity(peer.m_uid, out long actual, out _) && actual == player) return peer.m_uid;
        return 0;
    }

    private static void Send(long peer, ZPackage package)
    {
        if (peer == 0 || router == null) return;
        // Messages to the local peer are handled directly from a fresh package built from the
        // bytes, so reading starts at the beginning.
        if (peer == ZNet.GetUID()) Receive(peer, new ZPackage(package.GetArray()));
        else router.InvokeRoutedRPC(peer, Rpc, package);
    }

    /// <summary>
    /// Field order must match ReadRecovery and the outbox entry format.
    /// </summary>
    private static void WriteRecovery(ZPackage package, MountRegistry.Recovery r)
    {
        package.Write(r.Id); package.Write(r.MountGuid); package.Write(r.MountName ?? ""); package.Write(r.OwnerId);
        package.Write(r.ItemVersion); package.Write(r.Item); package.Write(r.Delivered); package.Write(r.Notified);
    }

    private static string DisplayName(MountRegistry.Recovery recovery) =>
        string.IsNullOrWhiteSpace(recovery.MountName) ? "$saga_mount_generic" : recovery.MountName;

    private static MountRegistry.Recovery ReadRecovery(ZPackage package) => new()
    {
        Id = package.ReadString(), MountGuid = package.ReadString(), MountName = package.ReadString(), OwnerId = package.ReadLong(), ItemVersion = package.ReadInt(),
        Item = package.ReadByteArray(), Delivered = package.ReadBool(), Notified = package.ReadBool()
    };

    /// <summary>
    /// Loads the outbox once per world. A read failure sets outboxFailed and leaves the file
    /// unchanged; SaveOutbox then refuses to write, and client deaths are not escrowed until the
    /// world changes.
    /// </summary>
    private static void EnsureOutbox()
    {
        long world = MountRegistry.WorldId;
        if ((outboxLoaded && outboxWorld == world) || (outboxFailed && outboxWorld == world) || world == 0) return;
        Outbox.Clear(); outboxWorld = world; outboxFailed = false;
        try
        {
            if (File.Exists(OutboxPath))
            {
                long length = new FileInfo(OutboxPath).Length; if (length > 16 * 1024 * 1024) throw new InvalidDataException("Buzón demasiado grande.");
                using BinaryReader reader = new(File.OpenRead(OutboxPath));
                // File format: int 1, world id, entry count, then per entry reporter id, prefab
                // string, length and WriteRecovery bytes.
                if (reader.ReadInt32() != 1 || reader.ReadInt64() != world) throw new InvalidDataException("Buzón de otro mundo.");
                int count = reader.ReadInt32(); if (count < 0 || count > 10000) throw new InvalidDataException("Buzón inválido.");
                for (int i = 0; i < count; i++)
                {
                    long reporter = reader.ReadInt64(); string prefab = reader.ReadString();
                    // An entry length outside 1 to 65,600 bytes aborts the whole load rather than
                    // skipping the entry.
                    int size = reader.ReadInt32(); if (size < 1 || size > 65_600) throw new InvalidDataException("Entrada inválida.");
                    byte[] data = reader.ReadBytes(size); if (data.Length != size) throw new InvalidDataException("Buzón incompleto.");
                    MountRegistry.Recovery recovery = ReadRecovery(new ZPackage(data));
                    if (!MountRegistry.ValidGuid(recovery.Id)) throw new InvalidDataException("Identidad inválida.");
                    Outbox.Add(recovery.Id, new Outbound { Reporter = reporter, Prefab = prefab, Recovery = recovery });
                }
            }
            outboxLoaded = true;
        }
        catch (Exception exception) { outboxFailed = true; WolfPlugin.Log?.LogError("No se pudo leer el buzón de sillas; se conserva sin sobrescribir. " + exception); }
    }

    /// <summary>
    /// Rewrites the whole outbox for the loaded world; returns false if it is not loaded, its read
    /// failed, or writing throws.
    /// </summary>
    private static bool SaveOutbox()
    {
        if (!outboxLoaded || outboxFailed || outboxWorld == 0) return false;
        try
        {
            using MemoryStream stream = new();
            // leaveOpen keeps the stream usable after the writer is disposed, which flushes it
            // before ToArray.
            using (BinaryWriter writer = new(stream, System.Text.Encoding.UTF8, true))
            {
                writer.Write(1); writer.Write(outboxWorld); writer.Write(Outbox.Count);
                foreach (Outbound outbound in Outbox.Values)
                {
                    writer.Write(outbound.Reporter); writer.Write(outbound.Prefab);
                    ZPackage package = new(); WriteRecovery(package, outbound.Recovery); byte[] bytes = package.GetArray();
                    writer.Write(bytes.Length); writer.Write(bytes);
                }
            }
            MountRegistry.AtomicWrite(OutboxPath, stream.ToArray()); return true;
        }
        catch (Exception exception) { WolfPlugin.Log?.LogError("No se pudo guardar la devolución de silla. " + exception); return false; }
    }

    [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
    private static class NativeDestroyed
    {
        /// <summary>
        /// Before the game handles a destroyed ZDO, passes it to the registry; the lookup yields
        /// null if the manager or ZDO is missing.
        /// </summary>
        private static void Prefix(ZDOID uid)
        {
            if (MountSettings.Enabled) MountRegistry.RecordDestroyed(ZDOMan.instance?.GetZDO(uid));
        }
    }
}
