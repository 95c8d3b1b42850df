/*
 * Shared base and tests for the escort, guard and feeding behaviour of tamed wolves. WolfWorldTest
 * adds helpers to change the plug-in's config entries, step frames in real time until a condition
 * holds, spawn wolves that start as guards or followers, and read a wolf's state, activity label
 * and target. Each test class places the player, wolves and prey, advances the world, then checks
 * WolfMode, Activity, flat distances and log markers.
 */
using System.Diagnostics;
using BepInEx.Configuration;
using TorviTor.Core;
using TorviTor.Host;
using UnityEngine;
using Xunit;

namespace TorviTor.Tests.Plugin;

/// <summary>Tamed wolves in the stand-in world, run by the plug-in's brain through the AI ticks.</summary>
public abstract class WolfWorldTest : WorldTest
{
    /// <summary>
    /// The plug-in names are passed straight to WorldTest.
    /// </summary>
    protected WolfWorldTest(params string[] plugins) : base(plugins) { }

    protected void Set<T>(string section, string key, T value)
    {
        // The entry lookup is typed, so the assertion fails when the section or key is missing or
        // when T differs from the entry's type. That is why float settings are passed as 2f, not
        // 2.
        Assert.True(World.Plugin.Config.TryGetEntry(section, key, out ConfigEntry<T> entry));
        entry.Value = value;
    }

    /// <summary>Runs frames paced in real time until done: the brain scans for threats and times
    /// rescues and attack orders on the wall clock.</summary>
    protected bool Until(Func<bool> done, double seconds = 3)
    {
        var clock = Stopwatch.StartNew();
        // done is checked before every frame, so a condition that is already true returns true at
        // once without stepping the world. The timeout is checked only after a failed check.
        while (!done())
        {
            if (clock.Elapsed.TotalSeconds > seconds) return false;
            World.Frames(1);
            // The short sleep lets wall-clock time pass between frames, which the brain's
            // real-time timers need.
            Thread.Sleep(3);
        }
        return true;
    }

    /// <summary>A tamed wolf the plug-in takes up where it stands: it guards that spot.</summary>
    protected Character Guard(Vector3 at)
    {
        var wolf = World.SpawnTamed("Wolf", at);
        // Two frames let the plug-in take up the wolf.
        World.Frames(2);
        return wolf;
    }

    /// <summary>A tamed wolf that already follows the host (the game's own follow) when the plug-in takes it up.</summary>
    protected Character Follower(Vector3 at)
    {
        // The wolf is tamed and given the player as follow target before any frame runs, so the
        // plug-in first sees a wolf that already follows.
        var wolf = Spawn("Wolf", at);
        wolf.SetTamed(true);
        wolf.GetComponent<MonsterAI>().SetFollowTarget(Player.gameObject);
        World.Frames(2);
        return wolf;
    }

    /// <summary>A creature of the start's prefab; deer and greydwarfs stand still, with no AI.</summary>
    protected Character Spawn(string name, Vector3 at)
    {
        var creature = World.Spawn(name, at).GetComponent<Character>();
        if (name is "Deer" or "Greydwarf") creature.GetBaseAI().enabled = false;
        return creature;
    }
    protected static WolfState State(Character wolf) => wolf.GetComponent<WolfState>();
    protected static string Activity(Character wolf) => wolf.GetComponent<WolfBrain>().Activity;
    protected static Character Target(Character wolf) => wolf.GetComponent<MonsterAI>().GetTargetCreature();
    /// <summary>
    /// Height is ignored: only x and z count. For example, (0,5,0) and (3,0,4) are 5 apart.
    /// </summary>
    protected static float Flat(Vector3 a, Vector3 b) => Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
    protected static HitData Hit(Character attacker, float damage) =>
        new HitData { m_damage = new HitData.DamageTypes { m_damage = damage }, m_attacker = attacker.GetZDOID() };
    /// <summary>
    /// This counts matching log lines, not how often the marker occurs in them.
    /// </summary>
    protected int Count(string marker) => Log.Count(line => line.Contains(marker));
}

