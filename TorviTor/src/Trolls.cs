/*
 * Keeps a server-side, per-world record of each player's summoned troll and cooldown, and defines
 * the admin-only settings that size trolls and their costs. When a server world appears, the
 * ledger is loaded from a binary file named by the world UID. Tick then scans Troll_Summoned ZDOs
 * in batches, adopts valid trolls the ledger does not list, and about once a second clears entries
 * whose troll is gone and retires expired trolls. CanReserve and Commit gate and record new
 * summons, and Save writes through a temporary file. A load or save failure blocks casts until the
 * world or network changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using TorviTor.Core;

namespace TorviTor {
internal static class TrollLedger {
  /// <summary>
  /// One owner's record; an empty Token means no live troll while CooldownUtc still applies.
  /// </summary>
  internal sealed class Entry {
    internal long Owner;
    internal string Token = "";
    internal ZDOID Id;
    /// <summary>
    /// UTC DateTime ticks after which the owner may cast again.
    /// </summary>
    internal long CooldownUtc;
    /// <summary>
    /// Born and Expires are milliseconds on the WolfState clock, the same units as the ZDO values.
    /// </summary>
    internal long Born;
    internal long Expires;
    internal float Maximum;
    internal string StaffId = "";
  }

  private static readonly Dictionary<long, Entry> Entries = new();
  /// <summary>
  /// Maps troll token to ZDOID; filled by the scan and by Commit, and used to relink loaded
  /// entries, whose ids are not persisted.
  /// </summary>
  private static readonly Dictionary<string, ZDOID> Index = new();
  private static readonly List<ZDO> Scan = new();
  private static readonly List<Entry> Work = new();
  /// <summary>
  /// Trolls whose token differs from their owner's entry, processed on later ticks until adopted,
  /// retired or gone.
  /// </summary>
  private static readonly List<ZDOID> Orphans = new();
  private static ZNet network;
  private static long world;
  private static bool loaded, failed, scanned;
  /// <summary>
  /// Resume position for the batched prefab scan, carried across ticks.
  /// </summary>
  private static int cursor;
  /// <summary>
  /// Realtime gate: 0.25 s apart while the first scan is running, 1 s once it has finished.
  /// </summary>
  private static double nextScan;

  /// <summary>
  /// Casts need a loaded file, a finished scan, no failure and a server.
  /// </summary>
  internal static bool Ready => loaded && scanned && !failed && ZNet.instance && ZNet.instance.IsServer();
  internal static string DirectoryPath => Path.Combine(Paths.ConfigPath, "SagaCompanions", "trolls");
  internal static long World => world;
  internal static long UtcNow => DateTime.UtcNow.Ticks;

  internal static Entry Get(long owner) => Entries.TryGetValue(owner, out var entry) ? entry : null;

  internal static void Tick() {
    ZNet current = ZNet.instance;
    long id = current ? current.GetWorldUID() : 0;
    // A new ZNet or world UID discards all state so one world's ledger is not applied to another.
    if (network != current || world != id) {
      Reset();
      network = current;
      world = id;
      if (current && id != 0 && current.IsServer()) {
        try {
          // A missing file leaves the ledger empty but loaded; a corrupt one throws and sets
          // failed.
          Load();
          loaded = true;
        } catch (Exception ex) {
          failed = true;
          WolfPlugin.Log?.LogError("SAGACOMPANIONS_TROLL ledger unavailable; casts blocked to preserve cooldowns. " + ex);
        }
      }
    }
    ZDOMan zones = ZDOMan.instance;
    if (!loaded || failed || !current || !current.IsServer() || zones == null ||
        Time.realtimeSinceStartupAsDouble < nextScan) return;
    nextScan = Time.realtimeSinceStartupAsDouble + 0.25;
    if (!scanned) {
      Scan.Clear();
      // Returns true only when the iteration is complete; each partial batch is still indexed
      // below.
      scanned = zones.GetAllZDOsWithPrefabIterative("Troll_Summoned", Scan, ref cursor);
      foreach (ZDO data in Scan) {
        string token = data.GetString("sagacompanions.troll.token");
        long owner = data.GetLong("sagacompanions.summon.owner");
        if (Guid.TryParseExact(token, "N", out _) && owner != 0) {
          Index[token] = data.m_uid;
          // A valid troll whose owner's entry holds no token or a different one is queued as an
          // orphan.
          if (Get(owner)?.Token != token) Orphans.Add(data.m_uid);
        }
      }
      if (!scanned) return;
      // Ids are not saved in the file, so after the full scan each loaded entry takes its troll's
      // current ZDOID from the index.
      foreach (Entry entry in Entries.Values) {
        if (Index.TryGetValue(entry.Token, out ZDOID found)) entry.Id = found;
      }
    }
    bool committed = false;
    // Walks backwards so RemoveAt does not skip items.
    for (int i = Orphans.Count - 1; i >= 0; i--) {
      ZDO data = zones.GetZDO(Orphans[i]);
      if (data == null) { Orphans.RemoveAt(i); continue; }
      long owner = data.GetLong("sagacompanions.summon.owner"), born = data.GetLong("sagacompanions.summon.born");
      long expires = data.GetLong("sagacompanions.troll.expires");
      string token = data.GetString("sagacompanions.troll.token");
      Entry entry = Get(owner);
      // An orphan with a schema other than 1 is handed to RemoveUncommitted and is not dequeued
      // here.
      if (data.GetInt("sagacompanions.troll.schema") != 1) { TrollSummons.RemoveUncommitted(data, owner, token); continue; }
      // Orphans with missing or inverted times, or whose owner already has a live token, are
      // retired instead of adopted.
      if (born <= 0 || expires <= born || entry is { Token.Length: > 0 }) { TrollSummons.Retire(data, owner, false); continue; }
      // Seconds since birth, floored at 0.
      double elapsed = Math.Max(0, WolfState.Now - born / 1000.0);
      // The adopted cooldown is the later of the previous entry's and the ZDO's stored value; if
      // the ZDO has none, it is the configured cooldown minus elapsed time, e.g. 300 − 120 gives
      // now + 180 s.
      Entry restored = new() {
        Owner = owner, Token = token, Id = data.m_uid, Born = born, Expires = expires,
        StaffId = data.GetString("sagacompanions.troll.staffId"),
        Maximum = data.GetFloat("sagacompanions.troll.maxhealth"),
        CooldownUtc = Math.Max(entry?.CooldownUtc ?? 0,
          data.GetLong("sagacompanions.troll.staffCooldownUTC", UtcNow + (long)(Math.Max(0,
            TrollSettings.Cooldown - elapsed)*TimeSpan.TicksPerSecond)))
      };
      Entries[owner] = restored;
      committed = true;
      Orphans.RemoveAt(i);
    }
    // One save covers every adoption made this tick.
    if (committed) Save();
    nextScan = Time.realtimeSinceStartupAsDouble + 1;
    Work.Clear();
    // Only entries holding a token are checked.
    foreach (Entry entry in Entries.Values) if (entry.Token.Length != 0) Work.Add(entry);
    bool changed = false;
    foreach (Entry entry in Work) {
      ZDO data = zones.GetZDO(entry.Id);
      // If the ZDO is gone, has another prefab or token, or is dead, the entry drops its token and
      // id but keeps its cooldown.
      if (data == null || data.GetPrefab() != TrollState.PrefabHash ||
          data.GetString("sagacompanions.troll.token") != entry.Token || !MountHealth.IsAlive(data)) {
        entry.Token = ""; entry.Id = ZDOID.None; changed = true; continue;
      }
      if (data.GetInt("sagacompanions.troll.schema") != 1) {
        // A live troll with another schema is passed to RestoreCommitted together with its entry.
        TrollSummons.RestoreCommitted(data, entry);
      }
      // Expires is in milliseconds, so Now is scaled by 1000 before the comparison.
      if (!TrollSettings.Active || WolfState.Now*1000 >= entry.Expires) {
        TrollSummons.Retire(data, entry.Owner, false);
      }
    }
    if (changed) Save();
  }

  internal static bool CanReserve(long owner, out string reason) {
    // The default reason covers a ledger that is not ready and owner 0.
    reason = "$saga_troll_registry";
    if (!Ready || owner == 0) return false;
    // The ZDO is looked up only when the entry holds a token.
    Entry entry = Get(owner); ZDO data = entry is { Token.Length: > 0 } ? ZDOMan.instance.GetZDO(entry.Id) : null;
    return Available(entry, data, UtcNow, out reason);
  }
  internal static bool Available(Entry entry, ZDO data, long nowUtc, out string reason) {
    // A troll counts as existing only if its prefab, owner and token all match the entry and it is
    // alive.
    if (entry is { Token.Length: > 0 } && data != null && data.GetPrefab() == TrollState.PrefabHash &&
        data.GetLong("sagacompanions.summon.owner") == entry.Owner &&
        data.GetString("sagacompanions.troll.token") == entry.Token && MountHealth.IsAlive(data)) {
      reason = "$saga_troll_existing";
      return false;
    }
    if (entry != null && entry.CooldownUtc > nowUtc) {
      // Rounded up to whole seconds; e.g. 25,000,000 ticks left shows 3 s.
      reason = "$saga_troll_cooldown " + Math.Ceiling((entry.CooldownUtc - nowUtc)/
        (double)TimeSpan.TicksPerSecond) + " s.";
      return false;
    }
    reason = "";
    return true;
  }
  internal static long StaffDeadline(string staffId) {
    // Latest cooldown among entries cast with this staff, or 0 if no entry used it.
    long result = 0; foreach (Entry entry in Entries.Values) if (entry.StaffId == staffId) result = Math.Max(result, entry.CooldownUtc); return result;
  }

  internal static bool Commit(long owner, string token, ZDOID id, long born, long expires, float maximum,
      string staffId, long cooldownUtc) {
    // The token must be 32 characters long, the length of an N-format GUID.
    if (!Ready || owner == 0 || token == null || token.Length != 32 || id.IsNone()) return false;
    Entry previous = Get(owner);
    Entries[owner] = new Entry { Owner = owner, Token = token, Id = id, Born = born, Expires = expires,
      Maximum = maximum, StaffId = staffId, CooldownUtc = cooldownUtc
    };
    // The entry is written before saving; if the save fails, the previous entry is put back so
    // memory matches the file.
    if (Save()) {
      Index[token] = id;
      return true;
    }
    if (previous == null) Entries.Remove(owner); else Entries[owner] = previous;
    return false;
  }

  /// <summary>
  /// The file is named by the world UID, e.g. 12345.bin in the trolls directory.
  /// </summary>
  private static string FilePath => Path.Combine(DirectoryPath, world.ToString(CultureInfo.InvariantCulture) + ".bin");

  private static void Load() {
    if (!File.Exists(FilePath)) return;
    using FileStream stream = File.OpenRead(FilePath);
    using BinaryReader reader = new(stream);
    foreach (Entry entry in Decode(reader, world)) Entries.Add(entry.Owner, entry);
  }

  /// <summary>
  /// Reads versions 1 to 3: version 1 has no Maximum or StaffId, and version 2 has no StaffId, so
  /// those fields keep 0 and "".
  /// </summary>
  internal static List<Entry> Decode(BinaryReader reader, long expectedWorld) {
    int version = reader.ReadInt32();
    // A file from another version or world throws, which Tick turns into the failed state.
    if (version < 1 || version > 3 || reader.ReadInt64() != expectedWorld) throw new InvalidDataException("Unsupported troll ledger.");
    int count = reader.ReadInt32();
    // The count is bounded before the list is allocated.
    if (count < 0 || count > 10000) throw new InvalidDataException("Troll ledger count.");
    List<Entry> result = new(count);
    HashSet<long> owners = new();
    for (int i = 0; i < count; i++) {
      Entry entry = new() {
        Owner = reader.ReadInt64(), CooldownUtc = reader.ReadInt64(), Born = reader.ReadInt64(),
        Expires = reader.ReadInt64(), Token = reader.ReadString()
      };
      if (version >= 2) entry.Maximum = reader.ReadSingle();
      if (version >= 3) entry.StaffId = reader.ReadString();
      // Rejects owner 0, malformed non-empty GUIDs, duplicate owners, and a Maximum that is NaN,
      // infinite or negative.
      if (entry.Owner == 0 || (entry.Token.Length != 0 && !Guid.TryParseExact(entry.Token, "N", out _)) ||
          !owners.Add(entry.Owner) || entry.StaffId.Length != 0 && !Guid.TryParseExact(entry.StaffId, "N", out _) ||
          float.IsNaN(entry.Maximum) || float.IsInfinity(entry.Maximum) || entry.Maximum < 0)
        throw new InvalidDataException("Troll ledger identity.");
      result.Add(entry);
    }
    // Leftover bytes are treated as corruption.
    if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Trailing troll ledger data.");
    return result;
  }

  /// <summary>
  /// Always writes version 3, with fields in the order Decode reads them.
  /// </summary>
  internal static void Encode(BinaryWriter writer, long savedWorld, IList<Entry> entries) {
    writer.Write(3); writer.Write(savedWorld); writer.Write(entries.Count);
    foreach (Entry entry in entries) {
      writer.Write(entry.Owner); writer.Write(entry.CooldownUtc); writer.Write(entry.Born);
      writer.Write(entry.Expires); writer.Write(entry.Token); writer.Write(entry.Maximum); writer.Write(entry.StaffId);
    }
  }

  private static bool Save() {
    if (!loaded || failed || !ZNet.instance || !ZNet.instance.IsServer() || world == 0) return false;
    try {
      Directory.CreateDirectory(DirectoryPath);
      string temporary = FilePath + ".tmp";
      // The data is written and flushed to disk in a .tmp file first, so the live file is swapped
      // only after a complete write.
      using (FileStream stream = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
      using (BinaryWriter writer = new(stream)) {
        Encode(writer, world, new List<Entry>(Entries.Values));
        writer.Flush(); stream.Flush(true);
      }
      // File.Replace keeps the previous file as .bak; the first save simply renames the temporary
      // file.
      if (File.Exists(FilePath)) File.Replace(temporary, FilePath, FilePath + ".bak");
      else File.Move(temporary, FilePath);
      return true;
    } catch (Exception ex) {
      // A failed save disables the ledger until Reset.
      failed = true;
      WolfPlugin.Log?.LogError("SAGACOMPANIONS_TROLL could not persist ledger; further casts blocked. " + ex);
      return false;
    }
  }

  internal static void Reset() {
    Entries.Clear(); Index.Clear(); Scan.Clear(); Work.Clear(); Orphans.Clear();
    network = null; world = 0; loaded = failed = scanned = false; cursor = 0; nextScan = 0;
  }
}

/// <summary>
/// Each getter falls back to a built-in default, so values are usable before Initialize binds the
/// entries.
/// </summary>
internal static class TrollSettings {
  private static ConfigurationManagerAttributes Attributes(string name, int order, bool advanced = false) =>
    new() { Category = "Invocaciones", DispName = name, Order = order, IsAdminOnly = true, IsAdvanced = advanced };
  private static ConfigEntry<bool> enabled, hazards, cooldownHud;
  private static ConfigEntry<float> eitrCost, healthCostPercent;
  private static ConfigEntry<float> health, healthPerQuality, healthCap, duration, durationAt100, cooldown;
  private static ConfigEntry<float> guard, detection, chase;

  /// <summary>
  /// Active needs the global setting and configuration readiness; the troll switch counts as on
  /// before it is bound.
  /// </summary>
  internal static bool Active => Settings.Enabled && WolfBlessingProgress.ConfigurationReady && (enabled?.Value ?? true);
  internal static bool AvoidHazards => hazards?.Value ?? true;
  internal static float BaseHealth => health?.Value ?? 1200;
  internal static float HealthPerQuality => healthPerQuality?.Value ?? 200;
  internal static float HealthCap => healthCap?.Value ?? 3000;
  internal static float BaseDuration => duration?.Value ?? 100;
  internal static float DurationAt100 => durationAt100?.Value ?? 200;
  internal static float Cooldown => cooldown?.Value ?? 300;
  internal static float EitrCost => eitrCost?.Value ?? 150;
  internal static float HealthCostPercent => healthCostPercent?.Value ?? 80;
  internal static bool ShowCooldownHud => cooldownHud?.Value ?? true;
  internal static float GuardRadius => guard?.Value ?? 30;
  internal static float DetectionRadius => detection?.Value ?? 30;
  internal static float ChaseExtra => chase?.Value ?? 10;
  /// <summary>
  /// Total chase limit; e.g. 30 + 10 gives 40 m.
  /// </summary>
  internal static float ChaseRadius => GuardRadius + ChaseExtra;

  /// <summary>
  /// Quality below 1 counts as 1; e.g. quality 3 with defaults gives min(3000, 1200 + 200 × 2) =
  /// 1600.
  /// </summary>
  internal static float HealthFor(int quality) => Mathf.Min(HealthCap, BaseHealth + HealthPerQuality * (Mathf.Max(1, quality) - 1));
  /// <summary>
  /// Skill 0–100 maps linearly from the base duration to the at-100 duration, and NaN or infinite
  /// skill counts as 0; e.g. skill 50 gives 150 with defaults.
  /// </summary>
  internal static float DurationFor(float skill) => Mathf.Lerp(BaseDuration, DurationAt100,
    float.IsNaN(skill) || float.IsInfinity(skill) ? 0 : Mathf.Clamp01(skill / 100));

  internal static void Initialize(ConfigFile config) {
    enabled = config.Bind("Invocaciones", "TrollEnabled", true,
      new ConfigDescription("Trollstav invoca un guardián aliado temporal por jugador. Su única recuperación corrige una aparición bajo tierra. Defiende su territorio y conserva todo el daño a estructuras.",
      null, Attributes("", 850)));
    // Local helper that binds a ranged float in the Invocaciones section with admin-only
    // attributes.
    ConfigEntry<float> DefineStat(string key, float value, float min, float max, string label, int order,
        string description, bool advanced = false) => config.Bind("Invocaciones", key, value,
      new ConfigDescription(description, new AcceptableValueRange<float>(min, max), Attributes(label, order, advanced)));
    health = DefineStat("TrollBaseHealth", 1200f, 100f, 10000f, "Vida del trol con báculo de nivel 1", 849,
      "Vida al invocar con calidad 1, limitada por el tope de vida.");
    healthPerQuality = DefineStat("TrollHealthPerQuality", 200f, 0f, 2000f, "Vida adicional por mejora del báculo", 848,
      "Incremento por cada calidad por encima de 1. No cambia el daño nativo.");
    healthCap = DefineStat("TrollHealthCap", 3000f, 100f, 20000f, "Tope de vida del trol", 847,
      "Máximo de vida generado por el escalado de calidad.");
    duration = DefineStat("TrollBaseDuration", 100f, 10f, 600f, "Duración del trol a Magia de sangre 0 (s)", 846,
      "Duración temporal desde su aparición. No se renueva al cargar el área o cambiar de simulador.");
    durationAt100 = DefineStat("TrollDurationAtBloodMagic100", 200f, 10f, 1200f, "Duración del trol a Magia de sangre 100 (s)", 845,
      "Interpolación lineal usando la habilidad del invocador al lanzar el hechizo.");
    cooldown = DefineStat("TrollCooldown", 300f, 0f, 3600f, "Descanso de Trollstav (s)", 844,
      "El lanzamiento pone en descanso tanto al jugador como al báculo utilizado. El báculo conserva su descanso si cambia de manos.");
    eitrCost = DefineStat("TrollEitrCost", 150f, 120f, 300f, "Coste base de eitr de Trollstav", 839,
      "La Magia de sangre reduce este coste con la fórmula del juego.");
    healthCostPercent = DefineStat("TrollHealthCostPercent", 80f, 60f, 99f, "Coste base de vida de Trollstav (%)", 838,
      "Porcentaje de la vida actual. La Magia de sangre reduce este coste con la fórmula del juego.");
    // Unlike the others, this entry is not admin-only and uses its own section and category.
    cooldownHud = config.Bind("Interfaz local", "ShowTrollCooldown", true, new ConfigDescription(
      "Muestra el descanso personal de Trollstav encima de la bendición. Cada báculo muestra su propio tiempo en el inventario.",
      null, new ConfigurationManagerAttributes { Category = "Interfaz y Audio",
        DispName = "Mostrar descanso de Trollstav", Order = 994, IsAdminOnly = false }));
    guard = DefineStat("TrollGuardRadius", 30f, 5f, 60f, "Territorio del trol guardián (m)", 843,
      "Radio desde el lugar de aparición. Usa el paseo nativo dentro del territorio.");
    detection = DefineStat("TrollDetectionRadius", 30f, 5f, 60f, "Detección desde el trol (m)", 842,
      "Detecta desde su posición, conservando obstáculos y percepción nativa.");
    chase = DefineStat("TrollChaseExtra", 10f, 0f, 30f, "Persecución adicional desde el borde (m)", 841,
      "Sólo para objetivos adquiridos; el límite total es territorio más esta distancia.");
    hazards = config.Bind("Invocaciones", "TrollAvoidHazards", true,
      new ConfigDescription("Evita peligros dañinos durante la patrulla y la persecución.", null,
        Attributes("", 840)));
  }
}
}
