/*
 * Runs a simulated multiplayer lobby through the phone's on-screen buttons and admin or player
 * menus, then checks each player's synced view, saved JSON files, economy ledger and audio
 * objects. Every test starts from Lobby(), which joins a host and a guest, waits for their
 * numbers, sets PIN 1234 and leaves both on the home screen. The using declaration disposes the
 * lobby when the test ends. The helpers model a user: Tap presses one label and advances time,
 * Type and Pin build on Tap, and Compose, AddContact, Dial, TakePhoto and JoinWindy chain those
 * presses and always start from the home screen.
 */
using System.Linq;
using BravoLia.Telephone.Example;
using Xunit;

namespace BravoLia.Telephone.Tests;

public class JobTests
{
    /// <summary>
    /// Asserts that the press landed, and on failure lists every button then on screen joined by
    /// "|", so a wrong label shows what was offered. Each press then advances the lobby 0.3 s
    /// before the next one.
    /// </summary>
    private static void Tap(PhoneLobby lobby, PhonePlayer p, string label) { Assert.True(lobby.Press(p, label), label + " not in " + string.Join("|", lobby.Buttons(p))); lobby.Run(0.3f); }
    /// <summary>
    /// Each character is its own keyboard button labelled with that character, and "Terminé" ends
    /// the entry. Type("40") is three taps: "4", "0", "Terminé", so 0.9 s of simulated time.
    /// </summary>
    private static void Type(PhoneLobby lobby, PhonePlayer p, string text) { foreach (char c in text) Tap(lobby, p, c.ToString()); Tap(lobby, p, "Terminé"); }
    /// <summary>
    /// Like Type but ends with "Valider" and an extra second. Lobby and the bank test call it twice
    /// with the same code on a PIN that has not been set yet.
    /// </summary>
    private static void Pin(PhoneLobby lobby, PhonePlayer p, string pin) { foreach (char c in pin) Tap(lobby, p, c.ToString()); Tap(lobby, p, "Valider"); lobby.Run(1); }

    /// <summary>What the player's unlocked screen shows, read while that player's frame runs.</summary>
    private static PhoneView Screen(PhonePlayer p) => As(p, () => p.Mod.ScreenProfile);

    /// <summary>A value read while the player's frame runs, for state that depends on that player's statics.</summary>
    private static T As<T>(PhonePlayer p, System.Func<T> read) { T value = default; p.Seat.Run(() => value = read()); return value; }

    /// <summary>From the home screen: a new message to the number, recipient chosen.</summary>
    private static void Compose(PhoneLobby lobby, PhonePlayer p, string number) { Tap(lobby, p, "Messages"); Tap(lobby, p, "Nouveau message"); Tap(lobby, p, "Choisir le destinataire"); Type(lobby, p, number); }

    /// <summary>From the home screen: a new contact with that name and number, saved.</summary>
    private static void AddContact(PhoneLobby lobby, PhonePlayer p, string name, string number) { Tap(lobby, p, "Contacts"); Tap(lobby, p, "+ Ajouter"); Tap(lobby, p, "Saisir le nom"); Type(lobby, p, name); Tap(lobby, p, "Saisir le numéro"); Type(lobby, p, number); Tap(lobby, p, "Enregistrer"); }

    /// <summary>A file or folder in the player's phone data folder.</summary>
    private static string Data(PhonePlayer p, string name) => Path.Combine(p.UserData, "BravoLia", "Telephone", name);

    /// <summary>The player's microphone hears a steady 440 Hz tone.</summary>
    private static void Sing(PhonePlayer p) => p.Seat.Run(() => UnityEngine.Microphone.Input = t => 0.3f * (float)System.Math.Sin(2 * System.Math.PI * 440 * t));

    /// <summary>Host and guest joined, each phone in hand, PIN 1234 set and unlocked, on the home screen.</summary>
    private static (PhoneLobby lobby, PhonePlayer host, PhonePlayer guest) Lobby()
    {
        // A fresh lobby per test, so no state carries between tests.
        var lobby = new PhoneLobby();
        // These display names come back later: the AirDrop target button "Hote" and the contact
        // name "Invite" saved from AirDrop.
        var host = lobby.Join("Hote"); var guest = lobby.Join("Invite");
        foreach (var p in new[] { host, guest })
        {
            // Both conditions are needed before entering a PIN: the player must have a number and
            // the PIN pad's "Valider" must be on screen. 20 is the Until limit.
            Assert.True(lobby.Until(() => p.Number != "" && lobby.Buttons(p).Contains("Valider"), 20));
            // The same code entered twice; only after both does the home screen with "Contacts"
            // appear.
            Pin(lobby, p, "1234"); Pin(lobby, p, "1234");
            Assert.Contains("Contacts", lobby.Buttons(p));
        }
        return (lobby, host, guest);
    }

