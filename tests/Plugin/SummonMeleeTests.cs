/*
 * Checks that a skeleton's sword swing hurts only its foe, even with its owner and a spirit
 * standing in the arc just behind.
 */
using UnityEngine;
using Xunit;

namespace TorviTor.Tests.Plugin;

public class SummonMeleeTests : SummonTest
{
    [Fact]
    public void ASummonsSwingHitsItsFoeAndSparesItsOwnerAndTheOtherSummons()
    {
        Set("NextArcher", false, "Invocaciones local");
        Character skeleton = Cast(SkeletonStaff), spirit = Cast(SpiritStaff);
        Character foe = Spawn("Greydwarf", new Vector3(0f, 0f, 6f));
        // The owner and the spirit stand just behind the foe, in the sword's arc.
        Player.transform.position = new Vector3(-0.6f, 0f, 7f);
        spirit.transform.position = new Vector3(0.6f, 0f, 7f);
        // A speed of zero keeps the spirit in place inside the arc.
        spirit.m_speed = spirit.m_runSpeed = 0f;
        var hurt = new List<Character>();
        foreach (var character in new[] { foe, Player, spirit, skeleton }) character.m_onDamaged += (_, _) => hurt.Add(character);
        World.Frames(150);
        // Distinct collapses repeated hits, so the foe must be the only character ever hurt.
        Assert.Equal([foe], hurt.Distinct());
    }
}
