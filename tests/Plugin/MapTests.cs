/*
 * Tests the map pins for the player's companions: tamed wolves and cubs, a lox registered by
 * riding it, and staff summons. Each gets an icon that follows it, settings hide pins, show names
 * and scale icons, and the status key logs them all. MapTest creates each companion the way play
 * does and changes settings through the plug-in's config entries, letting 30 frames pass before
 * the pin list of Minimap.instance is read.
 */
using BepInEx.Configuration;
using HarmonyLib;
using TorviTor.Host;
using UnityEngine;
using Xunit;

namespace TorviTor.Tests.Plugin;

/// <summary>The companions the map tracks: tamed wolves and cubs, a ridden (so registered) lox, and a
/// skeleton and a spirit called by their staffs' spawn abilities.</summary>
public abstract class MapTest : WorldTest, IDisposable
{
    /// <summary>
    /// Pins are told apart by their icon sprite's name. Icons() sorts these names, so expected
    /// lists put both summons first and the cub right after the wolf, whose name it extends.
    /// </summary>
    protected const string WolfIcon = "TorviTor tamed wolf", CubIcon = "TorviTor tamed wolf cub", LoxIcon = "TorviTor registered lox",
        SkeletonIcon = "SagaCompanions summoned skeleton", SpiritIcon = "SagaCompanions summoned animal spirit";

    /// <summary>
    /// MapTest lists IDisposable again, so the interface call lands on this method. It runs the
    /// base cleanup, then resets the static mouse position that the label test moves.
    /// </summary>
    public new void Dispose()
    {
        base.Dispose();
        Input.mousePosition = Vector3.zero;
    }

    protected static Minimap Map => Minimap.instance;
    protected static string Icon(Minimap.PinData pin) => pin.m_icon ? pin.m_icon.name : null;
    protected static string[] Icons() => Map.m_pins.Select(Icon).Order().ToArray();
    /// <summary>
    /// Single fails the test when no pin or several pins match, so a doubled pin for one companion
    /// shows up here.
    /// </summary>
    protected static Minimap.PinData Pin(string iconOrName) => Map.m_pins.Single(pin => Icon(pin) == iconOrName || pin.m_name == iconOrName);

    protected void Set<T>(string key, T value, string section = "Mapa local")
    {
        Assert.True(World.Plugin.Config.TryGetEntry(section, key, out ConfigEntry<T> entry));
        entry.Value = value;
        World.Frames(30);
    }

    protected Character Tamed(string prefab, Vector3 position, string name)
    {
        var creature = World.SpawnTamed(prefab, position);
        creature.GetComponent<Tameable>().SetText(name);
        return creature;
    }

    /// <summary>A saddled lox the player has ridden, so it is registered to him.</summary>
    protected Character RiddenLox()
    {
        var lox = World.SpawnTamed("Lox", new Vector3(4, 0, -4));
        // The saddle comes through the network call, and then the player uses its seat; that ride
        // is what registers the lox for the map.
        lox.GetComponent<ZNetView>().InvokeRPC("AddSaddle");
        World.Frames(2);
        lox.GetComponent<Tameable>().m_saddle.Interact(Player, false, false);
        World.Frames(30);
        return lox;
    }

    /// <summary>What a staff's projectile does: the spawn ability set up by its caster.</summary>
    protected Character Summon(string ability, string prefab)
    {
        // The spawn ability gets the player as caster and no delay, as a staff's projectile would.
        // The newest character whose name starts with the prefab is taken as the summon.
        var spawner = new GameObject(ability).AddComponent<SpawnAbility>();
        spawner.m_spawnPrefab = [ZNetScene.instance.GetPrefab(prefab)];
        spawner.m_spawnDelay = 0f;
        spawner.Setup(Player, Vector3.zero, 0f, null, null, null);
        World.Frames(3);
        return Character.GetAllCharacters().Last(c => c.name.StartsWith(prefab));
    }
}

public class MapPinTests : MapTest
{
    [Fact]
    public void EachCompanionGetsItsIconAtItsPlaceFollowsItAndLeavesWhenGoneOrHidden()
    {
        var wolf = World.SpawnTamed("Wolf", new Vector3(9, 0, 9));
        var cub = World.SpawnTamed("Wolf_cub", new Vector3(-9, 0, 9));
        var skeleton = Summon("staff_skeleton_spawn", "Skeleton_Friendly");
        var spirit = Summon("staff_SpiritCaller_spawn", "Wolf_spiritcaller");
        var lox = RiddenLox();
        // All five companions get a pin of their own, each within 4 m of its creature.
        Assert.Equal([SpiritIcon, SkeletonIcon, LoxIcon, WolfIcon, CubIcon], Icons());
        foreach (var (icon, companion) in new[] { (WolfIcon, wolf), (CubIcon, cub), (LoxIcon, lox), (SkeletonIcon, skeleton), (SpiritIcon, spirit) })
            Assert.InRange(Vector3.Distance(Pin(icon).m_pos, companion.transform.position), 0f, 4f);

        wolf.transform.position = new Vector3(60, 0, -40);
        World.Frames(30);
        // The guard wolf heads home at once; its pin has followed it there.
        Assert.InRange(Vector3.Distance(Pin(WolfIcon).m_pos, new Vector3(60, 0, -40)), 0f, 8f);
        ZNetScene.instance.Destroy(cub.gameObject);
        World.Frames(30);
        Assert.DoesNotContain(CubIcon, Icons());

        // Each switch drops only its own group: first the wolves and cubs together, then the lox,
        // then the summons, which empties the list.
        Set("ShowTamedWolves", false);
        Assert.Equal([SpiritIcon, SkeletonIcon, LoxIcon], Icons());
        Set("ShowRegisteredMounts", false);
        Assert.Equal([SpiritIcon, SkeletonIcon], Icons());
        Set("ShowSummons", false);
        Assert.Empty(Map.m_pins);
        Assert.Empty(Errors);
    }
}

