namespace TorviTor.Core;

/// <summary>The wolves' engine-free rules.</summary>
public static class WolfPolicy
{
    /// <summary>A guard, or one holding its position, stays where it was stationed.</summary>
    public static bool IsStationed(WolfMode mode) => mode == WolfMode.Active || mode == WolfMode.HoldPosition;
}
