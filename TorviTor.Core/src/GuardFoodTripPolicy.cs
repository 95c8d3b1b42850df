/*
 * Tracks a guard's trip away from home for food. Begin moves the phase from None to Approaching
 * when the food lies outside the guard radius or the route leaves home. Observe or Interrupt turn
 * Approaching into ReturnRequired, and arriving home in ReturnRequired resets the phase to None.
 * CanSelect keeps an approach on its one target and refuses any food until the return is done.
 */
namespace TorviTor.Core
{
    /// <summary>Owns local guard food-trip phase state; engine adapters remain outside this class.</summary>
    public sealed class GuardFoodTripPolicy
    {
        private int target;
        private double startedAt;
        private double lastNow;

        public double AttemptTimeout { get; set; } = 30.0;
        public GuardFoodTripPhase Phase { get; private set; }
        public bool Pending => Phase != GuardFoodTripPhase.None;
        public bool Approaching => Phase == GuardFoodTripPhase.Approaching;
        public bool ReturnRequired => Phase == GuardFoodTripPhase.ReturnRequired;

        public static bool WithinBounds(float distanceFromHome, float guardRadius, float foodSearchRadius)
        {
            // Checking the sum catches radii that are each finite but overflow to infinity
            // together. For example, guard radius 10 and search radius 5 allow food up to 15 from
            // home.
            return Numbers.IsNonNegativeFinite(distanceFromHome)
                && Numbers.IsNonNegativeFinite(guardRadius)
                && Numbers.IsNonNegativeFinite(foodSearchRadius)
                && Numbers.IsFinite(guardRadius + foodSearchRadius)
                && distanceFromHome <= guardRadius + foodSearchRadius;
        }

        public bool CanSelect(int foodId, float distanceFromHome, float guardRadius, float foodSearchRadius)
        {
            return foodId != 0 && WithinBounds(distanceFromHome, guardRadius, foodSearchRadius)
                && !ReturnRequired && (!Approaching || foodId == target);
        }

        public bool Begin(int foodId, double now, float distanceFromHome,
                          float guardRadius, float foodSearchRadius,
                          bool routeLeavesHome = false)
        {
            if (!Numbers.IsFinite(now)
                || !CanSelect(foodId, distanceFromHome, guardRadius, foodSearchRadius)) return false;
            // Food within the guard radius on a route that stays home needs no trip, so Begin
            // returns true without changing state. An already pending trip keeps its target and
            // start time.
            bool startsTrip = distanceFromHome > guardRadius || routeLeavesHome;
            if (!Pending && startsTrip)
            {
                target = foodId;
                startedAt = lastNow = now;
                Phase = GuardFoodTripPhase.Approaching;
            }
            return true;
        }

        public bool IsTarget(int foodId) { return Approaching && foodId != 0 && foodId == target; }

        public void Observe(double now, bool retainsMeal, bool withinBounds, bool interrupted, bool arrivedHome)
        {
            if (!Pending) return;
            if (Approaching)
            {
                bool clockBroken = !Numbers.IsFinite(now) || now < lastNow;
                // A non-finite or non-positive AttemptTimeout counts as already timed out, so the
                // approach ends on the first Observe.
                bool timedOut = !Numbers.IsFinite(AttemptTimeout) || AttemptTimeout <= 0.0
                                || now - startedAt >= AttemptTimeout;
                if (clockBroken || !retainsMeal || !withinBounds || interrupted || timedOut)
                    Interrupt();
            }
            if (Numbers.IsFinite(now)) lastNow = now;
            // arrivedHome is checked after the interruption step, so a trip interrupted in this
            // same call still resets if the guard is already home.
            if (ReturnRequired && arrivedHome) Reset();
        }

        public void Interrupt()
        {
            if (Pending) Phase = GuardFoodTripPhase.ReturnRequired;
        }

        /// <summary>
        /// Rebuilds state from a saved flag. A pending trip comes back as ReturnRequired with no
        /// target, because the flag carries neither the target nor the start time.
        /// </summary>
        public void Restore(bool pending)
        {
            Reset();
            if (pending) Phase = GuardFoodTripPhase.ReturnRequired;
        }

        public void Reset()
        {
            Phase = GuardFoodTripPhase.None;
            target = 0;
            startedAt = lastNow = 0.0;
        }
    }
}
