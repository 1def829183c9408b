/*
 * Runs the phone's call logic and handset helpers. PhoneCalls keeps an in-memory table of calls,
 * each stored under both participants. Start creates a ringing call, and the answer, reject,
 * hang-up, video and speaker operations act on a call only when the given token equals its id.
 * Heartbeat and Tick end calls that ring too long or whose sides stop reporting, and End raises
 * Finished. View projects a call from one player's side, PhoneDial and PhoneBankRules check typed
 * input, and PhoneCamera renders handset frames and optionally encodes them as size-capped JPEG.
 */
using System;
using System.Collections.Generic;
using LabFusion.Network;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.SceneManagement;

namespace BravoLia.Telephone;

public static class PhoneBankRules
{
    /// <summary>
    /// Accepts only 1 to 12 ASCII digits, so signs, spaces and separators that long.TryParse would
    /// allow are refused. With at most 12 digits the upper bound always holds, so in practice only
    /// 0 is excluded; "0005" yields 5.
    /// </summary>
    public static bool Amount(string text, out long value)
    {
        value = 0;
        return text != null && text.Length is > 0 and <= 12 && text.All(c => c is >= '0' and <= '9')
           && long.TryParse(text, out value) && value is > 0 and <= 999_999_999_999;
    }
}

/// <summary>
/// Every field is relative to the viewing player. An instance built with defaults has an empty Id
/// and the state Idle, which is what View returns when the player has no call.
/// </summary>
public sealed class PhoneCallView
{
    public string Id { get; set; } = "";
    public string State { get; set; } = "Idle";
    public ulong Peer { get; set; }
    public bool VideoRequested { get; set; }
    public bool Video { get; set; }
    public bool PeerVideo { get; set; }
    public bool Speaker { get; set; }
    public bool PeerSpeaker { get; set; }
    public bool Masked { get; set; }
    public string Number { get; set; } = "";
    public bool Incoming { get; set; }
}

public sealed class PhoneCallUpdate
{
    public ulong Player { get; set; }
    public int Protocol { get; set; } = 16;
    public string Session { get; set; } = "";
    public long Revision { get; set; }
    public PhoneCallView Call { get; set; } = new();
    public string Notice { get; set; } = "";
}

public sealed class PhoneCallResult
{
    public string Id;
    public string Outcome;
    public ulong Caller;
    public ulong Callee;
    public bool Masked;
    public bool Answered;
    public int Seconds;
    public DateTime Utc;
}

public static class PhoneDial
{
    public static string Parse(string input, out bool masked)
    {
        // The length limit is checked before trimming, so surrounding spaces count toward the 41
        // characters.
        if (input == null || input.Length > 41) throw new InvalidOperationException("Numéro invalide.");
        input = input.Trim();
        // A leading # marks a masked call; it is stripped before the rest is normalized.
        masked = input.StartsWith("#", StringComparison.Ordinal);
        return PhoneService.Normalize(masked ? input.Substring(1) : input);
    }

    public static string Display(string input)
    {
        if (string.IsNullOrEmpty(input)) return "";
        var masked = input.StartsWith("#");
        var display = PhoneService.Display(masked ? input.Substring(1) : input);
        return (masked ? "# " : "") + display;
    }
}

public sealed class PhoneCalls
{
    /// <summary>
    /// Clock is used only in End, to measure call length. It must share a timescale with the now
    /// values passed to Answer, or Seconds is meaningless.
    /// </summary>
    public Func<double> Clock { get; set; } = () => Environment.TickCount64 / 1000.0;
    public event Action<PhoneCallResult> Finished;
    private sealed class Call
    {
        /// <summary>
        /// The id doubles as the token that every actor-facing call must present.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N");
        public ulong Caller, Callee;
        public string State = "Ringing";
        public bool CallerSpeaker, CalleeSpeaker;
        public bool VideoRequested, CallerVideo, CalleeVideo;
        public string CallerToken = "", CalleeToken = "";
        public bool Masked, Answered;
        public double AnsweredAt;
        public double Created, CallerSeen, CalleeSeen;
        public DateTime Utc = DateTime.UtcNow;
    }
    /// <summary>
    /// Each call is stored under both its caller and its callee, so a player can be in at most one
    /// call, and End must remove both keys.
    /// </summary>
    private readonly Dictionary<ulong, Call> byPlayer = new();

