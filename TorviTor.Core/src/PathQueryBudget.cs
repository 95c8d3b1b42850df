/*
 * Counts searches per frame number. Regular callers may take 16, and emergency callers may go on
 * up to 20 in total, so the last 4 are kept for emergencies. TryTake resets the count when the
 * frame number changes; Available alone never does.
 */
namespace TorviTor.Core
{
    /// <summary>Bounds expensive native searches per world frame.</summary>
    public sealed class PathQueryBudget
    {
        public const int RegularLimit = 16;
        public const int TotalLimit = 20;
        private int lastFrame = -1;
        private int used;

        public bool Available(int frame, bool emergency = false)
        {
            if (frame == lastFrame) return used < (emergency ? TotalLimit : RegularLimit);
            return true;
        }

        public bool TryTake(int frame, bool emergency = false)
        {
            if (frame != lastFrame) { lastFrame = frame; used = 0; }
            if (!Available(frame, emergency)) return false;
            ++used;
            return true;
        }
    }
}
