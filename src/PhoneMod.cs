/*
 * Runs both the host side and the client side of the in-game phone, switching by
 * NetworkInfo.IsHost. On the host, transports and local Request calls feed bounded queues.
 * OnUpdate drains them into Handle, which checks who holds which phone and whether they hold a
 * valid PIN lease, changes the service, Windy, call or live state, and answers through the
 * Publish* methods. Those methods call the matching Accept* directly when the target is the local
 * player and use a transport otherwise. On every client, the Accept* methods drop views that are
 * stale or from another session, then replace the local View, Access, Live or Windy state.
 * SelectSurface binds the screen to the phone in hand and keeps the lease alive with periodic
 * pulses. Reset clears all of this state whenever the connection or the host role changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using LabRP.Economy;
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using LabFusion.Entities;
using LabFusion.Player;
using LabFusion.Network;
using LabFusion.Scene;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

[assembly: MelonInfo(typeof(BravoLia.Telephone.PhoneMod), "Telephone", "1.0.0", "BravoLia")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]
namespace BravoLia.Telephone;

/// <summary>
/// A single MelonMod instance holds all phone state; host-only collections stay empty on clients
/// because only Handle and the host tick fill them.
/// </summary>
public sealed class PhoneMod : MelonMod
{
    /// <summary>
    /// Assigned in OnInitializeMelon and set back to null in OnDeinitializeMelon.
    /// </summary>
    public static PhoneMod Instance { get; private set; }
    /// <summary>
    /// Host-side PIN leases, one per actor. Each lease ties an actor to the owner and device it
    /// unlocked and carries a token that clients must echo in every command.
    /// </summary>
    private readonly PhoneAccess access = new();
    /// <summary>
    /// A second lease table that is only used to run the bank PIN check through Unlock. It is
    /// locked again straight away, so the outcome lives only in BankAuthorized on the lease in
    /// access.
    /// </summary>
    private readonly PhoneAccess bankAttempts = new();
    /// <summary>
    /// Caches hand checks per (actor, owner, device). OnUpdate clears it at the start of every
    /// frame, so each rig is inspected at most once per key per frame, yet a check never outlives
    /// the frame it was taken in.
    /// </summary>
    private readonly Dictionary<(ulong, ulong, ushort), bool> heldChecks = new();
    private readonly PhoneLive lives = new();
    private readonly ConcurrentQueue<PhoneAccessView> accessViews = new();
    private readonly ConcurrentQueue<WindyLiveView> liveViews = new();
    /// <summary>
    /// Live audio frames waiting for OnUpdate. Host marks frames the host must forward; frames
    /// without it are played locally.
    /// </summary>
    private readonly ConcurrentQueue<(ulong Actor, string Id, uint Sequence, byte[] Bytes, bool Host)> liveAudio = new();
    /// <summary>
    /// The last phone each actor physically held while sending an access command. PublishAccess
    /// falls back to it when there is no valid lease, and CanReadPhoto uses it to serve the
    /// lock-screen wallpaper.
    /// </summary>
    private readonly Dictionary<ulong, PhoneDeviceInfo> inspected = new();
    /// <summary>
    /// Maps an actor in a call to the owner whose number they are calling as. A missing entry means
    /// the actor uses their own number (see CallIdentity).
    /// </summary>
    private readonly Dictionary<ulong, ulong> callIdentities = new();
    /// <summary>
    /// The client's accessEpoch from the last access command, echoed back in PublishAccess so
    /// AcceptAccess can match it.
    /// </summary>
    private readonly Dictionary<ulong, int> inspectedEpoch = new();
    /// <summary>
    /// Per casting actor, the live stream id and its sequence window. A new stream id starts a
    /// fresh window.
    /// </summary>
    private readonly Dictionary<ulong, (string Id, PhoneAudioWindow Window)> liveSequences = new();
    /// <summary>
    /// Client-side counter raised by ClearAccessLocal and stamped on every Request. Access views
    /// built for an older epoch are ignored, so a reply that is still in flight cannot re-unlock a
    /// phone the player has just locked.
    /// </summary>
    private int accessEpoch;
    private long lastAccessRevision;
    private float nextLivePulse;
    private float accessAt;
    private float liveAt;
    private float nextAccessPulse;
    private float nextSelection;
    /// <summary>
    /// Revision counters stamped on outgoing access and live views; receivers drop anything not
    /// newer than what they hold.
    /// </summary>
    private long accessRevision, liveRevision;
    public PhoneAccessView Access { get; private set; } = new();
    public WindyLiveView Live { get; private set; } = new();
    /// <summary>
    /// Text signature of the device catalog (owner, device, PIN flag, placement, parked). When it
    /// changes, every online player gets a fresh view.
    /// </summary>
    private string catalogKey = "";
    public PhoneView View { get; private set; } = new();
    public string Status { get; private set; } = "Rejoindre un lobby Fusion.";
    private readonly ConcurrentQueue<(ulong Player, PhoneCommand Command)> commands = new();
    private readonly ConcurrentQueue<PhoneView> snapshots = new();
    private readonly PhoneDevices devices = new();
    /// <summary>
    /// Host-side time of each actor's last throttled command, used for the 0.25 s rate limit in
    /// Handle.
    /// </summary>
    private readonly Dictionary<ulong, float> lastCommands = new();
    /// <summary>
    /// Host's set of platform ids seen in the one-second player scan; filled and pruned only there.
    /// </summary>
    private readonly HashSet<ulong> online = new();
    /// <summary>
    /// Last device status text sent to each player, so Publish runs only when the status changes.
    /// </summary>
    private readonly Dictionary<ulong, string> deviceStatuses = new();
    /// <summary>
    /// Sessions the client has left. Views still arriving for them are ignored so an old host
    /// session cannot overwrite the new one.
    /// </summary>
    private readonly HashSet<string> retiredSessions = new();
    private PhoneVoice voice;
    private PhoneWindy windy;
    private readonly PhoneCalls calls = new();
    private readonly ConcurrentQueue<PhoneCallUpdate> callUpdates = new();
    private readonly ConcurrentQueue<(ulong Actor, string Call, uint Sequence, byte[] Audio, bool Host)> voiceFrames = new();
    /// <summary>
    /// Per actor, whether their last command reported Fusion voice ready. Calls, lives and voice
    /// forwarding all require it.
    /// </summary>
    private readonly Dictionary<ulong, bool> voiceReady = new();
    /// <summary>
    /// Recent call command nonces per actor, at most 128. A repeated call command only republishes
    /// state instead of acting twice.
    /// </summary>
    private readonly Dictionary<ulong, Queue<string>> callNonces = new();
    /// <summary>
    /// Per call actor, the call id and sequence window used to drop replayed or out-of-window voice
    /// frames.
    /// </summary>
    private readonly Dictionary<ulong, (string Call, PhoneAudioWindow Window)> audioSequences = new();
    /// <summary>
    /// Call ids the client has finished with. AcceptCall refuses updates for them so a late Ringing
    /// or Active update cannot revive a call.
    /// </summary>
    private readonly HashSet<string> retiredCalls = new();
    private long windyRevision, callRevision;
    private float nextHeartbeat;
    private float lastCallSync;
    public WindyView Windy { get; private set; } = new();
    private readonly ConcurrentQueue<WindyView> windyViews = new();
    /// <summary>
    /// Per actor, the Windy feed page offset last requested, from 0 to 299.
    /// </summary>
    private readonly Dictionary<ulong, int> windyOffsets = new();
    private readonly Dictionary<ulong, float> lastWindyPosts = new();
    /// <summary>
    /// Photo ids seen in accepted Windy posts. IsPhotoKnown uses them so feed photos can be shown
    /// without being in the gallery.
    /// </summary>
    private readonly HashSet<string> publicPhotos = new();
    /// <summary>
    /// Numbers received by AirDrop, newest first, trimmed to 10 in AcceptNotice.
    /// </summary>
    public readonly List<PhoneNotice> SharedNumbers = new();
    private readonly ConcurrentQueue<PhoneNotice> notices = new();
    private readonly ConcurrentQueue<PhoneSpeakerPacket> speakers = new();
    /// <summary>
    /// Notice ids already handled, so a duplicated notice pops up only once.
    /// </summary>
    private readonly HashSet<string> seenNotices = new();
    /// <summary>
    /// Whether each actor can hear phone audio. Handle sets an entry on every command, so having a
    /// key also marks actors that have spoken to this host, and PublishLives and NotifyWindy rely
    /// on that.
    /// </summary>
    private readonly Dictionary<ulong, bool> listenReady = new();
    private readonly Dictionary<ulong, float> lastShares = new();
    private PhoneConfiguration configuration = new();
    private PhoneService service;
    private PhoneApp app;
    private PhoneSurface surface;
    /// <summary>
    /// Device id the screen is bound to, or null when no phone surface exists.
    /// </summary>
    private ushort? bound;
    private string directory, screenKey = "", session = "", scene = "";
    private bool connected, wasHost, loading;
    private float nextTick, nextSync, nextWarning;
    private long revision;
    private FunctionElement menuNumber, menuStatus;
    private Page menuRoot, menuAdmin;
    private bool adminVisible;
    public PhoneView ScreenProfile => ScreenUnlocked ? Access.Profile : null;
    /// <summary>
    /// The screen counts as unlocked only when all of these hold: a token, a full profile, a lease
    /// for the bound device, the phone held or casting, and an access view received within the last
    /// 8 s. Pulses go out every 2 s, so about four missed replies relock the screen.
    /// </summary>
    public bool ScreenUnlocked => Access.Token != "" && Access.Profile != null && Access.Device == bound && surface != null && (surface.IsHeld || IsCasting) && Time.realtimeSinceStartup - accessAt < 8f;
    public ulong ScreenOwner { get; private set; }
    /// <summary>
    /// The wallpaper appears only when the access view belongs to the owner and device shown on
    /// screen, so a view for another phone never shows its wallpaper here.
    /// </summary>
    public string VisibleWallpaper => Access.Owner == ScreenOwner && Access.Device == bound ? Access.Wallpaper ?? "" : "";
    public ushort? ScreenDevice => bound;
    /// <summary>
    /// True if either the catalog or the current access view says the bound phone has a PIN, which
    /// covers the moment before one of them has caught up.
    /// </summary>
    public bool ScreenPinSet => View.Devices.FirstOrDefault(d => d.Device == bound)?.PinSet == true || Access.Device == bound && Access.PinSet;
    /// <summary>
    /// The local player counts as casting only while outside loading and in the view's scene, when
    /// the active live is theirs on the bound device, that device is still in the catalog for the
    /// live's owner, and live state is under 10 s old.
    /// </summary>
    public bool IsCasting => !loading && View.Scene == scene && Live.Casting && Live.Active != null && Live.Active.Host == PlayerIDManager.LocalPlatformID && surface != null && surface.Body != null && bound == Live.Active.Device && View.Devices.Any(d => d.Owner == Live.Active.Owner && d.Device == Live.Active.Device) && Time.realtimeSinceStartup - liveAt < 10f;

    /// <summary>
    /// A live source stays usable only while the actor is online and the owner's current device id
    /// still equals the streamed device.
    /// </summary>
    private bool LiveSourceAvailable(ulong actor, ulong owner, ushort device) => !loading && online.Contains(actor) && devices.Id(owner) == device;
    private bool CastingValid(ulong actor, string id) => lives.SourceValid(actor, id, LiveSourceAvailable);
    public bool IsWatching => ScreenUnlocked && !Live.Casting && Live.Active != null && Time.realtimeSinceStartup - liveAt < 10f;
    /// <summary>
    /// Merges the host's gallery list with photos captured locally for the screen owner, minus any
    /// the host reports deleted, with duplicates removed. It is empty while locked.
    /// </summary>
    public List<string> Gallery => ScreenUnlocked ? Access.Gallery.Concat(Media.Photos.Captured(ScreenOwner).Where(id => !Access.Deleted.Contains(id))).Distinct().ToList() : new();
    /// <summary>
    /// When the queue already holds 32 views the new one is dropped rather than queued; the other
    /// Enqueue methods below follow the same pattern with their own caps.
    /// </summary>
    public void EnqueueAccess(PhoneAccessView v) { if (accessViews.Count < 32) accessViews.Enqueue(v); }
    public void EnqueueLive(WindyLiveView v) { if (liveViews.Count < 32) liveViews.Enqueue(v); }
    public void EnqueueLiveVoice(ulong actor, string id, uint seq, byte[] bytes, bool host) { if (liveAudio.Count < 64) liveAudio.Enqueue((actor, id, seq, bytes, host)); }

    /// <summary>
    /// Counts a hand as holding the phone when the attached object is the phone body, a child of
    /// it, or one of its parents. A grip on a sub-part, or on an object the phone is part of, still
    /// counts.
    /// </summary>
    private static bool HandHolds(Hand hand, GameObject body) =>
        body != null && hand?.m_CurrentAttachedGO is var held && held != null && (held == body || held.transform.IsChildOf(body.transform) || body.transform.IsChildOf(held.transform));

    /// <summary>
    /// Memoised front for CheckServerHands through heldChecks. Repeated checks for the same actor,
    /// owner and device in one frame cost one rig lookup.
    /// </summary>
    private bool ServerHolds(ulong actor, ulong owner, ushort device)
    {
        var key = (actor, owner, device);
        if (heldChecks.TryGetValue(key, out bool held)) return held;
        held = CheckServerHands(actor, owner, device);
        heldChecks[key] = held;
        return held;
    }

    /// <summary>
    /// Host-side hand test on the actor's networked rig. It returns false during loading, when the
    /// owner's current device differs from the one claimed, or when the player has no rig.
    /// </summary>
    private bool CheckServerHands(ulong actor, ulong owner, ushort device)
    {
        if (loading || devices.Id(owner) != device) return false;
        var id = PlayerIDManager.GetPlayerID(actor);
        if (id == null || !id.IsValid || !NetworkPlayerManager.TryGetPlayer(id.SmallID, out var player) || !player.HasRig)
            return false;
        var body = PhoneDevices.Resolve(device);
        return HandHolds(player.RigRefs.LeftHand, body) || HandHolds(player.RigRefs.RightHand, body);
    }

    /// <summary>
    /// A lease counts as held if the actor physically holds the phone, or if the actor is casting a
    /// valid live from that same owner and device. This lets a streamer put the phone down without
    /// losing the lease.
    /// </summary>
    private bool LeaseHeld(ulong actor, ulong owner, ushort device) => ServerHolds(actor, owner, device) ||
        lives.SourceValid(actor, lives.Casting(actor), (a, o, d) => o == owner && d == device && LiveSourceAvailable(a, o, d));
    /// <summary>
    /// Checks the actor's stored lease against its own owner, device and token, using LeaseHeld and
    /// the current time.
    /// </summary>
    private bool LeaseValid(ulong actor)
    {
        var lease = access.Get(actor);
        return lease != null && access.Valid(actor, lease.Owner, lease.Device, lease.Token, LeaseHeld(actor, lease.Owner, lease.Device), Time.realtimeSinceStartup);
    }
    /// <summary>
    /// Photo uploads need the token and a physical hold. Holding through a live is not enough here,
    /// unlike AuthorizedOwner.
    /// </summary>
    public ulong UploadOwner(ulong actor, PhoneMediaChunk chunk)
    {
        if (chunk.Device is not { } device || !access.Valid(actor, chunk.Owner, device, chunk.Access, ServerHolds(actor, chunk.Owner, device), Time.realtimeSinceStartup))
            throw new InvalidOperationException("Déverrouiller le téléphone avant d'envoyer une photo.");
        return chunk.Owner;
    }
    /// <summary>
    /// Gate for every command that needs an unlocked phone. It throws a user-facing message on
    /// failure and otherwise returns the owner to act as, which may differ from the actor when they
    /// unlocked someone else's phone.
    /// </summary>
    private ulong AuthorizedOwner(ulong actor, PhoneCommand c)
    {
        if (c.Device is not { } device || !access.Valid(actor, c.Owner, device, c.Access, LeaseHeld(actor, c.Owner, device), Time.realtimeSinceStartup))
            throw new InvalidOperationException("Téléphone verrouillé. Saisir son code.");
        return c.Owner;
    }
    /// <summary>
    /// Handles lock, unlock, PIN setting, inspection and pulses. It returns false for any other
    /// operation so Handle goes on to its next steps, and true once the access command has been
    /// consumed.
    /// </summary>
    private bool HandleAccess(ulong actor, PhoneCommand c)
    {
        if (c.Operation is not "phoneInspect" and not "unlock" and not "pin" and not "lock" and not "phonePulse") return false;
        // The claimed device must be the owner's current device, so a command aimed at a despawned
        // or replaced phone fails before any lease changes.
        if (c.Device is not { } inspectedDevice || devices.Id(c.Owner) != inspectedDevice) throw new InvalidOperationException("Téléphone introuvable.");
        // Locking also drops the actor out of any live and ends a call made on a borrowed phone,
        // then republishes access and live state.
        if (c.Operation == "lock")
        {
            access.Lock(actor);
            lives.Disconnect(actor);
            CloseBorrowedCall(actor);
            PublishAccess(actor);
            PublishLives();
            return true;
        }
        // A streamer who is not holding the phone but still holds the lease through the live
        // renews here without the hold check further down.
        if (c.Operation == "phonePulse" && !ServerHolds(actor, c.Owner, c.Device.Value) && LeaseHeld(actor, c.Owner, c.Device.Value))
        {
            if (!access.Renew(actor, c.Owner, c.Device.Value, c.Access, true, Time.realtimeSinceStartup)) throw new InvalidOperationException("Téléphone verrouillé.");
            lives.Pulse(actor, Time.realtimeSinceStartup);
            PublishAccess(actor, light: true);
            PublishLive(actor);
            return true;
        }
        // Every remaining access operation needs the phone in hand. Only then is it recorded as
        // inspected, along with the client's epoch.
        if (!ServerHolds(actor, c.Owner, c.Device.Value)) throw new InvalidOperationException("Tenir le téléphone, puis réessayer.");
        inspected[actor] = new() { Owner = c.Owner, Device = c.Device.Value };
        inspectedEpoch[actor] = c.Epoch;
        // Only the owner may set the PIN. When one already exists, AuthorizedOwner demands a valid
        // lease first, so changing a PIN requires knowing the old one.
        if (c.Operation == "pin")
        {
            if (actor != c.Owner) throw new InvalidOperationException("Seul le propriétaire peut définir ou modifier le code.");
            if (service.PinSet(c.Owner)) AuthorizedOwner(actor, c);
            service.SetPin(c.Owner, c.Text);
            // The old lease is dropped, then the phone is unlocked again with the new PIN, so the
            // actor continues with a fresh lease.
            access.Lock(actor);
            access.Unlock(actor, c.Owner, c.Device.Value, c.Text, true, p => service.VerifyPin(c.Owner, p), Time.realtimeSinceStartup);
            // Every online player is republished because the PIN flag is part of the device
            // catalog they all see.
            foreach (var peer in online) Publish(peer);
        }
        else if (c.Operation == "unlock") access.Unlock(actor, c.Owner, c.Device.Value, c.Text, true, p => service.VerifyPin(c.Owner, p), Time.realtimeSinceStartup);
        else if (c.Operation == "phonePulse")
        {
            // A successful renewal keeps the actor's live presence alive. A failed one disconnects
            // them from lives, and the light view then carries no token, which relocks their
            // screen.
            bool renewed = access.Renew(actor, c.Owner, c.Device.Value, c.Access, true, Time.realtimeSinceStartup);
            if (renewed) lives.Pulse(actor, Time.realtimeSinceStartup); else lives.Disconnect(actor);
            PublishAccess(actor, light: true);
            PublishLive(actor);
            return true;
        }
        // Inspect and unlock both end with a full access view, including the profile when a lease
        // now exists.
        PublishAccess(actor);
        return true;
    }

    /// <summary>
    /// Handles the bank app's separate PIN. Handle reaches it only after AuthorizedOwner has
    /// passed, so the actor already holds a phone lease.
    /// </summary>
    private bool HandleBankAccess(ulong actor, ulong owner, PhoneCommand c)
    {
        if (c.Operation is not "bankUnlock" and not "bankPin" and not "bankLock") return false;
        var lease = access.Get(actor);
        // Locking the bank only clears the flag on the lease; the phone itself stays unlocked.
        if (c.Operation == "bankLock")
        {
            lease.BankAuthorized = false;
            PublishAccess(actor);
            return true;
        }
        // Creating a bank PIN is owner-only and allowed once. The new PIN then goes through the
        // same verification below, so creating it also opens the bank app.
        if (c.Operation == "bankPin")
        {
            if (actor != owner) throw new InvalidOperationException("Seul le propriétaire peut créer le code bancaire.");
            if (service.BankPinSet(owner)) throw new InvalidOperationException("Un code bancaire existe déjà."); service.SetBankPin(owner, c.Text);
        }
        // Verification runs through the separate bankAttempts table and is released straight away,
        // so only BankAuthorized on the main lease records the result.
        bankAttempts.Unlock(actor, owner, c.Device.Value, c.Text, true, p => service.VerifyBankPin(owner, p), Time.realtimeSinceStartup);
        bankAttempts.Lock(actor); lease.BankAuthorized = true;
        PublishAccess(actor, "Application Banque déverrouillée.");
        return true;
    }

    /// <summary>
    /// Builds and sends an access view for one actor. Owner and device come from the valid lease if
    /// there is one, otherwise from the last inspected phone, otherwise the actor and device 0.
    /// That way a locked phone still shows its wallpaper and PIN state.
    /// </summary>
    private void PublishAccess(ulong actor, string notice = "", bool light = false)
    {
        var id = PlayerIDManager.GetPlayerID(actor);
        if (id == null || !id.IsValid || service == null) return;
        // An expired or invalid lease is treated as none, so the view goes out without token or
        // profile, which locks the client.
        var lease = LeaseValid(actor) ? access.Get(actor) : null;
        inspected.TryGetValue(actor, out var visibleDevice);
        var v = new PhoneAccessView { Epoch = inspectedEpoch.TryGetValue(actor, out int inspectEpoch) ? inspectEpoch : 0, Player = actor, Session = session, Revision = ++accessRevision, Owner = lease?.Owner ?? visibleDevice?.Owner ?? actor, Device = lease?.Device ?? visibleDevice?.Device ?? 0, Notice = notice };
        v.BankPinSet = service.BankPinSet(v.Owner);
        v.BankUnlocked = lease?.BankAuthorized ?? false;
        v.PinSet = service.PinSet(v.Owner);
        v.Wallpaper = service.Wallpaper(v.Owner);
        if (lease != null)
        {
            v.Token = lease.Token;
            // Light views from pulses carry only the token and flags. The client reuses the
            // profile and gallery it already has for that token.
            if (!light)
            {
                v.Profile = service.PrivateView(lease.Owner);
                // The balance is filled only when the economy host is active and the bank app is
                // unlocked; otherwise 0 is sent.
                v.Profile.BankReady = ServerEconomy.IsHosting; v.Profile.Balance = v.BankUnlocked && v.Profile.BankReady ? ServerEconomy.GetBalance(lease.Owner) : 0;
                // Transaction history is removed from the view while the bank app is locked.
                if (!v.BankUnlocked) v.Profile.Transactions.Clear();
                v.Windy = windy?.View(lease.Owner, windyOffsets.TryGetValue(actor, out int offset) ? offset : 0);
                v.Gallery = service.Gallery(lease.Owner);
                v.Deleted = service.DeletedPhotos(lease.Owner);
                if (v.Windy != null) { v.Windy.Player = actor; v.Windy.Session = session; v.Windy.Revision = ++windyRevision; }
            }
        }
        // The host's own view skips the network and goes straight to AcceptAccess.
        if (id.IsMe) AcceptAccess(v);
        else PhoneLiveTransport.Access(v, id.SmallID);
    }
    /// <summary>
    /// Client side: takes an access view only if it targets this player, session, bound device,
    /// screen owner and current epoch with a newer revision, then works out whether the UI needs a
    /// refresh.
    /// </summary>
    private void AcceptAccess(PhoneAccessView v)
    {
        // Example: the player locks at epoch 3, which raises accessEpoch to 4. A pulse reply still
        // stamped 3 arrives afterwards and is ignored here, so it cannot restore the old token.
        if (v.Protocol != 16 || v.Player != PlayerIDManager.LocalPlatformID || v.Session != View.Session || v.Device != bound || v.Owner != ScreenOwner || v.Epoch != accessEpoch || v.Revision <= lastAccessRevision) return;
        // A token must be empty or a 32-hex-digit GUID in N format.
        if (v.Token != "" && !Guid.TryParseExact(v.Token, "N", out _)) return;
        // A light view for the same token has no profile, so the previous profile, gallery and
        // deleted list are carried over. Otherwise the phone would look emptied between full
        // updates.
        if (v.Token != "" && v.Token == Access.Token && v.Profile == null)
        {
            v.Profile = Access.Profile;
            v.Gallery = Access.Gallery;
            v.Deleted = Access.Deleted;
        }
        // Profiles are compared through their JSON text, so any change to a nested list counts as
        // a change.
        bool changed = v.BankUnlocked != Access.BankUnlocked || v.BankPinSet != Access.BankPinSet || v.Wallpaper != Access.Wallpaper || v.PinSet != Access.PinSet || !v.Gallery.SequenceEqual(Access.Gallery) || v.Token != Access.Token ||
            v.Profile != null && JsonSerializer.Serialize(v.Profile) != JsonSerializer.Serialize(Access.Profile);
        lastAccessRevision = v.Revision; var old = Access.Profile; Access = v; accessAt = Time.realtimeSinceStartup;
        // Moving from an unlocked profile to no token wipes the private data held by the app and
        // the media.
        if (v.Token == "" && old != null) { app?.ForgetPrivate(); Media?.ClearPrivate(); }
        if (v.Windy != null) AcceptWindy(v.Windy);
        // Popups appear only for messages to the profile's own number whose id was missing from
        // the previous profile. The first view after unlocking therefore never replays the whole
        // inbox.
        if (old != null && v.Profile != null)
        {
            foreach (var message in v.Profile.Messages.Where(m => m.To == v.Profile.Number && old.Messages.All(o => o.Id != m.Id)))
                LocalPopup("Messages", PhoneService.Display(message.From) + " : " + (message.Voice != "" ? "Message vocal. " : message.Photo != "" ? "Photo reçue. " : "") + message.Text, owner: v.Owner);
        }
        if (v.Notice != "") { app?.LockStatus(v.Notice); Notice(v.Notice); }
        if (changed || v.Notice != "") app?.Refresh();
    }

    /// <summary>
    /// Pushes fresh access views to every actor currently reading this owner's phone, after that
    /// owner's data has changed.
    /// </summary>
    private void PublishReaders(ulong owner) { foreach (var reader in access.Readers(owner)) PublishAccess(reader); }
    /// <summary>
    /// Client per-frame step: binds the screen to the phone in hand or being cast, relocks when the
    /// phone is let go, and sends the 2 s pulses that keep the lease and live alive.
    /// </summary>
    private void SelectSurface()
    {
        // During loading, or when the host's scene differs from the local one, any bound screen is
        // torn down and nothing else runs.
        if (loading || View.Scene != scene) { if (surface != null) Unbind(); return; }
        // Choosing the target and rebuilding the surface run at most every 0.2 s; the lock and
        // pulse checks below run every frame.
        if (Time.realtimeSinceStartup >= nextSelection)
        {
            nextSelection = Time.realtimeSinceStartup + 0.2f;
            var target = IsCasting ? View.Devices.FirstOrDefault(d => d.Device == Live.Active.Device) :
                View.Devices.FirstOrDefault(d => { var body = PhoneDevices.Resolve(d.Device); return HandHolds(Player.LeftHand, body) || HandHolds(Player.RightHand, body); });
            // With nothing in hand, a bound surface keeps its current device while the catalog
            // still lists it. The screen therefore stays up after release, and the check below
            // locks it instead.
            if (target == null && surface != null && bound is { } current) target = View.Devices.FirstOrDefault(d => d.Device == current);
            // The screen settings are serialised as a key, so any host change to size or offset
            // rebuilds the surface.
            var key = JsonSerializer.Serialize(View.Configuration.Screen);
            if (surface != null && (target == null || target.Device != bound || surface.Body == null || screenKey != key)) Unbind();
            if (surface == null && target != null)
            {
                var body = PhoneDevices.Resolve(target.Device);
                if (body != null)
                {
                    // Binding a new phone resets the access view and private app data, since any
                    // lease belonged to the previous phone.
                    ScreenOwner = target.Owner; bound = target.Device; screenKey = key;
                    Access = new();
                    app.ForgetPrivate();
                    surface = new(body, View.Configuration.Screen, Warning);
                    app.Bind(surface);
                }
            }
        }
        bool holding = surface != null && surface.IsHeld;
        // Letting go of an unlocked phone, unless it is casting, asks the host to lock and clears
        // access at once without waiting for the reply.
        if (!holding && !IsCasting && Access.Token != "") { Request("lock"); ClearAccessLocal(); }
        if (IsCasting && Time.realtimeSinceStartup >= nextLivePulse) { nextLivePulse = Time.realtimeSinceStartup + 2; Request("livePulse", call: Live.Active.Id); }
        // If no access view arrived for 8 s while the phone is in use, the local access is
        // dropped. This matches the 8 s window in ScreenUnlocked.
        if ((holding || IsCasting) && Access.Token != "" && Time.realtimeSinceStartup - accessAt >= 8) ClearAccessLocal();
        // Every 2 s a held or casting phone sends phonePulse to renew an existing token, or
        // phoneInspect to fetch the lock-screen view when there is none.
        if ((holding || IsCasting) && Time.realtimeSinceStartup >= nextAccessPulse)
        {
            nextAccessPulse = Time.realtimeSinceStartup + 2; Request(Access.Token != "" ? "phonePulse" : "phoneInspect");
        }
    }
    public void LockPhone() { Request("lock"); ClearAccessLocal(); }
    /// <summary>
    /// Raising the epoch invalidates every access view already in flight for the old state before
    /// the private data is wiped.
    /// </summary>
    private void ClearAccessLocal() { accessEpoch++; Access = new(); app?.ForgetPrivate(); Media?.ClearPrivate(); PhoneShutter.RestoreMenu(); }
    /// <summary>
    /// Per-frame lease, live and device upkeep. The host part runs first, then every peer drains
    /// its access, live and live-audio queues.
    /// </summary>
    private void TickExperience(bool host)
    {
        if (host)
        {
            // Leases whose phones are no longer held, or which have timed out, are expired by the
            // PhoneAccess table.
            ulong[] expired = access.Expire(Time.realtimeSinceStartup, (actor, l) => LeaseHeld(actor, l.Owner, l.Device));
            // An expired viewer is removed from lives, but a caster is left to lives.Tick below.
            // Each expired actor also loses any borrowed call and gets a tokenless access view.
            foreach (ulong id in expired) { if (lives.Casting(id) == "") lives.Disconnect(id); CloseBorrowedCall(id); PublishAccess(id); }
            if (expired.Length > 0) PublishLives();
            if (lives.Tick(Time.realtimeSinceStartup, LiveSourceAvailable)) PublishLives();
            devices.Tick(DeviceHeld);
            // Example key: two phones give
            // "owner:device:True:placement:False/owner:device:False:...". Any change in PIN flag,
            // placement or parking triggers one broadcast.
            string next = string.Join("/", devices.Catalog(service.PinSet).Select(d => $"{d.Owner}:{d.Device}:{d.PinSet}:{d.Placement}:{d.Parked}"));
            if (next != catalogKey) { catalogKey = next; foreach (ulong peer in online) Publish(peer); }
        }
        // Parked phones are driven from the host's own catalog on the host and from the received
        // catalog on clients, and are cleared during loading or when the scene differs.
        if (!loading && View.Scene == scene) parking.Tick(host ? devices.Catalog(service.PinSet) : View.Devices); else parking.Clear();
        SelectSurface();
        while (accessViews.TryDequeue(out var av)) AcceptAccess(av);
        while (liveViews.TryDequeue(out var lv)) AcceptLive(lv);
        // At most 64 live audio frames per frame. Host frames are forwarded only when this peer is
        // host, and frames relayed by the host are played locally.
        for (int i = 64; i-- > 0 && liveAudio.TryDequeue(out var frame);)
            if (frame.Host && host) ForwardLiveVoice(frame.Actor, frame.Id, frame.Sequence, frame.Bytes);
            else if (!frame.Host) voice.ReceiveLive(this, frame.Actor, frame.Id, frame.Sequence, frame.Bytes);
    }
    /// <summary>
    /// Calls to a number go to whoever currently holds a valid lease on that owner's phone, so a
    /// borrowed unlocked phone rings in the borrower's hand. With no such reader, the owner gets
    /// the call.
    /// </summary>
    private ulong ControllerFor(ulong owner) { foreach (ulong actor in access.Readers(owner)) if (LeaseValid(actor)) return actor; return owner; }
    /// <summary>
    /// Ends a call only when the actor was calling as someone else, which happens when their phone
    /// is relocked; calls on their own number continue.
    /// </summary>
    private void CloseBorrowedCall(ulong actor)
    {
        if (CallIdentity(actor) == actor) return;
        foreach (ulong peer in calls.Disconnect(actor)) PublishCall(peer, "Téléphone reverrouillé : appel terminé.");
        callIdentities.Remove(actor);
    }
    private ulong CallIdentity(ulong actor) => callIdentities.TryGetValue(actor, out var owner) ? owner : actor;

    /// <summary>
    /// Host dispatcher for live operations. The acting owner's Windy handle names the stream and
    /// its comments, and every branch ends by republishing live state to all listeners.
    /// </summary>
    private void HandleLive(ulong actor, ulong owner, PhoneCommand c)
    {
        float now = Time.realtimeSinceStartup;
        string handle = windy.View(owner, 0).Handle;
        switch (c.Operation)
        {
            case "liveStart":
                // A resolver that returns an empty string is enough here, since only the call
                // state is read.
                if (calls.View(actor, _ => "").State != "Idle") throw new InvalidOperationException("Terminer l'appel avant de passer en live.");
                if (!voiceReady.TryGetValue(actor, out bool liveVoice) || !liveVoice) throw new InvalidOperationException("Activer la voix Fusion pour passer en live.");
                // Voice must be ready, because the host forwards live audio only from voice-ready
                // actors. Enabled sets whether the camera starts on.
                lives.Start(actor, owner, c.Device.Value, handle, c.Enabled, now);
                // Announces the new stream, by the id lives assigned, to everyone except the
                // caster and other readers of the caster's phone.
                NotifyWindy("windyLive", actor, owner, handle, "", lives.Casting(actor));
                break;
            case "liveJoin":
                if (calls.View(actor, _ => "").State != "Idle") throw new InvalidOperationException("Terminer l'appel avant de rejoindre un live.");
                lives.Join(actor, c.Call, now);
                break;
            case "liveLeave": lives.Leave(actor); break;
            case "liveStop": lives.Stop(actor, c.Call); break;
            case "liveCamera": lives.Camera(actor, c.Call, c.Enabled); break;
            case "liveLike": lives.Like(actor, c.Call); break;
            case "liveComment": lives.Comment(actor, c.Call, handle, c.Text, now); break;
            default: throw new InvalidOperationException("Action live inconnue.");
        }
        PublishLives();
    }

    private void PublishLive(ulong actor)
    {
        var id = PlayerIDManager.GetPlayerID(actor);
        if (id == null || !id.IsValid) return;
        var view = lives.View(actor); view.Session = session; view.Revision = ++liveRevision;
        if (id.IsMe) AcceptLive(view); else PhoneLiveTransport.State(view, id.SmallID);
    }

    /// <summary>
    /// Only actors with a listenReady entry, meaning those that have sent at least one command,
    /// receive live state.
    /// </summary>
    private void PublishLives()
    {
        foreach (ulong actor in online.Where(listenReady.ContainsKey)) PublishLive(actor);
    }

    /// <summary>
    /// Client side: rejects live views for another player or session, old revisions, and lists
    /// beyond 4 streams or 12 comments. It also rejects stream ids that are not GUIDs, handles over
    /// 20 characters and comments over 140 characters.
    /// </summary>
    private void AcceptLive(WindyLiveView v)
    {
        if (v.Protocol != 16 || v.Player != PlayerIDManager.LocalPlatformID || v.Session != View.Session ||
            v.Revision <= Live.Revision || v.Available == null || v.Comments == null || v.Available.Count > PhoneLive.MaxStreams || v.Comments.Count > 12 ||
            v.Available.Any(s => s == null || !Guid.TryParseExact(s.Id, "N", out _) || s.Handle == null || s.Handle.Length > 20) ||
            v.Comments.Any(c => c == null || c.Text == null || c.Text.Length > PhoneLive.MaxComment)) return;
        // Changes are detected by comparing the JSON of the active stream, comments and available
        // list, so a refresh happens only on a visible difference.
        bool changed = JsonSerializer.Serialize(v.Active) != JsonSerializer.Serialize(Live.Active) || v.Casting != Live.Casting || v.Liked != Live.Liked ||
            JsonSerializer.Serialize(v.Comments) != JsonSerializer.Serialize(Live.Comments) ||
            JsonSerializer.Serialize(v.Available) != JsonSerializer.Serialize(Live.Available);
        Live = v; liveAt = Time.realtimeSinceStartup;
        if (changed) app?.Refresh();
    }

    /// <summary>
    /// Listeners receive a live's audio only while its caster still holds a valid source.
    /// </summary>
    public ulong[] LiveTargets(ulong actor, string id) => CastingValid(actor, id) ? lives.Targets(actor, id, Time.realtimeSinceStartup) : Array.Empty<ulong>();
    public bool LiveRouteValid(string id, ulong actor) => LeaseValid(actor) && lives.Routes(id, actor, Time.realtimeSinceStartup);
    /// <summary>
    /// The host feeds its own frames into its queue with Host set; a client sends them to the host
    /// with an actor field of 0.
    /// </summary>
    public void SendLiveVoice(string id, uint sequence, byte[] bytes)
    {
        if (NetworkInfo.IsHost) EnqueueLiveVoice(PlayerIDManager.LocalPlatformID, id, sequence, bytes, true);
        else PhoneLiveTransport.Send(PhoneVoicePacket.Create(id, 0, sequence, bytes));
    }
    /// <summary>
    /// Host relay for live audio. It checks in this order: frame format, caster voice readiness,
    /// sequence window, then listener list.
    /// </summary>
    private void ForwardLiveVoice(ulong actor, string id, uint seq, byte[] bytes)
    {
        if (!PhoneVoice.ValidCompressedFrame(bytes) || !voiceReady.TryGetValue(actor, out bool ready) || !ready) return;
        // A frame for a different stream id than the stored one starts a new window, so sequence
        // numbers restart per stream.
        if (!liveSequences.TryGetValue(actor, out var state) || state.Id != id) state = (id, new());
        if (!state.Window.Accept(seq)) return;
        ulong[] targets = LiveTargets(actor, id);
        if (targets.Length == 0) return;
        // The advanced window is stored only once the frame has at least one target.
        liveSequences[actor] = state;
        foreach (var target in targets)
        {
            // Each listener must still hold a valid lease and be able to hear before a frame is
            // sent to them or played locally.
            if (!LeaseValid(target) || !listenReady.TryGetValue(target, out bool listening) || !listening) continue;
            var p = PlayerIDManager.GetPlayerID(target);
            if (p == null || !p.IsValid) continue;
            if (p.IsMe) voice.ReceiveLive(this, actor, id, seq, bytes);
            else PhoneLiveTransport.Voice(PhoneVoicePacket.Create(id, actor, seq, bytes), p.SmallID);
        }
    }

    /// <summary>
    /// Clears all lease, live and access state and counters. It is used by Reset; a scene change
    /// clears only part of it.
    /// </summary>
    private void ResetExperience()
    {
        heldChecks.Clear();
        access.Clear(); bankAttempts.Clear(); lives.Clear(); inspected.Clear(); inspectedEpoch.Clear(); accessEpoch = 0; lastAccessRevision = 0; callIdentities.Clear();
        liveSequences.Clear(); accessViews.Clear(); liveViews.Clear(); liveAudio.Clear(); Access = new(); Live = new(); ScreenOwner = 0; nextLivePulse = nextSelection = nextAccessPulse = liveAt = accessAt = 0; accessRevision = liveRevision = 0; catalogKey = "";
    }
    public void EnqueueWindy(WindyView v) { if (windyViews.Count < 32) windyViews.Enqueue(v); }
    public PhoneMedia Media { get; private set; }
    public string ServerSession => session;
    public PhoneSounds Sounds { get; private set; }
    public void EnqueueNotice(PhoneNotice n) { if (notices.Count < 32) notices.Enqueue(n); }
    public void EnqueueSpeaker(PhoneSpeakerPacket p) { if (speakers.Count < 64) speakers.Enqueue(p); }
    public bool CallMicMuted { get; private set; }
    /// <summary>
    /// A call counts as active only when the host has reported Active in the last 12 s, the same
    /// limit after which OnUpdate ends the call locally.
    /// </summary>
    public bool CallActive => View.Call != null && View.Call.State == "Active" && Time.realtimeSinceStartup - lastCallSync < 12f;
    public PhoneVoiceNotes Notes { get; private set; }
    /// <summary>
    /// Wires the call clock and history callback, creates the app and storage under UserData,
    /// registers every transport, then applies Harmony patches and builds the menu. Instance is set
    /// before the app and media are constructed.
    /// </summary>
    public override void OnInitializeMelon()
    {
        calls.Clock = () => Time.realtimeSinceStartup;
        calls.Finished += SaveCallHistory;
        Instance = this;
        // When a device gets parked, its body is handed to the parking helper.
        devices.Parked = (info, body) => parking.Hold(info, body);
        app = new(this);
        directory = Path.Combine(MelonEnvironment.UserDataDirectory, "BravoLia", "Telephone");
        Sounds = new(Path.Combine(directory, "preferences.json"));
        voice = new(Warning);
        Media = new(this, directory);
        Notes = new(this, directory);
        PhoneTransport.Register();
        PhoneVoiceTransport.Register();
        PhoneNearbyTransport.Register();
        PhoneMediaTransport.Register();
        PhoneWindyTransport.Register();
        PhoneLiveTransport.Register();
        HarmonyInstance.PatchAll(typeof(PhoneMod).Assembly);
        BuildMenu();
        LoggerInstance.Msg("Téléphone 0.6 : Galerie privée, code PIN, notifications intégrées et lives Windy. Même version requise chez tous les participants.");
    }
    /// <summary>
    /// Host command queue, capped at 128. OnUpdate handles at most 32 per frame, so a burst spreads
    /// over several frames.
    /// </summary>
    public void Enqueue(ulong player, PhoneCommand command) { if (commands.Count < 128) commands.Enqueue((player, command)); }
    public void Enqueue(PhoneView view) { if (snapshots.Count < 16) snapshots.Enqueue(view); }
    public void EnqueueCall(PhoneCallUpdate update) { if (callUpdates.Count < 64) callUpdates.Enqueue(update); }
    public void EnqueueVoice(ulong actor, string call, uint sequence, byte[] audio, bool host) { if (voiceFrames.Count < 64) voiceFrames.Enqueue((actor, call, sequence, audio, host)); }
    /// <summary>
    /// A phone counts as held if any valid player's rig holds it, checked through the per-frame
    /// cache.
    /// </summary>
    private bool DeviceHeld(ulong owner, ushort id) => PlayerIDManager.PlayerIDs.Any(p => p != null && p.IsValid && ServerHolds(p.PlatformID, owner, id));
    public static bool VoiceHead(PlayerID id, out Vector3 head) => Head(id, out head);
    /// <summary>
    /// With no voice object yet, the result is true.
    /// </summary>
    public bool InterceptVoice(byte[] audio) => voice?.Intercept(audio, this) ?? true;
    public void ToggleCallMicrophone()
    {
        CallMicMuted = !CallMicMuted;
        app.Refresh();
    }
    public void SendVoice(string call, uint sequence, byte[] audio)
    {
        if (NetworkInfo.IsHost) EnqueueVoice(PlayerIDManager.LocalPlatformID, call, sequence, audio, true);
        else PhoneVoiceTransport.Send(PhoneVoicePacket.Create(call, 0, sequence, audio));
    }
    /// <summary>
    /// Every UI action goes through here. The command carries the screen owner, bound device,
    /// current token and epoch, so the host can check the lease. The host queues its own commands
    /// and runs them through the same Handle path as remote ones. Errors appear as a status notice
    /// instead of propagating.
    /// </summary>
    public void Request(string operation, string number="", string name="", string text="", string call="", bool enabled=false, long amount=0, string photo="", int offset=0, string voice="")
    {
        try
        {
            if (!NetworkInfo.HasServer || PlayerIDManager.LocalID == null) throw new InvalidOperationException("Rejoindre un lobby Fusion.");
            // Only sync may go out before the host has assigned a session, since sync is what
            // brings the first view.
            if (operation != "sync" && View.Session == "") throw new InvalidOperationException("Attendre l'attribution du numéro.");
            var command = new PhoneCommand { Operation = operation, Session = View.Session, Nonce = Guid.NewGuid().ToString("N"), Number = number, Name = name, Text = text, Call = call, VoiceReady = PhoneVoice.Ready, ListenReady = PhoneVoice.CanListen, Enabled = enabled, Amount = amount, Photo = photo, Voice = voice, Offset = offset, Owner = ScreenOwner, Device = bound, Access = Access.Token, Epoch = accessEpoch };
            if (NetworkInfo.IsHost) Enqueue(PlayerIDManager.LocalPlatformID, command); else PhoneTransport.Send(command);
        }
        catch (Exception ex) { Notice(ex.Message); }
    }
    public void LocalStatus(string text) => Notice(text);
    private void Notice(string text) { Status = text; app.Refresh(); if (menuStatus != null) menuStatus.ElementName = text; }

    /// <summary>
    /// Main frame loop. It clears the hand cache, handles connect, disconnect and role changes,
    /// runs host upkeep and command handling, then client state, call heartbeats, voice, notices
    /// and the UI.
    /// </summary>
    public override void OnUpdate()
    {
        heldChecks.Clear();
        try
        {
            Notes?.Tick();
            bool network = NetworkInfo.HasServer && PlayerIDManager.LocalID != null;
            // Losing the network resets everything once; Reset clears connected, so later frames
            // just return.
            if (!network) { if (connected) Reset(); return; }
            bool host = NetworkInfo.IsHost;
            ShowAdmin(host);
            // On first connect or a host/client switch, all state is reset. A host loads accounts,
            // Windy and configuration and starts a new session id.
            if (!connected || host != wasHost)
            {
                Reset();
                connected = true; wasHost = host;
                if (host)
                {
                    try
                    {
                        // If any file fails to load, service is set back to null and the exception
                        // is rethrown. The outer catch logs it and the host path is skipped until
                        // the next attempt.
                        service = new(Path.Combine(directory, "accounts.json"));
                        windy = new(Path.Combine(directory, "windy.json"));
                        string path = Path.Combine(directory, "configuration.json");
                        // A missing configuration file gives defaults. A file that deserialises to
                        // null is treated as an error rather than silently replaced.
                        configuration = File.Exists(path) ? JsonSerializer.Deserialize<PhoneConfiguration>(File.ReadAllText(path)) ?? throw new InvalidOperationException("Configuration vide.") : new();
                        // The configuration is validated and written back, and a new GUID session
                        // makes clients drop views from any earlier hosting.
                        configuration.Validate(); session = Guid.NewGuid().ToString("N"); Media.BeginHost(); SaveConfig();
                    }
                    catch { service = null; throw; }
                }
                // Zeroing the timers makes the first host tick and the first sync happen this
                // frame.
                nextTick = nextSync = 0;
            }
            if (host && service == null) return;
            while (snapshots.TryDequeue(out var snapshot)) Accept(snapshot);
            while (callUpdates.TryDequeue(out var callUpdate)) AcceptCall(callUpdate);
            while (windyViews.TryDequeue(out var windyView)) AcceptWindy(windyView);
            // Scene and loading state are tracked together, so starting and finishing a load are
            // each handled once.
            bool nextLoading = FusionSceneManager.IsLoading();
            string nextScene = FusionSceneManager.Barcode ?? "";
            if (scene != nextScene || loading != nextLoading)
            {
                loading = nextLoading; scene = nextScene;
                // A map change ends every call on the host and locally, then clears leases, lives,
                // media and devices and unbinds the screen. The host republishes to all online
                // players.
                if (host) foreach (ulong id in calls.StopAll()) PublishCall(id, "Appel terminé : changement de map.");
                StopLocalCall("Appel terminé : changement de map.");
                access.Clear(); lives.Clear(); PublishLives(); ClearAccessLocal(); Media.Reset(); if (host) Media.BeginHost(); devices.Reset(); Unbind(); View.Device = null;
                if (host) foreach (ulong id in online.ToArray()) Publish(id);
                nextSync = 0;
            }
            // Host upkeep once per second: drop players who left, then make sure each present
            // player has an account and, with AutoSpawn, a device.
            if (host)
            {
                if (Time.realtimeSinceStartup >= nextTick)
                {
                    nextTick = Time.realtimeSinceStartup + 1f;
                    var players = PlayerIDManager.PlayerIDs.Where(p => p != null && p.IsValid).ToArray();
                    var active = players.Select(p => p.PlatformID).ToHashSet();
                    // Each departed player's calls, lease, live, device and every per-player
                    // record are removed, and their call peers are told.
                    foreach (ulong id in online.Where(id => !active.Contains(id)).ToArray())
                    {
                        foreach (ulong peer in calls.Disconnect(id)) PublishCall(peer, "Correspondant déconnecté.");
                        access.Lock(id);
                        lives.Disconnect(id);
                        devices.Remove(id); online.Remove(id); lastCommands.Remove(id); deviceStatuses.Remove(id);
                        listenReady.Remove(id); lastShares.Remove(id); windyOffsets.Remove(id); lastWindyPosts.Remove(id); voiceReady.Remove(id); callNonces.Remove(id); audioSequences.Remove(id);
                    }
                    foreach (var player in players)
                    {
                        // Add returns true only the first time a player is seen, and that triggers
                        // their first full view.
                        bool first = online.Add(player.PlatformID); service.Ensure(player.PlatformID);
                        deviceStatuses.TryGetValue(player.PlatformID, out string previous);
                        if (!loading && configuration.AutoSpawn) devices.Ensure(player, configuration, false, null);
                        string status = devices.Status(player.PlatformID);
                        // Example: a player whose status text changes between two ticks gets a new
                        // Publish; with no change, nothing is sent.
                        if (first || previous != status) { deviceStatuses[player.PlatformID] = status; Publish(player.PlatformID); }
                    }
                }
                // Calls that timed out without an answer or heartbeat are ended and both sides are
                // told.
                foreach (ulong id in calls.Tick(Time.realtimeSinceStartup)) PublishCall(id, "Appel terminé : aucune réponse ou liaison interrompue.");
                for (int i = 0; i < 32 && commands.TryDequeue(out var item); i++) Handle(item.Player, item.Command);
            }
            // Every peer syncs with the host every 10 s. This refreshes the view and keeps
            // voiceReady and listenReady current on the host.
            if (Time.realtimeSinceStartup >= nextSync) { nextSync = Time.realtimeSinceStartup + 10f; Request("sync"); }
            // During a call, 12 s without a host call update ends it locally; otherwise a
            // heartbeat goes out every 2 s.
            TickExperience(host); if (View.Call.State != "Idle")
            {
                if (Time.realtimeSinceStartup - lastCallSync >= 12f) StopLocalCall("Liaison avec l'hôte interrompue.");
                else if (Time.realtimeSinceStartup >= nextHeartbeat)
                {
                    nextHeartbeat = Time.realtimeSinceStartup + 2f;
                    Request("heartbeat", call: View.Call.Id);
                }
            }
            // At most 64 call voice frames per frame, routed the same way as the live audio
            // frames.
            for (int i = 0; i < 64 && voiceFrames.TryDequeue(out var frame); i++)
                if (frame.Host && host) ForwardVoice(frame.Actor, frame.Call, frame.Sequence, frame.Audio);
                else if (!frame.Host) voice.Receive(this, frame.Actor, frame.Call, frame.Sequence, frame.Audio);
            while (notices.TryDequeue(out var n)) AcceptNotice(n);
            while (speakers.TryDequeue(out var speaker)) voice.ReceiveSpeaker(this, speaker);
            voice.Tick(this);
            surface?.Tick(); app.Tick(); Media.Tick(surface);
        }
        catch (Exception ex)
        {
            // Errors are logged and shown at most once every 5 s, so a fault that repeats every
            // frame doesn't flood the log.
            if (Time.realtimeSinceStartup >= nextWarning) { nextWarning = Time.realtimeSinceStartup + 5; Warning(ex.ToString()); Notice(ex.Message); }
        }
    }

    /// <summary>
    /// Host entry point for one command. Pulses and heartbeats go first without rate limiting, then
    /// sync and the session check, access, spawn and wallpaper fetch. All remaining operations
    /// require AuthorizedOwner to pass.
    /// </summary>
    private void Handle(ulong id, PhoneCommand command)
    {
        var player = PlayerIDManager.GetPlayerID(id);
        // Commands from invalid players or with a Protocol other than 16 are dropped silently.
        if (player == null || !player.IsValid || command.Protocol != 16) return;
        float now = Time.realtimeSinceStartup;
        // Voice and listening readiness are recorded from every command, even ones later rejected.
        voiceReady[id] = command.VoiceReady; listenReady[id] = command.ListenReady;
        // A live pulse renews the live only if the session matches and the actor still casts that
        // stream; either way the actor gets current live state back.
        if (command.Operation == "livePulse")
        {
            if (command.Session == session && CastingValid(id, command.Call)) { lives.Pulse(id, now); PublishLive(id); }
            else PublishLive(id);
            return;
        }
        if (command.Operation == "phonePulse")
        {
            // A failed pulse locks the actor and ends their live presence, and the error text
            // reaches them in the access view.
            try { if (command.Session == session) HandleAccess(id, command); } catch (Exception ex) { access.Lock(id); lives.Disconnect(id); PublishAccess(id, ex.Message); }
            return;
        }
        if (command.Operation == "heartbeat")
        {
            try
            {
                calls.Heartbeat(id, command.Call, now);
                // If a heartbeat reports voice off, the call ends for everyone in it.
                if (!command.VoiceReady) foreach (ulong peer in calls.Disconnect(id)) PublishCall(peer, "Voix Fusion désactivée : appel terminé.");
                else PublishCall(id);
            }
            catch (Exception) { PublishCall(id); }
            return;
        }
        // These operations are sent by the UI on its own, so they skip the 0.25 s rate limit and
        // do not reset its timer.
        bool autonomousUi = command.Operation is "bankLock" or "sync" or "phoneInspect" or "photoFetch" or "voiceFetch" or "wallpaperFetch" or "windySync" or "galleryAdd" or "galleryDelete";
        // Example: two manual taps 0.1 s apart; the second is refused with a retry message and
        // leaves the stored time unchanged.
        if (!autonomousUi && lastCommands.TryGetValue(id, out float last) && now - last < 0.25f) { Publish(id, "Action trop rapide, réessayer."); return; }
        if (!autonomousUi) lastCommands[id] = now;
        // Any exception below is reported back to the actor in both the phone view and the access
        // view.
        try
        {
            // Sync is answered even with an old session id, since that is how a client learns the
            // current one.
            if (command.Operation == "sync") { Publish(id); PublishWindy(id); PublishLive(id); if (LeaseValid(id)) PublishAccess(id); return; }
            if (command.Session != session) { Publish(id, "Session actualisée, réessayer."); return; }
            if (HandleAccess(id, command)) return;
            // Respawning the phone also locks the actor's lease.
            if (command.Operation == "spawn") { if (loading) throw new InvalidOperationException("Attendre le chargement."); devices.Ensure(player, configuration, true, DeviceHeld); access.Lock(id); Publish(id); return; }
            // Fetching the wallpaper needs only a physical hold, not a lease, because it is shown
            // on the lock screen.
            if (command.Operation == "wallpaperFetch") { if (command.Device is not { } device || !ServerHolds(id, command.Owner, device) || !service.IsWallpaper(command.Owner, command.Photo)) throw new InvalidOperationException("Fond d’écran indisponible."); Media.Fetch(id, command.Photo); return; }
            ulong owner = AuthorizedOwner(id, command);
            if (HandleBankAccess(id, owner, command)) return;
            // An empty photo clears the wallpaper; any other photo must belong to the owner.
            if (command.Operation == "wallpaper")
            {
                if (command.Photo != "" && !Media.Owns(owner, command.Photo)) throw new InvalidOperationException("Photo indisponible.");
                service.SetWallpaper(owner, command.Photo); PublishReaders(owner); return;
            }
            if (command.Operation == "voiceFetch") { Notes.Fetch(id, command.Voice); return; }
            // Every remaining live operation goes to HandleLive; livePulse has already been
            // handled above.
            if (command.Operation.StartsWith("live", StringComparison.Ordinal)) { HandleLive(id, owner, command); return; }
            if (command.Operation == "galleryAdd")
            {
                // Re-adding a photo the owner deleted only tells the client to drop it.
                if (service.PhotoDeleted(owner, command.Photo)) { SendNotice(player, new PhoneNotice { Kind = "galleryRemoved", Number = command.Photo }); return; }
                if (!Media.Owns(owner, command.Photo)) throw new InvalidOperationException("Photo indisponible.");
                service.AddPhoto(owner, command.Photo); PublishReaders(owner); return;
            }
            if (command.Operation == "galleryDelete")
            {
                service.DeletePhoto(owner, command.Photo);
                // Everyone reading the owner's phone is told to remove the photo, then all of them
                // are republished.
                foreach (ulong actor in access.Readers(owner)) { var actorId = PlayerIDManager.GetPlayerID(actor); if (actorId != null && actorId.IsValid) SendNotice(actorId, new PhoneNotice { Kind = "galleryRemoved", Number = command.Photo }); }
                PublishReaders(owner); return;
            }
            if (command.Operation is "call" or "answer" or "reject" or "hangup") { HandleCall(id, command); return; }
            if (command.Operation is "windySync" or "windyJoin" or "windyPost") { HandleWindy(id, command, owner); return; }
            if (command.Operation == "photoFetch") { Media.Fetch(id, command.Photo); return; }
            if (command.Operation == "video")
            {
                foreach (ulong actor in calls.SetVideo(id, command.Call, command.Enabled)) PublishCall(actor, command.Enabled ? "Caméra de visio activée." : "Caméra de visio coupée.");
                return;
            }
            if (command.Operation == "share")
            {
                ulong selected = 0;
                // An empty text shares with everyone near; otherwise it must parse as the chosen
                // recipient's platform id.
                if (command.Text != "" && !ulong.TryParse(command.Text, out selected)) throw new InvalidOperationException("Destinataire AirDrop invalide.");
                ShareNumber(player, owner, selected);
                return;
            }
            // Transfers need the bank app unlocked on the actor's lease as well as the phone.
            if (command.Operation == "transfer") { if (access.Get(id)?.BankAuthorized != true) throw new InvalidOperationException("Déverrouiller l’application Banque avant un virement."); Transfer(player, command, owner); return; }
            if (command.Operation == "speaker")
            {
                // Turning the speaker on requires the owner's phone to exist, because speaker
                // audio is played from that device's position.
                if (command.Enabled && devices.Id(owner) == null) throw new InvalidOperationException("Téléphone absent.");
                foreach (ulong actor in calls.SetSpeaker(id, command.Call, command.Enabled)) PublishCall(actor, command.Enabled ? "Haut-parleur activé : conversation audible à 2 m." : "Haut-parleur désactivé.");
                return;
            }
            if (command.Operation == "sms" && !string.IsNullOrEmpty(command.Photo) && !Media.Owns(owner, command.Photo)) throw new InvalidOperationException("Photo non disponible pour cet expéditeur.");
            if (command.Operation == "contactPhoto" && !string.IsNullOrEmpty(command.Photo) && !Media.Owns(owner, command.Photo)) throw new InvalidOperationException("Photo de contact indisponible pour ce téléphone.");
            // The voice note duration is looked up on the host instead of taken from the client.
            if (command.Operation == "sms" && !string.IsNullOrEmpty(command.Voice)) command.VoiceSeconds = Notes.Duration(owner, command.Voice);
            // Every other operation goes to the account service. The sender, the readers of the
            // acting phone and, for an SMS to someone else, the recipient are republished.
            var change = service.Apply(owner, command, DateTime.UtcNow);
            Publish(id, change.Notice); PublishReaders(owner);
            if (change.Recipient != null && change.Recipient != owner) { Publish(change.Recipient.Value, "Nouveau SMS."); PublishReaders(change.Recipient.Value); }
        }
        catch (Exception ex) { Publish(id, ex.Message); PublishAccess(id, ex.Message); }
    }

    /// <summary>
    /// Host call control. Each command needs a GUID nonce; repeating a nonce already seen only
    /// republishes the call state.
    /// </summary>
    private void HandleCall(ulong id, PhoneCommand command)
    {
        if (!Guid.TryParseExact(command.Nonce, "N", out _)) throw new InvalidOperationException("Commande appel invalide.");
        if (!callNonces.TryGetValue(id, out var seen)) callNonces[id] = seen = new();
        if (seen.Contains(command.Nonce)) { PublishCall(id); return; }
        double now = Time.realtimeSinceStartup; ulong[] changed; string notice;
        if (command.Operation == "call")
        {
            if (loading || !NetworkSceneManager.IsLevelNetworked) throw new InvalidOperationException("Attendre une map chargée dans Fusion.");
            if (!command.VoiceReady) throw new InvalidOperationException("Activer la voix Fusion et vérifier le microphone.");
            // The dial parser also reports whether caller id should be hidden.
            string number = PhoneDial.Parse(command.Number, out bool masked);
            ulong? target = service.FindPlayer(number);
            if (target == null) throw new InvalidOperationException("Ce numéro n'est pas attribué.");
            // Example: calling A's number while B holds A's unlocked phone rings B. The online
            // check still uses A, the number's owner.
            var targetId = PlayerIDManager.GetPlayerID(ControllerFor(target.Value));
            if (targetId == null || !targetId.IsValid || !online.Contains(target.Value)) throw new InvalidOperationException("Ce correspondant est hors ligne.");
            if (!voiceReady.TryGetValue(targetId.PlatformID, out bool peerVoice) || !peerVoice) throw new InvalidOperationException("Correspondant indisponible : vérifier sa version du mod et sa voix Fusion.");
            // The callee must be in the current level and not loading, read from their network
            // metadata.
            if (!NetworkSceneManager.InCurrentLevel(targetId) || targetId.Metadata.Loading.GetValue()) throw new InvalidOperationException("Le correspondant charge une map.");
            if (lives.Casting(id) != "" || lives.Watching(id) != "" || lives.Casting(targetId.PlatformID) != "" || lives.Watching(targetId.PlatformID) != "")
                throw new InvalidOperationException("Quitter le live avant l’appel.");
            if (calls.Busy(id) || calls.Busy(targetId.PlatformID)) throw new InvalidOperationException("Ce correspondant est occupé.");
            // The caller calls as the owner of the phone they unlocked, and the callee answers as
            // the number's owner. History and displayed numbers use these identities.
            callIdentities[id] = AuthorizedOwner(id, command);
            callIdentities[targetId.PlatformID] = target.Value;
            changed = calls.Start(id, targetId.PlatformID, now, command.Enabled, masked);
            notice = "Appel en cours…";
        }
        else if (command.Operation == "answer")
        {
            if (!command.VoiceReady || loading) throw new InvalidOperationException("Activer la voix Fusion avant d'accepter.");
            changed = calls.Answer(id, command.Call, now, command.Enabled);
            notice = "Appel connecté.";
        }
        else if (command.Operation == "reject")
        {
            changed = calls.Reject(id, command.Call);
            notice = "Appel refusé.";
        }
        else
        {
            changed = calls.Hangup(id, command.Call);
            notice = "Appel terminé.";
        }
        // A nonce is stored only after the operation succeeded, since an exception skips this
        // line. Only the latest 128 are kept.
        seen.Enqueue(command.Nonce); while (seen.Count > 128) seen.Dequeue();
        foreach (ulong peer in changed) PublishCall(peer, notice);
    }

    /// <summary>
    /// Called when a call finishes. It records history under each side's call identity and
    /// refreshes their readers. Errors are only logged, so ending a call never fails.
    /// </summary>
    private void SaveCallHistory(PhoneCallResult result)
    {
        if (service == null) return;
        try
        {
            ulong caller = CallIdentity(result.Caller), callee = CallIdentity(result.Callee);
            service.RecordCall(caller, callee, result);
            PublishReaders(caller); PublishReaders(callee);
        }
        catch (Exception ex)
        {
            Warning("Historique appel : " + ex.Message);
        }
    }

    private void PublishCall(ulong id, string notice = "")
    {
        var player = PlayerIDManager.GetPlayerID(id);
        if (player == null || !player.IsValid || service == null) return;
        // The peer number each side sees is resolved through call identities, so a borrowed phone
        // shows the owner's number.
        var update = new PhoneCallUpdate { Session = session, Player = id, Revision = ++callRevision, Call = calls.View(id, p => service.Ensure(CallIdentity(p)).Number), Notice = notice };
        if (player.IsMe) AcceptCall(update); else PhoneVoiceTransport.State(update, player.SmallID);
    }
    private void AcceptCall(PhoneCallUpdate update)
    {
        // Client side: drops updates for another player or session, older revisions, or no call.
        if (update.Protocol != 16 || update.Player != PlayerIDManager.LocalPlatformID || update.Session != View.Session || update.Revision <= View.CallRevision || update.Call == null) return;
        var c = update.Call;
        if (c.State is not ("Idle" or "Ringing" or "Active")) return;
        // Only three states are accepted. Non-idle calls must have a GUID id that has not been
        // retired.
        if (c.State != "Idle" && (!Guid.TryParseExact(c.Id, "N", out _) || retiredCalls.Contains(c.Id))) return;
        // A different call id retires the previous call and unmutes the microphone for the new
        // one.
        if (c.Id != View.Call.Id)
        {
            if (View.Call.Id != "") retiredCalls.Add(View.Call.Id);
            CallMicMuted = false;
        }
        bool changed = View.Call.Id != c.Id || View.Call.State != c.State || View.Call.Peer != c.Peer || View.Call.Masked != c.Masked || View.Call.Number != c.Number ||
            View.Call.Incoming != c.Incoming ||
            View.Call.Speaker != c.Speaker || View.Call.PeerSpeaker != c.PeerSpeaker ||
            View.Call.Video != c.Video || View.Call.PeerVideo != c.PeerVideo ||
            View.Call.VideoRequested != c.VideoRequested;
        // Updating lastCallSync here is what keeps CallActive and the 12 s watchdog in OnUpdate
        // satisfied.
        View.Call = c; View.CallRevision = update.Revision; lastCallSync = Time.realtimeSinceStartup;
        if (update.Notice != "") Notice(update.Notice);
        if (changed) app.Refresh();
    }
    /// <summary>
    /// Ends the call locally without the host: the id is retired so late updates are ignored, the
    /// voice is disposed and the microphone unmuted.
    /// </summary>
    private void StopLocalCall(string reason)
    {
        if (View.Call.Id != "")
        {
            retiredCalls.Add(View.Call.Id);
            View.Call = new();
            Notice(reason);
        }
        voice?.Dispose(); CallMicMuted = false;
    }

    /// <summary>
    /// Host relay for call audio. Checks, in order: the call route to the peer, voice readiness,
    /// the sequence window, then the frame format.
    /// </summary>
    private void ForwardVoice(ulong actor, string call, uint sequence, byte[] audio)
    {
        if (!calls.TryRoute(actor, call, Time.realtimeSinceStartup, out ulong peer)) return;
        if (!voiceReady.TryGetValue(actor, out bool ready) || !ready) return;
        if (!audioSequences.TryGetValue(actor, out var state) || state.Call != call) state = (call, new());
        if (!state.Window.Accept(sequence)) return;
        if (!PhoneVoice.ValidCompressedFrame(audio)) return;
        audioSequences[actor] = state;
        var p = PlayerIDManager.GetPlayerID(peer);
        if (p == null || !p.IsValid) return;
        if (p.IsMe) voice.Receive(this, actor, call, sequence, audio);
        else PhoneVoiceTransport.Reply(PhoneVoicePacket.Create(call, actor, sequence, audio), p.SmallID);

        // For each speaker-enabled side, the frame is also sent to nearby players who are not in
        // the call.
        foreach (var (speakerActor, speakerCall) in calls.Speakers(actor, call))
        {
            var lease = access.Get(speakerActor);
            // The speaker's position comes from the leased phone when the lease is valid,
            // otherwise from the call identity owner's device.
            ushort? device = lease != null && LeaseValid(speakerActor) ? lease.Device : devices.Id(CallIdentity(speakerActor));
            var source = device == null ? null : PhoneDevices.Resolve(device.Value); if (source == null) continue;
            foreach (var listener in PlayerIDManager.PlayerIDs)
            {
                // Listeners must be able to hear, be outside the call, and have their head within
                // 2 m of the speaking phone.
                if (listener == null || !listener.IsValid || listener.PlatformID == actor || listener.PlatformID == peer || !listenReady.TryGetValue(listener.PlatformID, out bool listening) || !listening ||
                    !Head(listener, out var head) || !Within(head, source.transform.position, 2f)) continue;
                var packet = PhoneSpeakerPacket.Create(speakerCall, device.Value, PhoneVoicePacket.Create(call, actor, sequence, audio));
                if (listener.IsMe) EnqueueSpeaker(packet); else PhoneNearbyTransport.Speaker(packet, listener.SmallID);
            }
        }
    }
    /// <summary>
    /// Builds a full phone view for one player: profile, balance, call, scene, session, device,
    /// catalog, status and configuration. The host's own view skips the network.
    /// </summary>
    private void Publish(ulong id, string notice = "")
    {
        var player = PlayerIDManager.GetPlayerID(id);
        if (player == null || !player.IsValid || service == null) return;
        var v = service.PrivateView(id);
        v.BankReady = ServerEconomy.IsHosting;
        v.Balance = v.BankReady ? ServerEconomy.GetBalance(id) : 0;
        v.Call = calls.View(id, p => service.Ensure(CallIdentity(p)).Number);
        // Each full view also increments the call revision, so the call it carries is not rejected
        // as stale.
        v.CallRevision = ++callRevision;
        // While loading the player's device is sent as null.
        v.Scene = scene; v.Session = session; v.Revision = ++revision; v.Device = loading ? null : devices.Id(id);
        v.Devices = devices.Catalog(service.PinSet).ToList(); v.DeviceStatus = devices.Status(id); v.Configuration = configuration; v.Notice = notice;
        if (player.IsMe) Accept(v); else PhoneTransport.Reply(v, player.SmallID);
    }
    /// <summary>
    /// Client side: accepts a full view for this player's current or newer session. The call part
    /// is routed through AcceptCall so its revision and retirement checks apply.
    /// </summary>
    private void Accept(PhoneView view)
    {
        if (view.Protocol != 16 || view.Player != PlayerIDManager.LocalPlatformID || string.IsNullOrEmpty(view.Session) || retiredSessions.Contains(view.Session)) return;
        // Within one session only newer revisions are taken.
        if (view.Session == View.Session && view.Revision <= View.Revision) return;
        // A new session retires the old one and clears Windy, feed photos, the bound screen and
        // the call state.
        if (view.Session != View.Session && View.Session != "")
        {
            retiredSessions.Add(View.Session);
            Windy = new();
            publicPhotos.Clear();
            Unbind(); StopLocalCall("Session actualisée."); View.CallRevision = 0; retiredCalls.Clear();
        }
        // New messages are found before View is replaced, by comparing ids against the previous
        // view of the same session. A fresh session shows no popups.
        PhoneSms[] newMessages = View.Session == view.Session && View.Number != "" ? view.Messages.Where(m => m.To == view.Number && View.Messages.All(old => old.Id != m.Id)).ToArray() : Array.Empty<PhoneSms>();
        view.Configuration.Validate();
        var callUpdate = new PhoneCallUpdate { Session = view.Session, Player = view.Player, Revision = view.CallRevision, Call = view.Call };
        // View keeps the previous call until AcceptCall decides whether the view's call is newer.
        view.Call = View.Call; view.CallRevision = View.CallRevision; View = view; AcceptCall(callUpdate);
        Status = view.Notice != "" ? view.Notice : view.DeviceStatus;
        if (menuNumber != null) menuNumber.ElementName = "Mon numéro : " + PhoneService.Display(view.Number);
        if (menuStatus != null) menuStatus.ElementName = Status;
        // Message popups here cover only the case where the player isn't looking at their own
        // unlocked phone; AcceptAccess handles that case.
        if (!ScreenUnlocked || ScreenOwner != PlayerIDManager.LocalPlatformID)
        {
            foreach (var message in newMessages)
                LocalPopup("Messages", PhoneService.Display(message.From) + " : " + (message.Photo != "" ? "Photo reçue. " : "") + message.Text);
        }
        app.Refresh();
    }
    /// <summary>
    /// A controller may take a photo only while the photo page is open and the placed surface is
    /// held in that controller's hand.
    /// </summary>
    public bool OwnsPhotoController(BaseController controller) =>
        controller != null && Media != null && Media.PhotoPage && surface != null && surface.PlacementReady &&
        ((surface.HoldsLeft && controller == Player.LeftController) || (surface.HoldsRight && controller == Player.RightController));
    public void ShutterPhoto()
    {
        if (Media != null && Media.PhotoPage) Media.CapturePhoto(surface);
    }
    /// <summary>
    /// Host Windy handler: paging, account creation and posting with a 3 s cooldown. Posting
    /// rewinds the author to the first page and republishes the feed to all listeners.
    /// </summary>
    private void HandleWindy(ulong id, PhoneCommand c, ulong owner)
    {
        if (windy == null) throw new InvalidOperationException("Windy indisponible.");
        if (c.Operation == "windySync")
        {
            // Page offsets must be from 0 to 299; the same 300 limit is enforced on the feed total
            // in AcceptWindy.
            if (c.Offset < 0 || c.Offset >= PhoneWindy.MaxPosts) throw new InvalidOperationException("Page Windy invalide.");
            windyOffsets[id] = c.Offset; PublishWindy(id); return;
        }
        if (c.Operation == "windyJoin")
        {
            windy.Register(owner, c.Name, c.Nonce);
            PublishWindy(id, "Compte Windy prêt.");
            return;
        }
        if (!string.IsNullOrEmpty(c.Photo) && !Media.Owns(owner, c.Photo)) throw new InvalidOperationException("Photo non disponible pour cet auteur.");
        float now = Time.realtimeSinceStartup;
        // Example: a post at t=10.0 s blocks another until t=13.0 s. The time is stored only when
        // a post was actually added.
        if (lastWindyPosts.TryGetValue(id, out float previous) && now - previous < 3) throw new InvalidOperationException("Attendre trois secondes entre deux publications.");
        bool added = windy.Post(owner, c.Text, c.Photo, c.Nonce, DateTime.UtcNow);
        if (added)
        {
            lastWindyPosts[id] = now;
            // The first post of the owner's first page is announced as the new post.
            var post = windy.View(owner, 0).Posts.First();
            NotifyWindy("windyPost", id, owner, post.Handle, post.Text, post.Id, post.Photo != "");
        }
        windyOffsets[id] = 0;
        foreach (ulong peer in online.Where(peer => listenReady.ContainsKey(peer)).ToArray()) PublishWindy(peer, peer == id ? "Publication Windy envoyée." : "");
    }
    /// <summary>
    /// Sends the feed page for whichever owner the actor currently reads as: the owner of a valid
    /// lease, or themselves.
    /// </summary>
    private void PublishWindy(ulong id, string notice = "")
    {
        if (windy == null) return;
        var p = PlayerIDManager.GetPlayerID(id); if (p == null || !p.IsValid) return;
        windyOffsets.TryGetValue(id, out int offset);
        var v = windy.View(LeaseValid(id) ? access.Get(id).Owner : id, offset);
        v.Player = id; v.Session = session; v.Revision = ++windyRevision; v.Notice = notice;
        if (p.IsMe) AcceptWindy(v); else PhoneWindyTransport.Reply(v, p.SmallID);
    }
    /// <summary>
    /// Client side: drops views for another player or session, old revisions, pages holding more
    /// than one post, a total outside 0 to 300, and a feed for another owner while a phone is
    /// unlocked.
    /// </summary>
    private void AcceptWindy(WindyView v)
    {
        if (v.Protocol != 16 || v.Player != PlayerIDManager.LocalPlatformID || v.Session != View.Session || (ScreenUnlocked && v.Owner != ScreenOwner) || (v.Revision <= Windy.Revision ||
            v.Posts == null || v.Posts.Count > 1 || v.Total < 0)) return;
        if (v.Total > PhoneWindy.MaxPosts) return;
        // The feed photo set is emptied once it passes 1000 entries.
        if (publicPhotos.Count > 1000) publicPhotos.Clear();
        foreach (var post in v.Posts)
        {
            // Post ids must be GUIDs, text at most 280 characters, and photos empty or a GUID; one
            // bad post stops the whole view from being taken.
            if (post == null || !Guid.TryParseExact(post.Id, "N", out _) || post.Text == null || post.Text.Length > PhoneWindy.MaxText || post.Photo == null || (post.Photo != "" && !Guid.TryParseExact(post.Photo, "N", out _))) return;
            if (post.Photo != "") publicPhotos.Add(post.Photo);
        }
        // The app's posted callback runs only when the notice text is the exact one the host sends
        // to the author.
        Windy = v; if (v.Notice == "Publication Windy envoyée.") app.WindyPosted();
        if (v.Notice != "") Notice(v.Notice);
        app.Refresh();
    }
    public void VoiceSent() => app.VoiceSent();
    public void RefreshApp() { app?.Refresh(); }
    public void MediaWarning(string text) => Warning(text);
    public void MediaStatus(ulong actor, string text) => Publish(actor, text);
    public bool PhotoReferenced(string id) => service != null && service.PhotoReferenced(id) || windy != null && windy.PhotoReferenced(id);
    public void MediaUploadFailed(ulong actor, string id, string text)
    {
        var p = PlayerIDManager.GetPlayerID(actor); if (p != null && p.IsValid) SendNotice(p, new PhoneNotice { Kind = "uploadFailed", Number = id, Text = text });
    }
    /// <summary>
    /// A photo can be read through the lock-screen path, as the wallpaper of a phone the actor
    /// holds, or with a valid lease when the owner's account can read it or a Windy post uses it.
    /// </summary>
    public bool CanReadPhoto(ulong actor, string id)
    {
        if (service != null && inspected.TryGetValue(actor, out var device) && service.IsWallpaper(device.Owner, id) && ServerHolds(actor, device.Owner, device.Device)) return true;
        return LeaseValid(actor) && (service != null && service.CanReadPhoto(access.Get(actor).Owner, id) || windy != null && windy.PhotoReferenced(id));
    }
    public bool CanReadVoice(ulong actor, string id) => LeaseValid(actor) && service != null && service.CanReadVoice(access.Get(actor).Owner, id);
    public bool IsVoiceKnown(string id) => ScreenUnlocked && ScreenProfile.Messages.Any(m => m.Voice == id);
    public bool IsPhotoKnown(string id) => !string.IsNullOrEmpty(id) && id == VisibleWallpaper ||
        ScreenUnlocked && (Gallery.Contains(id) || ScreenProfile.Contacts.Any(c => c.Photo == id) || ScreenProfile.Messages.Any(m => m.Photo == id) || publicPhotos.Contains(id));
    public bool MediaVideoRoute(ulong actor, string token, out ulong peer)
    {
        // Video frames are routed only when the sender has video on and the call route exists.
        peer = 0; return calls.VideoEnabled(actor, token) && calls.TryRoute(actor, token, Time.realtimeSinceStartup, out peer);
    }
    public bool MediaRouteValid(string token, ulong target)
    {
        // A video token is valid for a target only when it routes to a peer and that peer has
        // video enabled.
        return calls.TryRoute(target, token, Time.realtimeSinceStartup, out var peer) && calls.VideoEnabled(peer, token);
    }
    public void MediaUploadReady(PlayerID player, string id) => SendNotice(player, new PhoneNotice { Kind = "uploadReady", Number = id });
    public static bool Within(Vector3 a, Vector3 b, float radius) => PhoneProximity.Within(a.x, a.y, a.z, b.x, b.y, b.z, radius);
    /// <summary>
    /// Finds a player's head position, failing for players outside the current level, still
    /// loading, or without a rig.
    /// </summary>
    private static bool Head(PlayerID id, out Vector3 head)
    {
        head = default;
        if (!NetworkSceneManager.InCurrentLevel(id) || id.Metadata.Loading.GetValue()) return false;
        if (!NetworkPlayerManager.TryGetPlayer(id.SmallID, out var p) || !p.HasRig || p.RigRefs.Head == null) return false;
        head = p.RigRefs.Head.position; return true;
    }
    public (ulong Id, string Name, float Distance)[] NearbyPeople()
    {
        if (Player.Head == null) return Array.Empty<(ulong, string, float)>();
        var pos = Player.Head.position;
        // Lists other players with a phone in the catalog whose head is within 3 m, nearest first.
        return PlayerIDManager.PlayerIDs.Where(p => p != null && p.IsValid && !p.IsMe && View.Devices.Any(d => d.Owner == p.PlatformID) && Head(p, out var other) && Within(pos, other, 3f)).Select(p => { Head(p, out var other); return (p.PlatformID, ServerEconomy.ResolveName(p) ?? "Joueur", (other - pos).magnitude); }).OrderBy(p => p.Item3).ToArray();
    }
    /// <summary>
    /// Host side of AirDrop: rate-limited to once per 5 s. It sends the owner's number to
    /// compatible players within 3 m of the actor's head, or only to the one selected.
    /// </summary>
    private void ShareNumber(PlayerID actor, ulong owner, ulong selected = 0)
    {
        float now = Time.realtimeSinceStartup;
        if (lastShares.TryGetValue(actor.PlatformID, out float last) && now - last < 5f) throw new InvalidOperationException("Attendre 5 secondes entre deux partages.");
        if (!Head(actor, out var source)) throw new InvalidOperationException("Attendre une map chargée.");
        // The cooldown starts as soon as a share is attempted, even if nobody receives it.
        lastShares[actor.PlatformID] = now; int delivered = 0;
        foreach (var other in PlayerIDManager.PlayerIDs)
        {
            if (other == null || !other.IsValid || (selected != 0 && other.PlatformID != selected) || other.PlatformID == actor.PlatformID || !listenReady.ContainsKey(other.PlatformID) || !Head(other, out var head) || !Within(source, head, 3f)) continue;
            // The name shown is the phone owner's, falling back to the actor when the owner is
            // offline, and cut to 32 characters.
            string name = ServerEconomy.ResolveName(PlayerIDManager.GetPlayerID(owner) ?? actor) ?? "Joueur";
            if (name.Length > 32) name = name[..32];
            // Each notice is addressed to the recipient's current phone owner, so it appears on
            // the phone they are reading.
            SendNotice(other, new PhoneNotice { Owner = LeaseValid(other.PlatformID) ? access.Get(other.PlatformID).Owner : other.PlatformID, Kind = "share", Name = name, Number = service.Ensure(owner).Number, Text = name + " partage son numéro." });
            delivered++;
        }
        Publish(actor.PlatformID, delivered == 0 ? "Aucun joueur compatible à moins de 3 m." : "Numéro partagé avec " + delivered + " joueur(s).");
    }
    private void SendNotice(PlayerID peer, PhoneNotice n)
    {
        // Stamps recipient, session and a default owner onto the notice; the local player's own
        // notices go straight into its queue.
        n.Player = peer.PlatformID; if (n.Owner == 0) n.Owner = peer.PlatformID; n.Session = session;
        if (peer.IsMe) EnqueueNotice(n); else PhoneNearbyTransport.Notice(n, peer.SmallID);
    }
    private void NotifyWindy(string kind, ulong author, ulong authorOwner, string handle, string text, string content, bool photo = false)
    {
        // Windy alerts go to every listening player except the author. Players reading the
        // author's phone through a lease are skipped as well.
        foreach (ulong id in online.Where(id => id != author && listenReady.ContainsKey(id)).ToArray())
        {
            ulong owner = LeaseValid(id) ? access.Get(id).Owner : id;
            if (owner == authorOwner) continue;
            var player = PlayerIDManager.GetPlayerID(id);
            if (player == null || !player.IsValid) continue;
            SendNotice(player, new PhoneNotice { Kind = kind, Owner = owner, Name = handle, Text = text, Number = content });
        }
    }
    /// <summary>
    /// Client side: each notice id is handled once. The seen set is emptied past 256 entries, after
    /// which an old id could show again.
    /// </summary>
    private void AcceptNotice(PhoneNotice n)
    {
        if (n.Protocol != 16 || n.Player != PlayerIDManager.LocalPlatformID || n.Session != View.Session || !Guid.TryParseExact(n.Id, "N", out _) || !seenNotices.Add(n.Id)) return;
        if (seenNotices.Count > 256) seenNotices.Clear();
        // Voice notes and media get the notice first; if either consumes it, nothing pops up.
        if (Notes.Notice(n) || Media.HandleNotice(n)) return;
        if (n.Kind is "windyPost" or "windyLive")
        {
            string text = "@" + n.Name + " " + PhoneLanguage.Text(Sounds.Preferences.Language, n.Kind == "windyLive" ? "vient de lancer un live" : "a publié sur Windy");
            // Example: a 100-character post is shown as its first 79 characters plus an ellipsis,
            // 80 in all.
            if (n.Kind == "windyPost" && n.Text != "") text += " • " + (n.Text.Length > 80 ? n.Text[..79] + "…" : n.Text);
            LocalPopup("Windy", text, () => app.OpenWindyNotification(n.Kind == "windyLive"), n.Owner);
        }
        else
        {
            // Shared numbers are kept newest first and limited to 10.
            if (n.Kind == "share") { SharedNumbers.Insert(0, n); if (SharedNumbers.Count > 10) SharedNumbers.RemoveAt(10); }
            LocalPopup(n.Kind == "share" ? "AirDrop" : "Banque", n.Text, n.Kind == "share" ? () => app.OpenShared(n) : null, n.Owner);
            app.Refresh();
        }
    }
    /// <summary>
    /// Plays the message sound and shows a popup tagged with an owner, which defaults to the local
    /// player.
    /// </summary>
    private void LocalPopup(string title, string text, Action accept = null, ulong owner = 0)
    {
        Sounds.Message();
        app.PushNotification(title, text, accept, owner == 0 ? PlayerIDManager.LocalPlatformID : owner);
    }
    /// <summary>
    /// Host bank transfer. It validates amounts against balances, reserves the nonce, asks the
    /// economy to move funds, then confirms by comparing both balances with their values before the
    /// move.
    /// </summary>
    private void Transfer(PlayerID actor, PhoneCommand c, ulong owner)
    {
        if (!ServerEconomy.IsHosting) throw new InvalidOperationException("Banque LabRP indisponible.");
        var target = service.FindPlayer(c.Number) ?? throw new InvalidOperationException("Numéro inconnu.");
        var targetId = PlayerIDManager.GetPlayerID(target);
        if (targetId == null || !targetId.IsValid || target == owner) throw new InvalidOperationException("Choisir un autre joueur connecté.");
        long sourceBefore = ServerEconomy.GetBalance(owner), targetBefore = ServerEconomy.GetBalance(target);
        // Amounts and resulting balances are capped at 999999999999. Example: a target holding
        // 999999999500 can receive at most 499.
        if (c.Amount <= 0 || c.Amount > 999999999999 || sourceBefore < c.Amount || targetBefore > 999999999999 - c.Amount) throw new InvalidOperationException("Montant invalide, fonds insuffisants ou compte destinataire plein.");
        // A nonce already reserved means the transfer was processed before, so it is reported and
        // not repeated.
        if (!service.ReserveExternal(owner, c.Nonce)) { Publish(actor.PlatformID, "Commande déjà traitée."); return; }
        ServerEconomy.TryTransfer((PlayerIDManager.GetPlayerID(owner) ?? throw new InvalidOperationException("Propriétaire hors ligne.")).SmallID, target, c.Amount);
        // The transfer counts as done only if both balances moved by exactly the amount.
        bool issued = ServerEconomy.GetBalance(owner) == sourceBefore - c.Amount && ServerEconomy.GetBalance(target) == targetBefore + c.Amount;
        if (issued)
        {
            ServerEconomy.SaveIfHosting();
            // A failure to record history is logged without undoing the transfer.
            try { service.BankMovement(owner, target, c.Amount, c.Nonce, DateTime.UtcNow); }
            catch (Exception ex) { Warning("Virement effectué, historique indisponible : " + ex.Message); }
            // The recipient is notified on whichever player currently controls their phone,
            // falling back to the recipient themselves.
            Publish(target); PublishReaders(target); SendNotice(PlayerIDManager.GetPlayerID(ControllerFor(target)) ?? targetId, new PhoneNotice { Owner = target, Kind = "bank", Text = "Virement reçu : " + c.Amount + " $ de " + PhoneService.Display(service.Ensure(owner).Number) });
        }
        PublishReaders(owner);
        Publish(actor.PlatformID, issued ? "Virement effectué : " + c.Amount + " $." : "Virement refusé par LabRP. Attendre puis réessayer.");
    }
    private void Warning(string text) => LoggerInstance.Warning(text);
    /// <summary>
    /// Tearing down the screen also clears local access and restores the menu, so nothing private
    /// stays on the old surface.
    /// </summary>
    private void Unbind() { ClearAccessLocal(); PhoneShutter.RestoreMenu(); surface?.Dispose(); surface = null; bound = null; app?.Bind(null); }
    public PhoneAmbientCapture Ambient { get; } = new();
    private readonly PhoneParking parking = new();
    /// <summary>
    /// Returns every host and client structure to its state before connecting; the app is recreated
    /// so it holds no data from the last lobby.
    /// </summary>
    private void Reset()
    {
        parking.Clear();
        Notes?.Clear();
        calls.StopAll(); ShowAdmin(false); Unbind(); ResetExperience(); windy = null; Windy = new(); windyViews.Clear(); windyOffsets.Clear(); lastWindyPosts.Clear(); publicPhotos.Clear(); windyRevision = 0; Media?.Reset(); devices.Reset(); service = null; online.Clear(); lastCommands.Clear(); deviceStatuses.Clear(); commands.Clear(); snapshots.Clear(); retiredSessions.Clear();
        callUpdates.Clear(); voiceFrames.Clear(); calls.StopAll(); listenReady.Clear(); lastShares.Clear(); SharedNumbers.Clear(); seenNotices.Clear(); notices.Clear(); speakers.Clear();
        voiceReady.Clear(); callNonces.Clear(); audioSequences.Clear(); retiredCalls.Clear();
        voice?.Dispose(); CallMicMuted = false; callRevision = 0; nextHeartbeat = lastCallSync = 0;
        View = new(); loading = wasHost = connected = false; scene = session = ""; revision = 0;
        // The app is rebuilt only when it already exists, so a Reset before initialisation doesn't
        // create it early.
        if (app != null) { app = new(this); Notice("Rejoindre un lobby Fusion."); }
    }
    public override void OnDeinitializeMelon() { Reset(); Sounds?.Dispose(); Media?.Dispose(); Notes?.Dispose(); Instance = null; }
    /// <summary>
    /// Writes to a temporary file and then moves it over the target, so the saved configuration is
    /// never left half-written.
    /// </summary>
    private void SaveConfig()
    {
        configuration.Validate(); Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, "configuration.json"), temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(configuration, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporary, path, true);
    }
    /// <summary>
    /// Host-only screen adjustment. Changes are saved and pushed to all players; if validation or
    /// saving throws, the configuration is restored from its JSON copy taken beforehand and
    /// republished, since the host's own view holds the changed object.
    /// </summary>
    private void Configure(Action<ScreenSettings> change)
    {
        if (!NetworkInfo.HasServer || !NetworkInfo.IsHost || service == null) { Notice("Réglages réservés à l'hôte."); return; }
        string previous = JsonSerializer.Serialize(configuration);
        try { change(configuration.Screen); SaveConfig(); foreach (ulong id in online) Publish(id); }
        catch (Exception ex) { configuration = JsonSerializer.Deserialize<PhoneConfiguration>(previous); foreach (ulong id in online) Publish(id); Notice(ex.Message); }
    }
    /// <summary>
    /// Shows the admin page link only while hosting, and leaves the page if it is open when hosting
    /// ends.
    /// </summary>
    private void ShowAdmin(bool host)
    {
        if (host == adminVisible) return;
        if (host) menuRoot.CreatePageLink(menuAdmin); else { menuRoot.RemovePageLinks(menuAdmin); if (Menu.CurrentPage == menuAdmin) Menu.OpenPage(menuRoot); }
        adminVisible = host;
    }
    private void BuildMenu()
    {
        // Builds the BoneMenu page. The number and status entries are kept so Accept and Notice
        // can rewrite their labels.
        Menu.Initialize(); var page = menuRoot = Page.Root.CreatePage("Téléphone", Color.cyan, 0, true);
        menuNumber = page.CreateFunction("Mon numéro : en attente", Color.white, () => { });
        menuStatus = page.CreateFunction(Status, Color.white, () => { });
        page.CreateFunction("Synchroniser", Color.cyan, () => Request("sync"));
        page.CreateFunction("Rappeler mon téléphone devant moi", Color.green, () => Request("spawn"));
        page.CreateFunction("Accepter l'appel", Color.green, () => Request("answer", call: View.Call.Id));
        page.CreateFunction("Refuser l'appel", Color.red, () => Request("reject", call: View.Call.Id));
        page.CreateFunction("Raccrocher / annuler", Color.red, () => Request("hangup", call: View.Call.Id));
        page.CreateFunction("Activer / couper mon micro d'appel", Color.yellow, ToggleCallMicrophone);
        page.CreateFunction("Activer / couper ma caméra", Color.cyan, () => Request("video", call: View.Call.Id, enabled: !View.Call.Video));
        page.CreateFunction("Diagnostic audio", Color.white, () => LoggerInstance.Msg($"Voix prête={PhoneVoice.Ready}, appel={View.Call.State}, pair={View.Call.Number}, micro coupé={CallMicMuted}"));
        page.CreateFunction("Diagnostic écran", Color.white, () => LoggerInstance.Msg($"Session={View.Session}, téléphone={View.Device}, écran={surface!=null}, placement={surface?.PlacementInfo}, état={Status}"));
        var admin = menuAdmin = page.CreatePage("Écran — hôte uniquement", Color.yellow, 0, false);
        admin.CreateFunction("Inverser la face", Color.cyan, () => Configure(s => s.ReverseFace = !s.ReverseFace));
        // Size steps multiply or divide by 1.1, so +10 % followed by -10 % returns to the same
        // size.
        admin.CreateFunction("Taille +10 %", Color.cyan, () => Configure(s => s.SizeMultiplier *= 1.1f));
        admin.CreateFunction("Taille -10 %", Color.cyan, () => Configure(s => s.SizeMultiplier /= 1.1f));
        admin.CreateFunction("X +1 cm", Color.white, () => Configure(s => s.X += 0.01f));
        admin.CreateFunction("X -1 cm", Color.white, () => Configure(s => s.X -= 0.01f));
        admin.CreateFunction("Y +1 cm", Color.white, () => Configure(s => s.Y += 0.01f));
        admin.CreateFunction("Y -1 cm", Color.white, () => Configure(s => s.Y -= 0.01f));
        admin.CreateFunction("Z +1 mm", Color.white, () => Configure(s => s.Z += 0.001f));
        admin.CreateFunction("Z -1 mm", Color.white, () => Configure(s => s.Z -= 0.001f));
        admin.CreateFunction("Rotation X +90°", Color.white, () => Configure(s => s.RotationX += 90));
        admin.CreateFunction("Rotation Y +90°", Color.white, () => Configure(s => s.RotationY += 90));
        admin.CreateFunction("Rotation Z +90°", Color.white, () => Configure(s => s.RotationZ += 90));
        admin.CreateFunction("Réinitialiser l'écran", Color.red, () => Configure(s => { configuration.Screen = new(); }));
    }
}
