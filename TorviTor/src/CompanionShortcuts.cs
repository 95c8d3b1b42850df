/*
 * Decides whether a configured keyboard shortcut was pressed, and settles clashes between
 * shortcuts that share a main key. Initialize caches the modifiers of every KeyboardShortcut entry
 * and subscribes to setting changes so the cache follows edits, while Shutdown unsubscribes and
 * empties it. Pressed checks the main key and the entry's own modifiers. It then rejects the press
 * when another held shortcut on the same main key has more modifiers, or has equally many with a
 * different value.
 */
namespace TorviTor;

using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

internal static class CompanionShortcuts
{
    /// <summary>
    /// Keyed by entry and shared by every call. Pressed indexes it directly, so an entry that was
    /// never cached throws KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<ConfigEntry<KeyboardShortcut>, KeyCode[]> chords = new();
    internal static void Initialize(ConfigFile config)
    {
        foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> logged in config)
        {
            if (logged.Value is ConfigEntry<KeyboardShortcut> entry)
            {
                // Copies the modifiers to an array once, so each check avoids re-enumerating them.
                chords[entry] = entry.Value.Modifiers.ToArray();
            }
        }

        config.SettingChanged += OnChanged;
    }

    internal static void Shutdown(ConfigFile config)
    {
        config.SettingChanged -= OnChanged;
        chords.Clear();
    }

    /// <summary>
    /// Only KeyboardShortcut settings refresh the cache, and an entry changed after Initialize is
    /// added here if it was missing.
    /// </summary>
    private static void OnChanged(object sender, SettingChangedEventArgs args)
    {
        if (args.ChangedSetting is ConfigEntry<KeyboardShortcut> entry)
        {
            chords[entry] = entry.Value.Modifiers.ToArray();
        }
    }

    // Equal modifiers may share a key. A simultaneous strict superset wins outright.
    internal static bool Pressed(ConfigEntry<KeyboardShortcut> entry, bool down = true)
    {
        KeyCode main = entry.Value.MainKey;
        if (main == KeyCode.None)
        {
            return false;
        }

        IInputSystem input = UnityInput.Current;
        bool Held(KeyCode[] modifiers)
        {
            foreach (KeyCode modifier in modifiers)
            {
                if (!input.GetKey(modifier))
                {
                    return false;
                }
            }

            return true;
        }

        // The down flag chooses between the frame of the press and holding the key.
        if (!(down ? input.GetKeyDown(main) : input.GetKey(main)))
        {
            return false;
        }

        KeyCode[] own = chords[entry];
        if (!Held(own))
        {
            return false;
        }

        foreach (KeyValuePair<ConfigEntry<KeyboardShortcut>, KeyCode[]> other in chords)
        {
            KeyCode[] modifiers = other.Value;
            // Skips the entry itself and any other that has no modifiers, fewer modifiers, a
            // different main key, or modifiers not all held. Shortcuts with fewer modifiers never
            // block this one, so Ctrl+K wins over plain K.
            if (other.Key == entry || modifiers.Length == 0 || modifiers.Length < own.Length || other.Key.Value.MainKey != main || !Held(modifiers))
            {
                continue;
            }

            // Example: with own Shift+K and other Shift+Ctrl+K both held, 2 > 1, so this entry
            // loses. When both have equally many modifiers on the same main key, equal values both
            // report true, and different values each block the other, so both report false.
            if (modifiers.Length > own.Length || !other.Key.Value.Equals(entry.Value))
            {
                return false;
            }
        }

        return true;
    }
}
