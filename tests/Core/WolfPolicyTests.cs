/*
 * WolfPolicy's stateless rules decide who may command a wolf and when a retreat or a guard's
 * return starts and stops. They also set how far an escort or guard may stray or chase, whether a
 * threat may be engaged, and which candidate is chosen. The combat tests start from a guard
 * context and one hostile threat 10 m away, then change one fact at a time.
 */
using TorviTor.Core;
using Xunit;

namespace TorviTor.Tests.Core;

public class WolfPolicyTests
{
    [Theory]
    [InlineData(7, 7, true, true, true)]
    [InlineData(7, 8, true, true, false)]
    [InlineData(0, 0, true, true, false)]
    [InlineData(7, 7, false, true, false)]
    [InlineData(7, 7, true, false, false)]
    public void FollowerCommandsReachOnlyTheCommandersLivingTamedWolves(long player, long commander, bool tamed, bool alive, bool expected) =>
        Assert.Equal(expected, WolfPolicy.CanIssueFollowerCommand(player, commander, tamed, alive));

    [Fact]
    public void EscortChaseRangeIsInclusiveAndNeedsAValidDistance()
    {
        Assert.True(WolfPolicy.InEscortChaseRange(80, 80));
        Assert.False(WolfPolicy.InEscortChaseRange(80.1f, 80));
        Assert.False(WolfPolicy.InEscortChaseRange(float.NaN, 80));
    }

    [Fact]
    public void RetreatStartsAtFleeAndEndsAtRecover()
    {
        Assert.False(WolfPolicy.UpdateRetreat(false, 0.4f, 0.25f, 0.55f));
        Assert.True(WolfPolicy.UpdateRetreat(false, 0.25f, 0.25f, 0.55f));
        Assert.True(WolfPolicy.UpdateRetreat(true, 0.54f, 0.25f, 0.55f));
        // A retreat starts at or below 0.25 and keeps going until 0.55 is reached. So 0.4 starts
        // nothing, and 0.54 keeps a retreat going.
        Assert.False(WolfPolicy.UpdateRetreat(true, 0.55f, 0.25f, 0.55f));
    }

    [Fact]
    public void GuardReturnsPastItsRadiusOrPastTheChaseLimitAndStopsOnArrival()
    {
        // Idle: the guard radius (20) is the limit.
        Assert.False(WolfPolicy.UpdateGuardReturn(false, 20, false, 0, 20, 80, 3));
        Assert.True(WolfPolicy.UpdateGuardReturn(false, 21, false, 0, 20, 80, 3));
        // Fighting: wolf and target may go to the chase radius (80).
        Assert.False(WolfPolicy.UpdateGuardReturn(false, 60, true, 75, 20, 80, 3));
        // Either the target or the wolf itself at 81, past 80, sends the guard home.
        Assert.True(WolfPolicy.UpdateGuardReturn(false, 60, true, 81, 20, 80, 3));
        Assert.True(WolfPolicy.UpdateGuardReturn(false, 81, true, 10, 20, 80, 3));
        // A return goes on inside the guard radius until the arrival radius.
        Assert.True(WolfPolicy.UpdateGuardReturn(true, 10, false, 0, 20, 80, 3));
        // 3 is the arrival radius and ends the return.
        Assert.False(WolfPolicy.UpdateGuardReturn(true, 3, false, 0, 20, 80, 3));
    }

    [Fact]
    public void EscortBoundaryUsesLeashAndElevationIdleAndTheChaseRadiusWhileChasing()
    {
        var anchor = new WorldPoint(0, 0, 0);
        EscortBoundary Check(WorldPoint wolf, WorldPoint? target) =>
            WolfPolicy.CheckEscortBoundary(wolf, anchor, target, 35, 4, 40);
        Assert.Equal(EscortBoundary.Stay, Check(new WorldPoint(30, 0, 0), null));
        Assert.Equal(EscortBoundary.WolfFar, Check(new WorldPoint(36, 0, 0), null));
        // Rising 4 m, the elevation limit, counts as far even though the wolf is only 5 m out.
        Assert.Equal(EscortBoundary.WolfFar, Check(new WorldPoint(5, 4, 0), null));
        // While chasing the wolf may pass the leash (up to 40) and climb.
        Assert.Equal(EscortBoundary.Stay, Check(new WorldPoint(38, 4, 0), new WorldPoint(39, 0, 0)));
        Assert.Equal(EscortBoundary.TargetFar, Check(new WorldPoint(10, 0, 0), new WorldPoint(41, 0, 0)));
        Assert.Equal(EscortBoundary.WolfFarAndTargetFar, Check(new WorldPoint(41, 0, 0), new WorldPoint(45, 0, 0)));
    }

