/*
 * Maps BepInEx config entries, identified by section and key, to Spanish display metadata for
 * ConfigurationManager, and copies that metadata onto an entry's attribute object when Apply is
 * called. The private Entries table holds one immutable Presentation per known definition. Apply
 * looks up the entry's Definition there and overwrites category, display name, order and the
 * advanced flag, and can also turn off percent display for fractional ranges. CategoryOrder and
 * CategoryRank give a separate fixed ordering of display category names for callers that sort
 * categories. Nothing here changes config defaults, values, or the section and key names written
 * to the file.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace TorviTor
{
    /// <summary>Spanish presentation metadata for BepInEx ConfigurationManager; defaults and serialization remain untouched.</summary>
    internal static class ConfigurationMetadata
    {
        /// <summary>
        /// Keyed by the on-disk section and key, while each Presentation carries its own display
        /// category, so several file sections merge into one on-screen group. For example,
        /// Regeneracion shows as Animales domesticados, and Guardia, Combate, Alimentacion,
        /// Supervivencia, Escolta, Rescate and Ordenes all appear under Lobos. Order values are set
        /// per item rather than taken from position. The key bindings and map options use values
        /// near 2000, so they outrank the sub-1000 values in their categories. Adding a second item
        /// with a section and key already present makes this Dictionary initializer throw, and the
        /// class then fails to initialize.
        /// </summary>
        private static readonly Dictionary<ConfigDefinition, Presentation> Entries =
            new Dictionary<ConfigDefinition, Presentation>
            {
                { new ConfigDefinition("General", "Enabled"), new Presentation(
                    "General", "Activar SagaCompanions", 1000, false) },
                { new ConfigDefinition("Regeneracion", "Enabled"), new Presentation(
                    "Animales domesticados", "Activar regeneración", 999, false) },
                { new ConfigDefinition("Regeneracion", "InCombatPercentPerSecond"), new Presentation(
                    "Animales domesticados", "Vida por segundo en combate (%)", 998, false) },
                { new ConfigDefinition("Regeneracion", "OutOfCombatPercentPerSecond"), new Presentation(
                    "Animales domesticados", "Vida por segundo en calma (%)", 997, false) },
                { new ConfigDefinition("Regeneracion", "OutOfCombatSeconds"), new Presentation(
                    "Animales domesticados", "Espera para recuperar en calma (s)", 996, false) },
                { new ConfigDefinition("Regeneracion", "RequiresFood"), new Presentation(
                    "Animales domesticados", "Exigir estar alimentado", 995, false) },
                { new ConfigDefinition("Vitalidad", "HealthScalingEnabled"), new Presentation(
                    "Mejoras de progresión", "Aumentar vida de lobos por jefes", 994, false) },
                { new ConfigDefinition("Vitalidad", "HealthPerBossPercent"), new Presentation(
                    "Mejoras de progresión", "Vida adicional por jefe (%)", 993, false) },
                { new ConfigDefinition("Vitalidad", "MaxHealth"), new Presentation(
                    "Mejoras de progresión", "Tope de vida de lobos", 992, false) },
                { new ConfigDefinition("Interfaz local", "ShowBlessingMessage"), new Presentation(
                    "Interfaz y Audio", "Avisar nuevas bendiciones", 991, false) },
                { new ConfigDefinition("Guardia", "GuardRadius"), new Presentation(
                    "Lobos", "Radio del hogar (m)", 990, false) },
                { new ConfigDefinition("Guardia", "PatrolRadius"), new Presentation(
                    "Lobos", "Radio habitual de patrulla (m)", 989, false) },
                { new ConfigDefinition("Guardia", "PatrolExcursionRadius"), new Presentation(
                    "Lobos", "Radio de paseos largos (m)", 988, false) },
                { new ConfigDefinition("Guardia", "PatrolInterval"), new Presentation(
                    "Lobos", "Paseo de escolta: espera sin avance (s)", 987, true) },
                { new ConfigDefinition("Guardia", "PatrolPauseMin"), new Presentation(
                    "Lobos", "Paseo de escolta: pausa mínima (s)", 986, true) },
                { new ConfigDefinition("Guardia", "PatrolPauseMax"), new Presentation(
                    "Lobos", "Paseo de escolta: pausa máxima (s)", 985, true) },
                { new ConfigDefinition("Guardia", "GuardChaseRadius"), new Presentation(
                    "Lobos", "Persecución desde el hogar (m)", 984, false) },
                { new ConfigDefinition("Guardia", "ReturnCooldownSeconds"), new Presentation(
                    "Lobos", "Pausa de combate tras regresar (s)", 983, true) },
                { new ConfigDefinition("Combate", "DetectionRadius"), new Presentation(
                    "Lobos", "Detección desde el lobo (m)", 982, false) },
                { new ConfigDefinition("Combate", "ChaseRadius"), new Presentation(
                    "Lobos", "Persecución desde el jugador (m)", 981, false) },
                { new ConfigDefinition("Combate", "AssistRadius"), new Presentation(
                    "Lobos", "Alcance de ayuda a compañeros (m)", 980, true) },
                { new ConfigDefinition("Combate", "AlertSeconds"), new Presentation(
                    "Lobos", "Memoria de agresión compartida (s)", 979, true) },
                { new ConfigDefinition("Combate", "HuntDeer"), new Presentation(
                    "Lobos", "Cazar venados y liebres", 977, false) },
                { new ConfigDefinition("Alimentacion", "GroundFoodSearchRadius"), new Presentation(
                    "Lobos", "Búsqueda de comida suelta (m)", 976, false) },
                { new ConfigDefinition("Alimentacion", "WolfMeatDietEnabled"), new Presentation(
                    "Lobos", "Permitir comer carne de lobo", 975, false) },
                { new ConfigDefinition("Supervivencia", "AvoidHazards"), new Presentation(
                    "Lobos", "Evitar fuego y líquidos peligrosos", 974, false) },
                { new ConfigDefinition("Supervivencia", "RetreatEnabled"), new Presentation(
                    "Lobos", "Retirarse al quedar herido", 973, false) },
                { new ConfigDefinition("Supervivencia", "FleeHealth"), new Presentation(
                    "Lobos", "Salud para iniciar retirada (fracción)", 972, false, true) },
                { new ConfigDefinition("Supervivencia", "RecoverHealth"), new Presentation(
                    "Lobos", "Salud para volver al combate (fracción)", 971, false, true) },
                { new ConfigDefinition("Escolta", "FormationEnabled"), new Presentation(
                    "Lobos", "Repartir puestos alrededor del jugador", 970, false) },
                { new ConfigDefinition("Escolta", "EscortLeashRadius"), new Presentation(
                    "Lobos", "Alejamiento sin combate (m)", 969, true) },
                { new ConfigDefinition("Escolta", "FormationRadius"), new Presentation(
                    "Lobos", "Distancia de escolta (m)", 968, false) },
                { new ConfigDefinition("Escolta", "EscortWanderRadius"), new Presentation(
                    "Lobos", "Paseo alrededor del puesto (m)", 967, true) },
                { new ConfigDefinition("Escolta", "PersonalSpace"), new Presentation(
                    "Lobos", "Espacio libre junto al jugador (m)", 966, true) },
                { new ConfigDefinition("Rescate", "Enabled"), new Presentation(
                    "Lobos", "Rescatar lobos atascados", 965, false) },
                { new ConfigDefinition("Rescate", "StuckSeconds"), new Presentation(
                    "Lobos", "Escolta o persecución: espera sin avance (s)", 964, true) },
                { new ConfigDefinition("Rescate", "MinDistance"), new Presentation(
                    "Lobos", "Separación mínima para rescate (m)", 963, true) },
                { new ConfigDefinition("Rescate", "GraceAfterOrderSeconds"), new Presentation(
                    "Lobos", "Gracia antes de medir atasco (s)", 962, true) },
                { new ConfigDefinition("Rescate", "CooldownSeconds"), new Presentation(
                    "Lobos", "Escolta: espera entre rescates (s)", 961, true) },
                { new ConfigDefinition("Rescate", "MaxRetrySeconds"), new Presentation(
                    "Lobos", "Escolta: espera máxima tras fallos (s)", 960, true) },
                { new ConfigDefinition("Rescate", "GuardStuckSeconds"), new Presentation(
                    "Lobos", "Guardián: espera sin avance al volver (s)", 959, true) },
                { new ConfigDefinition("Rescate", "GuardCooldownSeconds"), new Presentation(
                    "Lobos", "Guardián: espera entre rescates (s)", 958, true) },
                { new ConfigDefinition("Rescate", "EscortPlacementRadius"), new Presentation(
                    "Lobos", "Colocación segura junto al jugador (m)", 957, true) },
                { new ConfigDefinition("Rescate", "ElevationGap"), new Presentation(
                    "Lobos", "Desnivel para retorno de escolta (m)", 956, true) },
                { new ConfigDefinition("Ordenes", "CommandRange"), new Presentation(
                    "Lobos", "Alcance de llamada (m)", 955, false) },
                { new ConfigDefinition("Ordenes", "AttackCommandRange"), new Presentation(
                    "Lobos", "Alcance de orden de ataque (m)", 955, false) },
                { new ConfigDefinition("Ordenes", "InteractionRange"), new Presentation(
                    "Lobos", "Alcance de orden individual (m)", 954, false) },
                { new ConfigDefinition("Ordenes", "OrderSuppressionSeconds"), new Presentation(
                    "Lobos", "Pausa de combate tras una orden (s)", 953, true) },
                { new ConfigDefinition("Ordenes", "AttackOrderSeconds"), new Presentation(
                    "Lobos", "Duración máxima de orden de ataque (s)", 952, true) },
                { new ConfigDefinition("Teclas locales", "Regroup"), new Presentation(
                    "Comandos", "Atajo alternativo: reagrupar", 951, true) },
                { new ConfigDefinition("Teclas locales", "GuardHere"), new Presentation(
                    "Comandos", "Atajo alternativo: estacionar grupo", 950, true) },
                { new ConfigDefinition("Teclas locales", "Attack"), new Presentation(
                    "Comandos", "Atajo alternativo: atacar", 949, true) },
                { new ConfigDefinition("Teclas locales", "EscortCommand"), new Presentation(
                    "Comandos", "Ordenar a los lobos", 2001, false) },
                { new ConfigDefinition("Teclas locales", "SummonCommand"), new Presentation(
                    "Comandos", "Ordenar a las invocaciones", 2000, false) },
                { new ConfigDefinition("Teclas locales", "DoubleTapSeconds"), new Presentation(
                    "Comandos", "Intervalo del doble toque (s)", 947, true) },
                { new ConfigDefinition("Teclas locales", "Status"), new Presentation(
                    "Comandos", "Atajo de diagnóstico", 946, true) },
                { new ConfigDefinition("Interfaz local", "ShowPanel"), new Presentation(
                    "Interfaz y Audio", "Mostrar panel de seguidores", 945, true) },

                { new ConfigDefinition("Monturas", "Enabled"), new Presentation(
                    "Monturas", "Activar funciones de monturas", 944, false) },
                { new ConfigDefinition("Monturas", "AvoidHazards"), new Presentation(
                    "Monturas", "Evitar peligros sin jinete", 943, false) },
                { new ConfigDefinition("Monturas", "ArrivalDistance"), new Presentation(
                    "Monturas", "Distancia de llegada al jugador (m)", 942, true) },
                { new ConfigDefinition("Monturas", "GuardRadius"), new Presentation(
                    "Monturas", "Radio de paseo estacionada (m)", 941, false) },
                { new ConfigDefinition("Monturas", "DetectionRadius"), new Presentation(
                    "Monturas", "Detección máxima sin jinete (m)", 940, false) },
                { new ConfigDefinition("Monturas", "MountedDetectionRadius"), new Presentation(
                    "Monturas", "Percepción mínima con jinete (m)", 939, true) },
                { new ConfigDefinition("Monturas", "ChaseRadius"), new Presentation(
                    "Monturas", "Límite de defensa desde el hogar (m)", 938, false) },
                { new ConfigDefinition("Monturas", "CallStuckSeconds"), new Presentation(
                    "Monturas", "Llamada: espera sin avance (s)", 937, true) },
                { new ConfigDefinition("Monturas", "GuardStuckSeconds"), new Presentation(
                    "Monturas", "Guardia: espera sin avance (s)", 936, true) },
                { new ConfigDefinition("Monturas", "RescueCooldownSeconds"), new Presentation(
                    "Monturas", "Espera entre recuperaciones (s)", 935, true) },
                { new ConfigDefinition("Monturas", "CallRange"), new Presentation(
                    "Monturas", "Alcance del silbido (m)", 934, false) },
                { new ConfigDefinition("Monturas", "HornCooldownSeconds"), new Presentation(
                    "Monturas", "Espera entre usos del cuerno (s)", 933, false) },
                { new ConfigDefinition("Monturas", "RidingRegenBonusAt100"), new Presentation(
                    "Monturas", "Regeneración de estamina a Equitación 100 (%)", 932, false) },
                { new ConfigDefinition("Teclas locales", "MountCall"), new Presentation(
                    "Comandos", "Llamar a tu montura", 1999, false) },
                { new ConfigDefinition("Audio local", "MountWhistleFile"), new Presentation(
                    "Interfaz y Audio", "Archivo del silbido de montura", 930, true) },
                { new ConfigDefinition("Audio local", "MountHornFile"), new Presentation(
                    "Interfaz y Audio", "Archivo del cuerno", 929, true) },
                { new ConfigDefinition("Audio local", "MountWhistleVolume"), new Presentation(
                    "Interfaz y Audio", "Volumen del silbido de montura", 928, false) },
                { new ConfigDefinition("Defensa", "BossArmorEnabled"), new Presentation(
                    "Mejoras de progresión", "Aumentar armadura por jefes", 927, false) },
                { new ConfigDefinition("Defensa", "WolfArmorPerBoss"), new Presentation(
                    "Mejoras de progresión", "Lobo: armadura por jefe", 926, false) },
                { new ConfigDefinition("Defensa", "WolfArmorCap"), new Presentation(
                    "Mejoras de progresión", "Lobo: tope de armadura adicional", 925, false) },
                { new ConfigDefinition("Defensa", "LoxArmorPerBoss"), new Presentation(
                    "Mejoras de progresión", "Luey: armadura por jefe", 924, false) },
                { new ConfigDefinition("Defensa", "LoxArmorCap"), new Presentation(
                    "Mejoras de progresión", "Luey: tope de armadura adicional", 923, false) },
                { new ConfigDefinition("Defensa", "AsksvinArmorPerBoss"), new Presentation(
                    "Mejoras de progresión", "Asksvin: armadura por jefe", 922, false) },
                { new ConfigDefinition("Defensa", "AsksvinArmorCap"), new Presentation(
                    "Mejoras de progresión", "Asksvin: tope de armadura adicional", 921, false) },
                { new ConfigDefinition("Defensa", "MooseArmorPerBoss"), new Presentation(
                    "Mejoras de progresión", "Alce: armadura por jefe", 920, false) },
                { new ConfigDefinition("Defensa", "MooseArmorCap"), new Presentation(
                    "Mejoras de progresión", "Alce: tope de armadura adicional", 919, false) },
                { new ConfigDefinition("Alforjas", "Enabled"), new Presentation(
                    "Monturas", "Activar alforjas", 918, false) },
                { new ConfigDefinition("Alforjas", "RespectTeleportRestrictions"), new Presentation(
                    "Monturas", "Respetar restricciones de teletransporte", 917, false) },
                { new ConfigDefinition("Teclas locales", "MountStorageModifier"), new Presentation(
                    "Comandos", "Modificador para retirar la silla", 1998, false) },
                { new ConfigDefinition("Animales domesticados", "TamedWildHostility"), new Presentation(
                    "Animales domesticados", "Hostilidad entre domesticados y salvajes", 915, false) },
                { new ConfigDefinition("Mapa local", "ShowTamedWolves"), new Presentation(
                    "Mapa", "Mostrar lobos y crías", 1997, false) },
                { new ConfigDefinition("Mapa local", "WolfIconScale"), new Presentation(
                    "Mapa", "Tamaño de iconos de lobos", 1996, false) },
                { new ConfigDefinition("Mapa local", "ShowWolfNames"), new Presentation(
                    "Mapa", "Mostrar nombres de lobos", 1995, false) },
                { new ConfigDefinition("Mapa local", "ShowRegisteredMounts"), new Presentation(
                    "Mapa", "Mostrar monturas vinculadas", 1994, false) },
                { new ConfigDefinition("Mapa local", "MountIconScale"), new Presentation(
                    "Mapa", "Tamaño de iconos de monturas", 1993, false) },
                { new ConfigDefinition("Mapa local", "ShowMountNames"), new Presentation(
                    "Mapa", "Mostrar nombres de monturas", 1992, false) },
                { new ConfigDefinition("Audio local", "WhistleFile"), new Presentation(
                    "Interfaz y Audio", "Archivo del silbido de lobos", 907, true) },
                { new ConfigDefinition("Audio local", "WolfWhistleVolume"), new Presentation(
                    "Interfaz y Audio", "Volumen del silbido de lobos", 1000, false) },
                { new ConfigDefinition("Audio local", "MountHornVolume"), new Presentation(
                    "Interfaz y Audio", "Volumen del Cuerno de llamada", 999, false) },
                { new ConfigDefinition("Teclas locales", "MountStorageOpen"), new Presentation(
                    "Comandos", "Abrir alforjas de tu montura", 1997, false) },
                { new ConfigDefinition("Alforjas", "Slots"), new Presentation(
                    "Monturas", "Capacidad de alforjas (casillas)", 917, false) },
                { new ConfigDefinition("Animales domesticados", "HostileToPassive"), new Presentation(
                    "Animales domesticados", "Atacar criaturas pasivas", 914, false) }
            };

        /// <summary>
        /// Lists the display categories in the sequence callers should place them, from General
        /// first to Interfaz y Audio last, and CategoryRank returns an index into this array. The
        /// strings must match Presentation.Category exactly, including accents and case, because
        /// Array.IndexOf compares them with ordinary string equality.
        /// </summary>
        internal static readonly string[] CategoryOrder =
        {
            "General",
            "Animales domesticados",
            "Lobos",
            "Invocaciones",
            "Monturas",
            "Mejoras de progresión",
            "Mapa",
            "Comandos",
            "Interfaz y Audio"
        };

        /// <summary>
        /// Turns a category name into a sort key: its position in CategoryOrder, so General gives 0
        /// and Lobos gives 2. Any name not listed, null included, gives int.MaxValue, so unknown
        /// categories sort after every known one.
        /// </summary>
        internal static int CategoryRank(string category)
        {
            int rank = Array.IndexOf(CategoryOrder, category);
            // Array.IndexOf reports a miss as -1, and mapping it to int.MaxValue instead of
            // keeping -1 stops unlisted categories from sorting ahead of General.
            return rank < 0 ? int.MaxValue : rank;
        }

        /// <summary>
        /// Copies the table's presentation for entry onto attrs, the ConfigurationManager attribute
        /// object supplied by the caller. It does nothing when either argument is null or the
        /// entry's section and key are not in Entries, so unlisted settings keep whatever attrs
        /// already held. For a listed entry it overwrites category, display name, order and the
        /// advanced flag on every call, so running it after other code has set those fields
        /// replaces them.
        /// </summary>
        internal static void Apply(ConfigEntryBase entry, ConfigurationManagerAttributes attrs)
        {
            Presentation presentation;
            // The null checks run first so entry.Definition is read only on a non-null entry.
            // TryGetValue matches on ConfigDefinition, whose equality compares section and key, so
            // the entry's own definition object finds the table's separately constructed key.
            if (entry == null || attrs == null ||
                !Entries.TryGetValue(entry.Definition, out presentation))
            {
                return;
            }

            // Category is the display group, not the file section; the entry in section Combate
            // with key DetectionRadius, for instance, is shown under Lobos.
            attrs.Category = presentation.Category;
            // DispName replaces the key as the visible label, for example Detección desde el lobo
            // (m) for that same entry, while the file still uses the key.
            attrs.DispName = presentation.Name;
            // ConfigurationManager lists higher Order values first within a category, so in
            // Comandos the entry at 2001, Ordenar a los lobos, appears above the one at 2000.
            attrs.Order = presentation.Order;
            // IsAdvanced is always assigned, so a listed entry marked false shows as a normal
            // setting even if attrs had flagged it advanced before.
            attrs.IsAdvanced = presentation.Advanced;
            // Only the FleeHealth and RecoverHealth items set RawFraction. For every other entry,
            // ShowRangeAsPercent is left untouched rather than reset, so any earlier value
            // survives.
            if (presentation.RawFraction)
            {
                // Setting false makes a 0 to 1 value display as the fraction itself rather than as
                // a percentage, matching the (fracción) labels on those two settings.
                attrs.ShowRangeAsPercent = false;
            }
        }

        /// <summary>
        /// Holds one setting's display data. Every field is readonly and is set once in the
        /// constructor, so nothing can change an instance after the Entries initializer builds it.
        /// </summary>
        private sealed class Presentation
        {
            /// <summary>
            /// Display group name; if it does not appear in CategoryOrder, CategoryRank places it
            /// last.
            /// </summary>
            internal readonly string Category;
            /// <summary>
            /// Spanish label shown in place of the config key.
            /// </summary>
            internal readonly string Name;
            /// <summary>
            /// Sort weight copied straight to attrs.Order by Apply.
            /// </summary>
            internal readonly int Order;
            /// <summary>
            /// Marks the setting as advanced, so ConfigurationManager can hide it unless advanced
            /// settings are being shown.
            /// </summary>
            internal readonly bool Advanced;
            /// <summary>
            /// When true, Apply forces non-percent range display; when false, Apply leaves percent
            /// handling alone.
            /// </summary>
            internal readonly bool RawFraction;

            /// <summary>
            /// rawFraction is optional and defaults to false, so most Entries items pass four
            /// arguments and only the two health-fraction items pass a fifth.
            /// </summary>
            internal Presentation(
                string category,
                string name,
                int order,
                bool advanced,
                bool rawFraction = false)
            {
                Category = category;
                Name = name;
                Order = order;
                Advanced = advanced;
                RawFraction = rawFraction;
            }
        }
    }
}
