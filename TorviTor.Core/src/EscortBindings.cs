namespace TorviTor.Core;

/// <summary>Decide a shared key's target with disjoint modifiers, preserving its old fallback.</summary>
public static class EscortBindings
{
    /// <summary>When wolves and summons share a key, their chord modifiers must differ.</summary>
    public static EscortGroup Pressed(bool wolves, bool summons, bool sameMainKey,
                                      bool wolfChord, bool summonChord)
    {
        // Differing chords pick exactly one group. Otherwise the flags combine, so both bound with
        // equal chords yields Wolves | Summons.
        return wolves && summons && sameMainKey && wolfChord != summonChord
            ? wolfChord ? EscortGroup.Wolves : EscortGroup.Summons
            : (wolves ? EscortGroup.Wolves : 0)
            | (summons ? EscortGroup.Summons : 0);
    }
}
