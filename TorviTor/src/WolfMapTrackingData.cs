using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TorviTor;

/// <summary>
/// The companions the map can show, read from the ZDOs this peer knows: tamed wolves and cubs, living
/// saddled mounts bound to a player, and living summoned escorts registered to a player. Display
/// settings are applied by WolfMapPins.
/// </summary>
internal static class WolfMapTrackingData
{
    internal enum MarkerKind { Wolf, Cub, Lox, Asksvin, Moose, Summon, Spirit }

    internal struct Record
    {
        internal ZDOID Id;
        internal string Name;
        internal MarkerKind Kind;
        internal bool IsCub;
        internal Vector3 Position;
    }

    private static readonly string[] Prefabs =
    [
        "Wolf", "Wolf_cub", "Lox", "Asksvin", "Moose", "Skeleton_Friendly",
        "Wolf_spiritcaller", "Boar_spiritcaller", "Moose_spiritcaller", "Bjorn_spiritcaller"
    ];
    private static readonly int WolfHash = "Wolf".GetStableHashCode();
    private static readonly int CubHash = "Wolf_cub".GetStableHashCode();
    private static readonly int LoxHash = "Lox".GetStableHashCode();
    private static readonly int AsksvinHash = "Asksvin".GetStableHashCode();
    private static readonly List<ZDO> Scan = new();
    private static readonly List<Record> records = new();
    private static readonly List<Record> localRecords = new();
    private static readonly List<Record> pending = new();
    private static readonly List<Record> pendingLocal = new();
    private static ZDOMan manager;
    private static int scanPrefab;
    private static int scanIndex;
    private static int passes;

    /// <summary>Every record of the last complete scan.</summary>
    internal static IReadOnlyList<Record> Records => records;
    /// <summary>The records whose instance is loaded in this process.</summary>
    internal static IReadOnlyList<Record> LocalRecords => localRecords;

    internal static string Diagnostics =>
        $"records={records.Count} loadedHere={localRecords.Count} " +
        $"wolves={records.Count(r => r.Kind == MarkerKind.Wolf)} cubs={records.Count(r => r.Kind == MarkerKind.Cub)} " +
        $"mounts={records.Count(r => r.Kind is MarkerKind.Lox or MarkerKind.Asksvin or MarkerKind.Moose)} " +
        $"summons={records.Count(r => r.Kind is MarkerKind.Summon or MarkerKind.Spirit)} scans={passes}";

    /// <summary>
    /// Scans one batch of one prefab per tick; the records are replaced when all prefabs are done.
    /// Inactive, or without a ZDOMan, everything is dropped.
    /// </summary>
    internal static void Tick(bool active)
    {
        if (!active || ZDOMan.instance == null || manager != ZDOMan.instance)
        {
            Reset();
            if (!active || ZDOMan.instance == null) return;
            manager = ZDOMan.instance;
        }
        Scan.Clear();
        bool complete = manager.GetAllZDOsWithPrefabIterative(Prefabs[scanPrefab], Scan, ref scanIndex);
        foreach (ZDO zdo in Scan)
        {
            if (!TryReadRecord(zdo, out Record record)) continue;
            pending.Add(record);
            if (ZNetScene.instance && ZNetScene.instance.FindInstance(zdo)) pendingLocal.Add(record);
        }
        if (!complete) return;
        scanIndex = 0;
        if (++scanPrefab < Prefabs.Length) return;
        scanPrefab = 0;
        passes++;
        records.Clear();
        records.AddRange(pending);
        localRecords.Clear();
        localRecords.AddRange(pendingLocal);
        pending.Clear();
        pendingLocal.Clear();
    }

    internal static void Reset()
    {
        Scan.Clear();
        records.Clear();
        localRecords.Clear();
        pending.Clear();
        pendingLocal.Clear();
        manager = null;
        scanPrefab = scanIndex = passes = 0;
    }

    /// <summary>
    /// True for a tamed living wolf or cub, a living saddled mount with a registry guid bound to an
    /// owner, or a tamed living escort registered to a player.
    /// </summary>
    internal static bool TryReadRecord(ZDO data, out Record record)
    {
        record = default;
        if (data == null || !data.IsValid() || !data.GetBool(ZDOVars.s_tamed, false) || !MountHealth.IsAlive(data))
            return false;
        int prefab = data.GetPrefab();
        MarkerKind kind;
        if (prefab == WolfHash) kind = MarkerKind.Wolf;
        else if (prefab == CubHash) kind = MarkerKind.Cub;
        else if (MountState.IsSupportedZdo(data))
        {
            if (!MountRegistry.ValidGuid(data.GetString(MountState.GuidKey, "")) || MountRegistry.OwnerOf(data) == 0 ||
                !data.GetBool(MountState.BoundKey, false) || !data.GetBool(ZDOVars.s_haveSaddleHash, false))
                return false;
            kind = prefab == LoxHash ? MarkerKind.Lox : prefab == AsksvinHash ? MarkerKind.Asksvin : MarkerKind.Moose;
        }
        else if (SummonState.IsEscortPrefab(prefab))
        {
            if (data.GetInt(SummonState.SchemaKey, 0) != 1 || data.GetLong(SummonState.OwnerKey, 0L) == 0) return false;
            kind = SummonState.IsSpiritPrefab(prefab) ? MarkerKind.Spirit : MarkerKind.Summon;
        }
        else return false;
        record = new Record
        {
            Id = data.m_uid,
            Name = data.GetString(ZDOVars.s_tamedName, ""),
            Kind = kind,
            IsCub = kind == MarkerKind.Cub,
            Position = data.GetPosition()
        };
        return true;
    }
}
