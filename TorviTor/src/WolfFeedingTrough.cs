/*
 * Optionally hooks another plugin's trough feeding by reflection, so that a WolfBrain controlling
 * food can veto trough meals. InstallChecked looks up types and members by name and checks their
 * signatures. Only then does it patch Occuper with a prefix, postfix and finalizer, and
 * NourriturePour with a postfix. The thread-static current holds the WolfBrain whose Occuper call
 * is running, so FilterDish, called inside it, knows which wolf it serves. Any later reflection
 * error goes through Disable, which switches the adapter off and clears the active food scope.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace TorviTor
{
    internal static class WolfFeedingTrough
    {
        internal const string PluginGuid = "com.TroughMaker.feedingtrough";

        /// <summary>
        /// These reflected members are filled by InstallChecked and read only while installed is
        /// true. installed is set only after both patches succeed.
        /// </summary>
        private static FieldInfo environments;
        private static FieldInfo target;
        private static FieldInfo radius;
        private static MethodInfo tryGetValue;
        private static MethodInfo eatingPoint;
        private static bool installed;

        /// <summary>
        /// ThreadStatic gives each thread its own current, so nested Occuper calls on different
        /// threads don't overwrite each other's wolf.
        /// </summary>
        [ThreadStatic]
        private static WolfBrain current;

        /// <summary>
        /// Any exception during inspection leaves the adapter off and only logs, so the rest of the
        /// mod keeps working.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            try
            {
                InstallChecked(harmony);
            }
            catch (Exception error)
            {
                installed = false;
                WolfPlugin.Log.LogWarning("TORVITOR_TROUGH optional API could not be inspected; core TorviTor remains enabled. " +
                    error.GetBaseException().Message);
            }
        }

        private static void InstallChecked(Harmony harmony)
        {
            // When this type isn't loaded, the adapter stays off without a warning.
            Type mealType = AccessTools.TypeByName("FeedingTrough.Repas");
            if (mealType == null)
            {
                return;
            }

            Type troughType = AccessTools.TypeByName("FeedingTrough.Auge");
            Type environmentType = mealType.GetNestedType("Envie", BindingFlags.NonPublic | BindingFlags.Public);
            MethodInfo occupy = AccessTools.Method(mealType, "Occuper",
                new Type[] { typeof(MonsterAI), typeof(Humanoid), typeof(float) });
            MethodInfo foodFor = troughType == null ? null : AccessTools.Method(troughType, "NourriturePour",
                new Type[] { typeof(List<ItemDrop>) });
            environments = AccessTools.Field(mealType, "Envies");
            target = environmentType == null ? null : AccessTools.Field(environmentType, "Cible");
            radius = environmentType == null ? null : AccessTools.Field(environmentType, "Rayon");
            eatingPoint = troughType == null ? null : AccessTools.Method(troughType, "PlaceRepas",
                new Type[] { typeof(Vector3), typeof(float) });
            // TryGetValue is taken from the field's declared type; the check below requires that
            // type to be exactly ConditionalWeakTable<MonsterAI, Envie>.
            tryGetValue = environments?.FieldType.GetMethod("TryGetValue");
            Type tableType = environmentType == null ? null :
                typeof(ConditionalWeakTable<,>).MakeGenericType(typeof(MonsterAI), environmentType);

            // Each member must match in kind (static or instance), return type and field type
            // before anything is patched; a mismatch only logs and leaves the adapter off.
            if (occupy == null || !occupy.IsStatic || occupy.ReturnType != typeof(bool) ||
                foodFor == null || foodFor.IsStatic || foodFor.ReturnType != typeof(ItemDrop.ItemData) ||
                environments == null || !environments.IsStatic || environments.FieldType != tableType ||
                target?.FieldType != troughType || target.IsStatic ||
                radius?.FieldType != typeof(float) || radius.IsStatic ||
                eatingPoint?.ReturnType != typeof(Vector3) || eatingPoint.IsStatic ||
                tryGetValue == null)
            {
                WolfPlugin.Log.LogWarning("TORVITOR_TROUGH unsupported FeedingTrough API; optional movement adapter not installed.");
                return;
            }

            try
            {
                harmony.Patch(occupy,
                    prefix: new HarmonyMethod(typeof(WolfFeedingTrough), nameof(BeforeOccupy)),
                    postfix: new HarmonyMethod(typeof(WolfFeedingTrough), nameof(AfterOccupy)),
                    finalizer: new HarmonyMethod(typeof(WolfFeedingTrough), nameof(FinalizeOccupy)));
                harmony.Patch(foodFor,
                    postfix: new HarmonyMethod(typeof(WolfFeedingTrough), nameof(FilterDish)));
                installed = true;
                WolfPlugin.Log.LogInfo("TORVITOR_TROUGH FeedingTrough movement adapter installed; inventory and consumption remain owned by FeedingTrough.");
            }
            catch (Exception error)
            {
                // Removes all four patches after a failure, so no partial set of hooks stays
                // active.
                harmony.Unpatch(occupy, AccessTools.Method(typeof(WolfFeedingTrough), nameof(BeforeOccupy)));
                harmony.Unpatch(occupy, AccessTools.Method(typeof(WolfFeedingTrough), nameof(AfterOccupy)));
                harmony.Unpatch(occupy, AccessTools.Method(typeof(WolfFeedingTrough), nameof(FinalizeOccupy)));
                harmony.Unpatch(foodFor, AccessTools.Method(typeof(WolfFeedingTrough), nameof(FilterDish)));
                installed = false;
                WolfPlugin.Log.LogWarning("TORVITOR_TROUGH optional adapter could not load; core TorviTor remains enabled. " +
                    error.Message);
            }
        }

        /// <summary>
        /// Looks up this AI's Envie entry through the reflected TryGetValue; the second slot of
        /// arguments receives the out value. Returns null when the adapter is off, the AI is null,
        /// the table is null, there is no entry, or the call fails, and a failure also disables the
        /// adapter.
        /// </summary>
        private static object Environment(MonsterAI ai)
        {
            if (!installed || !ai)
            {
                return null;
            }

            try
            {
                object table = environments.GetValue(null);
                if (table == null)
                {
                    return null;
                }

                object[] arguments = new object[] { ai, null };
                return (bool)tryGetValue.Invoke(table, arguments) ? arguments[1] : null;
            }
            catch (Exception error)
            {
                Disable(error);
                return null;
            }
        }

        /// <summary>
        /// Reads the entry's Cible as the dish, then asks it, through PlaceRepas, for an eating
        /// point from the AI's position and the entry's Rayon. Returns false with dish null when
        /// there is no target or a call fails.
        /// </summary>
        internal static bool TryGetTarget(MonsterAI ai, out UnityEngine.Object dish, out Vector3 point)
        {
            dish = null;
            point = default(Vector3);
            object environment = Environment(ai);
            if (environment == null)
            {
                return false;
            }

            try
            {
                dish = target.GetValue(environment) as UnityEngine.Object;
                if (!dish)
                {
                    return false;
                }

                point = (Vector3)eatingPoint.Invoke(dish,
                    new object[] { ai.transform.position, (float)radius.GetValue(environment) });
                return true;
            }
            catch (Exception error)
            {
                Disable(error);
                dish = null;
                return false;
            }
        }

        /// <summary>
        /// Clearing Cible makes the entry hold no trough target.
        /// </summary>
        internal static void ClearTarget(MonsterAI ai)
        {
            object environment = Environment(ai);
            if (environment == null)
            {
                return;
            }

            try
            {
                target.SetValue(environment, null);
            }
            catch (Exception error)
            {
                Disable(error);
            }
        }

        /// <summary>
        /// Only the first error logs and clears the scope; later calls return at once.
        /// </summary>
        private static void Disable(Exception error)
        {
            if (!installed)
            {
                return;
            }

            installed = false;
            if (current)
            {
                current.ClearTroughFoodScope();
            }

            WolfPlugin.Log.LogWarning("TORVITOR_TROUGH optional adapter disabled after an API error; normal FeedingTrough behavior restored. " +
                error.GetBaseException().Message);
        }

        /// <summary>
        /// __0 is Occuper's first argument. The outer current is saved in __state for the postfix
        /// and finalizer to restore. Returning false skips Occuper with __result as its value.
        /// Harmony still runs AfterOccupy and FinalizeOccupy then. A wolf whose brain doesn't
        /// control food runs Occuper unchanged. A failed BeginTroughFood, or a current target whose
        /// meal can't be finished, makes Occuper return false, and the second case also drops the
        /// target.
        /// </summary>
        private static bool BeforeOccupy(MonsterAI __0, ref bool __result, out WolfBrain __state)
        {
            __state = current;
            if (!installed)
            {
                current = null;
                return true;
            }

            current = __0 ? __0.GetComponent<WolfBrain>() : null;
            if (!current || !current.ControlsFood)
            {
                current = null;
                return true;
            }

            if (!current.BeginTroughFood())
            {
                __result = false;
                return false;
            }

            UnityEngine.Object dish;
            Vector3 point;
            if (TryGetTarget(__0, out dish, out point) && !current.CanFinishTroughMeal(dish, point))
            {
                ClearTarget(__0);
                __result = false;
                return false;
            }

            return true;
        }

        /// <summary>
        /// EndTroughFood may turn the result false, in which case the AI's trough target is
        /// dropped. Restoring __state returns current to whatever enclosing call was active.
        /// </summary>
        private static void AfterOccupy(MonsterAI __0, ref bool __result, WolfBrain __state)
        {
            if (current)
            {
                current.EndTroughFood(ref __result);
                if (!__result)
                {
                    ClearTarget(__0);
                }
            }

            current = __state;
        }

        /// <summary>
        /// Runs after the postfix on both normal and exceptional exit, so the wolf's trough food
        /// scope is always cleared and current restored even if Occuper throws.
        /// </summary>
        private static void FinalizeOccupy(MonsterAI __0, WolfBrain __state)
        {
            WolfBrain brain = __0 ? __0.GetComponent<WolfBrain>() : null;
            if (brain)
            {
                brain.ClearTroughFoodScope();
            }

            current = __state;
        }

        /// <summary>
        /// Acts only inside a controlled Occuper call on this thread. It computes this trough's
        /// eating point for the current wolf and turns the returned food into null when
        /// CanUseTrough rejects that trough or point.
        /// </summary>
        private static void FilterDish(object __instance, ref ItemDrop.ItemData __result)
        {
            if (__result == null || !current)
            {
                return;
            }

            MonsterAI ai = current.GetComponent<MonsterAI>();
            object environment = Environment(ai);
            UnityEngine.Object trough = __instance as UnityEngine.Object;
            if (environment == null || !trough)
            {
                return;
            }

            Vector3 point;
            try
            {
                point = (Vector3)eatingPoint.Invoke(trough,
                    new object[] { ai.transform.position, (float)radius.GetValue(environment) });
            }
            catch (Exception error)
            {
                Disable(error);
                return;
            }

            if (!current.CanUseTrough(trough, point))
            {
                __result = null;
            }
        }
    }
}
