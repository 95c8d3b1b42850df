/*
 * Tests the plug-in's settings end to end through its BepInEx ConfigFile. It covers the written
 * file layout, run-time changes and their reload after a restart, the upgrade of files left by
 * older releases, the host's authority over shared rules through Jotunn's synchronization, the
 * English and Spanish text of every token, and how chords on one key decide which binding fires.
 * SettingsTest is the shared base: Entry finds a setting or fails by naming it, Restart rewrites
 * the file and starts a new world that the test must stop itself, Chord holds modifiers around one
 * press, and Count tallies log lines.
 */
using System.Collections;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using TorviTor.Host;
using UnityEngine;
using Xunit;

namespace TorviTor.Tests.Plugin;

/// <summary>Reads and sets the plug-in's settings through its config file object, restarts it on a
/// config file written beforehand, and presses key chords.</summary>
public abstract class SettingsTest : WorldTest
{
    protected ConfigFile Config => World.Plugin.Config;

    /// <summary>
    /// Fails with the message section.key when the setting is not bound, so a missing setting shows
    /// by name; pass a config to look in a restarted world's file rather than the current one.
    /// </summary>
    protected ConfigEntry<T> Entry<T>(string section, string key, ConfigFile config = null)
    {
        Assert.True((config ?? Config).TryGetEntry(section, key, out ConfigEntry<T> entry), section + "." + key);
        return entry;
    }

    /// <summary>Stops the plug-in, writes the config file as an older version left it, and starts again.</summary>
    protected StandInWorld Restart(params string[] lines)
    {
        // Only the current World is stopped here; the returned world is new, so each caller stops
        // it before the next restart. Stopping first means the new start reads exactly these
        // lines.
        World.Stop();
        // Lines are joined with newlines and end with one, so the last line reads like the others.
        File.WriteAllText(ConfigFile, string.Join("\n", lines) + "\n");
        // The game root is three levels above the config file: for root/BepInEx/config/name.cfg,
        // the three .. steps climb to config, then BepInEx, then root.
        return StandInWorld.Start(Path.GetFullPath(Path.Combine(ConfigFile, "..", "..", "..")));
    }

    protected void Chord(KeyCode key, params KeyCode[] modifiers)
    {
        // Modifiers are held only around the press and released after it, so the next Chord starts
        // with no key held.
        foreach (var modifier in modifiers) Input.SetKey(modifier, true);
        World.Press(key);
        foreach (var modifier in modifiers) Input.SetKey(modifier, false);
    }

    /// <summary>
    /// Counts by substring, so a short marker also counts longer log lines that contain it.
    /// </summary>
    protected int Count(string marker) => Log.Count(line => line.Contains(marker));
}

public class SettingsFileTests : SettingsTest
{
    [Fact]
    public void FileHoldsEverySettingWithDefaultAndDescriptionTakesRunTimeChangesAndReadsThemBack()
    {
        string text = File.ReadAllText(ConfigFile);
        Assert.StartsWith("## Settings file was created by plugin SagaCompanions v1.1.4", text);
        // More than 100 entries guards against a file that bound only some of the settings.
        Assert.True(Config.Count() > 100);
        // Each entry's block is cut out of its section's text up to the next "\n[" and split on
        // blank lines; Single fails when the key has no block or appears in two.
        foreach (var (definition, entry) in Config)
        {
            // Each entry's block in its section: description, type, default (and range), then the value.
            var block = text.Split("\n[" + definition.Section + "]\n")[1].Split("\n[")[0].Split("\n\n")
                .Single(lines => lines.Contains("\n" + definition.Key + " = ")).Trim();
            // Only the description's first line is checked, written with a "## " prefix.
            Assert.StartsWith("## " + entry.Description.Description.Split('\n')[0], block);
            // The default is rendered with BepInEx's own TOML converter, so defaults of any type
            // are compared in the file's spelling.
            Assert.Contains("\n# Default value: " + TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType) + "\n", block);
        }