    public bool Busy(ulong player) => byPlayer.ContainsKey(player);
    public ulong[] Start(ulong caller, ulong callee, double now, bool video = false, bool masked = false)
    {
        if (caller == callee) throw new InvalidOperationException("Impossible de s'appeler soi-même.");
        if (Busy(caller)) throw new InvalidOperationException("Tu es déjà en appel.");
        if (Busy(callee)) throw new InvalidOperationException("Ce correspondant est occupé.");
        var call = new Call { Caller = caller, Callee = callee, Created = now, CallerSeen = now, CalleeSeen = now,
            VideoRequested = video, CallerVideo = video, Masked = masked };
        byPlayer.Add(caller, call);
        byPlayer.Add(callee, call);
        return new[] { caller, callee };
    }

    private Call Get(ulong actor, string token)
    {
        // An unknown player, an empty token and a stale call id all produce the same "call ended"
        // error.
        if (!byPlayer.TryGetValue(actor, out var call) || string.IsNullOrEmpty(token) || call.Id != token)
            throw new InvalidOperationException("Cet appel est terminé.");
        return call;
    }

    public ulong[] Answer(ulong actor, string token, double now, bool video = false)
    {
        var call = Get(actor, token);
        if (actor != call.Callee || call.State != "Ringing") throw new InvalidOperationException("Aucun appel entrant à accepter.");
        // Ringing lasts 30 seconds, the same limit Tick uses to expire unanswered calls.
        if (now - call.Created >= 30) throw new InvalidOperationException("Appel expiré.");
        call.Answered = true;
        call.AnsweredAt = now;
        call.CalleeVideo = video;
        call.State = "Active";
        // Resets both last-seen times so the 12-second heartbeat timeout counts from the answer,
        // not from the start of ringing.
        call.CallerSeen = call.CalleeSeen = now;
        return new[] { call.Caller, call.Callee };
    }

    public ulong[] Reject(ulong actor, string token)
    {
        var call = Get(actor, token);
        if (actor != call.Callee || call.State != "Ringing") throw new InvalidOperationException("Aucun appel entrant à refuser.");
        return End(call, "declined");
    }

    public ulong[] Hangup(ulong actor, string token)
    {
        var call = Get(actor, token);
        // Ending an active call gives completed; while ringing, the caller's hang-up is cancelled
        // and the callee's is declined.
        return End(call, call.State == "Active" ? "completed" : actor == call.Caller ? "cancelled" : "declined");
    }

    public void Heartbeat(ulong actor, string token, double now)
    {
        var call = Get(actor, token);
        // Get has already checked that the actor belongs to the call, so any actor who is not the
        // caller is the callee.
        if (actor == call.Caller) call.CallerSeen = now; else call.CalleeSeen = now;
    }

    public bool TryRoute(ulong actor, string token, double now, out ulong recipient)
    {
        recipient = 0;
        // Unlike Get, this returns false instead of throwing, and it refuses to route once either
        // side has gone 12 seconds without a heartbeat, even before Tick ends the call.
        if (!byPlayer.TryGetValue(actor, out var call) || call.Id != token || call.State != "Active" ||
            now - call.CallerSeen >= 12 || now - call.CalleeSeen >= 12) return false;
        recipient = actor == call.Caller ? call.Callee : call.Caller;
        return true;
    }

    public PhoneCallView View(ulong actor, Func<ulong, string> number)
    {
        if (!byPlayer.TryGetValue(actor, out var call)) return new PhoneCallView();
        var peer = actor == call.Caller ? call.Callee : call.Caller;
        return new PhoneCallView
        {
            VideoRequested = call.VideoRequested,
            Video = actor == call.Caller ? call.CallerVideo : call.CalleeVideo,
            PeerVideo = actor == call.Caller ? call.CalleeVideo : call.CallerVideo,
            Id = call.Id, State = call.State, Peer = peer, Masked = call.Masked,
            Number = call.Masked && actor == call.Callee ? "" : number.Invoke(peer),
            Speaker = actor == call.Caller ? call.CallerSpeaker : call.CalleeSpeaker,
            PeerSpeaker = actor == call.Caller ? call.CalleeSpeaker : call.CallerSpeaker,
            Incoming = actor == call.Callee
        };
    }
    public ulong[] SetVideo(ulong actor, string token, bool enabled)
    {
        var call = Get(actor, token);
        if (call.State != "Active") throw new InvalidOperationException("Accepter l'appel avant la caméra.");
        if (actor == call.Caller) call.CallerVideo = enabled; else call.CalleeVideo = enabled;
        return new[] { call.Caller, call.Callee };
    }
    public bool VideoEnabled(ulong actor, string token)
        => byPlayer.TryGetValue(actor, out var c) && c.Id == token && c.State == "Active" && (actor == c.Caller ? c.CallerVideo : c.CalleeVideo);

