/*
 * Makes Hex's creature-pin reconciliation skip mounts that another part of the mod has marked as
 * eligible. Initialize checks Hex's exact version and module, binds three Hex methods by
 * reflection, and patches two of them. During a reconcile call, the patched identity getter
 * returns ZDOID.None for eligible ids. SetEligible receives the id set for the current Minimap,
 * asks Hex to remove pins for ids it has not yet handled, then swaps its two sets. Any failure
 * calls Shutdown, which unpatches and clears all shared state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace TorviTor
{
    // Reflection is used only after the reviewed Hex 1.6.3 module and method
    // signatures bind. Failure reports an unavailable adapter and makes no
    // compatibility mutation.
    internal static class MountMapCompatibility
    {
        internal const string HexGuid = "com.hex.resourcetracker";
        private static readonly Guid SupportedModule = new Guid("0a8f3bd1-fab0-4c6a-b20d-6888383ec073");
        /// <summary>
        /// Cached handles let Shutdown unpatch exactly these prefix, postfix and filter methods,
        /// leaving other patches on the same Hex methods in place.
        /// </summary>
        private static readonly MethodInfo BeginMethod = AccessTools.Method(
            typeof(MountMapCompatibility), nameof(BeginReconcile));
        private static readonly MethodInfo EndMethod = AccessTools.Method(
            typeof(MountMapCompatibility), nameof(EndReconcile));
        private static readonly MethodInfo FilterMethod = AccessTools.Method(
            typeof(MountMapCompatibility), nameof(FilterIdentity));

        private static Harmony? harmony;
        private static MethodInfo? reconcile;
        private static MethodInfo? identity;
        private static Action<ZDOID>? removePin;
        /// <summary>
        /// Two sets are swapped in SetEligible so that neither needs reallocating; pending is only
        /// scratch space between calls.
        /// </summary>
        private static HashSet<ZDOID> eligible = new();
        private static HashSet<ZDOID> pending = new();
        /// <summary>
        /// The Minimap that eligible was built for. A different instance makes every id count as
        /// new, and ShouldSuppress refuses to suppress when it no longer matches.
        /// </summary>
        private static Minimap? eligibleMap;
        private static bool installed;

        internal static string Status { get; private set; } = "not-initialized";
        /// <summary>
        /// ThreadStatic means each thread has its own counter, so only reconcile calls running on
        /// the same thread enable suppression. Nested calls simply raise the count.
        /// </summary>
        [ThreadStatic] private static int reconciliationDepth;

        internal static void Initialize(Harmony? owner)
        {
            // Any earlier patches and sets are removed first, so Initialize can be called again
            // without stacking patches.
            Shutdown();
            if (owner == null) { Status = "no-harmony"; return; }
            // Because Instance is a Unity object, a destroyed plugin instance also counts as
            // absent.
            if (!Chainloader.PluginInfos.TryGetValue(HexGuid, out PluginInfo? info) ||
                !info.Instance) { Status = "hex-absent"; return; }

            var assembly = info.Instance!.GetType().Assembly;
            if (info.Metadata.Version != new Version(1, 6, 3) ||
                assembly.ManifestModule.ModuleVersionId != SupportedModule)
            {
                Status = "unsupported-hex-" + info.Metadata.Version;
                WolfPlugin.Log?.LogWarning("TORVITOR_MAP_COMPAT " + Status +
                    "; Hex markers remain unchanged.");
                return;
            }

            // Harmony is stored before patching so that the catch block's Shutdown can unpatch
            // whatever was already applied.
            harmony = owner;
            try
            {
                var manager = assembly.GetType(
                    "HexResourceTracker.Core.PinManagers.CreaturePinManager", false);
                var tracked = assembly.GetType(
                    "HexResourceTracker.Core.Tracking.Monoscripts.TrackedCreature", false);
                if (manager == null || tracked == null) throw new MissingMemberException(
                    "Hex creature types");
                reconcile = AccessTools.DeclaredMethod(manager, "ReconcileCreaturePins",
                    Type.EmptyTypes);
                identity = AccessTools.DeclaredMethod(tracked, "get_ZdoId", Type.EmptyTypes);
                var removal = AccessTools.DeclaredMethod(manager, "RemoveCreaturePin",
                    new Type[] { typeof(ZDOID) });
                // Reconcile and removal must be static and identity must be an instance getter,
                // each with the expected return type. A mismatch is thrown into the catch block.
                if (reconcile == null || !reconcile.IsStatic ||
                    reconcile.ReturnType != typeof(void) || identity == null ||
                    identity.IsStatic || identity.ReturnType != typeof(ZDOID) ||
                    removal == null || !removal.IsStatic ||
                    removal.ReturnType != typeof(void)) throw new MissingMethodException(
                    "Hex creature signatures");
                removePin = AccessTools.MethodDelegate<Action<ZDOID>>(removal);

                // The prefix and postfix bracket each reconcile call, so the depth counter is only
                // above zero while Hex is reconciling.
                harmony.Patch(reconcile,
                    prefix: new HarmonyMethod(BeginMethod),
                    postfix: new HarmonyMethod(EndMethod));
                harmony.Patch(identity, postfix: new HarmonyMethod(FilterMethod));
                installed = true;
                Status = "hex-1.6.3-selective";
                WolfPlugin.Log?.LogInfo("TORVITOR_MAP_COMPAT " + Status +
                    "; only mounts with visible SagaCompanions pins are suppressed in Hex.");
            }
            catch (Exception e)
            {
                Shutdown();
                Status = "hex-adapter-unavailable";
                WolfPlugin.Log?.LogWarning("TORVITOR_MAP_COMPAT " + Status +
                    "; Hex markers remain unchanged. " + e.Message);
            }
        }

        internal static void SetEligible(IEnumerable<ZDOID>? ids)
        {
            var map = Minimap.instance;
            // When any precondition fails, the sets are cleared rather than kept, so stale ids
            // cannot stay suppressed.
            if (!installed || !Settings.Enabled || !map || ids == null) { Clear(); return; }

            pending.Clear();
            foreach (ZDOID id in ids)
                if (!id.IsNone()) pending.Add(id);
            bool lifetimeChanged = eligibleMap != map;
            try
            {
                // For example, with eligible {A,B} on the same map and new ids {B,C}, only
                // removePin(C) is called. A is simply dropped and stops being suppressed.
                foreach (ZDOID id in pending)
                    if (lifetimeChanged || !eligible.Contains(id)) removePin!(id);
            }
            catch (Exception e)
            {
                Shutdown();
                Status = "hex-removal-unavailable";
                WolfPlugin.Log?.LogWarning("TORVITOR_MAP_COMPAT " + Status +
                    "; Hex markers remain unchanged. " + e.Message);
                return;
            }
            // The swap happens only after every removal has succeeded, so a failed removal leaves
            // eligible unchanged before Shutdown clears it.
            var old = eligible;
            eligible = pending;
            pending = old;
            pending.Clear();
            eligibleMap = map;
        }

        internal static void Clear()
        {
            eligible.Clear();
            pending.Clear();
            eligibleMap = null;
        }

        internal static bool ShouldSuppress(ZDOID id)
        {
            return installed && reconciliationDepth > 0 && Settings.Enabled && eligibleMap &&
                   eligibleMap == Minimap.instance && !id.IsNone() && eligible.Contains(id);
        }

        /// <summary>
        /// __state records whether this call raised the depth, so the postfix lowers it only in
        /// that case.
        /// </summary>
        private static void BeginReconcile(out bool __state)
        {
            __state = installed;
            if (__state) reconciliationDepth++;
        }

        private static void EndReconcile(bool __state)
        {
            // The check for a positive depth keeps the counter from going negative if Shutdown
            // reset it while a reconcile was running.
            if (__state && reconciliationDepth > 0) reconciliationDepth--;
        }

        private static void FilterIdentity(ref ZDOID __result)
        {
            if (ShouldSuppress(__result)) __result = ZDOID.None;
        }

        internal static void Shutdown()
        {
            installed = false;
            Clear();
            // This resets only the current thread's counter, because the field is ThreadStatic.
            reconciliationDepth = 0;
            if (harmony != null)
            {
                if (reconcile != null)
                {
                    harmony.Unpatch(reconcile, BeginMethod);
                    harmony.Unpatch(reconcile, EndMethod);
                }
                if (identity != null) harmony.Unpatch(identity, FilterMethod);
            }
            harmony = null; identity = null; reconcile = null; removePin = null;
            Status = "stopped";
        }
    }
}
