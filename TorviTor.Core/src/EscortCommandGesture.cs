namespace TorviTor.Core;

/// <summary>
/// Turns a quick command key into an attack order, or into a Regroup when the key
/// is pressed again within the window. After a Regroup, further presses within
/// the window do not recall again.
/// </summary>
public sealed class EscortCommandGesture<T> where T : class
{
    private T? target;
    private double started;
    private double deadline;
    private bool regrouped;

    public bool Pending { get; private set; }

    public bool StartsNewGestureAt(double now)
    {
        // A new gesture starts when idle, when the clock went backwards, or once the deadline has
        // passed.
        return (!Pending && !regrouped) || now < started || now > deadline;
    }

    public GestureOrder Advance(double now, bool pressed, T? aimedTarget,
                                double window, out T? attackTarget)
    {
        attackTarget = null;
        // A non-finite time or a non-positive window clears all state.
        if (!Numbers.IsFinite(now) || !Numbers.IsFinite(window) || window <= 0)
        {
            Reset();
            return GestureOrder.None;
        }

        if (now < started) Reset();
        if (pressed && !StartsNewGestureAt(now))
        {
            // One unified command: a second quick key converts the pending
            // attack into a first-time Regroup instead of firing both.
            bool firedSingleAttack = Pending;
            // A second press drops the pending attack. Restarting the window with Pending false
            // makes further presses inside it return None.
            target = null;
            Pending = false;
            regrouped = true;
            started = now;
            deadline = now + window;
            return firedSingleAttack ? GestureOrder.Regroup : GestureOrder.None;
        }

        // An attack only fires on the first Advance after the deadline. Example: a press at 10.0
        // with window 0.3 fires on the first call after 10.3.
        if (Pending && now > deadline)
        {
            attackTarget = target;
            Reset();
        }
        // A press in the same call that fired an attack starts the next pending attack.
        if (pressed)
        {
            started = now;
            deadline = now + window;
            target = aimedTarget;
            Pending = true;
            regrouped = false;
        }
        return attackTarget is null ? GestureOrder.None : GestureOrder.Attack;
    }

    public void Reset()
    {
        Pending = false;
        regrouped = false;
        target = null;
    }
}
