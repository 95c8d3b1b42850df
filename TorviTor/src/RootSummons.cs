/*
 * Tags each tentaroot spawned by a player's green-roots staff with the caster's player ID, clamped
 * Elemental Magic skill and staff quality in its ZDO, then rescales its health and replaces its
 * targeting, hit filtering and immobilize chance. The Setup prefix snapshots the cast per ability.
 * Each step of the spawn coroutine pushes a thread-static scope, the Humanoid.Awake postfix writes
 * that snapshot into the new root's ZDO, and the step's postfix marks schema 1 and applies health.
 * Initialize must run once before any spawn, and Tick, called repeatedly, resets cached casts when
 * the network or world changes and reapplies health once per real second. RootRuntime components
 * register in two dictionaries, keyed by Character and by AI, so every patch can skip non-root
 * creatures cheaply.
 */
namespace TorviTor;

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

// Reuses Valheim's native tentaroot cast end-to-end: vanilla spawns, parents,
// initializes, grounds, transfers, scales per player and starts growth. This
// file only owns the exact recipe snapshot plus health, aggro, and live tuning.
internal static class RootSummons {
    /// <summary>
    /// Compared against the prefab name of characters and of spawn-ability prefabs to recognise a
    /// tentaroot.
    /// </summary>
    internal const string Prefab = "staff_greenroots_tentaroot";

    /// <summary>
    /// ZDO keys written by Capture. A root counts as managed only when the schema is 1, the owner
    /// is nonzero, the skill is finite and the quality is above zero.
    /// </summary>
    internal const string OwnerKey = "sagacompanions.root.owner";
    internal const string SchemaKey = "sagacompanions.root.schema";
    internal const string SkillKey = "sagacompanions.root.elemental";
    internal const string QualityKey = "sagacompanions.root.quality";
    /// <summary>
    /// Health read from the root at capture, or 250 when it is not positive. ApplyHealth restores
    /// it once the settings are switched off.
    /// </summary>
    private const string NativeHealthKey = "sagacompanions.root.nativehealth";
    /// <summary>
    /// True while the formula health is applied. When settings are inactive and this is false,
    /// there is nothing to undo.
    /// </summary>
    private const string ScaledKey = "sagacompanions.root.scaled";

    /// <summary>
    /// Per-cast snapshot built by Snapshot: owner player ID, skill clamped to 0..100 and quality
    /// capped at 10000.
    /// </summary>
    private sealed class Cast {
        internal long Owner;
        internal float Skill;
        internal int Quality;
    }
    /// <summary>
    /// One frame of the scope stack for a single coroutine step. Previous lets nested steps restore
    /// the outer scope, and Spawned collects the roots captured during this step for FinishStep and
    /// EndStep.
    /// </summary>
    private sealed class Scope {
        internal Cast Cast;
        internal Scope Previous;
        internal readonly List<RootRuntime> Spawned = new();
    }

    /// <summary>
    /// Top of the scope stack on this thread. Capture only tags roots while it is non-null, which
    /// is inside a root-spawn step.
    /// </summary>
    [ThreadStatic] private static Scope current;
    /// <summary>
    /// Filled by RootRuntime.Awake and emptied by OnDestroy, so the counts are zero when no root is
    /// loaded.
    /// </summary>
    private static readonly Dictionary<Character, RootRuntime> Roots = new();
    private static readonly Dictionary<BaseAI, RootRuntime> RootsByAI = new();
    /// <summary>
    /// Direct access to MonsterAI's private creature and static targets, so the patches can
    /// overwrite and compare what the AI is chasing.
    /// </summary>
    private static readonly AccessTools.FieldRef<MonsterAI, Character> NativeTarget =
        AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
    private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> NativeStructure =
        AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");
    /// <summary>
    /// Weakly keyed, so abilities can still be collected. It is not readonly because Tick and
    /// Shutdown replace it to drop every cached cast.
    /// </summary>
    private static ConditionalWeakTable<SpawnAbility, Cast> Casts = new();
    private static readonly AccessTools.FieldRef<SpawnAbility, Character> Caster =
        AccessTools.FieldRefAccess<SpawnAbility, Character>("m_owner");
    private static readonly AccessTools.FieldRef<SpawnAbility, ItemDrop.ItemData> Weapon =
        AccessTools.FieldRefAccess<SpawnAbility, ItemDrop.ItemData>("m_weapon");
    /// <summary>
    /// Compared with a ZDO's prefab hash in RecordHit.
    /// </summary>
    private static readonly int RootHash = "staff_greenroots_tentaroot".GetStableHashCode();

