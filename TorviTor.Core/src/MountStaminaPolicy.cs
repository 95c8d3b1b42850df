/*
 * Converts a skill factor and a bonus percentage into a stamina multiplier of 1 + clamp(skill, 0,
 * 1) × min(bonus, 100) / 100, so 0.5 and 40 give 1.2; a non-finite or non-positive bonus gives 1.
 */
using System;

namespace TorviTor.Core
{
    public static class MountStaminaPolicy
    {
        public static float Multiplier(float skillFactor, float bonusPercent)
        {
            if (!Finite(skillFactor) || !Finite(bonusPercent) || bonusPercent <= 0f) return 1f;
            float bounded = Math.Max(0f, Math.Min(1f, skillFactor));
            return 1f + bounded * Math.Min(100f, bonusPercent) * 0.01f;
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