    [Fact]
    public void JoiningPlayerGetsNumberAndUnlocksWithNewPin()
    {
        var (lobby, host, guest) = Lobby();
        using var _ = lobby;
        // A number is "06" followed by eight digits, ten characters in all, and the two players
        // never share one.
        Assert.Matches("^06[0-9]{8}$", guest.Number);
        Assert.NotEqual(host.Number, guest.Number);
    }

    [Fact]
    public void LeavingPlayerInCallIsHungUpAndTheirPhoneDespawned()
    {
        var (lobby, host, guest) = Lobby();
        using var _ = lobby;
        var phone = lobby.Phone(guest);
        // The guest answers, so the call is active when they leave.
        Dial(lobby, host, guest); Tap(lobby, guest, "Répondre");
        // Leaving takes three steps: the mod is deinitialised inside the guest's own frame, the
        // guest is removed from the lobby's player list, and the stub lobby reports the member
        // gone.
        guest.Seat.Run(() => guest.Mod.OnDeinitializeMelon()); lobby.Players.Remove(guest); Stubs.Lobby.Leave(guest.Member);
        lobby.Run(2);
        // Uses == rather than Assert.Null so a destroyed Unity object, which still has a
        // reference, counts as gone.
        Assert.True(phone == null);
        // The host returns to Idle without pressing anything.
        Assert.Equal("Idle", host.Mod.View.Call.State);
    }

    [Fact]
    public void ContactIsAddedRenamedAndDeleted()
    {
        var (lobby, host, guest) = Lobby();
        using var _ = lobby;
        AddContact(lobby, guest, "ami", host.Number);
        Assert.Equal("ami", Assert.Single(guest.Mod.View.Contacts, c => c.Number == host.Number).Name);
        // Tapping the current name "ami" opens it for editing, and typing "s" extends it to
        // "amis", so the keyboard appends to existing text.
        Tap(lobby, guest, "Modifier le contact"); Tap(lobby, guest, "ami"); Type(lobby, guest, "s");
        Tap(lobby, guest, "Enregistrer");
        Assert.Equal("amis", Assert.Single(guest.Mod.View.Contacts).Name);
        // Deletion takes a second, confirming tap.
        Tap(lobby, guest, "Supprimer le contact"); Tap(lobby, guest, "Supprimer");
        Assert.Empty(guest.Mod.View.Contacts);
    }

    [Fact]
    public void SmsReachesRecipientWhoReadsIt()
    {
        var (lobby, host, guest) = Lobby();
        using var _ = lobby;
        Compose(lobby, host, guest.Number);
        Tap(lobby, host, "Écrire / modifier"); Type(lobby, host, "salut");
        Tap(lobby, host, "Envoyer le message");
        // The recipient's status line announces the SMS as soon as the sender's taps have run.
        Assert.Equal("Nouveau SMS.", guest.Status);
        var sms = Assert.Single(guest.Mod.View.Messages);
        // Text, sender number and unread flag are compared as one tuple.
        Assert.Equal(("salut", host.Number, false), (sms.Text, sms.From, sms.Read));
        // Opening the message from the list is what sets Read.
        Tap(lobby, guest, "Messages"); Tap(lobby, guest, "●");
        Assert.True(Assert.Single(guest.Mod.View.Messages).Read);
    }

    [Fact]
    public void LockedPhoneRefusesWrongPinAndOpensWithRightOne()
    {
        var (lobby, host, guest) = Lobby();
        using var _ = lobby;
        // Releasing and holding again, with a second for each, locks the phone, so the home
        // buttons disappear.
        guest.Holding = false; lobby.Run(1); guest.Holding = true; lobby.Run(1);
        Assert.DoesNotContain("Contacts", lobby.Buttons(guest));
        // A wrong PIN reports "Code incorrect." and keeps the phone locked.
        Pin(lobby, guest, "9999");
        Assert.Equal("Code incorrect.", guest.Status);
        Assert.DoesNotContain("Contacts", lobby.Buttons(guest));
        Pin(lobby, guest, "1234");
        Assert.Contains("Contacts", lobby.Buttons(guest));
    }

