/*
 * Smooths playback across missing blocks. Fill extends the last sample with a decaying tail and
 * marks recovery, then the next Prepare fades the real block in.
 */
using System;
using System.IO.Compression;

namespace BravoLia.Telephone;

/// <summary>
/// Voice continuity between playback blocks: fades in after a gap and fills
/// missing blocks with a decaying tail of the last sample.
/// </summary>
public sealed class PhoneVoiceContinuity
{
    private float last; private bool recovery;

    public short[] Prepare(short[] pcm)
    {
        if (pcm == null || pcm.Length == 0) return pcm;
        if (recovery)
        {
            // The clone leaves the caller's array unchanged. The ramp scales sample i by i/240, or
            // by i over the block length when the block is shorter.
            var shaped = (short[])pcm.Clone();
            var fade = Math.Min(shaped.Length, 240);
            for (var i = 0; i < fade; i++) shaped[i] = (short)((float)shaped[i] * i / fade);
            pcm = shaped; recovery = false;
        }
        last = pcm[pcm.Length - 1];
        return pcm;
    }

    /// <summary>Smooth decaying fill when one playback block is absent.</summary>
    public short[] Fill(int count)
    {
        count = Math.Clamp(count, 0, 38_400);
        var output = new short[count];
        // Each sample is 0.98 times the previous one, so after 100 samples the tail is about 13%
        // of the starting level.
        for (var i = 0; i < count; i++) { last *= 0.98f; output[i] = (short)last; }
        if (count > 0) recovery = true; return output;
    }

    /// <summary>Preserve moderate audio and soft-limit extreme float packets.</summary>
    public static float Limit(float sample)
    {
        if (!float.IsFinite(sample)) return 0f;
        var magnitude = Math.Abs(sample);
        // Values above 0.8 approach but never reach 0.96. For example, 1.0 becomes 0.8 +
        // 0.16·tanh(1.25) ≈ 0.936.
        return magnitude <= 0.8f ? sample
            : Math.Sign(sample) * (0.8f + 0.16f * (float)Math.Tanh((magnitude - 0.8f) / 0.16f));
    }
}