public class WolfWorldEscortTests : WolfWorldTest
{
    [Fact]
    public void FollowerRunsToItsSlotBehindThePlayerAndComesBackFromBeyondTheLeash()
    {
        var wolf = Follower(new Vector3(0, 0, 3));
        Assert.Equal(WolfMode.Follow, State(wolf).Mode);
        // Moving the player 17 m ahead makes the wolf run. The next assertion compares its speed
        // with m_runSpeed to two decimal places.
        Player.transform.position = new Vector3(0, 0, 20);
        World.Frames(10);
        Assert.Equal("Escolta", Activity(wolf));
        Assert.Equal(wolf.m_runSpeed, wolf.GetVelocity().magnitude, 2);

        World.Frames(300);
        // One follower's slot is FormationRadius (5 m) behind the player, who faces +z; it wanders within 3 m of it.
        Assert.InRange(Flat(wolf.transform.position, new Vector3(0, 0, 15)), 0f, 4.5f);
        // The wolf also keeps at least 3.5 m from the player.
        Assert.True(Flat(wolf.transform.position, Player.transform.position) >= 3.5f);
        Assert.False(Logged("reason=return-started"));

        // At z=70 the player is about 55 m from the wolf, beyond the leash, so a return starts.
        Player.transform.position = new Vector3(0, 0, 70);
        World.Frames(2);
        Assert.Equal("Regresando", Activity(wolf));
        Assert.True(Logged("reason=return-started"));
        World.Frames(500);
        Assert.True(Logged("reason=arrived"));
        Assert.InRange(Flat(wolf.transform.position, Player.transform.position), 3.5f, 9.5f);
    }

    [Fact]
    public void FollowerTakesItsSlotAroundTheMountThePlayerRides()
    {
        // Zero wander makes the slot a fixed point that the later distance check can hit.
        Set("Escolta", "FormationRadius", 2f);
        Set("Escolta", "EscortWanderRadius", 0f);
        Set("Escolta", "PersonalSpace", 2f);
        var lox = World.SpawnTamed("Lox", new Vector3(0, 0, 3));
        lox.GetComponent<Tameable>().RPC_AddSaddle(0L);
        var wolf = Follower(new Vector3(6, 0, -3));
        // Pressing E mounts the saddled Lox in front of the player.
        World.Press(KeyCode.E);
        World.Frames(5);
        Assert.True(Player.IsRiding());
        lox.GetComponent<CapsuleCollider>().radius = 2.5f; // a Lox's wide body
        // The ring clears the mount's body (2.5 + 0.5 + 0.75 m) by 0.75 m: the slot is 4.5 m behind the mount (on foot: 3 m).
        Assert.True(Until(() => Flat(wolf.transform.position, lox.transform.position - Vector3.forward * 4.5f) <= 1.5f
                                && wolf.GetVelocity().magnitude < 0.1f, 8));
    }

    [Fact]
    public void RegroupRunsToThePlayerAndBecomesEscortOnArrival()
    {
        var wolf = Follower(new Vector3(0, 0, 3));
        Player.transform.position = new Vector3(0, 0, 25);
        // The order is issued directly, without a console command.
        WolfCommands.Request(State(wolf), WolfOrder.Regroup, Player);
        World.Frames(5);
        Assert.Equal(WolfMode.Regroup, State(wolf).Mode);
        Assert.Equal("Reagrupando", Activity(wolf));
        Assert.Equal(wolf.m_runSpeed, wolf.GetVelocity().magnitude, 2);

        World.Frames(150);
        Assert.Equal(WolfMode.Escort, State(wolf).Mode);
        Assert.InRange(Flat(wolf.transform.position, Player.transform.position), 3.5f, 8f);
    }