        Entry<KeyboardShortcut>("Teclas locales", "Status").Value = new KeyboardShortcut(KeyCode.F5);
        Chord(KeyCode.I, KeyCode.LeftAlt);
        Chord(KeyCode.F5);
        Assert.Equal(1, Count("SAGACOMPANIONS_COMMAND_BINDINGS"));
        Assert.Contains("\nStatus = F5\n", File.ReadAllText(ConfigFile));

        // The replacement relies on the file holding CommandRange at 120, or the range would not
        // read 90 after the restart. The F5 binding surviving the restart raises the count to 2.
        var world = Restart(File.ReadAllText(ConfigFile).Replace("\nCommandRange = 120\n", "\nCommandRange = 90\n"));
        Assert.Equal(90f, Settings.CommandRange);
        Chord(KeyCode.F5);
        Assert.Equal(2, Count("SAGACOMPANIONS_COMMAND_BINDINGS"));
        world.Stop();
    }
}

public class SettingsMigrationTests : SettingsTest
{
    /// <summary>
    /// Reads a float setting from the given file, since migrated values live in the restarted
    /// world's config.
    /// </summary>
    private float Value(ConfigFile config, string section, string key) => Entry<float>(section, key, config).Value;

    [Fact]
    public void AnOlderFileMovesValuesStillAtOldDefaultsAndKeepsTheUsersOwn()
    {
        // Values left at an older default move to the current one, while the user's own values
        // stay. Combat regeneration 0.15 becomes 0.35 and wolf armour 50 becomes 75. Lox armour 25
        // and the out-of-combat rate 0.5 are kept.
        var world = Restart("## Settings file was created by plugin TorviTor v0.4.6",
            "[Regeneracion]", "InCombatPercentPerSecond = 0.15", "OutOfCombatPercentPerSecond = 0.5",
            "[Defensa]", "WolfArmorCap = 50", "LoxArmorCap = 25",
            "[Ordenes]", "CommandRange = 60",
            "[Invocaciones]", "StuckSeconds = 4", "RescueCooldown = 6",
            "[Monturas]", "RidingRegenBonusAt100 = 30",
            "[Rescate]", "StuckSeconds = 25", "GraceAfterOrderSeconds = 25", "CooldownSeconds = 40",
            "[Guardia]", "GuardRadius = 15", "PatrolRadius = 4", "PatrolInterval = 8",
            "[Combate]", "DetectionRadius = 30", "ChaseRadius = 50",
            "[Escolta]", "FormationRadius = 3",
            "[Teclas locales]", "Regroup = R + LeftAlt", "GuardHere = G + LeftAlt", "Attack = T + LeftControl");
        // In the lists below, CommandRange 60 becomes 120, the summons' StuckSeconds 4 becomes 3
        // while RescueCooldown 6 stays, and the riding bonus 30 becomes 50. Escort rescue 25 s
        // becomes 10, grace 25 becomes 5, patrol radius 4 becomes 10 and interval 8 becomes 30,
        // while cooldown 40 and chase 50 stay.
        var config = world.Plugin.Config;
        // ConfigurationUpgrade's steps: 0.9.2, 0.9.4, 1.0.1, 1.0.5.
        Assert.Equal([0.35f, 0.5f, 75f, 25f, 120f, 3f, 6f, 50f],
            [Settings.RegenCombatPercent, Settings.RegenQuietPercent, Value(config, "Defensa", "WolfArmorCap"), Value(config, "Defensa", "LoxArmorCap"),
             Settings.CommandRange, Value(config, "Invocaciones", "StuckSeconds"), Value(config, "Invocaciones", "RescueCooldown"),
             Value(config, "Monturas", "RidingRegenBonusAt100")]);
        // Settings' own checks of the older text: escort rescue, legacy patrol, combat ranges, keys.
        Assert.Equal([10f, 5f, 40f, 20f, 10f, 30f, 35f, 50f, 80f, 50f, 5f],
            [Settings.RescueDelay, Settings.RescueGrace, Settings.RescueCooldown, Settings.GuardRadius, Settings.PatrolRadius,
             Settings.PatrolInterval, Settings.DetectionRadius, Settings.ChaseRadius, Settings.GuardChaseRadius,
             Settings.EscortLeashRadius, Value(config, "Escolta", "FormationRadius")]);
        // Regroup and GuardHere on their older Alt chords are cleared to no key, while Attack on
        // Control+T is kept.
        Assert.Equal(KeyboardShortcut.Empty, Entry<KeyboardShortcut>("Teclas locales", "Regroup", config).Value);
        Assert.Equal(KeyboardShortcut.Empty, Entry<KeyboardShortcut>("Teclas locales", "GuardHere", config).Value);
        Assert.Equal(new KeyboardShortcut(KeyCode.T, KeyCode.LeftControl), Entry<KeyboardShortcut>("Teclas locales", "Attack", config).Value);
        // Each step logs its own counter; 0.9.2 reports 2 and the others 1.
        Assert.True(Logged("SAGACOMPANIONS_CONFIG upgraded092=2") && Logged("upgraded094=1") && Logged("upgraded101=1") && Logged("upgraded105=1"));
        // The moved values are saved back to the file, not only held in memory.
        Assert.Contains("\nCommandRange = 120\n", File.ReadAllText(ConfigFile));
        world.Stop();
    }

