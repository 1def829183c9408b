/*
 * Turns incoming voice frames into three kinds of playback: a flat earpiece for the active call, a
 * flat source for a watched live broadcast, and positional speakerphone nodes near a device. The
 * Receive methods only validate frames and queue them with their sequence number and arrival time.
 * Tick drains those queues, decoding each frame in Play and passing gaps to Conceal. Tick also
 * pumps the microphone, tears down sources whose call or broadcast ended, and runs the looping
 * local ringtone. Dispose releases every player and the ringtone object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using LabFusion.Audio;
using LabFusion.Player;
using LabFusion.Voice;
using LabFusion.Voice.Unity;
using UnityEngine;

namespace BravoLia.Telephone;

/// <summary>The phone's private murmur, distant world sound and local ringtone.</summary>
public sealed class PhoneVoice : IDisposable
{
    /// <summary>
    /// Both players are created on the first accepted frame and disposed and nulled by StopEarpiece
    /// or StopLiveSource, so a null means nothing is playing on that path.
    /// </summary>
    private PhoneAudioPlayer earpiece, liveSource;
    private PhoneHighQualityMicrophone highQuality = new();
    private readonly PhoneAudioBuffer privateBuffer = new(), liveBuffer = new();
    /// <summary>
    /// The last sender pushed on each path; Play uses it to look up that player's per-speaker
    /// volume.
    /// </summary>
    private ulong privateActor, liveActor;
    private uint liveSent;
    /// <summary>
    /// token is the current call id for both sending and receiving. liveSend and liveReceive track
    /// broadcast ids separately. ringToken is the call whose ring has already started. An empty
    /// string means none.
    /// </summary>
    private string liveSend = "", liveReceive = "", token = "", ringToken = "";
    private float liveLast;
    private GameObject ringObject;
    private AudioSource ringtone;
    private uint sequence, received;
    /// <summary>
    /// Speakerphone nodes keyed by "call/actor", limited to 32 entries.
    /// </summary>
    private readonly Dictionary<string, Broadcast> speakers = new();
    private readonly Action<string> warn;

    public static bool CanListen => VoiceInfo.VoiceManager is UnityVoiceManager
        && VoiceInfo.CanHear && !VoiceInfo.IsDeafened;

    public static bool Ready => VoiceInfo.VoiceManager is UnityVoiceManager
        && VoiceInfo.CanTalk && VoiceInfo.CanHear && !VoiceInfo.IsDeafened;

    public PhoneVoice(Action<string> warn) => this.warn = warn;

    /// <summary>
    /// Returns false when the note recorder consumes the frame or when the call state is anything
    /// other than "Active", and true otherwise.
    /// </summary>
    public bool Intercept(byte[] audio, PhoneMod mod)
    {
        if (mod.Notes != null && mod.Notes.Capture(audio)) return false;
        return mod.View.Call.State != "Active";
    }

    public void Receive(PhoneMod mod, ulong speaker, string call, uint seq, byte[] audio)
    {
        // Frames are accepted only from the current call's peer, for the current call id.
        if (!mod.CallActive || mod.View.Call.Id != call
            || mod.View.Call.Peer != speaker || VoiceInfo.IsDeafened) return;
        // A new call id disposes the old earpiece and resets counters, so queued audio from the
        // previous call is never played.
        if (token != call) { StopEarpiece(); token = call; sequence = received = 0; }
        if (!ValidCompressedFrame(audio)) return;
        var id = PlayerIDManager.GetPlayerID(speaker);
        if (id == null || !id.IsValid || !CanListen) return;
        received = seq;
        if (earpiece == null)
        {
            earpiece = new PhoneAudioPlayer();
            earpiece.gameObject.name = "RP_PrivatePhoneEarpiece";
            earpiece.AudioSource.spatialBlend = 0;
            earpiece.AudioSource.dopplerLevel = 0;
            earpiece.AudioSource.volume = 0.9f;
        }
        privateActor = speaker;
        privateBuffer.Push(seq, audio, Time.realtimeSinceStartup);
    }

    private static void Play(PhoneAudioPlayer source, ulong actor, byte[] bytes)
    {
        var id = PlayerIDManager.GetPlayerID(actor);
        if (source == null || id == null || !id.IsValid || !CanListen) return;
        // Frames that pass PhoneStreamPcm.Valid are decoded at the output sample rate; every other
        // frame goes to VoiceConverter.
        var pcm = PhoneStreamPcm.Valid(bytes)
            ? PhoneStreamPcm.Decode(bytes, AudioInfo.OutputSampleRate)
            : VoiceConverter.Decode(bytes);
        // Volume is the global voice multiplier times this speaker's volume, clamped to 0..1. For
        // example, 1.5 × 0.8 = 1.2 becomes 1.
        var volume = Math.Max(0f, Math.Min(1f, VoiceVolume.GetVolumeMultiplier()
            * VoiceInfo.VoiceManager.GetSpeaker(id).Volume));
        source.Push(pcm, volume);
    }

    public static bool ValidCompressedFrame(byte[] bytes)
        => PhoneStreamPcm.Valid(bytes) || PhoneVoiceGuard.Valid(bytes);

    public void ReceiveLive(PhoneMod mod, ulong actor, string id, uint seq, byte[] bytes)
    {
        if (!mod.IsWatching || mod.Live.Active.Id != id
            || mod.Live.Active.Host != actor || !CanListen
            || !ValidCompressedFrame(bytes)) return;
        var speaker = PlayerIDManager.GetPlayerID(actor);
        if (speaker == null || !speaker.IsValid) return;
        // Switching to another broadcast disposes the old source before the new frame is queued.
        if (liveReceive != id) { StopLiveSource(); liveReceive = id; }
        liveLast = Time.realtimeSinceStartup;
        if (liveSource == null)
        {
            liveSource = new PhoneAudioPlayer();
            liveSource.gameObject.name = "RP_WindyLiveAudio";
            liveSource.AudioSource.spatialBlend = 0;
            liveSource.AudioSource.dopplerLevel = 0;
            liveSource.AudioSource.volume = 0.9f;
        }
        liveActor = actor;
        liveBuffer.Push(seq, bytes, Time.realtimeSinceStartup);
    }

    private void StopLiveSource()
    {
        liveBuffer.Clear();
        if (liveSource != null) { liveSource.Dispose(); liveSource = null; }
    }

    public void Tick(PhoneMod mod)
    {
        // An active call takes priority over casting. The capture id is empty when neither is
        // running.
        var capture = mod.CallActive ? mod.View.Call.Id : (mod.IsCasting ? mod.Live.Active.Id : "");
        // A call needs its phone mic unmuted, while casting ignores CallMicMuted.
        bool speak = capture != "" && Ready && !VoiceInfo.IsMuted
            && (!mod.CallActive || !mod.CallMicMuted);
        // Passing an empty id stops capture. Each sequence counter resets when the id changes, so
        // the first frame sent for a call or broadcast is numbered 1. Captured PCM is also mixed
        // into the ambient path.
        highQuality.Tick(speak ? capture : "", bytes =>
        {
            if (mod.CallActive)
            {
                if (token != capture) { token = capture; sequence = 0; }
                mod.SendVoice(capture, ++sequence, bytes);
            }
            else if (mod.IsCasting)
            {
                if (liveSend != capture) { liveSend = capture; liveSent = 0; }
                mod.SendLiveVoice(capture, ++liveSent, bytes);
            }
        }, warn, (pcm, rate) => mod.Ambient.Mix(mod, pcm, rate));

        // The live source is dropped when watching stops, the broadcast changes, or no frame has
        // arrived for 3 seconds.
        if (!mod.IsWatching || mod.Live.Active?.Id != liveReceive
            || Time.realtimeSinceStartup - liveLast > 3) StopLiveSource();
        if (!mod.CallActive && token != "") { StopEarpiece(); token = ""; sequence = received = 0; }
        // While CanListen is false, volumes are forced to 0 and the players stay alive.
        if (earpiece != null) earpiece.AudioSource.volume = CanListen ? 0.9f : 0f;
        if (liveSource != null) liveSource.AudioSource.volume = CanListen ? 0.9f : 0f;
        if (earpiece != null && Player.Head != null) earpiece.transform.position = Player.Head.position;
        // Null-conditional Conceal covers a buffer that still holds gaps after its player was
        // disposed.
        privateBuffer.Drain(Time.realtimeSinceStartup, bytes => Play(earpiece, privateActor, bytes),
            gap => earpiece?.Conceal(gap));
        liveBuffer.Drain(Time.realtimeSinceStartup, bytes => Play(liveSource, liveActor, bytes),
            gap => liveSource?.Conceal(gap));

        var view = mod.View.Call;

        TickSpeakers();

        // Ringtone is local-only.
        if (ringtone != null)
            ringtone.volume = mod.Sounds.Preferences.RingVolume * (view.Incoming ? 1f : 0.3f);
        // Leaving the "Ringing" state clears ringToken, so the next ringing call starts the tone
        // again.
        if (view.State != "Ringing") { if (ringtone != null && ringtone.isPlaying) ringtone.Stop(); ringToken = ""; }
        else
        {
            var clip = mod.Sounds.Clip(true, mod.Sounds.Preferences.CallTone);
            if (clip == null) { if (ringtone != null) ringtone.Stop(); ringToken = ""; }
            else
            {
                if (ringtone == null) CreateRing();
                // Changing the tone preference mid-ring swaps the clip and clears ringToken, which
                // forces a restart below.
                if (ringtone.clip != clip) { ringtone.Stop(); ringtone.clip = clip; ringToken = ""; }
                // Play runs once per call id and the loop setting keeps the tone going. For
                // example, with RingVolume 0.5 an incoming ring plays at 0.5 and an outgoing one
                // at 0.15.
                if (ringToken != view.Id)
                {
                    ringToken = view.Id;
                    ringtone.volume = mod.Sounds.Preferences.RingVolume * (view.Incoming ? 1f : 0.3f);
                    ringtone.Play();
                }
            }
        }
    }

    private void CreateRing()
    {
        ringObject = new GameObject("RP_LocalPhoneRingtone");
        ringtone = ringObject.AddComponent<AudioSource>();
        ringtone.spatialBlend = 0;
        ringtone.loop = true;
        ringtone.playOnAwake = false;
    }

    public void ReceiveSpeaker(PhoneMod mod, PhoneSpeakerPacket packet)
    {
        // Packets for the listener's own current call are ignored. The device must resolve and be
        // within 2 m of the head.
        if (!CanListen || !packet.Read(out var call, out var device, out var id,
            out var actor, out var seq, out var bytes) || mod.View.Call.Id == id
            || !ValidCompressedFrame(bytes)) return;
        var source = PhoneDevices.Resolve(device);
        var speaker = PlayerIDManager.GetPlayerID(actor);
        if (source == null || Player.Head == null || speaker == null || !speaker.IsValid
            || !PhoneMod.Within(Player.Head.position, source.transform.position, 2f)) return;
        // A new node is created per call and speaker until 32 exist; after that, new keys are
        // dropped.
        var key = call + "/" + actor;
        if (!speakers.TryGetValue(key, out var item))
        {
            if (speakers.Count >= 32) return;
            var node = new PhoneAudioPlayer();
            node.gameObject.name = "RP_PhoneSpeaker";
            // Full 3D with linear rolloff ending at 2 m, the same radius used for acceptance.
            node.AudioSource.spatialBlend = 1;
            node.AudioSource.minDistance = 0.15f;
            node.AudioSource.maxDistance = 2f;
            node.AudioSource.rolloffMode = AudioRolloffMode.Linear;
            node.AudioSource.dopplerLevel = 0;
            speakers[key] = item = new Broadcast { Source = node, Device = device };
        }
        item.Sequence = seq;
        item.Last = Time.realtimeSinceStartup;
        item.Source.transform.position = source.transform.position;
        item.Actor = actor;
        item.Buffer.Push(seq, bytes, Time.realtimeSinceStartup);
    }

    private void TickSpeakers()
    {
        // Iterates a snapshot because Drop removes entries. A node is dropped when listening
        // stops, its device is gone or out of range, or it has been silent for over 2 seconds.
        foreach (var pair in speakers.ToArray())
        {
            var item = pair.Value;
            var source = PhoneDevices.Resolve(item.Device);
            if (!CanListen || source == null || Player.Head == null
                || !PhoneMod.Within(Player.Head.position, source.transform.position, 2f)
                || Time.realtimeSinceStartup - item.Last > 2) { Drop(pair.Key); continue; }
            item.Source.transform.position = source.transform.position;
            item.Buffer.Drain(Time.realtimeSinceStartup, bytes => Play(item.Source, item.Actor, bytes),
                gap => item.Source.Conceal(gap));
        }
    }

    private void Drop(string key)
    {
        var item = speakers[key];
        item.Source.Dispose();
        speakers.Remove(key);
    }

    private void StopEarpiece()
    {
        privateBuffer.Clear();
        if (earpiece != null) { earpiece.Dispose(); earpiece = null; }
    }

    public void Dispose()
    {
        StopEarpiece();
        StopLiveSource();
        liveReceive = liveSend = "";
        liveSent = 0;
        ringToken = token = "";
        sequence = received = 0;
        if (ringtone != null) ringtone.Stop();
        if (ringObject != null) UnityEngine.Object.Destroy(ringObject);
        foreach (var key in speakers.Keys.ToArray()) Drop(key);
        ringtone = null; ringObject = null;
    }

    /// <summary>
    /// Per-node state. Device is re-resolved every tick, and Last feeds the 2-second timeout.
    /// </summary>
    private sealed class Broadcast
    {
        public PhoneAudioPlayer Source;
        public PhoneAudioBuffer Buffer = new();
        public ushort Device;
        public float Last;
        public uint Sequence;
        public ulong Actor;
    }
}