    /// <summary>
    /// The guard context is at time 100, and detection 35 and assist 25 set the local defense
    /// range.
    /// </summary>
    private static CombatContext Guard() => new()
    {
        Mode = WolfMode.Guard, Now = 100, GuardRadius = 20, GuardChaseRadius = 80, FollowLeashRadius = 40,
        ManualAttackRadius = 80, DetectionRadius = 35, AssistRadius = 25, IgnoreWildlife = true
    };

    /// <summary>
    /// Every distance is equal, so one value sets the distance from the wolf, from home and from
    /// the leader.
    /// </summary>
    private static ThreatCandidate Hostile(float distance = 10) => new()
    {
        IsAlive = true, IsHostile = true, IsDetected = true, DistanceFromWolf = distance,
        DistanceFromAnchor = distance, DistanceFromLeader = distance
    };

    /// <summary>
    /// The helper relies on both types being classes: the lambda sets their properties, and
    /// CanEngage sees the change.
    /// </summary>
    private static bool Engage(Action<CombatContext, ThreatCandidate> change)
    {
        var context = Guard();
        var facts = Hostile();
        change(context, facts);
        return WolfPolicy.CanEngage(context, facts);
    }

    [Fact]
    public void EngagesAHostileSensedTargetUnlessTheWolfMayNotFight()
    {
        Assert.True(Engage((c, f) => { }));
        Assert.False(Engage((c, f) => f.IsAlive = false));
        Assert.False(Engage((c, f) => f.IsTamed = true));
        Assert.False(Engage((c, f) => c.IsRetreating = true));
        Assert.False(Engage((c, f) => c.Mode = WolfMode.Regroup));
        // Engagement is suppressed until 101, which is after the current time of 100.
        Assert.False(Engage((c, f) => c.SuppressUntil = 101));
        Assert.False(Engage((c, f) => f.NavigationBlocked = true));
        // A blocked path is forgiven once the target shows new aggression.
        Assert.True(Engage((c, f) => { f.NavigationBlocked = true; f.NewAggressionAfterBlock = true; }));
    }

    [Fact]
    public void NewTargetsMustBeHostileSensedAndWithinDetectionUnlessTheyAttacked()
    {
        Assert.False(Engage((c, f) => f.IsHostile = false));
        Assert.False(Engage((c, f) => f.IsDetected = false));
        // Attacking the pack overrides both hostility and sensing.
        Assert.True(Engage((c, f) => { f.IsHostile = false; f.IsDetected = false; f.AttackedPack = true; }));
        Assert.False(Engage((c, f) => f.DistanceFromWolf = 36));
        // The current target stays engageable past the detection range of 35.
        Assert.True(Engage((c, f) => { f.DistanceFromWolf = 36; f.IsCurrentTarget = true; }));
    }

    [Fact]
    public void DeerFollowHuntDeerAndOtherWildlifeTheWildlifeSettingUnlessTheyAttack()
    {
        Assert.False(Engage((c, f) => f.IsWildlife = true));
        Assert.True(Engage((c, f) => { f.IsWildlife = true; c.IgnoreWildlife = false; }));
        // Deer follow HuntDeer, not IgnoreWildlife, so a deer stays off-limits here.
        Assert.False(Engage((c, f) => { f.IsWildlife = f.IsDeer = true; c.IgnoreWildlife = false; }));
        // A hare goes with the deer rule: HuntDeer allows it even though IgnoreWildlife is still
        // on.
        Assert.True(Engage((c, f) => { f.IsWildlife = f.IsHare = true; c.HuntDeer = true; }));
        // A deer that attacked the wolf is engaged under the default settings.
        Assert.True(Engage((c, f) => { f.IsWildlife = f.IsDeer = true; f.AttackedSelf = true; }));
    }