    // Managed roots pick the nearest reachable hostile creature or ballista themselves.
    [HarmonyPatch(typeof(BaseAI), "FindEnemy")]
    private static class RootTargetSearch {
        /// <summary>
        /// For an owned, managed root while settings are active, this replaces the native search
        /// entirely. Both AI target fields are overwritten (one of them is always null) and the AI
        /// is alerted if anything was found. Returning false skips the original.
        /// </summary>
        private static bool Prefix(BaseAI __instance, ref Character __result) {
            if (RootsByAI.Count == 0 || !RootsByAI.TryGetValue(__instance, out RootRuntime state) || !state.IsOwner
                || !RootSummonSettings.Active || !Managed(state))
                return true;
            __result = FindReachableEnemy(state, out RootBallistaTarget structure);
            NativeTarget(state.AI) = __result;
            NativeStructure(state.AI) = structure;
            if (__result || structure) state.AI.Alert();
            return false;
        }
    }

    [HarmonyPatch(typeof(BaseAI), "CanSeeTarget", new[] { typeof(Character) })]
    private static class SenseCreature {
        // Only the root's current creature target is judged here. Sight becomes a plain range
        // test, with no line-of-sight check. Example: attack range 7 and target radius 0.5 give
        // reach 7.5, so a target 7.4 m away counts as seen even behind a wall.
        private static bool Prefix(BaseAI __instance, Character target, ref bool __result) {
            if (!target || !RootsByAI.TryGetValue(__instance, out RootRuntime state) || !state.IsOwner
                || !RootSummonSettings.Active || !Managed(state) || NativeTarget(state.AI) != target) return true;
            float reach = state.AttackRange + target.GetRadius();
            __result = (target.transform.position - state.transform.position).sqrMagnitude < reach * reach;
            return false;
        }
    }

    [HarmonyPatch(typeof(BaseAI), "CanSeeTarget", new[] { typeof(StaticTarget) })]
    private static class SenseBallista {
        // A hostile ballista that is already the root's static target is always treated as
        // visible.
        private static bool Prefix(BaseAI __instance, StaticTarget target, ref bool __result) {
            if (target is not RootBallistaTarget || !RootsByAI.TryGetValue(__instance, out RootRuntime state) || !state.IsOwner
                || !RootSummonSettings.Active || !Managed(state) || NativeStructure(state.AI) != target) return true;
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "DoAttack")]
    private static class RootAttackDiagnostics {
        /// <summary>
        /// Counts only attacks that DoAttack reports as started. When there is no creature target,
        /// the target is named after the ballista.
        /// </summary>
        private static void Postfix(MonsterAI __instance, Character target, bool __result) {
            if (!__result || !RootsByAI.TryGetValue(__instance, out RootRuntime state)) return;
            state.AttacksStarted++;
            state.LastAttackTarget = target ? WolfState.PrefabName(target.gameObject) :
                NativeStructure(__instance) is RootBallistaTarget ? "piece_Charred_Balista" : "none";
        }
    }

