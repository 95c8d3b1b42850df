/*
 * Runs the plug-in next to other companion plug-ins and checks that each side keeps to its own
 * work. SkeletonCrew takes over skeleton summons, while spirits stay tied to their caster.
 * TamedRegen's healing only shows once the plug-in's own regeneration is off. TeleportEverything
 * carries the wolf, and the plug-in carries the summon exactly once. A TeleportEverything with a
 * mismatched version is logged as unsupported.
 */
using BepInEx;
using TamedRegen;
using TeleportEverything;
using UnityEngine;
using Xunit;

namespace TorviTor.Tests.Plugin;

/// <summary>The plug-in beside the other plug-ins a player installs, loaded before it as the start loads them.</summary>
public class SkeletonCrewTests : SummonTest
{
    public SkeletonCrewTests() : base("SkeletonCrew") { }

    [Fact]
    public void SkeletonsAreLeftToSkeletonCrewAndSpiritsStayHandled()
    {
        Assert.True(Logged("SAGACOMPANIONS_SUMMON_DISABLED"));
        // An owner of 0 is what the ZDO reads when no owner was written, so the skeleton was left
        // alone; the spirit reads 1, the local player's id in these tests.
        Assert.Equal(0L, Data(Cast(SkeletonStaff)).GetLong("sagacompanions.summon.owner"));
        Assert.Equal(1L, Data(Cast(SpiritStaff)).GetLong("sagacompanions.summon.owner"));
    }
}

public class TamedRegenTests : VitalityTest
{
    public TamedRegenTests() : base("TamedRegen") { }

    /// <summary>Health a tamed wolf at half its 200 gains over 4 s, after 2 s to settle.</summary>
    private float HealedIn4Seconds()
    {
        StrongWolves();
        var wolf = World.SpawnTamed("Wolf", new Vector3(0, 0, 3));
        wolf.SetHealth(100);
        // 100 frames make the 2 s settle and 200 frames the 4 s measured, so each frame is 20 ms.
        World.Frames(100);
        float before = wolf.GetHealth();
        World.Frames(200);
        return wolf.GetHealth() - before;
    }

    [Fact]
    public void AWoundedTamedWolfHealsAtThePluginsRateOnly() => Assert.Equal(2f * 4, HealedIn4Seconds(), 1);

    [Fact]
    public void WithThePluginsRegenerationOffItHealsAtTamedRegensRate()
    {
        NoRegeneration();
        // The expected gain is PercentPerSecond percent of the wolf's 200 maximum health each
        // second, times 4 s.
        Assert.Equal(200f * TamedRegenPlugin.PercentPerSecond / 100f * 4, HealedIn4Seconds(), 1);
    }
}

public class TeleportEverythingTests : SummonTest
{
    public TeleportEverythingTests() : base("TeleportEverything") { }

    [Fact]
    public void ItCarriesAWolfAndLeavesTheSummonToThePluginWhichCarriesItOnce()
    {
        var skeleton = Cast(SkeletonStaff);
        var wolf = World.SpawnTamed("Wolf", new Vector3(2, 0, 2));
        var arrival = new Vector3(300f, 0f, 50f);
        Assert.True(Player.TeleportTo(arrival, Quaternion.identity, true));
        // The wolf lands within TeleportEverything's range of the arrival, while the skeleton is
        // still more than 200 m away, so TeleportEverything did not move it.
        Assert.True(Vector3.Distance(wolf.transform.position, arrival) <= TeleportEverythingPlugin.Range);
        Assert.True(Vector3.Distance(skeleton.transform.position, arrival) > 200f);
        World.Frames(250);
        Assert.True(Logged("SAGACOMPANIONS_SUMMON_PORTAL_RESULT"));
        // After 250 frames the plug-in's own portal handling has placed the skeleton within 14 m
        // of the arrival.
        Assert.True(Vector3.Distance(skeleton.transform.position, arrival) <= 14f);
        Assert.Empty(Errors);
    }
}

/// <summary>A TeleportEverything of a version the plug-in was not made for.</summary>
[BepInPlugin("zenox.teleporteverything", "TeleportEverything", "1.3.0")]
public class LaterTeleportEverything : BaseUnityPlugin
{
    /// <summary>
    /// Forwards to the supported class, so only the version in the attribute differs.
    /// </summary>
    public static List<Character> GetTransportableAllies(Vector3 position, GameObject player, bool distantTeleport) =>
        TeleportEverythingPlugin.GetTransportableAllies(position, player, distantTeleport);
}

public class TeleportEverythingVersionTests : WorldTest
{
    /// <summary>The start loads that later version from this assembly, as it loads the stand-ins.</summary>
    public TeleportEverythingVersionTests() : base("TorviTor.Tests") { }

    [Fact]
    public void AnotherVersionIsRefused()
    {
        Input.SetKey(KeyCode.LeftAlt, true);
        World.Press(KeyCode.I);
        Input.SetKey(KeyCode.LeftAlt, false);
        Assert.Contains(Log, line => line.Contains("compat=teleport-everything-unsupported"));
    }
}