    public ulong[] SetSpeaker(ulong actor, string token, bool enabled)
    {
        var call = Get(actor, token);
        if (call.State != "Active") throw new InvalidOperationException("Accepter l'appel avant d'activer le haut-parleur.");
        // A fresh token is issued only when the speaker state actually changes, so repeating the
        // same setting keeps the existing token.
        if (actor == call.Caller && call.CallerSpeaker != enabled) { call.CallerSpeaker = enabled; call.CallerToken = Guid.NewGuid().ToString("N"); }
        if (actor == call.Callee && call.CalleeSpeaker != enabled)
        {
            call.CalleeSpeaker = enabled;
            call.CalleeToken = Guid.NewGuid().ToString("N");
        }
        return new[] { call.Caller, call.Callee };
    }

    public (ulong Sender, string Token)[] Speakers(ulong actor, string token)
    {
        // Returns an empty array, not an exception, when the token is stale or the call is not
        // active.
        if (!byPlayer.TryGetValue(actor, out var call) || call.Id != token || call.State != "Active") return Array.Empty<(ulong, string)>();
        var list = new List<(ulong, string)>();
        if (call.CallerSpeaker) list.Add((call.Caller, call.CallerToken));
        if (call.CalleeSpeaker) list.Add((call.Callee, call.CalleeToken));
        return list.ToArray();
    }

    private ulong[] End(Call call, string outcome = null)
    {
        // Both entries are removed before Finished is raised, so handlers already see both players
        // as not busy.
        byPlayer.Remove(call.Caller);
        byPlayer.Remove(call.Callee);
        Finished?.Invoke(new PhoneCallResult
        {
            Id = call.Id,
            Outcome = outcome ?? (call.Answered ? "completed" : "missed"),
            Caller = call.Caller, Callee = call.Callee, Masked = call.Masked, Answered = call.Answered,
            Seconds = call.Answered ? (int)Math.Min(24 * 60 * 60, Math.Max(0, Clock() - call.AnsweredAt)) : 0,
            Utc = call.Utc,
        });
        return new[] { call.Caller, call.Callee };
    }
    /// <summary>
    /// With no explicit outcome, End records completed if the call was answered, otherwise missed.
    /// </summary>
    public ulong[] Disconnect(ulong actor) => byPlayer.TryGetValue(actor, out var c) ? End(c) : Array.Empty<ulong>();

    public ulong[] Tick(double now)
    {
        // Distinct is needed because each call appears twice among the values; ToArray collects
        // the calls before End changes the dictionary during the enumeration.
        var expired = byPlayer.Values.Distinct().Where(c => c.State == "Ringing"
            ? now - c.Created >= 30
            : now - c.CallerSeen >= 12 || now - c.CalleeSeen >= 12).ToArray();
        // Returns every affected player once, even though End returns both participants of each
        // call.
        return expired.SelectMany(c => End(c)).Distinct().ToArray();
    }

    public ulong[] StopAll()
    {
        var calls = byPlayer.Values.Distinct().ToArray();
        return calls.SelectMany(c => End(c)).Distinct().ToArray();
    }
}

public sealed class PhoneCamera : IDisposable
{
    private GameObject go;
    private Camera camera;
    private RenderTexture preview, live, photo;
    private Texture2D smallPixels, largePixels;
    private bool disposed;
    private readonly Action<string> warn;
    public bool Busy { get; private set; }
    public RenderTexture Preview => preview;
    public RenderTexture Live => live;

    public PhoneCamera(Action<string> warn) { this.warn = warn; }

