/*
 * Lets mount saddlebag containers feed another assembly's pull-from-nearby-containers crafting,
 * but only while the local player may use that bag. Initialize finds that assembly's types and
 * methods by reflection. It adds prefix hooks that replace its eligibility, count, inventory,
 * consume, remove and save results for wrapped saddlebags. A transpiler rewrites its leave-one
 * decrement calls so saddlebags give full stacks while other containers keep the native decrement.
 * Register and Unregister keep the bag maps that every hook reads. A peer that does not own a
 * bag's ZDO asks the owner for it through a claim RPC, at most once every two seconds per
 * container.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TorviTor
{
    internal static class MountCraftingCompatibility
    {
        /// <summary>
        /// RPC name that Register registers on each bag's view and CanCraft invokes; the handler,
        /// ReceiveClaim, hands ZDO ownership to the requesting peer.
        /// </summary>
        internal const string ClaimRpc = "TorviTor.CargoCraftAuthority.v1";
        /// <summary>
        /// Bags that are registered now. PullMode, Unregister and Shutdown walk this map, and
        /// Eligible requires the bag to still be the registered entry for its container.
        /// </summary>
        private static readonly Dictionary<Container, MountStorage.Cargo> Registered = new Dictionary<Container, MountStorage.Cargo>();
        /// <summary>
        /// Weak-keyed map that Unregister leaves alone, so the hooks still recognise a former
        /// saddlebag container and route it through CanCraft. That call then fails in Eligible
        /// because the container is no longer in Registered.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Container, MountStorage.Cargo> Known = new System.Runtime.CompilerServices.ConditionalWeakTable<Container, MountStorage.Cargo>();
        /// <summary>
        /// Realtime after which CanCraft may send another claim for a container; each send sets it
        /// two seconds ahead.
        /// </summary>
        private static readonly Dictionary<Container, float> NextClaim = new Dictionary<Container, float>();
        /// <summary>
        /// "Type:Method" pairs under the assembly's root namespace, each rewritten by
        /// CountTranspiler. The transpiler throws unless it rewrites at least one site per method,
        /// so the required total of 20 means exactly one site in each of these 20 methods.
        /// </summary>
        private static readonly string[] CountMethods =
        {
            "Util.Functions.MiscFunctions:ProcessRequirements",
            "Util.Functions.MiscFunctions:ConsumeResourcesFromContainers",
            "Patches.CookingStationOnAddFuelSwitchPatch:Prefix",
            "Patches.CookingStationFindCookableItemPatch:Postfix",
            "Patches.SearchContainersAsWell:Postfix",
            "Patches.FireplaceInteractPatch:Prefix",
            "Patches.FireplaceGetHoverTextPatch:Postfix",
            "Patches.PlayerHaveRequirementsPatch:Postfix",
            "Patches.PlayerHaveRequirementsPatchRBoolInt:HaveRequirementItems",
            "Patches.HaveRequirementsPatch2:Postfix",
            "Patches.CheckNearbyForOneIngredientItems:Postfix",
            "Patches.OverrideHoverTextSg:UpdateAddFuelSwitchHoverText",
            "Patches.ShieldGeneratorOnAddFuelPatch:Prefix",
            "Patches.OverrideHoverText:GetItemCountInInventoryAndContainers",
            "Patches.SmelterOnAddOrePatch:Prefix",
            "Patches.SmelterOnAddFuelPatch:Prefix",
            "Patches.Turret_UseItem_Patch:Prefix",
            "Patches.TurretGetHoverTextPatch:Postfix",
            "Compatibility.EpicLootCompat:CountItem",
            "Compatibility.EpicLootCompat:RemoveItem"
        };
        /// <summary>
        /// Owns every patch this class applies, so UnpatchSelf on a failed Initialize or in
        /// Shutdown removes all of them together.
        /// </summary>
        private static Harmony patches;
        private static MethodInfo add;
        private static MethodInfo remove;
        /// <summary>
        /// Interface ItemCount method; the transpiler finds its call sites, and nativeCount calls
        /// it virtually, so wrapped saddlebags still pass through CountGate.
        /// </summary>
        private static MethodInfo itemCount;
        private static MethodInfo containsItem;
        /// <summary>
        /// Leave-one decrement method; the transpiler replaces each of its call sites with
        /// AdjustCount.
        /// </summary>
        private static MethodInfo decrement;
        /// <summary>
        /// The only Container-typed instance field of the wrapper type; Single throws during
        /// Initialize if there is none or more than one.
        /// </summary>
        private static FieldInfo wrappedContainer;
        /// <summary>
        /// Static list of wrappers that UiCount reads to build its totals.
        /// </summary>
        private static FieldInfo uiContainers;
        private static Type wrapperType;
        /// <summary>
        /// Nested type created fresh in UncachedTally so that no cached tally is handed back.
        /// </summary>
        private static Type tallyType;
        private static BepInEx.Configuration.ConfigEntry<float> range;
        private static Func<Player, bool> pullingAllowed;
        private static Func<object, string, int> nativeCount;
        private static Contains nativeContains;
        private static Func<int, int> nativeDecrement;
        internal static bool Ready { get; private set; }
        internal static int RewrittenSites { get; private set; }
        /// <summary>
        /// A missing entry or NaN gives 0, and negatives are clamped: a configured -5 becomes 0,
        /// and 20 stays 20.
        /// </summary>
        internal static float Range => float.IsNaN(range?.Value ?? 0f) ? 0f : Mathf.Max(0f, range?.Value ?? 0f);

        /// <summary>
        /// Does nothing once Ready or for a null assembly. It checks the version, resolves members,
        /// builds the native delegates, installs the prefixes and then transpiles. Any exception
        /// removes every patch and leaves Ready false, and Register ignores bags until Ready is set
        /// at the end.
        /// </summary>
        internal static void Initialize(Assembly assembly)
        {
            if (Ready || assembly == null)
            {
                return;
            }
            patches = new Harmony("local.valheim.torvitor.crafting");
            try
            {
                if (assembly.GetName().Version != new Version("1.8.28.0"))
                {
                    throw new NotSupportedException("AzuCraftyBoxes requires reviewed 1.8.28");
                }
                // Local helpers that throw instead of returning null: GetType with throwOnError
                // fails on a missing type, and Method raises MissingMethodException.
                Type Type(string name) => assembly.GetType("AzuCraftyBoxes." + name, true);
                MethodInfo Method(string type, string name) => AccessTools.Method(Type(type), name) ?? throw new MissingMethodException(type, name);
                Type functions = Type("Util.Functions.Boxes");
                wrapperType = Type("IContainers.VanillaContainer");
                // Tally is nested inside the Boxes type, so a plain assembly lookup would not find
                // it.
                tallyType = functions.GetNestedType("Tally", BindingFlags.NonPublic | BindingFlags.Public);
                if (tallyType == null)
                {
                    throw new MissingMemberException("Tally");
                }
                wrappedContainer = wrapperType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Single(f => f.FieldType == typeof(Container));
                add = Method("Util.Functions.Boxes", "AddContainer");
                remove = Method("Util.Functions.Boxes", "RemoveContainer");
                itemCount = Method("IContainers.IContainer", "ItemCount");
                containsItem = Method("IContainers.IContainerExtensions", "ContainsItem");
                decrement = Method("Util.Functions.Boxes", "CheckAndDecrement");
                uiContainers = AccessTools.Field(Type("Util.Functions.UiItemBank"), "_containers");
                // Reads the static config field; the cast throws if its entry type is not float.
                range = (BepInEx.Configuration.ConfigEntry<float>)AccessTools.Field(Type("AzuCraftyBoxesPlugin"), "mRange").GetValue(null);
                pullingAllowed = AccessTools.MethodDelegate<Func<Player, bool>>(
                    Method("Util.PlayerPullingExtensions", "IsPullingAllowed"));
                // The delegates are built before any hook is installed, because the hooks and
                // rewritten code call them as soon as they are patched.
                nativeCount = CountDelegate(itemCount);
                nativeContains = ContainsDelegate(containsItem);
                nativeDecrement = AccessTools.MethodDelegate<Func<int, int>>(decrement);
                Hook(Method("Patches.ContainerExtensions", "IsCraftyContainer"), "CraftyFlag");
                // Picks the overload by exact parameter types; a null result becomes
                // MissingMethodException inside Hook.
                Hook(AccessTools.Method(Type("Patches.CraftyToggle"), "PullModeAllows", new[] { typeof(ZNetView), typeof(bool), typeof(long) }), "PullMode");
                Hook(Method("Util.Functions.MiscFunctions", "ShouldSkipContainer"), "Skip");
                Hook(Method("Util.Functions.MiscFunctions", "HasAccessToContainer"), "Access");
                Hook(Method("IContainers.VanillaContainer", "ItemCount"), "CountGate");
                Hook(Method("IContainers.VanillaContainer", "GetInventory"), "InventoryGate");
                Hook(Method("IContainers.VanillaContainer", "ProcessContainerInventory"), "ConsumeGate");
                Hook(Method("IContainers.VanillaContainer", "RemoveItem"), "RemoveGate");
                Hook(Method("IContainers.VanillaContainer", "Save"), "SaveGate");
                // Both tally entry points share one prefix, which reads the container list from
                // the first argument.
                Hook(Method("Util.Functions.Boxes", "TallyAny"), "UncachedTally");
                Hook(Method("Util.Functions.Boxes", "TallyPullable"), "UncachedTally");
                Hook(Method("Util.Functions.UiItemBank", "GetTotalAnyQuality"), "UiTotal");
                Hook(Method("Util.Functions.UiItemBank", "GetTotalAtQuality"), "UiTotalQuality");
                // CountTranspiler adds to this counter while each Patch call runs, so it restarts
                // at zero here.
                RewrittenSites = 0;
                foreach (string value in CountMethods)
                {
                    string[] parts = value.Split(':');
                    patches.Patch(Method(parts[0], parts[1]),
                        transpiler: new HarmonyMethod(typeof(MountCraftingCompatibility), "CountTranspiler"));
                }
                if (RewrittenSites != 20)
                {
                    throw new InvalidOperationException("Unexpected leave-one sites: " + RewrittenSites);
                }
                Ready = true;
                WolfPlugin.Log?.LogInfo("TORVITOR_CARGO_CRAFT ready Azu1.8.28; owner-only; full saddlebag stacks; ordinary chest reserve retained.");
            }
            catch (Exception ex)
            {
                // Removes whatever prefixes and transpilers were applied before the failure.
                patches.UnpatchSelf();
                Ready = false;
                WolfPlugin.Log?.LogError("TORVITOR_CARGO_CRAFT unavailable; saddlebags remain usable manually: " + ex.Message);
            }
        }

        /// <summary>
        /// The prefix is named by string and resolved on this class; a null target fails before
        /// Harmony sees it.
        /// </summary>
        private static void Hook(MethodInfo target, string prefix)
        {
            if (target == null)
            {
                throw new MissingMethodException(prefix);
            }
            patches.Patch(target, prefix: new HarmonyMethod(typeof(MountCraftingCompatibility), prefix));
        }

        /// <summary>
        /// Ignored before Ready, for a bag without a container, or for a container that is already
        /// registered. The bag then goes into both maps, gets the claim RPC, and is added to the
        /// other assembly's container set.
        /// </summary>
        internal static void Register(MountStorage.Cargo bag)
        {
            if (!Ready || bag?.Container == null || Registered.ContainsKey(bag.Container))
            {
                return;
            }
            Registered.Add(bag.Container, bag);
            // ConditionalWeakTable.Add throws on an existing key, and an earlier registration
            // leaves the container in Known, so the old entry is removed first.
            Known.Remove(bag.Container);
            Known.Add(bag.Container, bag);
            bag.State.View.Register<long>(ClaimRpc, (sender, playerId) => ReceiveClaim(bag, sender, playerId));
            add.Invoke(null, new object[] { bag.Container });
        }

        /// <summary>
        /// The object cast skips Unity's overloaded null check, so a destroyed container still
        /// unregisters. Known keeps the entry, so later hooks keep denying it.
        /// </summary>
        internal static void Unregister(Container container)
        {
            if ((object)container == null || !Registered.TryGetValue(container, out MountStorage.Cargo bag))
            {
                return;
            }
            // The view may already be destroyed; Unity's bool conversion guards the Unregister
            // call.
            if (bag.State && bag.State.View)
            {
                bag.State.View.Unregister(ClaimRpc);
            }
            // AddContainer only ran while Ready, so RemoveContainer is matched to that same state.
            if (Ready)
            {
                remove.Invoke(null, new object[] { container });
            }
            Registered.Remove(container);
            NextClaim.Remove(container);
        }

        /// <summary>
        /// Unregisters from a snapshot array because Unregister changes Registered during the loop.
        /// It then removes all patches and clears Ready so later Register calls are ignored.
        /// </summary>
        internal static void Shutdown()
        {
            foreach (Container container in Registered.Keys.ToArray())
            {
                Unregister(container);
            }
            Registered.Clear();
            NextClaim.Clear();
            patches?.UnpatchSelf();
            Ready = false;
        }

        /// <summary>
        /// Returns true only when every condition holds for this player. The bag must be the
        /// registered instance and belong to this player, bound, not dropped, riderless, not being
        /// called and with no admission pending. Finite positions must lie within Range. Because
        /// &amp;&amp; binds tighter than ||, a busy ZDO fails only when the container's open
        /// inventory is also unusable.
        /// </summary>
        private static bool Eligible(MountStorage.Cargo bag, Player player)
        {
            MountState state = bag?.State;
            if (!Ready || bag?.Container == null || !Registered.TryGetValue(bag.Container, out MountStorage.Cargo own) || own != bag
                || !MountStorage.Enabled || !WolfBlessingProgress.ConfigurationReady
                || !state || !state.Ready || !player || player.IsDead() || player.IsTeleporting() || player.IsRiding()
                || state.OwnerId != player.GetPlayerID() || !state.Zdo.GetBool("torvitor_mount_bound", false)
                || state.Zdo.GetBool("torvitor_cargo_dropped", false) || MountState.HasRider(state.Zdo)
                || state.CallingPlayerId != 0 || MountOwnership.AdmissionPending(state.Zdo)
                || MountStorage.Busy(state.Zdo) && !MountStorage.CanUseOpenInventory(bag.Container)
                || !WolfState.IsFinite(player.transform.position) || !WolfState.IsFinite(state.transform.position) || Vector3.Distance(player.transform.position, state.transform.position) > Range)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Also requires the other assembly's pulling permission. A peer that does not own the ZDO
        /// gets false and, if requestAuthority is set, sends a rate-limited claim: a send at t=10
        /// stores 12, a call at 11 sends nothing, and a call at 12.0 sends again. The owner loads
        /// the bag and succeeds unless the load faulted.
        /// </summary>
        internal static bool CanCraft(MountStorage.Cargo bag, bool requestAuthority = true)
        {
            Player player = Player.m_localPlayer;
            if (!Eligible(bag, player) || pullingAllowed == null || !pullingAllowed(player))
            {
                return false;
            }
            if (!bag.State.IsOwner)
            {
                if (requestAuthority && ZNet.instance)
                {
                    if (!NextClaim.TryGetValue(bag.Container, out float retryAt) || Time.realtimeSinceStartup >= retryAt)
                    {
                        NextClaim[bag.Container] = Time.realtimeSinceStartup + 2f;
                        bag.State.View.InvokeRPC(ClaimRpc, player.GetPlayerID());
                    }
                }
                return false;
            }
            bag.Load(true);
            return !bag.Faulted;
        }

        /// <summary>
        /// Runs on the current owner. The requesting peer must own the named player's object, and
        /// that player must pass Eligible while storage is not busy. After a clean load, ownership
        /// moves to the requesting peer and the ZDO is force-sent to it and to peers in general.
        /// </summary>
        internal static bool ReceiveClaim(MountStorage.Cargo bag, long sender, long playerId)
        {
            Player player = Player.GetPlayer(playerId);
            if (!Ready || !bag.State || !bag.State.IsOwner || sender == 0 || !player
                || player.GetOwner() != sender || !Eligible(bag, player) || MountStorage.Busy(bag.Data))
            {
                return false;
            }
            bag.Load(true);
            if (bag.Faulted)
            {
                return false;
            }
            bag.Data.SetOwner(sender);
            if (ZNet.instance)
            {
                ZDOMan.instance?.ForceSendZDO(sender, bag.Data.m_uid);
                ZDOMan.instance?.ForceSendZDO(bag.Data.m_uid);
            }
            return true;
        }

        /// <summary>
        /// Returns the cargo behind a wrapper object, or null for other wrapper types, empty fields
        /// or containers never seen by Register.
        /// </summary>
        private static MountStorage.Cargo Bag(object wrapper)
        {
            if (wrapper == null || wrapperType == null || !wrapperType.IsInstanceOfType(wrapper))
            {
                return null;
            }
            return wrappedContainer.GetValue(wrapper) is Container container && Known.TryGetValue(container, out MountStorage.Cargo bag) ? bag : null;
        }

        private static bool HasBags(IList list)
        {
            if (list == null)
            {
                return false;
            }
            foreach (object wrapper in list)
            {
                if (Bag(wrapper) != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Harmony prefix: __0 is the first argument, and returning false skips the original and
        /// keeps __result. Non-saddlebag containers pass through unchanged; the next three prefixes
        /// follow the same pattern.
        /// </summary>
        private static bool CraftyFlag(Container __0, ref bool __result)
        {
            if (__0 == null || !Known.TryGetValue(__0, out MountStorage.Cargo bag))
            {
                return true;
            }
            __result = CanCraft(bag);
            return false;
        }

        /// <summary>
        /// Matches only registered bags by their view, so an unregistered bag falls through to the
        /// original check.
        /// </summary>
        private static bool PullMode(ZNetView __0, ref bool __result)
        {
            foreach (MountStorage.Cargo bag in Registered.Values)
            {
                if (bag.State && bag.State.View == __0)
                {
                    __result = CanCraft(bag);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The original answers whether to skip, so the craft permission is inverted.
        /// </summary>
        private static bool Skip(Container __0, ref bool __result)
        {
            if (__0 == null || !Known.TryGetValue(__0, out MountStorage.Cargo bag))
            {
                return true;
            }
            __result = !CanCraft(bag);
            return false;
        }

        private static bool Access(Container __0, ref bool __result)
        {
            if (__0 == null || !Known.TryGetValue(__0, out MountStorage.Cargo bag))
            {
                return true;
            }
            __result = CanCraft(bag);
            return false;
        }

        /// <summary>
        /// A permitted bag reports its own inventory count; otherwise it reports 0 so nothing is
        /// pulled from it.
        /// </summary>
        private static bool CountGate(object __instance, string __0, ref int __result)
        {
            MountStorage.Cargo bag = Bag(__instance);
            if (bag == null)
            {
                return true;
            }
            __result = CanCraft(bag) ? bag.Inventory.CountItems(__0) : 0;
            return false;
        }

        /// <summary>
        /// A null inventory makes a saddlebag the player may not use look empty.
        /// </summary>
        private static bool InventoryGate(object __instance, ref Inventory __result)
        {
            MountStorage.Cargo bag = Bag(__instance);
            if (bag == null)
            {
                return true;
            }
            __result = CanCraft(bag) ? bag.Inventory : null;
            return false;
        }

        /// <summary>
        /// Claims are not sent from consume, remove or save paths. When use is not permitted, the
        /// original is skipped and the second argument is returned unchanged.
        /// </summary>
        private static bool ConsumeGate(object __instance, int __1, ref int __result)
        {
            MountStorage.Cargo bag = Bag(__instance);
            if (bag == null || CanCraft(bag, false))
            {
                return true;
            }
            __result = __1;
            return false;
        }

        /// <summary>
        /// Returning false skips the removal entirely for a bag the player may not use; SaveGate
        /// below does the same for saving.
        /// </summary>
        private static bool RemoveGate(object __instance)
        {
            MountStorage.Cargo bag = Bag(__instance);
            return bag == null || CanCraft(bag, false);
        }

        private static bool SaveGate(object __instance)
        {
            MountStorage.Cargo bag = Bag(__instance);
            return bag == null || CanCraft(bag, false);
        }

        /// <summary>
        /// When the list contains any saddlebag, a new empty tally is stored in the last argument
        /// slot and 0 is reported without running the original.
        /// </summary>
        private static bool UncachedTally(object[] __args, ref int __result)
        {
            if (!HasBags(__args[0] as IList))
            {
                return true;
            }
            __args[__args.Length - 1] = Activator.CreateInstance(tallyType);
            __result = 0;
            return false;
        }

        /// <summary>
        /// A quality of -1 means no quality filter in UiCount.
        /// </summary>
        private static bool UiTotal(string __0, ref int __result)
        {
            return UiCount(__0, -1, ref __result);
        }

        private static bool UiTotalQuality(string __0, int __1, ref int __result)
        {
            return UiCount(__0, __1, ref __result);
        }

        /// <summary>
        /// Runs only when the UI list holds a saddlebag, and then replaces the original total. It
        /// starts from the local player's inventory and adds each wrapper's count after
        /// AdjustCount. Without a quality filter, nativeCount goes through the patched ItemCount,
        /// so saddlebags are still gated.
        /// </summary>
        private static bool UiCount(string name, int quality, ref int value)
        {
            IList containers = uiContainers.GetValue(null) as IList;
            if (!HasBags(containers))
            {
                return true;
            }
            value = Player.m_localPlayer ? Player.m_localPlayer.GetInventory().CountItems(name, quality) : 0;
            foreach (object wrapper in containers)
            {
                if (wrapper == null)
                {
                    continue;
                }
                int count;
                if (quality >= 0)
                {
                    // Saddlebags and chests are counted at the requested quality only.
                    MountStorage.Cargo bag = Bag(wrapper);
                    Container chest = wrapperType.IsInstanceOfType(wrapper) ? wrappedContainer.GetValue(wrapper) as Container : null;
                    Inventory inventory = bag != null ? (CanCraft(bag) ? bag.Inventory : null) : chest ? chest.GetInventory() : null;
                    // Wrappers that are neither saddlebags nor chests fall back to nativeCount,
                    // which does not filter by quality.
                    count = bag != null || chest ? (inventory != null ? inventory.CountItems(name, quality) : 0) : nativeCount(wrapper, name);
                }
                else
                {
                    count = nativeCount(wrapper, name);
                }
                // For example, a chest holding 5 goes through the native decrement, while a
                // saddlebag holding 5 adds all 5.
                value += AdjustCount(count, wrapper);
            }
            return false;
        }

        /// <summary>
        /// Takes the same stack arguments as ItemCount plus the address of the transpiler's local.
        /// It records the wrapper there for the next AdjustCount call.
        /// </summary>
        private static int CaptureCount(object wrapper, string name, out object captured)
        {
            captured = wrapper;
            return nativeCount(wrapper, name);
        }

        private static bool CaptureContains(object wrapper, string name, int amount, out int count, out object captured)
        {
            captured = wrapper;
            return nativeContains(wrapper, name, amount, out count);
        }

        /// <summary>
        /// Bags keep their full count, with negatives clamped: -2 becomes 0 and 7 stays 7. Unknown
        /// wrappers use the native decrement.
        /// </summary>
        internal static int AdjustCount(int count, object wrapper)
        {
            return Bag(wrapper) == null ? nativeDecrement(count) : Math.Max(0, count);
        }

        /// <summary>
        /// Replaces each count or contains call with a load of the shared local's address followed
        /// by the matching capture method. Each decrement call becomes a load of that local
        /// followed by AdjustCount, which takes the count already on the stack plus the wrapper.
        /// The copied instruction keeps labels, so branches aimed at the old call land on the new
        /// sequence. Throws when a decrement comes before any count call, or when there is none.
        /// </summary>
        private static IEnumerable<CodeInstruction> CountTranspiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            List<CodeInstruction> source = instructions.ToList();
            List<CodeInstruction> replacement = new List<CodeInstruction>();
            LocalBuilder captured = generator.DeclareLocal(typeof(object));
            int subtractions = 0;
            bool context = false;
            foreach (CodeInstruction instruction in source)
            {
                if (instruction.Calls(itemCount) || instruction.Calls(containsItem))
                {
                    replacement.Add(new CodeInstruction(instruction) { opcode = OpCodes.Ldloca, operand = captured });
                    replacement.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(MountCraftingCompatibility),
                        instruction.Calls(itemCount) ? nameof(CaptureCount) : nameof(CaptureContains))));
                    context = true;
                }
                else if (instruction.Calls(decrement))
                {
                    if (!context)
                    {
                        throw new InvalidOperationException("Leave-one call without container context");
                    }
                    replacement.Add(new CodeInstruction(instruction) { opcode = OpCodes.Ldloc, operand = captured });
                    replacement.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(MountCraftingCompatibility), nameof(AdjustCount))));
                    subtractions++;
                }
                else
                {
                    replacement.Add(instruction);
                }
            }
            if (subtractions == 0)
            {
                throw new InvalidOperationException("Missing reviewed leave-one call");
            }
            RewrittenSites += subtractions;
            return replacement;
        }

        /// <summary>
        /// Casts the object to the method's declaring type and calls it virtually, so the wrapper's
        /// patched override runs. skipVisibility allows non-public targets, and a wrong type throws
        /// InvalidCastException.
        /// </summary>
        private static Func<object, string, int> CountDelegate(MethodInfo method)
        {
            DynamicMethod dynamic = new DynamicMethod("TorviTorCraftCount", typeof(int),
                new[] { typeof(object), typeof(string) }, typeof(MountCraftingCompatibility).Module, true);
            ILGenerator code = dynamic.GetILGenerator();
            code.Emit(OpCodes.Ldarg_0);
            code.Emit(OpCodes.Castclass, method.DeclaringType);
            code.Emit(OpCodes.Ldarg_1);
            code.Emit(OpCodes.Callvirt, method);
            code.Emit(OpCodes.Ret);
            return (Func<object, string, int>)dynamic.CreateDelegate(typeof(Func<object, string, int>));
        }

        /// <summary>
        /// The target is a static extension method, so the cast uses its first parameter's type and
        /// the by-ref count is passed through as is.
        /// </summary>
        private static Contains ContainsDelegate(MethodInfo method)
        {
            DynamicMethod dynamic = new DynamicMethod("TorviTorCraftContains", typeof(bool),
                new[] { typeof(object), typeof(string), typeof(int), typeof(int).MakeByRefType() },
                typeof(MountCraftingCompatibility).Module, true);
            ILGenerator code = dynamic.GetILGenerator();
            code.Emit(OpCodes.Ldarg_0);
            code.Emit(OpCodes.Castclass, method.GetParameters()[0].ParameterType);
            code.Emit(OpCodes.Ldarg_1);
            code.Emit(OpCodes.Ldarg_2);
            code.Emit(OpCodes.Ldarg_3);
            code.Emit(OpCodes.Call, method);
            code.Emit(OpCodes.Ret);
            return (Contains)dynamic.CreateDelegate(typeof(Contains));
        }

        /// <summary>
        /// Func cannot declare an out parameter, so the contains delegate needs its own type.
        /// </summary>
        private delegate bool Contains(object container, string name, int minimum, out int count);
    }
}
