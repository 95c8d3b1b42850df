/*
 * The multiplier stays 1 with no bonus or an unreadable skill, and it reaches 2 when both skill
 * and bonus are capped.
 */
using TorviTor.Core;
using Xunit;

namespace TorviTor.Tests.Core;

public class MountStaminaPolicyTests
{
    [Theory]
    [InlineData(0.5f, 40, 1.2f)]
    [InlineData(3, 150, 2)]    // skill and bonus are capped
    [InlineData(0.5f, 0, 1)]
    [InlineData(float.NaN, 40, 1)]
    public void MultiplierGrowsWithSkillAndBonus(float skill, float bonus, float expected) =>
        Assert.Equal(expected, MountStaminaPolicy.Multiplier(skill, bonus), 5);
}
