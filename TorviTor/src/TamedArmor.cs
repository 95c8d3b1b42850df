/*
 * Adds extra armor to tamed wolves and to bound, saddled Lox, Asksvin and moose, scaled by a
 * boss-progress mask, and wires it into the game's damage handler. A transpiler on
 * Character.RPC_Damage looks for a single native world-level armor block and replaces it with a
 * call to ApplyNonPlayerArmor. That method reapplies the native world-level armor plus GetBonus in
 * one ApplyArmor call. PatchReady records whether the rewrite succeeded; while it is unset
 * GainsBossArmor reports false, and the original IL is kept when no unique match exists. Until
 * Initialize binds the settings, the null enabled entry keeps every bonus at zero.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using TorviTor.Core;

namespace TorviTor;

internal static class TamedArmor {
  internal const string Section = "Defensa";
  /// <summary>
  /// Stable hashes of prefab names, compared against the prefab hash stored in each creature's ZDO.
  /// </summary>
  static readonly int WolfHash = "Wolf".GetStableHashCode();
  static readonly int LoxHash = "Lox".GetStableHashCode();
  static readonly int AsksvinHash = "Asksvin".GetStableHashCode();
  static readonly int MooseHash = "Moose".GetStableHashCode();
  static ConfigEntry<bool> enabled;
  /// <summary>
  /// Per-family additive bonus and its ceiling, each bound through Bind below and so limited to 0
  /// to 500.
  /// </summary>
  static ConfigEntry<float> wolfPerBoss, wolfCap, loxPerBoss, loxCap, asksvinPerBoss, asksvinCap, moosePerBoss, mooseCap;
  /// <summary>
  /// Set by the transpiler: true only if RPC_Damage was rewritten, so the bonus can actually reach
  /// damage.
  /// </summary>
  internal static bool PatchReady { get; private set; }

  internal static void Initialize(ConfigFile config) {
    // Master switch for the whole bonus, admin-only like the per-family entries.
    enabled = config.Bind<bool>(Section, "BossArmorEnabled", true, new ConfigDescription("Armadura adicional por jefes derrotados: lobos adultos domesticados y monturas adultas vinculadas tras su primera monta, con silla. No aumenta por estrellas ni cambia resistencias.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
    wolfPerBoss = Bind(config, "WolfArmorPerBoss", 15f, "Armadura adicional por jefe desde Moder para lobos adultos domesticados.");
    wolfCap = Bind(config, "WolfArmorCap", 75f, "Tope de armadura adicional de lobos.");
    loxPerBoss = Bind(config, "LoxArmorPerBoss", 10f, "Armadura adicional por jefe desde Yagluth para Lox vinculados con silla.");
    loxCap = Bind(config, "LoxArmorCap", 40f, "Tope de armadura adicional de Lox.");
    asksvinPerBoss = Bind(config, "AsksvinArmorPerBoss", 15f, "Armadura adicional por jefe desde Fader para Asksvin vinculados con silla.");
    asksvinCap = Bind(config, "AsksvinArmorCap", 30f, "Tope de armadura adicional de Asksvin.");
    moosePerBoss = Bind(config, "MooseArmorPerBoss", 15f, "Armadura adicional desde Kall (Rey Helado) para alces vinculados con silla.");
    mooseCap = Bind(config, "MooseArmorCap", 15f, "Tope de armadura adicional de alces.");
  }

  /// <summary>
  /// Binds a float entry in the Defensa section, clamped to 0..500 and flagged admin-only, with the
  /// zero-disables note appended to the description.
  /// </summary>
  static ConfigEntry<float> Bind(ConfigFile config, string key, float value, string description) => config.Bind(Section, key, value,
    new ConfigDescription(description + " Cero desactiva esta mejora.", new AcceptableValueRange<float>(0f, 500f), new ConfigurationManagerAttributes { IsAdminOnly = true }));

  /// <summary>
  /// Tells whether moving the boss mask from before to after strictly raises any family's bonus.
  /// Because &amp;&amp; binds tighter than ||, the three mount families count only when
  /// MountSettings.Enabled, while the wolf check ignores it. The first-boss index passed to
  /// ArmorPolicy.CalculateBonus is 0 for wolves, 1 for Lox, 3 for Asksvin and 4 for moose, the same
  /// indices GetBonus uses.
  /// </summary>
  internal static bool GainsBossArmor(int before, int after) {
    bool Gains(int firstBoss, float perBoss, float cap) => ArmorPolicy.CalculateBonus(after, firstBoss, perBoss, cap) > ArmorPolicy.CalculateBonus(before, firstBoss, perBoss, cap);
    return PatchReady && enabled?.Value == true && (Gains(0, wolfPerBoss.Value, wolfCap.Value) || MountSettings.Enabled && (Gains(1, loxPerBoss.Value, loxCap.Value) || Gains(3, asksvinPerBoss.Value, asksvinCap.Value) || Gains(4, moosePerBoss.Value, mooseCap.Value)));
  }

  /// <summary>
  /// Returns 0 unless the mod and this feature are on, boss progress is ready, and the creature is
  /// a tamed non-player with a valid ZDO.
  /// </summary>
  internal static float GetBonus(Character character) {
    if (!Settings.Enabled || enabled?.Value != true || !WolfBlessingProgress.Ready || !character || character.IsPlayer() || !character.IsTamed()) return 0f;
    var view = character.GetComponent<ZNetView>();
    if (!view || !view.IsValid()) return 0f;
    var zdo = view.GetZDO();
    int prefab = zdo.GetPrefab();
    int bosses = WolfBlessingProgress.BossMask;
    // Wolves need only be tamed; no bound, owner or saddle flags are checked.
    if (prefab == WolfHash) return ArmorPolicy.CalculateBonus(bosses, 0, wolfPerBoss.Value, wolfCap.Value);
    // Any other prefab, or a mount lacking a nonzero owner id, the bound flag or a saddle, gets
    // nothing; the mount families also depend on MountSettings.Enabled.
    if (prefab != LoxHash && prefab != AsksvinHash && prefab != MooseHash || !MountSettings.Enabled || zdo.GetLong("torvitor_mount_owner", 0) == 0 || !zdo.GetBool("torvitor_mount_bound", false) || !zdo.GetBool(ZDOVars.s_haveSaddleHash, false)) return 0f;
    if (prefab == LoxHash) return ArmorPolicy.CalculateBonus(bosses, 1, loxPerBoss.Value, loxCap.Value);
    if (prefab == AsksvinHash) return ArmorPolicy.CalculateBonus(bosses, 3, asksvinPerBoss.Value, asksvinCap.Value);
    // Only moose can reach this line.
    return ArmorPolicy.CalculateBonus(bosses, 4, moosePerBoss.Value, mooseCap.Value);
  }

  /// <summary>
  /// Stands in for the native block: the native part is world level times the game's enemy base
  /// armor, or 0 at world level 0 or below, and the bonus is added so ApplyArmor runs once on the
  /// sum. At world level 0 a tamed wolf with a 15 bonus gets ApplyArmor(15); with no bonus either,
  /// ApplyArmor is skipped, as the native branch skipped it.
  /// </summary>
  internal static void ApplyNonPlayerArmor(Character character, HitData hit) {
    float native = Game.m_worldLevel > 0 ? Game.m_worldLevel * Game.instance.m_worldLevelEnemyBaseAC : 0f;
    float bonus = GetBonus(character);
    if (native != 0f || bonus > 0f) hit.ApplyArmor(native + bonus);
  }

  /// <summary>
  /// Logs the global state, then one line per tamed wolf, Lox, Asksvin or moose with its computed
  /// bonus and the flags GetBonus checks.
  /// </summary>
  internal static void LogDiagnostics() {
    WolfPlugin.Log?.LogInfo($"TORVITOR_ARMOR enabled={Settings.Enabled && enabled?.Value == true} patchReady={PatchReady} {WolfBlessingProgress.Diagnostics}");
    foreach (var character in Character.GetAllCharacters()) {
      if (!character || !character.IsTamed()) continue;
      var view = character.GetComponent<ZNetView>();
      if (!view || !view.IsValid()) continue;
      var zdo = view.GetZDO();
      int prefab = zdo.GetPrefab();
      if (prefab != WolfHash && prefab != LoxHash && prefab != AsksvinHash && prefab != MooseHash) continue;
      // Line breaks in the tamed name are flattened so each animal stays on a single log line.
      string name = zdo.GetString(ZDOVars.s_tamedName, "").Replace("\r", " ").Replace("\n", " ");
      // Invariant formatting keeps the decimal point stable across locales; the bonus shows up to
      // three decimals.
      WolfPlugin.Log?.LogInfo(FormattableString.Invariant($"TORVITOR_ARMOR_ANIMAL id={zdo.m_uid} name={name} prefab={prefab} bonus={GetBonus(character):0.###} bound={zdo.GetBool("torvitor_mount_bound", false)} saddle={zdo.GetBool(ZDOVars.s_haveSaddleHash, false)} authority={view.IsOwner()}"));
    }
  }

  /// <summary>
  /// Searches the IL for the exact native sequence: branch past the block when m_worldLevel &lt;=
  /// 0, then hit.ApplyArmor(m_worldLevel * Game.instance.m_worldLevelEnemyBaseAC). It must be
  /// preceded by a DamageArmorDurability call and an unconditional branch, with both branches
  /// targeting the ldarg.2 that follows. rewritten starts as a copy, so source is untouched on
  /// failure.
  /// </summary>
  internal static bool TryRewriteDamage(IList<CodeInstruction> source, out List<CodeInstruction> rewritten) {
    rewritten = new List<CodeInstruction>(source);
    var worldLevel = AccessTools.Field(typeof(Game), "m_worldLevel");
    var multiplier = AccessTools.Field(typeof(Game), "m_worldLevelEnemyBaseAC");
    var instanceGetter = AccessTools.PropertyGetter(typeof(Game), "instance");
    var applyArmor = AccessTools.Method(typeof(HitData), "ApplyArmor", new[] { typeof(float) });
    var durability = AccessTools.Method(typeof(Character), "DamageArmorDurability", new[] { typeof(HitData) });
    var resistance = AccessTools.Method(typeof(HitData), "ApplyResistance");
    int found = -1;
    // Starting at 2 lets i - 2 be read; i + 12 < Count keeps every offset up to i + 10 in range.
    for (int i = 2; i + 12 < source.Count; i++) {
      if (!source[i].LoadsField(worldLevel) || source[i + 1].opcode != OpCodes.Ldc_I4_0 || (source[i + 2].opcode != OpCodes.Ble && source[i + 2].opcode != OpCodes.Ble_S) ||
          source[i + 3].opcode != OpCodes.Ldarg_2 || !source[i + 4].LoadsField(worldLevel) || !source[i + 5].Calls(instanceGetter) || !source[i + 6].LoadsField(multiplier) ||
          source[i + 7].opcode != OpCodes.Mul || source[i + 8].opcode != OpCodes.Conv_R4 || !source[i + 9].Calls(applyArmor) || source[i + 10].opcode != OpCodes.Ldarg_2 ||
          !source[i - 2].Calls(durability) || (source[i - 1].opcode != OpCodes.Br && source[i - 1].opcode != OpCodes.Br_S) || !Labels(source[i + 10]).Contains(source[i + 2].operand) || !Labels(source[i + 10]).Contains(source[i - 1].operand)) continue;
      bool resistanceBeforeArmor = false;
      // A match counts only if ApplyResistance is called within the 16 instructions before it, so
      // armor still follows resistance after the rewrite.
      for (int j = System.Math.Max(0, i - 16); j < i; j++) if (source[j].Calls(resistance)) resistanceBeforeArmor = true;
      // The same flag is also cleared if any of the ten instructions to be removed has
      // exception-block markers, or any but the first carries a label, since removing them would
      // drop those markers.
      for (int j = 0; j < 10; j++) if (source[i + j].blocks.Count != 0 || j > 0 && Labels(source[i + j]).Count != 0) resistanceBeforeArmor = false;
      if (!resistanceBeforeArmor) continue;
      // A second qualifying match makes the target ambiguous, so the rewrite is refused.
      if (found != -1) return false;
      found = i;
    }
    if (found == -1) return false;
    // The copy constructor keeps the first instruction's labels and blocks, so jumps into the
    // block now land on the new ldarg.0, which loads the Character.
    var load = new CodeInstruction(source[found]) { opcode = OpCodes.Ldarg_0, operand = null };
    // The ten removed instructions leave the stack unchanged, as does the void call that replaces
    // them; the branch target on the following ldarg.2 survives and now sits right after the call.
    rewritten.RemoveRange(found, 10);
    rewritten.InsertRange(found, new[] { load, new CodeInstruction(OpCodes.Ldarg_2), new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(TamedArmor), nameof(ApplyNonPlayerArmor))) });
    return true;
  }

  /// <summary>
  /// Reads CodeInstruction.labels through reflection so branch operands can be matched with
  /// IList.Contains.
  /// </summary>
  static IList Labels(CodeInstruction instruction) => (IList)AccessTools.Field(typeof(CodeInstruction), "labels").GetValue(instruction);

  [HarmonyPatch(typeof(Character), "RPC_Damage")]
  static class NativeArmorStage {
    /// <summary>
    /// Runs after other transpilers and sees their output; if they altered the block, the match
    /// fails and the unmodified instructions are returned.
    /// </summary>
    [HarmonyPriority(HarmonyLib.Priority.Last)]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
      var source = new List<CodeInstruction>(instructions);
      // Recomputed on every transpile, and gates GainsBossArmor.
      PatchReady = TryRewriteDamage(source, out var rewritten);
      if (!PatchReady) WolfPlugin.Log?.LogError("TORVITOR_ARMOR_INCOMPATIBLE: Character.RPC_Damage no longer has the verified native armor block. Boss armor is inactive; original damage code is preserved.");
      return PatchReady ? rewritten : source;
    }
  }
}
