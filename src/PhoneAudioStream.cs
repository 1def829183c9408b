/*
 * Receives phone-call audio and plays it. PhoneAudioBuffer holds packets numbered by sequence and
 * releases them in order once each has waited 80 ms, reporting any gaps. PhoneAudioWindow decides
 * whether a sequence number is new within the last 64 accepted. PhoneAudioPlayer runs decoded
 * 16-bit samples through continuity, filter and limiter stages, then queues them into a PCM
 * buffer. A looping streaming AudioClip pulls from that buffer, and Conceal queues filler samples
 * for frames reported missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using LabFusion.Audio;
using LabFusion.Utilities;
using MelonLoader;
using UnityEngine;

namespace BravoLia.Telephone;

public sealed class PhoneAudioBuffer
{
    /// <summary>
    /// Sorted by sequence, so First() in Drain always gives the lowest pending packet; each entry
    /// keeps its arrival time for the playout delay.
    /// </summary>
    private readonly SortedDictionary<uint, (byte[] Pcm, double Received)> pending = new();
    /// <summary>
    /// Last sequence handed to play; 0 means nothing has played since creation or Clear.
    /// </summary>
    private uint played;
    public int Count => pending.Count;

    /// <summary>
    /// Rejects sequence 0, anything at or below the last played, duplicates, null or empty
    /// payloads, and every packet once 32 are pending. Add runs only after all checks pass, and it
    /// returns true so it can end the chain.
    /// </summary>
    public bool Push(uint sequence, byte[] bytes, double now)
        => sequence != 0 && sequence > played && !pending.ContainsKey(sequence) && bytes is { Length: > 0 } && pending.Count < 32 && Add(sequence, bytes, now);
    private bool Add(uint sequence, byte[] bytes, double now) { pending.Add(sequence, (bytes, now)); return true; }

    public void Drain(double now, Action<byte[]> play, Action<int> missing = null)
    {
        while (pending.Count > 0)
        {
            var item = pending.First();
            // Holds back the lowest packet until it is 80 ms old so that out-of-order packets can
            // still arrive; higher sequences wait behind it even if they arrived earlier.
            if (now - item.Value.Received < 0.08) break;
            pending.Remove(item.Key);
            // Example: with played at 5 and the next key 9, missing reports 3 before 9 plays. The
            // count is capped at 20, and no gap is reported for the first packet after Clear.
            if (played != 0 && item.Key > played + 1) missing?.Invoke((int)Math.Min(20, item.Key - played - 1));
            played = item.Key;
            play(item.Value.Pcm);
        }
    }

    public void Clear() { pending.Clear(); played = 0; }

    public static float Limit(float sample)
        => float.IsNaN(sample) || float.IsInfinity(sample) ? 0 : Math.Max(-0.96f, Math.Min(0.96f, sample));
}

public sealed class PhoneAudioWindow
{
    private uint highest;
    private ulong seen;

    /// <summary>
    /// Bit n of seen marks highest - n as accepted. Example: with highest 10, seq 12 shifts seen
    /// left by 2, so 10 moves to bit 2. A later 11 (age 1) is accepted once, and a repeated 10 (age
    /// 2) is refused.
    /// </summary>
    public bool Accept(uint seq)
    {
        if (seq == 0) return false;
        if (seq > highest)
        {
            var shift = seq - highest;
            // Shifts of 64 or more reset the window instead of shifting, because C# uses only the
            // low six bits of a ulong shift count and a shift of 64 would leave seen unchanged.
            seen = shift >= 64 ? 1 : (seen << (int)shift) | 1;
            highest = seq;
            return true;
        }
        var age = highest - seq;
        if (age >= 64) return false;
        var bit = 1UL << (int)age;
        if ((seen & bit) != 0) return false;
        seen |= bit;
        return true;
    }
}

public sealed class PhoneAudioPlayer : IDisposable
{
    public GameObject gameObject { get; }
    public Transform transform => gameObject.transform;
    public AudioSource AudioSource { get; }
    private readonly PhonePcmBuffer buffer;
    private readonly PhoneVoiceFilter filter;
    private readonly PhoneVoiceContinuity continuity = new();
    private readonly AudioClip clip;
    private float lastVolume;
    private readonly Action<Il2CppStructArray<float>> reader;
    private readonly AudioClip.PCMReaderCallback callback;
    private float[] block = Array.Empty<float>();
    private bool disposed;

    public PhoneAudioPlayer()
    {
        var rate = AudioInfo.OutputSampleRate;
        filter = new PhoneVoiceFilter(rate, 18000);
        buffer = new PhonePcmBuffer(rate);
        gameObject = new GameObject("RP_BufferedPhoneAudio");
        AudioSource = gameObject.AddComponent<AudioSource>();
        AudioSource.playOnAwake = false;
        AudioSource.loop = true;
        AudioSource.dopplerLevel = 0;
        AudioSource.bypassReverbZones = true;
        AudioSource.reverbZoneMix = 0;
        // The delegate and its converted callback are held in fields so they stay referenced while
        // the clip keeps calling them.
        reader = Fill;
        callback = (AudioClip.PCMReaderCallback)reader;
        // Creates a one-second mono streaming clip at the output rate; looping playback keeps Fill
        // being called for as long as the source plays.
        clip = AudioClip.Create("RP_PhoneStreamingVoice", rate, 1, rate, true, callback);
        AudioSource.clip = clip;
        AudioSource.Play();
    }

    private void Fill(Il2CppStructArray<float> data)
    {
        // Reuses the managed block across callbacks and reallocates only when the requested length
        // changes.
        if (block.Length != data.Length) block = new float[data.Length];
        buffer.Read(block);
        var ptr = data.Pointer;
        for (var i = 0; i < block.Length; i++)
            InteropUtilities.FloatArrayFastWrite(ptr, IntPtr.Size, i, block[i]);
    }

    public void Push(short[] pcm, float volume)
    {
        if (pcm == null) return;
        // Remembered so that concealment samples play at the volume of the last real packet.
        lastVolume = volume;
        pcm = continuity.Prepare(pcm);
        var processed = new short[pcm.Length];
        for (var i = 0; i < pcm.Length; i++)
            processed[i] = (short)Math.Clamp(PhoneVoiceContinuity.Limit(filter.Process(pcm[i] / 32768.0f)) * 32767.0f, -32767, 32767);
        buffer.Push(processed, volume);
    }

    public void Conceal(int frames)
    {
        // Each frame is 10 ms of samples. At 48000 Hz, 3 missing frames become 1440 samples; the
        // count is clamped to between 0 and 20 frames.
        var filler = continuity.Fill(Math.Clamp(frames, 0, 20) * AudioInfo.OutputSampleRate / 100);
        var processed = new short[filler.Length];
        for (var i = 0; i < filler.Length; i++)
            processed[i] = (short)(PhoneVoiceContinuity.Limit(filter.Process(filler[i] / 32768.0f)) * 32767.0f);
        buffer.Push(processed, lastVolume);
    }

    public void Dispose()
    {
        // The flag makes repeated Dispose calls return without doing anything.
        if (disposed) return;
        disposed = true;
        buffer.Dispose();
        AudioSource.Stop();
        UnityEngine.Object.Destroy(gameObject);
        UnityEngine.Object.Destroy(clip);
    }
}
