/*
 * Defines the plain enums shared by companion code: escort groups as combinable bit flags, gesture
 * orders, food-trip phases, escort boundaries, and the outcomes of food attempts, rescue and
 * recovery checks, command handling and a wolf's stored mode. Many members are aliases of an
 * earlier one.
 */
namespace TorviTor.Core;

/// <summary>Which companions an escort command reaches.</summary>
[Flags]
public enum EscortGroup
{
    /// <summary>
    /// None is 0 and All sets both bits (3), so groups combine and test as bit masks.
    /// </summary>
    None = 0,
    Wolves = 1,
    Forward = Wolves,
    Summons = 2,
    Summon = Summons,
    All = Wolves | Summons
}

public enum GestureOrder { None, Attack, Regroup }

public enum GuardFoodTripPhase { None, Approaching, ReturnRequired }

public enum EscortBoundary { Stay, WolfFar, TargetFar, WolfFarAndTargetFar }

public enum FoodAttemptResult
{
    Continue,
    Advanced = Continue,
    Blocked,
    Deferred = Blocked,
    NoRoute,
    Dry = NoRoute,
    TimeLimit,
    Expired = TimeLimit,
    NoProgress
}

public enum RescueAssessment
{
    Inactive,
    GracePeriod,
    Waiting,
    Progressing,
    Making = Progressing,
    Stuck,
    Threshold = Stuck,
    EscortRecovery = Stuck
}

public enum SimpleGuardRecoveryAssessment
{
    Inactive,
    NotEligible = Inactive,
    NotSampled,
    Cooldown,
    Waiting,
    Progressing,
    Ready,
    Threshold = Ready
}

public enum CommandDisposition
{
    Reject,
    AlreadyApplied,
    Duplicate = AlreadyApplied,
    Apply,
    Accept = Apply
}

/// <summary>A wolf's mode as stored in its ZDO (0..3).</summary>
public enum WolfMode
{
    Active = 0,
    /// <summary>
    /// Guard equals Active (0), and Escort and Attacking equal Follow (1), so a stored mode cannot
    /// tell these names apart.
    /// </summary>
    Guard = Active,
    Follow = 1,
    Escort = Follow,
    Attacking = Follow,
    Regroup = 2,
    HoldPosition = 3
}