public class MapLabelTests : MapTest
{
    /// <summary>
    /// A pin counts as named only when its name label exists and is active.
    /// </summary>
    private static bool Named(Minimap.PinData pin) => pin.m_NamePinData?.PinNameGameObject.activeSelf == true;

    [Fact]
    public void NamesShowZoomedInWhenTheirSettingIsOnElseOnlyUnderTheMouseAndIconsFollowTheirScale()
    {
        Map.m_mode = Minimap.MapMode.Large;
        Tamed("Wolf", new Vector3(9, 0, 9), "Fenrir");
        Tamed("Wolf", new Vector3(-9, 0, 9), "Skoll");
        RiddenLox();
        Summon("staff_skeleton_spawn", "Skeleton_Friendly");
        World.Frames(30);
        var (fenrir, skoll, lox, skeleton) = (Pin("Fenrir"), Pin("Skoll"), Pin(LoxIcon), Pin(SkeletonIcon));
        // Default widths on a 48 base are 38.4 for wolves and mounts (scale 0.8) and 31.2 for
        // summons (scale 0.65), checked to three decimals.
        Assert.Equal(48f * 0.8f, fenrir.m_uiElement.rect.width, 3);
        Assert.Equal(48f * 0.8f, lox.m_uiElement.rect.width, 3);
        Assert.Equal(48f * 0.65f, skeleton.m_uiElement.rect.width, 3);

        Input.mousePosition = fenrir.m_uiElement.position;
        World.Frames(1);
        Assert.True(Named(fenrir));
        Assert.False(Named(skoll) || Named(lox) || Named(skeleton));
        // The mouse goes far off the map so that only the settings decide which names show. At
        // zoom 1 every name is hidden again.
        Input.mousePosition = new Vector3(5000, 5000, 0);
        Set("ShowWolfNames", true);
        Assert.True(Named(fenrir) && Named(skoll));
        Assert.False(Named(lox) || Named(skeleton));
        Set("ShowMountNames", true);
        Set("ShowSummonNames", true);
        Assert.True(Named(lox) && Named(skeleton));
        Map.m_largeZoom = 1f;
        World.Frames(1);
        Assert.False(Named(fenrir) || Named(skoll) || Named(lox) || Named(skeleton));

        // Each scale multiplies the same base: 48 × 1.2 = 57.6 for wolves, 48 × 0.5 = 24 for the
        // lox, and 48 × 1.5 = 72 for the skeleton.
        Set("WolfIconScale", 1.2f);
        Set("MountIconScale", 0.5f);
        Set("SummonIconScale", 1.5f);
        Assert.Equal(48f * 1.2f, fenrir.m_uiElement.rect.width, 3);
        Assert.Equal(48f * 0.5f, lox.m_uiElement.rect.width, 3);
        Assert.Equal(48f * 1.5f, skeleton.m_uiElement.rect.width, 3);
    }
}

public class MapStatusTests : MapTest
{
    [Fact]
    public void StatusKeyLogsEachTrackedCompanionAndTheSummary()
    {
        var wolf = Tamed("Wolf", new Vector3(9, 0, 9), "Fenrir");
        World.SpawnTamed("Wolf_cub", new Vector3(-9, 0, 9));
        RiddenLox();
        Input.SetKey(KeyCode.LeftAlt, true);
        World.Press(KeyCode.I);
        Input.SetKey(KeyCode.LeftAlt, false);
        // Only the named wolf's line is matched whole; the cub's and the lox's lines are matched
        // by their parts.
        Assert.True(Logged($"TORVITOR_MAP_PIN id={wolf.GetZDOID()} name=Fenrir kind=Wolf cub=False loadedHere=True expected=True mapped=True icon=adult"));
        Assert.Contains(Log, line => line.Contains("TORVITOR_MAP_PIN") && line.Contains("kind=Cub cub=True") && line.Contains("mapped=True icon=cub"));
        Assert.Contains(Log, line => line.Contains("TORVITOR_MAP_PIN") && line.Contains("kind=Lox") && line.Contains("mapped=True icon=Lox"));
        // The summary reports three records, all loaded here, and three pins with none missing or
        // extra. No summon was called, so summons=0.
        Assert.True(Logged("TORVITOR_MAP records=3 loadedHere=3 wolves=1 cubs=1 mounts=1 summons=0"));
        Assert.True(Logged("mapPins=3 missing=0 extra=0 wolvesVisible=True mountsVisible=True"));
    }
}

public class MapRefusalTests : MapTest
{
    [Fact]
    public void WildUnboundOrUnclaimedCreaturesGetNoPinAndTheMainSwitchDropsEveryPin()
    {
        // A wild wolf, a saddled lox nobody has ridden and a friendly skeleton not called by a
        // staff get no pin. Only the tamed wolf gets one, under the name Lobo.
        World.Spawn("Wolf", new Vector3(9, 0, 9));
        World.SpawnTamed("Lox", new Vector3(4, 0, -4)).GetComponent<ZNetView>().InvokeRPC("AddSaddle");
        World.Spawn("Skeleton_Friendly", new Vector3(-4, 0, -4));
        World.SpawnTamed("Wolf", new Vector3(-9, 0, 9));
        World.Frames(30);
        Assert.Equal([WolfIcon], Icons());
        Assert.Equal("Lobo", Map.m_pins[0].m_name);

        // The main switch in the General section removes every pin at once.
        Set("Enabled", false, "General");
        Assert.Empty(Map.m_pins);
    }
}