    [Fact]
    public void OnlyStepsNewerThanTheFileRunAndAFileWithoutAReadableHeaderIsLeftAlone()
    {
        // Older text shared by every restart below: a range and a riding bonus that differ from
        // the current values, and an escort key but no summon key.
        string[] old = ["[Ordenes]", "CommandRange = 60", "[Monturas]", "RidingRegenBonusAt100 = 30",
                        "[Teclas locales]", "EscortCommand = Mouse3 + LeftShift"];
        // From v1.0.4 only the 1.0.5 step runs, so CommandRange stays 60 while the riding bonus 30
        // becomes 50.
        var world = Restart(["## Settings file was created by plugin SagaCompanions v1.0.4", .. old]);
        Assert.Equal(60f, Settings.CommandRange);
        Assert.Equal(50f, Value(world.Plugin.Config, "Monturas", "RidingRegenBonusAt100"));
        // A file that knew the wolves' command key but not the summons' gives them the same key.
        Assert.Equal(new KeyboardShortcut(KeyCode.Mouse3, KeyCode.LeftShift), Entry<KeyboardShortcut>("Teclas locales", "SummonCommand", world.Plugin.Config).Value);

        // A two-part version and an empty first line are both unreadable headers, so nothing moves
        // and the bonus stays 30.
        foreach (var header in new[] { "## Settings file was created by plugin SagaCompanions v1.0", "" })
        {
            // Restart stops only the test's first world, so the world it returned must be stopped
            // here before the next one starts.
            world.Stop();
            world = Restart([header, .. old]);
            Assert.Equal(60f, Settings.CommandRange);
            Assert.Equal(30f, Value(world.Plugin.Config, "Monturas", "RidingRegenBonusAt100"));
        }
        // The 0.9.4 step never ran in any of the three starts.
        Assert.False(Logged("upgraded094"));
        world.Stop();
    }
}

public class SettingsAuthorityTests : SettingsTest
{
    /// <summary>Another plug-in with a rule the host synchronizes (its manager attributes say admin-only).</summary>
    [BepInPlugin("test.other", "Other", "1.0.0")]
    public class OtherPlugin : BaseUnityPlugin
    {
        public sealed class ConfigurationManagerAttributes { public bool IsAdminOnly = true; }
        public ConfigEntry<int> Limit;
        private void Awake() => Limit = Config.Bind("Rules", "Limit", 3, new ConfigDescription("A limit.", null, new ConfigurationManagerAttributes()));
    }

