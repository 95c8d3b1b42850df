namespace TorviTor.Core;

/// <summary>The wolves' engine-free rules.</summary>
public static class WolfPolicy
{
    /// <summary>A guard, or one holding its position, stays where it was stationed.</summary>
    public static bool IsStationed(WolfMode mode) => mode == WolfMode.Active || mode == WolfMode.HoldPosition;

    /// <summary>Group commands reach only living tamed followers of this very player.</summary>
    public static bool CanIssueFollowerCommand(long player, long commander, bool tamed, bool alive) =>
        player != 0 && commander == player && tamed && alive;

    public static bool InEscortChaseRange(float distance, float limit) =>
        Numbers.IsNonNegativeFinite(distance) && distance <= limit;

    /// <summary>
    /// Hysteresis: a wolf starts retreating at or below flee and keeps retreating until it is back
    /// at recover, so with 0.25 and 0.55 a wolf at 0.4 keeps whatever it was doing.
    /// </summary>
    public static bool UpdateRetreat(bool retreating, float healthFraction, float flee, float recover) =>
        retreating ? healthFraction < recover : healthFraction <= flee;

    /// <summary>
    /// A guard heads home when it leaves its radius idle, or when it or its target passes the
    /// chase radius; a return only ends within the arrival radius of home.
    /// </summary>
    public static bool UpdateGuardReturn(bool returning, float wolfDistance, bool hasTarget,
        float targetDistance, float guardRadius, float chaseRadius, float arrivalRadius)
    {
        if (returning) return wolfDistance > arrivalRadius;
        return hasTarget ? wolfDistance > chaseRadius || targetDistance > chaseRadius : wolfDistance > guardRadius;
    }

    /// <summary>
    /// Without a target an escort stays within the leash and under the elevation gap; while chasing,
    /// both the wolf and its target stay within the target radius (the wolf at least the leash).
    /// </summary>
    public static EscortBoundary CheckEscortBoundary(WorldPoint wolf, WorldPoint anchor, WorldPoint? target,
        float leash, float elevationGap, float targetRadius)
    {
        float distance = WorldPoint.Distance(wolf, anchor);
        bool wolfFar = target is null
            ? distance > leash || Math.Abs(wolf.Y - anchor.Y) >= elevationGap
            : distance > Math.Max(leash, targetRadius);
        bool targetFar = target is { } point && WorldPoint.Distance(point, anchor) > targetRadius;
        return wolfFar ? targetFar ? EscortBoundary.WolfFarAndTargetFar : EscortBoundary.WolfFar
            : targetFar ? EscortBoundary.TargetFar : EscortBoundary.Stay;
    }

    /// <summary>An attack mark may be chased to the attack range; anything else to the chase radius.</summary>
    public static float EscortTargetRadius(CombatContext context, ThreatCandidate facts) =>
        facts.IsManualTarget ? context.ManualAttackRadius : context.FollowLeashRadius;

    /// <summary>The candidate attacked the wolf, its leader or the pack, or is going for someone protected.</summary>
    public static bool HasDefensiveThreat(ThreatCandidate facts) =>
        facts.AttackedSelf || facts.AttackedOwner || facts.AttackedPack || facts.ThreateningProtected;

    /// <summary>
    /// While returning home, in the pause after a return, or for a target taken in local defense,
    /// the wolf only fights back nearby.
    /// </summary>
    public static bool RequiresLocalDefense(CombatContext context, ThreatCandidate facts) =>
        context.IsReturningHome || context.Now < context.ReturnCooldownUntil || facts.IsLocalDefenseTarget;

    public static bool CanEngage(CombatContext context, ThreatCandidate facts)
    {
        if (!facts.IsAlive || facts.IsTamed || context.IsRetreating || context.Mode == WolfMode.Regroup
            || context.Now < context.SuppressUntil) return false;
        // A blocked target comes back only after it attacks again.
        if (facts.NavigationBlocked && !facts.NewAggressionAfterBlock) return false;
        bool defense = RequiresLocalDefense(context, facts);
        if (defense && (!HasDefensiveThreat(facts)
            || facts.DistanceFromWolf > Math.Min(context.AssistRadius, context.DetectionRadius))) return false;
        if (IsStationed(context.Mode))
        {
            if (facts.DistanceFromAnchor > context.GuardChaseRadius
                || defense && context.WolfDistanceFromAnchor > context.GuardChaseRadius) return false;
        }
        else
        {
            float limit = EscortTargetRadius(context, facts);
            if (facts.DistanceFromLeader > limit
                || (facts.IsManualTarget || defense) && context.WolfDistanceFromLeader > limit) return false;
        }
        if (!facts.IsCurrentTarget && facts.DistanceFromWolf > context.DetectionRadius) return false;
        bool attacked = facts.AttackedSelf || facts.AttackedOwner || facts.AttackedPack;
        if (!attacked && (!facts.IsHostile || !facts.IsDetected)) return false;
        // Deer and hares follow HuntDeer, other wildlife the wildlife setting, unless they threaten.
        return !facts.IsWildlife || HasDefensiveThreat(facts)
            || (facts.IsDeer || facts.IsHare ? context.HuntDeer : !context.IgnoreWildlife);
    }

    /// <summary>
    /// The engageable candidate to fight: an attack mark first, then threats, then the current
    /// target, then the nearest. Negative when none qualifies.
    /// </summary>
    public static int SelectThreat(CombatContext context, List<ThreatCandidate> candidates)
    {
        int best = -1;
        for (int i = 0; i < candidates.Count; i++)
        {
            var facts = candidates[i];
            if (!CanEngage(context, facts)) continue;
            if (best < 0 || Rank(facts) > Rank(candidates[best])
                || Rank(facts) == Rank(candidates[best]) && facts.DistanceFromWolf < candidates[best].DistanceFromWolf)
                best = i;
        }
        return best;
    }

    private static int Rank(ThreatCandidate facts) =>
        (facts.IsManualTarget ? 4 : 0) + (HasDefensiveThreat(facts) ? 2 : 0) + (facts.IsCurrentTarget ? 1 : 0);
}
