/*
 * Keeps a server-side registry, one per world, of mounts keyed by a GUID string stored on each
 * mount's ZDO. It records owner, prefab, last simulating player and death for each mount, the last
 * mount each player rode, and queued recoveries. Tick must be called regularly: EnsureContext
 * reloads state whenever the ZNet instance or world id changes, then a throttled incremental scan
 * maps GUIDs to live ZDO ids. Each change is made in memory first, then Save writes the whole
 * state to one per-world binary file, and the change is rolled back if writing fails. If Load
 * fails, the registry is marked faulted and every change is blocked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TorviTor;

internal static class MountRegistry
{
    /// <summary>
    /// Persisted record for one mount GUID. OwnerId 0 means unowned, and CommitRidden lets any
    /// player claim such an entry. An entry marked Dead can be neither claimed nor released.
    /// </summary>
    internal sealed class Entry
    {
        internal string Guid;
        internal string Prefab;
        internal long OwnerId;
        internal long LastSimulationPlayer;
        internal bool Dead;
    }

    /// <summary>
    /// Persisted record added through QueueRecovery. Item always holds 1 to 65536 bytes, checked
    /// both on queue and on load. Delivered and Notified only ever change from false to true.
    /// </summary>
    internal sealed class Recovery
    {
        internal string Id;
        internal string MountGuid;
        internal string MountName;
        internal long OwnerId;
        internal byte[] Item;
        internal int ItemVersion;
        internal bool Delivered;
        internal bool Notified;
    }

    private static readonly Dictionary<string, Entry> Entries = new();
    /// <summary>
    /// Maps a player id to the GUID they last committed as ridden. TryGetLast also requires the
    /// entry's OwnerId to equal that player.
    /// </summary>
    private static readonly Dictionary<long, string> Last = new();
    /// <summary>
    /// Maps a GUID to the ZDO id currently carrying it. It lives only in memory, is rebuilt by
    /// scans and ObserveIdentity, and is never saved.
    /// </summary>
    private static readonly Dictionary<string, ZDOID> Index = new();
    /// <summary>
    /// GUIDs seen on two different existing ZDOs. They stay here until Shutdown, so TryResolveGuid
    /// and ObserveIdentity refuse them for the rest of the session.
    /// </summary>
    private static readonly HashSet<string> Ambiguous = new();
    private static readonly Dictionary<string, Recovery> Recoveries = new();
    /// <summary>
    /// Buffer reused for each scan batch, cleared before every call.
    /// </summary>
    private static readonly List<ZDO> Scan = new();
    private static readonly string[] Prefabs = ["Lox", "Asksvin", "Moose"];
    private static ZNet network;
    private static long world;
    private static bool loaded;
    private static bool faulted;
    /// <summary>
    /// Cursor inside the prefab currently being scanned; the iterative ZDOMan call advances it.
    /// </summary>
    private static int scanIndex;
    private static int scanPrefab;
    /// <summary>
    /// Number of full sweeps over all three prefabs. TryGetLast uses 0 to tell "still searching"
    /// apart from "missing from the world".
    /// </summary>
    private static int completedPasses;
    private static double nextScan;

    internal static long WorldId => world;
    internal static bool IsServer => ZNet.instance && ZNet.instance.IsServer();
    /// <summary>
    /// Every mutating call requires this. A faulted load keeps it false until the ZNet instance or
    /// world id changes.
    /// </summary>
    internal static bool Ready => loaded && !faulted && IsServer && world != 0;
    internal static IEnumerable<Recovery> Pending => Recoveries.Values;

    internal static string StorageDirectory =>
        Path.Combine(Paths.ConfigPath, "TorviTor", "mounts");

    /// <summary>
    /// Each call refreshes the context first, so the ownership and recovery ticks see the current
    /// world. At most every 0.25 s, one batch of the current prefab is indexed. When that prefab
    /// finishes, scanning moves to the next one. After Moose, the sweep wraps to Lox, increments
    /// completedPasses and waits 60 s.
    /// </summary>
    internal static void Tick()
    {
        EnsureContext();
        MountOwnership.Tick();
        MountSaddleRecovery.Tick();
        if (!MountSettings.Enabled || !Ready || ZDOMan.instance == null ||
            Time.realtimeSinceStartupAsDouble < nextScan)
            return;

        nextScan = Time.realtimeSinceStartupAsDouble + 0.25;
        Scan.Clear();
        bool complete = ZDOMan.instance.GetAllZDOsWithPrefabIterative(Prefabs[scanPrefab], Scan, ref scanIndex);
        foreach (ZDO zdo in Scan) RegisterZdo(zdo);
        // An unfinished batch keeps scanIndex, so the next tick resumes where this one stopped.
        if (!complete) return;

        scanIndex = 0;
        if (++scanPrefab == Prefabs.Length)
        {
            scanPrefab = 0;
            ++completedPasses;
            nextScan = Time.realtimeSinceStartupAsDouble + 60;
        }
    }

    /// <summary>
    /// Returns early when the instance and world are unchanged and either loading already happened
    /// or failed, or there is nothing to load (a client, or world id 0). Otherwise Shutdown wipes
    /// everything before the new context is stored and loaded.
    /// </summary>
    private static void EnsureContext()
    {
        var context = ZNet.instance;
        long id = context ? context.GetWorldUID() : 0;
        if (network == context && world == id && (loaded || faulted || !IsServer || id == 0))
            return;
        Shutdown();
        network = context;
        world = id;
        if (!context || world == 0 || !context.IsServer()) return;
        try
        {
            // loaded is set only after Load returns. On an exception, any partially loaded data
            // stays in memory, but Ready remains false, so Save never overwrites the file.
            Load();
            loaded = true;
        }
        catch (Exception exception)
        {
            faulted = true;
            WolfPlugin.Log?.LogError(
                "No se pudo leer el registro de monturas; se bloquean cambios " +
                "para conservarlo. " + exception);
        }
    }

    /// <summary>
    /// Also resets the ownership and recovery components and the scan cursors, so a new world
    /// starts scanning from its first prefab.
    /// </summary>
    internal static void Shutdown()
    {
        MountOwnership.Reset();
        MountSaddleRecovery.Reset();
        Entries.Clear(); Last.Clear(); Index.Clear(); Ambiguous.Clear();
        Recoveries.Clear(); Scan.Clear();
        network = null; world = 0; loaded = faulted = false;
        completedPasses = scanPrefab = scanIndex = 0; nextScan = 0;
    }

    internal static void Register(MountState state)
    {
        if (state && state.Zdo != null) RegisterZdo(state.Zdo);
    }

    /// <summary>
    /// Ignores ZDOs without a valid GUID. If a different ZDO that still exists already holds this
    /// GUID, the GUID is marked ambiguous and the old mapping is kept. LastSimulationPlayer is
    /// updated only in memory and reaches disk with the next Save.
    /// </summary>
    private static void RegisterZdo(ZDO zdo)
    {
        if (!MountState.IsSupportedZdo(zdo)) return;
        string guid = zdo.GetString("torvitor_mount_guid", "");
        if (!ValidGuid(guid)) return;
        if (Index.TryGetValue(guid, out ZDOID existing) && existing != zdo.m_uid &&
            ZDOMan.instance?.GetZDO(existing) != null)
        {
            Ambiguous.Add(guid);
            return;
        }

        Index[guid] = zdo.m_uid;
        if (Ready && Entries.TryGetValue(guid, out Entry entry) &&
            MountOwnership.TryIdentity(
                zdo.GetOwner(), out long simulationPlayer, out _))
            entry.LastSimulationPlayer = simulationPlayer;
    }

    /// <summary>
    /// The "N" format accepts only 32 hex digits with no hyphens, so an empty or hyphenated string
    /// is rejected.
    /// </summary>
    internal static bool ValidGuid(string guid) => Guid.TryParseExact(guid, "N", out _);
    internal static Entry GetEntry(string guid) =>
        guid != null && Entries.TryGetValue(guid, out Entry entry) ? entry : null;

    /// <summary>
    /// The registry owner takes precedence. The ZDO's own owner value is used only for mounts with
    /// no entry, so a released entry yields 0 even if the ZDO still stores an owner.
    /// </summary>
    internal static long OwnerOf(ZDO zdo)
    {
        if (zdo == null) return 0;
        Entry entry = GetEntry(zdo.GetString("torvitor_mount_guid", ""));
        return entry == null ? zdo.GetLong("torvitor_mount_owner", 0) : entry.OwnerId;
    }

    /// <summary>
    /// Index can be stale, so the resolved ZDO must still exist, be a supported mount and carry the
    /// same GUID.
    /// </summary>
    internal static bool TryResolveGuid(string guid, out ZDO zdo)
    {
        zdo = null;
        if (!ValidGuid(guid) || Ambiguous.Contains(guid) || ZDOMan.instance == null ||
            !Index.TryGetValue(guid, out ZDOID id)) return false;
        ZDO candidate = ZDOMan.instance.GetZDO(id);
        if (!MountState.IsSupportedZdo(candidate) ||
            candidate.GetString("torvitor_mount_guid", "") != guid)
            return false;
        zdo = candidate;
        return true;
    }

    /// <summary>
    /// reason is a localization key and is empty on success. The checks run in order: registry
    /// ready, player has a last mount, player still owns it, mount alive, ZDO found, mount tamed
    /// and saddled.
    /// </summary>
    internal static bool TryGetLast(long player, out ZDO zdo, out string reason)
    {
        zdo = null;
        reason = "$saga_mount_unregistered";
        if (!Ready) { reason = "$saga_mount_register_wait"; return false; }
        if (!Last.TryGetValue(player, out string guid)) return false;
        Entry entry = GetEntry(guid);
        if (entry == null || entry.OwnerId != player) { reason = "$saga_mount_unbound"; return false; }
        if (entry.Dead) { reason = "$saga_mount_dead"; return false; }
        if (!TryResolveGuid(guid, out zdo))
        {
            reason = completedPasses == 0 ? "$saga_mount_search" : "$saga_mount_missing_world";
            return false;
        }
        if (!zdo.GetBool(ZDOVars.s_tamed, false) ||
            !zdo.GetBool(ZDOVars.s_haveSaddleHash, false))
        {
            zdo = null;
            reason = "$saga_mount_last_needs_saddle";
            return false;
        }
        reason = "";
        return true;
    }

    /// <summary>
    /// Binds the GUID to this ZDO in Index without saving. A ZDO with no GUID yet is accepted, but
    /// one carrying a different GUID is refused. The bind is also refused if another existing ZDO
    /// already holds the GUID.
    /// </summary>
    internal static bool ObserveIdentity(ZDO zdo, string guid)
    {
        if (!Ready || !MountState.IsSupportedZdo(zdo) || !ValidGuid(guid) ||
            Ambiguous.Contains(guid)) return false;
        string existingGuid = zdo.GetString("torvitor_mount_guid", "");
        if (existingGuid.Length > 0 && existingGuid != guid) return false;
        if (Index.TryGetValue(guid, out ZDOID existing) && existing != zdo.m_uid &&
            ZDOMan.instance.GetZDO(existing) != null) return false;
        Index[guid] = zdo.m_uid;
        return true;
    }

    /// <summary>
    /// Creates an entry only if none exists, with the owner copied from the ZDO. If Save fails, the
    /// entry is removed again.
    /// </summary>
    internal static bool EnsureRecord(ZDO zdo, string guid)
    {
        if (!ObserveIdentity(zdo, guid)) return false;
        if (Entries.ContainsKey(guid)) return true;
        // Any prefab hash other than Lox or Asksvin is recorded as Moose.
        string prefab = zdo.GetPrefab() == "Lox".GetStableHashCode() ? "Lox" :
            zdo.GetPrefab() == "Asksvin".GetStableHashCode() ? "Asksvin" : "Moose";
        Entries[guid] = new Entry
        {
            Guid = guid, Prefab = prefab, OwnerId = zdo.GetLong("torvitor_mount_owner", 0)
        };
        if (Save()) return true;
        Entries.Remove(guid);
        return false;
    }

    /// <summary>
    /// Refuses dead mounts and mounts owned by another player. If the player already owns this
    /// mount and it is their last mount, it returns true without saving. Otherwise the entry is
    /// replaced and Last is repointed, and both are restored exactly if Save fails.
    /// </summary>
    internal static bool CommitRidden(ZDO zdo, string guid, long player)
    {
        if (!Ready || player == 0 || !ObserveIdentity(zdo, guid)) return false;

        Entry previous = GetEntry(guid);
        if (previous != null &&
            (previous.Dead || (previous.OwnerId != 0 && previous.OwnerId != player)))
            return false;

        if (previous != null && previous.OwnerId == player &&
            Last.TryGetValue(player, out string previousLast) && previousLast == guid)
            return true;

        string prefab = zdo.GetPrefab() == "Lox".GetStableHashCode() ? "Lox" :
            zdo.GetPrefab() == "Asksvin".GetStableHashCode() ? "Asksvin" : "Moose";
        Entry next = new()
        {
            Guid = guid,
            Prefab = prefab,
            OwnerId = player,
            LastSimulationPlayer = player
        };
        Entries[guid] = next;
        // The player's previous Last value is kept so it can be restored on rollback. The entry
        // that pointed there keeps its owner.
        bool hadLast = Last.TryGetValue(player, out string oldLast);
        Last[player] = guid;

        if (Save()) return true;
        if (previous == null) Entries.Remove(guid);
        else Entries[guid] = previous;
        if (hadLast) Last[player] = oldLast;
        else Last.Remove(player);
        return false;
    }

    /// <summary>
    /// Acts only when the player is controlling this mount's saddle, then hands over to
    /// MountOwnership.ConfirmRidden.
    /// </summary>
    internal static void RegisterRidden(Character mount, Player player)
    {
        if (!mount || !player) return;
        MountState state = MountState.For(mount);
        if (!state || !state.Ready ||
            player.GetDoodadController() != state.Tameable.m_saddle)
            return;
        MountOwnership.ConfirmRidden(state, player);
    }

    /// <summary>
    /// Only the living owner can release. OwnerId returns to the player if Save fails.
    /// </summary>
    internal static bool Release(string guid, long player)
    {
        Entry entry = GetEntry(guid);
        if (!Ready || entry == null || entry.OwnerId != player || entry.Dead) return false;
        entry.OwnerId = 0;
        if (Save()) return true;
        entry.OwnerId = player;
        return false;
    }

    /// <summary>
    /// Validates everything before touching state. A repeated Id, or any pending recovery for the
    /// same mount, returns true without changes. Otherwise the entry must match both owner and
    /// prefab; it is then marked dead and the recovery is stored, and both are undone if Save
    /// fails.
    /// </summary>
    internal static bool QueueRecovery(Recovery recovery, string prefab, long simulationPlayer)
    {
        if (!Ready || recovery == null ||
            !ValidGuid(recovery.Id) || !ValidGuid(recovery.MountGuid) ||
            recovery.OwnerId == 0 || recovery.Item == null ||
            recovery.Item.Length == 0 || recovery.Item.Length > 65536)
            return false;
        if (Recoveries.ContainsKey(recovery.Id)) return true;
        foreach (Recovery pending in Recoveries.Values)
            if (pending.MountGuid == recovery.MountGuid) return true;

        Entry entry = GetEntry(recovery.MountGuid);
        if (entry == null || entry.OwnerId != recovery.OwnerId || entry.Prefab != prefab ||
            !MountState.SupportedPrefab(prefab)) return false;
        bool wasDead = entry.Dead;
        entry.Dead = true;
        entry.LastSimulationPlayer = simulationPlayer;
        Recoveries[recovery.Id] = recovery;
        if (Save()) return true;
        Recoveries.Remove(recovery.Id);
        entry.Dead = wasDead;
        return false;
    }

    internal static Recovery GetRecovery(string id) =>
        id != null && Recoveries.TryGetValue(id, out Recovery recovery) ? recovery : null;

    internal static void RecordDestroyed(ZDO zdo)
    {
        if (!Ready || !MountState.IsSupportedZdo(zdo)) return;
        Entry entry = GetEntry(zdo.GetString("torvitor_mount_guid", ""));
        if (entry == null) return;
        if (MountOwnership.TryIdentity(
            zdo.GetOwner(), out long player, out _)) entry.LastSimulationPlayer = player;
        entry.Dead = true;
        Save();
    }

    /// <summary>
    /// Flags are ORed in, so a false argument never clears them.
    /// </summary>
    internal static bool Acknowledge(string id, long player, bool delivered, bool notified)
    {
        Recovery recovery = GetRecovery(id);
        if (!Ready || recovery == null || recovery.OwnerId != player) return false;
        bool oldDelivered = recovery.Delivered, oldNotified = recovery.Notified;
        recovery.Delivered |= delivered; recovery.Notified |= notified;
        if (Save()) return true;
        recovery.Delivered = oldDelivered; recovery.Notified = oldNotified;
        return false;
    }

    /// <summary>
    /// One file per world, for example world 42 becomes world-42.bin under StorageDirectory.
    /// </summary>
    private static string FilePath =>
        Path.Combine(StorageDirectory, "world-" + world + ".bin");

    /// <summary>
    /// Layout: int version 1, long world id, then the entries, the Last pairs and the recoveries,
    /// each group prefixed by its count. Strings are length-prefixed UTF-8, and Load must read
    /// fields in exactly this order.
    /// </summary>
    private static bool Save()
    {
        if (!Ready) return false;
        try
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(1); writer.Write(world);
                writer.Write(Entries.Count);
                foreach (Entry entry in Entries.Values)
                {
                    writer.Write(entry.Guid); writer.Write(entry.Prefab);
                    writer.Write(entry.OwnerId); writer.Write(entry.LastSimulationPlayer);
                    writer.Write(entry.Dead);
                }
                writer.Write(Last.Count);
                foreach (var pair in Last) { writer.Write(pair.Key); writer.Write(pair.Value); }
                writer.Write(Recoveries.Count);
                foreach (Recovery recovery in Recoveries.Values)
                {
                    writer.Write(recovery.Id); writer.Write(recovery.MountGuid);
                    // BinaryWriter throws on a null string, so a missing name is stored as empty.
                    writer.Write(recovery.MountName ?? ""); writer.Write(recovery.OwnerId);
                    // Write(byte[]) emits raw bytes with no prefix, so the length is written first
                    // for Load.
                    writer.Write(recovery.ItemVersion); writer.Write(recovery.Item.Length);
                    writer.Write(recovery.Item); writer.Write(recovery.Delivered);
                    writer.Write(recovery.Notified);
                }
            }
            AtomicWrite(FilePath, stream.ToArray());
            return true;
        }
        catch (Exception exception)
        {
            WolfPlugin.Log?.LogError("No se pudo guardar el registro de monturas; " +
                "operación cancelada. " + exception);
            return false;
        }
    }

    /// <summary>
    /// Writes and flushes a .tmp file, then swaps it in. The previous file is kept as .bak, so the
    /// target path never holds a partly written file.
    /// </summary>
    internal static void AtomicWrite(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temp = path + ".tmp";
        using (var stream = new FileStream(
            temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
        }
        if (File.Exists(path)) File.Replace(temp, path, path + ".bak");
        else File.Move(temp, path);
    }

    /// <summary>
    /// A missing file means an empty registry. Any exception here propagates to EnsureContext and
    /// marks the registry faulted.
    /// </summary>
    private static void Load()
    {
        if (!File.Exists(FilePath)) return;
        var info = new FileInfo(FilePath);
        if (info.Length > 64 * 1024 * 1024) throw new InvalidDataException("Registro demasiado grande.");
        using var stream = File.OpenRead(FilePath);
        using var reader = new BinaryReader(stream);
        // The version and world id must match what Save writes first.
        if (reader.ReadInt32() != 1 || reader.ReadInt64() != world)
            throw new InvalidDataException("Registro de otro mundo o versión.");
        int count = ReadCount(reader);
        for (int i = 0; i < count; i++)
        {
            Entry entry = new()
            {
                Guid = reader.ReadString(), Prefab = reader.ReadString(),
                OwnerId = reader.ReadInt64(), LastSimulationPlayer = reader.ReadInt64(),
                Dead = reader.ReadBoolean()
            };
            if (!ValidGuid(entry.Guid) || !MountState.SupportedPrefab(entry.Prefab))
                throw new InvalidDataException("Identidad de montura inválida.");
            Entries.Add(entry.Guid, entry);
        }
        count = ReadCount(reader);
        // Dictionary.Add throws on a duplicate key, so a repeated player id or GUID also faults
        // the load.
        for (int i = 0; i < count; i++) Last.Add(reader.ReadInt64(), reader.ReadString());
        count = ReadCount(reader);
        for (int i = 0; i < count; i++)
        {
            Recovery recovery = new()
            {
                Id = reader.ReadString(), MountGuid = reader.ReadString(),
                MountName = reader.ReadString(), OwnerId = reader.ReadInt64(),
                ItemVersion = reader.ReadInt32()
            };
            int length = reader.ReadInt32();
            if (length is < 1 or > 65536) throw new InvalidDataException("Silla inválida.");
            // ReadBytes returns fewer bytes at end of stream, and the length check catches that
            // truncation.
            recovery.Item = reader.ReadBytes(length);
            if (recovery.Item.Length != length ||
                !ValidGuid(recovery.Id) || !ValidGuid(recovery.MountGuid))
                throw new InvalidDataException("Registro incompleto.");
            recovery.Delivered = reader.ReadBoolean(); recovery.Notified = reader.ReadBoolean();
            Recoveries.Add(recovery.Id, recovery);
        }
        // Trailing bytes after the last recovery are treated as corruption.
        if (stream.Position != stream.Length)
            throw new InvalidDataException("Datos de registro inesperados.");
    }

    /// <summary>
    /// Counts must be between 0 and 100000; a negative or larger value throws before any loop runs.
    /// </summary>
    private static int ReadCount(BinaryReader reader)
    {
        int count = reader.ReadInt32();
        if (count is < 0 or > 100000)
            throw new InvalidDataException("Cantidad inválida.");
        return count;
    }
}
