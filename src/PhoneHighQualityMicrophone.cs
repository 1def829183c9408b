/*
 * Pulls new samples from the microphone clip held by Fusion's voice receiver, which it reaches by
 * reflection. It passes them through a mix function supplied by the caller and into a per-session
 * stream encoder, whose output goes to the send callback. Tick is meant to be called repeatedly:
 * it keeps a read cursor into the clip, the time of the last read and the encoder. It resets these
 * when the session id or the clip changes, when reads stall or when any error occurs. Errors reach
 * warn at most once every five seconds.
 */
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using LabFusion.Voice;
using LabFusion.Utilities;
using LabFusion.Voice.Unity;
using UnityEngine;

namespace BravoLia.Telephone;

public sealed class PhoneHighQualityMicrophone
{
    /// <summary>
    /// The field is looked up once; if it is not found, clipField stays null and every Tick treats
    /// the source as missing.
    /// </summary>
    private static readonly FieldInfo clipField = typeof(UnityVoiceReceiver).GetField("_voiceClip", BindingFlags.Instance | BindingFlags.NonPublic);
    private AudioClip clip; private string session = ""; private int cursor; private float last, nextWarning; private PhoneStreamEncoder encoder = new();
    public void Tick(string id, System.Action<byte[]> send, System.Action<string> warn, System.Func<short[], int, short[]> mix)
    {
        // A new session id drops the clip and encoder and restarts the timer behind the 2-second
        // grace below; an empty id still clears state before returning.
        if (id != session) { session = id; clip = null; encoder = new PhoneStreamEncoder(); last = Time.realtimeSinceStartup; }
        if (id == "") return;
        try {
            var receiver = VoiceInfo.VoiceManager?.GetReceiver();
            var source = receiver is null ? null : clipField?.GetValue(receiver) as AudioClip;
            // A missing source is ignored for 2 seconds after a session or clip change, then
            // becomes an error that goes to the rate-limited warning.
            if (source is null) { if (Time.realtimeSinceStartup - last > 2) throw new System.InvalidOperationException("Micro Fusion indisponible pour l’audio HD."); return; }
            string device = UnityVoiceReceiver.GetValidMicrophoneName();
            if (!Microphone.IsRecording(device)) return;
            int position = Microphone.GetPosition(device);
            if (position < 0 || position >= source.samples) return;
            // On a new clip the cursor starts at the current write position, so audio recorded
            // before the switch is skipped.
            if (clip != source) { clip = source; cursor = position; last = Time.realtimeSinceStartup; encoder = new PhoneStreamEncoder(); return; }
            int available = PhoneMicrophoneRules.Available(cursor, position, source.samples);
            if (available == 0) return; float now = Time.realtimeSinceStartup;
            bool stalled = now - last > .2f;
            // After more than 0.2 s without a read, the backlog is dropped rather than sent late:
            // the cursor jumps to the write position and the encoder restarts.
            if (stalled) { cursor = position; last = now; encoder = new PhoneStreamEncoder(); return; }
            // The buffer holds interleaved frames, so 480 frames of stereo need 960 floats.
            var array = new Il2CppStructArray<float>(available * source.channels);
            if (!source.GetData(array, cursor)) throw new System.InvalidOperationException("Lecture micro HD impossible.");
            // The cursor and timestamp advance only after GetData succeeds.
            float[] samples = new float[array.Length]; InteropUtilities.Copy(array.Pointer, System.IntPtr.Size, array.Length, samples); cursor = position; last = now;
            var mixed = mix(PhoneMicrophoneRules.Mono(samples, source.channels), source.frequency);
            encoder.Push(mixed, source.frequency, send);
        } catch (System.Exception error) {
            // nextWarning holds the earliest time another message may be shown, while state still
            // resets on every failure.
            if (Time.realtimeSinceStartup >= nextWarning) { nextWarning = Time.realtimeSinceStartup + 5; warn(error.Message); }
            clip = null; encoder = new PhoneStreamEncoder();
        }
    }
}
