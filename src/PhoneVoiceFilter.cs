/*
 * Band-limits voice like a telephone line: a 75 Hz second-order high-pass followed by two
 * identical second-order low-pass sections at the cutoff. Each section keeps its delay state
 * between calls, so consecutive blocks filter as one continuous signal.
 */
using System;

namespace BravoLia.Telephone;

/// <summary>Stateful telephone-band filter whose transients remain block-to-block continuous.</summary>
public sealed class PhoneVoiceFilter
{
    private readonly Section high, low1, low2;

    public PhoneVoiceFilter(int rate, double cutoff)
    {
        if (rate < 8000 || rate > 192_000) throw new ArgumentOutOfRangeException(nameof(rate));
        // The cutoff is clamped to between 100 Hz and 45% of the rate. At 8000 Hz the highest
        // allowed cutoff is 3600 Hz.
        cutoff = Math.Clamp(cutoff, 100d, rate * 0.45d);
        high = new Section(rate, 75d, true);
        low1 = new Section(rate, cutoff, false);
        low2 = new Section(rate, cutoff, false);
    }

    public float Process(float x)
    {
        if (!float.IsFinite(x)) x = 0f;
        // Non-finite input becomes 0 and is clipped to ±1 before filtering.
        return (float)low2.Process(low1.Process(high.Process(Math.Clamp(x, -1f, 1f))));
    }

    private sealed class Section
    {
        private readonly double b0, b1, b2, a1, a2;
        private double z1, z2;

        public Section(int rate, double cutoff, bool high)
        {
            var w = 2 * Math.PI * cutoff / rate;
            var c = Math.Cos(w);
            // A Q of 1/√2 gives a Butterworth response; all coefficients are normalized by 1 +
            // alpha.
            var alpha = Math.Sin(w) / Math.Sqrt(2);
            var divisor = 1 + alpha;
            var numerator = high ? (1 + c) / 2 : (1 - c) / 2;
            b0 = numerator / divisor;
            b1 = (high ? -2 : 2) * numerator / divisor;
            b2 = numerator / divisor;
            a1 = -2 * c / divisor;
            a2 = (1 - alpha) / divisor;
        }

        public double Process(double x)
        {
            // Transposed direct form II: z1 and z2 carry the two delayed terms to the next sample.
            var y = b0 * x + z1;
            z1 = b1 * x - a1 * y + z2;
            z2 = b2 * x - a2 * y;
            return y;
        }
    }
}
