// Stand-in for the ConfigurationManager plug-in, the in-game settings window: a key opens it, and it
// lists each loaded plug-in's settings by category from their Config, each setting with its
// synchronization mark, drawn with the GUI.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ConfigurationManager.Utilities;
using UnityEngine;

namespace ConfigurationManager
{
    [BepInPlugin("_shudnal.ConfigurationManager", "Configuration Manager", "1.0.0")]
    public class ConfigurationManager : BaseUnityPlugin
    {
        public static ConfigEntry<Color> _fontColor;
        private ConfigEntry<KeyCode> _key;
        private List<PluginSettingsData> _filteredSetings = new List<PluginSettingsData>();
        private readonly Rect _window = new Rect(100f, 50f, 600f, 800f);
        private bool _displayingWindow;

        private void Awake()
        {
            _key = Config.Bind("General", "Show config manager", KeyCode.F1, "The key that opens and closes this window.");
            _fontColor = Config.Bind("Colors", "Font color", Color.white, "The colour of the window's text.");
        }

        private void Update()
        {
            if (!Input.GetKeyDown(_key.Value)) return;
            _displayingWindow = !_displayingWindow;
            if (_displayingWindow) RebuildFilteredSettingList();
        }

        /// <summary>Each plug-in with settings, by name; its categories by name, each category's
        /// settings by their Order, highest first.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RebuildFilteredSettingList()
        {
            _filteredSetings = Chainloader.PluginInfos.Values.Where(info => info.Instance)
                .Select(info => new PluginSettingsData
                {
                    Info = info.Metadata,
                    Categories = info.Instance.Config.Select(pair => new ConfigSettingEntry(pair.Value))
                        .GroupBy(setting => setting.Category).OrderBy(group => group.Key, StringComparer.Ordinal)
                        .Select(group => new PluginSettingsData.PluginSettingsGroupData
                        {
                            Name = group.Key,
                            Settings = group.OrderByDescending(setting => setting.Order).ToList<SettingEntryBase>()
                        }).ToList()
                })
                .Where(plugin => plugin.Categories.Count > 0)
                .OrderBy(plugin => plugin.Info.Name, StringComparer.Ordinal).ToList();
        }

        private void OnGUI()
        {
            if (!_displayingWindow) return;
            Color color = GUI.contentColor;
            GUI.contentColor = _fontColor.Value;
            GUI.Box(_window, Info.Metadata.Name);
            GUILayout.BeginArea(new Rect(_window.x, _window.y + 20f, _window.width, _window.height - 20f));
            foreach (PluginSettingsData plugin in _filteredSetings)
            {
                GUILayout.Label($"{plugin.Info.Name} {plugin.Info.Version}");
                foreach (PluginSettingsData.PluginSettingsGroupData category in plugin.Categories)
                {
                    GUILayout.Label(category.Name);
                    foreach (SettingEntryBase setting in category.Settings)
                    {
                        DrawSynchronizationIndicator(setting, setting.Synchronized);
                        GUILayout.Label($"{setting.DispName}: {setting.Get()}");
                    }
                }
            }
            GUILayout.EndArea();
            GUI.contentColor = color;
        }

        /// <summary>Marks a setting that the server synchronizes with an "S"; others get no mark.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DrawSynchronizationIndicator(SettingEntryBase setting, bool synchronized)
        {
            if (synchronized)
                GUITooltips.Button(new GUIContent("S", "Synchronized by the server."),
                    ConfigurationManagerStyles.GetSynchronizationIndicatorStyle(), GUIHelper.FixedWidth);
        }

        /// <summary>A plug-in in the window: its metadata and its settings by category.</summary>
        private sealed class PluginSettingsData
        {
            public BepInPlugin Info;
            public List<PluginSettingsGroupData> Categories;

            public sealed class PluginSettingsGroupData
            {
                public string Name;
                public List<SettingEntryBase> Settings;
            }
        }
    }

    /// <summary>A setting as the window shows it.</summary>
    public abstract class SettingEntryBase
    {
        public string Category { get; protected set; }
        public string DispName { get; protected set; }
        public int? Order { get; protected set; }
        public bool Synchronized { get; protected set; }

        public abstract object Get();
    }

    /// <summary>A setting of a plug-in's Config. How it shows (category, name, order, whether the server
    /// synchronizes it) comes from the fields of the ConfigurationManagerAttributes tag that a plug-in
    /// may give it, read by name since each plug-in ships its own; without them, its section and key
    /// (its key also when the name is empty).</summary>
    public class ConfigSettingEntry : SettingEntryBase
    {
        public ConfigSettingEntry(ConfigEntryBase entry)
        {
            Entry = entry;
            object tag = entry.Description.Tags.FirstOrDefault(t => t?.GetType().Name == "ConfigurationManagerAttributes");
            object Field(string name) => tag?.GetType().GetField(name)?.GetValue(tag);
            Category = Field("Category") as string ?? entry.Definition.Section;
            DispName = Field("DispName") as string is { Length: > 0 } name ? name : entry.Definition.Key;
            Order = Field("Order") as int?;
            Synchronized = Field("IsAdminOnly") is true;
        }

        public ConfigEntryBase Entry { get; }

        public override object Get() => Entry.BoxedValue;
    }

    public static class ConfigurationManagerStyles
    {
        private static GUIStyle synchronizationIndicator;

        public static GUIStyle GetSynchronizationIndicatorStyle() => synchronizationIndicator ??= new GUIStyle();
    }
}

namespace ConfigurationManager.Utilities
{
    public static class GUITooltips
    {
        /// <summary>A button whose content carries its tooltip.</summary>
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            GUILayout.Button(content, style, options);
    }

    public static class GUIHelper
    {
        /// <summary>The width of a mark column.</summary>
        public static readonly GUILayoutOption[] FixedWidth = { GUILayout.Width(20f) };
    }
}
