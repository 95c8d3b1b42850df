/*
 * Bootstraps the companion mod, runs its per-frame loop and turns local keyboard input into group
 * commands for wolves and summons. Awake reads the migration flags from the config file before any
 * settings class binds its entries, binds them, and only then applies the migrations. It then
 * installs the Harmony patches inside a try block. If any step throws, the catch undoes the work
 * and `ready` stays false, so Update and OnGUI do nothing for the session. Update ticks the mount,
 * wolf and summon subsystems, then resolves shortcuts and stops after the first handled action.
 * OnDestroy unhooks events, shuts the subsystems down and removes the patches.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using TorviTor.Core;

namespace TorviTor;

/// <summary>
/// Jotunn is a hard dependency with a minimum version, while the soft dependencies only affect load
/// order. The network attribute makes every peer need the mod at a matching patch version.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency("com.jotunn.jotunn", "2.30.2")]
[BepInDependency("com.Azura.feedingtrough", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("geo.valheim.tamedregen", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.hex.resourcetracker", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Azumatt.AzuCraftyBoxes", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("sighsorry.InventoryActions", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("_shudnal.ConfigurationManager", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.vash.skeletoncrew", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("zenox.teleporteverything", BepInDependency.DependencyFlags.SoftDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
public sealed class WolfPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony id, so UnpatchSelf removes only patches registered under this id.
    /// </summary>
    public const string PluginGuid = "local.valheim.torvitor";
    public const string PluginName = "SagaCompanions";
    public const string PluginVersion = "1.1.4";

    /// <summary>
    /// Static handle read by CanReadEscortInput, so that callers holding no plugin reference can
    /// still see `ready`. It is cleared in OnDestroy.
    /// </summary>
    static WolfPlugin instance;
    Harmony harmony;
    /// <summary>
    /// Becomes true only after every step in Awake's try block has succeeded, and gates Update,
    /// OnGUI and CanReadEscortInput.
    /// </summary>
    bool ready;
    /// <summary>
    /// Values from the previous frame, used to detect a setting switching from off to on. Both
    /// start false, so a feature already enabled at load counts as a switch on the first ready
    /// frame.
    /// </summary>
    bool wasEnabled;
    bool mountsWereEnabled;
    /// <summary>
    /// Last local player seen by Update; when it changes, any pending gesture is discarded.
    /// </summary>
    Player gesturePlayer;
    /// <summary>
    /// The escort tracker covers all companions when the bindings are shared and only wolves
    /// otherwise. The summon tracker is used only when the two bindings differ.
    /// </summary>
    readonly EscortCommandGesture<Character> escortGesture = new EscortCommandGesture<Character>();
    readonly EscortCommandGesture<Character> summonGesture = new EscortCommandGesture<Character>();

    public static ManualLogSource Log { get; private set; }

    /// <summary>
    /// Defaults to true until OnEscortBindingChanged, called from Awake, computes it from the
    /// loaded bindings.
    /// </summary>
    internal static bool EscortButtonsShared { get; private set; } = true;

    void Awake()
    {
        instance = this;
        Log = Logger;
        // Each Capture inspects the file on disk before Settings.Initialize binds any entry. The
        // flag it returns is later handed to the matching Apply call.
        bool migrate092 = ConfigurationUpgrade.Capture(Config.ConfigFilePath);
        bool migrate094 = ConfigurationUpgrade.Capture094(Config.ConfigFilePath);
        bool migrate101 = ConfigurationUpgrade.Capture101(Config.ConfigFilePath);
        bool migrate105 = ConfigurationUpgrade.Capture105(Config.ConfigFilePath);
        Settings.Initialize(Config);
        SummonSettings.Initialize(Config);
        RootSummonSettings.Initialize(Config);
        TrollSettings.Initialize(Config);
        ProtectionStaff.Initialize(Config);
        SharedSummonSettings.Initialize(Config);
        SummonPresentation.Initialize(Config);
        MountSettings.Initialize(Config);
        TamedArmor.Initialize(Config);
        MountStorage.Initialize(Config);
        CompanionShortcuts.Initialize(Config);
        TamedHostility.Initialize(Config);
        MountSounds.Initialize();
        // Dismount events are forwarded to MountBrain; the handler is removed again in OnDestroy.
        MountState.Dismounted += MountDismounted;
        Settings.EscortCommandKey.SettingChanged += OnEscortBindingChanged;
        Settings.SummonCommandKey.SettingChanged += OnEscortBindingChanged;
        // SettingChanged fires only on later edits, so this call sets EscortButtonsShared from the
        // values loaded at startup.
        OnEscortBindingChanged(null, EventArgs.Empty);
        WolfWhistle.Initialize(Config);
        WolfMapPins.Initialize(Config);
        WolfBlessingProgress.Initialize();
        // The Apply calls run after every Initialize so the entries they touch are already bound.
        ConfigurationUpgrade.Apply092(Config, migrate092);
        ConfigurationUpgrade.Apply094(Config, migrate094);
        ConfigurationUpgrade.Apply101(Config, migrate101);
        ConfigurationUpgrade.Apply105(Config, migrate105);
        // Everything from here to `ready = true` counts as one installation step; any exception
        // sends control to the catch below.
        try
        {
            ConfigurationPresentation.Initialize(Config);
            CompanionLocalization.Register();
            CallingHorn.Initialize();
            WolfNutrition.Initialize();
            // PatchAll installs the attribute-based patches in this assembly, and the following
            // Initialize calls register further patches on the same instance.
            harmony = new Harmony(PluginGuid);
            harmony.PatchAll(typeof(WolfPlugin).Assembly);
            SummonPlayerCollision.Initialize(harmony);
            SummonLifecycle.Initialize(harmony);
            RootSummons.Initialize(harmony);
            TrollSummons.Initialize(harmony);
            // Both troll events are subscribed inside the try block, so both the catch and
            // OnDestroy unsubscribe them.
            TrollSummons.OnRegistered += TrollRegistered;
            TrollSummons.OnCommitted += SummonLimit.OnServerSpawned;
            SummonPortals.Initialize(harmony);
            SummonState.Initialized += SummonCommands.Register;
            MountMapCompatibility.Initialize(harmony);
            MountStorage.InitializeCompatibility(harmony);
            MountInventoryActionsCompatibility.Initialize(harmony);
            TamedRegeneration.InitializeCompatibility(harmony);
            WolfFeedingTrough.Install(harmony);
            WolfTestCommands.Initialize();
            // Set only when no call above has thrown.
            ready = true;
            Log.LogInfo(string.Format(
                "TORVITOR_LOADED {0}; game MVID={1}; multiplayer requires matching builds on host and clients.",
                PluginVersion, typeof(Character).Assembly.ManifestModule.ModuleVersionId));
            Log.LogInfo("TORVITOR_SCOPE wolves, registered mounts, skeleton/spirit escorts, elemental roots and temporary troll guardians. Host-synchronized settings, current simulation owner only.");
            // Summons stay inactive when the summon settings report an incompatibility, and this
            // warning records the reason.
            if (!SummonSettings.Compatible)
                Log.LogWarning("SAGACOMPANIONS_SUMMON_DISABLED SkeletonCrew is loaded; disable it to activate the SagaCompanions skeleton controller.");
        }
        catch (Exception exception)
        {
            // Rollback for a failed install. `harmony` can still be null if the exception came
            // before it was created, which is why the null-conditional UnpatchSelf is used.
            // Because `ready` stays false, the plugin remains loaded but inert.
            SummonPlayerCollision.Shutdown();
            RootSummons.Shutdown();
            TrollSummons.OnRegistered -= TrollRegistered;
            TrollSummons.OnCommitted -= SummonLimit.OnServerSpawned;
            TrollSummons.Shutdown();
            ConfigurationPresentation.Shutdown();
            CallingHorn.Shutdown();
            WolfNutrition.RestoreAll();
            harmony?.UnpatchSelf();
            Log.LogError("SagaCompanions no pudo instalar todos los parches; se desactivo para esta sesion. "
                         + exception?.ToString());
        }
    }

    void OnDestroy()
    {
        // Cleared first, so CanReadEscortInput returns false for any caller during teardown.
        ready = false;
        CompanionShortcuts.Shutdown(Config);
        SummonState.Initialized -= SummonCommands.Register;
        SummonCommands.Shutdown();
        SummonPlayerCollision.Shutdown();
        SummonPortals.Shutdown();
        SummonBrain.Shutdown();
        SummonLifecycle.Shutdown();
        RootSummons.Shutdown();
        TrollSummons.OnRegistered -= TrollRegistered;
        TrollSummons.OnCommitted -= SummonLimit.OnServerSpawned;
        TrollSummons.Shutdown();
        SummonPresentation.Shutdown();
        ConfigurationPresentation.Shutdown();
        instance = null;
        Settings.EscortCommandKey.SettingChanged -= OnEscortBindingChanged;
        Settings.SummonCommandKey.SettingChanged -= OnEscortBindingChanged;
        WolfWhistle.Shutdown();
        MountState.Dismounted -= MountDismounted;
        MountCommands.Reset();
        MountCraftingCompatibility.Shutdown();
        MountStorage.Shutdown();
        CallingHorn.Shutdown();
        MountSounds.Shutdown();
        MountAwareness.Reset();
        TamedHostility.Reset();
        MountRegistry.Shutdown();
        WolfMapPins.Shutdown();
        MountMapCompatibility.Shutdown();
        WolfMapTrackingData.Reset();
        WolfBlessingProgress.Shutdown();
        WolfHealthScaling.Reset();
        TamedRegeneration.Reset();
        WolfPerf.Cancel();
        WolfNutrition.RestoreAll();
        // Patches are removed last, after the subsystems that installed or depend on them have
        // shut down.
        harmony?.UnpatchSelf();
    }

    void LateUpdate()
    {
        // Unity runs LateUpdate after every Update of the frame, so EndFrame follows both measured
        // blocks in Update.
        WolfPerf.EndFrame();
    }

    void ResetGestures()
    {
        escortGesture.Reset();
        summonGesture.Reset();
    }

    /// <summary>
    /// Any half-finished gesture under the old binding is dropped. Whether the bindings are shared
    /// is then recomputed by comparing the two KeyboardShortcut values.
    /// </summary>
    void OnEscortBindingChanged(object sender, EventArgs args)
    {
        ResetGestures();
        EscortButtonsShared = Settings.EscortCommandKey.Value.Equals(Settings.SummonCommandKey.Value);
    }

    static void MountDismounted(MountState state)
    {
        // Unity's bool conversion also rejects destroyed objects, so a state or character torn
        // down before this event is ignored.
        if (state && state.Character)
            MountBrain.OnDismount(state.Character);
    }

    static void TrollRegistered(TrollState state)
    {
        // A troll counts toward the summon limit only once its state reports Ready.
        if (state && state.Ready)
            SummonLimit.OnSpawned(state.Data);
    }

    void OnApplicationFocus(bool focused)
    {
        // A gesture pending when the window loses focus is dropped instead of completing later.
        if (!focused)
            ResetGestures();
    }

    void Update()
    {
        // Nothing runs unless Awake finished installing.
        if (!ready)
            return;

        WolfAiClockNetwork.Tick();
        using (WolfPerf.Measure())
        {
            MountRegistry.Tick();
            MountStorage.Tick();
            MountCommands.Tick();
            MountSounds.Tick();
        }

        // On the frame mounts switch on, mount state is attached to every existing character.
        // ToArray iterates a copy, so changes to the character list during the loop do not disturb
        // enumeration.
        if (MountSettings.Enabled && !mountsWereEnabled)
        {
            foreach (Character character in Character.GetAllCharacters().ToArray())
                MountState.For(character);
        }

        mountsWereEnabled = MountSettings.Enabled;
        WolfCommands.Tick();
        WolfWhistleNetwork.Tick();
        WolfBlessingProgress.Tick();
        using (WolfPerf.Measure())
        {
            SummonLifecycle.Tick();
            RootSummons.Tick();
            TrollSummons.Tick();
            SummonPlayerCollision.Tick();
            SummonCommands.Tick();
            SummonPortals.Tick();
            SummonPresentation.Tick();
        }

        WolfHealthScaling.Tick();
        WolfMapPins.Tick();
        // Same off-to-on edge for wolves, but only characters that WolfState.IsWolf accepts get a
        // state.
        if (Settings.Enabled && !wasEnabled)
        {
            foreach (Character character in Character.GetAllCharacters().ToArray())
            {
                if (WolfState.IsWolf(character))
                    WolfState.For(character);
            }
        }

        wasEnabled = Settings.Enabled;
        Player player = Player.m_localPlayer;
        // A new or missing local player invalidates gestures that were started by the previous
        // one.
        if (gesturePlayer != player)
        {
            ResetGestures();
            gesturePlayer = player;
        }

        // When input cannot be read, gestures are reset and the method returns, so no shortcut
        // below runs this frame.
        if (!Settings.Enabled || !player || player.IsDead() || player.IsTeleporting()
            || !Application.isFocused || InputBlocked())
        {
            ResetGestures();
            return;
        }

        // Flips which summon type comes next and shows the choice centred on screen. Processing
        // continues afterwards because this path has no return.
        if (SummonSettings.Active && CompanionShortcuts.Pressed(SummonSettings.TypeKey, true)
            && CanReadEscortInput(player))
        {
            SummonSettings.NextArcher = !SummonSettings.NextArcher;
            player.Message(MessageHud.MessageType.Center,
                SummonSettings.NextArcher ? "$saga_next_archer" : "$saga_next_sword");
        }

        if (MountSettings.Enabled && CompanionShortcuts.Pressed(MountSettings.CallKey, true)
            && CanReadEscortInput(player))
            MountCommands.Request(false);

        // The block is entered when a binding went down this frame or when either gesture is still
        // pending, so a pending tap can resolve after the key is released. With shared bindings
        // one tracker drives every group; otherwise both trackers advance, and `|=` makes sure the
        // summon tracker is read even when the escort one already handled input.
        bool shared = EscortButtonsShared;
        EscortGroup pressed = PressedGroups(true, shared);
        if (pressed != EscortGroup.None || escortGesture.Pending || summonGesture.Pending)
        {
            if (CanReadEscortInput(player))
            {
                bool handled = ReadGesture(escortGesture, player,
                    shared ? EscortGroup.All : EscortGroup.Wolves, pressed);
                if (!shared)
                    handled |= ReadGesture(summonGesture, player, EscortGroup.Summons, pressed);
                // `handled` is true only when a binding for a commandable group was down this
                // frame. The other shortcuts are skipped then.
                if (handled)
                    return;
            }
            else
            {
                ResetGestures();
            }
        }

        // Status and guard shortcuts check only Update's own guards and not CanReadEscortInput, so
        // they also work in cases it rejects, such as placement mode.
        if (CompanionShortcuts.Pressed(Settings.StatusKey, true))
        {
            ReportStatus(player);
            return;
        }

        if (CompanionShortcuts.Pressed(Settings.RegroupKey, true) && CanReadEscortInput(player))
        {
            ResetGestures();
            SendGroup(player, WolfOrder.Regroup, null, EscortGroup.All);
            return;
        }

        if (CompanionShortcuts.Pressed(Settings.GuardKey, true))
        {
            ResetGestures();
            SendGroup(player, WolfOrder.GuardHere, null, EscortGroup.All);
            return;
        }

        if (CompanionShortcuts.Pressed(Settings.AttackKey, true) && CanReadEscortInput(player))
        {
            ResetGestures();
            // When no target is found, the aim hint is shown and the method ends without sending
            // anything.
            Character target = WolfCommandAim.FindTarget(player, EscortGroup.All);
            if (target)
            {
                SendGroup(player, WolfOrder.Attack, target, EscortGroup.All);
                return;
            }

            Tell("$saga_escort_aim");
        }
    }

    static bool InputBlocked()
    {
        // True when the console, chat, inventory, menu, text input, map, store, text viewer or
        // barber screen is showing, or when an IMGUI control holds keyboard focus (non-zero
        // keyboardControl).
        return Console.IsVisible()
               || (Chat.instance && (Chat.instance.IsChatDialogWindowVisible() || Chat.instance.HasFocus()))
               || InventoryGui.IsVisible()
               || Menu.IsVisible()
               || TextInput.IsVisible()
               || Minimap.IsOpen()
               || StoreGui.IsVisible()
               || (TextViewer.instance && TextViewer.instance.IsVisible())
               || PlayerCustomizaton.IsBarberGuiVisible()
               || GUIUtility.keyboardControl != 0;
    }

    internal static bool CanReadEscortInput(Player player)
    {
        // Stricter than Update's guard: it also requires a ready plugin instance and the current
        // local player, and it rejects cutscenes, placement mode, input delay, pause and the
        // free-fly camera.
        return instance && instance.ready && Settings.Enabled && player
               && player == Player.m_localPlayer
               && Application.isFocused
               && !player.IsDead()
               && !player.IsTeleporting()
               && !player.InCutscene()
               && !player.InPlaceMode()
               && !PlayerController.HasInputDelay
               && !Game.IsPaused()
               && !GameCamera.InFreeFly()
               && !InputBlocked();
    }

    /// <summary>
    /// Returns whether this group's binding was down this frame, not whether an order was sent. If
    /// the binding is down but the group has nobody to command, the gesture is reset and false is
    /// returned, so later shortcuts can still use the press.
    /// </summary>
    static bool ReadGesture(EscortCommandGesture<Character> gesture, Player player, EscortGroup group,
        EscortGroup pressed)
    {
        bool down = (pressed & group) != EscortGroup.None;
        if (!down && !gesture.Pending)
            return false;
        if (down && !CanCommandGroup(player, group))
        {
            gesture.Reset();
            return false;
        }

        // Real time ignores Time.timeScale, so the double-tap window behaves the same when the
        // game is slowed or paused.
        double now = Time.realtimeSinceStartupAsDouble;
        // A target is aimed only when this press starts a new gesture. Advance then returns the
        // resolved order together with the target remembered from the first press.
        Character aimed = down && gesture.StartsNewGestureAt(now)
            ? WolfCommandAim.FindTarget(player, group)
            : null;
        GestureOrder order = gesture.Advance(now, down, aimed, Settings.DoubleTapSeconds.Value,
            out Character target);
        // An attack is sent only if the remembered target is still valid when the gesture
        // resolves; a target that died or left range meanwhile is dropped.
        if (order == GestureOrder.Regroup)
            SendGroup(player, WolfOrder.Regroup, null, group);
        else if (order == GestureOrder.Attack && WolfCommandAim.IsValidCommandTarget(player, target, group))
            SendGroup(player, WolfOrder.Attack, target, group);
        return down;
    }

    internal static bool EscortBindingPressed(bool down)
    {
        return CompanionShortcuts.Pressed(Settings.EscortCommandKey, down);
    }

    internal static EscortGroup PressedGroups(bool down, bool shared)
    {
        // With shared bindings only the escort key matters, and it selects every group at once.
        bool escort = EscortBindingPressed(down);
        if (shared)
            return escort ? EscortGroup.All : EscortGroup.None;

        // The summon key counts only while some summon type is active.
        bool summon = CompanionShortcuts.Pressed(Settings.SummonCommandKey, down) && SummonSettings.AnyActive;
        if (!escort && !summon)
            return EscortGroup.None;

        KeyboardShortcut escortKey = Settings.EscortCommandKey.Value;
        KeyboardShortcut summonKey = Settings.SummonCommandKey.Value;
        // EscortBindings resolves which groups a press selects, given whether the two bindings
        // share a main key and whether each one has modifiers.
        return EscortBindings.Pressed(escort, summon, escortKey.MainKey == summonKey.MainKey,
            escortKey.Modifiers.Any(), summonKey.Modifiers.Any());
    }

    static bool IsFollower(WolfState state, Player player)
    {
        // Only ready wolves in Follow or Escort mode are considered. WolfPolicy then decides from
        // the player and commander ids and from whether the wolf is tamed and alive.
        if (state && state.Ready && (state.Mode == WolfMode.Follow || state.Mode == WolfMode.Escort))
            return WolfPolicy.CanIssueFollowerCommand(player.GetPlayerID(), state.CommanderId,
                state.Character.IsTamed(), !state.Character.IsDead());
        return false;
    }

    static bool IsEligibleEscort(WolfState state, Player player, float range)
    {
        // Distance is measured from the escort anchor rather than from the player transform, and
        // cubs are excluded.
        return IsFollower(state, player) && !state.IsCub
               && Vector3.Distance(WolfEscortAnchor.Position(player), state.transform.position) <= range;
    }

    static bool HasEligibleWolf(Player player)
    {
        var wolves = WolfState.All;
        for (int i = 0; i < wolves.Count; i++)
        {
            // The larger of the two ranges is used, so a wolf within reach of any order counts.
            // For example, a command range of 20 and an attack range of 35 give 35.
            if (IsEligibleEscort(wolves[i], player, Mathf.Max(Settings.CommandRange, Settings.AttackCommandRange)))
                return true;
        }

        return false;
    }

    internal static bool HasEligibleEscort(Player player)
    {
        return HasEligibleWolf(player) || SummonCommands.HasEligible(player);
    }

    internal static bool ShouldHandleEscortGesture(Player player)
    {
        return player && (WolfEscortAnchor.SupportingMount(player) || HasEligibleEscort(player));
    }

    internal static bool CanCommandGroup(Player player, EscortGroup group)
    {
        // For All, a supporting mount or any eligible wolf or summon is enough.
        if (group == EscortGroup.All)
            return ShouldHandleEscortGesture(player);
        if (!player || (group == EscortGroup.Summons && !SummonSettings.AnyActive))
            return false;
        // A supporting mount makes any remaining group commandable, including Summons while a
        // summon type is active.
        if (WolfEscortAnchor.SupportingMount(player))
            return true;
        return group == EscortGroup.Wolves ? HasEligibleWolf(player) : SummonCommands.HasEligible(player);
    }

    static void SendGroup(Player player, WolfOrder order, Character target = null,
        EscortGroup group = EscortGroup.All)
    {
        int wolvesRequested = 0;
        int summonsRequested = 0;
        // One feedback object is shared by every recipient of an attack or regroup; other orders
        // carry none.
        WolfCommands.GroupFeedback feedback = order == WolfOrder.Attack || order == WolfOrder.Regroup
            ? new WolfCommands.GroupFeedback(player, order)
            : null;
        // Wolves are not sent to attack a practice dummy, but summons still receive that order.
        if ((group & EscortGroup.Wolves) != EscortGroup.None
            && (order != WolfOrder.Attack || !WolfCommandAim.IsPracticeDummy(target)))
        {
            // Each wolf is checked against the range for this particular order and counted only if
            // Request accepts it.
            foreach (WolfState state in WolfState.All.ToArray())
            {
                if (IsEligibleEscort(state, player, WolfCommands.RecipientRange(order))
                    && WolfCommands.Request(state, order, player, target, feedback, false))
                    wolvesRequested++;
            }
        }

        if ((group & EscortGroup.Summons) != EscortGroup.None)
            summonsRequested = SummonCommands.SendGroup(player, order, target, feedback);

        int requested = wolvesRequested + summonsRequested;
        // When there is no target, the log records ZDOID.None.
        ZDOID targetId = target ? target.GetZDOID() : ZDOID.None;
        // Invariant formatting keeps decimal separators fixed whatever the system culture.
        Log.LogInfo(FormattableString.Invariant(
                        $"TORVITOR_COMMAND_REQUEST order={order} group={group} actor={player.GetPlayerID()} requested={requested} wolvesRequested={wolvesRequested} summonsRequested={summonsRequested} target={targetId} recipientLimit={WolfCommands.RecipientRange(order):0.##}m targetLimit={Settings.AttackCommandRange:0.##}m loadedOnly=true")
                    + WolfEscortAnchor.Diagnostic(player));
        // With 2 wolves and 1 summon, `requested` is 3 and the count message receives "3". A count
        // of 1 uses the single message and 0 the none message.
        if (requested > 1)
        {
            Tell(Localization.instance.Localize("$saga_escort_sent_many", requested.ToString()));
            return;
        }

        Tell(requested == 0 ? "$saga_escort_none" : "$saga_escort_sent_one");
    }

    internal static void Tell(string text)
    {
        // Does nothing without a local player and prefixes every message with the plugin name.
        if (Player.m_localPlayer)
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "SagaCompanions: " + text);
    }

    /// <summary>
    /// Writes bindings and each subsystem's diagnostics to the log, then one line per ready wolf.
    /// The summary counts are exclusive: a cub is counted only as a cub, a follower only as
    /// following, and a wolf in neither set is counted as stationed only if its mode is stationed.
    /// </summary>
    static void ReportStatus(Player player)
    {
        Log.LogInfo(string.Format(
            "SAGACOMPANIONS_COMMAND_BINDINGS wolves={0} summons={1} shared={2} huntDeerHare={3}",
            Settings.EscortCommandKey.Value, Settings.SummonCommandKey.Value, EscortButtonsShared,
            Settings.HuntDeer));
        WolfWhistleNetwork.LogDiagnostics();
        MountCommands.LogDiagnostics();
        WolfMapPins.LogDiagnostics();
        WolfHealthScaling.LogDiagnostics();
        TamedArmor.LogDiagnostics();
        MountStamina.LogDiagnostics();
        MountStorage.LogDiagnostics();
        TamedRegeneration.LogDiagnostics();
        SummonLifecycle.LogDiagnostics();
        SummonPortals.LogDiagnostics();
        SummonBrain.LogDiagnostics();
        SummonPlayerCollision.LogDiagnostics();
        SummonPresentation.LogDiagnostics();
        RootSummons.LogDiagnostics();
        TrollSummons.LogDiagnostics();
        int following = 0;
        int stationed = 0;
        int cubs = 0;
        foreach (WolfState state in WolfState.All.ToArray())
        {
            if (!state || !state.Ready)
                continue;

            if (state.IsCub)
                cubs++;
            else if (IsFollower(state, player))
                following++;
            else if (WolfPolicy.IsStationed(state.Mode))
                stationed++;

            WolfBrain brain = state.GetComponent<WolfBrain>();
            // A cub's activity is replaced with a fixed label unless its brain activity contains a
            // fixed word in either of the two checked forms. Other wolves show their brain
            // activity, or a fallback when they have no brain.
            string activity = state.IsCub
                              && (!brain || (!brain.Activity.Contains("peligro") && !brain.Activity.StartsWith("Peligro")))
                ? "Cría sin puesto"
                : brain ? brain.Activity : "Sin actividad registrada";
            string home = state.IsCub ? "unassigned" : state.Home.ToString();
            BaseAI ai = state.Character.GetBaseAI();
            CapsuleCollider capsule = state.Character.GetComponent<CapsuleCollider>();
            // Collider details are logged when a CapsuleCollider exists and are written as
            // "unknown" otherwise.
            string capsuleText = capsule
                ? string.Format("axis:{0},height:{1},radius:{2},center:{3},scale:{4}",
                    capsule.direction, capsule.height, capsule.radius, capsule.center,
                    capsule.transform.lossyScale)
                : "unknown";
            string name = state.Data.GetString(ZDOVars.s_tamedName, string.Empty);
            Log.LogInfo(string.Format(
                "TORVITOR_STATE id={0} name={1} mode={2} activity={3} cub={4} localAuthority={5} ownerPeer={6} commander={7} home={8} position={9} ai={10} agent={11} capsule={12}{13}",
                state.Character.GetZDOID(),
                name,
                state.Mode,
                activity,
                state.IsCub,
                state.IsOwner,
                state.Data.GetOwner(),
                state.CommanderId,
                home,
                state.transform.position,
                ai?.GetType().Name,
                ai == null ? (Pathfinding.AgentType?)null : ai.m_pathAgentType,
                capsuleText,
                brain?.EscortDiagnostic));
        }

        Tell(Localization.instance.Localize("$saga_diag_saved",
            following.ToString(), stationed.ToString(), cubs.ToString()));
    }

    void OnGUI()
    {
        // The panel is hidden whenever the plugin is not ready or is disabled, the panel setting
        // is off, there is no local player, or a UI is taking input.
        if (!ready || !Settings.Enabled || !Settings.ShowPanel || !Player.m_localPlayer || InputBlocked())
            return;

        // Unity may call OnGUI several times per frame, and the follower count is recomputed on
        // every call.
        int followers = WolfState.All.Count(state => IsFollower(state, Player.m_localPlayer));
        GUI.Box(new Rect(20f, 300f, 350f, 60f),
            string.Format("{0} · seguidores: {1}\n{2}: un toque ataca · dos toques llaman",
                PluginName, followers, Settings.EscortCommandKey.Value));
    }
}