    // Hits from allies on a managed root are dropped.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static class RootFriendlyFire {
        /// <summary>
        /// Runs first among prefixes so that an ally's hit on a managed root is dropped before
        /// anything else sees it. Hits with no attacker, and any hit on an unmanaged root, go
        /// through untouched.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Character __instance, HitData hit) {
            if (Roots.Count == 0 || !Roots.TryGetValue(__instance, out RootRuntime state) || hit == null
                || hit.m_attacker.IsNone() || !state.IsOwner || !RootSummonSettings.Active || !Managed(state)) return true;
            if (!TrollDamage.IsAlly(hit.GetAttacker())) return true;
            state.FriendlyHitsBlocked++;
            return false;
        }
    }

    // Native staff Setup receives the exact tool and level used for this cast.
    [HarmonyPatch(typeof(SpawnAbility), "Setup")]
    private static class RememberCast {
        /// <summary>
        /// ConditionalWeakTable.Add throws on an existing key, so the old entry is removed first. A
        /// failed snapshot returns before that, leaving any earlier entry for the ability in place.
        /// </summary>
        private static void Prefix(SpawnAbility __instance, Character owner, ItemDrop.ItemData item) {
            Cast cast = Snapshot(__instance, owner, item);
            if (cast == null) return;
            Casts.Remove(__instance);
            Casts.Add(__instance, cast);
        }
    }

    // Native Spawn calls Humanoid.Awake before placement and persistence work.
    // The enclosing SpawnAbility scope has exact caster/tool data.
    [HarmonyPatch(typeof(Humanoid), "Awake")]
    private static class CaptureExactSpawn {
        /// <summary>
        /// Humanoid.Awake runs inside the coroutine step, so the current scope is still set when
        /// Capture reads it.
        /// </summary>
        private static void Postfix(Humanoid __instance) => Capture(__instance);
    }

    [HarmonyPatch(typeof(Character), "SetupMaxHealth")]
    private static class RebuildHealth {
        /// <summary>
        /// Ensures a RootRuntime exists, since adding one runs its Awake and registers it.
        /// Unmanaged or non-owned roots keep native health. While configuration is not ready the
        /// native setup is skipped entirely, and otherwise native setup only runs when ApplyHealth
        /// declines.
        /// </summary>
        private static bool Prefix(Character __instance) {
            if (!IsRoot(__instance)) return true;
            var state = __instance.GetComponent<RootRuntime>();
            if (!state && __instance is Humanoid humanoid) {
                state = __instance.gameObject.AddComponent<RootRuntime>();
                state.Character = humanoid;
            }
            if (!Managed(state) || !state.IsOwner) return true;
            if (!WolfBlessingProgress.ConfigurationReady) return false;
            return !ApplyHealth(state);
        }
    }

    /// <summary>
    /// Linear from BaseHealth at skill 0 to HealthAt100 at skill 100, with a non-finite skill
    /// treated as 0. Example: with 100 and 500 configured, skill 50 gives 300.
    /// </summary>
    internal static float HealthForSkill(float skill) =>
        Mathf.Lerp(RootSummonSettings.BaseHealth, RootSummonSettings.HealthAt100,
            Finite(skill) ? Mathf.Clamp01(skill / 100f) : 0f);

    /// <summary>
    /// Quality is clamped to 1..10000, then base + (quality − 1) × per-level, capped at the cap and
    /// converted to 0..1. Example: base 10, per-level 5, cap 30: quality 3 gives 20%, i.e. 0.2, and
    /// quality 10 gives 55%, capped to 0.3.
    /// </summary>
    internal static float ChanceForQuality(int quality) => Mathf.Clamp01(Math.Min(
        RootSummonSettings.ChanceCapPercent,
        RootSummonSettings.BaseChancePercent + (Math.Max(1, Math.Min(10000, quality)) - 1f) *
        RootSummonSettings.ChancePerLevelPercent) / 100f);

    /// <summary>
    /// A missing skill key reads as NaN and fails the finite test, so a root tagged by an
    /// interrupted capture stays unmanaged.
    /// </summary>
    private static bool Managed(RootRuntime state) => state && state.Character && IsRoot(state.Character) && state.Data is not null &&
        state.Data.GetInt(SchemaKey) == 1 && state.Data.GetLong(OwnerKey) != 0L &&
        Finite(state.Data.GetFloat(SkillKey, float.NaN)) && state.Data.GetInt(QualityKey) > 0;
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    private static bool Positive(float value) => Finite(value) && value > 0f;

    /// <summary>
    /// Per-root component holding cached references, diagnostic counters and the original
    /// FleeInLava flag while the formula overrides it.
    /// </summary>
    internal sealed class RootRuntime : MonoBehaviour {
        internal Humanoid Character;
        internal ZNetView View;
        internal MonsterAI AI;
        internal int FriendlyHitsBlocked;
        internal int AttacksStarted;
        internal int ConfirmedHits;
        internal float LastHealthLoss;
        internal string LastAttackTarget = "none";
        internal bool? NativeFleeInLava;
        /// <summary>
        /// Uses the equipped weapon's AI attack range, or 7 when nothing is equipped.
        /// </summary>
        internal float AttackRange => Character.GetCurrentWeapon()?.m_shared.m_aiAttackRange ?? 7f;
        internal ZDO Data => View && View.IsValid() ? View.GetZDO() : null;
        internal bool IsOwner => View && View.IsValid() && View.IsOwner();
        /// <summary>
        /// Runs as soon as the component is added, so AddComponent in Capture or RebuildHealth
        /// registers the root immediately.
        /// </summary>
        private void Awake() {
            Character = GetComponent<Humanoid>();
            View = GetComponent<ZNetView>();
            AI = GetComponent<MonsterAI>();
            Roots[Character] = this;
            if (AI) RootsByAI[AI] = this;
        }
        private void OnDestroy() {
            // A reference check rather than Unity's null test, so entries are still removed when
            // the Unity objects are already destroyed.
            if (Character is not null) Roots.Remove(Character);
            if (AI is not null) RootsByAI.Remove(AI);
        }
    }

    // Each native chance read during a managed root's melee strike is replaced
    // by the quality-based immobilize chance.
    private static float AttackChance(float nativeChance, Attack attack) {
        // Called from the transpiled DoMeleeAttack with the native chance and the attack. Any
        // attack not from an owned, managed root gets the native value back unchanged.
        if (Roots.Count == 0 || attack is null) return nativeChance;
        Humanoid attacker = Attacker(attack);
        if (!attacker || !Roots.TryGetValue(attacker, out RootRuntime state) || !state.IsOwner ||
            !RootSummonSettings.Active || !Managed(state)) return nativeChance;
        return ChanceForQuality(state.Data.GetInt(QualityKey, 1));
    }

    // Managed root melee strikes hit through walls and use the quality-based chance.
    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    private static class RootMeleeProbability {
        /// <summary>
        /// Saves the outer piercing attack and this attack's wall flag so that nested or failed
        /// calls can restore them. Only a managed root's strike is marked as piercing and allowed
        /// through walls.
        /// </summary>
        private static void Prefix(Attack __instance, out (Attack, bool) __state) {
            __state = (piercingStrike, __instance.m_hitThroughWalls);
            piercingStrike = null;
            if (Roots.Count == 0) return;
            Humanoid attacker = Attacker(__instance);
            RootRuntime state;
            if (!attacker || !Roots.TryGetValue(attacker, out state) || !state.IsOwner ||
                !RootSummonSettings.Active || !Managed(state)) return;
            piercingStrike = __instance;
            __instance.m_hitThroughWalls = true;
        }
        /// <summary>
        /// Runs even when the strike throws. The wall flag is restored only if this attack was
        /// marked, the outer piercing attack is reinstated, and the exception is returned so it
        /// propagates unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception, Attack __instance, (Attack, bool) __state) {
            if (piercingStrike == __instance) __instance.m_hitThroughWalls = __state.Item2;
            piercingStrike = __state.Item1;
            return __exception;
        }
        private static readonly System.Reflection.FieldInfo AttackChanceField =
            AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), nameof(ItemDrop.ItemData.SharedData.m_attackStatusEffectChance));
        private static readonly MethodInfo AttackChanceMethod = AccessTools.Method(typeof(RootSummons), nameof(AttackChance));
        /// <summary>
        /// After each load of the chance field the float is on the stack. Pushing argument 0 (the
        /// Attack) and calling AttackChance(float, Attack) leaves the replacement float in its
        /// place. Any count other than two throws, so the patch fails instead of half-applying.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
            var output = new List<CodeInstruction>();
            int replaced = 0;
            foreach (CodeInstruction instruction in instructions) {
                output.Add(instruction);
                // Each read of the shared chance is handed to AttackChance together
                // with this attack; fail if Valheim stops having exactly two reads.
                if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, AttackChanceField)) {
                    output.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    output.Add(new CodeInstruction(OpCodes.Call, AttackChanceMethod));
                    replaced++;
                }
            }
            if (replaced != 2)
                throw new InvalidOperationException("Native root probability integration changed: expected two melee chance reads, got " + replaced);
            return output;
        }
    }

    // During a root strike only hostile creatures and hostile ballistas register as hits.
    [ThreadStatic] private static Attack piercingStrike;
    [HarmonyPatch(typeof(Attack), "AddHitPoint")]
    private static class PassThroughScenery {
        /// <summary>
        /// Only the marked strike is filtered. Characters must pass both hostility checks, and
        /// anything else registers only if it has a hostile RootBallistaTarget in its parents, so
        /// scenery never registers as a hit.
        /// </summary>
        private static bool Prefix(Attack __instance, GameObject go) {
            if (piercingStrike != __instance) return true;
            if (!go) return false;
            Humanoid owner = Attacker(__instance);
            if (go.TryGetComponent(out Character target))
                return TrollDamage.Hostile(owner, target) && BaseAI.IsEnemy(owner, target);
            var structure = go.GetComponentInParent<RootBallistaTarget>();
            return structure && structure.Hostile;
        }
    }
    private static readonly AccessTools.FieldRef<Attack, Humanoid> Attacker =
        AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

    /// <summary>
    /// Aborts under the passive-mobs global key unless the AI is passive-aggressive. Players, the
    /// root itself and skip-target creatures are ignored. Each accepted creature shrinks best to
    /// its surface distance, so later ones must be closer. Example: range 7, creature A at 6 m with
    /// radius 1 has reach 8 and is accepted, making best 5; creature B at 6 m with radius 0.5 then
    /// has reach 5.5 and is rejected.
    /// </summary>
    private static Character FindReachableEnemy(RootRuntime state, out RootBallistaTarget structure) {
        structure = null;
        if (!state.AI.m_passiveAggresive && ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.PassiveMobs)) return null;
        Vector3 origin = state.transform.position;
        float best = state.AttackRange;
        Character creature = null;
        foreach (Character candidate in Character.GetAllCharacters()) {
            if (!candidate || candidate == state.Character || candidate.m_aiSkipTarget || candidate.IsPlayer()) continue;
            float sqrDistance = (candidate.transform.position - origin).sqrMagnitude;
            float reach = best + candidate.GetRadius();
            if (sqrDistance >= reach * reach || !TrollDamage.Hostile(state.Character, candidate) ||
                candidate.GetBaseAI().IsSleeping() || !BaseAI.IsEnemy(state.Character, candidate)) continue;
            creature = candidate;
            best = Mathf.Max(0f, Mathf.Sqrt(sqrDistance) - candidate.GetRadius());
        }
        // A ballista returned within the remaining distance wins, and the creature is discarded.
        structure = RootBallistaTarget.Closest(origin, best);
        return structure ? null : creature;
    }

    /// <summary>
    /// Locates the iterator state-machine type behind SpawnAbility.Spawn, by its attribute or by
    /// nested-type name, and the field holding the ability. It then brackets every MoveNext step
    /// with BeginStep, FinishStep and EndStep. It throws if either cannot be found, and the flag
    /// prevents double patching.
    /// </summary>
    internal static void Initialize(Harmony harmony) {
        if (initialized) return;
        Type iterator = AccessTools.Method(typeof(SpawnAbility), "Spawn")?.GetCustomAttribute<IteratorStateMachineAttribute>()?.StateMachineType ??
            AccessTools.Inner(typeof(SpawnAbility), "<Spawn>d__3");
        iteratorAbility = iterator == null ? null : AccessTools.Field(iterator, "<>4__this");
        MethodInfo move = iterator == null ? null : AccessTools.Method(iterator, "MoveNext");
        if (move == null || iteratorAbility == null) throw new MissingMethodException("Cannot identify native root spawn coroutine.");
        harmony.Patch(move, prefix: new HarmonyMethod(typeof(RootSummons), nameof(BeginStep)),
            postfix: new HarmonyMethod(typeof(RootSummons), nameof(FinishStep)),
            finalizer: new HarmonyMethod(typeof(RootSummons), nameof(EndStep)));
        initialized = true;
    }
    private static System.Reflection.FieldInfo iteratorAbility;
    private static bool initialized;

    internal static bool IsRoot(Character character) =>
        character && WolfState.PrefabName(character.gameObject) == Prefab;

    /// <summary>
    /// The ability must spawn exactly one prefab, and that prefab must be the tentaroot.
    /// </summary>
    private static bool IsRootAbility(SpawnAbility ability) => ability && ability.m_spawnPrefab?.Length == 1 &&
        ability.m_spawnPrefab[0] && WolfState.PrefabName(ability.m_spawnPrefab[0]) == Prefab;

    /// <summary>
    /// Only the local, owning player with a nonzero ID casting a StaffGreenRoots of quality 1 or
    /// higher yields a snapshot. A non-finite skill yields none.
    /// </summary>
    private static Cast Snapshot(SpawnAbility ability, Character owner, ItemDrop.ItemData item) {
        if (!RootSummonSettings.Active || !IsRootAbility(ability) || owner is not Player player ||
            !player.IsOwner() || player.GetPlayerID() == 0L || item is null || item.m_quality < 1 ||
            !item.m_dropPrefab || WolfState.PrefabName(item.m_dropPrefab) != "StaffGreenRoots") return null;
        float skill = player.GetSkillLevel(Skills.SkillType.ElementalMagic);
        return Finite(skill) ? new Cast {
            Owner = player.GetPlayerID(), Skill = Mathf.Clamp(skill, 0f, 100f),
            Quality = Math.Min(item.m_quality, 10_000)
        } : null;
    }

    /// <summary>
    /// Uses the Setup snapshot when present, otherwise rebuilds one from the ability's owner and
    /// weapon fields. A null state makes FinishStep and EndStep do nothing for this step.
    /// </summary>
    private static void BeginStep(object __instance, out Scope __state) {
        __state = null;
        if (!RootSummonSettings.Active || iteratorAbility.GetValue(__instance) is not SpawnAbility ability || !IsRootAbility(ability)) return;
        if (!Casts.TryGetValue(ability, out Cast cast)) {
            cast = Snapshot(ability, Caster(ability), Weapon(ability));
            if (cast == null) return;
            Casts.Add(ability, cast);
        }
        __state = new Scope { Cast = cast, Previous = current };
        current = __state;
    }

    /// <summary>
    /// Every root humanoid gets a RootRuntime, but only a root spawned inside a scope, owned
    /// locally and still untagged (schema 0, owner 0) is written. This keeps loaded or
    /// already-captured roots from being retagged. The schema stays 0 until FinishStep.
    /// </summary>
    private static void Capture(Humanoid target) {
        if (!IsRoot(target)) return;
        var state = target.GetComponent<RootRuntime>() ?? target.gameObject.AddComponent<RootRuntime>();
        state.Character = target;
        if (!state.View) state.View = target.GetComponent<ZNetView>();
        if (current == null || !RootSummonSettings.Active || !state.IsOwner || state.Data == null ||
            state.Data.GetInt(SchemaKey) != 0 || state.Data.GetLong(OwnerKey) != 0L) return;
        state.Data.Set(OwnerKey, current.Cast.Owner);
        state.Data.Set(SkillKey, current.Cast.Skill);
        state.Data.Set(QualityKey, current.Cast.Quality);
        state.Data.Set(NativeHealthKey, Positive(target.m_health) ? target.m_health : 250f);
        current.Spawned.Add(state);
    }
    /// <summary>
    /// Setting schema 1 is what makes Managed succeed, so health is applied and logged only after
    /// the step completes without error.
    /// </summary>
    private static void FinishStep(Scope __state) {
        if (__state == null) return;
        foreach (RootRuntime state in __state.Spawned) if (state && state.IsOwner && state.Data != null) {
            state.Data.Set(SchemaKey, 1);
            ApplyHealth(state);
            Log(state, "captured");
        }
    }
    /// <summary>
    /// When the step throws, roots still at schema 0 get their owner cleared so they never become
    /// managed. The scope is popped whether or not an exception occurred.
    /// </summary>
    private static Exception EndStep(Exception __exception, Scope __state) {
        if (__state != null) {
            if (__exception != null) foreach (RootRuntime state in __state.Spawned)
                if (state && state.IsOwner && state.Data != null && state.Data.GetInt(SchemaKey) == 0) state.Data.Set(OwnerKey, 0L);
            current = __state.Previous;
        }
        return __exception;
    }

    private static bool ApplyHealth(RootRuntime state) {
        // Returns true when it took charge of health, which tells RebuildHealth to skip the native
        // setup.
        if (!WolfBlessingProgress.ConfigurationReady || !Managed(state) || !state.IsOwner || state.Character.IsDead()) return false;
        bool active = RootSummonSettings.Active;
        // Native tentaroot sets FleeInLava in EmptySpawn, not Awake. It is a
        // cosmetic burn/blink/reposition loop in lava, and a second-stage root
        // would exhaust the ally's spawn budget while its timer still runs.
        if (state.AI) {
            // The first active pass stores the native FleeInLava flag and clears it. The first
            // inactive pass restores it.
            if (active && !state.NativeFleeInLava.HasValue) {
                state.NativeFleeInLava = state.AI.m_fleeInLava;
                state.AI.m_fleeInLava = false;
            } else if (!active && state.NativeFleeInLava.HasValue) {
                state.AI.m_fleeInLava = state.NativeFleeInLava.Value;
                state.NativeFleeInLava = null;
                // Reverse a lava-only structure choice without retaining a stale
                // ZDO/native pointer once the summoner disables the formula.
                if (NativeStructure(state.AI) is RootBallistaTarget) NativeStructure(state.AI) = null;
            }
        }
        // Settings are off and the formula was never applied, so native health is left alone.
        if (!active && !state.Data.GetBool(ScaledKey)) return false;
        // Example: skill 50 giving 300, at level 2 yields 600. A world level of 2 with multiplier
        // 0.5 multiplies by 1, leaving 600.
        float native = state.Data.GetFloat(NativeHealthKey, 250f);
        float target = active ? HealthForSkill(state.Data.GetFloat(SkillKey)) : native;
        target *= Math.Max(1, state.Character.GetLevel());
        if (Game.m_worldLevel > 0 && Game.instance) target *= Game.m_worldLevel * Game.instance.m_worldLevelEnemyHPMultiplier;
        float oldMaximum = state.Character.GetMaxHealth();
        float oldHealth = state.Character.GetHealth();
        if (!Positive(target) || !Positive(oldMaximum) || !Positive(oldHealth)) return false;
        // Keeps the health fraction. Example: 200 of 400 is 0.5, so a new maximum of 600 sets
        // health to 300.
        if (!Mathf.Approximately(target, oldMaximum)) {
            float ratio = Mathf.Clamp01(oldHealth / oldMaximum);
            float desired = ratio * target;
            state.Character.SetMaxHealth(target);
            state.Character.SetHealth(desired);
            // Valheim persists its internal zero-health death state only after
            // damage. Register the restored positive health so a capture frame
            // cannot reload as already dead.
            if (!Mathf.Approximately(state.Character.GetHealth(), desired)) state.Data.Set(ZDOVars.s_health, desired);
        }
        // Records whether the formula or native health is now in effect.
        state.Data.Set(ScaledKey, active);
        return true;
    }

    internal static bool AnyLoaded => Roots.Count != 0;

    /// <summary>
    /// A new ZNet instance or world UID discards cached casts, the scope and the throttle before
    /// anything else runs. Health is then reapplied to loaded roots at most once per real second.
    /// </summary>
    internal static void Tick() {
        ZNet network = ZNet.instance;
        long world = network ? network.GetWorldUID() : 0L;
        if (network != lastNetwork || world != lastWorld) {
            Casts = new();
            current = null;
            nextTick = 0;
            SummonExperience.Reset();
            lastNetwork = network;
            lastWorld = world;
        }
        SummonExperience.EnsureNetwork();
        if (!network || Time.realtimeSinceStartupAsDouble < nextTick) return;
        nextTick = Time.realtimeSinceStartupAsDouble + 1.0;
        foreach (RootRuntime state in Roots.Values) if (state) ApplyHealth(state);
        // No corpse/empty-world sweep: native roots retain native lifetime/reset.
    }
    private static double nextTick;
    private static ZNet lastNetwork;
    private static long lastWorld;

    /// <summary>
    /// Clears all static state so a later Initialize can patch again.
    /// </summary>
    internal static void Shutdown() {
        Casts = new();
        current = null;
        nextTick = 0;
        initialized = false;
        lastNetwork = null;
        lastWorld = 0;
        SummonExperience.Reset();
    }

    internal static void LogDiagnostics() {
        foreach (RootRuntime state in Roots.Values) if (state is not null && Managed(state)) Log(state, "diagnostic");
        SummonExperience.LogDiagnostics();
    }

    /// <summary>
    /// Expects a non-null ZDO. Only a root's ZDO with a live local instance carrying RootRuntime
    /// updates the hit counters.
    /// </summary>
    internal static void RecordHit(ZDO source, float loss) {
        if (source.GetPrefab() != RootHash || !ZNetScene.instance) return;
        GameObject instance = ZNetScene.instance.FindInstance(source.m_uid);
        if (!instance || !instance.TryGetComponent(out RootRuntime state)) return;
        state.ConfirmedHits++;
        state.LastHealthLoss = loss;
    }

    /// <summary>
    /// Expects a valid ZDO. Surface distance is the centre distance minus the creature's radius, −1
    /// with no target, and is overridden by the distance to the closest point of a static target.
    /// Invariant formatting keeps decimal points stable across locales.
    /// </summary>
    private static void Log(RootRuntime state, string reason) {
        Character creature = state.AI ? state.AI.GetTargetCreature() : null;
        float surface = creature ? Mathf.Max(0f, Vector3.Distance(creature.transform.position, state.transform.position) - creature.GetRadius()) : -1f;
        StaticTarget structure = state.AI ? NativeStructure(state.AI) : null;
        if (structure) surface = Vector3.Distance(structure.FindClosestPoint(state.transform.position), state.transform.position);
        string target = creature ? WolfState.PrefabName(creature.gameObject) :
            structure ? WolfState.PrefabName(structure.gameObject) : "none";
        float factor = state.Data.GetFloat(ZDOVars.s_randomSkillFactor, 1f);
        WolfPlugin.Log?.LogInfo(FormattableString.Invariant($"SAGACOMPANIONS_ROOT reason={reason} id={state.Data.m_uid} owner={state.Data.GetLong(OwnerKey)} simulationOwner={state.IsOwner} elemental={state.Data.GetFloat(SkillKey):0.##} quality={state.Data.GetInt(QualityKey, 1)} health={state.Character.GetHealth():0.##}/{state.Character.GetMaxHealth():0.##} immobilizePercent={ChanceForQuality(state.Data.GetInt(QualityKey, 1)) * 100f:0.##} active={RootSummonSettings.Active} nativeLifetime=True nativeDamage=True damageFactor={factor:0.##} inLava={state.Character.InLava()} target={target} targetSurfaceMeters={surface:0.##} reachMeters={state.AttackRange:0.##} alerted={state.AI && state.AI.IsAlerted()} attacksStarted={state.AttacksStarted} lastAttackTarget={state.LastAttackTarget} localConfirmedHits={state.ConfirmedHits} lastLocalHealthLoss={state.LastHealthLoss:0.##} friendlyHitsBlocked={state.FriendlyHitsBlocked}"));
    }
}
