/*
 * Tags the summons that come from the local player's skeleton or spirit-caller staff casts with
 * the caster's identity, and keeps the game's own summon bookkeeping away from them. A cast
 * snapshot (player ID, clamped Blood Magic skill, archer choice, spirit flag) is cached for each
 * SpawnAbility when it is set up. The Spawn coroutine's MoveNext is patched so that each step
 * pushes a thread-static Scope, and any escort whose Awake runs inside that step is captured into
 * it. After the step, the captured states are completed and reported to SummonLimit, or aborted if
 * the step threw. Tick discards cached state on a world change and, about once per second,
 * refreshes every escort's readiness and scaling.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace TorviTor
{
    internal static class SummonLifecycle
    {
        /// <summary>
        /// Innermost active coroutine step on this thread; Capture reads it from Humanoid.Awake,
        /// and EndStep pops it back to Scope.Previous.
        /// </summary>
        [ThreadStatic] private static Scope current;
        /// <summary>
        /// Reads the ability's private m_owner field, used when Setup recorded no snapshot.
        /// </summary>
        private static readonly AccessTools.FieldRef<SpawnAbility, Character> Caster =
            AccessTools.FieldRefAccess<SpawnAbility, Character>("m_owner");
        /// <summary>
        /// Snapshots keyed weakly by ability, so entries go away with their ability; Tick and
        /// Shutdown replace the whole table rather than clearing it.
        /// </summary>
        private static ConditionalWeakTable<SpawnAbility, Cast> Casts =
            new ConditionalWeakTable<SpawnAbility, Cast>();
        /// <summary>
        /// Field of the Spawn coroutine's state machine that holds its SpawnAbility, resolved once
        /// in Initialize.
        /// </summary>
        private static FieldInfo iteratorAbility;
        private static bool initialized;
        /// <summary>
        /// Real-time second at which Tick may run its next escort refresh.
        /// </summary>
        private static double nextTick;
        /// <summary>
        /// Last network and world seen by Tick; a change to either discards every snapshot and the
        /// active scope.
        /// </summary>
        private static ZNet lastNetwork;
        private static long lastWorld;

        /// <summary>
        /// Caster data frozen at Setup, so spawns made in later coroutine steps use the values from
        /// cast time.
        /// </summary>
        private sealed class Cast
        {
            internal long Owner;
            internal float Skill;
            internal bool Archer;
            internal bool Spirit;
        }

        /// <summary>
        /// Per-step state: the cast driving the step, the outer scope to restore, the ability's
        /// original m_maxSpawned and the summons captured during the step.
        /// </summary>
        private sealed class Scope
        {
            internal Cast Cast;
            internal Scope Previous;
            internal SpawnAbility Ability;
            internal int NativeMaxSpawned;
            internal readonly List<SummonState> Spawned = new List<SummonState>();
        }

        [HarmonyPatch(typeof(SpawnAbility), nameof(SpawnAbility.Setup))]
        private static class RememberCast
        {
            /// <summary>
            /// Remove comes first because ConditionalWeakTable.Add throws on an existing key; a
            /// reused ability gets its latest snapshot.
            /// </summary>
            private static void Prefix(SpawnAbility __instance, Character owner)
            {
                Cast snapshot = Snapshot(__instance, owner);
                if (snapshot == null)
                {
                    return;
                }

                Casts.Remove(__instance);
                Casts.Add(__instance, snapshot);
            }
        }

        /// <summary>
        /// Runs for every Humanoid, but Capture only acts while a patched spawn step is running,
        /// which ties a new escort to the exact cast that created it.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Awake))]
        private static class CaptureExactSpawn
        {
            private static void Postfix(Humanoid __instance)
            {
                Capture(__instance);
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GiveDefaultItems))]
        private static class RestoreRole
        {
            /// <summary>
            /// A skeleton reloaded with a stored owner gets back the weapon chosen at cast time,
            /// read from the saved archer flag, before the native default items are handed out.
            /// </summary>
            private static void Prefix(Humanoid __instance)
            {
                if (!SummonSettings.Active || !SummonState.IsSkeleton(__instance))
                {
                    return;
                }

                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    ZDO data = view.GetZDO();
                    if (data.GetLong("sagacompanions.summon.owner", 0L) != 0L)
                    {
                        ApplyLoadout(__instance, data.GetBool("sagacompanions.summon.archer", false));
                    }
                }
            }

            /// <summary>
            /// Gives each escort a chance to run TryImportLegacy as soon as it has its default
            /// items, rather than waiting for the next Tick.
            /// </summary>
            private static void Postfix(Humanoid __instance)
            {
                if (SummonSettings.ActiveFor(__instance) && SummonState.IsEscort(__instance))
                {
                    SummonState.For(__instance).TryImportLegacy();
                }
            }
        }

        [HarmonyPatch(typeof(Tameable), "UpdateSavedFollowTarget")]
        private static class PreserveIdentityOnDisconnect
        {
            /// <summary>
            /// Returning false skips the native method for managed escorts; unmanaged ones keep the
            /// native behaviour.
            /// </summary>
            private static bool Prefix(Tameable __instance)
            {
                return !Managed(__instance);
            }
        }

        [HarmonyPatch(typeof(Tameable), "UpdateSummon")]
        private static class PreserveInstanceAcrossTravel
        {
            private static bool Prefix(Tameable __instance)
            {
                return !Managed(__instance);
            }
        }

        [HarmonyPatch(typeof(Tameable), "UnsummonMaxInstances")]
        private static class ReplaceNameBasedLimit
        {
            /// <summary>
            /// allowPending also covers summons that have an owner but are not yet Ready, so the
            /// native limit cannot unsummon them while they are being set up.
            /// </summary>
            private static bool Prefix(Tameable __instance)
            {
                return !Managed(__instance, true);
            }
        }

        /// <summary>
        /// Adds BeginStep, FinishStep and EndStep around the Spawn coroutine's MoveNext; a second
        /// call does nothing until Shutdown clears the flag.
        /// </summary>
        internal static void Initialize(Harmony harmony)
        {
            if (initialized)
            {
                return;
            }

            Type owner = typeof(SpawnAbility);
            MethodInfo spawn = AccessTools.Method(owner, nameof(SpawnAbility.Spawn));
            IteratorStateMachineAttribute attribute = Attribute.GetCustomAttribute(
                spawn,
                typeof(IteratorStateMachineAttribute)) as IteratorStateMachineAttribute;
            // Prefers the state machine type named by the attribute and falls back to the nested
            // type by name.
            Type iterator = attribute?.StateMachineType ?? AccessTools.Inner(owner, "<Spawn>d__3");
            iteratorAbility = iterator == null ? null : AccessTools.Field(iterator, "<>4__this");
            MethodInfo step = iterator == null ? null : AccessTools.Method(iterator, "MoveNext");
            // Throws before any patching and leaves initialized false, so a later call tries
            // again.
            if (step == null || iteratorAbility == null)
            {
                throw new MissingMethodException(
                    "Cannot identify the native SpawnAbility coroutine; summon identity capture was not enabled.");
            }

            // The finalizer runs even when MoveNext throws, which is what makes sure the scope is
            // popped and m_maxSpawned is put back.
            harmony.Patch(
                step,
                prefix: new HarmonyMethod(typeof(SummonLifecycle), nameof(BeginStep)),
                postfix: new HarmonyMethod(typeof(SummonLifecycle), nameof(FinishStep)),
                finalizer: new HarmonyMethod(typeof(SummonLifecycle), nameof(EndStep)));
            SummonLimit.Initialize();
            initialized = true;
        }

        internal static void Tick()
        {
            ZNet network = ZNet.instance;
            long world = network ? network.GetWorldUID() : 0L;
            // A new network object or world ID starts a new session; old snapshots and any
            // half-open scope must not carry over into it.
            if (lastNetwork != network || lastWorld != world)
            {
                Casts = new ConditionalWeakTable<SpawnAbility, Cast>();
                current = null;
                nextTick = 0;
                lastNetwork = network;
                lastWorld = world;
            }

            // SummonLimit ticks on every call; only the escort sweep below is limited to one pass
            // per second of real time.
            SummonLimit.Tick();
            double now = Time.realtimeSinceStartupAsDouble;
            if (!network || now < nextTick)
            {
                return;
            }

            nextTick = now + 1;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (!SummonState.IsEscort(character))
                {
                    continue;
                }

                SummonState state = SummonState.For(character);
                // Every peer marks escorts ready, but legacy import and scaling run only on the
                // peer that owns the escort.
                state.NotifyReady();
                if (state.IsOwner)
                {
                    state.TryImportLegacy();
                    SummonScaling.Apply(state);
                }
            }
        }

        internal static void Shutdown()
        {
            Casts = new ConditionalWeakTable<SpawnAbility, Cast>();
            current = null;
            nextTick = 0;
            lastNetwork = null;
            lastWorld = 0;
            // Lets a later Initialize run again.
            initialized = false;
            SummonLimit.Shutdown();
        }

        internal static void LogDiagnostics()
        {
            SummonScaling.LogDiagnostics();
        }

        /// <summary>
        /// True only for abilities that spawn exactly one prefab, and that prefab is
        /// Skeleton_Friendly.
        /// </summary>
        private static bool IsSkeletonAbility(SpawnAbility ability)
        {
            if (ability == null || ability.m_spawnPrefab == null || ability.m_spawnPrefab.Length != 1)
            {
                return false;
            }

            GameObject prefab = ability.m_spawnPrefab[0];
            return prefab != null && WolfState.PrefabName(prefab) == "Skeleton_Friendly";
        }

        /// <summary>
        /// Requires the staff_SpiritCaller_spawn object and a spirit prefab in every listed slot; a
        /// single null or foreign entry rejects the whole ability.
        /// </summary>
        private static bool IsSpiritAbility(SpawnAbility ability)
        {
            if (ability == null || WolfState.PrefabName(ability.gameObject) != "staff_SpiritCaller_spawn"
                || ability.m_spawnPrefab == null || ability.m_spawnPrefab.Length == 0)
            {
                return false;
            }

            foreach (GameObject prefab in ability.m_spawnPrefab)
            {
                if (prefab == null || !SummonState.IsSpiritPrefab(WolfState.PrefabName(prefab).GetStableHashCode()))
                {
                    return false;
                }
            }

            return true;
        }

        private static Cast Snapshot(SpawnAbility ability, Character owner)
        {
            bool spirit = IsSpiritAbility(ability);
            // Reads as spirit ? !SpiritsActive : (!Active || !IsSkeletonAbility), because ?: binds
            // looser than ||.
            if (spirit ? !SummonSettings.SpiritsActive : !SummonSettings.Active || !IsSkeletonAbility(ability))
            {
                return null;
            }

            // Only the local owning player with a nonzero ID is recorded, so casts seen on remote
            // peers produce no snapshot.
            Player player = owner as Player;
            if (player == null || !player.IsOwner() || player.GetPlayerID() == 0L)
            {
                return null;
            }

            float skill = player.GetSkillLevel(Skills.SkillType.BloodMagic);
            // A NaN or infinite skill gives no snapshot; any other level is clamped, so 130
            // becomes 100. Archer comes from NextArcher only for skeleton casts.
            return float.IsNaN(skill) || float.IsInfinity(skill) ? null
                : new Cast
                {
                    Owner = player.GetPlayerID(),
                    Skill = Mathf.Clamp(skill, 0.0f, 100.0f),
                    Archer = !spirit && SummonSettings.NextArcher,
                    Spirit = spirit,
                };
        }

        /// <summary>
        /// Runs before each MoveNext and leaves __state null, which makes FinishStep and EndStep do
        /// nothing, unless the step belongs to an active skeleton or spirit cast.
        /// </summary>
        private static void BeginStep(object __instance, out Scope __state)
        {
            __state = null;
            if (!SummonSettings.AnyActive)
            {
                return;
            }

            SpawnAbility ability = iteratorAbility.GetValue(__instance) as SpawnAbility;
            bool skeleton = IsSkeletonAbility(ability);
            bool spirit = IsSpiritAbility(ability);
            if (!skeleton && !spirit)
            {
                return;
            }

            Cast cast;
            // Falls back to a snapshot from m_owner when Setup recorded none, and caches it so
            // later steps of the same ability reuse it.
            if (!Casts.TryGetValue(ability, out cast))
            {
                cast = Snapshot(ability, Caster(ability));
                if (cast == null)
                {
                    return;
                }

                Casts.Add(ability, cast);
            }

            // Settings may have changed since the snapshot was taken, so the setting for the
            // cast's own kind is checked again.
            if (cast.Spirit ? !SummonSettings.SpiritsActive : !SummonSettings.Active)
            {
                return;
            }

            __state = new Scope
            {
                Cast = cast,
                Previous = current,
                Ability = ability,
                NativeMaxSpawned = ability.m_maxSpawned,
            };
            // m_maxSpawned stays zero only for this step; EndStep puts NativeMaxSpawned back.
            ability.m_maxSpawned = 0;
            current = __state;
        }

        /// <summary>
        /// Runs only after a step that returned normally; states this peer does not own are
        /// skipped.
        /// </summary>
        private static void FinishStep(Scope __state)
        {
            if (__state == null)
            {
                return;
            }

            foreach (SummonState state in __state.Spawned)
            {
                if (state != null && state.IsOwner)
                {
                    state.CompleteCaptured();
                    SummonLimit.OnSpawned(state);
                }
            }
        }

        /// <summary>
        /// On an exception, every captured state is aborted; in both outcomes the scope is popped
        /// and the limit restored, and returning the exception rethrows it.
        /// </summary>
        private static Exception EndStep(Exception __exception, Scope __state)
        {
            if (__state != null)
            {
                if (__exception != null)
                {
                    foreach (SummonState state in __state.Spawned)
                    {
                        if (state != null)
                        {
                            state.AbortCaptured();
                        }
                    }
                }

                current = __state.Previous;
                if (__state.Ability != null)
                {
                    __state.Ability.m_maxSpawned = __state.NativeMaxSpawned;
                }
            }

            return __exception;
        }

        /// <summary>
        /// The spirit flag must match, so a skeleton step cannot capture a spirit and a spirit step
        /// cannot capture a skeleton.
        /// </summary>
        private static void Capture(Humanoid character)
        {
            if (current == null
                || !SummonSettings.ActiveFor(character) || !SummonState.IsEscort(character)
                || current.Cast.Spirit != SummonState.IsSpirit(character))
            {
                return;
            }

            SummonState state = SummonState.For(character);
            // A state that InitializeCaptured refuses is neither tracked nor given a loadout.
            if (!state.InitializeCaptured(current.Cast.Owner, current.Cast.Skill, current.Cast.Archer))
            {
                return;
            }

            current.Spawned.Add(state);
            // Spirits keep their native equipment.
            if (!current.Cast.Spirit)
            {
                ApplyLoadout(character, current.Cast.Archer);
            }
        }

        /// <summary>
        /// Narrows the random weapon pool to the single bow or sword, taking the matching entry
        /// from the existing pool first and ObjectDB's prefab second. If neither exists, a warning
        /// is logged and the native lists stay as they are. Archers also get an empty shield pool.
        /// </summary>
        private static void ApplyLoadout(Humanoid character, bool archer)
        {
            string itemName = archer ? "skeleton_bow2" : "skeleton_sword2";
            GameObject item = null;
            if (character.m_randomWeapon != null)
            {
                foreach (GameObject prefab in character.m_randomWeapon)
                {
                    if (prefab != null && WolfState.PrefabName(prefab) == itemName)
                    {
                        item = prefab;
                        break;
                    }
                }
            }

            if (item == null && ObjectDB.instance != null)
            {
                item = ObjectDB.instance.GetItemPrefab(itemName);
            }

            if (item == null)
            {
                WolfPlugin.Log?.LogWarning("SAGACOMPANIONS_SUMMON missing native weapon "
                                           + itemName + "; retaining native equipment.");
                return;
            }

            character.m_randomWeapon = new[] { item };
            if (archer)
            {
                character.m_randomShield = Array.Empty<GameObject>();
            }
        }

        /// <summary>
        /// True for an active escort whose SummonState is Ready; with allowPending, a nonzero
        /// OwnerId is enough. A missing SummonState component means the tameable is not managed.
        /// </summary>
        private static bool Managed(Tameable tameable, bool allowPending = false)
        {
            if (!SummonSettings.AnyActive || tameable == null)
            {
                return false;
            }

            Character character = tameable.GetComponent<Character>();
            if (!SummonState.IsEscort(character) || !SummonSettings.ActiveFor(character))
            {
                return false;
            }

            SummonState state = character.GetComponent<SummonState>();
            return state != null && (state.Ready || (allowPending && state.OwnerId != 0L));
        }
    }
}
