/*
 * Food counts as inaccessible when it lies under water deeper than swim depth plus consume range
 * and is not already in range; depth 3, swim 1 and range 1.5 give 2 > 1.5. Invalid input counts as
 * accessible.
 */
namespace TorviTor.Core
{
    public static class SubmergedFoodPolicy
    {
        public static bool IsInaccessible(float waterDepth, float swimDepth, float consumeRange, float distance3D)
        {
            if (!Numbers.IsFinite(waterDepth) || !Numbers.IsNonNegativeFinite(swimDepth)
                || !Numbers.IsNonNegativeFinite(consumeRange) || !Numbers.IsNonNegativeFinite(distance3D)) return false;
            if (waterDepth <= 0f || distance3D <= consumeRange) return false;
            return (double)waterDepth - swimDepth > consumeRange;
        }
    }
}