    [Fact]
    public void BankTransferMovesMoneyThroughLedgerAndRefusesOverdraft()
    {
        var (lobby, host, guest) = Lobby();
        using var _ = lobby;
        // Credits 100 first, so the 40 transfer is covered whatever the host started with.
        LabRP.Economy.ServerEconomy.Credit(host.Id, 100);
        // Balances are recorded after the credit, so later checks are relative to these values.
        long before = LabRP.Economy.ServerEconomy.GetBalance(guest.Id), mine = LabRP.Economy.ServerEconomy.GetBalance(host.Id);
        // The bank has its own PIN, 5678, set by entering it twice just like the phone PIN.
        Tap(lobby, host, "Banque"); Pin(lobby, host, "5678"); Pin(lobby, host, "5678");
        Tap(lobby, host, "Faire un virement");
        Tap(lobby, host, "Choisir un numéro"); Type(lobby, host, guest.Number);
        Tap(lobby, host, "Saisir un montant"); Type(lobby, host, "40");
        // A transfer needs two steps, "Continuer" then "Confirmer".
        Tap(lobby, host, "Continuer"); Tap(lobby, host, "Confirmer");
        // The guest's server ledger rises by 40 and the host's synced view falls by 40.
        Assert.Equal(before + 40, LabRP.Economy.ServerEconomy.GetBalance(guest.Id));
        Assert.Equal(mine - 40, host.Mod.View.Balance);
        // "40 $" is the previous amount. Typing six zeros appends to it, as "s" did to "ami",
        // giving 40000000 for the same recipient, an amount meant to overdraw.
        Tap(lobby, host, "Faire un virement"); Tap(lobby, host, "40 $"); Type(lobby, host, "000000");
        Tap(lobby, host, "Continuer"); Tap(lobby, host, "Confirmer");
        // After the refusal neither balance moves, and the host's status carries the reason.
        Assert.Equal(before + 40, LabRP.Economy.ServerEconomy.GetBalance(guest.Id));
        Assert.Equal(mine - 40, host.Mod.View.Balance);
        Assert.NotEmpty(host.Status);
    }

    /// <summary>
    /// Starts from home and presses the callee's digits one by one, then "Appeler". Unlike Type, no
    /// "Terminé" is pressed.
    /// </summary>
    private static void Dial(PhoneLobby lobby, PhonePlayer from, PhonePlayer to) { Tap(lobby, from, "Téléphone"); foreach (char c in to.Number) Tap(lobby, from, c.ToString()); Tap(lobby, from, "Appeler"); }

    [Fact]
    public void VideoCallFramesReachTheOtherSide()
    {
        var (lobby, host, guest) = Lobby();
        using var _ = lobby;
        // The caller turns on the camera once the host has answered.
        Dial(lobby, guest, host); Tap(lobby, host, "Répondre"); Tap(lobby, guest, "Caméra");
        // RemoteVideo is read inside the host's frame. If it never appears, the failure message
        // shows the host's status.
        Assert.True(lobby.Until(() => As(host, () => host.Mod.Media.RemoteVideo) != null), host.Status);
    }

    [Fact]
    public void CallRingsIsAnsweredTogglesSpeakerAndVideoHangsUpAndIsRejected()
    {
        var (lobby, host, guest) = Lobby();
        using var _ = lobby;
        Dial(lobby, host, guest);
        // The callee is already ringing and marked incoming once Dial's taps have run.
        Assert.Equal(("Ringing", true), (guest.Mod.View.Call.State, guest.Mod.View.Call.Incoming));
        Tap(lobby, guest, "Répondre");
        Assert.Equal("Active", host.Mod.View.Call.State);
        Tap(lobby, host, "Haut-parleur"); Tap(lobby, host, "Caméra");
        // Each side's own flags are set on the host, and the Peer flags mirror them on the guest.
        Assert.True(host.Mod.View.Call.Speaker && guest.Mod.View.Call.PeerSpeaker && host.Mod.View.Call.Video && guest.Mod.View.Call.PeerVideo);
        // The call stays active for two seconds before the host hangs up.
        lobby.Run(2);
        Tap(lobby, host, "Raccrocher");
        Assert.Equal(("Idle", "Idle"), (host.Mod.View.Call.State, guest.Mod.View.Call.State));
        // Hanging up logs one "completed" call on the guest's screen.
        Assert.Equal("completed", Assert.Single(Screen(guest).Calls).Outcome);
        // Returns home first because Dial starts from the home screen.
        Tap(lobby, host, "Accueil"); Dial(lobby, host, guest);
        Tap(lobby, guest, "Refuser");
        Assert.Equal("Idle", host.Mod.View.Call.State);
        // The log lists the newest call first, so the declined second call comes before the
        // completed first one.
        Assert.Equal(new[] { "declined", "completed" }, Screen(host).Calls.Select(c => c.Outcome));
    }

