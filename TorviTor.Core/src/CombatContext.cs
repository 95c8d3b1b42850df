namespace TorviTor.Core;

/// <summary>The wolf's own side of a combat decision, refreshed every tick. Times are WolfAiClock seconds, distances metres.</summary>
public sealed class CombatContext
{
    public WolfMode Mode { get; set; }
    public double Now { get; set; }
    /// <summary>No new fights before this time (after an order).</summary>
    public double SuppressUntil { get; set; }
    public bool IsReturningHome { get; set; }
    public bool IsRetreating { get; set; }
    public bool IgnoreWildlife { get; set; }
    public bool HuntDeer { get; set; }
    public float GuardRadius { get; set; }
    public float GuardChaseRadius { get; set; }
    public double ReturnCooldownUntil { get; set; }
    /// <summary>How far from the leader an escort and its target may go in an automatic chase.</summary>
    public float FollowLeashRadius { get; set; }
    public float ManualAttackRadius { get; set; }
    public float DetectionRadius { get; set; }
    public float AssistRadius { get; set; }
    /// <summary>Horizontal distance from home.</summary>
    public float WolfDistanceFromAnchor { get; set; }
    public float WolfDistanceFromLeader { get; set; }
}

/// <summary>What a wolf knows about one possible target.</summary>
public sealed class ThreatCandidate
{
    public bool IsAlive { get; set; }
    public bool IsTamed { get; set; }
    public bool IsHostile { get; set; }
    public bool IsWildlife { get; set; }
    public bool IsDeer { get; set; }
    public bool IsHare { get; set; }
    public bool IsCurrentTarget { get; set; }
    public bool IsManualTarget { get; set; }
    public bool IsLocalDefenseTarget { get; set; }
    public bool NavigationBlocked { get; set; }
    public bool NewAggressionAfterBlock { get; set; }
    public bool IsDetected { get; set; }
    public bool AttackedSelf { get; set; }
    public bool AttackedPack { get; set; }
    public bool AttackedOwner { get; set; }
    /// <summary>Going for this wolf, its leader, or a player or wolf nearby.</summary>
    public bool ThreateningProtected { get; set; }
    public float DistanceFromWolf { get; set; }
    /// <summary>Horizontal distance from the wolf's home.</summary>
    public float DistanceFromAnchor { get; set; }
    public float DistanceFromLeader { get; set; }
}
