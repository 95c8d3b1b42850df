/*
 * Holds the admin-only settings that scale the health and immobilize chance of the nature staff's
 * roots, bound under the "Invocaciones" section. Initialize binds the entries, and the static
 * getters read them wherever the values are needed. Before Initialize runs, each getter returns
 * the same default that Initialize binds, so callers get consistent values regardless of call
 * order.
 */
using BepInEx.Configuration;
using Jotunn.Configs;

namespace TorviTor
{
    internal static class RootSummonSettings
    {
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<float> baseHealth, healthAt100, baseChance, chancePerLevel, chanceCap;

        /// <summary>
        /// All three gates must hold: the global setting, this section's own toggle (treated as on
        /// while unbound), and WolfBlessingProgress reporting its configuration ready.
        /// </summary>
        internal static bool Active => Settings.Enabled && (enabled?.Value ?? true) && WolfBlessingProgress.ConfigurationReady;
        internal static float BaseHealth => baseHealth?.Value ?? 250f;
        internal static float HealthAt100 => healthAt100?.Value ?? 375f;
        internal static float BaseChancePercent => baseChance?.Value ?? 10f;
        internal static float ChancePerLevelPercent => chancePerLevel?.Value ?? 4f;
        internal static float ChanceCapPercent => chanceCap?.Value ?? 30f;

        /// <summary>
        /// Must run once with the plugin's ConfigFile before the entries hold user values; calling
        /// it again rebinds the same keys in the same section.
        /// </summary>
        internal static void Initialize(ConfigFile config)
        {
            enabled = config.Bind("Invocaciones", "RootsEnabled", true,
                new ConfigDescription("Escala la vida y probabilidad de inmovilización de las raíces del báculo de la naturaleza. Conserva daño, duración, efecto y límites nativos. No incluye raíces enemigas.", null, Attributes("", 880)));

            // Every entry is admin-only, and the descending Order values (880 down to 875) keep
            // the entries in this declaration order in the configuration manager.
            ConfigurationManagerAttributes Attributes(string name, int order) => new ConfigurationManagerAttributes { IsAdminOnly = true, Category = "Invocaciones", DispName = name, Order = order };
            // The AcceptableValueRange clamps each float entry to its minimum and maximum.
            ConfigEntry<float> Value(string key, float initial, float min, float max, string name, int order, string description) =>
                config.Bind("Invocaciones", key, initial, new ConfigDescription(description, new AcceptableValueRange<float>(min, max), Attributes(name, order)));
            baseHealth = Value("RootBaseHealth", 250f, 1f, 3000f, "Raíces: vida con Magia elemental 0", 879,
                "Vida base antes de multiplicadores nativos de criatura y mundo. El nivel de Magia elemental se registra al invocar.");
            healthAt100 = Value("RootHealthAtElemental100", 375f, 1f, 5000f, "Raíces: vida con Magia elemental 100", 878,
                "Vida máxima a nivel 100; interpolación lineal desde la vida base. No prolonga el temporizador de la raíz ni modifica su daño.");
            baseChance = Value("RootImmobilizeBasePercent", 10f, 0f, 100f, "Raíces: inmovilización inicial (%)", 877,
                "Probabilidad por golpe con báculo de calidad 1, limitada por el tope configurado. Conserva la duración nativa del efecto.");
            chancePerLevel = Value("RootImmobilizePerLevelPercent", 4f, 0f, 25f, "Raíces: inmovilización por mejora (%)", 876,
                "Puntos porcentuales adicionales por cada mejora sobre calidad 1. Usa la calidad real, incluidas mejoras de ReforgedPotential.");
            // According to its description, the default cap of 30 is reached at quality 6: 10 + 4
            // × (6 − 1) = 30.
            chanceCap = Value("RootImmobilizeCapPercent", 30f, 0f, 100f, "Raíces: tope de inmovilización (%)", 875,
                "Tope de probabilidad. Con valores predeterminados se alcanza 30 % en calidad 6. No suma otra tirada al efecto nativo.");
        }
    }
}
