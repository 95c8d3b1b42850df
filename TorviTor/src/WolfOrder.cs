namespace TorviTor
{
    /// <summary>A command to wolves, sent on the wire as its int value (0..3).</summary>
    public enum WolfOrder
    {
        Follow = 0,
        GuardHere = 1,
        Stay = GuardHere,
        Regroup = 2,
        Attack = 3
    }
}