    [Fact]
    public void GuardChasesToTheChaseRadiusFromHome()
    {
        // 80 from home is within the chase radius, and 50 from the wolf is allowed because it is
        // the current target.
        Assert.True(Engage((c, f) => { f.DistanceFromAnchor = 80; f.IsCurrentTarget = true; f.DistanceFromWolf = 50; }));
        // 81 from home fails even though the threat is 10 m from the wolf.
        Assert.False(Engage((c, f) => f.DistanceFromAnchor = 81));
    }

    [Fact]
    public void ReturningOrCoolingDownTheWolfOnlyDefendsNearby()
    {
        var context = Guard();
        context.IsReturningHome = true;
        var facts = Hostile();
        Assert.True(WolfPolicy.RequiresLocalDefense(context, facts));
        // While the wolf returns home, an ordinary hostile is not engaged, but one threatening the
        // protected is.
        Assert.False(WolfPolicy.CanEngage(context, facts));
        facts.ThreateningProtected = true;
        Assert.True(WolfPolicy.CanEngage(context, facts));
        // Nearby means within the smaller of assist (25) and detection (35).
        facts.DistanceFromWolf = 26;
        Assert.False(WolfPolicy.CanEngage(context, facts));
        facts.DistanceFromWolf = 10;
        context.WolfDistanceFromAnchor = 81;
        // With the wolf itself past the chase radius of 80, even a close threat is given up.
        Assert.False(WolfPolicy.CanEngage(context, facts));

        context = Guard();
        context.ReturnCooldownUntil = 108;
        Assert.True(WolfPolicy.RequiresLocalDefense(context, Hostile()));
        context.Now = 108;
        // The cooldown ends exactly at 108.
        Assert.False(WolfPolicy.RequiresLocalDefense(context, Hostile()));
        // IsLocalDefenseTarget alone requires defense, even on an otherwise empty candidate.
        Assert.True(WolfPolicy.RequiresLocalDefense(context, new ThreatCandidate { IsLocalDefenseTarget = true }));
    }

    [Fact]
    public void EscortChasesToTheChaseRadiusOrTheAttackRangeForItsMark()
    {
        var context = Guard();
        context.Mode = WolfMode.Escort;
        var facts = Hostile();
        facts.DistanceFromLeader = 41;
        // 41 from the leader is past the leash of 40, so an unmarked threat is out of range.
        Assert.Equal(40, WolfPolicy.EscortTargetRadius(context, facts));
        Assert.False(WolfPolicy.CanEngage(context, facts));
        facts.IsManualTarget = true;
        // A manual mark stretches the radius to the attack range of 80.
        Assert.Equal(80, WolfPolicy.EscortTargetRadius(context, facts));
        Assert.True(WolfPolicy.CanEngage(context, facts));
        // A mark is dropped once the wolf itself is past the attack range.
        context.WolfDistanceFromLeader = 81;
        Assert.False(WolfPolicy.CanEngage(context, facts));
        // An escort's home distance plays no part.
        facts = Hostile();
        facts.DistanceFromAnchor = 500;
        Assert.True(WolfPolicy.CanEngage(context, facts));
    }

    [Fact]
    public void SelectsMarkThenThreatThenCurrentThenNearestAndSkipsIneligible()
    {
        var context = Guard();
        var list = new List<ThreatCandidate> { Hostile(20), Hostile(5) };
        list[1].IsHostile = false;
        // The nearer candidate at 5 is not hostile, so index 0 at 20 wins.
        Assert.Equal(0, WolfPolicy.SelectThreat(context, list));
        list.Add(Hostile(15));
        // The hostile at 15 is now the nearest eligible candidate.
        Assert.Equal(2, WolfPolicy.SelectThreat(context, list));
        list[0].IsCurrentTarget = true;
        // The current target beats nearer candidates.
        Assert.Equal(0, WolfPolicy.SelectThreat(context, list));
        list.Add(Hostile(30));
        list[3].AttackedOwner = true;
        // An attacker of the owner beats the current target.
        Assert.Equal(3, WolfPolicy.SelectThreat(context, list));
        list.Add(Hostile(34));
        list[4].IsManualTarget = true;
        // A manual mark outranks the owner's attacker.
        Assert.Equal(4, WolfPolicy.SelectThreat(context, list));
        // A list with no eligible candidate gives a negative index.
        Assert.True(WolfPolicy.SelectThreat(context, new List<ThreatCandidate> { list[1] }) < 0);
    }
}
