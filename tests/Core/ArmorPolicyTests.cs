/*
 * Checks ArmorPolicy. Bosses are the set bits of the mask from the first bit onward, with none
 * counted when that bit is clear. The bonus is paid per boss, capped at a limit and never
 * negative.
 */
using TorviTor.Core;
using Xunit;

namespace TorviTor.Tests.Core;

public class ArmorPolicyTests
{
    [Theory]
    [InlineData(0b10110, 1, 3)]
    [InlineData(0b10101, 1, 0)] // the first boss counted is not defeated
    [InlineData(0b11111, 5, 0)]
    public void CountsDefeatedBossesFromTheFirstOnward(int mask, int first, int expected) =>
        Assert.Equal(expected, ArmorPolicy.CountBosses(mask, first));

    [Fact]
    public void BonusIsPerBossUpToTheCapAndNeverNegative()
    {
        // Counting from bit 1, 0b10110 holds bits 1, 2 and 4, so three bosses at 2 each give 6.
        Assert.Equal(6, ArmorPolicy.CalculateBonus(0b10110, 1, 2, 10));
        Assert.Equal(5, ArmorPolicy.CalculateBonus(0b10110, 1, 2, 5));
        Assert.Equal(0, ArmorPolicy.CalculateBonus(0b10110, 1, -2, 5));
    }
}
