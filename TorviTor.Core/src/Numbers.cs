namespace TorviTor.Core;

public static class Numbers
{
    /// <summary>Neither NaN nor an infinity. Floats widen to double exactly.</summary>
    public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    public static bool IsNonNegativeFinite(float value) => IsFinite(value) && value >= 0;
}