    [Fact]
    public void AdminMenuChangesScreenForEveryoneSavesAndRefusesOutOfBounds()
    {
        var (lobby, host, guest) = Lobby();
        using var _ = lobby;
        // The guest is refused the admin entry, and the host's press returns true.
        Assert.False(lobby.Menu(guest, "Taille +10 %"));
        Assert.True(lobby.Menu(host, "Taille +10 %")); lobby.Run(0.5f);
        // The host's change reaches the guest's configuration, checked to three decimals.
        Assert.Equal(1.1f, guest.Mod.View.Configuration.Screen.SizeMultiplier, 3);
        string file = Data(host, "configuration.json");
        // The host's configuration.json stores the new multiplier under Screen.SizeMultiplier.
        Assert.Equal(1.1, System.Text.Json.JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("Screen").GetProperty("SizeMultiplier").GetDouble(), 3);
        // Fifty-one presses, one frame each, so at least one press goes past the limit. The later
        // 0.49–0.5 range shows the value stops at the bound on both players.
        for (int i = 0; i < 51; i++) { lobby.Menu(host, "X +1 cm"); lobby.Frame(); }
        lobby.Run(0.5f);
        Assert.Equal("Réglage de l'écran hors limites.", host.Status);
        Assert.All(new[] { host, guest }, p => Assert.InRange(p.Mod.View.Configuration.Screen.X, 0.49f, 0.5f));
    }

    [Fact]
    public void HostRefusesTooFastAndStaleSessionCommands()
    {
        var (lobby, host, guest) = Lobby();
        using var _ = lobby;
        // Two contact requests in one frame: the host keeps the first, "a", and refuses the second
        // as too fast.
        guest.Seat.Run(() => { guest.Mod.Request("contact", host.Number, "a"); guest.Mod.Request("contact", host.Number, "b"); });
        lobby.Run(0.5f);
        Assert.Equal("Action trop rapide, réessayer.", guest.Status);
        Assert.Equal("a", Assert.Single(guest.Mod.View.Contacts).Name);
        // A stale session value makes the host refuse "c" and ask the player to retry, so the
        // contact list still holds only "a".
        guest.Seat.Run(() => { guest.Mod.View.Session = "ancienne"; guest.Mod.Request("contact", host.Number, "c"); });
        lobby.Run(0.5f);
        Assert.Equal("Session actualisée, réessayer.", guest.Status);
        Assert.Equal("a", Assert.Single(guest.Mod.View.Contacts).Name);
    }

    /// <summary>Opens the camera from the home screen and presses B on the holding hand for one frame.</summary>
    private static string TakePhoto(PhoneLobby lobby, PhonePlayer p)
    {
        // Opens the camera and waits a second before shooting.
        Tap(lobby, p, "Photo"); lobby.Run(1);
        // B is held for exactly one frame, so a single press is seen.
        p.Member.RightController.bButtonDown = true; lobby.Frame(); p.Member.RightController.bButtonDown = false;
        string id = null;
        // Polls until the gallery has an entry. The lambda's assignment keeps the first id for the
        // return value.
        Assert.True(lobby.Until(() => (id = As(p, () => p.Mod.Access.Gallery.FirstOrDefault())) != null));
        // Returns home so callers can chain other home-screen helpers.
        Tap(lobby, p, "Accueil");
        return id;
    }

    [Fact]
    public void PhotoIsTakenUploadedAndDeleted()
    {
        var (lobby, host, guest) = Lobby();
        using var _ = lobby;
        string id = TakePhoto(lobby, guest);
        // Checked inside the host's frame: the host records the guest as owner of the new photo
        // id.
        host.Seat.Run(() => Assert.True(host.Mod.Media.Owns(guest.Id, id)));
        // Four taps: open the gallery, open the photo, delete, confirm.
        Tap(lobby, guest, "Galerie"); Tap(lobby, guest, "[photo]"); Tap(lobby, guest, "Supprimer de Galerie"); Tap(lobby, guest, "Confirmer la suppression");
        lobby.Run(1);
        // Both the local gallery and the Access gallery list are emptied.
        guest.Seat.Run(() => { Assert.Empty(guest.Mod.Gallery); Assert.Empty(guest.Mod.Access.Gallery); });
        Assert.DoesNotContain("[photo]", lobby.Buttons(guest));
    }