    [Fact]
    public void AttackOrderChasesItsMarkUntilTheOrderLapsesOrTheMarkPassesTheAttackRange()
    {
        Set("Ordenes", "AttackOrderSeconds", 2f);
        var wolf = Follower(new Vector3(0, 0, 3));
        // The prefab is changed before the deer spawns, so this deer gets the raised health.
        ZNetScene.instance.GetPrefab("Deer").GetComponent<Character>().m_health = 1000f; // outlives the bites
        var deer = Spawn("Deer", new Vector3(0, 0, 15));
        // Before any order, the wolf takes no target within 0.7 s.
        Assert.False(Until(() => Target(wolf), 0.7));

        WolfCommands.Request(State(wolf), WolfOrder.Attack, Player, deer);
        Assert.True(Until(() => Target(wolf) == deer, 1));
        Assert.True(Until(() => Vector3.Distance(wolf.transform.position, deer.transform.position) < 3, 2));
        // Deer are no prey without HuntDeer: once the order lapses the wolf lets it go.
        Assert.True(Until(() => !Target(wolf), 3));

        WolfCommands.Request(State(wolf), WolfOrder.Attack, Player, deer);
        Assert.True(Until(() => Target(wolf) == deer, 1));
        // Moving the deer 100 m away puts it past the attack range. Within two frames the chase
        // ends with TargetFar, and both the manual and the AI target are cleared.
        deer.transform.position = new Vector3(0, 0, 100);
        World.Frames(2);
        Assert.True(Logged("TORVITOR_CHASE_END"));
        Assert.True(Logged("reason=TargetFar"));
        Assert.True(State(wolf).ManualTarget.IsNone());
        Assert.Null(Target(wolf));
    }

    [Fact]
    public void StuckEscortIsPlacedNearItsLeaderAndAFailedSearchWaitsItsRetry()
    {
        Set("Rescate", "StuckSeconds", 5f);
        // A zero grace period lets the stuck timer start at once after the follow.
        Set("Rescate", "GraceAfterOrderSeconds", 0f);
        var wolf = Follower(new Vector3(0, 0, 3));
        // This follower is 250 m behind the player, outside rescue range, so its rescue fails.
        var lost = Follower(new Vector3(0, 0, -250));
        // Legs that carry them nowhere: both try to reach the player and make no progress.
        wolf.m_speed = wolf.m_runSpeed = lost.m_speed = lost.m_runSpeed = 0;
        Player.transform.position = new Vector3(0, 0, 20);

        Assert.True(Until(() => Logged("TORVITOR_RESCUE id"), 8));
        Assert.Equal("Rescatado", Activity(wolf));
        Assert.InRange(Flat(wolf.transform.position, Player.transform.position), 0.5f, 12f);
        Assert.True(Until(() => Logged("TORVITOR_RESCUE_FAILED"), 1));
        Assert.Contains(Log, line => line.Contains("TORVITOR_RESCUE_FAILED") && line.Contains("reason=outside-rescue-range") && line.Contains("retryIn=15.00s"));
        // The condition never holds, so this only waits 0.6 s of wall clock. The next assertion
        // shows the 15 s retry is still waiting.
        Until(() => false, 0.6);
        Assert.Equal(1, Count("TORVITOR_RESCUE_FAILED"));
        // With zero speed, the lost wolf stays within 1 m of where it spawned.
        Assert.InRange(lost.transform.position.z, -251f, -249f);
    }
}

public class WolfWorldGuardTests : WolfWorldTest
{
    [Fact]
    public void GuardWandersWithinPatrolRadiusAndReturnsFromBeyondGuardRadius()
    {
        Set("Guardia", "PatrolRadius", 4f);
        Set("Guardia", "PatrolExcursionRadius", 4f);
        var wolf = Guard(Vector3.zero);
        Assert.Equal(WolfMode.Guard, State(wolf).Mode);
        float farthest = 0;
        // The farthest flat distance from home over 1500 frames must be at least 1 m, which shows
        // the wolf moved, and at most 4.5 m, close to the 4 m patrol radius.
        for (int i = 0; i < 1500; i++) { World.Frames(1); farthest = Mathf.Max(farthest, Flat(wolf.transform.position, Vector3.zero)); }
        Assert.InRange(farthest, 1f, 4.5f);

        // Putting the wolf 30 m from home makes it start to return.
        wolf.transform.position = new Vector3(30, 0, 0);
        World.Frames(2);
        Assert.Equal("Regresando", Activity(wolf));
        for (int i = 0; i < 300 && !Logged("reason=arrived"); i++) World.Frames(1);
        Assert.InRange(Flat(wolf.transform.position, Vector3.zero), 0f, 3f);
    }

