/*
 * Checks which escort group EscortBindings.Pressed picks from the wolf and summon press flags, a
 * shared-key flag and the two chord flags.
 */
using TorviTor.Core;
using Xunit;

namespace TorviTor.Tests.Core;

public class EscortBindingsTests
{
    [Theory]
    [InlineData(true, false, EscortGroup.Wolves)]
    [InlineData(false, true, EscortGroup.Summons)]
    [InlineData(false, false, EscortGroup.All)] // equal chords reach both
    public void ASharedKeyGoesToTheGroupWhoseChordDiffers(bool wolfChord, bool summonChord, EscortGroup expected) =>
        Assert.Equal(expected, EscortBindings.Pressed(true, true, true, wolfChord, summonChord));

    [Fact]
    public void SeparateKeysReachWhateverWasPressed()
    {
        Assert.Equal(EscortGroup.All, EscortBindings.Pressed(true, true, false, true, false));
        // Only the summon press is set, so Summons is expected even with the shared-key flag and
        // the wolf chord set.
        Assert.Equal(EscortGroup.Summons, EscortBindings.Pressed(false, true, true, true, false));
    }
}
