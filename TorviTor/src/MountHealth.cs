/*
 * Decides whether a mount's ZDO stands for a living creature and reports which source gave the
 * health value. Read tries sources in a fixed order: a loaded, dead character; stored health; the
 * loaded character's health; stored maximum health; then the prefab's base health. The first
 * source found decides, and its value must be positive and finite.
 */
using System.Globalization;
using UnityEngine;

namespace TorviTor
{
    internal static class MountHealth
    {
        internal static bool IsAlive(ZDO data)
        {
            return Read(data, out _, out _);
        }

        /// <summary>
        /// For example, "alive=True health=12.5 source=stored-health"; a missing value prints as
        /// NaN.
        /// </summary>
        internal static string Describe(ZDO data)
        {
            bool alive = Read(data, out float health, out string source);
            return "alive=" + alive + " health=" + health.ToString("0.###", CultureInfo.InvariantCulture) + " source=" + source;
        }

        private static bool Read(ZDO data, out float health, out string source)
        {
            health = float.NaN;
            source = "invalid-zdo";
            if (data == null || !data.IsValid())
            {
                return false;
            }
            ZNetScene scene = ZNetScene.instance;
            ZNetView view = scene ? scene.FindInstance(data) : null;
            Character loaded = view ? view.GetComponent<Character>() : null;
            if (loaded && loaded.IsDead())
            {
                source = "loaded-dead";
                return false;
            }
            // Stored health comes before the loaded value, so a stored 0 means dead even if a
            // later source would be positive.
            if (data.GetFloat(ZDOVars.s_health, out health))
            {
                source = "stored-health";
                return PositiveFinite(health);
            }
            if (loaded)
            {
                health = loaded.GetHealth();
                source = "loaded-native";
                return PositiveFinite(health);
            }
            // Maximum health is only a fallback for ZDOs that store no current health and have no
            // loaded instance.
            if (data.GetFloat(ZDOVars.s_maxHealth, out health))
            {
                source = "stored-maximum";
                return PositiveFinite(health);
            }
            GameObject prefab = scene ? scene.GetPrefab(data.GetPrefab()) : null;
            Character character = prefab ? prefab.GetComponent<Character>() : null;
            if (!character)
            {
                source = "missing-character-prefab";
                return false;
            }
            health = character.m_health;
            source = "prefab-base";
            return PositiveFinite(health);
        }

        /// <summary>
        /// Rejects 0, negatives, NaN and both infinities; 0.001 passes.
        /// </summary>
        private static bool PositiveFinite(float value)
        {
            return value > 0f && !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