    [Fact]
    public void PhotoIsSentBySmsFetchedByRecipientAndSetAsContactPhoto()
    {
        var (lobby, host, guest) = Lobby();
        using var _ = lobby;
        string id = TakePhoto(lobby, host);
        Compose(lobby, host, guest.Number);
        Tap(lobby, host, "Joindre une photo"); Tap(lobby, host, "[photo]"); Tap(lobby, host, "Envoyer le message");
        // Polled rather than checked at once, unlike the text SMS test. The host's status shows in
        // the failure message.
        Assert.True(lobby.Until(() => guest.Mod.View.Messages.Count == 1), host.Status);
        string sent = Assert.Single(guest.Mod.View.Messages).Photo;
        Tap(lobby, guest, "Messages"); Tap(lobby, guest, "●");
        // The opened message shows "[photo]" once the recipient has the picture, and PictureFor
        // confirms it for the sent id.
        Assert.True(lobby.Until(() => lobby.Buttons(guest).Contains("[photo]")), guest.Status);
        guest.Seat.Run(() => Assert.NotNull(guest.Mod.Media.PictureFor(sent)));
        Tap(lobby, host, "Accueil"); AddContact(lobby, host, "ami", guest.Number);
        Tap(lobby, host, "Ajouter une photo"); Tap(lobby, host, "[photo]");
        // The contact photo is the original gallery id from TakePhoto.
        Assert.Equal(id, Assert.Single(host.Mod.View.Contacts).Photo);
    }

    [Fact]
    public void VoiceNoteIsRecordedSentFetchedAndPlayed()
    {
        var (lobby, host, guest) = Lobby();
        using var _ = lobby;
        Compose(lobby, guest, host.Number);
        // The guest's microphone gets a tone so the recording holds sound.
        Sing(guest);
        // Fills each player's voice-cache folder with 2000 extra ".owner" files, so recording,
        // sending and playback must still work with a crowded cache.
        foreach (var p in new[] { guest, host })
            for (int i = 0; i < 2000; i++) File.WriteAllText(Path.Combine(Data(p, "voice-cache"), Guid.NewGuid().ToString("N") + ".owner"), "0");
        // Recording lasts the 0.3 s after "Enregistrer" plus Run(2), about 2.3 s, which is why
        // VoiceSeconds is expected between 2 and 3.
        Tap(lobby, guest, "Vocal"); Tap(lobby, guest, "Enregistrer"); lobby.Run(2); Tap(lobby, guest, "Arrêter"); Tap(lobby, guest, "Envoyer");
        Assert.True(lobby.Until(() => host.Mod.View.Messages.Count == 1), guest.Status);
        var note = Assert.Single(host.Mod.View.Messages);
        Assert.InRange(note.VoiceSeconds, 2, 3);
        Tap(lobby, host, "Messages"); Tap(lobby, host, "●"); Tap(lobby, host, "Écouter");
        Assert.True(lobby.Until(() => host.Mod.Notes.PlayingId == note.Voice), host.Status);
        // One second before the note's length it must still be playing, then it must stop within
        // the next two.
        lobby.Run(note.VoiceSeconds - 1);
        Assert.Equal(note.Voice, host.Mod.Notes.PlayingId);
        Assert.True(lobby.Until(() => host.Mod.Notes.PlayingId == "", 2));
    }

    private static void JoinWindy(PhoneLobby lobby, PhonePlayer p, string handle)
    {
        // The account exists as soon as "Créer mon compte" has run, so the handle is checked
        // straight away.
        Tap(lobby, p, "Windy"); Tap(lobby, p, "Choisir un pseudo"); Type(lobby, p, handle); Tap(lobby, p, "Créer mon compte");
        Assert.Equal(handle, p.Mod.Windy.Handle);
    }

