/*
 * Migrates an existing config file by raising stored values that still equal an old default to the
 * newer default. The Capture methods read the file and compare the plugin version in its header
 * against a target version. The matching Apply method receives that result, rewrites only entries
 * still at the old default, then saves. Values the user changed are kept.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Configuration;

namespace TorviTor
{
    internal static class ConfigurationUpgrade
    {
        internal static bool Needs092(string original) =>
            NeedsBefore(original, new Version(0, 9, 2));

        internal static bool Needs094(string original) =>
            NeedsBefore(original, new Version(0, 9, 4));

        internal static bool Needs101(string original) =>
            NeedsBefore(original, new Version(1, 0, 1));

        internal static bool Needs105(string original) =>
            NeedsBefore(original, new Version(1, 0, 5));

        /// <summary>
        /// Takes the version from a header line naming TorviTor or SagaCompanions. For example,
        /// v0.9.1 gives true for 0.9.2, while v1.0.5 gives false for 1.0.5. Null text, a missing
        /// header or an unparsable version all give false.
        /// </summary>
        static bool NeedsBefore(string original, Version next)
        {
            Match match = Regex.Match(original ?? "",
                @"(?m)^## Settings file was created by plugin (?:TorviTor|SagaCompanions) v(\d+\.\d+\.\d+)(?:\r?$)");
            return match.Success
                && Version.TryParse(match.Groups[1].Value, out Version previous)
                && previous < next;
        }

        internal static bool Capture(string path) => CaptureFile(path, Needs092);
        internal static bool Capture094(string path) => CaptureFile(path, Needs094);
        internal static bool Capture101(string path) => CaptureFile(path, Needs101);
        internal static bool Capture105(string path) => CaptureFile(path, Needs105);

        /// <summary>
        /// Returns false when the file is absent or cannot be read for IO or access reasons; other
        /// exceptions reach the caller.
        /// </summary>
        static bool CaptureFile(string path, Func<string, bool> needed)
        {
            try { return File.Exists(path) && needed(File.ReadAllText(path)); }
            catch (IOException e)
            { WolfPlugin.Log?.LogWarning($"SAGACOMPANIONS_CONFIG migration skipped: {e.Message}"); return false; }
            catch (UnauthorizedAccessException e)
            { WolfPlugin.Log?.LogWarning($"SAGACOMPANIONS_CONFIG migration skipped: {e.Message}"); return false; }
        }

        internal static int Apply101(ConfigFile config, bool needed)
        {
            if (!needed) return 0;
            int changed = ReplaceDefault(config, "Invocaciones", "StuckSeconds", 4f, 3f);
            // Saves even when no entry changed.
            config.Save();
            WolfPlugin.Log?.LogInfo($"SAGACOMPANIONS_CONFIG upgraded101={changed}; custom summon delay retained; wolf recovery and rescue cooldown unchanged.");
            return changed;
        }

        internal static int Apply105(ConfigFile config, bool needed)
        {
            if (!needed) return 0;
            int ridingRegen = 0;
            int summonCooldown = 0;
            // Saving on each set is turned off for the batch and restored in finally, even on
            // error, so the Save below writes the file once.
            bool saveOnSet = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try
            {
                ridingRegen = ReplaceDefault(config, "Monturas", "RidingRegenBonusAt100", 30f, 50f);
                summonCooldown = ReplaceDefault(config, "Invocaciones", "RescueCooldown", 8f, 4f);
            }
            finally { config.SaveOnConfigSet = saveOnSet; }
            int changed = ridingRegen + summonCooldown;
            config.Save();
            WolfPlugin.Log?.LogInfo($"SAGACOMPANIONS_CONFIG upgraded105={changed} ridingRegenDefaultsUpdated={ridingRegen} summonCooldownDefaultsUpdated={summonCooldown}; non-default values retained; summon stuck delay, radii, navigation, shared rescue budget and native stamina consumption unchanged.");
            return changed;
        }

        internal static int Apply094(ConfigFile config, bool needed)
        {
            if (!needed) return 0;
            int changed = ReplaceDefault(config, "Ordenes", "CommandRange", 60f, 120f);
            config.Save();
            WolfPlugin.Log?.LogInfo($"SAGACOMPANIONS_CONFIG upgraded094={changed}; custom command ranges retained; automatic chase/recovery unchanged.");
            return changed;
        }

        internal static int Apply092(ConfigFile config, bool needed)
        {
            if (!needed) return 0;
            int changed = 0;
            bool saveOnSet = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try
            {
                changed += ReplaceDefault(config, "Regeneracion", "InCombatPercentPerSecond", .15f, .35f);
                changed += ReplaceDefault(config, "Regeneracion", "OutOfCombatPercentPerSecond", .4f, 1f);
                changed += ReplaceDefault(config, "Defensa", "WolfArmorPerBoss", 10f, 15f);
                changed += ReplaceDefault(config, "Defensa", "LoxArmorPerBoss", 5f, 10f);
                changed += ReplaceDefault(config, "Defensa", "AsksvinArmorPerBoss", 10f, 15f);
                changed += ReplaceDefault(config, "Defensa", "MooseArmorPerBoss", 10f, 15f);
                changed += ReplaceDefault(config, "Defensa", "WolfArmorCap", 50f, 75f);
                changed += ReplaceDefault(config, "Defensa", "LoxArmorCap", 20f, 40f);
                changed += ReplaceDefault(config, "Defensa", "AsksvinArmorCap", 20f, 30f);
                changed += ReplaceDefault(config, "Defensa", "MooseArmorCap", 10f, 15f);
            }
            finally { config.SaveOnConfigSet = saveOnSet; }
            config.Save();
            WolfPlugin.Log?.LogInfo($"SAGACOMPANIONS_CONFIG upgraded092={changed}; custom values retained; navigation/radii unchanged.");
            return changed;
        }

        /// <summary>
        /// Changes an entry only if it exists as a float entry and still holds the old default
        /// within 0.00001. For example, StuckSeconds 4 becomes 3, while 4.5 stays. Returns 1 per
        /// change for the logged counts.
        /// </summary>
        static int ReplaceDefault(ConfigFile config, string section, string key, float oldValue, float next)
        {
            if (!config.TryGetEntry(section, key, out ConfigEntry<float> entry)
                || Math.Abs(entry.Value - oldValue) > .00001f) return 0;
            entry.Value = next;
            return 1;
        }
    }
}
