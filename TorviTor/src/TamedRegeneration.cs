/*
 * Replaces the game's regeneration for eligible tamed animals and registered escort summons with a
 * configurable heal, using per-creature observations plus time stamps stored on the creature's
 * ZDO. On each regeneration update, RegenerationPatch calls TryHandle; when that returns true, the
 * native timer is zeroed and the original method is skipped. Combat time is stamped on the ZDO
 * both by threat detection in TryHandle and by DamagePatch through RecordDamage. TamedRegenPolicy
 * turns that stamp and the elapsed seconds into a heal amount. Runtime state sits in a weak table
 * keyed by Character and is cleared whenever this peer is not the owner, and
 * InitializeCompatibility wraps another handler's prefix so it stands aside for creatures handled
 * here.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using TorviTor.Core;

namespace TorviTor;

internal static class TamedRegeneration
{
    /// <summary>
    /// Harmony owner id whose UpdateRegeneration prefixes InitializeCompatibility wraps, and which
    /// RegenerationPatch is ordered before.
    /// </summary>
    internal const string TamedRegenGuid = "geo.valheim.tamedregen";
    /// <summary>
    /// ZDO key for the last regeneration tick, stored as Stamp ticks (seconds times 10,000,000); a
    /// missing value reads back as -1.
    /// </summary>
    internal const string TickKey = "torvitor.regen.tick";
    /// <summary>
    /// ZDO key for the last combat moment, in the same encoding; both TryHandle and RecordDamage
    /// write it.
    /// </summary>
    internal const string CombatKey = "torvitor.regen.combatAt";
    private const double TicksPerSecond = 10000000.0;
    /// <summary>
    /// Stable hashes of the adult prefab names that qualify; juveniles qualify through the prefab
    /// their Growup turns into.
    /// </summary>
    private static readonly HashSet<int> Adults =
    [
        StringExtensionMethods.GetStableHashCode("Wolf"),
        StringExtensionMethods.GetStableHashCode("Boar"),
        StringExtensionMethods.GetStableHashCode("Lox"),
        StringExtensionMethods.GetStableHashCode("Hen"),
        StringExtensionMethods.GetStableHashCode("Asksvin"),
        StringExtensionMethods.GetStableHashCode("Moose")
    ];
    /// <summary>
    /// The animal AI's private target, which HasThreat checks in addition to GetTargetCreature.
    /// </summary>
    private static readonly AccessTools.FieldRef<AnimalAI, Character> AnimalTarget =
        AccessTools.FieldRefAccess<AnimalAI, Character>("m_target");
    /// <summary>
    /// The native regeneration timer, zeroed whenever this class takes over a tick.
    /// </summary>
    private static readonly AccessTools.FieldRef<BaseAI, float> NativeTimer =
        AccessTools.FieldRefAccess<BaseAI, float>("m_regenTimer");
    /// <summary>
    /// Weak keys let entries disappear together with their characters; Reset swaps in a whole new
    /// table.
    /// </summary>
    private static ConditionalWeakTable<Character, Observation> observations = new();
    private static bool Ready => WolfBlessingProgress.ConfigurationReady;
    private static double Now => WolfState.Now;

    private sealed class Observation
    {
        internal bool HadThreat;
        internal bool Combat;
        internal float LastAmount;
        internal readonly TamedRegenClock Clock = new();
        /// <summary>
        /// -1 means no heal has been applied yet; LogDiagnostics then prints an age of -1.
        /// </summary>
        internal double LastHealAt = -1;
        internal string Status = "initial";
    }

    /// <summary>
    /// Discards all in-memory observations; the stamps stored on ZDOs are left as they are.
    /// </summary>
    internal static void Reset() =>
        observations = new ConditionalWeakTable<Character, Observation>();

    /// <summary>
    /// For each UpdateRegeneration prefix owned by that id with a bool return and a BaseAI first
    /// parameter, patches that prefix itself with AllowOtherRegeneration; any other signature only
    /// logs a warning.
    /// </summary>
    internal static void InitializeCompatibility(Harmony harmony)
    {
        Patches? regen = Harmony.GetPatchInfo(AccessTools.Method(typeof(BaseAI), "UpdateRegeneration"));
        if (regen == null) return;
        foreach (Patch patch in regen.Prefixes)
        {
            if (patch.owner != TamedRegenGuid) continue;
            System.Reflection.MethodInfo method = patch.PatchMethod;
            var parameters = method.GetParameters();
            if (method.ReturnType != typeof(bool) || parameters.Length == 0 ||
                parameters[0].ParameterType != typeof(BaseAI))
            {
                WolfPlugin.Log.LogWarning("TORVITOR_REGEN incompatible TamedRegen handler; disable TamedRegen to avoid overlapping regeneration.");
                continue;
            }
            harmony.Patch(method,
                prefix: new HarmonyMethod(typeof(TamedRegeneration), nameof(AllowOtherRegeneration)));
            WolfPlugin.Log.LogInfo("TORVITOR_REGEN TamedRegen coexistence enabled for native domestic animals and their young.");
        }
    }

    /// <summary>
    /// __0 binds the wrapped prefix's first argument by position. The other handler runs for
    /// ineligible creatures, or on the owner once configuration is ready with regeneration turned
    /// off; otherwise it is skipped and reports false.
    /// </summary>
    private static bool AllowOtherRegeneration(BaseAI __0, ref bool __result)
    {
        Character? character = __0 ? __0.GetComponent<Character>() : null;
        if (!IsEligible(character)) return true;
        if (character!.GetComponent<ZNetView>().IsOwner() && Ready &&
            (!Settings.Enabled || !Settings.RegenEnabled)) return true;
        __result = false;
        return false;
    }

    /// <summary>
    /// Escorts qualify only when summon settings allow them, the schema int is 1 and the owner long
    /// is non-zero; other creatures need an adult prefab or a Growup whose m_grownPrefab is one,
    /// e.g. a juvenile growing into Wolf.
    /// </summary>
    internal static bool IsEligible(Character? character)
    {
        if (!character || character.IsPlayer() || !character.IsTamed() || !character.GetBaseAI())
            return false;
        var view = character.GetComponent<ZNetView>();
        if (!view || !view.IsValid()) return false;
        if (SummonState.IsEscort(character))
        {
            ZDO data = view.GetZDO();
            return SummonSettings.EnabledFor(character) &&
                data.GetInt("sagacompanions.summon.schema", 0) == 1 &&
                data.GetLong("sagacompanions.summon.owner", 0L) != 0L;
        }
        if (Adults.Contains(view.GetZDO().GetPrefab())) return true;
        var growup = character.GetComponent<Growup>();
        return growup && growup.m_grownPrefab &&
            Adults.Contains(StringExtensionMethods.GetStableHashCode(Utils.GetPrefabName(growup.m_grownPrefab)));
    }

    /// <summary>
    /// The upper bound keeps Stamp inside long range: 922337203685 times 10,000,000 is about
    /// 9.22e18, just below long.MaxValue.
    /// </summary>
    private static bool ValidTime(double now) =>
        !double.IsNaN(now) && !double.IsInfinity(now) && now >= 0D && now < 922337203685.0;

    /// <summary>
    /// For example, 1.23456789 s becomes 12345678.9, which rounds to 12345679 ticks.
    /// </summary>
    private static long Stamp(double now) => (long)Math.Round(now * TicksPerSecond);

    private static double ReadTime(ZDO data, string key)
    {
        long stored = data.GetLong(key, -1L);
        return stored >= 0 ? stored / TicksPerSecond : -1D;
    }

    /// <summary>
    /// Only acts on an existing observation; clearing HadThreat stops the next update from treating
    /// the gap as a threat that just ended.
    /// </summary>
    private static void ResetObservation(Character? character, string reason)
    {
        if (!character || !observations.TryGetValue(character, out Observation? current)) return;
        current.Clock.Reset();
        current.HadThreat = false;
        current.Status = reason;
    }

    /// <summary>
    /// A threat is a live target creature, a live private animal target, a monster static target,
    /// or the character itself mid-attack.
    /// </summary>
    private static bool HasThreat(BaseAI ai, Character character)
    {
        Character? target = ai.GetTargetCreature();
        if (target && !target!.IsDead()) return true;
        if (ai is AnimalAI animal)
        {
            target = AnimalTarget(animal);
            if (target && !target!.IsDead()) return true;
        }
        return ai is MonsterAI monster && monster.GetStaticTarget() || character.InAttack();
    }

    /// <summary>
    /// A true return means this class owns the tick and native regeneration is suppressed, which
    /// covers remote owners, pending configuration and a bad clock. Ineligible creatures and
    /// disabled settings return false, so the native code runs for them.
    /// </summary>
    internal static bool TryHandle(BaseAI ai, double now)
    {
        if (!ai) return false;
        Character? character = ai.GetComponent<Character>();
        if (!IsEligible(character))
        {
            ResetObservation(character, "outside-scope");
            return false;
        }
        var view = character!.GetComponent<ZNetView>();
        if (!view.IsOwner())
        {
            ResetObservation(character, "remote-owner");
            return true;
        }
        ZDO data = view.GetZDO();
        if (!Ready)
        {
            ResetObservation(character, "waiting-config");
            if (ValidTime(now)) data.Set(ZDOVars.s_worldTimeHash, Stamp(now));
            return true;
        }
        if (!Settings.Enabled || !Settings.RegenEnabled)
        {
            ResetObservation(character, "disabled");
            return false;
        }
        if (!ValidTime(now))
        {
            ResetObservation(character, "invalid-clock");
            return true;
        }
        Observation observation = observations.GetOrCreateValue(character);
        double previousTick = ReadTime(data, TickKey);
        bool threat = HasThreat(ai, character);
        double lastCombat = ReadTime(data, CombatKey);
        // The combat stamp is refreshed when a threat is seen and the stored stamp is missing or
        // at least 0.5 s old, when a threat has just ended, or when the stored time lies in the
        // future. A steady threat therefore writes at 10.0, 10.5, 11.0 and so on.
        if ((threat && (lastCombat < 0 || now - lastCombat >= 0.5)) ||
            (!threat && observation.HadThreat) || lastCombat > now)
        {
            lastCombat = now;
            data.Set(CombatKey, Stamp(now));
        }
        observation.HadThreat = threat;
        observation.Combat = TamedRegenPolicy.IsInCombat(now, threat, lastCombat,
            Settings.RegenQuietSeconds);
        bool alive = !character.IsDead() && character.GetHealth() > 0F;
        bool suspended = data.GetBool(ZDOVars.s_sleeping, false) ||
            data.GetBool("isRecoveringFromStun", false);
        // Sleeping, stunned or dead creatures do not heal; their clock restarts, and the tick
        // stamp is rewritten only when it is absent, in the future or at least 1 s old.
        if (!alive || suspended)
        {
            observation.Clock.Reset();
            observation.Status = alive ? "suspended" : "dead";
            if (previousTick < 0 || now - previousTick >= 1.0 || previousTick > now)
            {
                data.Set(TickKey, Stamp(now));
                data.Set(ZDOVars.s_worldTimeHash, Stamp(now));
            }
            return true;
        }
        double seconds = 0;
        // TryAdvance reports whether a heal step is due and how many seconds it covers;
        // ShouldWriteStamp decides whether this update persists the stamps.
        bool tick = observation.Clock.TryAdvance(now, previousTick, true, out seconds);
        observation.Status = observation.Clock.LastAdvanceReason;
        if (observation.Clock.ShouldWriteStamp)
        {
            data.Set(TickKey, Stamp(now));
            data.Set(ZDOVars.s_worldTimeHash, Stamp(now));
        }
        if (!tick) return true;
        var tameable = character.GetComponent<Tameable>();
        bool hungry = !SummonState.IsEscort(character) && tameable && tameable.IsHungry();
        float before = character.GetHealth();
        float amount = TamedRegenPolicy.HealAmount(before, character.GetMaxHealth(), seconds,
            observation.Combat, hungry, alive, Settings.RegenCombatPercent,
            Settings.RegenQuietPercent, Settings.RegenRequiresFood);
        observation.LastAmount = 0F;
        if (amount <= 0F)
        {
            // Explains a zero amount: hunger comes first when food is required, then full health,
            // otherwise the rate itself is zero.
            observation.Status = Settings.RegenRequiresFood && hungry ? "hungry" :
                before >= character.GetMaxHealth() ? "full" : "rate-zero";
            return true;
        }
        // Ownership is checked again right before health is changed.
        if (!view.IsOwner())
        {
            ResetObservation(character, "authority-changed");
            return true;
        }
        character.SetHealth(before);
        character.Heal(amount, false);
        // Records the real gain, so a heal capped at maximum health shows the smaller value.
        observation.LastAmount = Mathf.Max(0F, character.GetHealth() - before);
        observation.LastHealAt = now;
        observation.Status = observation.Combat ? "combat" : "quiet";
        return true;
    }

    /// <summary>
    /// Writes a combat stamp only on the owner, and only when the policy sees real health loss
    /// between the pre-damage value and current health.
    /// </summary>
    internal static void RecordDamage(Character? character, float before, double now)
    {
        if (!Ready || !Settings.Enabled || !Settings.RegenEnabled || !ValidTime(now) ||
            !IsEligible(character) ||
            !TamedRegenPolicy.HasActualHealthLoss(before, character!.GetHealth())) return;
        var view = character.GetComponent<ZNetView>();
        if (view.IsOwner()) view.GetZDO().Set(CombatKey, Stamp(now));
    }

    internal static void LogDiagnostics()
    {
        WolfPlugin.Log.LogInfo(FormattableString.Invariant(
            $"TORVITOR_REGEN enabled={Settings.Enabled && Settings.RegenEnabled} configReady={Ready} combatPercent={Settings.RegenCombatPercent:0.###} quietPercent={Settings.RegenQuietPercent:0.###} quietSeconds={Settings.RegenQuietSeconds:0.###} requiresFood={Settings.RegenRequiresFood} families=Wolf,Boar,Lox,Hen,Asksvin,Moose juveniles=True registeredSkeletons={SummonSettings.Active} registeredSpirits={SummonSettings.SpiritsActive} summonFoodRequired=False trollRegen=excluded"));
        foreach (Character character in Character.GetAllCharacters())
        {
            if (!IsEligible(character)) continue;
            var view = character.GetComponent<ZNetView>();
            var tameable = character.GetComponent<Tameable>();
            observations.TryGetValue(character, out Observation? observation);
            // Quotes become apostrophes and line breaks become spaces, keeping each record on one
            // log line with a quoted name.
            string name = view.GetZDO().GetString(ZDOVars.s_tamedName, string.Empty)
                .Replace('"', '\'').Replace('\n', ' ').Replace('\r', ' ');
            double lastCombat = ReadTime(view.GetZDO(), CombatKey);
            // quietRemaining is clamped at zero; for example, 10 quiet seconds with the last
            // combat 4 s ago prints 6.00s.
            WolfPlugin.Log.LogInfo(FormattableString.Invariant(
                $"TORVITOR_REGEN_STATE id={character.GetZDOID()} name=\"{name}\" prefab={Utils.GetPrefabName(character.gameObject)} owner={view.IsOwner()} juvenile={(bool)character.GetComponent<Growup>()} health={character.GetHealth():0.###}/{character.GetMaxHealth():0.###} hungry={tameable && tameable.IsHungry()} status={observation?.Status ?? "unobserved"} combat={observation?.Combat ?? false} quietRemaining={(lastCombat >= 0 ? Math.Max(0, Settings.RegenQuietSeconds - (Now - lastCombat)) : 0):0.00}s lastHeal={observation?.LastAmount ?? 0:0.###} lastHealAge={(observation is { LastHealAt: >= 0 } recorded ? Now - recorded.LastHealAt : -1):0.00}s"));
        }
    }

    [HarmonyPatch(typeof(BaseAI), "UpdateRegeneration")]
    private static class RegenerationPatch
    {
        /// <summary>
        /// Runs first and before the other handler, so TryHandle decides before any other prefix.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        [HarmonyBefore(TamedRegenGuid)]
        private static bool Prefix(BaseAI __instance)
        {
            if (!TryHandle(__instance, Now)) return true;
            NativeTimer(__instance) = 0F;
            return false;
        }
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.UpdateAI))]
    private static class OwnershipPatch
    {
        /// <summary>
        /// Whenever this peer is not the owner, the observation is cleared, so a regained ownership
        /// starts a fresh clock.
        /// </summary>
        private static void Prefix(BaseAI __instance)
        {
            var view = __instance.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner())
                ResetObservation(__instance.GetComponent<Character>(), "remote-owner");
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    private static class DamagePatch
    {
        /// <summary>
        /// __state carries the health from before the damage into the postfix.
        /// </summary>
        private static void Prefix(Character __instance, out float __state) =>
            __state = __instance.GetHealth();

        private static void Postfix(Character __instance, float __state) =>
            RecordDamage(__instance, __state, Now);
    }
}