    /// <summary>Jotunn's configuration packet: initial flag, count, then file, section, key, value per record.</summary>
    private static ZPackage Packet(params string[] records)
    {
        // The writer is disposed before ToArray so everything it buffered is in the stream;
        // BinaryWriter writes each string with its length in front.
        var bytes = new MemoryStream();
        using (var writer = new BinaryWriter(bytes))
        {
            writer.Write(false);
            // The record count is the number of strings divided by four, so callers must pass
            // whole groups of file, section, key and value.
            writer.Write(records.Length / 4);
            foreach (var text in records) writer.Write(text);
        }
        return new ZPackage(bytes.ToArray());
    }

    /// <summary>
    /// Steps the coroutine to its end at once; nothing it yields is waited on.
    /// </summary>
    private static void Run(IEnumerator coroutine) { while (coroutine.MoveNext()) { } }

    /// <summary>
    /// The file name that the plug-in's own records carry in a packet.
    /// </summary>
    private const string Own = "local.valheim.torvitor.cfg";

    /// <summary>
    /// Finds the entry's attributes by type name, so a class of that name from any assembly
    /// matches; Single fails if an entry has none or two.
    /// </summary>
    private static object Attributes(ConfigEntryBase entry) => entry.Description.Tags.Single(tag => tag.GetType().Name == "ConfigurationManagerAttributes");
    private static T Attribute<T>(ConfigEntryBase entry, string name) => (T)Traverse.Create(Attributes(entry)).Field(name).GetValue();
    /// <summary>
    /// IsUnlocked is read here and set in Unlock through reflection, so the tests see how the lock
    /// rule answers a request.
    /// </summary>
    private static bool Unlocked(ConfigEntryBase entry) => Traverse.Create(Attributes(entry)).Property<bool>("IsUnlocked").Value;
    private static void Unlock(ConfigEntryBase entry) => AccessTools.PropertySetter(Attributes(entry).GetType(), "IsUnlocked").Invoke(Attributes(entry), [true]);

    [Fact]
    public void HostRulesAreTakenClientProposalsLoseThePluginsRecordsAndEverySettingIsPresented()
    {
        var other = World.Loader.AddComponent<OtherPlugin>();
        var sync = SynchronizationManager.Instance;
        // From the host, the shared CommandRange of 150 is taken, while the personal map setting
        // sent as false stays true.
        Run(sync.ConfigRPC_OnClientReceive(ZNet.GetUID(), Packet(Own, "Ordenes", "CommandRange", "150", Own, "Mapa local", "ShowTamedWolves", "false")));
        Assert.Equal(150f, Settings.CommandRange);
        Assert.True(Entry<bool>("Mapa local", "ShowTamedWolves").Value);

        // From client 99, the plug-in's range of 200 is dropped but the other plug-in's admin-only
        // limit of 7 is applied, so one packet can be partly taken.
        Run(sync.ConfigRPC_OnServerReceive(99L, Packet(Own, "Ordenes", "CommandRange", "200", "test.other.cfg", "Rules", "Limit", "7")));
        Assert.Equal(150f, Settings.CommandRange);
        Assert.Equal(7, other.Limit.Value);
        // A proposal holding only the plug-in's record is dropped as well, and raw bytes not built
        // by Packet are refused and logged as malformed; the range stays 150 throughout.
        Run(sync.ConfigRPC_OnServerReceive(99L, Packet(Own, "Ordenes", "CommandRange", "200")));
        Run(sync.ConfigRPC_OnServerReceive(99L, new ZPackage([0, 1, 0, 0, 0, 200])));
        Assert.Equal(150f, Settings.CommandRange);
        Assert.True(Logged("SAGACOMPANIONS_CONFIG rejected malformed configuration proposal"));

        // Every entry must sit in one of these nine display categories and carry a display name
        // and an order.
        string[] categories = ["General", "Animales domesticados", "Lobos", "Invocaciones", "Monturas", "Mejoras de progresión", "Mapa", "Comandos", "Interfaz y Audio"];
        foreach (var (definition, entry) in Config)
        {
            Assert.True(categories.Contains(Attribute<string>(entry, "Category")), definition.ToString());
            Assert.NotNull(Attribute<string>(entry, "DispName"));
            Assert.NotNull(Attribute<int?>(entry, "Order"));
        }
    }

