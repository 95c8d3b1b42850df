/*
 * Marks each entry of one BepInEx config file as synchronized (S) or personal (C), keeps
 * synchronized entries locked in ConfigurationManager unless this process may edit them, and
 * filters incoming Jotunn configuration packets. Initialize stores the file and runs Apply to
 * attach attributes and indicator labels. It then adds Harmony prefixes to Jotunn's RPC handlers,
 * to the IsUnlocked setter and to ZNet lifecycle methods. ZNet Awake and ZNet shutdown or destroy
 * set the endingSession flag that CanEditRules reads. If ConfigurationManager is loaded, optional
 * patches draw the S/C indicator and reorder this plugin's categories; their failures are logged
 * and switched off instead of thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace TorviTor
{
    internal static class ConfigurationPresentation
    {
        static Harmony patches;
        static PropertyInfo entryProperty;
        static MethodInfo indicatorStyle;
        static MethodInfo tooltipButton;
        static FieldInfo fixedWidth;
        static FieldInfo fontColor;
        static FieldInfo filteredSettings;
        static FieldInfo pluginInfo;
        static FieldInfo categories;
        static FieldInfo categoryName;
        /// <summary>
        /// Set once category ordering throws, so OrderCategories stops trying until Shutdown resets
        /// it.
        /// </summary>
        static bool categoryOrderFaulted;
        /// <summary>
        /// Every entry seen by Apply; DrawIndicator draws only for entries in this set that also
        /// belong to the current file.
        /// </summary>
        static readonly HashSet<ConfigEntryBase> Entries = new HashSet<ConfigEntryBase>();
        /// <summary>
        /// Attribute objects of admin-only entries. KeepRulesLocked and EndSession act only on
        /// these, and Rules.Count is logged as the synchronized count.
        /// </summary>
        static readonly HashSet<ConfigurationManagerAttributes> Rules =
            new HashSet<ConfigurationManagerAttributes>();
        /// <summary>
        /// One S or C label with tooltip per entry. DrawIndicator edits the text for a moment and
        /// restores it after each draw.
        /// </summary>
        static readonly Dictionary<ConfigEntryBase, GUIContent> Indicators =
            new Dictionary<ConfigEntryBase, GUIContent>();
        /// <summary>
        /// Backing field of the read-only Description property, written directly by
        /// EnsureAttributes because the property cannot be set.
        /// </summary>
        static readonly FieldInfo DescriptionField = AccessTools.Field(
            typeof(ConfigEntryBase),
            "<Description>k__BackingField");
        /// <summary>
        /// IsUnlocked setter reached through reflection. SetUnlocked invokes it, so once the setter
        /// is patched each call passes through KeepRulesLocked.
        /// </summary>
        static readonly MethodInfo UnlockSetter = AccessTools.PropertySetter(
            typeof(ConfigurationManagerAttributes), "IsUnlocked");
        static ConfigFile config;
        /// <summary>
        /// True from a ZNet shutdown or destroy until the next ZNet Awake. It makes CanEditRules
        /// true, so synchronized settings unlock while a session is being left.
        /// </summary>
        static bool endingSession;
        static bool indicatorFaulted;
        static bool indicatorInstalled;

        /// <summary>
        /// Repeated calls re-run Apply on the given file but install patches only once. If any
        /// required patch fails, everything patched so far is removed and the exception is
        /// rethrown.
        /// </summary>
        internal static void Initialize(ConfigFile file)
        {
            config = file ?? throw new ArgumentNullException(nameof(file));
            Apply();
            if (patches != null) return;
            // Refuses to patch unless the loaded Jotunn assembly has exactly this version, because
            // the handlers patched below are looked up by name and signature.
            if (typeof(SynchronizationManager).Assembly.GetName().Version
                != new Version(2, 30, 2, 0))
            {
                throw new NotSupportedException(
                    "SagaCompanions host authority requires the verified Jotunn 2.30.2 protocol.");
            }
            patches = new Harmony("local.valheim.torvitor.configuration");
            try
            {
                PatchRequired(typeof(SynchronizationManager), "ConfigRPC_OnServerReceive",
                              nameof(FilterServer), new[] { typeof(long), typeof(ZPackage) });
                PatchRequired(typeof(SynchronizationManager), "ConfigRPC_OnClientReceive",
                              nameof(FilterClient), new[] { typeof(long), typeof(ZPackage) });
                PatchRequired(typeof(ConfigurationManagerAttributes), "set_IsUnlocked",
                              nameof(KeepRulesLocked), new[] { typeof(bool) });
                PatchRequired(typeof(ZNet), nameof(ZNet.Awake), nameof(BeginSession),
                              Type.EmptyTypes);
                PatchRequired(typeof(ZNet), nameof(ZNet.Shutdown), nameof(EndSession),
                              new[] { typeof(bool) });
                PatchRequired(typeof(ZNet),
                              nameof(ZNet.ShutdownWithoutSave), nameof(EndSession), new[] { typeof(bool) });
                PatchRequired(typeof(ZNet), nameof(ZNet.OnDestroy), nameof(EndSession),
                              Type.EmptyTypes);
                // Optional step. TryInstallIndicator catches its own errors, so a missing
                // ConfigurationManager does not undo the required patches.
                TryInstallIndicator();
                string context = !(ZNet.instance) ? "menu" : ZNet.instance.IsServer()
                    ? "host" : "client";
                WolfPlugin.Log?.LogInfo(
                    $"SAGACOMPANIONS_CONFIG_READY synchronized={Rules.Count} " +
                    $"personal={Entries.Count - Rules.Count} hostOnly=true " +
                    $"nativeIndicators={indicatorInstalled} rulesEditable={CanEditRules} " +
                    $"context={context}");
            }
            catch
            {
                // Rolls back the patches applied before the failure, so no partial set stays
                // active.
                patches.UnpatchSelf();
                patches = null;
                throw;
            }
        }

        /// <summary>
        /// For each entry, gets or adds its attributes, lets ConfigurationMetadata fill them,
        /// records the entry and sets its lock. Synchronized entries unlock only when CanEditRules
        /// holds, and personal entries are always unlocked. Running it again adds no duplicates to
        /// the sets and replaces the Indicators entries.
        /// </summary>
        internal static void Apply()
        {
            if (config == null) return;
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in config)
            {
                ConfigEntryBase entry = pair.Value;
                var attrs = EnsureAttributes(entry);
                ConfigurationMetadata.Apply(entry, attrs);
                Entries.Add(entry);
                // Rules.Add comes before SetUnlocked, so the patched setter already recognizes
                // this object and turns true into false while CanEditRules is false.
                if (attrs.IsAdminOnly) Rules.Add(attrs);
                SetUnlocked(attrs, !attrs.IsAdminOnly || CanEditRules);
                Indicators[entry] = new GUIContent(
                    attrs.IsAdminOnly ? "S" : "C",
                    attrs.IsAdminOnly
                        ? "Sincronizado. Solo lo cambia el anfitrión o el proceso del servidor dedicado."
                        : "Personal. Se guarda en este equipo y no se sincroniza con otros jugadores.");
            }
        }

        /// <summary>
        /// Returns the ConfigurationManagerAttributes already in the entry's tags. Otherwise it
        /// appends a new one with IsAdminOnly false by replacing the whole ConfigDescription,
        /// keeping its text and acceptable values.
        /// </summary>
        static ConfigurationManagerAttributes EnsureAttributes(ConfigEntryBase entry)
        {
            ConfigDescription description = entry.Description;
            var attrs = description.Tags.OfType<ConfigurationManagerAttributes>().FirstOrDefault();
            if (attrs != null) return attrs;
            attrs = new ConfigurationManagerAttributes { IsAdminOnly = false };
            if (DescriptionField == null)
                throw new MissingFieldException("BepInEx ConfigEntryBase.Description metadata");
            DescriptionField.SetValue(entry, new ConfigDescription(
                description.Description,
                description.AcceptableValues,
                description.Tags.Concat(new object[] { attrs }).ToArray()));
            return attrs;
        }

        /// <summary>
        /// The host, a dedicated server, the main menu (no ZNet) or a session being torn down may
        /// change synchronized settings; a connected client may not.
        /// </summary>
        static bool CanEditRules =>
            endingSession || !ZNet.instance || ZNet.instance.IsServer();

        static void SetUnlocked(ConfigurationManagerAttributes attrs, bool value)
        {
            if (UnlockSetter == null)
                throw new MissingMethodException("Jotunn ConfigurationManagerAttributes.IsUnlocked setter");
            UnlockSetter.Invoke(attrs, new object[] { value });
        }

        /// <summary>
        /// Harmony prefix on the IsUnlocked setter. Rewriting the ref value changes what the
        /// original setter stores.
        /// </summary>
        static void KeepRulesLocked(
            ConfigurationManagerAttributes __instance, ref bool value)
        {
            // Preserve ordinary ConfigurationManager instances. Only SagaCompanions'
            // synchronized (Admin) settings are controlled by CanEditRules.
            if (Rules.Contains(__instance) && !CanEditRules) value = false;
        }

        /// <summary>
        /// Prefix on ZNet.Awake. Clears the flag, so later unlock requests on rules are judged by
        /// server status again.
        /// </summary>
        static void BeginSession()
        {
            endingSession = false;
        }

        /// <summary>
        /// Prefix on Shutdown, ShutdownWithoutSave and OnDestroy. The flag is set before unlocking,
        /// so the setter prefix lets true through for rules.
        /// </summary>
        static void EndSession(ZNet __instance)
        {
            // Ignores a ZNet that is not the current instance. If no instance remains, the call
            // goes ahead.
            if (ZNet.instance && ZNet.instance != __instance) return;
            endingSession = true;
            foreach (ConfigurationManagerAttributes attrs in Rules) SetUnlocked(attrs, true);
        }

        /// <summary>
        /// Adds the named method of this class as a prefix to the target with this exact signature.
        /// A missing target throws, so Initialize can roll back.
        /// </summary>
        static void PatchRequired(Type type, string method, string prefix, Type[] signature)
        {
            MethodInfo target = AccessTools.Method(type, method, signature);
            if (target == null) throw new MissingMethodException(type.FullName, method);
            patches.Patch(
                target,
                prefix: new HarmonyMethod(typeof(ConfigurationPresentation), prefix));
        }

        /// <summary>
        /// Prefix on Jotunn's coroutine handler. Returning false with __result set skips the
        /// original and hands back that enumerator instead. Filtering happens only when this
        /// process is the server.
        /// </summary>
        static bool FilterServer(ref ZPackage package, ref IEnumerator __result)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer()) return true;
            return Filter(ref package, ref __result);
        }

        /// <summary>
        /// On clients, packages from the server peer pass through untouched, and packages from any
        /// other sender are filtered.
        /// </summary>
        static bool FilterClient(
            long sender, ref ZPackage package, ref IEnumerator __result)
        {
            if (!ZNet.instance || ZNet.instance.IsServer()) return true;
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server != null && sender == server.m_uid) return true;
            return Filter(ref package, ref __result);
        }

        /// <summary>
        /// ConfigurationPacketPolicy.TryExcludeOwn strips values this file owns and reports how
        /// many it removed. A null package or a failed parse drops the packet entirely. If nothing
        /// was stripped, the original package continues. Otherwise the original receives the
        /// sanitized copy through the ref parameter, unless that copy is 5 bytes or shorter, in
        /// which case the call is skipped.
        /// </summary>
        static bool Filter(ref ZPackage package, ref IEnumerator result)
        {
            if (package == null || !ConfigurationPacketPolicy.TryExcludeOwn(
                    package.GetArray(), out byte[] sanitized, out int ownCount))
            {
                result = Empty();
                WolfPlugin.Log?.LogWarning(
                    "SAGACOMPANIONS_CONFIG rejected malformed configuration proposal; no values applied.");
                return false;
            }
            if (ownCount == 0) return true;
            package = new ZPackage(sanitized);
            if (sanitized.Length > 5) return true;
            result = Empty();
            return false;
        }

        /// <summary>
        /// Enumerator that ends at once, returned in place of a skipped coroutine.
        /// </summary>
        static IEnumerator Empty()
        {
            yield break;
        }

        /// <summary>
        /// Looks for a loaded plugin whose assembly is named ConfigurationManager; if there is
        /// none, nothing is patched. Every reflected member must resolve before the prefix is
        /// installed, and any failure only logs a warning.
        /// </summary>
        static void TryInstallIndicator()
        {
            BepInEx.PluginInfo info = Chainloader.PluginInfos.Values.FirstOrDefault(info =>
                info.Instance &&
                info.Instance.GetType().Assembly.GetName().Name == "ConfigurationManager");
            if (info == null) return;
            try
            {
                Assembly manager = info.Instance.GetType().Assembly;
                Type mainType = manager.GetType("ConfigurationManager.ConfigurationManager", true);
                Type settingType = manager.GetType("ConfigurationManager.ConfigSettingEntry", true);
                Type baseType = manager.GetType("ConfigurationManager.SettingEntryBase", true);
                entryProperty = AccessTools.Property(settingType, "Entry");
                indicatorStyle = AccessTools.Method(
                    manager.GetType("ConfigurationManager.ConfigurationManagerStyles", true),
                    "GetSynchronizationIndicatorStyle");
                tooltipButton = AccessTools.Method(
                    manager.GetType("ConfigurationManager.Utilities.GUITooltips", true),
                    "Button", new[] { typeof(GUIContent), typeof(GUIStyle), typeof(GUILayoutOption[]) });
                fixedWidth = AccessTools.Field(
                    manager.GetType("ConfigurationManager.Utilities.GUIHelper", true),
                    "FixedWidth");
                fontColor = AccessTools.Field(mainType, "_fontColor");
                var method = AccessTools.Method(mainType, "DrawSynchronizationIndicator",
                                                new[] { baseType, typeof(bool) });
                if (entryProperty == null || indicatorStyle == null || tooltipButton == null
                    || fixedWidth == null || fontColor == null || method == null)
                {
                    throw new MissingMemberException("ConfigurationManager synchronization indicator API");
                }
                patches.Patch(method, prefix: new HarmonyMethod(
                    typeof(ConfigurationPresentation), nameof(DrawIndicator)));
                indicatorInstalled = true;
                // Category ordering is attempted only after the indicator patch succeeds.
                TryInstallCategoryOrder(mainType);
            }
            catch (Exception e)
            {
                WolfPlugin.Log?.LogWarning(
                    $"SAGACOMPANIONS_CONFIG optional S/C display unavailable: {e.Message}");
            }
        }

        /// <summary>
        /// Resolves the nested settings-data types and their fields, then adds a postfix to
        /// RebuildFilteredSettingList. Failures are logged and leave ordering off.
        /// </summary>
        static void TryInstallCategoryOrder(Type manager)
        {
            try
            {
                Type data = manager.GetNestedType("PluginSettingsData",
                    BindingFlags.Public | BindingFlags.NonPublic);
                Type group = data?.GetNestedType("PluginSettingsGroupData",
                    BindingFlags.Public | BindingFlags.NonPublic);
                filteredSettings = AccessTools.Field(manager, "_filteredSetings");
                pluginInfo = AccessTools.Field(data, "Info");
                categories = AccessTools.Field(data, "Categories");
                categoryName = AccessTools.Field(group, "Name");
                var method = AccessTools.Method(manager, "RebuildFilteredSettingList", Type.EmptyTypes);
                if (filteredSettings == null || pluginInfo == null || categories == null
                    || categoryName == null || method == null)
                    throw new MissingMemberException("ConfigurationManager category list API");
                patches.Patch(method, postfix: new HarmonyMethod(
                    typeof(ConfigurationPresentation), nameof(OrderCategories)));
            }
            catch (Exception e)
            {
                WolfPlugin.Log?.LogWarning(
                    $"SAGACOMPANIONS_CONFIG category ordering unavailable: {e.Message}");
            }
        }

        /// <summary>
        /// After each list rebuild, finds this plugin by GUID and sorts its category groups by
        /// ConfigurationMetadata.CategoryRank. OrderBy is stable, so groups of equal rank keep
        /// their earlier order. The first exception disables ordering.
        /// </summary>
        static void OrderCategories(object __instance)
        {
            if (categoryOrderFaulted) return;
            try
            {
                if (!(filteredSettings.GetValue(__instance) is IList plugins)) return;
                foreach (object plugin in plugins)
                {
                    if (!(pluginInfo.GetValue(plugin) is BepInPlugin guid)
                        || guid.GUID != "local.valheim.torvitor"
                        || !(categories.GetValue(plugin) is IList groups)) continue;
                    var ordered = groups.Cast<object>()
                        .OrderBy(group => ConfigurationMetadata.CategoryRank(
                            (string)categoryName.GetValue(group))).ToArray();
                    // Writes the sorted groups back into the same IList instead of replacing it,
                    // so the manager keeps using the same list object.
                    for (int i = 0; i < ordered.Length; i++) groups[i] = ordered[i];
                }
            }
            catch (Exception e)
            {
                categoryOrderFaulted = true;
                WolfPlugin.Log?.LogWarning(
                    $"SAGACOMPANIONS_CONFIG category ordering disabled: {e.Message}");
            }
        }

        /// <summary>
        /// Prefix on DrawSynchronizationIndicator, where __0 is the setting entry. Returning true
        /// lets the original draw anything that is not one of this file's entries.
        /// </summary>
        static bool DrawIndicator(object __0)
        {
            if (indicatorFaulted || __0 == null
                || !entryProperty.DeclaringType.IsInstanceOfType(__0)) return true;
            if (!(entryProperty.GetValue(__0) is ConfigEntryBase entry)
                || !Entries.Contains(entry) || entry.ConfigFile != config) return true;
            bool enabled = GUI.enabled;
            Color color = GUI.contentColor;
            try
            {
                // Disabling the GUI shows the button without accepting clicks. The previous GUI
                // state is restored in the outer finally.
                GUI.enabled = false;
                GUI.contentColor = Color.white;
                var font = fontColor.GetValue(null) as ConfigEntry<Color>;
                GUIContent content = Indicators[entry];
                string original = content.text;
                // Wraps the label in a color tag built from the manager's font color. For example,
                // white gives <color=#FFFFFFFF>S</color>, and a missing font setting falls back to
                // white.
                content.text = "<color=#" + ColorUtility.ToHtmlStringRGBA(
                    font?.Value ?? Color.white) + ">" + original + "</color>";
                try
                {
                    tooltipButton.Invoke(null,
                        new[] { content, indicatorStyle.Invoke(null, null), fixedWidth.GetValue(null) });
                }
                finally
                {
                    // Restores the shared GUIContent text, so tags do not pile up on later draws.
                    content.text = original;
                }
                return false;
            }
            catch (Exception e)
            {
                // A single failure turns the custom indicator off until Shutdown and lets the
                // original method draw.
                indicatorFaulted = true;
                WolfPlugin.Log?.LogWarning(
                    $"SAGACOMPANIONS_CONFIG optional S/C display disabled after drawing failed: {e.Message}");
                return true;
            }
            finally
            {
                GUI.enabled = enabled;
                GUI.contentColor = color;
            }
        }

        /// <summary>
        /// Removes all patches under this Harmony id and clears entries, rules, indicators and
        /// fault flags, so a later Initialize registers and patches again.
        /// </summary>
        internal static void Shutdown()
        {
            patches?.UnpatchSelf();
            patches = null;
            Entries.Clear();
            Rules.Clear();
            Indicators.Clear();
            config = null;
            indicatorFaulted = false;
            indicatorInstalled = false;
            categoryOrderFaulted = false;
        }
    }
}