    [Fact]
    public void WindyPostsTextAndPhotoThatOthersPageThroughAndThatPersist()
    {
        var (lobby, host, guest) = Lobby();
        using var _ = lobby;
        string id = TakePhoto(lobby, guest);
        JoinWindy(lobby, guest, "invite");
        Tap(lobby, guest, "Publier"); Tap(lobby, guest, "Écrire le texte"); Type(lobby, guest, "bonjour"); Tap(lobby, guest, "Publier");
        // Three seconds pass between the text post and the photo post.
        lobby.Run(3);
        Tap(lobby, guest, "Publier"); Tap(lobby, guest, "Joindre une photo"); Tap(lobby, guest, "[photo]"); Tap(lobby, guest, "Publier");
        // Total reaching 2 shows both posts were accepted.
        Assert.True(lobby.Until(() => guest.Mod.Windy.Total == 2), guest.Status);
        JoinWindy(lobby, host, "hote");
        // The host's feed opens on the newer photo post.
        Assert.True(lobby.Until(() => lobby.Buttons(host).Contains("[photo]")), host.Status);
        Tap(lobby, host, "Plus ancien"); lobby.Run(0.5f);
        // One "Plus ancien" step moves Offset to 1 and puts the guest's earlier text post first.
        Assert.Equal(("invite", "bonjour", 1), (host.Mod.Windy.Posts[0].Handle, host.Mod.Windy.Posts[0].Text, host.Mod.Windy.Offset));
        // The post is also written into the host's windy.json.
        Assert.Contains("bonjour", File.ReadAllText(Data(host, "windy.json")));
    }

    /// <summary>A private field of an object, for audio state that nothing public shows.</summary>
    private static object Field(object owner, string name) => owner.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(owner);

    /// <summary>The player's audio source held in a private field of its PhoneVoice, null when nothing plays there.</summary>
    private static object VoiceSource(PhonePlayer p, string field) => Field(Field(p.Mod, "voice"), field);

    [Fact]
    public void WindyLiveIsWatchedLikedCommentedLeftAndStopped()
    {
        var (lobby, host, guest) = Lobby();
        using var _ = lobby;
        // The streamer's microphone gets a tone so the live carries audio.
        Sing(guest);
        JoinWindy(lobby, guest, "invite");
        Tap(lobby, guest, "Lives"); Tap(lobby, guest, "Passer en live"); Tap(lobby, guest, "Commencer le live");
        Assert.True(lobby.Until(() => As(guest, () => guest.Mod.IsCasting)), guest.Status);
        JoinWindy(lobby, host, "hote");
        // The Lives button label carries the count of running lives, here one.
        Assert.True(lobby.Until(() => lobby.Buttons(host).Contains("Lives • 1")), host.Status);
        Tap(lobby, host, "Lives • 1"); Tap(lobby, host, "LIVE   @invite");
        // Watching needs both the remote video and the host's private liveSource audio object.
        Assert.True(lobby.Until(() => host.Mod.Media.RemoteLive != null && VoiceSource(host, "liveSource") != null), host.Status);
        Tap(lobby, host, "J’aime"); Tap(lobby, host, "Commenter"); Type(lobby, host, "top"); Tap(lobby, host, "Envoyer le commentaire");
        // The like and the comment reach the streamer's side, attributed to handle "hote".
        Assert.True(lobby.Until(() => guest.Mod.Live.Active.Likes == 1 && guest.Mod.Live.Comments.Any(c => c.Handle == "hote" && c.Text == "top")), guest.Status);
        bool front = guest.Mod.Live.Active.Front;
        // The button offers the side not in use, so the label is picked from the current Front
        // value.
        Tap(lobby, guest, front ? "Caméra arrière" : "Caméra avant");
        Assert.True(lobby.Until(() => guest.Mod.Live.Active.Front != front));
        Assert.Equal(1, guest.Mod.Live.Active.Viewers);
        Tap(lobby, host, "Quitter");
        // Leaving drops the viewer count to zero and clears the host's active live.
        Assert.True(lobby.Until(() => guest.Mod.Live.Active.Viewers == 0 && host.Mod.Live.Active == null));
        Tap(lobby, guest, "Terminer");
        Assert.True(lobby.Until(() => !As(guest, () => guest.Mod.IsCasting) && guest.Mod.Live.Active == null));
    }

