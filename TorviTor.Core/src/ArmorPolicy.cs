/*
 * Turns a bitmask of defeated bosses into an armor bonus: CountBosses counts set bits from a
 * starting boss onward, and CalculateBonus multiplies that count by a per-boss amount, capped.
 */
namespace TorviTor.Core;

/// <summary>Armor bonus scaled by the bosses defeated from a given boss onward.</summary>
public static class ArmorPolicy
{
    public const int BossCount = 5;

    public static int CountBosses(int mask, int firstBoss)
    {
        // The starting boss's own bit must be set; e.g. mask 0b10110 with firstBoss 1 counts bits
        // 1, 2 and 4, giving 3.
        if (firstBoss < 0 || firstBoss >= BossCount || (mask & (1 << firstBoss)) == 0) return 0;
        int count = 0;
        for (int boss = firstBoss; boss < BossCount; boss++)
            if ((mask & (1 << boss)) != 0) count++;
        return count;
    }

    public static float CalculateBonus(int mask, int firstBoss, float perBoss, float cap)
    {
        if (!Numbers.IsFinite(perBoss) || perBoss <= 0 || !Numbers.IsFinite(cap) || cap <= 0) return 0;
        return (float)Math.Min((double)CountBosses(mask, firstBoss) * perBoss, cap);
    }
}
