using UnityEngine;

namespace TorviTor;

internal static partial class WolfLiquidHazards
{
    /// <summary>The probe slot of this point for the current frame, cleared when another point or frame held it.</summary>
    private static ref PointProbe GetProbe(Vector3 point)
    {
        ref PointProbe probe = ref Probes[(point.GetHashCode() & int.MaxValue) % Probes.Length];
        if (probe.Frame != Time.frameCount || probe.Point != point)
            probe = new PointProbe { Frame = Time.frameCount, Point = point };
        return ref probe;
    }
}
