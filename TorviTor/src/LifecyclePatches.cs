/*
 * Harmony patches that pass a tamed wolf's state on to its offspring and keep native Tameable
 * handling away from tamed wolves. Around Procreate and GrowUpdate, Enter captures the owned
 * parent's snapshot on a per-thread stack. The SetTamed postfix hands that snapshot to the first
 * newly tamed matching wolf, and the finalizer pops it again. Other prefixes skip
 * saved-follow-target restore and command RPCs for these wolves and turn a plain interact into a
 * follow/stay toggle.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TorviTor {
    static class LifecyclePatches {
        sealed class BirthContext {
            internal WolfSnapshot Snapshot; internal bool Growth, Applied; internal Character Source;
        }
        /// <summary>
        /// ThreadStatic fields are not initialized per thread, so Enter creates the stack lazily.
        /// </summary>
        [ThreadStatic] static Stack<BirthContext> contexts;
        /// <summary>
        /// Returns null and pushes nothing unless the mod is on, the source is a tamed wolf whose
        /// state this client owns, and a snapshot exists.
        /// </summary>
        static BirthContext Enter(Character source, bool growth) {
            if (!Settings.Enabled || !source || !source.IsTamed() || !WolfState.IsWolf(source))
                return null;
            var state = WolfState.For(source);
            if (!state || !state.IsOwner) return null;
            var context = new BirthContext { Source = source, Growth = growth,
                Snapshot = state.Snapshot() };
            if (context.Snapshot == null) return null;
            (contexts ?? (contexts = new Stack<BirthContext>())).Push(context);
            return context;
        }
        /// <summary>
        /// Pops the context only if it is on top. Any mismatch clears the whole stack, so stale
        /// contexts are not reused.
        /// </summary>
        static void Leave(BirthContext context) {
            if (context == null || contexts == null || contexts.Count == 0) return;
            if (ReferenceEquals(contexts.Peek(), context)) contexts.Pop();
            else contexts.Clear();
        }
        [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
        static class Attach {
            static void Postfix(Character __instance) {
                if (Settings.Enabled && WolfState.IsWolf(__instance)) WolfState.For(__instance);
            }
        }
        [HarmonyPatch(typeof(Procreation), nameof(Procreation.Procreate))]
        static class Birth {
            static void Prefix(Procreation __instance, out BirthContext __state) {
                __state = Enter(__instance.GetComponent<Character>(), false);
            }
            /// <summary>
            /// Runs whether or not the original threw, and returns the exception unchanged so it
            /// still propagates.
            /// </summary>
            static Exception Finalizer(Exception __exception, BirthContext __state) {
                Leave(__state);
                return __exception;
            }
        }
        [HarmonyPatch(typeof(Growup), nameof(Growup.GrowUpdate))]
        static class Grow {
            static void Prefix(Growup __instance, out BirthContext __state) {
                __state = Enter(__instance.GetComponent<Character>(), true);
            }
            static Exception Finalizer(Exception __exception, BirthContext __state) {
                Leave(__state);
                return __exception;
            }
        }
        [HarmonyPatch(typeof(Character), nameof(Character.SetTamed))]
        static class Transfer {
            static void Postfix(Character __instance, bool tamed) {
                if (!Settings.Enabled || !tamed || contexts == null || contexts.Count == 0
                    || !__instance) return;
                var context = contexts.Peek();
                // Only one creature inherits per context, and a SetTamed call on the parent itself
                // is ignored.
                if (context.Applied || ReferenceEquals(__instance, context.Source)) return;
                // Birth expects the prefab Wolf_cub, and growth expects Wolf.
                string expected = context.Growth ? "Wolf" : "Wolf_cub";
                if (WolfState.PrefabName(__instance.gameObject) != expected) return;
                var state = WolfState.For(__instance);
                if (!state || !state.IsOwner || !__instance.IsTamed()) return;
                state.Inherit(context.Snapshot, context.Growth);
                context.Applied = true;
                if (context.Growth) WolfTestCommands.ObserveGrowth(context.Source, state);
            }
        }
        [HarmonyPatch(typeof(Tameable), "UpdateSavedFollowTarget")]
        static class PreventNameBasedRestore {
            static bool Prefix(Tameable __instance) {
                if (!Settings.Enabled) return true;
                var state = __instance.GetComponent<WolfState>();
                // Native restore runs only for creatures without a ready WolfState.
                return !state || !state.Ready;
            }
        }
        [HarmonyPatch(typeof(Tameable), "RPC_Command")]
        static class ProtectNativeCommands {
            static bool Prefix(Tameable __instance) {
                if (!Settings.Enabled) return true;
                Character character = __instance.GetComponent<Character>();
                // Blocks native command RPCs for tamed wolves while the mod is enabled.
                return !character || !character.IsTamed()
                    || !WolfState.IsWolf(character);
            }
        }
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
        static class Interact {
            static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt,
                               ref bool __result) {
                if (!Settings.Enabled) return true;
                Character character = __instance.GetComponent<Character>();
                if (!character || !character.IsTamed() || !WolfState.IsWolf(character))
                    return true;
                // Alternate interact is left to the game.
                if (alt) return true;
                __result = false;
                // A hold, or a user that is not a player, is consumed with a false result.
                if (hold || !(user is Player player)) return false;
                var state = WolfState.For(character);
                // Toggles the order: a wolf already following this player is told to stay,
                // otherwise it is told to follow.
                __result = WolfCommands.Request(state,
                    state.Follows(player) ? WolfOrder.Stay : WolfOrder.Follow,
                    player, null, null, true);
                return false;
            }
        }
    }
}
