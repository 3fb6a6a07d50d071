/*
 * Pure functions that turn head state flags and gum angles into 0..1 facial weights for jaw
 * opening, blinking and tongue extension, plus a frame-rate-independent smoothing factor.
 * Non-finite inputs give 0 rather than propagating NaN.
 */
namespace HeadmanPortrait
{
    using System;
    using UnityEngine;

    internal static class FacialMotion
    {
        internal static float Clamp01(float value) { return Math.Max(0f, Math.Min(1f, value)); }

        // Idle keeps the jaw closed. Half open means 50 percent and chase 72
        // percent; a bite follows the native gum-angle delta.
        internal static float SignedDegrees(float angle)
        {
            if (!HeadValidation.Finite(angle)) { return 0f; }
            // Wraps into -180..180: 350 becomes -10, and -190 stays -190 after the modulo and
            // becomes 170.
            float result = angle % 360f;
            if (result > 180f) { result -= 360f; }
            if (result < -180f) { result += 360f; }
            return result;
        }

        internal static float JawOpening(bool bite, float bottomGumPitch, float topGumPitch,
            bool closed, bool halfOpen, bool chase)
        {
            if (bite)
            {
                // Example: bottom 30 and top 350 give 30 - (-10) = 40 degrees, so 40 / 60 is about
                // 0.67; 60 degrees or more clamps to 1 and negative differences to 0.
                float degrees = SignedDegrees(bottomGumPitch) - SignedDegrees(topGumPitch);
                return Clamp01(degrees / 60f);
            }
            // Closed wins over chase, which wins over half open.
            if (closed) { return 0f; }
            if (chase) { return 0.72f; }
            return halfOpen ? 0.5f : 0f;
        }

        internal static float Blink(float elapsed)
        {
            // Outside 0..0.2 seconds the eye is fully open, so a finished or not-yet-started blink
            // returns 0.
            if (elapsed < 0f || elapsed >= 0.2f || !HeadValidation.Finite(elapsed)) { return 0f; }
            // Natural close/hold/open cycle: about 65/40/95 ms.
            if (elapsed < 0.065f) { return Smooth(elapsed / 0.065f); }
            if (elapsed <= 0.105f) { return 1f; }
            // Reopens from 1 at 0.105 s to 0 at 0.2 s.
            return 1f - Smooth((elapsed - 0.105f) / 0.095f);
        }

        internal static float TongueOpening(bool nativeBite, float jawOpening, bool chase, bool closed)
        {
            if (!HeadValidation.Finite(jawOpening)) { return 0f; }
            // Full bite guarantees the distinctive tongue even if the vanilla
            // animator reports zero extension during this model's position.
            if (nativeBite) { return Clamp01(jawOpening); }
            if (closed || !chase) { return 0f; }
            // Scales so the chase jaw value 0.72 gives 0.92; a jaw still smoothing toward it at
            // 0.36 gives 0.46.
            return 0.92f * Clamp01(jawOpening / 0.72f);
        }
        private static float Smooth(float value)
        {
            float t = Clamp01(value);
            // Smoothstep: 0.25 gives 0.15625, 0.5 gives 0.5, with zero slope at both ends.
            return t * t * (3f - 2f * t);
        }

        internal static float Follow(float deltaTime, float speed)
        {
            // Exponential approach factor: speed 10 and a 0.1 s frame give 1 - e^-1, about 0.63,
            // whatever the frame split. Negative speed acts as 0, and a zero, negative or
            // non-finite frame time gives 0.
            return deltaTime > 0f && HeadValidation.Finite(deltaTime) ? 1f - (float)Math.Exp(-Math.Max(0f, speed) * deltaTime) : 0f;
        }
    }
}
