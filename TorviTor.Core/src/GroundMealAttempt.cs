/*
 * Tracks one selected ground meal. Select refuses id 0, or any item while one is active, and bumps
 * Sequence so each selection can be told apart. End only succeeds for the active target, and Reset
 * clears the target without changing Sequence.
 */
namespace TorviTor.Core
{
    /// <summary>Tracks a single selected ground meal at a time.</summary>
    public sealed class GroundMealAttempt
    {
        public int Sequence { get; private set; }
        public int Target { get; private set; }
        public bool Active { get; private set; }

        public bool Select(int item)
        {
            if (item == 0 || Active) return false;
            Target = item;
            Active = true;
            ++Sequence;
            return true;
        }

        public bool End(int item)
        {
            if (!Active || item != Target) return false;
            Active = false;
            return true;
        }

        public void Reset()
        {
            Active = false;
            Target = 0;
        }
    }
}
