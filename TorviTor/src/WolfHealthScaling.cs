/*
 * Once a second while boss progress is ready, Tick passes every loaded character to TryApply,
 * which acts only on non-player characters with the Wolf prefab that this client owns and that are
 * alive. For each one it sets the maximum health to the WolfHealthPolicy target and rescales
 * current health. A Harmony prefix on Character.SetupMaxHealth sends the game's own health setup
 * through the same TryApply and skips vanilla when TryApply handled the wolf. The schema flag on
 * the ZDO marks a wolf as managed, so when scaling is off it is still visited and brought back to
 * its base maximum.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using TorviTor.Core;

namespace TorviTor;

/// <summary>
/// Raises an owned, tamed adult wolf's maximum health by the number of defeated
/// bosses, bounded by the configured cap, and keeps its current health fraction.
/// The applied base and target are stored on the ZDO so a managed wolf can be
/// restored to its normal maximum when scaling is turned off.
/// </summary>
internal static class WolfHealthScaling
{
    private const string SchemaKey = "torvitor_health_schema";
    private const string BaseKey = "torvitor_health_base";
    private const string TargetKey = "torvitor_health_target";
    private static readonly int WolfPrefab = "Wolf".GetStableHashCode();
    /// <summary>
    /// Realtime timestamp before which Tick does nothing; Reset and the not-ready branch zero it,
    /// so the first ready Tick runs at once.
    /// </summary>
    private static float nextRefresh;

    internal static void Reset()
    {
        nextRefresh = 0f;
    }

    internal static void Tick()
    {
        if (!WolfBlessingProgress.Ready)
        {
            nextRefresh = 0f;
            return;
        }
        float now = Time.realtimeSinceStartup;
        if (now < nextRefresh)
            return;
        nextRefresh = now + 1f;
        List<Character> characters = Character.GetAllCharacters();
        for (int i = 0; i < characters.Count; i++)
            TryApply(characters[i]);
    }

    /// <summary>
    /// Despite the name, this checks only for a non-player with a valid network view whose ZDO
    /// prefab hash equals the Wolf hash; it does not check age.
    /// </summary>
    private static bool TryGetAdult(Character character, out ZNetView view, out ZDO data)
    {
        view = null;
        data = null;
        if (!character || character.IsPlayer())
            return false;
        view = character.GetComponent<ZNetView>();
        if (!view || !view.IsValid())
            return false;
        data = view.GetZDO();
        return data != null && data.GetPrefab() == WolfPrefab;
    }

    internal static bool TryApply(Character character)
    {
        if (!WolfBlessingProgress.Ready || !TryGetAdult(character, out ZNetView view, out ZDO data) || !view.IsOwner() || character.IsDead())
            return false;
        // A schema of 1 means an earlier TryApply boosted this wolf, so it is processed even when
        // scaling no longer applies, in order to restore it.
        bool managed = data.GetInt(SchemaKey, 0) == 1;
        bool scale = Settings.Enabled && Settings.HealthScalingEnabled && character.IsTamed();
        if (!scale && !managed)
            return false;
        // Level is floored at 1, so a base of 80 at level 3 gives 240, and level 0 is treated as
        // level 1.
        float baseHealth = character.GetMaxHealthBase() * Math.Max(1, character.GetLevel());
        if (!Valid(baseHealth))
            return false;
        // With scaling off, the target is the plain base health, which is how a managed wolf gets
        // restored.
        float target = scale ? WolfHealthPolicy.CalculateMax(baseHealth, WolfBlessingProgress.BossCount, Settings.HealthPerBossPercent, Settings.MaxWolfHealth) : baseHealth;
        if (!Valid(target))
            return false;
        // The 0.001 tolerance keeps float noise from marking an unboosted wolf as boosted.
        bool boosted = target > baseHealth + 0.001f;
        if (!boosted && !managed)
            return false;
        float actualMax = character.GetMaxHealth();
        float health = character.GetHealth();
        if (!Valid(actualMax) || !Valid(health))
            return false;
        bool changed = !Mathf.Approximately(actualMax, target);
        if (changed)
        {
            float preserved = WolfHealthPolicy.PreserveFraction(health, actualMax, target);
            character.SetMaxHealth(target);
            character.SetHealth(preserved);
            // If the character did not keep the requested health, the value is written straight to
            // the ZDO health variable.
            if (!Mathf.Approximately(character.GetHealth(), preserved))
                data.Set(ZDOVars.s_health, preserved);
        }
        // The schema is rewritten on every pass: 0 after a restore, so the wolf stops being
        // managed. Base and target are stored only while boosted, and older values remain after a
        // restore.
        data.Set(SchemaKey, boosted ? 1 : 0);
        if (boosted)
        {
            data.Set(BaseKey, baseHealth);
            data.Set(TargetKey, target);
        }
        if (changed)
        {
            // Carriage returns and newlines in the tamed name become spaces, so each log entry
            // stays on a single line.
            string name = data.GetString(ZDOVars.s_tamedName, string.Empty).Replace("\r", " ").Replace("\n", " ");
            WolfPlugin.Log.LogInfo(FormattableString.Invariant($"TORVITOR_HEALTH_APPLY id={data.m_uid} name={name} bosses={WolfBlessingProgress.BossCount} normal={baseHealth:0.###} oldMax={actualMax:0.###} max={target:0.###} oldHealth={health:0.###} health={character.GetHealth():0.###} boosted={boosted}"));
        }
        // True means the wolf was evaluated and its schema written, even when the maximum was
        // already correct.
        return true;
    }

    /// <summary>
    /// Logs every tamed, living Wolf-prefab character, owned or not, and recomputes the expected
    /// maximum without the Valid checks that TryApply uses.
    /// </summary>
    internal static void LogDiagnostics()
    {
        WolfPlugin.Log.LogInfo(FormattableString.Invariant($"TORVITOR_VITALITY {WolfBlessingProgress.Diagnostics} enabled={Settings.Enabled && Settings.HealthScalingEnabled} percentPerBoss={Settings.HealthPerBossPercent:0.###} cap={Settings.MaxWolfHealth:0.###}"));
        foreach (Character character in Character.GetAllCharacters())
        {
            if (!TryGetAdult(character, out ZNetView view, out ZDO data) || !character.IsTamed() || character.IsDead())
                continue;
            float baseHealth = character.GetMaxHealthBase() * Math.Max(1, character.GetLevel());
            float target = Settings.Enabled && Settings.HealthScalingEnabled ? WolfHealthPolicy.CalculateMax(baseHealth, WolfBlessingProgress.BossCount, Settings.HealthPerBossPercent, Settings.MaxWolfHealth) : baseHealth;
            string name = data.GetString(ZDOVars.s_tamedName, string.Empty).Replace("\r", " ").Replace("\n", " ");
            WolfPlugin.Log.LogInfo(FormattableString.Invariant($"TORVITOR_HEALTH id={data.m_uid} name={name} owner={view.IsOwner()} stars={Math.Max(0, character.GetLevel() - 1)} normal={baseHealth:0.###} current={character.GetHealth():0.###} max={character.GetMaxHealth():0.###} expected={target:0.###} fraction={character.GetHealthPercentage():0.####} managed={data.GetInt(SchemaKey, 0) == 1}"));
        }
    }

    /// <summary>
    /// Rejects NaN, infinities, zero and negatives.
    /// </summary>
    private static bool Valid(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && value > 0f;

    [HarmonyPatch(typeof(Character), "SetupMaxHealth")]
    private static class SetupHealth
    {
        /// <summary>
        /// Returning true lets vanilla SetupMaxHealth run. While progress is not ready, a managed
        /// wolf skips vanilla so its boosted maximum is not reset to base; otherwise vanilla is
        /// skipped only when TryApply handled the wolf.
        /// </summary>
        private static bool Prefix(Character __instance)
        {
            if (!TryGetAdult(__instance, out ZNetView view, out ZDO data) || !view.IsOwner())
                return true;
            if (!WolfBlessingProgress.Ready && data.GetInt(SchemaKey, 0) == 1)
                return false;
            return !TryApply(__instance);
        }
    }
}
