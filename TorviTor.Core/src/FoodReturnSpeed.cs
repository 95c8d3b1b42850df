/*
 * Accumulates a time-weighted mean and the maximum of horizontal speed samples, ignoring negative,
 * non-finite or zero-duration samples; for example, 2 m/s over 1 s and 4 m/s over 3 s give Mean (2
 * + 12) / 4 = 3.5.
 */
namespace TorviTor.Core
{
    public sealed class FoodReturnSpeed
    {
        private double speedTime;

        public double Seconds { get; private set; }
        public double Mean => Seconds > 0.0 ? speedTime / Seconds : 0.0;
        public float Peak { get; private set; }

        public void Observe(float speedXZ, float activeSeconds)
        {
            if (!Numbers.IsNonNegativeFinite(speedXZ) || !Numbers.IsFinite(activeSeconds)
                || activeSeconds <= 0f) return;
            Seconds += activeSeconds;
            speedTime += (double)speedXZ * activeSeconds;
            if (speedXZ > Peak) Peak = speedXZ;
        }
    }
}
