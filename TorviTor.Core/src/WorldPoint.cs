/*
 * Holds an immutable engine-independent 3D position, with a finiteness check and straight-line
 * distance.
 */
namespace TorviTor.Core;

/// <summary>An engine-free world position.</summary>
public readonly struct WorldPoint
{
    public WorldPoint(float x, float y, float z) { X = x; Y = y; Z = z; }

    public float X { get; }
    public float Y { get; }
    public float Z { get; }

    public bool IsFinite => Numbers.IsFinite(X) && Numbers.IsFinite(Y) && Numbers.IsFinite(Z);

    public static float Distance(WorldPoint a, WorldPoint b)
    {
        float dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
        // Euclidean distance: (0,0,0) to (3,4,0) gives sqrt(9+16) = 5.
        return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }
}
