/*
 * Keeps an inventory-actions assembly, found by its simple name, from moving mount saddlebags into
 * its area features or taking over their ownership. Actions on the currently open container stay
 * allowed while that bag's open inventory is usable. Initialize checks four static methods' exact
 * signatures and patches them. If any check fails, it patches only a RegisterContainer method with
 * the ownership rejection. Status records which outcome applied.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace TorviTor
{
    internal static class MountInventoryActionsCompatibility
    {
        /// <summary>
        /// Stays "not-installed" when the assembly is not loaded.
        /// </summary>
        internal static string Status { get; private set; } = "not-installed";

        internal static void Initialize(Harmony harmony)
        {
            // Only assemblies already loaded into the domain are searched.
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "InventoryActions");
            if (assembly == null)
            {
                return;
            }
            Type type = assembly.GetType("InventoryActions.InventoryActionsPlugin");
            try
            {
                // All four signatures are checked before any patch is applied, so a mismatch
                // leaves none of them patched.
                MethodInfo mutate = Require(type, "CanMutateContainerDirectly", typeof(bool), typeof(Container), typeof(bool));
                MethodInfo area = Require(type, "IsAreaContainerEligible", typeof(bool), typeof(Container));
                MethodInfo sort = Require(type, "SortContainerInventory", typeof(int), typeof(Container));
                MethodInfo request = Require(type, "RPC_RequestAreaOwnership", typeof(void), typeof(Container), typeof(long), typeof(ZPackage));
                harmony.Patch(mutate, postfix: new HarmonyMethod(typeof(MountInventoryActionsCompatibility), nameof(ValidateCurrentContainer)));
                harmony.Patch(area, postfix: new HarmonyMethod(typeof(MountInventoryActionsCompatibility), nameof(ExcludeAreaContainer)));
                harmony.Patch(sort, prefix: new HarmonyMethod(typeof(MountInventoryActionsCompatibility), nameof(ValidateSort)));
                harmony.Patch(request, prefix: new HarmonyMethod(typeof(MountInventoryActionsCompatibility), nameof(RejectAreaOwnership)));
                Status = "inventoryactions-" + assembly.GetName().Version + "-open-saddlebags";
                WolfPlugin.Log?.LogInfo("TORVITOR_CARGO_COMPAT " + Status + "; current-container actions preserved; area transfers cannot take over mount ownership.");
            }
            catch (Exception error)
            {
                // Fallback that still keeps saddlebags out of the area registration when that
                // method exists, is static and returns void.
                try
                {
                    MethodInfo register = type == null ? null : AccessTools.Method(type, "RegisterContainer", new[] { typeof(Container) });
                    if (register != null && register.IsStatic && register.ReturnType == typeof(void))
                    {
                        harmony.Patch(register, prefix: new HarmonyMethod(typeof(MountInventoryActionsCompatibility), nameof(RejectAreaOwnership)));
                    }
                }
                catch (Exception protection)
                {
                    WolfPlugin.Log?.LogWarning("TORVITOR_CARGO_COMPAT InventoryActions area exclusion unavailable: " + protection.Message);
                }
                Status = "inventoryactions-unverified";
                WolfPlugin.Log?.LogWarning("TORVITOR_CARGO_COMPAT " + Status + "; native saddlebags retained. " + error.Message);
            }
        }

        /// <summary>
        /// Throws unless the method exists with these parameter types, is static and returns
        /// exactly the expected type.
        /// </summary>
        private static MethodInfo Require(Type type, string name, Type result, params Type[] args)
        {
            MethodInfo method = AccessTools.Method(type, name, args);
            if (method == null || !method.IsStatic || method.ReturnType != result)
            {
                throw new MissingMethodException(name);
            }
            return method;
        }

        /// <summary>
        /// Postfix that can only turn an allowed result into a denied one, never the reverse.
        /// </summary>
        private static void ValidateCurrentContainer(Container __0, ref bool __result)
        {
            if (MountStorage.IsManaged(__0))
            {
                __result = __result && MountStorage.CanUseOpenInventory(__0);
            }
        }

        private static void ExcludeAreaContainer(Container __0, ref bool __result)
        {
            if (MountStorage.IsManaged(__0))
            {
                __result = false;
            }
        }

        /// <summary>
        /// A saddlebag whose open inventory cannot be used is not sorted, and 0 is reported.
        /// </summary>
        private static bool ValidateSort(Container __0, ref int __result)
        {
            if (!MountStorage.IsManaged(__0) || MountStorage.CanUseOpenInventory(__0))
            {
                return true;
            }
            __result = 0;
            return false;
        }

        /// <summary>
        /// Returning false skips the original for managed containers; it serves both the ownership
        /// request and the fallback registration.
        /// </summary>
        private static bool RejectAreaOwnership(Container __0)
        {
            return !MountStorage.IsManaged(__0);
        }
    }
}
