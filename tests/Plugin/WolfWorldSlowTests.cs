using UnityEngine;
using Xunit;

namespace TorviTor.Tests.Plugin;

/// <summary>Jobs timed on the wall clock: frames paced in real time for as long as they wait.</summary>
public class WolfWorldSlowTests : WolfWorldTest
{
    [Fact]
    public void GuardStuckAwayFromHomeIsPlacedBackByTheSimpleRecovery()
    {
        Set("Rescate", "GuardStuckSeconds", 15f);
        var wolf = Guard(Vector3.zero);
        wolf.m_speed = wolf.m_runSpeed = 0;
        wolf.transform.position = new Vector3(30, 0, 0);

        Assert.False(Until(() => Logged("TORVITOR_GUARD_RESCUE"), 14));
        Assert.True(Until(() => Logged("TORVITOR_GUARD_RESCUE"), 6));
        Assert.Contains(Log, line => line.Contains("TORVITOR_GUARD_RESCUE") && line.Contains("success=True"));
        Assert.Equal("Recuperado", Activity(wolf));
        Assert.InRange(Flat(wolf.transform.position, Vector3.zero), 0f, 3f);
    }
}
