/*
 * Mixes the voices of nearby players into local phone audio while a note recording, a live
 * broadcast or a speaker call is active. A Harmony prefix passes each received voice packet to
 * PhoneAmbientCapture, which checks scope, distance and data, decodes the packet and queues its
 * samples per speaker in PhoneAmbientBuffer. Mix then drains those queues into a local frame and
 * soft-limits the peaks. A change of scope clears all buffered audio, so nothing carries over
 * between activities.
 */
using HarmonyLib;
using LabFusion.Player;
using LabFusion.Voice;
using LabFusion.Voice.Unity;
using UnityEngine;

namespace BravoLia.Telephone;

/// <summary>Bounded mix of nearby voice into outgoing phone audio.</summary>
public sealed class PhoneAmbientBuffer
{
    private sealed class Track
    {
        public double Last;
        public int Rate;
        public float Gain;
        public readonly Queue<short> Samples = new();
    }

    private readonly Dictionary<ulong, Track> tracks = new();

    public void Clear() => tracks.Clear();

    public void Add(ulong actor, short[] pcm, int rate, float gain, double now)
    {
        if (pcm == null || rate < 8000 || rate > 192000 || !float.IsFinite(gain) || gain <= 0)
            return;
        if (!tracks.TryGetValue(actor, out var track)) {
            // Speakers beyond eight are ignored, which bounds memory and mixing cost. Speakers
            // that already have a track keep updating.
            if (tracks.Count >= 8) return;
            tracks[actor] = track = new Track();
        }
        // Queued samples at another rate would play at the wrong speed, so they are discarded.
        if (track.Rate != rate) track.Samples.Clear();
        track.Rate = rate; track.Gain = Math.Clamp(gain, 0f, 0.7f); track.Last = now;
        // Only the newest rate/4 samples of a packet are used. For example, at 48000 Hz a
        // 20000-sample packet keeps its last 12000.
        int add = Math.Min(pcm.Length, rate / 4);
        // Retain at most one quarter second per nearby speaker.
        while (track.Samples.Count + add > rate / 4) track.Samples.Dequeue();
        // Example at 48000 Hz: with 10000 samples queued and 4000 arriving, 2000 of the oldest are
        // dropped first.
        for (int i = pcm.Length - add; i < pcm.Length; i++) track.Samples.Enqueue(pcm[i]);
    }

    public short[] Mix(short[] own, int rate, double now, Func<ulong, bool> allowed)
    {
        // Drops tracks silent for more than 0.3 s, tracks the caller no longer allows and tracks
        // at another rate than this frame.
        foreach (var id in tracks.Keys.ToArray())
            if (now - tracks[id].Last > 0.3 || !allowed(id) || tracks[id].Rate != rate)
                tracks.Remove(id);
        // With nothing to mix, the caller's own array is returned, not a copy.
        if (tracks.Count == 0) return own;
        var mix = new short[own.Length];
        for (int i = 0; i < own.Length; i++) {
            double sum = own[i] / 32768.0;
            // Each output sample takes one queued sample per track. A track that runs dry adds
            // nothing.
            foreach (var track in tracks.Values)
                if (track.Samples.Count > 0)
                    sum += track.Samples.Dequeue() / 32768.0 * track.Gain;
            // Soft-limit only the peaks above 0.85.
            double magnitude = Math.Abs(sum);
            // Example: a sum of 1.0 becomes 0.85 + 0.15·tanh(1) ≈ 0.964, so the output approaches
            // 1.0 but never exceeds it.
            if (magnitude > 0.85)
                sum = Math.Sign(sum) * (0.85 + 0.15 * Math.Tanh((magnitude - 0.85) / 0.15));
            mix[i] = (short)Math.Clamp(sum * 32767.0, -32767, 32767);
        }
        return mix;
    }
}

public sealed class PhoneAmbientCapture
{
    private readonly PhoneAmbientBuffer buffer = new();
    private string scope = "";

    /// <summary>
    /// A recording wins over a broadcast, and a broadcast wins over a speaker call. The note scope
    /// includes the token, so a new unlock counts as a new scope. An empty string means nothing is
    /// captured.
    /// </summary>
    private string Scope(PhoneMod mod)
        => mod.Notes?.Recording == true ? "note/" + mod.ScreenOwner + "/" + mod.Access.Token
            : mod.IsCasting ? "live/" + mod.Live.Active!.Id
            : mod.CallActive && mod.View.Call.Speaker ? "call/" + mod.View.Call.Id : "";

    private bool Nearby(PhoneMod mod, ulong actor)
    {
        var other = PlayerIDManager.GetPlayerID(actor);
        if (other == null || !other.IsValid || other.IsMe
            || mod.CallActive && mod.View.Call.Peer == actor
            || !PhoneMod.VoiceHead(other, out var position)) return false;
        // Measure from the open handset if any, else from the local head.
        Vector3 origin;
        if (mod.ScreenDevice is { } id) {
            var device = PhoneDevices.Resolve(id);
            if (device == null) return false;
            origin = device.transform.position;
        } else {
            if (BoneLib.Player.Head == null) return false;
            origin = BoneLib.Player.Head.position;
        }
        return PhoneMod.Within(position, origin, 2f);
    }

    private bool Ready(PhoneMod mod)
    {
        var current = Scope(mod);
        // Both Receive and Mix call this, so whichever runs first after a scope change clears the
        // buffer.
        if (current != scope) { scope = current; buffer.Clear(); }
        return current != "" && !VoiceInfo.IsDeafened;
    }

    public void Receive(PhoneMod mod, UnityVoiceSpeaker speaker, byte[] data)
    {
        if (!Ready(mod) || speaker.ID == null || !Nearby(mod, speaker.ID.PlatformID)
            || !PhoneVoiceGuard.Valid(data)) return;
        // The volume is halved here, and Add then caps it at 0.7.
        buffer.Add(speaker.ID.PlatformID, VoiceConverter.Decode(data), LabFusion.Audio.AudioInfo.OutputSampleRate,
                   speaker.Volume * 0.5f, Time.realtimeSinceStartup);
    }

    public short[] Mix(PhoneMod mod, short[] own, int rate)
        => Ready(mod) ? buffer.Mix(own, rate, Time.realtimeSinceStartup, id => Nearby(mod, id)) : own;
}

/// <summary>Feeds received remote voice into the phone's ambient capture.</summary>
[HarmonyPatch(typeof(UnityVoiceSpeaker), "OnVoiceDataReceived")]
public static class PhoneAmbientVoicePatch
{
    [HarmonyPrefix]
    public static void Prefix(UnityVoiceSpeaker __instance, byte[] __0)
    {
        // Exceptions are swallowed so they do not reach voice playback. A void prefix always lets
        // the original method run.
        try { if (PhoneMod.Instance is { } mod) mod.Ambient.Receive(mod, __instance, __0); }
        catch (Exception) { }
    }
}
