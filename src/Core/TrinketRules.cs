using System;
using System.Collections.Generic;
using System.Globalization;

namespace SpellBrigadeTrinkets.Core
{
    public static class TrinketRules
    {
        // Picking a timed trinket adds its duration to whatever remains, up to the cap.
        public static float AddTime(float now, float currentEnd, float seconds, float cap)
        {
            // Example: 3 s left, an 8 s pickup and a cap of 10 give min(11, 10) = 10, so the buff
            // ends at now + 10. A single pickup longer than the cap still gets its full seconds.
            // Negative seconds add nothing.
            float remaining = Math.Max(0f, currentEnd - now);
            float total = Math.Min(remaining + Math.Max(0f, seconds), Math.Max(cap, seconds));
            return now + total;
        }

        // Weighted gamble; roll is 0..1.
        public static TrinketKind? Pick(IReadOnlyList<(TrinketKind kind, float weight)> weights, double roll)
        {
            double total = 0;
            // Negative weights count as zero, and such kinds can never be picked.
            foreach ((TrinketKind _, float w) in weights) total += Math.Max(0f, w);
            if (total <= 0) return null;
            // The clamp keeps a roll of 1.0 from landing exactly on the total. Example: weights 1
            // and 3 with a roll of 0.3 give point 1.2, which picks the second kind.
            double point = Math.Clamp(roll, 0, 0.999999) * total;
            double sum = 0;
            foreach ((TrinketKind kind, float weight) in weights)
            {
                if (weight <= 0) continue;
                sum += weight;
                if (point < sum) return kind;
            }
            // Floating-point edge: fall back to the last positive-weight kind.
            for (int i = weights.Count - 1; i >= 0; i--)
                if (weights[i].weight > 0) return weights[i].kind;
            return null;
        }

        // How much of a buff's stack to convert into a displayed countdown piece.
        // Zero while the current piece still runs or when less than minPiece remains.
        public static float NextPiece(float now, float pieceEnd, float totalEnd, float minPiece = 0.25f)
        {
            if (now < pieceEnd) return 0f;
            float available = totalEnd - now;
            // A remainder shorter than minPiece yields 0, the same as a piece still running.
            return available >= minPiece ? available : 0f;
        }

        // Remaining fraction of a timed effect, for HUD bars.
        public static float Fraction(float now, float end, float full)
        {
            if (full <= 0f) return 0f;
            return Math.Clamp((end - now) / full, 0f, 1f);
        }

        // Effect text for the HUD card. Strength 18.0 -> "18"; 6.5 -> "6.5".
        public static string EffectLine(TrinketDef def, TrinketTuning t)
        {
            // Strengths within 0.01 of a whole number print as integers. Seconds are always
            // rounded to whole numbers with MathF.Round's default to-even rule, so 6.5 prints "6"
            // and 7.5 prints "8".
            string strength = Math.Abs(t.Strength - MathF.Round(t.Strength)) < 0.01f
                ? ((int)MathF.Round(t.Strength)).ToString(CultureInfo.InvariantCulture)
                : t.Strength.ToString("0.#", CultureInfo.InvariantCulture);
            string seconds = ((int)MathF.Round(t.Seconds)).ToString(CultureInfo.InvariantCulture);
            return string.Format(CultureInfo.InvariantCulture, def.EffectText, strength, seconds);
        }

        // Orb opacity: solid until its last blinkSeconds, then blinking until it expires.
        public static float OrbAlpha(float age, float lifetime, float blinkSeconds)
        {
            // A lifetime of zero or less is drawn solid regardless of age.
            if (lifetime <= 0f) return 1f;
            float remaining = lifetime - age;
            if (remaining <= 0f) return 0f;
            if (remaining >= blinkSeconds || blinkSeconds <= 0f) return 1f;
            // The cosine of remaining × 8π repeats every 0.25 s, so the orb blinks four times a
            // second, with alpha between 0.35 and 1.
            return 0.35f + 0.65f * (0.5f + 0.5f * MathF.Cos(remaining * MathF.PI * 8f));
        }
    }
}