    [Fact]
    public void OnAConnectedClientHostRulesStayLockedUntilTheSessionEnds()
    {
        // CommandRange is a host rule and ShowTamedWolves a personal setting; on the host both
        // start unlocked.
        var (rule, personal) = (Entry<float>("Ordenes", "CommandRange"), Entry<bool>("Mapa local", "ShowTamedWolves"));
        Assert.True(Unlocked(rule) && Unlocked(personal));
        // Clearing m_isServer turns this session into a connected client.
        AccessTools.Field(typeof(ZNet), "m_isServer").SetValue(ZNet.instance, false);
        // An unlock is tried on both: the rule refuses and reads as read-only, while the personal
        // setting unlocks.
        Unlock(rule);
        Unlock(personal);
        Assert.False(Unlocked(rule));
        Assert.True(Attribute<bool?>(rule, "ReadOnly"));
        Assert.True(Unlocked(personal));

        // Shutting down ends the session, which lifts both the lock and the read-only flag.
        ZNet.instance.Shutdown();
        Assert.True(Unlocked(rule));
        Assert.False(Attribute<bool?>(rule, "ReadOnly"));
    }
}

public class SettingsTextTests : SettingsTest, IDisposable
{
    /// <summary>
    /// Because the class names IDisposable itself, this is the method the interface calls; it puts
    /// the language back to English, after the test switched to Spanish, before the base cleanup
    /// runs.
    /// </summary>
    public new void Dispose()
    {
        Localization.instance.SetupLanguage("English");
        base.Dispose();
    }

    /// <summary>Every $saga_ token the plug-in's code names (its string literals).</summary>
    private static string[] Tokens()
    {
        // Tokens come from the user-string heap of the plug-in's assembly file, which holds every
        // string literal in its code.
        using var pe = new PEReader(File.OpenRead(typeof(WolfPlugin).Assembly.Location));
        var metadata = pe.GetMetadataReader();
        var tokens = new SortedSet<string>();
        // The heap is walked from handle 1, the first entry after the empty one, up to the nil
        // handle; one literal may hold several tokens, and the sorted set keeps each only once.
        for (var handle = MetadataTokens.UserStringHandle(1); !handle.IsNil; handle = metadata.GetNextHandle(handle))
            foreach (Match match in Regex.Matches(metadata.GetUserString(handle), @"\$saga_[a-z0-9_]+")) tokens.Add(match.Value);
        return tokens.ToArray();
    }

    [Fact]
    public void EveryTokenReadsInEnglishAndSpanishWithItsArgumentsFilledIn()
    {
        var tokens = Tokens();
        // More than 80 guards against a scan that found few or no literals.
        Assert.True(tokens.Length > 80);
        // The English texts are kept per token so they can be compared after the switch to
        // Spanish.
        var english = tokens.ToDictionary(token => token, token => Localization.instance.Localize(token));
        Assert.Equal("Your followers: 2. Guardians: 1. Pups: 3. Reading saved to the log.", Localization.instance.Localize("$saga_diag_saved", "2", "1", "3"));
        Localization.instance.SetupLanguage("Spanish");
        foreach (var token in tokens)
        {
            string spanish = Localization.instance.Localize(token);
            // A token with no text would show its key in brackets. None may do so in either
            // language, and every Spanish text must differ from its English one.
            Assert.DoesNotContain("[saga_", english[token] + spanish);
            Assert.NotEqual(english[token], spanish);
        }
        Assert.Equal("Orden enviada a 4 escoltas.", Localization.instance.Localize("$saga_escort_sent_many", "4"));

        World.SpawnTamed("Wolf", new Vector3(0, 0, 9));
        World.Frames(5);
        Chord(KeyCode.I, KeyCode.LeftAlt);
        Assert.Contains("SagaCompanions: Seguidores propios: 0. Guardianes: 1. Crías: 0. Lectura guardada en el registro.", Messages);
    }
}