    public bool Capture(PhoneSurface screen, bool large, bool front, bool encode, Action<byte[]> completed,
        bool photoPreview = false, bool allowUnheld = false)
    {
        // Refuses to start while a capture is in flight, when disposed, or when the handset is
        // missing, not placed, or not held (unless allowUnheld is set).
        if (disposed || Busy || screen == null || screen.Body == null || (!screen.IsHeld && !allowUnheld) || !screen.PlacementReady) return false;
        // The camera, the two 320×240 targets and the small readback texture are made on first
        // use; the 640×480 photo set is made on the first large capture.
        if (camera == null)
        {
            go = new GameObject("RP_LocalPhoneCamera");
            camera = go.AddComponent<Camera>();
            // The camera stays disabled except for the single frame between Capture and ReadFrame,
            // so it renders only on demand.
            camera.enabled = false;
            camera.stereoTargetEye = StereoTargetEyeMask.None;
            camera.fieldOfView = 70;
            camera.nearClipPlane = 0.04f;
            camera.farClipPlane = 200;
            camera.cullingMask = ~(1 << 5);
            camera.clearFlags = CameraClearFlags.Skybox;
            camera.allowHDR = false;
            camera.allowMSAA = false;
            preview = new RenderTexture(320, 240, 24, RenderTextureFormat.ARGB32);
            preview.Create();
            live = new RenderTexture(320, 240, 24, RenderTextureFormat.ARGB32);
            live.Create();
            smallPixels = new Texture2D(320, 240, TextureFormat.RGB24, false);
        }
        if (large && photo == null)
        {
            photo = new RenderTexture(640, 480, 24, RenderTextureFormat.ARGB32);
            photo.Create();
            largePixels = new Texture2D(640, 480, TextureFormat.RGB24, false);
        }
        var pose = screen.CameraPose;
        var forward = front ? -pose.forward : pose.forward;
        // The front camera looks back along the pose's forward axis; either way, the camera sits 5
        // cm out along its viewing direction.
        camera.transform.position = pose.position + forward * 0.05f;
        camera.transform.rotation = Quaternion.LookRotation(forward, pose.up);
        camera.targetTexture = large ? photo : photoPreview ? preview : live;
        camera.aspect = 4f / 3f;
        Busy = true;
        camera.enabled = true;
        try { MelonCoroutines.Start(ReadFrame(large, encode, completed, camera.targetTexture)); }
        catch { camera.enabled = false; Busy = false; throw; }
        return true;
    }

    private System.Collections.IEnumerator ReadFrame(bool large, bool encode, Action<byte[]> completed, RenderTexture target)
    {
        // Waiting for the end of the frame lets the enabled camera render into its target before
        // the pixels are read.
        yield return new WaitForEndOfFrame();
        if (disposed) { Busy = false; yield break; }
        try
        {
            camera.enabled = false;
            // Without encoding, the frame stays only in the render target exposed by Preview or
            // Live; the finally block still clears Busy.
            if (!encode) { completed?.Invoke(null); yield break; }
            var pixels = large ? largePixels : smallPixels;
            // RenderTexture.active is global state, so it is restored even when the pixel read
            // fails.
            var previous = RenderTexture.active;
            try
            {
                RenderTexture.active = target;
                pixels.ReadPixels(new Rect(0, 0, large ? 640 : 320, large ? 480 : 240), 0, 0, false);
                pixels.Apply(false, false);
            }
            finally { RenderTexture.active = previous; }
            byte[] bytes = null;
            var cap = large ? PhoneMediaRules.MaxPhoto : PhoneMediaRules.MaxFrame;
            // Tries falling JPEG qualities and keeps the first result within the cap (64 KiB for
            // large, 16 KiB for small); if even the lowest quality is too big, an error is thrown.
            foreach (var quality in large ? new[] { 70, 45, 25 } : new[] { 30, 20, 12 })
            {
                bytes = pixels.EncodeToJPG(quality).ToArray();
                if (bytes.Length <= cap) break;
            }
            if (bytes.Length > cap || !PhoneMediaRules.Jpeg(bytes, large ? 640 : 320, large ? 480 : 240))
                throw new InvalidOperationException("Image trop volumineuse.");
            completed?.Invoke(bytes);
        }
        catch (Exception e)
        {
            // Failures are logged and shown to the player but not rethrown, so completed is not
            // called for a failed capture.
            warn("Caméra téléphone : " + e.Message);
            PhoneMod.Instance?.LocalStatus("Capture impossible : " + e.Message);
        }
        finally
        {
            if (camera != null) camera.enabled = false;
            Busy = false;
        }
    }

    public void Dispose()
    {
        // Setting disposed first makes any pending ReadFrame only clear Busy; later calls find the
        // fields null and destroy nothing more.
        disposed = true;
        if (camera != null) camera.enabled = false;
        if (go != null) UnityEngine.Object.Destroy(go);
        foreach (var t in new[] { preview, live, photo })
            if (t != null) { t.Release(); UnityEngine.Object.Destroy(t); }
        if (smallPixels != null) UnityEngine.Object.Destroy(smallPixels);
        if (largePixels != null) UnityEngine.Object.Destroy(largePixels);
        camera = null; go = null; preview = live = photo = null; smallPixels = largePixels = null;
    }
}
