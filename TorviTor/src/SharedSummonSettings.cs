/*
 * Binds the admin-only shared summon capacity and the troll's slot cost from the BepInEx
 * configuration, and reports whether that shared pool applies.
 */
using BepInEx.Configuration;

namespace TorviTor;

internal static class SharedSummonSettings
{
    static ConfigEntry<int> capacity, trollCost;
    /// <summary>
    /// Before Initialize binds the entry, the field is null and the bound default of 12 is
    /// returned.
    /// </summary>
    internal static int Capacity => capacity?.Value ?? 12;
    /// <summary>
    /// Falls back to 3 before Initialize, matching the bound default.
    /// </summary>
    internal static int TrollCost => trollCost?.Value ?? 3;

    /// The shared pool counts only when the mod is on, the blessing configuration
    /// is ready, and some summon or troll setting is active.
    internal static bool Active => Settings.Enabled
        && WolfBlessingProgress.ConfigurationReady
        && (SummonSettings.AnyActive || TrollSettings.Active);

    internal static void Initialize(ConfigFile config)
    {
        capacity = config.Bind("Invocaciones", "SharedCapacity", 12,
            new ConfigDescription("Plazas compartidas por jugador entre esqueletos, espíritus y troles aliados. Las raíces no cuentan. Al invocar se retiran las invocaciones propias más antiguas hasta respetar el cupo. Cambiar de báculo no cambia este límite.",
                new AcceptableValueRange<int>(3, 40), new ConfigurationManagerAttributes
                { IsAdminOnly = true, Category = "Invocaciones", DispName = "Cupo compartido por jugador", Order = 1010 }));
        // Allowed range is 1 to 12; at the defaults one troll takes 3 of 12 slots, leaving 9 for
        // skeletons and spirits.
        trollCost = config.Bind("Invocaciones", "TrollSlotCost", 3,
            new ConfigDescription("Plazas que ocupa cada trol aliado dentro del cupo compartido. Esqueletos y espíritus ocupan una cada uno. El trol además está limitado a uno por jugador.",
                new AcceptableValueRange<int>(1, 12), new ConfigurationManagerAttributes
                { IsAdminOnly = true, Category = "Invocaciones", DispName = "Plazas ocupadas por el trol", Order = 1009 }));
    }

}
