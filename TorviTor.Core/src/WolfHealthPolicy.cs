namespace TorviTor.Core;

/// <summary>A tamed wolf's maximum health raised by the defeated bosses.</summary>
public static class WolfHealthPolicy
{
    /// <summary>
    /// Adds percentPerBoss of the normal maximum per boss, up to the cap; a cap below normal never
    /// lowers it. With 30 % and five bosses a 240 wolf gets 600.
    /// </summary>
    public static float CalculateMax(float normalMax, int bossCount, float percentPerBoss, float cap) =>
        Math.Max(normalMax, Math.Min(normalMax * (1 + bossCount * percentPerBoss / 100f), cap));

    /// <summary>Keeps the health fraction: 150 of 300 becomes 225 of 450.</summary>
    public static float PreserveFraction(float health, float oldMax, float newMax) => health / oldMax * newMax;
}