    [Fact]
    public void GuardChasesPastGuardRadiusButNotBeyondGuardChaseRadius()
    {
        var wolf = Guard(Vector3.zero);
        // This greydwarf has no AI, so it stands still at 30 m while the guard chases it.
        var foe = Spawn("Greydwarf", new Vector3(30, 0, 0));
        Assert.True(Until(() => Target(wolf) == foe, 1));
        Assert.True(Until(() => Flat(wolf.transform.position, foe.transform.position) < 3, 3));
        Assert.False(Logged("reason=return-started"));

        // At 100 m the foe is beyond the guard chase radius, so the guard gives up and heads home.
        foe.transform.position = new Vector3(100, 0, 0);
        Assert.True(Until(() => Logged("reason=return-started"), 1));
        Assert.True(Until(() => Flat(wolf.transform.position, Vector3.zero) < 3, 3));
        Assert.Null(Target(wolf));
    }
}

public class WolfWorldFoodTests : WolfWorldTest
{
    /// <summary>The start's wolves, looking for food every second.</summary>
    private static void Hungry() => ZNetScene.instance.GetPrefab("Wolf").GetComponent<MonsterAI>().m_consumeSearchInterval = 1;

    [Fact]
    public void HungryGuardWalksOutToGroundFoodEatsItAndGoesHome()
    {
        // Hungry changes the shared Wolf prefab, so it must run before the wolf spawns.
        Hungry();
        // The meat at 12 m lies outside this 5 m guard radius, yet the guard still goes to it.
        Set("Guardia", "GuardRadius", 5f);
        var wolf = Guard(Vector3.zero);
        var meat = World.Spawn("RawMeat", new Vector3(12, 0, 0));
        Assert.True(wolf.GetComponent<Tameable>().IsHungry());

        World.Frames(400);
        Assert.False(meat);
        Assert.True(Logged("TORVITOR_MEAL event=consumed"));
        Assert.False(wolf.GetComponent<Tameable>().IsHungry());
        Assert.True(Logged("TORVITOR_FOOD_RETURN event=arrived"));
        Assert.InRange(Flat(wolf.transform.position, Vector3.zero), 0f, 3f);
    }

    [Fact]
    public void FoodSunkBeyondReachIsSkipped()
    {
        Hungry();
        // With the water level at 0, the meat at y=-4.5 lies 4.5 m under water.
        ZoneSystem.instance.m_waterLevel = 0;
        var wolf = Guard(Vector3.zero);
        var meat = World.Spawn("RawMeat", new Vector3(5, -4.5f, 0));

        World.Frames(200);
        Assert.True(meat);
        Assert.Contains(Log, line => line.Contains("TORVITOR_MEAL event=candidate_rejected") && line.Contains("submergedUnreachable=True"));
        Assert.True(wolf.GetComponent<Tameable>().IsHungry());
    }

    [Fact]
    public void WolfMeatJoinsTheAdultDietOnlyWhileTheSettingIsOn()
    {
        var wolf = Guard(Vector3.zero);
        var diet = wolf.GetComponent<MonsterAI>();
        // The setting is on by default, so WolfMeat is already in the diet.
        Assert.Contains(diet.m_consumeItems, item => item.name == "WolfMeat");

        Set("Alimentacion", "WolfMeatDietEnabled", false);
        // Sixty frames give the plug-in time to apply the changed setting.
        World.Frames(60);
        Assert.DoesNotContain(diet.m_consumeItems, item => item.name == "WolfMeat");
        Set("Alimentacion", "WolfMeatDietEnabled", true);
        World.Frames(60);
        Assert.Contains(diet.m_consumeItems, item => item.name == "WolfMeat");
    }
}
