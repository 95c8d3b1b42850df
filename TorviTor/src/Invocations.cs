/*
 * Binds and exposes the escort settings, marks summoned skeletons and the four spirit prefabs with
 * ownership data stored in their ZDO, and rescales skeleton health and armor from the caster's
 * stored Blood Magic level. SummonSettings answers whether control is active overall, per
 * character or per prefab; every check also needs Settings.Enabled and
 * WolfBlessingProgress.ConfigurationReady, and skeleton checks add Compatible. SummonState is
 * attached per escort and kept in a static registry; a new summon needs InitializeCaptured, then
 * CompleteCaptured or AbortCaptured, while older tamed escorts can instead be adopted by
 * TryImportLegacy. Both completion paths set the schema marker, apply SummonScaling and raise
 * Initialized once. Harmony patches on SetupMaxHealth and GetBodyArmor keep the scaled values in
 * place.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TorviTor;

/// <summary>
/// Central switchboard for escort settings; the fallback values in the getters apply only while the
/// entries are unbound, before Initialize has run.
/// </summary>
internal static class SummonSettings
{
    internal const string SkeletonCrewGuid = "com.vash.skeletoncrew";
    /// <summary>
    /// Each entry stays null until Initialize binds it, which is why every getter uses the
    /// null-conditional with a fallback.
    /// </summary>
    private static ConfigEntry<bool> enabled;
    private static ConfigEntry<bool> spiritsEnabled;
    private static ConfigEntry<bool> nextArcher;
    private static ConfigEntry<float> health;
    private static ConfigEntry<float> armor;
    private static ConfigEntry<float> detection;
    private static ConfigEntry<float> chase;
    private static ConfigEntry<float> formation;
    private static ConfigEntry<float> rescueDelay;
    private static ConfigEntry<float> rescueCooldown;
    private static ConfigEntry<float> stranded;
    private static ConfigEntry<float> catchUp;
    internal static ConfigEntry<KeyboardShortcut> TypeKey;

    internal static bool Enabled => enabled?.Value ?? false;
    /// <summary>
    /// False while the plugin with the SkeletonCrewGuid GUID is loaded, so skeleton control stands
    /// down; spirit control does not consult this.
    /// </summary>
    internal static bool Compatible => !Chainloader.PluginInfos.ContainsKey(SkeletonCrewGuid);
    /// <summary>
    /// Skeleton-side master switch; spirits use SpiritsActive instead, and AnyActive is true when
    /// either side runs.
    /// </summary>
    internal static bool Active => Enabled && Settings.Enabled && Compatible && WolfBlessingProgress.ConfigurationReady;
    internal static bool SpiritsEnabled => spiritsEnabled?.Value ?? false;
    internal static bool SpiritsActive => SpiritsEnabled && Settings.Enabled && WolfBlessingProgress.ConfigurationReady;
    internal static bool AnyActive => Active || SpiritsActive;

    /// <summary>
    /// Spirits depend only on SpiritsEnabled; anything else must be a skeleton with Enabled and
    /// Compatible, so non-escort characters always yield false.
    /// </summary>
    internal static bool EnabledFor(Character character)
        => SummonState.IsSpirit(character) ? SpiritsEnabled : SummonState.IsSkeleton(character) && Enabled && Compatible;
    internal static bool ActiveFor(Character character)
        => EnabledFor(character) && Settings.Enabled && WolfBlessingProgress.ConfigurationReady;
    /// <summary>
    /// Same decision as ActiveFor but keyed by prefab hash, so it works before a Character
    /// component exists; the global gates are checked first.
    /// </summary>
    internal static bool ActiveForPrefab(int prefab)
    {
        if (!Settings.Enabled || !WolfBlessingProgress.ConfigurationReady) return false;
        if (SummonState.IsSpiritPrefab(prefab)) return SpiritsEnabled;
        return prefab == SummonState.SkeletonPrefab && Enabled && Compatible;
    }

    /// <summary>
    /// Defaults to archer when unbound; setting it while unbound is silently ignored.
    /// </summary>
    internal static bool NextArcher { get => nextArcher?.Value ?? true; set { if (nextArcher != null) nextArcher.Value = value; } }

    internal static float HealthAt100 => health?.Value ?? 800f;
    internal static float ArmorAt100 => armor?.Value ?? 30f;
    internal static float DetectionRadius => detection?.Value ?? 40f;
    internal static float ChaseRadius => chase?.Value ?? 50f;
    internal static float FormationRadius => formation?.Value ?? 4f;
    internal static float CatchUpMultiplier => catchUp?.Value ?? 2.5f;
    internal static float RescueDelay => rescueDelay?.Value ?? 3f;
    internal static float RescueCooldown => rescueCooldown?.Value ?? 4f;
    internal static float StrandedDistance => stranded?.Value ?? 80f;
    /// <summary>
    /// Fixed values with no config entry behind them.
    /// </summary>
    internal static float RescueRange => 200f;
    internal static float ArrivalRadius => 12f;
    internal static float ArcherRetreatDistance => 3f;
    /// <summary>
    /// Attack and recall distances are borrowed from the shared Settings, so escorts follow the
    /// same command ranges as the wolves.
    /// </summary>
    internal static float AttackRange => Settings.AttackCommandRange;
    internal static float RecallRange => Settings.CommandRange;

    /// <summary>
    /// Must run once before any setting is read; the Order values place entries in the
    /// configuration manager, and the Float entries are clamped by AcceptableValueRange to the min
    /// and max given.
    /// </summary>
    internal static void Initialize(ConfigFile config)
    {
        enabled = config.Bind("Invocaciones", "Enabled", true,
            new ConfigDescription("Controla únicamente esqueletos invocados por jugadores. Son escoltas permanentes. Requiere retirar SkeletonCrew del perfil activo para evitar dos controladores simultáneos.",
            null, Attributes("", 1000)));
        spiritsEnabled = config.Bind("Invocaciones", "SpiritsEnabled", true,
            new ConfigDescription("Controla los cuatro espíritus del Spirit Caller como escoltas personales. Conserva sus ataques, daño y vida nativos; comparte órdenes, regeneración, recuperación y portales con los esqueletos.",
            null, Attributes("", 990)));
        health = FloatConfig(config, "HealthAtBloodMagic100", 800f, 400f, 3000f,
            "Esqueletos: vida total a Magia de sangre 100", 999,
            "Vida máxima de esqueletos, lineal desde los 400 puntos nativos hasta este valor. Se usa la habilidad al invocar; daño, estrellas y costes conservan el cálculo del juego. El cupo compartido se configura aparte; los espíritus conservan su vida nativa.");
        armor = FloatConfig(config, "ArmorAtBloodMagic100", 30f, 0f, 100f,
            "Esqueletos: defensa a Magia de sangre 100", 998,
            "Armadura lineal desde cero hasta este valor según la habilidad al invocar. No se suma otro escalado por jefes.");
        detection = FloatConfig(config, "DetectionRadius", 40f, 10f, 80f,
            "Detección desde la invocación (m)", 997,
            "Alcance de búsqueda de amenazas desde cada esqueleto o espíritu. No permite atacar atravesando paredes.");
        chase = FloatConfig(config, "ChaseRadius", 50f, 10f, 100f,
            "Persecución automática desde el jugador (m)", 996,
            "Límite de alejamiento al luchar por iniciativa propia. Las órdenes explícitas usan el alcance de ataque compartido con los lobos.");
        formation = FloatConfig(config, "FormationRadius", 4f, 2f, 10f,
            "Separación de escolta (m)", 995,
            "Puestos repartidos alrededor del jugador, con espacio personal libre. Los arqueros ocupan la parte posterior y los espíritus los flancos; los cuerpos grandes se colocan más lejos.");
        rescueDelay = FloatConfig(config, "StuckSeconds", 3f, 2f, 10f,
            "Espera ante atasco (s)", 994,
            "Tiempo sin progreso antes de buscar una llegada segura. No elimina las comprobaciones de suelo o peligro.", true);
        rescueCooldown = FloatConfig(config, "RescueCooldown", 4f, 4f, 60f,
            "Espera entre recuperaciones (s)", 993,
            "Intervalo individual entre intentos de cada esqueleto o espíritu. Los fallos consecutivos aumentan la espera; la búsqueda comparte un presupuesto limitado.", true);
        stranded = FloatConfig(config, "StrandedDistance", 80f, 40f, 150f,
            "Separación que fuerza el retorno (m)", 992,
            "Al superar esta distancia el esqueleto o espíritu abandona el combate y prioriza alcanzar a su invocador. Recuperación limitada a criaturas cargadas a 200 m.", true);
        catchUp = FloatConfig(config, "CatchUpMultiplier", 2.5f, 1f, 3f,
            "Velocidad para alcanzar al invocador", 991,
            "Multiplicador temporal de carrera cuando se queda atrás sin combatir. Se restaura al llegar, luchar o retroceder. No acelera ataques ni modifica el daño.", true);
        // The key and NextArcher are personal, local entries, so they are built with IsAdminOnly
        // false instead of through Attributes.
        TypeKey = config.Bind("Teclas locales", "NextSkeletonType", new KeyboardShortcut(KeyCode.H),
            new ConfigDescription("Alterna arquero/cuerpo a cuerpo para la próxima invocación. No transforma ni equipa a esqueletos ya existentes.",
            null, new ConfigurationManagerAttributes { IsAdminOnly = false, Category = "Comandos", DispName = "Tipo del próximo esqueleto", Order = 1996 }));
        nextArcher = config.Bind("Invocaciones local", "NextArcher", true,
            new ConfigDescription("Preferencia personal para el siguiente esqueleto: activada, arquero; desactivada, cuerpo a cuerpo.",
            null, new ConfigurationManagerAttributes { IsAdminOnly = false, Category = "Comandos", DispName = "Próximo esqueleto: arquero", IsAdvanced = true, Order = 945 }));
    }

    /// <summary>
    /// Every shared escort entry is marked admin-only and grouped under the "Invocaciones"
    /// category.
    /// </summary>
    internal static ConfigurationManagerAttributes Attributes(string name, int order, bool advanced = false)
        => new() { IsAdminOnly = true, Category = "Invocaciones", DispName = name, Order = order, IsAdvanced = advanced };

    /// <summary>
    /// Wraps Bind so each float entry gets the range validator and admin attributes in one call.
    /// </summary>
    private static ConfigEntry<float> FloatConfig(ConfigFile config, string key, float value, float min, float max,
        string name, int order, string text, bool advanced = false)
        => config.Bind("Invocaciones", key, value,
            new ConfigDescription(text, new AcceptableValueRange<float>(min, max), Attributes(name, order, advanced)));
}

/// <summary>Persistent ownership and scaling marker for one escort instance.</summary>
internal sealed class SummonState : MonoBehaviour
{
    /// <summary>
    /// ZDO keys; because they live in the networked object data, ownership and scaling survive
    /// reloads and transfer between peers.
    /// </summary>
    internal const string OwnerKey = "sagacompanions.summon.owner";
    internal const string SchemaKey = "sagacompanions.summon.schema";
    internal const string BloodMagicKey = "sagacompanions.summon.bloodmagic";
    internal const string ArcherKey = "sagacompanions.summon.archer";
    internal const string BornKey = "sagacompanions.summon.born";
    internal const string NativeHealthKey = "sagacompanions.summon.nativeHealth";
    internal const string QualityKey = "sagacompanions.summon.quality";
    private const string OriginKey = "sagacompanions.summon.origin";
    /// <summary>
    /// Prefab hashes are compared with GetStableHashCode so they match the hashes stored in ZDOs
    /// across machines.
    /// </summary>
    internal static readonly int SkeletonPrefab = "Skeleton_Friendly".GetStableHashCode();
    private static readonly HashSet<int> SpiritPrefabs = new()
    {
        "Wolf_spiritcaller".GetStableHashCode(),
        "Boar_spiritcaller".GetStableHashCode(),
        "Moose_spiritcaller".GetStableHashCode(),
        "Bjorn_spiritcaller".GetStableHashCode()
    };
    /// <summary>
    /// Static registry of live components, filled in Awake and emptied in OnDestroy; All exposes it
    /// read-only to callers such as LogDiagnostics.
    /// </summary>
    private static readonly List<SummonState> States = new();
    private static readonly IReadOnlyCollection<SummonState> ReadOnlyStates = States.AsReadOnly();
    /// <summary>
    /// Guards Initialized per component instance; it is not stored in the ZDO, so a recreated
    /// object can notify again.
    /// </summary>
    private bool notifiedReady;

    internal static IReadOnlyCollection<SummonState> All => ReadOnlyStates;
    internal static event Action<SummonState> Initialized;

    internal Character Character { get; private set; }
    internal MonsterAI AI { get; private set; }
    internal ZNetView View { get; private set; }
    /// <summary>
    /// Null whenever the view is missing or invalid, so callers must check it before reading keys.
    /// </summary>
    internal ZDO Data => View && View.IsValid() ? View.GetZDO() : null;
    internal bool IsOwner => View && View.IsValid() && View.IsOwner();
    /// <summary>
    /// An escort counts as ready only after the schema marker is 1 and an owner is recorded; a
    /// pending capture with schema 0 is never Ready.
    /// </summary>
    internal bool Ready => SummonSettings.ActiveFor(Character) && Character && !Character.IsDead() && Character.IsTamed() &&
        Data != null && Data.GetInt(SchemaKey, 0) == 1 && OwnerId != 0;
    internal long OwnerId => Data?.GetLong(OwnerKey, 0L) ?? 0L;
    internal bool IsSpiritSummon => IsSpirit(Character);
    internal bool IsArcher => IsSkeleton(Character) && Data != null && Data.GetBool(ArcherKey, false);
    internal string Species => Character ? WolfState.PrefabName(Character.gameObject) : "unknown";
    /// <summary>
    /// Groups used for placement: 0 melee skeleton, 1 archer skeleton, 2 wolf or boar spirit, 3
    /// moose or bear spirit.
    /// </summary>
    internal int FormationGroup
    {
        get
        {
            if (IsSpiritSummon) return Species == "Wolf_spiritcaller" || Species == "Boar_spiritcaller" ? 2 : 3;
            return IsArcher ? 1 : 0;
        }
    }
    /// <summary>
    /// Clamped on read as well as on write, so a value outside 0 to 100 in the ZDO still yields a
    /// usable fraction.
    /// </summary>
    internal float BloodMagic => Data != null ? Mathf.Clamp(Data.GetFloat(BloodMagicKey, 0f), 0f, 100f) : 0f;
    /// <summary>
    /// Read from the native max-instances ZDO field; CaptureNativeStats copies it into QualityKey.
    /// </summary>
    internal int NativeLimit => Data?.GetInt(ZDOVars.s_maxInstances, 0) ?? 0;
    internal long BornAtMilliseconds => Data?.GetLong(BornKey, 0L) ?? 0L;
    /// <summary>
    /// A tamed name wins; otherwise spirits get a per-species Spanish label and skeletons one by
    /// role.
    /// </summary>
    internal string Caption
    {
        get
        {
            string name = Data?.GetString(ZDOVars.s_tamedName, "") ?? "";
            if (!string.IsNullOrWhiteSpace(name)) return name;
            switch (Species)
            {
                case "Wolf_spiritcaller": return "Espíritu de lobo";
                case "Boar_spiritcaller": return "Espíritu de jabalí";
                case "Moose_spiritcaller": return "Espíritu de alce";
                case "Bjorn_spiritcaller": return "Espíritu de oso";
            }
            return IsArcher ? "Arquero invocado" : "Guerrero invocado";
        }
    }
    /// <summary>
    /// Resolves the owner only among loaded, living players, so a dead or distant caster yields
    /// null even though OwnerId is set.
    /// </summary>
    internal Player Leader
    {
        get
        {
            long owner = OwnerId; if (owner == 0) return null;
            foreach (Player player in Player.GetAllPlayers()) if (player && !player.IsDead() && player.GetPlayerID() == owner) return player;
            return null;
        }
    }

    internal static bool IsSkeleton(Character character)
        => character && WolfState.PrefabName(character.gameObject) == "Skeleton_Friendly";
    internal static bool IsSpiritPrefab(int prefab) => SpiritPrefabs.Contains(prefab);
    internal static bool IsEscortPrefab(int prefab) => prefab == SkeletonPrefab || IsSpiritPrefab(prefab);
    internal static bool IsSpirit(Character character)
        => character && IsSpiritPrefab(WolfState.PrefabName(character.gameObject).GetStableHashCode());
    internal static bool IsEscort(Character character) => IsSkeleton(character) || IsSpirit(character);
    /// <summary>
    /// Lazily attaches the component to escorts and returns null for anything else.
    /// </summary>
    internal static SummonState For(Character character)
        => IsEscort(character) ? character.GetComponent<SummonState>() ?? character.gameObject.AddComponent<SummonState>() : null;

    /// <summary>
    /// Component references are cached once here; States registration pairs with the removal in
    /// OnDestroy.
    /// </summary>
    private void Awake()
    {
        Character = GetComponent<Character>();
        AI = GetComponent<MonsterAI>();
        View = GetComponent<ZNetView>();
        States.Add(this);
    }

    private void OnDestroy() => States.Remove(this);

    /// <summary>
    /// First phase of a new summon: records pending ownership while the schema stays 0, and only
    /// the simulation owner may write.
    /// </summary>
    internal bool InitializeCaptured(long casterId, float skill, bool archer)
    {
        if (!SummonSettings.ActiveFor(Character) || !IsOwner || casterId == 0 || !Finite(skill)) return false;
        // A different recorded caster blocks the claim.
        if (OwnerId != 0 && OwnerId != casterId) return false;
        // Already completed: returns true for the same caster so a repeated call is harmless,
        // false otherwise.
        if (Data.GetInt(SchemaKey, 0) != 0) return OwnerId == casterId;
        Data.Set(OwnerKey, casterId);
        Data.Set(BloodMagicKey, Mathf.Clamp(skill, 0f, 100f));
        Data.Set(ArcherKey, IsSkeleton(Character) && archer);
        // Birth time stored in milliseconds as a long, e.g. Now 12.5 s becomes 12500.
        Data.Set(BornKey, (long)(WolfState.Now * 1000));
        Data.Set(OriginKey, "captured");
        return true;
    }

    /// <summary>
    /// Second phase: runs only after InitializeCaptured left an owner with schema 0; setting the
    /// schema to 1 first lets SummonScaling.Apply and Ready accept the object.
    /// </summary>
    internal void CompleteCaptured()
    {
        if (!SummonSettings.ActiveFor(Character) || !IsOwner || OwnerId == 0 || Data.GetInt(SchemaKey, 0) != 0) return;
        CaptureNativeStats();
        Data.Set(SchemaKey, 1);
        SummonScaling.Apply(this);
        NotifyReady();
        Log("captured");
    }

    /// <summary>
    /// Rollback for a spawn that never completed; clearing the owner makes a later
    /// InitializeCaptured possible again, while finished escorts are left alone.
    /// </summary>
    internal void AbortCaptured()
    {
        if (!IsOwner || Data == null || Data.GetInt(SchemaKey, 0) != 0) return;
        Data.Set(OwnerKey, 0L);
        WolfPlugin.Log?.LogWarning("SAGACOMPANIONS_SUMMON native spawn did not complete; pending ownership was discarded.");
    }

    /// <summary>
    /// Adopts an already tamed escort that has no schema, taking ownership from the native follow
    /// name only when it is unambiguous.
    /// </summary>
    internal bool TryImportLegacy()
    {
        if (!SummonSettings.ActiveFor(Character) || !IsOwner || !Character || !Character.IsTamed() || Character.IsDead() || Data.GetInt(SchemaKey, 0) != 0 || OwnerId != 0)
            return false;
        // The follow field holds a player name, so identity is cross-checked below against the
        // player list and the loaded players.
        string name = Data.GetString(ZDOVars.s_follow, "");
        if (string.IsNullOrWhiteSpace(name) || !ZNet.instance) return false;

        // Exactly one network player entry may carry the name; duplicates or none abort the
        // import.
        ZDOID owner = ZDOID.None; int matches = 0;
        foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            if (info.m_name == name) { owner = info.m_characterID; matches++; }
        if (matches != 1 || owner.IsNone()) return false;

        // The loaded Player must also be unique by name, have a nonzero ID and share the ZDOID
        // found above.
        Player playerOwner = null; matches = 0;
        foreach (Player player in Player.GetAllPlayers())
            if (player && player.GetPlayerName() == name && player.GetPlayerID() != 0 && player.GetZDOID() == owner) { playerOwner = player; matches++; }

        bool archer = false;
        // Because && binds tighter than ||, role detection runs only for skeletons; spirits keep
        // archer false.
        if (matches != 1 || IsSkeleton(Character) && !TryReadNativeRole(Character as Humanoid, out archer)) return false;

        // Inverts the native skill factor, 1 + 0.02 × skill: factor 1.5 gives (1.5 - 1) / 0.02 =
        // 25, factor 3 gives 100; missing data is NaN and is rejected.
        float blood = (Data.GetFloat(ZDOVars.s_randomSkillFactor, float.NaN) - 1f) / 0.02f;
        if (!Finite(blood) || blood < -0.001f || blood > 100.001f) return false;
        Data.Set(OwnerKey, playerOwner.GetPlayerID()); Data.Set(BloodMagicKey, Mathf.Clamp(blood, 0f, 100f));
        Data.Set(ArcherKey, archer); Data.Set(BornKey, (long)(WolfState.Now * 1000));
        Data.Set(OriginKey, "unique_native_follow");
        // Stats must be captured before the schema becomes 1, because Apply and the health patch
        // act once it is set.
        CaptureNativeStats();
        Data.Set(SchemaKey, 1); SummonScaling.Apply(this); NotifyReady();
        Log("legacy"); return true;
    }

    /// <summary>
    /// First capture wins: the native health and quality are written only when no value is stored
    /// yet.
    /// </summary>
    private void CaptureNativeStats()
    {
        float maxHealth = Character.GetMaxHealth();
        if (Finite(maxHealth) && maxHealth > 0 && Data.GetFloat(NativeHealthKey, 0f) <= 0) Data.Set(NativeHealthKey, maxHealth);
        if (Data.GetInt(QualityKey, 0) <= 0 && NativeLimit > 0) Data.Set(QualityKey, NativeLimit);
    }

    /// <summary>
    /// Succeeds only when exactly one of the native skeleton weapons is carried; both or neither
    /// leaves the role unknown and returns false.
    /// </summary>
    private static bool TryReadNativeRole(Humanoid character, out bool archer)
    {
        archer = false;
        if (!character) return false;
        bool bow = false, melee = false;
        foreach (ItemDrop.ItemData item in character.GetInventory().GetAllItems())
        {
            if (item?.m_dropPrefab == null) continue;
            string prefab = WolfState.PrefabName(item.m_dropPrefab);
            bow |= prefab == "skeleton_bow2";
            melee |= prefab == "skeleton_sword2";
        }
        if (bow == melee) return false;
        archer = bow; return true;
    }

    /// <summary>
    /// Fires Initialized at most once per component, and only once Ready holds, so listeners never
    /// see a half-initialized escort.
    /// </summary>
    internal void NotifyReady()
    {
        if (notifiedReady || !Ready) return;
        notifiedReady = true; Initialized?.Invoke(this);
    }

    /// <summary>
    /// Writes a single invariant-culture diagnostic line with ownership, role and health.
    /// </summary>
    internal void Log(string reason)
    {
        if (Data == null) return;
        WolfPlugin.Log?.LogInfo(FormattableString.Invariant(
            $"SAGACOMPANIONS_SUMMON reason={reason} id={Data.m_uid} owner={OwnerId} simulationOwner={IsOwner} species={Species} spirit={IsSpiritSummon} bloodMagic={BloodMagic:0.##} archer={IsArcher} nativeLimit={NativeLimit} health={Character.GetHealth():0.##}/{Character.GetMaxHealth():0.##}"));
    }

    /// <summary>
    /// Rejects NaN and both infinities before a value reaches the ZDO.
    /// </summary>
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}

/// <summary>
/// Computes and applies skeleton health from Blood Magic and patches health setup and armor to keep
/// the scaling in effect.
/// </summary>
internal static class SummonScaling
{
    private const string ScaledKey = "sagacompanions.summon.health_scaled";
    internal const float NativeHealth = 400f;

    /// <summary>
    /// Reconstructs the native maximum: 400 × level, then × world level × the enemy HP multiplier
    /// when a world level is set, e.g. level 2 at world level 0 gives 800.
    /// </summary>
    internal static float NativeMaximum(Character character)
    {
        float value = NativeHealth * Math.Max(1, character.GetLevel());
        if (Game.m_worldLevel > 0 && Game.instance)
            value *= Game.m_worldLevel * Game.instance.m_worldLevelEnemyHPMultiplier;
        return value;
    }

    /// <summary>
    /// Scales max health toward HealthAt100 by Blood Magic and keeps the current health percentage;
    /// returns false when nothing was applied.
    /// </summary>
    internal static bool Apply(SummonState state)
    {
        // Spirits are excluded by the skeleton check, and only the simulation owner writes.
        if (!WolfBlessingProgress.ConfigurationReady || !SummonSettings.Compatible) return false;
        if (!state || !state.IsOwner || !SummonState.IsSkeleton(state.Character) || state.Character.IsDead() ||
            state.Data == null || state.Data.GetInt(SummonState.SchemaKey, 0) != 1 || state.OwnerId == 0)
            return false;

        bool enabled = SummonSettings.Active;
        // With skeleton control off, only an escort previously marked as scaled is touched, to
        // restore its native maximum.
        if (!enabled && !state.Data.GetBool(ScaledKey, false)) return false;
        float nativeMaximum = NativeMaximum(state.Character);
        // Lerp from native to HealthAt100: skill 50 with 800 configured gives 400 × lerp(1, 2,
        // 0.5) = 600 at level 1.
        float target = enabled
            ? nativeMaximum * Mathf.Lerp(1f, SummonSettings.HealthAt100 / NativeHealth, state.BloodMagic / 100f)
            : nativeMaximum;
        if (!Positive(nativeMaximum) || !Positive(target)) return false;
        float current = state.Character.GetMaxHealth(), health = state.Character.GetHealth();
        if (!Positive(current) || !Positive(health)) return false;

        // Health keeps its fraction: 200 of 400 becomes 300 of 600.
        if (!Mathf.Approximately(current, target))
        {
            float ratio = Mathf.Clamp01(health / current);
            state.Character.SetMaxHealth(target);
            state.Character.SetHealth(ratio * target);
            // If the character did not take the new health, the value is written into the ZDO
            // health field directly.
            if (!Mathf.Approximately(state.Character.GetHealth(), ratio * target))
                state.Data.Set(ZDOVars.s_health, ratio * target);
        }
        // Records whether the scaled value is now in place, so the restore branch above runs once
        // after control is turned off.
        state.Data.Set(ScaledKey, enabled);
        return true;
    }

    /// <summary>
    /// Logs every registered escort that has an owner, whether or not it is Ready.
    /// </summary>
    internal static void LogDiagnostics()
    {
        foreach (SummonState state in SummonState.All)
            if (state && state.Data != null && state.OwnerId != 0) state.Log("diagnostic");
    }

    private static bool Positive(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && value > 0f;

    /// <summary>
    /// Returning false from a Harmony prefix skips the native SetupMaxHealth.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.SetupMaxHealth))]
    private static class RebuildHealth
    {
        /// <summary>
        /// Non-skeletons, non-owners and skeletons without schema 1 fall through to native setup.
        /// </summary>
        private static bool Prefix(Character __instance)
        {
            if (!SummonState.IsSkeleton(__instance)) return true;
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner() ||
                view.GetZDO().GetInt(SummonState.SchemaKey, 0) != 1) return true;
            // Do not accept natively created health before configuration sync.
            if (SummonSettings.Compatible && !WolfBlessingProgress.ConfigurationReady) return false;
            // A successful Apply replaces native setup; if it declines, the native calculation
            // runs.
            return !Apply(SummonState.For(__instance));
        }
    }

    /// <summary>
    /// Adds flat armor to registered skeletons while skeleton control is active.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.GetBodyArmor))]
    private static class Armor
    {
        /// <summary>
        /// Reads the ZDO directly instead of SummonState, so no component is needed on the
        /// character.
        /// </summary>
        private static void Postfix(Character __instance, ref float __result)
        {
            if (!SummonSettings.Active || !SummonState.IsSkeleton(__instance)) return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return;
            ZDO data = view.GetZDO();
            if (data.GetInt(SummonState.SchemaKey, 0) != 1 || data.GetLong(SummonState.OwnerKey, 0) == 0) return;
            float skill = data.GetFloat(SummonState.BloodMagicKey, 0f);
            if (float.IsNaN(skill) || float.IsInfinity(skill)) return;
            // Linear bonus: skill 50 with 30 configured adds 15; Clamp01 caps skill above 100 at
            // the full bonus.
            __result += SummonSettings.ArmorAt100 * Mathf.Clamp01(skill / 100f);
        }
    }
}
