namespace TorviTor.Core
{
    /// <summary>Units: MinDistance and ProgressMeters are meters; StuckSeconds is game-time seconds.</summary>
    public sealed class RescueSettings
    {
        /// <summary>
        /// MinDistance is ignored in guard modes. ProgressMeters and StuckSeconds must be positive
        /// or the tracker stays inactive.
        /// </summary>
        public float MinDistance { get; set; } = 5f;
        public float ProgressMeters { get; set; } = 0.5f;
        public double StuckSeconds { get; set; } = 8.0;
    }
}
