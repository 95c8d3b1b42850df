/*
 * Decides whether a point lies in boiling Ashlands water or in lava, and whether a character is
 * exposed to either. Both point checks share a probe slot from GetProbe, and the Queries bits
 * record which answers that slot already holds. ProbeLava keeps the last ground heightmap tile and
 * its frame number, which lets later points in the same frame skip the ground lookup. ResetCache
 * clears all slots and the remembered tile.
 */
using System;
using UnityEngine;
using TorviTor.Core;

namespace TorviTor;

/// <summary>
/// Detects boiling Ashlands water and lava at a point. Each query result is
/// memoized in a point probe until the cache is reset.
/// </summary>
internal static partial class WolfLiquidHazards
{
    private const float MinimumLavaProximity = 0.05f;
    private const float DefaultLavaAirHeight = 3f;
    private const byte WaterQuery = 1, LavaQuery = 2;
    /// <summary>
    /// Colliders on these layers count as cover; a non-terrain hit among them hides lava below.
    /// </summary>
    private static readonly int LavaBlockMask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain");
    private static readonly PointProbe[] Probes = new PointProbe[128];
    private static Heightmap groundTile;
    private static int groundTileFrame = -1;

    internal static bool IsBoilingWater(Vector3 footPoint)
    {
        if (!WolfState.IsFinite(footPoint))
            return false;
        ref PointProbe probe = ref GetProbe(footPoint);
        if ((probe.Queries & WaterQuery) != 0)
            return probe.Water;
        // Boiling water needs a positive Ashlands ocean gradient and a water surface above the
        // foot point.
        probe.Water = WorldGenerator.GetAshlandsOceanGradient(footPoint) > 0f && Floating.GetLiquidLevel(footPoint, 1f, LiquidType.Water) > footPoint.y;
        probe.Queries |= WaterQuery;
        return probe.Water;
    }

    internal static bool IsExposed(Character character)
    {
        if (!character)
            return false;
        Vector3 feet = character.transform.position;
        if (!WolfState.IsFinite(feet))
            return false;
        if (character.GetStandingOnShip() || character.IsAttachedToShip() || character.IsRiding())
            return false;
        // && binds before ||, so lava always counts, but water counts only where the Ashlands
        // ocean gradient is positive.
        return character.InLava() || character.InWater() && WorldGenerator.GetAshlandsOceanGradient(feet) > 0f;
    }

    internal static bool LavaAtPoint(Vector3 feet)
    {
        if (!WolfState.IsFinite(feet))
            return false;
        ref PointProbe probe = ref GetProbe(feet);
        if ((probe.Queries & LavaQuery) != 0)
            return probe.Lava;
        probe.Lava = ProbeLava(feet);
        probe.Queries |= LavaQuery;
        return probe.Lava;
    }

    private static bool ProbeLava(Vector3 feet)
    {
        if (!ZoneSystem.instance || !WorldGenerator.IsAshlands(feet.x, feet.z))
            return false;
        // Reuse this frame's ground tile while the point still lies on it and
        // the tile has no lava heat there.
        if (groundTileFrame == Time.frameCount && groundTile && groundTile.IsPointInside(feet, -0.1f) && !HasLavaHeat(groundTile, feet))
            return false;

        Vector3 tilePoint = feet;
        // GetGroundData rewrites tilePoint, and its y is then used as the ground height.
        ZoneSystem.instance.GetGroundData(ref tilePoint, out _, out _, out _, out Heightmap tile);
        groundTile = tile;
        groundTileFrame = Time.frameCount;
        if (!tile || !HasLavaHeat(tile, tilePoint))
            return false;
        // Feet 1 unit above ground give (3 - 1) / 3 ≈ 0.67, which counts as in lava; at 3 or more
        // units the value is 0 or less and the result is false, and the negated test also rejects
        // NaN.
        float submersion = (DefaultLavaAirHeight - (feet.y - tilePoint.y)) / DefaultLavaAirHeight;
        if (!(submersion > 0f))
            return false;
        // The ray starts 1 unit above the feet and reaches 50 down. A first hit without a
        // Heightmap, such as a piece, means the lava is covered; a miss or a terrain hit leaves
        // the result true.
        if (Physics.Raycast(feet + Vector3.up, Vector3.down, out RaycastHit hit, 50f, LavaBlockMask) && !hit.collider.GetComponent<Heightmap>())
            return false;
        return true;
    }

    private static bool HasLavaHeat(Heightmap tile, Vector3 point)
    {
        // The tile's lava value is smoothed over 0.1 to 1, capped at 1, and must exceed
        // MinimumLavaProximity.
        return Mathf.Min(1f, Utils.SmoothStep(0.1f, 1f, tile.GetLava(point))) > MinimumLavaProximity;
    }

    internal static void ResetCache()
    {
        // Zeroing the slots clears every Queries mask, so each point is computed again.
        Array.Clear(Probes, 0, Probes.Length);
        groundTile = null;
        groundTileFrame = -1;
    }

    private struct PointProbe
    {
        internal int Frame;
        internal Vector3 Point;
        /// <summary>
        /// Holds the WaterQuery and LavaQuery bits; a zeroed probe has neither answer cached.
        /// </summary>
        internal byte Queries;
        internal bool Water, Lava;
    }
}
