/*
 * Declares the mod's BepInEx settings and exposes them through static getters, several of which
 * adjust the stored value so that related radii, pauses and health thresholds stay consistent.
 * Initialize first reads the raw config text once and runs regex checks on it to learn which keys
 * and which creating-plugin header were already present. It then binds each entry, with the order
 * mattering where one default depends on another entry. Finally, those earlier checks drive
 * migrations: values still equal to old defaults are replaced, old default hotkeys are cleared,
 * and an existing command key is copied to a newly added one, while other values are left as they
 * are.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;

namespace TorviTor
{
    /// <summary>
    /// Static holder; Initialize must run before most getters are read, because only some of them
    /// guard against an entry that has not been bound yet.
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// Backing entries are assigned once in Initialize and stay private; callers go through the
        /// getters below, which may raise, lower or clamp the stored value rather than return it as
        /// is.
        /// </summary>
        private static ConfigEntry<bool> enabled, avoidHazards, retreatEnabled, formationEnabled, rescueEnabled, showPanel;
        private static ConfigEntry<bool> wolfMeatDietEnabled, huntDeer;
        private static ConfigEntry<float> guardRadius, patrolRadius, patrolInterval, detectionRadius;
        private static ConfigEntry<float> chaseRadius, assistRadius, alertSeconds, fleeHealth, recoverHealth;
        private static ConfigEntry<float> formationRadius, rescueDelay, rescueMinDistance, rescueGrace;
        private static ConfigEntry<float> rescueCooldown, rescueMaxRetrySeconds;
        private static ConfigEntry<float> guardRescueDelay, guardRescueCooldown, escortRescueRadius;
        private static ConfigEntry<float> commandRange, attackCommandRange, interactionRange;
        private static ConfigEntry<float> orderSuppressionSeconds, attackOrderSeconds, elevationGap;
        private static ConfigEntry<float> patrolExcursionRadius, patrolPauseMin, patrolPauseMax;
        private static ConfigEntry<float> guardChaseRadius, returnCooldownSeconds, escortWanderRadius, personalSpace;
        private static ConfigEntry<float> escortLeashRadius, groundFoodSearchRadius;
        /// <summary>
        /// Hotkey entries are exposed directly as internal fields so input code can read the
        /// shortcuts; all of them are bound without the admin-only tag and live in the "Teclas
        /// locales" section.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut>
            EscortCommandKey, SummonCommandKey, RegroupKey, GuardKey, AttackKey, StatusKey;
        /// <summary>
        /// Window in which a second press counts as a double tap; its Bind limits it to 0.15 to 1
        /// seconds and gives it no admin-only tag.
        /// </summary>
        internal static ConfigEntry<float> DoubleTapSeconds;
        private static ConfigEntry<bool> healthScalingEnabled, showBlessingMessage;
        private static ConfigEntry<float> healthPerBossPercent, maxWolfHealth;
        private static ConfigEntry<bool> regenEnabled, regenRequiresFood;
        private static ConfigEntry<float> regenCombatPercent, regenQuietPercent, regenQuietSeconds;
        /// <summary>
        /// Null-safe getters: before Initialize the boolean ones read as false, even where the Bind
        /// default is true, while the numeric fallbacks 0.35, 1, 15, 30 and 600 match the Bind
        /// defaults.
        /// </summary>
        public static bool RegenEnabled => regenEnabled != null && regenEnabled.Value;
        public static bool RegenRequiresFood => regenRequiresFood != null && regenRequiresFood.Value;
        public static float RegenCombatPercent => regenCombatPercent?.Value ?? 0.35f;
        public static float RegenQuietPercent => regenQuietPercent?.Value ?? 1.0f;
        public static float RegenQuietSeconds => regenQuietSeconds?.Value ?? 15.0f;
        public static bool HealthScalingEnabled => healthScalingEnabled != null && healthScalingEnabled.Value;
        public static float HealthPerBossPercent => healthPerBossPercent?.Value ?? 30f;
        public static float MaxWolfHealth => maxWolfHealth?.Value ?? 600f;
        /// <summary>
        /// Unlike the other null-safe flags, this one falls back to true when the entry is missing,
        /// matching its Bind default.
        /// </summary>
        public static bool ShowBlessingMessage => showBlessingMessage == null || showBlessingMessage.Value;
        /// <summary>
        /// These getters dereference their entry with no null check, so reading any of them before
        /// Initialize throws a NullReferenceException.
        /// </summary>
        public static bool Enabled => enabled.Value;
        /// <summary>
        /// Not a stored setting: it inverts a flag held by TamedHostility.
        /// </summary>
        public static bool IgnoreWildlife => !TamedHostility.HostileToPassive;
        public static bool HuntDeer => huntDeer?.Value ?? false;
        public static bool AvoidHazards => avoidHazards.Value;
        public static bool RetreatEnabled => retreatEnabled.Value;
        public static bool FormationEnabled => formationEnabled.Value;
        public static bool RescueEnabled => rescueEnabled.Value;
        public static bool ShowPanel => showPanel.Value;
        public static bool WolfMeatDietEnabled => wolfMeatDietEnabled.Value;
        public static float GroundFoodSearchRadius => groundFoodSearchRadius.Value;
        public static float GuardRadius => guardRadius.Value;
        /// <summary>
        /// Patrol radius never exceeds the guard zone: with defaults, min(10, 20) gives 10, while a
        /// patrol radius of 40 with a guard radius of 20 yields 20.
        /// </summary>
        public static float PatrolRadius => Mathf.Min(patrolRadius.Value, GuardRadius);
        /// <summary>
        /// Because PatrolRadius is at most GuardRadius, the clamp range is always ordered. Defaults
        /// give 18, and an excursion radius stored as 0 is raised to the patrol radius, which is 10
        /// by default.
        /// </summary>
        public static float PatrolExcursionRadius => Mathf.Clamp(patrolExcursionRadius.Value, PatrolRadius, GuardRadius);
        public static float PatrolPauseMin => patrolPauseMin.Value;
        /// <summary>
        /// Keeps the pause range ordered: with a minimum of 5 and a stored maximum of 1, both ends
        /// become 5.
        /// </summary>
        public static float PatrolPauseMax => Mathf.Max(patrolPauseMax.Value, PatrolPauseMin);
        /// <summary>
        /// The chase limit measured from home is at least the guard zone; a guard radius of 60 with
        /// a stored chase radius of 10 gives 60.
        /// </summary>
        public static float GuardChaseRadius => Mathf.Max(guardChaseRadius.Value, GuardRadius);
        public static float ReturnCooldownSeconds => returnCooldownSeconds.Value;
        public static float PatrolInterval => patrolInterval.Value;
        public static float DetectionRadius => detectionRadius.Value;
        public static float ChaseRadius => chaseRadius.Value;
        public static float EscortLeashRadius => escortLeashRadius.Value;
        public static float AssistRadius => assistRadius.Value;
        public static float AlertSeconds => alertSeconds.Value;
        public static float FleeHealth => fleeHealth.Value;
        /// <summary>
        /// Keeps the return threshold strictly above the retreat threshold. A recover value of 0.55
        /// against a flee value of 0.25 stays 0.55, but a recover value of 0.2 with a flee value of
        /// 0.25 becomes 0.30.
        /// </summary>
        public static float RecoverHealth => Mathf.Max(recoverHealth.Value, FleeHealth + 0.05f);
        /// <summary>
        /// Escort distance stays at least one metre beyond personal space. Defaults give max(5,
        /// 4.5) = 5, while a personal space of 8 forces 9 even if the formation radius is 5.
        /// </summary>
        public static float FormationRadius => Mathf.Max(formationRadius.Value, PersonalSpace + 1f);
        public static float EscortWanderRadius => escortWanderRadius.Value;
        public static float PersonalSpace => personalSpace.Value;
        public static float RescueDelay => rescueDelay.Value;
        public static float RescueMinDistance => rescueMinDistance.Value;
        public static float RescueGrace => rescueGrace.Value;
        public static float RescueCooldown => rescueCooldown.Value;
        /// <summary>
        /// Fallbacks 12, 60, 30 and 120 for these rescue entries match their Bind defaults.
        /// </summary>
        public static float EscortRescueRadius => escortRescueRadius?.Value ?? 12f;
        /// <summary>
        /// The retry ceiling never falls below the base cooldown: a cooldown of 180 with a stored
        /// maximum of 60 gives 180.
        /// </summary>
        public static float RescueMaxRetrySeconds => Mathf.Max(RescueCooldown, rescueMaxRetrySeconds?.Value ?? 60f);
        public static float GuardRescueDelay => guardRescueDelay?.Value ?? 30f;
        public static float GuardRescueCooldown => guardRescueCooldown?.Value ?? 120f;
        public static float ElevationGap => elevationGap.Value;
        public static float CommandRange => commandRange.Value;
        public static float AttackCommandRange => attackCommandRange.Value;
        public static float InteractionRange => interactionRange.Value;
        public static float OrderSuppressionSeconds => orderSuppressionSeconds.Value;
        public static float AttackOrderSeconds => attackOrderSeconds.Value;

        /// <summary>
        /// Call once with the plugin's ConfigFile before the getters are used. Binding order
        /// matters: the escort leash default reads chaseRadius, the summon key copy reads the
        /// escort key, and the migrations at the end overwrite entries bound earlier.
        /// </summary>
        internal static void Initialize(ConfigFile file)
        {
            // Local helpers tag each entry with ConfigurationManagerAttributes.IsAdminOnly; Float
            // also attaches an AcceptableValueRange, so BepInEx keeps loaded and assigned values
            // within min and max.
            ConfigEntry<bool> Bool(string section, string key, bool value, string description)
            {
                return file.Bind(section, key, value, new ConfigDescription(description,
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            }
            ConfigEntry<float> Float(string section, string key, float value, float min, float max, string description)
            {
                return file.Bind(section, key, value, new ConfigDescription(description,
                    new AcceptableValueRange<float>(min, max), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            }

            // The raw text is captured before any Bind, because binding can save the file with new
            // keys and a rewritten header. A missing file yields an empty string, on which none of
            // the patterns match, so no migration runs for a new file.
            string existingSettings = File.Exists(file.ConfigFilePath)
                ? File.ReadAllText(file.ConfigFilePath) : string.Empty;
            // A file that has a PatrolRadius line but no GuardChaseRadius line was written before
            // the chase key existed, so its patrol, detection and formation values may still hold
            // older defaults. The (?m) option lets ^ match at each line start.
            bool upgradeLegacyDefaults = Regex.IsMatch(
                    existingSettings, @"(?m)^\s*PatrolRadius\s*=")
                && !Regex.IsMatch(
                    existingSettings, @"(?m)^\s*GuardChaseRadius\s*=");
            // Matches the header line BepInEx writes to name the plugin and version that created
            // the file; this pattern accepts minor digits 1 to 4 and patch digits 0 to 6.
            bool upgradeEscortCombatDefaults = Regex.IsMatch(
                existingSettings,
                @"(?m)^## Settings file was created by plugin " +
                @"TorviTor v0\.[1-4]\.[0-6]\s*$");
            // Same header test but with patch digits 0 to 7, so every file matched by the previous
            // pattern also matches this one and receives both combat migrations.
            bool upgradeV171CombatDefaults = Regex.IsMatch(
                existingSettings,
                @"(?m)^## Settings file was created by plugin " +
                @"TorviTor v0\.[1-4]\.[0-7]\s*$");

            // When a key already exists in the file, Bind returns its stored value; the default
            // given here only applies to a newly added key.
            enabled = Bool("General", "Enabled", true, "Activa SagaCompanions: lobos, monturas, esqueletos " +
                "invocados, regeneración, mejoras por jefes, alimentación, relaciones entre animales y marcadores. Es el interruptor general de todas las funciones del mod.");
            regenEnabled = Bool("Regeneracion", "Enabled", true,
                "Regeneración total para animales domesticados, sus crías y los esqueletos " +
                "registrados de SagaCompanions. Los esqueletos no necesitan comida. Excluye " +
                "jugadores, salvajes y otras invocaciones. No aumenta la vida máxima. Desactivar " +
                "devuelve el control a la regeneración nativa.");
            regenCombatPercent = Float("Regeneracion", "InCombatPercentPerSecond", 0.35f, 0f, 10f,
                "Porcentaje TOTAL de vida maxima recuperado por segundo con objetivo, ataque, " +
                "huida de una amenaza o dano reciente. 0 desactiva esta tasa.");
            regenQuietPercent = Float("Regeneracion", "OutOfCombatPercentPerSecond", 1f, 0f, 10f,
                "Porcentaje TOTAL de vida maxima recuperado por segundo fuera de combate. No se " +
                "suma a la regeneracion vanilla ni a TamedRegen.");
            regenQuietSeconds = Float("Regeneracion", "OutOfCombatSeconds", 15f, 0f, 120f,
                "Tiempo sin objetivo, ataque ni dano real antes de usar la tasa tranquila. Durante la " +
                "espera sigue la regeneracion de combate.");
            regenRequiresFood = Bool("Regeneracion", "RequiresFood", false,
                "Exige estar alimentado a los animales capaces de comer. Las crias que todavia no comen " +
                "pueden regenerarse. No modifica hambre, domesticacion ni reproduccion.");
            healthScalingEnabled = Bool("Vitalidad", "HealthScalingEnabled", true,
                "Aumenta solo la vida maxima de lobos adultos domesticados por jefes del mundo desde " +
                "Moder. Al desactivar restaura la vida normal conservando el porcentaje de salud.");
            healthPerBossPercent = Float("Vitalidad", "HealthPerBossPercent", 30f, 0f, 200f,
                "Porcentaje ADITIVO de la vida normal por cada jefe distinto: Moder, Yagluth, La Reina, " +
                "Fader y Kall. Moder activa la primera mejora. 30 da 600 de vida a un lobo de dos " +
                "estrellas tras los cinco jefes.");
            maxWolfHealth = Float("Vitalidad", "MaxHealth", 600f, 80f, 10000f,
                "Limite absoluto de vida aumentada. No recalcula el porcentaje ni reduce la vida " +
                "normal si el limite es menor. Se conserva la diferencia de estrellas.");
            // Bound directly instead of through Bool, so unlike the gameplay entries it carries no
            // admin-only tag and no description object beyond the text.
            showBlessingMessage = file.Bind("Interfaz local", "ShowBlessingMessage", true,
                "Mostrar un aviso de Fenrir al registrarse por primera vez una derrota que aumenta la " +
                "bendicion. No se anuncia al entrar al mundo.");
            guardRadius = Float("Guardia", "GuardRadius", 20f, 3f, 60f,
                "Zona habitual alrededor del hogar. Limita los paseos; permite una salida temporal por " +
                "comida con regreso al hogar. Perseguir enemigos usa GuardChaseRadius.");
            patrolRadius = Float("Guardia", "PatrolRadius", 10f, 0f, 40f,
                "Radio habitual de paseo. 0 evita paseos. El hogar no se mueve al pasear.");
            patrolExcursionRadius = Float("Guardia", "PatrolExcursionRadius", 18f, 0f, 60f,
                "Alcance de paseos ocasionales mas largos, limitado por GuardRadius.");
            patrolInterval = Float("Guardia", "PatrolInterval", 30f, 2f, 120f,
                "Tiempo máximo sin avance antes de descartar un destino de paseo de una escolta ociosa. El progreso reinicia la espera. No cambia los tiempos de patrulla nativa de los guardianes.");
            patrolPauseMin = Float("Guardia", "PatrolPauseMin", 2f, 0f, 30f,
                "Pausa mínima, en segundos, al llegar a un destino de paseo de una escolta con el jugador quieto. Los guardianes conservan sus pausas nativas.");
            patrolPauseMax = Float("Guardia", "PatrolPauseMax", 6f, 0f, 60f,
                "Pausa máxima de una escolta al llegar a un destino de paseo. Nunca inferior a la pausa mínima. Los guardianes conservan sus pausas nativas.");
            // Its lower bound of 10 can be below GuardRadius, which allows up to 60; the
            // GuardChaseRadius getter raises it back to the guard zone.
            guardChaseRadius = Float("Guardia", "GuardChaseRadius", 80f, 10f, 120f,
                "Radio total de persecucion desde el centro del hogar para objetivos adquiridos: 80m " +
                "equivalen a 60m mas alla de un territorio de 20m. Nunca menor que GuardRadius. No amplia " +
                "patrulla ni deteccion.");
            returnCooldownSeconds = Float("Guardia", "ReturnCooldownSeconds", 8f, 2f, 30f,
                "Pausa de adquisicion de objetivos despues de completar un retorno por limite de persecucion.");
            detectionRadius = Float("Combate", "DetectionRadius", 35f, 5f, 60f,
                "Alcance maximo desde el propio lobo para adquirir nuevos enemigos, sujeto a vision u oido. " +
                "No se mide desde el hogar. Un objetivo ya elegido puede perseguirse hasta el limite independiente.");
            // Must be bound before escortLeashRadius, whose default for upgraded files is taken
            // from this value.
            chaseRadius = Float("Combate", "ChaseRadius", 40f, 5f, 80f,
                "Distancia máxima de persecución automática respecto al jugador seguido, tanto para el lobo como para su objetivo. Una orden de ataque vigente usa su propio alcance. No amplía paseos, formación ni búsqueda de comida.");
            assistRadius = Float("Combate", "AssistRadius", 25f, 5f, 60f,
                "Distancia para asistir a un jugador o lobo atacado. No anula los limites del territorio.");
            alertSeconds = Float("Combate", "AlertSeconds", 10f, 2f, 30f,
                "Duracion de la memoria de agresion compartida por la manada.");
            huntDeer = Bool("Combate", "HuntDeer", false,
                "Permite a lobos adultos domesticados cazar automáticamente venados y liebres salvajes. Es independiente de Atacar criaturas pasivas y no permite atacar dvergr neutrales ni aves. Desactivar impide la caza automática de ambas presas, pero conserva órdenes explícitas y defensa ante agresiones. Mantiene los radios actuales.");
            groundFoodSearchRadius = Float(
                "Alimentacion", "GroundFoodSearchRadius", 20f, 5f, 40f,
                "Radio desde el lobo adulto domesticado para buscar " +
                "comida suelta. Conserva la frecuencia y distancia de consumo normales. No cambia el " +
                "radio de FeedingTrough. Los guardianes pueden hacer una salida temporal por comida y despues regresar al hogar.");
            wolfMeatDietEnabled = Bool(
                "Alimentacion", "WolfMeatDietEnabled", true,
                "Anade carne cruda de lobo a la dieta de los lobos adultos normales, salvajes y " +
                "domesticados, como WolfMeatDiet. Funciona con comida suelta y FeedingTrough; no cambia " +
                "hambre, saciedad ni reproduccion. Desactivar el antiguo WolfMeatDiet al usar esta " +
                "integracion.");
            avoidHazards = Bool("Supervivencia", "AvoidHazards", true,
                "Adultos y crias evitan fuego activo, lava y agua hirviendo de Ashlands, tambien durante " +
                "combate y ordenes. Conserva agua normal y puentes secos. Si ya estan expuestos intentan " +
                "salir hacia suelo seguro. No cambia vida ni inmunidades.");
            retreatEnabled = Bool("Supervivencia", "RetreatEnabled", true,
                "Los lobos heridos se retiran y no reanudan el combate hasta recuperarse.");
            // The allowed ranges for flee and recover overlap, so a stored pair can be inverted;
            // RecoverHealth corrects that when it is read rather than here.
            fleeHealth = Float("Supervivencia", "FleeHealth", 0.25f, 0.05f, 0.8f,
                "Fracción de vida que activa la retirada; por ejemplo, 0,35 = 35 %. El valor predeterminado 0.25 representa el 25 %. No modifica la salud ni la regeneración.");
            recoverHealth = Float("Supervivencia", "RecoverHealth", 0.55f, 0.1f, 1f,
                "Fracción de vida necesaria para volver a combatir; por ejemplo, 0,35 = 35 %. El valor predeterminado 0.55 representa el 55 %. El umbral efectivo siempre supera al de retirada en al menos 0.05.");
            formationEnabled = Bool("Escolta", "FormationEnabled", true,
                "Distribuye a los seguidores alrededor del jugador sin clases ni roles. Al desactivar " +
                "mantiene la distancia de escolta y los paseos, pero deja de repartir puestos alrededor " +
                "del jugador.");
            // For files that qualify for the combat upgrade, a newly added leash key inherits the
            // chase radius as stored, read before the later migration changes it. For example, an
            // old chase radius of 35 gives a leash of 35 while chase then becomes 40. Otherwise a
            // new key starts at 35, and an existing key keeps its stored value.
            escortLeashRadius = Float("Escolta", "EscortLeashRadius",
                upgradeV171CombatDefaults ? chaseRadius.Value : 35f, 5f, 80f,
                "Limite de alejamiento sin objetivo de combate y de busqueda de comida respecto al " +
                "jugador. Conserva el margen anterior de escolta; no sustituye FormationRadius ni el " +
                "limite de persecucion.");
            // The lower bound of 2 can sit below PersonalSpace plus one metre; the FormationRadius
            // getter enforces that minimum on read.
            formationRadius = Float("Escolta", "FormationRadius", 5f, 2f, 15f,
                "Distancia de escolta. Nunca es menor que PersonalSpace mas un metro.");
            escortWanderRadius = Float("Escolta", "EscortWanderRadius", 3f, 0f, 6f,
                "Variacion de paseo alrededor del puesto de escolta cuando el jugador permanece quieto.");
            personalSpace = Float("Escolta", "PersonalSpace", 3.5f, 2f, 8f,
                "Espacio libre alrededor del jugador durante paseo y reagrupamiento, salvo combate o rutas limitadas.");
            rescueEnabled = Bool("Rescate", "Enabled", true,
                "Permite recolocar lobos atascados en un destino seguro de una zona cargada. Las monturas tienen recuperación independiente. Al desactivar, los lobos aún pueden regresar andando o abandonar una presa inaccesible.");
            rescueDelay = Float("Rescate", "StuckSeconds", 10f, 5f, 120f,
                "Tiempo sin avance para detectar un atasco de escolta. También permite abandonar una persecución bloqueada aunque el rescate esté desactivado. El rescate de guardianes usa su propia espera.");
            rescueMinDistance = Float("Rescate", "MinDistance", 6f, 2f, 30f,
                "Separacion minima para rescate de escoltas. El regreso pendiente del guardian usa una observacion independiente.");
            rescueGrace = Float("Rescate", "GraceAfterOrderSeconds", 5f, 0f, 120f,
                "Tiempo para obedecer andando antes de medir atasco, tras una orden o un cambio del equipo que simula al lobo. También se aplica al detectar una persecución bloqueada.");
            rescueCooldown = Float("Rescate", "CooldownSeconds", 15f, 10f, 180f,
                "Tiempo minimo entre intentos de rescate de escoltas, conservado al cambiar el equipo que " +
                "los simula. Los guardianes usan GuardCooldownSeconds.");
            rescueMaxRetrySeconds = Float("Rescate", "MaxRetrySeconds", 60f, 15f, 300f,
                "Espera maxima tras fallos consecutivos sin avance ni cambio de contexto. Parte de " +
                "CooldownSeconds y duplica hasta este limite; nunca inferior al intervalo base. Conserva " +
                "el primer atasco de StuckSeconds.");
            guardRescueDelay = Float("Rescate", "GuardStuckSeconds", 30f, 15f, 180f,
                "Segundos reales sin avance durante un regreso pendiente del guardian. No rescata pausas ni atascos de patrulla. No se acelera al dormir.");
            guardRescueCooldown = Float("Rescate", "GuardCooldownSeconds", 120f, 60f, 600f,
                "Espera real minima entre intentos de rescate del guardian, exitosos o fallidos. Solo comprueba unos pocos puntos cercanos al hogar. La escolta conserva sus ajustes independientes.");
            escortRescueRadius = Float("Rescate", "EscortPlacementRadius",
                12f, 5.75f, 20f,
                "Radio maximo alrededor del jugador para encontrar una colocacion segura de escolta, probando primero cerca. No cambia seguimiento ni persecucion. Los guardianes solo prueban cuatro puntos hasta 2.5 m del hogar.");
            elevationGap = Float("Rescate", "ElevationGap", 4f, 2f, 20f,
                "Desnivel respecto al jugador que activa el retorno de una escolta y permite detectar atascos cercanos. El límite de retorno sigue activo aunque el rescate esté desactivado.");
            commandRange = Float("Ordenes", "CommandRange", 120f, 10f, 250f,
                "Distancia máxima desde el jugador hasta sus lobos escoltas cargados para llamarlos o estacionarlos en grupo. No carga áreas lejanas ni recluta guardianes u otras escoltas. El ataque tiene un alcance independiente.");
            attackCommandRange = Float("Ordenes", "AttackCommandRange", 80f, 10f, 200f,
                "Distancia máxima desde el jugador hasta el enemigo señalado y hasta los escoltas que reciben la orden de ataque. Mientras la orden siga vigente, ese objetivo y el lobo pueden alejarse hasta este mismo límite; los demás objetivos conservan la persecución automática normal. No aumenta la detección ni carga áreas lejanas.");
            interactionRange = Float("Ordenes", "InteractionRange", 5f, 2f, 8f,
                "Distancia maxima de una orden individual de seguir o quedarse.");
            orderSuppressionSeconds = Float("Ordenes", "OrderSuppressionSeconds", 4f, 1f, 20f,
                "Tiempo sin adquirir enemigos tras una orden de retirada.");
            attackOrderSeconds = Float("Ordenes", "AttackOrderSeconds", 20f, 2f, 60f,
                "Duracion maxima de una orden de ataque antes de retomar la escolta normal.");
            // The three alternative shortcuts default to KeyboardShortcut.Empty, so by default
            // they are unbound.
            RegroupKey = file.Bind("Teclas locales", "Regroup",
                KeyboardShortcut.Empty,
                "Atajo alternativo opcional para reagrupar a tus escoltas con una sola pulsación. Vacío por defecto; el control principal ya permite llamarlas con dos toques.");
            GuardKey = file.Bind("Teclas locales", "GuardHere",
                KeyboardShortcut.Empty,
                "Atajo alternativo opcional para estacionar juntas a tus escoltas cargadas. Vacío por defecto; también puedes estacionarlas individualmente con la interacción del juego.");
            AttackKey = file.Bind("Teclas locales", "Attack",
                KeyboardShortcut.Empty,
                "Atajo alternativo opcional para ordenar un ataque con una sola pulsación. Vacío por defecto; el control principal ya permite atacar con un toque.");
            // When the file has no EscortCommand line, any of these three shortcuts still equal to
            // Left Alt with R, G or T is cleared, and other bindings are kept. For a new file the
            // keys were just bound empty, so the checks change nothing.
            if (!Regex.IsMatch(existingSettings, @"(?m)^\s*EscortCommand\s*="))
            {
                if (RegroupKey.Value.Equals(new KeyboardShortcut(KeyCode.R, KeyCode.LeftAlt)))
                    RegroupKey.Value = KeyboardShortcut.Empty;
                if (GuardKey.Value.Equals(new KeyboardShortcut(KeyCode.G, KeyCode.LeftAlt)))
                    GuardKey.Value = KeyboardShortcut.Empty;
                if (AttackKey.Value.Equals(new KeyboardShortcut(KeyCode.T, KeyCode.LeftAlt)))
                    AttackKey.Value = KeyboardShortcut.Empty;
            }
            // Escort and summon commands both default to the middle mouse button, so one press can
            // address wolves and summons together unless the user separates them.
            EscortCommandKey = file.Bind(
                "Teclas locales", "EscortCommand",
                new KeyboardShortcut(KeyCode.Mouse2),
                "Un toque apuntando a un enemigo ordena atacar a los lobos escoltas. Dos toques los llaman.");
            SummonCommandKey = file.Bind(
                "Teclas locales", "SummonCommand",
                new KeyboardShortcut(KeyCode.Mouse2),
                "Un toque ordena atacar a los esqueletos y espíritus. Dos toques los llaman. Puede compartir tecla con los lobos.");
            // An existing file that already had EscortCommand but predates SummonCommand gets the
            // summon key copied from the escort key, so a rebound escort key stays shared. This
            // must run after both binds so the copied escort value is the stored one.
            if (Regex.IsMatch(existingSettings, @"(?m)^\s*EscortCommand\s*=")
                && !Regex.IsMatch(existingSettings, @"(?m)^\s*SummonCommand\s*="))
            {
                SummonCommandKey.Value = EscortCommandKey.Value;
            }
            DoubleTapSeconds = file.Bind(
                "Teclas locales", "DoubleTapSeconds", 0.3f,
                new ConfigDescription(
                    "Tiempo máximo entre pulsaciones para llamar a tus escoltas. El ataque se envía cuando vence este intervalo.",
                    new AcceptableValueRange<float>(0.15f, 1f)));
            // Defaults to Left Alt plus I; unlike the three alternative shortcuts it is not
            // cleared by the migration above.
            StatusKey = file.Bind("Teclas locales", "Status",
                new KeyboardShortcut(KeyCode.I, KeyCode.LeftAlt),
                "Muestra un resumen de los animales cargados y guarda información de diagnóstico en el registro para resolver problemas.");
            // Bound directly without the admin-only tag and off by default.
            showPanel = file.Bind("Interfaz local", "ShowPanel", false,
                "Muestra un pequeno panel con el numero de seguidores. No se sincroniza.");

            // Each migration overwrites a value only when it still approximately equals an old
            // default, so customised values survive. For example, a stored StuckSeconds of 25
            // becomes 10, while 20 is left unchanged.
            if (upgradeEscortCombatDefaults)
            {
                if (Mathf.Approximately(rescueDelay.Value, 25f)) rescueDelay.Value = 10f;
                if (Mathf.Approximately(rescueGrace.Value, 25f)) rescueGrace.Value = 5f;
                if (Mathf.Approximately(rescueCooldown.Value, 30f)) rescueCooldown.Value = 15f;
            }
            // Independent of the header check: it depends only on which keys were present, so a
            // file can match both this block and the header-based ones.
            if (upgradeLegacyDefaults)
            {
                if (Mathf.Approximately(guardRadius.Value, 15f)) guardRadius.Value = 20f;
                if (Mathf.Approximately(patrolRadius.Value, 4f)) patrolRadius.Value = 10f;
                if (Mathf.Approximately(patrolInterval.Value, 8f)) patrolInterval.Value = 30f;
                if (Mathf.Approximately(detectionRadius.Value, 25f)) detectionRadius.Value = 35f;
                if (Mathf.Approximately(formationRadius.Value, 3f)) formationRadius.Value = 5f;
                // The null-conditional call skips logging when WolfPlugin.Log has not been set.
                WolfPlugin.Log?.LogInfo("TORVITOR_SETTINGS upgraded legacy defaults for patrol, " +
                    "detection and escort; custom values preserved.");
            }
            // Runs last, so a detection radius already raised from 25 to 35 by the legacy block is
            // not touched here; only a stored 30 becomes 35, and chase values of 35 and 50 become
            // 40 and 80.
            if (upgradeV171CombatDefaults)
            {
                if (Mathf.Approximately(detectionRadius.Value, 30f)) detectionRadius.Value = 35f;
                if (Mathf.Approximately(chaseRadius.Value, 35f)) chaseRadius.Value = 40f;
                if (Mathf.Approximately(guardChaseRadius.Value, 50f)) guardChaseRadius.Value = 80f;
                WolfPlugin.Log?.LogInfo("TORVITOR_SETTINGS upgraded combat defaults; noncombat escort, " +
                    "formation, survival and rescue values preserved.");
            }
        }
    }
}
