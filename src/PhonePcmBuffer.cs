/*
 * Ring buffer of received voice samples, shared by Push and Read under one lock. Push appends
 * scaled PCM and drops the oldest samples beyond half a second. Read waits for a 120 ms warm-up,
 * fades in at each start, and decays smoothly to silence on underrun.
 */
namespace BravoLia.Telephone;

public sealed class PhonePcmBuffer
{
    private readonly float[] samples;
    private readonly int warmup;
    private readonly int fade;
    private readonly int maximum;
    private readonly object gate = new();
    private int read;
    private int count;
    private bool started;
    private bool disposed;
    private float previous;
    private float gain;

    public int Count { get { lock (gate) return count; } }

    public PhonePcmBuffer(int rate)
    {
        if (rate < 8000 || rate > 192_000) throw new ArgumentOutOfRangeException(nameof(rate));
        // At 48000 Hz this gives 48000 samples of storage, a warm-up of 5760, a fade of 240 and at
        // most 24000 queued. Since maximum is half the array, writes never reach unread samples.
        samples = new float[rate];
        warmup = rate * 120 / 1000;
        fade = Math.Max(16, rate / 200);
        maximum = rate / 2;
    }

    public void Push(short[] pcm, float volume)
    {
        if (pcm == null || pcm.Length == 0) return;
        volume = float.IsNaN(volume) || float.IsInfinity(volume) ? 0
            : Math.Max(0, Math.Min(1, volume));
        lock (gate)
        {
            if (disposed) return;
            // Only the last room samples of a long chunk are kept. An overflow drops the oldest
            // samples and restarts warm-up and fade.
            int room = Math.Min(pcm.Length, maximum);
            if (count + room > maximum)
            {
                int drop = count + room - maximum;
                read = (read + drop) % samples.Length;
                count -= drop;
                started = false;
                gain = 0;
            }
            for (int i = pcm.Length - room; i < pcm.Length; i++)
            {
                samples[(read + count) % samples.Length] =
                    PhoneAudioBuffer.Limit(pcm[i] / 32768f * volume);
                count++;
            }
        }
    }

    public void Read(float[] output)
    {
        lock (gate)
        {
            for (int i = 0; i < output.Length; i++)
            {
                if (!started && count >= warmup) { started = true; gain = 0; }
                if (!disposed && started && count > 0)
                {
                    float sample = samples[read];
                    read = (read + 1) % samples.Length;
                    count--;
                    // Gain rises by 1/fade per sample and reaches full volume after fade samples.
                    gain = Math.Min(1, gain + 1f / fade);
                    previous = sample * gain;
                    output[i] = previous;
                }
                else
                {
                    // On underrun the last value decays by 4% per sample instead of jumping to
                    // zero. An empty buffer then has to warm up again.
                    previous *= .96f;
                    if (Math.Abs(previous) < .00001f) previous = 0;
                    output[i] = previous;
                    if (started && count == 0) { started = false; gain = 0; }
                }
            }
        }
    }

    public void Dispose()
    {
        lock (gate) { disposed = true; count = 0; started = false; previous = gain = 0; }
    }
}
