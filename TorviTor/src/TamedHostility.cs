/*
 * Changes who tamed native animals treat as enemies by passing every BaseAI.IsEnemy result through
 * OverrideRelation. A pair is affected only when one side is a tamed wolf, boar, Lox, hen, Asksvin
 * or moose, or a tamed creature whose Growup grows into one. IsNativeDomestic caches that verdict
 * per character in a weak table. For such pairs, players, other tamed creatures and player-faction
 * creatures are never enemies, and other wild creatures with AI are. Passive ones are spared
 * unless the matching setting allows it, an explicit order names them, or they are aggressive.
 * Reset drops the cache.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using TorviTor.Core;

namespace TorviTor;

internal static class TamedHostility {
  /// <summary>
  /// Cached verdict for one character, tagged with the prefab it was computed for.
  /// </summary>
  private sealed class Family {
    internal int Prefab;
    internal bool Supported;
  }

  static readonly int WolfHash = "Wolf".GetStableHashCode();
  static readonly int DeerHash = "Deer".GetStableHashCode();
  static readonly int HareHash = "Hare".GetStableHashCode();

  /// <summary>
  /// Supported families, matched against the ZDO prefab or a growing creature's grown prefab.
  /// </summary>
  static readonly HashSet<int> Families = new() { "Wolf".GetStableHashCode(), "Boar".GetStableHashCode(), "Lox".GetStableHashCode(),
    "Hen".GetStableHashCode(), "Asksvin".GetStableHashCode(), "Moose".GetStableHashCode() };
  // Configured passive fauna only.
  static readonly HashSet<int> PassivePrey = new() {
    "Deer".GetStableHashCode(), "Hare".GetStableHashCode(), "Hen".GetStableHashCode(), "Chicken".GetStableHashCode() };

  /// <summary>
  /// Weak keys let destroyed characters drop out without being kept alive by the cache.
  /// </summary>
  static ConditionalWeakTable<Character, Family> families = new();
  static ConfigEntry<bool> enabled;
  static ConfigEntry<bool> hostileToPassive;

  /// <summary>
  /// False until Initialize binds the entry.
  /// </summary>
  internal static bool HostileToPassive => hostileToPassive?.Value == true;

  internal static void Initialize(ConfigFile config) {
    enabled = config.Bind("Animales domesticados", "TamedWildHostility", true,
      new ConfigDescription("Los animales nativos domesticados reconocen como enemigos a criaturas salvajes, incluso de su misma especie. Conserva aliados, jugadores e invocaciones; no agrega ataques a animales que huyen.",
        null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
    hostileToPassive = config.Bind("Animales domesticados", "HostileToPassive", false,
      new ConfigDescription("Permite atacar automáticamente fauna pasiva y dvergr no provocados. Los lobos usan Cazar venados y liebres para esas dos presas, de forma independiente. "
        + "Desactivado conserva la neutralidad del resto de pasivos, sin impedir órdenes explícitas ni defensa ante agresores. Los jabalíes adultos salvajes siguen siendo enemigos.",
        null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
  }

  internal static void Reset() => families = new ConditionalWeakTable<Character, Family>();

  /// <summary>
  /// A cache hit is reused only while the ZDO prefab still matches; otherwise the entry is
  /// replaced, with Remove first because ConditionalWeakTable.Add throws on an existing key.
  /// </summary>
  internal static bool IsNativeDomestic(Character character) {
    if (!character || character.IsPlayer() || !character.IsTamed() || !character.GetBaseAI()) return false;
    var view = character.GetComponent<ZNetView>();
    if (!view || !view.IsValid()) return false;
    int prefab = view.GetZDO().GetPrefab();
    if (families.TryGetValue(character, out var cached) && cached.Prefab == prefab) return cached.Supported;
    bool supported = Families.Contains(prefab);
    if (!supported) {
      var growup = character.GetComponent<Growup>();
      // Young animals count when their Growup's grown prefab is a supported family.
      supported = growup && growup.m_grownPrefab && Families.Contains(Utils.GetPrefabName(growup.m_grownPrefab).GetStableHashCode());
    }
    families.Remove(character);
    families.Add(character, new Family { Prefab = prefab, Supported = supported });
    return supported;
  }

  internal static bool OverrideRelation(Character a, Character b, bool nativeResult) => OverrideRelation(a, b, nativeResult, false);

  /// <summary>
  /// Same rules as IsEnemy but with explicitOrder set, so a commanded attack on passive prey is
  /// allowed; when the postfix below is active, the starting IsEnemy value has already passed
  /// through OverrideRelation.
  /// </summary>
  internal static bool CanAttackExplicitly(Character domestic, Character target) => OverrideRelation(domestic, target, domestic && target && BaseAI.IsEnemy(domestic, target), true);

  /// <summary>
  /// IsNativeDomestic requires a tamed creature and the both-tamed case returns early, so past
  /// those checks exactly one side is tamed and wild and domestic are well defined.
  /// </summary>
  static bool OverrideRelation(Character a, Character b, bool nativeResult, bool explicitOrder) {
    if (!Settings.Enabled || enabled?.Value == false || !a || !b || a == b) return nativeResult;
    if (!IsNativeDomestic(a) && !IsNativeDomestic(b)) return nativeResult; // Unmodified vanilla: no managed-companion attack rewrite.
    if (a.IsPlayer() || b.IsPlayer() || a.IsTamed() && b.IsTamed()) return false; // Never friendly fire.
    var wild = a.IsTamed() ? b : a;           // Aggression never depends on which argument order the game supplies.
    // Explicit ally detection wins before the passive filter so hostile-passive settings cannot swap allies into enemies.
    if (FriendlyFaction(wild.GetFaction())) return false;
    var ai = wild.GetBaseAI();
    if (!ai || wild.m_aiSkipTarget || wild.GetFaction() == Character.Faction.TrainingDummy) return nativeResult;
    var domestic = a.IsTamed() ? a : b;
    // Wolf against deer or hare uses Settings.HuntDeer, every other pair HostileToPassive. With
    // that setting off, a passive target is spared unless ordered or aggressive: a tamed wolf
    // meeting an unprovoked wild deer gets false with HuntDeer off and true with it on.
    if (!(IsWolfHuntingPair(domestic, wild) ? Settings.HuntDeer : HostileToPassive) && IsPassive(wild, ai) && !explicitOrder && !HasOrderedTarget(domestic, wild) && !IsActiveAggressor(ai)) return false;
    return true;
  }

  static bool IsWolfHuntingPair(Character domestic, Character wild) {
    var domesticView = domestic.GetComponent<ZNetView>();
    var wildView = wild.GetComponent<ZNetView>();
    if (!domesticView || !domesticView.IsValid() || domesticView.GetZDO().GetPrefab() != WolfHash || !wildView || !wildView.IsValid()) return false;
    int prefab = wildView.GetZDO().GetPrefab();
    return prefab == DeerHash || prefab == HareHash;
  }

  /// <summary>
  /// Dvergr are passive only while not aggravated, any AnimalAI is passive, and others are passive
  /// only if their prefab is in PassivePrey.
  /// </summary>
  static bool IsPassive(Character character, BaseAI ai) {
    if (character.GetFaction() == Character.Faction.Dverger) return !ai.IsAggravated();
    if (ai is AnimalAI) return true;
    var view = character.GetComponent<ZNetView>();
    int prefab = view && view.IsValid() ? view.GetZDO().GetPrefab() : 0;
    return PassivePrey.Contains(prefab);
  }

  /// <summary>
  /// True while the domestic's WolfState names this character as its manual target and the manual
  /// window has not expired.
  /// </summary>
  static bool HasOrderedTarget(Character domestic, Character target) {
    var state = domestic.GetComponent<WolfState>();
    return state && state.Ready && WolfAiClock.Now < state.ManualUntil && state.ManualTarget == target.GetZDOID();
  }

  /// <summary>
  /// Aggravated, or a MonsterAI currently targeting a player, a tamed creature or a player-faction
  /// creature.
  /// </summary>
  static bool IsActiveAggressor(BaseAI wildAI) {
    if (wildAI.IsAggravated()) return true;
    var monster = wildAI as MonsterAI;
    var target = monster ? monster.GetTargetCreature() : null;
    return target && (target.IsPlayer() || target.IsTamed() || FriendlyFaction(target.GetFaction()));
  }

  static bool FriendlyFaction(Character.Faction faction) => faction is Character.Faction.Players or Character.Faction.PlayerSpawned;

  [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
  static class Relationships {
    /// <summary>
    /// Rewrites every IsEnemy result, leaving it unchanged for pairs without a native domestic.
    /// </summary>
    static void Postfix(Character a, Character b, ref bool __result) => __result = OverrideRelation(a, b, __result);
  }
}