public class SettingsChordTests : SettingsTest
{
    /// <summary>
    /// Replaces the whole shortcut for the named key under Teclas locales.
    /// </summary>
    private void Bind(string key, KeyCode main, params KeyCode[] modifiers) =>
        Entry<KeyboardShortcut>("Teclas locales", key).Value = new KeyboardShortcut(main, modifiers);

    [Fact]
    public void BindingsOnOneKeyFireOnlyTheOneWhoseModifiersAreHeld()
    {
        Bind("Regroup", KeyCode.I, KeyCode.LeftControl);
        Chord(KeyCode.I, KeyCode.LeftControl);
        Assert.Equal((0, 1), (Count("SAGACOMPANIONS_COMMAND_BINDINGS"), Count("TORVITOR_COMMAND_REQUEST order=Regroup")));
        Chord(KeyCode.I, KeyCode.LeftAlt);
        Assert.Equal((1, 1), (Count("SAGACOMPANIONS_COMMAND_BINDINGS"), Count("TORVITOR_COMMAND_REQUEST order=Regroup")));
        // Two chords of equal size both held: neither fires; a chord holding more keys wins outright.
        Chord(KeyCode.I, KeyCode.LeftAlt, KeyCode.LeftControl);
        Assert.Equal((1, 1), (Count("SAGACOMPANIONS_COMMAND_BINDINGS"), Count("TORVITOR_COMMAND_REQUEST order=Regroup")));
        Bind("GuardHere", KeyCode.I, KeyCode.LeftAlt, KeyCode.LeftControl);
        Chord(KeyCode.I, KeyCode.LeftAlt, KeyCode.LeftControl);
        Assert.Equal((1, 1, 1), (Count("SAGACOMPANIONS_COMMAND_BINDINGS"), Count("order=Regroup"), Count("TORVITOR_COMMAND_REQUEST order=GuardHere")));

        // Wolves on the middle button, summons on Shift + middle button: a double tap calls only one group.
        // The wolf is called before the skeleton rises, which could stand in the player's view.
        World.SpawnTamed("Wolf", new Vector3(0, 0, 2));
        World.Frames(10);
        World.Press(KeyCode.E);
        // A friendly skeleton is raised through SpawnAbility with no delay and the player as
        // caster.
        var skeleton = ZNetScene.instance.GetPrefab("Skeleton_Friendly");
        var spawner = new GameObject("staff_skeleton_spawn").AddComponent<SpawnAbility>();
        spawner.m_spawnPrefab = [skeleton];
        spawner.m_spawnDelay = 0f;
        spawner.Setup(Player, Vector3.zero, 0f, null, null, null);
        World.Frames(10);
        // With summons on Shift+Mouse2, two taps give a Regroup for the summon group only and none
        // for wolves.
        Bind("SummonCommand", KeyCode.Mouse2, KeyCode.LeftShift);
        Chord(KeyCode.Mouse2, KeyCode.LeftShift);
        Chord(KeyCode.Mouse2, KeyCode.LeftShift);
        Assert.True(Logged("order=Regroup group=Summon actor=1 requested=1 wolvesRequested=0 summonsRequested=1"));
        // After 30 frames, two taps on the plain middle button send a Regroup that reaches the
        // wolf alone.
        World.Frames(30);
        World.Press(KeyCode.Mouse2);
        World.Press(KeyCode.Mouse2);
        Assert.True(Logged("order=Regroup group=Forward actor=1 requested=1 wolvesRequested=1 summonsRequested=0"));
    }
}