    [Fact]
    public void PlayerMenuSyncsAnswersTogglesHangsUpRejectsAndLogsDiagnostics()
    {
        var (lobby, host, guest) = Lobby();
        using var _ = lobby;
        // The revision before syncing; a sync must raise it.
        long revision = guest.Mod.View.Revision;
        Assert.True(lobby.Menu(guest, "Synchroniser")); lobby.Run(0.5f);
        Assert.True(guest.Mod.View.Revision > revision);
        Dial(lobby, host, guest);
        lobby.Menu(guest, "Accepter l'appel"); lobby.Run(0.5f);
        Assert.Equal("Active", host.Mod.View.Call.State);
        lobby.Menu(guest, "Activer / couper ma caméra"); lobby.Menu(guest, "Activer / couper mon micro d'appel"); lobby.Run(0.5f);
        // Both menu toggles are applied: the guest's camera turns on and the call microphone is
        // muted.
        Assert.True(guest.Mod.View.Call.Video && guest.Mod.CallMicMuted);
        // Console output is captured in a StringWriter and restored in finally, even if a menu
        // press throws.
        var log = new System.IO.StringWriter(); var console = System.Console.Out; System.Console.SetOut(log);
        try { lobby.Menu(guest, "Diagnostic audio"); lobby.Menu(guest, "Diagnostic écran"); } finally { System.Console.SetOut(console); }
        // The audio diagnostic prints the call state and the screen diagnostic prints the session.
        Assert.Contains("appel=Active", log.ToString()); Assert.Contains("Session=" + guest.Mod.View.Session, log.ToString());
        lobby.Menu(guest, "Raccrocher / annuler"); lobby.Run(0.5f);
        Assert.Equal("Idle", host.Mod.View.Call.State);
        Tap(lobby, host, "Accueil"); Dial(lobby, host, guest);
        lobby.Menu(guest, "Refuser l'appel"); lobby.Run(0.5f);
        // The newest log entry is the declined call.
        Assert.Equal("declined", Screen(host).Calls.First().Outcome);
    }

    [Fact]
    public void RecalledPhoneIsParkedBeforeThePlayerAndFallsOnlyOnceCarried()
    {
        var (lobby, host, guest) = Lobby();
        using var _ = lobby;
        // The menu entry is accepted, but recalling while holding is refused with a status
        // message.
        Assert.True(lobby.Menu(guest, "Rappeler mon téléphone devant moi")); lobby.Run(0.5f);
        Assert.Equal("Relâcher le téléphone avant de le rappeler.", guest.Status);
        guest.Holding = false; lobby.Run(2);
        // The released phone is moved 50 m away so the recall has to bring it back.
        var phone = lobby.Phone(guest); phone.transform.position = new UnityEngine.Vector3(50, 0, 50);
        lobby.Menu(guest, "Rappeler mon téléphone devant moi"); lobby.Run(1);
        // After recall the phone sits within 1 m of the player's head.
        Assert.True((phone.transform.position - guest.Member.Head.position).magnitude < 1);
        var body = phone.GetComponent<UnityEngine.Rigidbody>();
        // A parked phone floats: gravity is off until it is held again.
        Assert.False(As(guest, () => body.useGravity));
        guest.Holding = true; lobby.Run(1);
        Assert.True(As(guest, () => body.useGravity));
    }

    [Fact]
    public void AirDropSharesNumberWithNearbyPlayerWhoSavesIt()
    {
        var (lobby, host, guest) = Lobby();
        using var _ = lobby;
        // The nearby player appears under their display name, "Hote".
        Tap(lobby, guest, "AirDrop"); Tap(lobby, guest, "Hote");
        Assert.True(lobby.Until(() => host.Mod.SharedNumbers.Any(n => n.Number == guest.Number)), guest.Status);
        // The shared entry is labelled with the number in PhoneService.Display format, not in raw
        // digits.
        Tap(lobby, host, "AirDrop"); Tap(lobby, host, PhoneService.Display(guest.Number));
        Tap(lobby, host, "Enregistrer");
        // Saving the shared number names the contact after the sender's display name.
        Assert.Equal("Invite", Assert.Single(host.Mod.View.Contacts, c => c.Number == guest.Number).Name);
    }

