/*
 * Guard wolves face creatures in a prepared world, and these tests check target selection, alarms
 * raised by harm to players or wolves, retreat when wounded, and how wolves avoid fire and lava.
 * Each test uses the base's Until to poll a condition for a given time, then checks targets,
 * activity labels, positions or log markers.
 */
using TorviTor.Core;
using UnityEngine;
using Xunit;

namespace TorviTor.Tests.Plugin;

public class WolfWorldCombatTests : WolfWorldTest
{
    [Fact]
    public void HostileWithinDetectionRadiusBecomesTheTargetAndDeerOnlyWithHuntDeer()
    {
        var wolf = Guard(Vector3.zero);
        var deer = Spawn("Deer", new Vector3(10, 0, 0));
        var foe = Spawn("Greydwarf", new Vector3(-40, 0, 0));
        // The deer at 10 m does not count by default and the greydwarf at 40 m is too far, so the
        // wolf picks no target within 0.7.
        Assert.False(Until(() => Target(wolf), 0.7));

        // At 15 m the greydwarf becomes the target, with the activity "Defendiendo" and an
        // acquired event in the log.
        foe.transform.position = new Vector3(-15, 0, 0);
        Assert.True(Until(() => Target(wolf) == foe, 1));
        Assert.Equal("Defendiendo", Activity(wolf));
        Assert.True(Logged("event=acquired"));

        ZNetScene.instance.Destroy(foe.gameObject);
        Assert.False(Until(() => Target(wolf), 0.7));
        // Once the foe is gone, turning on HuntDeer makes the deer at 10 m the target.
        Set("Combate", "HuntDeer", true);
        Assert.True(Until(() => Target(wolf) == deer, 1));
    }

    [Fact]
    public void HarmToAPlayerOrAWolfRaisesTheAlarmForWolvesAround()
    {
        var wolf = Guard(Vector3.zero);
        var packmate = Guard(new Vector3(-8, 0, 0));
        var buck = Spawn("Deer", new Vector3(10, 0, 0));
        var doe = Spawn("Deer", new Vector3(-15, 0, 5));
        Player.transform.position = new Vector3(10, 0, 2);
        Assert.False(Until(() => Target(wolf), 0.7));

        // The buck harming the player nearby makes it the wolf's target.
        Player.Damage(Hit(buck, 5));
        Assert.True(Until(() => Target(wolf) == buck, 1));

        ZNetScene.instance.Destroy(buck.gameObject);
        // The doe is about 16 m from the wolf, but harming the packmate 8 m away raises the alarm
        // for this wolf too.
        packmate.Damage(Hit(doe, 1));
        Assert.True(Until(() => Target(wolf) == doe, 1));
    }

    [Fact]
    public void WoundedWolfBacksAwayFromItsFoeUntilItRecovers()
    {
        var wolf = Guard(Vector3.zero);
        var foe = Spawn("Greydwarf", new Vector3(6, 0, 0));
        Assert.True(Until(() => Target(wolf) == foe, 1));

        // Losing 80% of its health makes the wolf drop its target and retreat.
        wolf.Damage(Hit(foe, wolf.GetMaxHealth() * 0.8f));
        World.Frames(2);
        Assert.Equal("Retirada por heridas", Activity(wolf));
        Assert.Null(Target(wolf));
        World.Frames(150);
        // Straight away from the foe, 0.65 x GuardRadius (13 m) past home.
        Assert.InRange(wolf.transform.position.x, -14f, -11f);
        Assert.Null(Target(wolf));

        // At full health the wolf takes up the same foe again and leaves the retreat activity.
        wolf.Heal(wolf.GetMaxHealth());
        Assert.True(Until(() => Target(wolf) == foe, 1));
        Assert.NotEqual("Retirada por heridas", Activity(wolf));
    }

    [Fact]
    public void WolfLeavesFireAndLavaAndRefusesToStepIntoLava()
    {
        var wolf = Guard(Vector3.zero);
        var fire = new GameObject("fire");
        // A burning area of radius 3 around the origin. The wolf walks out until it is more than 3
        // m from it.
        fire.AddComponent<SphereCollider>().radius = 3;
        fire.AddComponent<EffectArea>().m_type = EffectArea.Type.Burning;
        World.Frames(2);
        Assert.Equal("Saliendo del peligro", Activity(wolf));
        World.Frames(60);
        Assert.True(Flat(wolf.transform.position, Vector3.zero) > 3);

        // An ashlands tile with its own ground, all lava, from z = 18 to 82.
        var lava = new GameObject("lava") { layer = LayerMask.NameToLayer("terrain") };
        lava.transform.position = new Vector3(0, 0, 50);
        lava.AddComponent<BoxCollider>().size = new Vector3(64, 0.02f, 64);
        var tile = lava.AddComponent<Heightmap>();
        tile.m_biome = Heightmap.Biome.AshLands;
        tile.m_lava = 1;
        // The player stands beyond the lava at z = 90. For 1.5 s the follower never enters the
        // lava and stays short of z = 18.
        var follower = Follower(new Vector3(0, 0, 14));
        Player.transform.position = new Vector3(0, 0, 90);
        Assert.False(Until(() => follower.InLava(), 1.5));
        Assert.True(follower.transform.position.z < 18);

        // Dropped inside the lava at z = 20, the follower gets out within 2 s and stays out for
        // the next second.
        follower.transform.position = new Vector3(0, 0, 20);
        Assert.True(Until(() => !follower.InLava(), 2));
        Assert.False(Until(() => follower.InLava(), 1));

        // The same tile as the ashlands' boiling sea: water above its ground, no lava.
        tile.m_lava = 0;
        ZoneSystem.instance.m_waterLevel = 0.3f;
        follower.transform.position = new Vector3(0, 0, 14);
        // The follower also keeps out of the water for 1.5 s.
        Assert.False(Until(() => follower.transform.position.z >= 18, 1.5));
    }
}
