/*
 * Binds the mount feature's BepInEx config entries and exposes them as static values for the rest
 * of the mod. Each property falls back through a null-conditional to the same default its entry is
 * bound with, so it can be read before Initialize runs. Numeric server rules go through one local
 * helper that adds a range and the admin-only attribute. Key, audio file and volume entries are
 * exposed as raw fields that stay null until Initialize has run, so their readers must come after
 * it.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace TorviTor
{
    internal static class MountSettings
    {
        static ConfigEntry<bool> enabled; static ConfigEntry<bool> avoidHazards;
        /// <summary>
        /// Backing entries for the numeric rules; each is bound once in Initialize and read only
        /// through the matching property below.
        /// </summary>
        static ConfigEntry<float> arrival, guard, detect, mountedDetect, chase, callRescue, guardRescue, rescueCooldown;
        static ConfigEntry<float> callRange, hornCooldown;
        static ConfigEntry<float> ridingRegenBonus;
        internal static ConfigEntry<KeyboardShortcut> CallKey;
        internal static ConfigEntry<string> WhistleFile, HornFile;
        internal static ConfigEntry<float> WhistleVolume, HornVolume;

        /// <summary>
        /// Both switches must be on: the plugin-wide Settings.Enabled and this section's own entry,
        /// which counts as on while still unbound.
        /// </summary>
        internal static bool Enabled => Settings.Enabled && (enabled?.Value ?? true);
        internal static bool AvoidHazards => avoidHazards?.Value ?? true;
        internal static float ArrivalDistance => arrival?.Value ?? 5f;
        internal static float GuardRadius => guard?.Value ?? 5f;
        internal static float GuardDetectRange => detect?.Value ?? 12f;
        internal static float MountedDetectRange => mountedDetect?.Value ?? 35f;
        /// <summary>
        /// Chasing may never stop short of the guard zone. For example, with GuardRadius 10 and
        /// ChaseRadius 5, the chase range becomes 10.
        /// </summary>
        internal static float GuardChaseRange => Mathf.Max(GuardRadius, chase?.Value ?? 15f);
        internal static float CallRescueSeconds => callRescue?.Value ?? 6f;
        internal static float GuardRescueSeconds => guardRescue?.Value ?? 120f;
        internal static float RescueCooldownSeconds => rescueCooldown?.Value ?? 120f;
        internal static float CallRange => callRange?.Value ?? 150f;
        internal static float HornCooldownSeconds => hornCooldown?.Value ?? 60f;

        /// <summary>
        /// Percent added to stamina regeneration at full Riding skill; MountStamina passes it with
        /// the rider's skill factor to MountStaminaPolicy.Multiplier.
        /// </summary>
        internal static float RidingRegenBonusAt100 => ridingRegenBonus?.Value ?? 50f;

        internal static void Initialize(ConfigFile file)
        {
            enabled=file.Bind("Monturas","Enabled",true,new ConfigDescription("Vinculacion, llamada, cuerno, guardia y recuperacion de silla para Lox, Asksvin y Moose adultos domesticados.",null,new ConfigurationManagerAttributes{IsAdminOnly=true}));
            avoidHazards=file.Bind("Monturas","AvoidHazards",true,new ConfigDescription("Evita fuego, lava y agua hirviendo sin jinete. El jinete conserva el control absoluto.",null,new ConfigurationManagerAttributes{IsAdminOnly=true}));
            // Local helper: every numeric rule goes to the "Monturas" section with a min–max
            // AcceptableValueRange and IsAdminOnly, so the bounds live next to each default.
            ConfigEntry<float> Rule(string k,float v,float min,float max,string d)=>file.Bind("Monturas",k,v,new ConfigDescription(d,new AcceptableValueRange<float>(min,max),new ConfigurationManagerAttributes{IsAdminOnly=true}));
            arrival=Rule("ArrivalDistance",5f,3f,15f,"Distancia de llegada al jugador; exige altura y acceso compatibles. Al llegar fija nueva guardia.");
            guard=Rule("GuardRadius",5f,3f,15f,"Zona de paseo de la montura estacionada alrededor del punto de desmontaje o llegada.");
            detect=Rule("DetectionRadius",12f,5f,30f,"Límite de visión y oído de la montura sin jinete. Si su alcance nativo es menor, se conserva ese alcance menor.");
            mountedDetect=Rule("MountedDetectionRadius",35f,12f,60f,"Percepción mínima de amenazas con jinete. Conserva un alcance nativo mayor si lo tiene. No dirige el movimiento ni ataca automáticamente por el jugador.");
            chase=Rule("ChaseRadius",15f,5f,40f,"Alejamiento maximo desde el hogar durante una defensa.");
            callRescue=Rule("CallStuckSeconds",6f,5f,60f,"Segundos sin avance durante un llamado antes de intentar recuperacion segura.");
            guardRescue=Rule("GuardStuckSeconds",120f,30f,600f,"Espera sin progreso en retorno de guardia. No recupera pausas de patrulla.");
            rescueCooldown=Rule("RescueCooldownSeconds",120f,30f,600f,"Espera entre busquedas limitadas de recuperacion, incluso tras fallo.");
            callRange=Rule("CallRange",150f,20f,250f,"Alcance del silbido para la ultima montura cargada. El cuerno puede traerla desde otra zona del mismo mundo.");
            hornCooldown=Rule("HornCooldownSeconds",60f,10f,600f,"Espera entre invocaciones aceptadas con el cuerno de celebracion.");
            ridingRegenBonus=Rule("RidingRegenBonusAt100",50f,0f,100f,"Porcentaje adicional de regeneracion de estamina a Equitacion 100. Escala linealmente con la habilidad del jinete actual, conservando pausas, hambre y condiciones nativas. No cambia velocidad, consumo ni estamina maxima.");
            // The key, file and volume entries below carry no admin-only attribute, unlike the
            // rules above.
            CallKey=file.Bind("Teclas locales","MountCall",new KeyboardShortcut(KeyCode.J),"Llama solo a tu ultima montura usada y cargada.");
            // MountSounds.Initialize reads this once at load, and an empty or whitespace value
            // makes it use the embedded resource.
            WhistleFile=file.Bind("Audio local","MountWhistleFile","","Archivo WAV PCM16 mono o estéreo de hasta 10 s, relativo a BepInEx/config. Vacío usa el silbido de montura incluido. Reinicia el juego para aplicar un cambio de archivo.");
            HornFile=file.Bind("Audio local","MountHornFile","","Archivo WAV PCM16 mono o estéreo de hasta 10 s, relativo a BepInEx/config. Vacío usa el cuerno incluido. Reinicia el juego para aplicar un cambio de archivo.");
            // Clamped to 0–2 by the range. PlayAt reads it on every play, so a change takes effect
            // on the next sound.
            WhistleVolume=file.Bind("Audio local","MountWhistleVolume",1f,new ConfigDescription("Volumen local de los silbidos de montura, propios y de jugadores cercanos: 0 silencia y 1 conserva el nivel incluido. Hasta 2, limitado por el margen del WAV para no saturar sus muestras. Respeta los efectos del juego y se aplica al próximo silbido.",new AcceptableValueRange<float>(0,2)));
            HornVolume=file.Bind("Audio local","MountHornVolume",1f,new ConfigDescription("Volumen local de los cuernos de llamada, propios y de jugadores cercanos: 0 silencia y 1 usa el nivel incluido, ajustado respecto al silbido de lobos. Hasta 2, limitado por el margen del WAV para no saturar sus muestras. Respeta los efectos del juego y se aplica al próximo uso.",new AcceptableValueRange<float>(0,2)));
        }
    }
}