    [Fact]
    public void PreferencesAreChangedOnTheScreenSavedAndSwitchTheLanguage()
    {
        var (lobby, host, guest) = Lobby();
        using var _ = lobby;
        Tap(lobby, guest, "Réglages"); Tap(lobby, guest, "Appels : Classique"); Tap(lobby, guest, "Cristal");
        // One "− 10 %" press is expected to leave RingVolume at 0.9 in the saved file.
        Tap(lobby, guest, "Accueil"); Tap(lobby, guest, "Réglages"); Tap(lobby, guest, "− 10 %"); Tap(lobby, guest, "Langue"); Tap(lobby, guest, "English");
        // After the switch to English, labels such as "Back", "Calls: Crystal" and "Settings"
        // replace the French ones.
        Tap(lobby, guest, "Back"); Assert.Contains("Calls: Crystal", lobby.Buttons(guest));
        Tap(lobby, guest, "Home"); Assert.Contains("Settings", lobby.Buttons(guest));
        var saved = System.Text.Json.JsonSerializer.Deserialize<PhonePreferences>(File.ReadAllText(Data(guest, "preferences.json")));
        // The "Cristal" call tone is saved as CallTone 1.
        Assert.Equal(("en", 1, 0.9f), (saved.Language, saved.CallTone, saved.RingVolume));
    }

    [Fact]
    public void CallVoiceReachesEarpieceStaysOffVoiceChatAndSpeakerReachesBystanderWithinTwoMetres()
    {
        var (lobby, host, guest) = Lobby();
        using var _ = lobby;
        // A third player stands at x = 3.
        var passer = lobby.Join("Passant"); lobby.Run(2);
        passer.Member.Rig.transform.position = new UnityEngine.Vector3(3, 0, 0);
        // 480 samples of a sine at amplitude 8000, used as one voice packet.
        short[] hello = Enumerable.Range(0, 480).Select(i => (short)(8000 * System.Math.Sin(i / 10.0))).ToArray();
        // Looks up, in the listener's frame, the voice-chat speaker for the speaker's player id.
        LabFusion.Voice.Unity.UnityVoiceSpeaker Heard(PhonePlayer listener, PhonePlayer speaker) => As(listener, () => (LabFusion.Voice.Unity.UnityVoiceSpeaker)LabFusion.Voice.VoiceInfo.VoiceManager.GetSpeaker(speaker.Member.PlayerID));
        // Counts entries in the bystander's private speakers dictionary.
        int Nodes() => ((System.Collections.IDictionary)VoiceSource(passer, "speakers")).Count;
        lobby.Speak(guest, hello); lobby.Run(0.2f);
        // Before any call, the guest's voice reaches the host through voice chat.
        Assert.NotEmpty(Heard(host, guest).Played);
        Sing(host);
        Dial(lobby, host, guest); Tap(lobby, guest, "Répondre"); Tap(lobby, guest, "Haut-parleur");
        Heard(host, guest).Played = [];
        lobby.Speak(guest, hello); lobby.Run(0.2f);
        // During the call the guest's voice is no longer played through voice chat.
        Assert.Empty(Heard(host, guest).Played);
        // The guest's earpiece source exists, and the bystander has at least one speaker node.
        Assert.True(lobby.Until(() => VoiceSource(guest, "earpiece") != null && Nodes() > 0));
        lobby.Speak(passer, hello); lobby.Frame();
        // The bystander's voice adds one track to the guest's ambient buffer.
        Assert.Single((System.Collections.IDictionary)Field(Field(guest.Mod.Ambient, "buffer"), "tracks"));
        // At x = 10, after three seconds, the bystander has no speaker nodes left.
        passer.Member.Rig.transform.position = new UnityEngine.Vector3(10, 0, 0); lobby.Run(3);
        Assert.Equal(0, Nodes());
    }

    [Fact]
    public void PickedUpPhoneShowsItsOwnersWallpaperFetchedAndOpensWithTheirPin()
    {
        var (lobby, host, guest) = Lobby();
        using var _ = lobby;
        string id = TakePhoto(lobby, host);
        Tap(lobby, host, "Réglages"); Tap(lobby, host, "Apparence"); Tap(lobby, host, "Choisir dans la Galerie"); Tap(lobby, host, "[photo]");
        // Both players release their phones, then the guest picks up the host's.
        host.Holding = false; guest.Holding = false; lobby.Run(1); guest.Picked = host;
        // The guest sees the host's wallpaper id and has fetched that picture.
        Assert.True(lobby.Until(() => As(guest, () => guest.Mod.VisibleWallpaper == id && guest.Mod.Media.PictureFor(id) != null)), guest.Status);
        Assert.True(lobby.Until(() => lobby.Buttons(guest).Contains("Valider")));
        // The owner's PIN 1234 unlocks it, and the screen shows the host's number.
        Pin(lobby, guest, "1234");
        Assert.Equal(host.Number, Screen(guest).Number);
    }
}
