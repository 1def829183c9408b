/*
 * Drives a phone screen as a page machine: the string field page picks which Draw method Tick
 * runs, and each button drawn there carries a lambda that edits fields and calls Go to change
 * page. Tick runs again and again; it always polls the clock, the call state, the screen and bank
 * locks and the live stream, but it redraws the surface only while dirty is set. Form fields such
 * as number, name, body and amount are shared by many pages, and the keyboard page writes into
 * whichever one editField names before going back to returnPage. Server actions go out through
 * mod.Request, and local failures appear as a status line through mod.LocalStatus.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using LabFusion.Player;
using UnityEngine;

namespace BravoLia.Telephone;

/// <summary>
/// Holds all UI state for the surface given to Bind; no drawing happens until Bind has run.
/// </summary>
public sealed class PhoneApp
{
	private readonly PhoneMod mod;
	/// <summary>
	/// Null until Bind; Tick still runs its state checks without it, but skips drawing.
	/// </summary>
	private PhoneSurface surface;
	/// <summary>
	/// Post opened from the feed's photo; the windyRead page returns to the feed when it is null,
	/// and ForgetPrivate resets it.
	/// </summary>
	private WindyPostView windySelected;
	private static readonly string[] FrenchDays = { "dimanche", "lundi", "mardi", "mercredi", "jeudi", "vendredi", "samedi" };
	private static readonly string[] FrenchMonths = { "janvier", "février", "mars", "avril", "mai", "juin", "juillet", "août", "septembre", "octobre", "novembre", "décembre" };
	private static string FrenchDate(DateTime date) => $"{FrenchDays[(int)date.DayOfWeek]} {date.Day.ToString(CultureInfo.InvariantCulture)} {FrenchMonths[date.Month - 1]}";
	/// <summary>
	/// Current page key, compared as a plain string everywhere; a key that no switch case handles
	/// draws only the header, the status line and the home button.
	/// </summary>
	private string page = "home";
	/// <summary>
	/// Shared phone number for contacts, compose, thread, dialer and bank transfer, so opening one
	/// of these pages from another keeps the same recipient.
	/// </summary>
	private string number = "";
	private string name = "";
	private string body = "";
	/// <summary>
	/// Name of the field the keyboard page edits; any value that is not listed in Value and
	/// ValueSet falls through to body.
	/// </summary>
	private string editField = "";
	private string returnPage = "";
	/// <summary>
	/// Paging index of the current list; every Go resets it to 0.
	/// </summary>
	private int offset;
	/// <summary>
	/// Gallery photo id attached to the message being written, or empty for a text-only message.
	/// </summary>
	private string attached = "";
	private string viewing = "";
	/// <summary>
	/// Page that the viewer's back button returns to: the gallery or the thread the photo came
	/// from.
	/// </summary>
	private string viewerBack = "gallery";
	/// <summary>
	/// Draft that the attach picker fills: the message ("compose") or the post ("windyCompose").
	/// </summary>
	private string attachDestination = "compose";
	private string windyName = "";
	private string windyBody = "";
	private string windyPhoto = "";
	private string amount = "";
	/// <summary>
	/// Chooses which tone list the "tones" page shows and changes: call tones when true, message
	/// tones when false.
	/// </summary>
	private bool callTone;
	/// <summary>
	/// Last drawn "HH:mm" text; when it changes, a redraw is triggered about once a minute.
	/// </summary>
	private string clock = "";
	/// <summary>
	/// Last seen "callId/state" key; a change in either part counts as a call transition.
	/// </summary>
	private string lastCall = "";
	private string timedCall = "";
	/// <summary>
	/// Last call second drawn; -1 forces a redraw on the first active tick and means no call is
	/// being timed.
	/// </summary>
	private int callSecond = -1;
	private float callBegan;
	private bool capitals;
	/// <summary>
	/// Starts true so the first Tick after Bind draws a full screen.
	/// </summary>
	private bool dirty = true;
	/// <summary>
	/// True from the moment a bank lock is requested until Access reports the bank locked;
	/// meanwhile Go sends any bank page to the gate and Tick does not skip past it.
	/// </summary>
	private bool bankClosing;
	private string contactSearch = "";
	/// <summary>
	/// Digits typed so far; PinKeys caps it at four and it is cleared after each submission.
	/// </summary>
	private string pin = "";
	/// <summary>
	/// First entry of a new PIN, kept while pinConfirm asks for the second entry.
	/// </summary>
	private string pinFirst = "";
	/// <summary>
	/// Message shown under the PIN pad; shared by the lock screen, the bank gate and LockStatus,
	/// and cleared by the next digit typed.
	/// </summary>
	private string pinError = "";
	private bool pinConfirm;
	/// <summary>
	/// Screen lock state seen on the previous tick, used to detect lock and unlock edges.
	/// </summary>
	private bool wasUnlocked;
	private string liveText = "";
	/// <summary>
	/// Id of the active live seen on the previous tick, used to detect a newly started or ended
	/// live.
	/// </summary>
	private string lastLiveId = "";
	/// <summary>
	/// Newest first and capped at 20, shared by every phone owner; each view filters it by Owner
	/// against the screen's owner.
	/// </summary>
	private readonly List<Toast> notifications = new();
	/// <summary>
	/// Toast shown at the top of the screen until its Until time passes or it is tapped.
	/// </summary>
	private Toast banner;
	/// <summary>
	/// Earliest time for the next timed redraw of the nearby and voice recorder pages.
	/// </summary>
	private float nextTimedRedraw;
	private PhoneSms selectedMessage;
	private static readonly Color ContactGreen = new(0.06f, 0.6f, 0.37f);
	private static readonly Color ContactRed = new(0.85f, 0.16f, 0.23f);
	private static readonly Color Blue = new(0.06f, 0.44f, 0.9f);
	private static readonly Color Navy = new(0.06f, 0.16f, 0.35f);

	/// <summary>
	/// One notification: Owner selects which phone shows it, Click runs on tap and Until is the
	/// banner's expiry in realtime seconds.
	/// </summary>
	private sealed class Toast
	{
		public ulong Owner;
		public string Title;
		public string Text;
		public Action Click;
		public float Until;
	}

	public PhoneApp(PhoneMod mod) => this.mod = mod;
	/// <summary>
	/// Marks dirty so the new surface is drawn in full on the next Tick.
	/// </summary>
	public void Bind(PhoneSurface screen) { surface = screen; dirty = true; }
	public void Refresh() => dirty = true;
	/// <summary>
	/// Clears the post draft once a post is accepted, and goes back to the feed only when the
	/// compose page is still open.
	/// </summary>
	public void WindyPosted()
	{
		windyBody = windyPhoto = "";
		if (page == "windyCompose") Go("windy");
		Refresh();
	}
	/// <summary>
	/// Leaving voiceRecord through Go also clears the recorder's notes, so the sent draft is
	/// discarded.
	/// </summary>
	public void VoiceSent() => Go("thread");
	/// <summary>
	/// Shows a shared number on the contact page; if it is not yet a saved contact, that page draws
	/// the edit form so it can be saved.
	/// </summary>
	public void OpenShared(PhoneNotice n) { number = n.Number; name = n.Name; Go("contact"); }
	/// <summary>
	/// Both translate through PhoneLanguage with the current preference language: S for status
	/// texts, T for screen texts.
	/// </summary>
	private string S(string text) => PhoneLanguage.Status(mod.Sounds.Preferences.Language, text);
	private string T(string text) => PhoneLanguage.Text(mod.Sounds.Preferences.Language, text);
	/// <summary>
	/// Every page change goes through here, so bank relocking, PIN resets, recorder cleanup and
	/// offset reset apply to every path between pages.
	/// </summary>
	private void Go(string destination)
	{
		// Leaving the bank section while it is unlocked asks the server to lock it again; for
		// example, tapping the home button on the bank page sets bankClosing and sends "bankLock".
		if (BankPage(page) && !BankPage(destination) && mod.Access.BankUnlocked)
		{
			bankClosing = true;
			mod.Request("bankLock");
		}
		// Entering a bank page while the bank is locked, or still closing, lands on the PIN gate
		// instead; the keyboard is exempt so the transfer form can edit its fields.
		if (BankPage(destination) && destination != "keyboard" && (!mod.Access.BankUnlocked || bankClosing))
			destination = "bankGate";
		// The PIN fields are cleared only when arriving at the gate, not on its own redraws, so
		// typed digits survive while the gate stays open.
		if (destination == "bankGate" && page != "bankGate")
		{
			pinError = pinFirst = pin = "";
			pinConfirm = false;
		}
		// Leaving the recorder discards any recording or draft.
		if (page == "voiceRecord" && destination != "voiceRecord") mod.Notes.Clear();
		page = destination; offset = 0; dirty = true;
	}
	/// <summary>
	/// returnPage must be set before Go, because BankPage("keyboard") reads it; with a transfer
	/// form as returnPage the keyboard counts as a bank page and does not relock the bank.
	/// </summary>
	private void Edit(string target, string back) { editField = target; returnPage = back; Go("keyboard"); }
	/// <summary>
	/// Reads the field that editField names; "dialNumber" and "number" both map to number, and
	/// anything else, including "body", maps to body.
	/// </summary>
	private string Value => editField == "dialNumber" ? number : editField == "contactSearch" ? contactSearch : editField == "number" ? number : editField == "liveText" ? liveText : editField == "windyName" ? windyName : editField == "windyBody" ? windyBody : editField == "name" ? name : editField == "amount" ? amount : body;
	/// <summary>
	/// Must name the same fields as Value, in the same way, or keyboard edits would read one field
	/// and write another.
	/// </summary>
	private void ValueSet(string value)
	{
		if (editField == "dialNumber") number = value;
		else if (editField == "contactSearch") contactSearch = value;
		else if (editField == "number") number = value;
		else if (editField == "name") name = value;
		else if (editField == "liveText") liveText = value;
		else if (editField == "windyName") windyName = value;
		else if (editField == "windyBody") windyBody = value;
		else if (editField == "amount") amount = value;
		else body = value;
		dirty = true;
	}
	/// <summary>
	/// Per-field length limits; a key that would push the value past its limit is dropped whole, so
	/// an amount of 12 characters takes no more digits, and fields that are not listed get 320.
	/// </summary>
	private void Add(string value) { int limit = editField == "dialNumber" ? 11 : editField == "contactSearch" ? 32 : editField == "liveText" ? PhoneLive.MaxComment : editField == "windyName" ? 20 : editField == "windyBody" ? PhoneWindy.MaxText : editField == "amount" ? 12 : editField == "number" ? 10 : editField == "name" ? 32 : PhoneService.MaxText; if (Value.Length + value.Length <= limit) ValueSet(Value + value); }
	/// <summary>
	/// Full-width 540 by 75 button centred on x = 0 at height y.
	/// </summary>
	private void Row(string text, float y, Action action) => surface.Button(text, 0f, y, 540f, 75f, action);

	/// <summary>
	/// Called repeatedly: the polling steps below run on every call, and drawing follows only when
	/// dirty is set and a surface is bound.
	/// </summary>
	public void Tick()
	{
		string now = DateTime.Now.ToString("HH:mm");
		if (clock != now) { clock = now; dirty = true; }
		// Both the call id and the state are part of the key, so a new call in the same state is
		// still a transition.
		string callKey = mod.View.Call.Id + "/" + mod.View.Call.State;
		if (callKey != lastCall)
		{
			lastCall = callKey;
			// Any non-idle change brings up the call page; back to idle leaves the call page for
			// recent calls, and other pages are left as they are.
			if (mod.View.Call.State != "Idle") Go("call");
			else if (page == "call") Go("recentCalls");
		}
		if (mod.View.Call.State == "Active")
		{
			// The timer starts on the first active tick seen for a call id, so it counts from when
			// this phone saw the call go active.
			if (timedCall != mod.View.Call.Id) { timedCall = mod.View.Call.Id; callBegan = Time.realtimeSinceStartup; callSecond = -1; }
			int seconds = (int)(Time.realtimeSinceStartup - callBegan);
			// Redraws once per whole second and only while the call page is shown; for example, at
			// 61.4 s the value is 61 and the next redraw comes at 62.
			if (page == "call" && seconds != callSecond) { callSecond = seconds; dirty = true; }
		}
		else { timedCall = ""; callSecond = -1; }
		// Tells the media side when a camera preview is on screen: the photo page or the live
		// setup page, only while the screen is unlocked.
		mod.Media.PhotoPage = mod.ScreenUnlocked && page == "photo";
		mod.Media.PreviewPage = mod.ScreenUnlocked && page == "liveSetup";
		// These two pages show values that change with no other redraw trigger (people nearby,
		// recorder time and level), so they refresh every 0.5 s.
		if ((page == "nearby" || page == "voiceRecord") && Time.realtimeSinceStartup >= nextTimedRedraw)
		{ nextTimedRedraw = Time.realtimeSinceStartup + 0.5f; dirty = true; }
		TickExperienceUi();
		// The close is over once Access reports the bank locked.
		if (bankClosing && !mod.Access.BankUnlocked) bankClosing = false;
		// After a successful unlock the gate moves to the bank page on its own; the unlock reply
		// only changes Access.BankUnlocked.
		if (page == "bankGate" && mod.Access.BankUnlocked && !bankClosing) { pinError = pinFirst = pin = ""; pinConfirm = false; Go("bank"); }
		// If the bank locks while one of its pages is open, the user is sent back to the gate.
		if (BankPage(page) && page != "bankGate" && !mod.Access.BankUnlocked) Go("bankGate");
		if (surface == null || !dirty) return;
		dirty = false;
		// The lock screen draws only the wallpaper and the PIN pad, with no status line, home
		// button or banner.
		if (!mod.ScreenUnlocked)
		{
			surface.Clear(Background);
			surface.TextColor = Ink;
			DrawWallpaper();
			DrawLock();
			surface.Finish();
			return;
		}
		// These pages get a themed clock bar at the top and a shortened status at the bottom; the
		// other pages use the plain title line and status instead.
		bool theme = page == "messageDetail" || page == "inbox" || page == "thread" || page == "voiceRecord" ||
			page == "nearby" || page == "appearance" || page == "wallpaperPicker" ||
			page == "dial" || page == "recentCalls" || page == "settings" ||
			page == "language" || page == "contacts" || page == "contact" ||
			page == "contactEdit" || page == "contactPhoto" ||
			page == "compose" || page == "deleteContact" || page == "bank" ||
			page == "bankTransfer" || page == "windy" || page == "windyCompose" ||
			page == "windyRead" || page == "confirmBank" ||
			page == "gallery" || page == "attach" || page == "liveList" ||
			page == "liveSetup" || page == "live" || page == "transactions";
		// The call page always uses the dark palette, whatever the theme is.
		surface.Clear(page == "call" ? new Color(0.025f, 0.04f, 0.065f) : Background);
		surface.TextColor = page == "call" ? Color.white : Ink;
		// The wallpaper shows on the home page only; of the other pages, only the lock screen
		// draws it.
		if (page == "home") DrawWallpaper();
		PhoneView view = mod.ScreenProfile;
		if (theme)
			surface.Label($"{clock}                     WindyPhone   •   4G", 0, 455f, 530f, 40f, 21f, Ink);
		else
			surface.Text(page == "home" ? $"WindyPhone • {PhoneService.Display(view.Number)}" : $"WindyPhone • {T("Téléphone")}", 455f, 45f, 23f);
		if (page != "home" && page != "call" && !theme) surface.Text(S(mod.Status), 370f, 75f, 22f);
		if (theme) surface.Label(Short(S(mod.Status), 80), 0, -412f, 530f, 38f, 18f, Muted);
		// The keyboard has no home button, so it can be left only through its done button, which
		// returns to returnPage.
		if (page != "keyboard") surface.Button(T("Accueil"), 0, -455f, 180f, 45f, () => Go("home"));

		switch (page)
		{
			case "home":
				surface.Text(clock, 330f, 85f, 70f);
				surface.Text(PhoneLanguage.Date(mod.Sounds.Preferences.Language, DateTime.Now), 265f, 40f, 22f);
				surface.Tile("contacts", "Contacts", -180f, 155f, new Color(0.13f, 0.44f, 0.88f), () => Go("contacts"));
				surface.Tile("messages", "Messages", 0f, 155f, new Color(0.15f, 0.65f, 0.36f), () => Go("inbox"));
				// During a call the phone tile reopens the call page; otherwise it clears the
				// shared number and opens the dialer empty.
				surface.Tile("phone", T("Téléphone"), 180f, 155f, new Color(0.09f, 0.64f, 0.53f), () => { if (mod.View.Call.State != "Idle") Go("call"); else { number = ""; Go("dial"); } });
				surface.Tile("camera", T("Photo"), -180f, -55f, new Color(0.3f, 0.33f, 0.4f), () => Go("photo"));
				surface.Tile("gallery", T("Galerie"), 0f, -55f, new Color(0.9f, 0.57f, 0.12f), () => Go("gallery"));
				surface.Tile("bank", T("Banque"), 180f, -55f, new Color(0.44f, 0.29f, 0.82f), () => Go("bank"));
				surface.Tile("nearby", "AirDrop", -180f, -265f, new Color(0.12f, 0.56f, 0.89f), () => Go("nearby"));
				// The feed is opened at once and refreshed through a "windySync" request.
				surface.Tile("windy", "Windy", 0f, -265f, new Color(0.1f, 0.58f, 0.83f), () => { Go("windy"); mod.Request("windySync"); });
				surface.Tile("settings", T("Réglages"), 180f, -265f, new Color(0.35f, 0.4f, 0.49f), () => Go("settings"));
				surface.Text(S(mod.Status), -408f, 38f, 18f);
				break;
			case "photo":
				// 4:3 preview, drawn without stretching or cropping.
				surface.Picture(mod.Media.Camera.Preview, 0f, 80f, 520f, 390f, false);
				if (mod.Media.Camera.Preview == null) surface.Text(T("Préparation de la caméra…"), 80f, 100f, 26f);
				Row(mod.Media.FrontCamera ? T("Caméra avant") : T("Caméra arrière"), -175f, () => { mod.Media.FrontCamera = !mod.Media.FrontCamera; Refresh(); });
				// The hint names Y when only the left hand holds the phone and B in any other
				// case.
				string photoHint = surface.HoldsLeft && !surface.HoldsRight ? T("Appuyer sur Y de la main porteuse") : T("Appuyer sur B de la main porteuse");
				surface.Text(photoHint, -280f, 100f, 25f);
				break;
			case "gallery":
			case "attach":
				DrawGallery();
				break;
			case "viewer":
				surface.Picture(mod.Media.OpenPhoto, 0f, 90f, 520f, 390f, false);
				if (mod.Media.OpenPhoto == null) surface.Text(T("Chargement…"), 90f, 100f, 26f);
				// Starts a new message with this photo: the recipient and text are cleared, so it
				// is not sent to whoever was last in number.
				Row(T("Envoyer cette photo"), -165f, () => { attached = viewing; number = body = ""; Go("compose"); });
				// Delete is offered only for photos in this phone's gallery; photos opened from a
				// thread may not be there.
				if (mod.Gallery.Contains(viewing))
					Row(T("Supprimer de Galerie"), -270f, () => Go("deletePhoto"));
				surface.Button(T("Retour"), 0f, -370f, 250f, 50f, () => Go(viewerBack));
				break;
			case "deletePhoto":
				surface.Text(T("Supprimer cette photo de Galerie ?\nLes copies déjà envoyées restent chez leurs destinataires."), 130f, 230f, 28f);
				// After deletion the gallery is shown, since the viewer's photo no longer exists
				// in it.
				Row(T("Confirmer la suppression"), -75f, () => { mod.Media.DeleteGalleryPhoto(viewing); Go("gallery"); });
				Row(T("Annuler"), -185f, () => Go("viewer"));
				break;
			case "bankGate": DrawBankGate(); break;
			case "bank": DrawBank(); break;
			case "bankTransfer": DrawBankTransfer(); break;
			case "transactions": DrawTransactions(); break;
			case "confirmBank": DrawBankConfirm(); break;
			case "nearby": DrawAirDrop(); break;
			case "settings": DrawSettings(); break;
			case "appearance": DrawAppearance(); break;
			case "wallpaperPicker": DrawGallery(); break;
			case "language": DrawLanguage(); break;
			case "cameraSettings":
				surface.Text($"{T("Visio : ")}{mod.Sounds.Preferences.VideoFps}{T(" images/s")}", 265f, 60f, 27f);
				// Each foreach pass has its own fps variable, so every button's lambda keeps its
				// own rate; the x position is picked from the value.
				foreach (int fps in new[] { 8, 15, 24 })
					surface.Button($"{fps}{T(" i/s")}", (fps == 8 ? -180f : fps == 15 ? 0f : 180f), 170f, 160f, 75f, () => Fps(true, fps));
				surface.Text($"{T("Aperçu photo : ")}{mod.Sounds.Preferences.PhotoFps}{T(" images/s")}", 35f, 70f, 27f);
				foreach (int fps in new[] { 15, 30, 45 })
					surface.Button($"{fps}{T(" i/s")}", (fps == 15 ? -180f : fps == 30 ? 0f : 180f), -70f, 160f, 75f, () => Fps(false, fps));
				surface.Text(T("Cadence cible : le PC et le réseau déterminent la fluidité réelle."), -245f, 130f, 23f);
				break;
			case "windy":
				DrawWindy();
				break;
			case "liveList":
				DrawLiveList();
				break;
			case "liveSetup":
				DrawLiveSetup();
				break;
			case "live":
				DrawLive();
				break;
			case "liveComment":
				DrawLiveComment();
				break;
			case "notifications":
				DrawNotifications();
				break;
			case "pinChange":
				DrawPinChange();
				break;
			case "windyCompose":
				DrawWindyCompose();
				break;
			case "windyRead":
				DrawWindyRead();
				break;
			case "tones":
				// The list follows callTone, set by the settings buttons before they open this
				// page.
				string[] names = callTone ? PhoneSounds.CallNames : PhoneSounds.MessageNames;
				for (int i = 0; i < names.Length; i++)
				{
					// choice copies i because every lambda of a for loop shares the one i; without
					// the copy each row would select names.Length.
					int choice = i; int selected = callTone ? mod.Sounds.Preferences.CallTone : mod.Sounds.Preferences.MessageTone;
					Row((selected == i ? "✓ " : "") + T(names[i]), 230 - i * 110, () =>
					{
						// A failed selection is shown as a status line and leaves the list as it
						// was.
						try { mod.Sounds.Select(callTone, choice); Refresh(); }
						catch (Exception exception) { mod.LocalStatus(exception.Message); }
					});
				}
				break;
			case "contacts":
				DrawContacts();
				break;
			case "contact":
				DrawContact();
				break;
			case "contactEdit":
				DrawContactEdit();
				break;
			case "contactPhoto":
				// Reuses Galerie browsing; selecting a photo sets the current contact.
				DrawGallery();
				break;
			case "deleteContact":
				DrawDeleteContact();
				break;
			case "compose":
				DrawCompose();
				break;
			case "inbox":
				DrawInbox();
				break;
			case "thread":
				DrawThread();
				break;
			case "messageDetail":
				DrawMessageDetail();
				break;
			case "voiceRecord":
				DrawVoiceRecorder();
				break;
			case "dial":
				DrawDialer();
				break;
			case "recentCalls":
				DrawRecentCalls();
				break;
			case "call":
				DrawCall();
				break;
			case "keyboard":
				Keyboard();
				break;
		}
		DrawBanner();
		surface.Finish();
	}
	/// <summary>
	/// Saves a target frame rate; video picks the call video rate and otherwise the photo preview
	/// rate, and a failure becomes a status line.
	/// </summary>
	private void Fps(bool video, int fps)
	{
		try { mod.Sounds.SetFps(video, fps); Refresh(); }
		catch (Exception exception) { mod.LocalStatus(exception.Message); }
	}
	/// <summary>
	/// Adds delta to the current ring volume and passes the sum to SetVolume, which decides what is
	/// accepted; an error becomes a status line.
	/// </summary>
	private void Volume(float delta)
	{
		try { mod.Sounds.SetVolume(mod.Sounds.Preferences.RingVolume + delta); Refresh(); }
		catch (Exception exception) { mod.LocalStatus(exception.Message); }
	}
	/// <summary>
	/// Shared paging arrows: back stops at 0, and forward moves only if an item exists past the
	/// next page, so with 12 items and 5 per page the offsets are 0, 5 and 10.
	/// </summary>
	private void Pages(int count, int pageSize)
	{
		surface.Button("◀", -180f, -355f, 120f, 55f, () => { offset = Math.Max(0, offset - pageSize); dirty = true; });
		surface.Button("▶", 180f, -355f, 120f, 55f, () => { if (offset + pageSize < count) offset += pageSize; dirty = true; });
	}
	/// <summary>
	/// Draws the value being edited above a key grid built from the field type and the language.
	/// </summary>
	private void Keyboard()
	{
		surface.Text(Value, 205f, 235f, 25f);
		// Phone and amount fields get a digit pad, and the dial field adds "#" for masked calls;
		// English text uses a QWERTY layout and any other language an AZERTY one.
		string[] lines = editField == "number" || editField == "amount" || editField == "dialNumber"
			? editField == "dialNumber" ? new[] { "123", "456", "789", "#0" } : new[] { "123", "456", "789", "0" }
			: mod.Sounds.Preferences.Language == "en" ? new[] { "1234567890", "qwertyuiop", "asdfghjkl", "zxcvbnm._" } :
			new[] { "1234567890", "azertyuiop", "qsdfghjkl", "wxcvbnm._" };
		for (int row = 0; row < lines.Length; row++)
		{
			// Key width is capped at 165: a 10-key row gets 54, a 3-key row 165.
			string line = lines[row]; float width = Math.Min(165f, 540f / line.Length);
			for (int i = 0; i < line.Length; i++)
			{
				// With capitals on, both the label and the captured key are upper case, so Add
				// receives the shown character.
				string key = line[i].ToString(); if (capitals) key = key.ToUpperInvariant();
				// Keys are centred on x = 0: three keys of width 165 sit at -165, 0 and 165, and
				// rows step down 82 from y = 30.
				surface.Button(key, (i - (line.Length - 1) * 0.5f) * width, 30 - row * 82, width - 6f, 70f, () => Add(key));
			}
		}
		surface.Button(T("Effacer"), -180f, -310f, 165f, 65f, () => { if (Value.Length > 0) ValueSet(Value[..^1]); });
		// Spaces are refused for the number and amount fields only.
		surface.Button(T("Espace"), 0f, -310f, 165f, 65f, () => { if (editField != "number" && editField != "amount") Add(" "); });
		surface.Button(T("Maj"), 180f, -310f, 165f, 65f, () => { capitals = !capitals; dirty = true; });
		// Returns to the page that opened the keyboard; the edit has already been written by each
		// key press.
		Row(T("Terminé"), -420f, () => Go(returnPage));
	}
	/// <summary>
	/// Shows the owner's own number, up to three nearby players to share it with, and the numbers
	/// received by this phone, two per page.
	/// </summary>
	private void DrawAirDrop()
	{
		Header("AirDrop", T("Partager ton numéro à proximité"));
		surface.Panel(0f, 260f, 540f, 70f, Navy);
		surface.Label(PhoneService.Display(mod.ScreenProfile.Number), 0f, 260f, 510f, 55f, 29f, Color.white);
		(ulong id, string name, float distance)[] visible = mod.NearbyPeople().Take(3).ToArray();
		for (int i = 0; i < visible.Length; i++)
		{
			var person = visible[i];
			// Tiles are centred on x = 0, 180 apart: two people sit at -90 and 90.
			float x = (i - (visible.Length - 1) * 0.5f) * 180f;
			// Tapping a person sends a "share" request with that player's id as text; the button
			// at the bottom sends "share" with no target.
			surface.Tile("contacts", Short(person.name, 15), x, 125f, Blue, () => mod.Request("share", text: person.id.ToString(CultureInfo.InvariantCulture)), Ink);
			surface.Label($"{person.distance.ToString("F1", CultureInfo.InvariantCulture)} m", x, 0f, 170f, 30f, 17f, Muted);
		}
		if (visible.Length == 0) surface.Label(T("Aucun joueur à moins de 3 m"), 0f, 125f, 510f, 90f, 25f, Muted);
		surface.Label(T("Numéros reçus"), 0f, -50f, 510f, 40f, 22f, Ink, true);
		// Only offers addressed to the owner of the phone on screen are listed.
		PhoneNotice[] offers = mod.SharedNumbers.Where(n => n.Owner == mod.ScreenOwner).Skip(offset).Take(2).ToArray();
		for (int i = 0; i < offers.Length; i++)
		{
			PhoneNotice offer = offers[i]; float y = -120 - i * 110;
			surface.Button("", 0f, y, 540f, 95f, () => OpenShared(offer), Card);
			surface.Label(offer.Name, -55f, y + 18f, 390f, 38f, 25f, Ink, true);
			surface.Label(PhoneService.Display(offer.Number), -55f, y - 22f, 390f, 32f, 21f, Muted, true);
			surface.Label("+", 230f, y, 45f, 60f, 40f, Blue);
		}
		if (offers.Length == 0) surface.Label(T("Aucun numéro reçu"), 0f, -130f, 510f, 75f, 24f, Muted);
		// This page pages by two with its own arrows rather than Pages.
		surface.Button("◀", -230f, -335f, 80f, 65f, () => { offset = Math.Max(0, offset - 2); Refresh(); }, Navy);
		surface.Button("▶", 230f, -335f, 80f, 65f, () => { if (offset + 2 < mod.SharedNumbers.Count(n => n.Owner == mod.ScreenOwner)) offset += 2; Refresh(); }, Navy);
		surface.Button(T("Partager à tous • 3 m"), 0f, -335f, 340f, 65f, () => mod.Request("share"), Blue);
	}
	/// <summary>
	/// Draws the wallpaper under a dark veil and switches text to white; with no wallpaper id or no
	/// loaded texture it draws nothing and the text colour stays as it was.
	/// </summary>
	private void DrawWallpaper()
	{
		string id = mod.VisibleWallpaper;
		if (id == "") return;
		Texture2D picture = mod.Media.PictureFor(id);
		if (picture == null) return;
		surface.Picture(picture, 0f, 0f, 600f, 1000f, true);
		// The veil is stronger in the dark theme (alpha 0.5) than in the light one (0.38).
		surface.Panel(0f, 0f, 600f, 1000f, new Color(0f, 0f, 0f, Dark ? 0.5f : 0.38f));
		surface.TextColor = Color.white;
	}
	/// <summary>
	/// Only the value "dark" turns on the dark palette; any other theme value uses the light
	/// colours below.
	/// </summary>
	private bool Dark => mod.Sounds.Preferences.Theme == "dark";
	private Color Ink => Dark ? new Color(0.93f, 0.95f, 0.98f) : new Color(0.06f, 0.1f, 0.17f);
	private Color Muted => Dark ? new Color(0.65f, 0.7f, 0.78f) : new Color(0.4f, 0.46f, 0.54f);
	private Color Card => Dark ? new Color(0.1f, 0.14f, 0.2f) : Color.white;
	private Color Background => Dark ? new Color(0.025f, 0.04f, 0.065f) : new Color(0.95f, 0.97f, 0.99f);
	/// <summary>
	/// Theme and wallpaper settings; the wallpaper is picked from the gallery through the
	/// wallpaperPicker page.
	/// </summary>
	private void DrawAppearance()
	{
		Header(T("Apparence"), "WindyPhone");
		surface.Label(T("Thème"), 0, 270f, 510f, 50f, 28f, Ink, true);
		surface.Button((Dark ? "" : "✓ ") + T("Clair"), -140f, 185f, 250f, 80f, () => Theme("light"), Dark ? Navy : Blue);
		surface.Button((Dark ? "✓ " : "") + T("Sombre"), 140f, 185f, 250f, 80f, () => Theme("dark"), Dark ? Blue : Navy);
		surface.Label(T("Fond d’écran"), 0, 75f, 510f, 50f, 28f, Ink, true);
		surface.Button(T("Choisir dans la Galerie"), 0, -5f, 530f, 75f, () => Go("wallpaperPicker"), Blue);
		surface.Label(T("Même image sur le verrouillage et l’accueil."), 0, -95f, 510f, 75f, 23f, Muted);
		// The remove button sends "wallpaper" with no id.
		if (mod.VisibleWallpaper != "") surface.Button(T("Retirer le fond d’écran"), 0, -205f, 530f, 65f, () => mod.Request("wallpaper"), Navy);
		surface.Button(T("Retour"), 0, -330f, 380f, 60f, () => Go("settings"), Navy);
	}
	/// <summary>
	/// Saves the theme preference; the error is translated through S before it is shown.
	/// </summary>
	private void Theme(string theme)
	{
		try { mod.Sounds.SetTheme(theme); Refresh(); }
		catch (Exception exception) { mod.LocalStatus(S(exception.Message)); }
	}
	/// <summary>
	/// Pages that form the bank section; the keyboard counts only when it was opened from the
	/// transfer form, which keeps the bank unlocked while typing a payee or an amount.
	/// </summary>
	private bool BankPage(string value) => value == "bank" || value == "bankTransfer" || value == "confirmBank" || value == "transactions" || value == "bankGate" || (value == "keyboard" && returnPage == "bankTransfer");
	/// <summary>
	/// Bank gate texts choose French or English here rather than through T.
	/// </summary>
	private string BankText(string fr, string en) => mod.Sounds.Preferences.Language == "en" ? en : fr;
	/// <summary>
	/// PIN gate for the bank: with no bank PIN set it runs a two-entry setup, and otherwise it
	/// sends the PIN to unlock; Tick moves on to the bank page once Access reports it unlocked.
	/// </summary>
	private void DrawBankGate()
	{
		bool setup = !mod.Access.BankPinSet;
		surface.Text("LabBank", 370f, 65f, 38f);
		surface.Text(setup ? BankText(pinConfirm ? "Confirme ton code bancaire" : "Crée ton code bancaire à 4 chiffres", pinConfirm ? "Confirm your bank PIN" : "Create your 4-digit bank PIN") : BankText("Saisis ton code bancaire", "Enter your bank PIN"), 290f, 85f, 27f);
		// Someone holding another player's phone cannot create that owner's bank PIN, so no keypad
		// is drawn.
		if (setup && mod.ScreenOwner != PlayerIDManager.LocalPlatformID)
		{
			surface.Text(BankText("Le propriétaire doit créer son code bancaire.", "The owner must set up their bank PIN."), 80f, 150f, 27f);
			return;
		}
		PinKeys(() =>
		{
			if (!PhonePin.Valid(pin)) { pinError = BankText("Saisis les quatre chiffres du code.", "Enter the four digits."); Refresh(); return; }
			// First setup entry: kept in pinFirst, the pad is cleared and a second entry is asked
			// for.
			if (setup && !pinConfirm) { pinFirst = pin; pin = ""; pinConfirm = true; Refresh(); return; }
			// A mismatch restarts setup from the first entry.
			if (setup && pin != pinFirst) { pinError = BankText("Les codes ne correspondent pas.", "PINs do not match."); pinFirst = pin = ""; pinConfirm = false; Refresh(); return; }
			// The PIN is cleared as soon as it is sent; the result arrives only through the access
			// state.
			mod.Request(setup ? "bankPin" : "bankUnlock", text: pin); pinFirst = pin = ""; pinConfirm = false; Refresh();
		});
	}
	/// <summary>
	/// Matches the shared number exactly against saved contacts; null when no contact has it, and
	/// many pages then show the raw number instead.
	/// </summary>
	private PhoneContact SelectedContact => mod.ScreenProfile.Contacts.FirstOrDefault(c => c.Number == number);
	/// <summary>
	/// Shows the contact's photo if its texture is loaded, otherwise the upper-case first letter of
	/// the trimmed title ("  ab" gives "A"), or "?" for a blank title.
	/// </summary>
	private void ContactAvatar(PhoneContact contact, string title, float x, float y, float size, Color textColor)
	{
		Texture2D photo = contact == null || contact.Photo == "" ? null : mod.Media.PictureFor(contact.Photo);
		surface.Panel(x, y, size, size, new Color(0.18f, 0.39f, 0.64f));
		if (photo != null) surface.Picture(photo, x, y, size - 4f, size - 4f);
		else surface.Label(string.IsNullOrWhiteSpace(title) ? "?" : title.Trim().Substring(0, 1).ToUpperInvariant(), x, y, size, size, size * 0.48f, textColor);
	}
	/// <summary>
	/// Contact list: filtered by the search, sorted by name ignoring case, five per page.
	/// </summary>
	private void DrawContacts()
	{
		Header("Contacts", mod.ScreenProfile.Contacts.Count + T(" contacts   •   Carnet personnel"));
		surface.Button(contactSearch == "" ? T("Rechercher") : T("Recherche : ") + Short(contactSearch, 20), -90f, 270f, 350f, 55f, () => Edit("contactSearch", "contacts"), Navy);
		surface.Button(T("+ Ajouter"), 190f, 270f, 165f, 55f, () => { number = name = ""; Go("contactEdit"); }, Blue);
		// The search matches names ignoring case, or numbers once spaces are removed from the
		// search, so "12 34" finds a number that contains "1234".
		PhoneContact[] visible = mod.ScreenProfile.Contacts.Where(c => contactSearch == "" || c.Name.Contains(contactSearch, StringComparison.OrdinalIgnoreCase) || c.Number.Contains(contactSearch.Replace(" ", ""))).OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToArray();
		// Keeps the offset within the list when it shrinks: with 12 matches the highest offset is
		// (11 / 5) * 5 = 10.
		offset = Math.Min(offset, visible.Length == 0 ? 0 : (visible.Length - 1) / 5 * 5);
		PhoneContact[] shown = visible.Skip(offset).Take(5).ToArray();
		for (int i = 0; i < shown.Length; i++)
		{
			PhoneContact contact = shown[i]; float y = 185 - i * 102;
			surface.Button("", 0f, y, 540f, 92f, () => { number = contact.Number; name = contact.Name; Go("contact"); }, Card);
			ContactAvatar(contact, contact.Name, -215f, y, 68f, Color.white);
			surface.Label(contact.Name, 30f, y + 18f, 360f, 38f, 27f, Ink, true);
			surface.Label(PhoneService.Display(contact.Number), 30f, y - 20f, 360f, 32f, 21f, Muted, true);
			surface.Label("›", 240f, y, 35f, 50f, 35f, Blue);
		}
		if (shown.Length == 0) surface.Label(contactSearch == "" ? T("Ton carnet est vide.\nAjoute ton premier contact.") : T("Aucun contact trouvé"), 0f, 30f, 520f, 140f, 27f, Muted);
		Pages(visible.Length, 5);
		// Page label: 12 contacts at offset 5 give "2 / 3", since (12 + 4) / 5 = 3.
		surface.Label(visible.Length == 0 ? T("0 contact") : (offset / 5 + 1) + " / " + ((visible.Length + 4) / 5), 0f, -355f, 150f, 45f, 21f, Muted);
	}
	private void DrawContact()
	{
		PhoneContact contact = SelectedContact;
		// A number that is not saved yet, such as one from a share or from the form just
		// submitted, shows the edit form instead.
		if (contact == null) { DrawContactEdit(); return; }
		Header(contact.Name, PhoneService.Display(contact.Number));
		ContactAvatar(contact, contact.Name, 0f, 200f, 145f, Color.white);
		surface.Tile("phone", T("Appeler"), -180f, -5f, ContactGreen, () => mod.Request("call", number), Ink);
		surface.Tile("messages", "SMS", 0f, -5f, Blue, () => { body = attached = ""; Go("compose"); }, Ink);
		surface.Tile("camera", T("Visio"), 180f, -5f, Navy, () => mod.Request("call", number, enabled: true), Ink);
		surface.Button(contact.Photo == "" ? T("Ajouter une photo") : T("Changer la photo"), -65f, -170f, 395f, 60f, () => Go("contactPhoto"), Navy);
		// Sending "contactPhoto" with no id removes the photo.
		if (contact.Photo != "") surface.Button(T("Retirer"), 220f, -170f, 110f, 60f, () => mod.Request("contactPhoto", number), ContactRed);
		surface.Button(T("Modifier le contact"), 0f, -250f, 530f, 65f, () => { name = contact.Name; Go("contactEdit"); }, Blue);
		surface.Button(T("Supprimer le contact"), 0f, -335f, 530f, 60f, () => Go("deleteContact"), ContactRed);
		surface.Button(T("Retour aux contacts"), 0f, -410f, 380f, 45f, () => Go("contacts"), Navy);
	}
	/// <summary>
	/// Form for a new or existing contact; an existing contact's number is shown but cannot be
	/// edited, since contacts are found by number.
	/// </summary>
	private void DrawContactEdit()
	{
		PhoneContact contact = SelectedContact;
		Header(contact == null ? T("Nouveau contact") : T("Modifier le contact"), T("Nom et numéro de téléphone"));
		surface.Label(T("NOM"), -15f, 250f, 500f, 40f, 20f, Muted, true);
		surface.Button(name == "" ? T("Saisir le nom") : name, 0f, 190f, 530f, 80f, () => Edit("name", "contactEdit"), Navy);
		surface.Label(T("NUMÉRO"), -15f, 110f, 500f, 40f, 20f, Muted, true);
		if (contact == null) surface.Button(number == "" ? T("Saisir le numéro") : PhoneService.Display(number), 0f, 50f, 530f, 80f, () => Edit("number", "contactEdit"), Navy);
		else surface.Label(PhoneService.Display(number), 0f, 50f, 530f, 80f, 32f, Ink);
		// Saves and opens the contact page, which keeps showing this form until the profile
		// contains the number.
		surface.Button(T("Enregistrer"), 0f, -90f, 530f, 75f, () => { mod.Request("contact", number, name); Go("contact"); }, ContactGreen);
		surface.Label(T("Tu pourras choisir une photo après\nl’enregistrement du contact."), 0f, -200f, 510f, 95f, 23f, Muted);
		surface.Button(T("Annuler"), 0f, -335f, 400f, 60f, () => Go(contact == null ? "contacts" : "contact"), Navy);
	}
	private void DrawDeleteContact()
	{
		Header(T("Supprimer le contact"), SelectedContact?.Name ?? PhoneService.Display(number));
		surface.Label(T("Retirer ce contact de ton carnet ?\nLes conversations resteront disponibles."), 0f, 135f, 510f, 170f, 28f, Ink);
		// Removes only the contact entry; conversations are keyed by number and stay as they were.
		surface.Button(T("Supprimer"), 0f, -80f, 530f, 75f, () => { mod.Request("deleteContact", number); Go("contacts"); }, ContactRed);
		surface.Button(T("Annuler"), 0f, -195f, 530f, 75f, () => Go("contact"), Navy);
	}
	/// <summary>
	/// Message form: recipient, text and an optional gallery photo; the photo goes out through
	/// Media.SendPhoto and plain text as an "sms" request.
	/// </summary>
	private void DrawCompose()
	{
		PhoneContact contact = SelectedContact;
		Header(T("Nouveau message"), contact?.Name ?? "SMS / photo");
		ContactAvatar(contact, contact?.Name ?? number, -220f, 245f, 68f, Color.white);
		// The recipient is edited as the 10-character "number" field.
		surface.Button(PhoneService.Display(number) == "" ? T("Choisir le destinataire") : PhoneService.Display(number), 60f, 245f, 400f, 65f, () => Edit("number", "compose"), Navy);
		surface.Panel(0f, 45f, 540f, 270f, Card);
		surface.Label(body == "" ? T("Écris ton message…") : Short(body, PhoneService.MaxText), 0f, 45f, 500f, 235f, 25f, body == "" ? Muted : Ink, true);
		surface.Button(T("Écrire / modifier"), 0f, -135f, 530f, 60f, () => Edit("body", "compose"), Navy);
		// Sets the attach picker to fill this message, not a post draft.
		surface.Button(attached == "" ? T("Joindre une photo") : T("Changer la photo jointe"), attached == "" ? 0 : -55, -220f, attached == "" ? 530 : 420, 60f, () => { attachDestination = "compose"; Go("attach"); }, Navy);
		surface.MarkIcon("clip", -225, -220f, 32f);
		if (attached != "") surface.Button(T("Retirer"), 225f, -220f, 100f, 60f, () => { attached = ""; Refresh(); }, ContactRed);
		surface.Button(mod.Media.UploadBusy ? T("Envoi de la photo…") : T("Envoyer le message"), 0f, -325f, 530f, 80f, () => {
			try
			{
				// A message with no text after trimming and no photo is refused, and the message
				// is shown as a status line.
				if (body.Trim() == "" && attached == "") throw new InvalidOperationException(T("Écrire un message ou joindre une photo."));
				if (attached != "") mod.Media.SendPhoto(attached, number, body); else mod.Request("sms", number, text: body);
			}
			catch (Exception exception) { mod.LocalStatus(exception.Message); }
		}, Blue);
		surface.MarkIcon("send", -225f, -325f, 36f);
		// Goes back to the contact page when the recipient is a saved contact, otherwise to the
		// inbox.
		surface.Button(T("Retour"), -140f, -410f, 250f, 45f, () => Go(contact != null ? "contact" : "inbox"), Navy);
		surface.Button(T("Vocal"), 140f, -410f, 250f, 45f, () => Go("voiceRecord"), Blue);
	}
	/// <summary>
	/// Tabs under the dialer and the recent calls list; the contacts tab is never marked as
	/// selected.
	/// </summary>
	private void PhoneTabs(string selected)
	{
		surface.Button(T("Clavier"), -180f, -370f, 170f, 55f, () => Go("dial"), selected == "dial" ? Blue : Navy);
		surface.Button(T("Récents"), 0f, -370f, 170f, 55f, () => Go("recentCalls"), selected == "recentCalls" ? Blue : Navy);
		surface.Button("Contacts", 180f, -370f, 170f, 55f, () => Go("contacts"), Navy);
	}
	/// <summary>
	/// Dialer: a leading "#" marks the number as a masked call, and the pencil key opens the full
	/// keyboard for the number.
	/// </summary>
	private void DrawDialer()
	{
		Header(T("Téléphone"), "WindyPhone   •   " + PhoneService.Display(mod.ScreenProfile.Number));
		surface.Label(number == "" ? T("Saisir le numéro") : PhoneDial.Display(number), -25f, 240f, 455f, 70f, 34f, Ink);
		surface.Button("⌫", 240f, 240f, 65f, 65f, () => { if (number.Length > 0) number = number[..^1]; Refresh(); }, Navy);
		bool masked = number.StartsWith("#");
		surface.Label(masked ? T("Appel masqué") : T("Ajoute # avant le numéro pour appeler en masqué"), 0, 190f, 530f, 38f, 19f, masked ? Blue : Muted);
		string[] keys = { "1", "2", "3", "4", "5", "6", "7", "8", "9", "✎", "0", "#" };
		string[] letters = { "", "ABC", "DEF", "GHI", "JKL", "MNO", "PQRS", "TUV", "WXYZ", T("Modifier"), "", T("Masqué") };
		for (int i = 0; i < keys.Length; i++)
		{
			// The grid is three keys wide: key index 4 ("5") sits at x = 0, y = 115 - 95 = 20.
			string key = keys[i]; float x = (i % 3 - 1) * 175; float y = 115 - i / 3 * 95;
			surface.Button("", x, y, 145f, 85f, () => DialKey(key), key == "#" && masked ? Blue : Card);
			surface.Label(key, x, y + 9f, 135f, 47f, 35f, key == "#" && masked ? Color.white : Ink);
			surface.Label(letters[i], x, y - 27f, 135f, 25f, 15f, key == "#" && masked ? Color.white : Muted);
		}
		surface.Button(T("Appeler"), -85f, -280f, 350f, 70f, () => DialCall(false), ContactGreen);
		surface.MarkIcon("phone", -225f, -280f, 32f);
		surface.Button(T("Visio"), 195f, -280f, 145f, 70f, () => DialCall(true), Blue);
		PhoneTabs("dial");
	}
	/// <summary>
	/// "#" toggles the masked prefix; digits are refused once 10 are typed, not counting the
	/// prefix, so "#123" holds three digits.
	/// </summary>
	private void DialKey(string key)
	{
		if (key == "#") { number = number.StartsWith("#") ? number[1..] : "#" + number; Refresh(); }
		else if (key == "✎") Edit("dialNumber", "dial");
		else { if (number.TrimStart('#').Length < 10) number += key; Refresh(); }
	}
	/// <summary>
	/// PhoneDial.Parse checks the number first and throws on a bad one; only a number that passes
	/// is sent in a "call" request.
	/// </summary>
	private void DialCall(bool video)
	{
		try { PhoneDial.Parse(number, out _); mod.Request("call", number, enabled: video); }
		catch (Exception exception) { mod.LocalStatus(S(exception.Message)); }
	}
	/// <summary>
	/// Call history, four per page, each entry opens the dialer with that number ready.
	/// </summary>
	private void DrawRecentCalls()
	{
		List<PhoneCallEntry> all = mod.ScreenProfile.Calls;
		Header(T("Récents"), T("Historique des appels"));
		PhoneCallEntry[] visible = all.Skip(offset).Take(4).ToArray();
		for (int i = 0; i < visible.Length; i++)
		{
			PhoneCallEntry entry = visible[i]; float y = 210 - i * 120;
			// A masked incoming call hides who called: no contact lookup and no redial.
			bool privateIncoming = entry.Incoming && entry.Masked;
			PhoneContact contact = privateIncoming ? null : mod.ScreenProfile.Contacts.FirstOrDefault(c => c.Number == entry.Number);
			string title = privateIncoming ? T("Numéro masqué") : contact?.Name ?? PhoneService.Display(entry.Number);
			// Missed, declined or cancelled incoming calls count as missed and have their title in
			// red.
			bool missed = entry.Incoming && (entry.Outcome == "missed" || entry.Outcome == "declined" || entry.Outcome == "cancelled");
			surface.Button("", 0f, y, 540f, 110f, () =>
			{
				if (privateIncoming) mod.LocalStatus(T("Impossible de rappeler un numéro masqué."));
				else { number = entry.Masked && !entry.Incoming ? "#" + entry.Number : entry.Number; Go("dial"); }
			}, Card);
			ContactAvatar(contact, title, -215f, y, 68f, Color.white);
			surface.Label(title, 30f, y + 24f, 365f, 38f, 26f, missed ? ContactRed : Ink, true);
			string kind = missed ? T("Manqué") : entry.Incoming ? T("Entrant") : T("Sortant");
			// Declined overrides every other label, and cancelled is labelled as such only for
			// outgoing calls.
			if (entry.Outcome == "declined") kind = T("Refusé");
			else if (entry.Outcome == "cancelled" && !entry.Incoming) kind = T("Annulé");
			if (entry.Masked && !entry.Incoming) kind += $" • {T("Masqué")}";
			surface.Label($"{kind} • {entry.Utc.ToLocalTime():dd/MM HH:mm}", 30f, y - 14f, 365f, 30f, 19f, Muted, true);
			// A duration is shown only for completed calls.
			if (entry.Outcome == "completed")
				surface.Label(TimeSpan.FromSeconds(entry.Seconds).ToString("mm\\:ss"), 30f, y - 40f, 365f, 25f, 18f, Muted, true);
		}
		if (visible.Length == 0) surface.Label(T("Aucun appel récent"), 0f, 80f, 510f, 100f, 28f, Muted);
		surface.Button("◀", -220f, -285f, 80f, 45f, () => { offset = Math.Max(0, offset - 4); Refresh(); }, Navy);
		surface.Button("▶", 220f, -285f, 80f, 45f, () => { if (offset + 4 < all.Count) offset += 4; Refresh(); }, Navy);
		PhoneTabs("recentCalls");
	}
	/// <summary>
	/// Queues a notification and shows it as the banner for 6 seconds; with no click action given,
	/// "Messages" opens the inbox, "Banque" the bank, and any other title the nearby page.
	/// </summary>
	public void PushNotification(string title, string text, Action click = null, ulong owner = 0)
	{
		var notification = new Toast { Owner = owner, Title = title, Text = text, Click = click ?? (() => Go(title == "Messages" ? "inbox" : title == "Banque" ? "bank" : "nearby")), Until = Time.realtimeSinceStartup + 6f };
		// Newest first; anything past 20 entries is dropped.
		notifications.Insert(0, notification);
		while (notifications.Count > 20) notifications.RemoveAt(20);
		banner = notification; dirty = true;
	}
	/// <summary>
	/// Opens the live list with a "sync" request, or the feed with a "windySync" request.
	/// </summary>
	public void OpenWindyNotification(bool live)
	{
		Go(live ? "liveList" : "windy");
		mod.Request(live ? "sync" : "windySync");
	}
	/// <summary>
	/// Shows a message under the PIN pad of the lock screen or the bank gate.
	/// </summary>
	public void LockStatus(string value) { pinError = value; dirty = true; }
	/// <summary>
	/// Notification list for the screen's owner, four per page; tapping runs the notification's own
	/// action.
	/// </summary>
	private void DrawNotifications()
	{
		surface.Text("Notifications", 300f, 70f, 35f);
		Toast[] visible = notifications.Where(n => n.Owner == mod.ScreenOwner).Skip(offset).Take(4).ToArray();
		for (int i = 0; i < visible.Length; i++)
		{
			Toast notification = visible[i];
			// Bank notices carry status texts and are translated with S; the others are shown as
			// given.
			surface.Button(T(notification.Title) + "\n" + Short(notification.Title == "Banque" ? S(notification.Text) : notification.Text, 70), 0f, 180 - i * 130, 540f, 115f, () => notification.Click?.Invoke());
		}
		Pages(notifications.Count(n => n.Owner == mod.ScreenOwner), 4);
	}
	/// <summary>
	/// The banner is left out on the keyboard and PIN change pages.
	/// </summary>
	private void DrawBanner()
	{
		if (page == "keyboard" || page == "pinChange") return;
		if (banner != null && banner.Owner == mod.ScreenOwner)
			surface.Button(T(banner.Title) + "  •  " + Short(banner.Title == "Banque" ? S(banner.Text) : banner.Text, 60), 0f, 410f, 555f, 95f, () => { Toast t = banner; banner = null; t?.Click?.Invoke(); Refresh(); }, new Color(0.12f, 0.24f, 0.4f));
		if (page == "home") surface.Button($"Notifications • {notifications.Count(n => n.Owner == mod.ScreenOwner)}", 0f, -455f, 300f, 45f, () => Go("notifications"));
	}
	/// <summary>
	/// Call screen: caller identity, video or avatar, timer or ringing state, and the controls for
	/// that state.
	/// </summary>
	private void DrawCall()
	{
		PhoneCallView call = mod.View.Call;
		// A masked incoming call shows no contact and no number.
		PhoneContact contact = call.Masked && call.Incoming ? null : mod.ScreenProfile.Contacts.FirstOrDefault(c => c.Number == call.Number);
		string title = call.Masked && call.Incoming ? T("Numéro masqué") : contact?.Name ?? PhoneService.Display(call.Number);
		Color light = Color.white, green = new(0.08f, 0.69f, 0.38f), red = new(0.89f, 0.16f, 0.23f), dark = new(0.16f, 0.21f, 0.29f);
		surface.Label(call.VideoRequested ? T("APPEL VIDÉO") : T("APPEL TÉLÉPHONIQUE"), 0f, 365f, 520f, 45f, 20f, new Color(0.64f, 0.73f, 0.85f));
		surface.Label(title, 0f, 300f, 520f, 70f, 38f, light);
		if (call.Masked && !call.Incoming) surface.Label(T("Appel masqué"), 0f, 240f, 520f, 40f, 23f, Blue);
		else if (contact != null) surface.Label(PhoneService.Display(call.Number), 0f, 240f, 520f, 40f, 23f, new Color(0.64f, 0.73f, 0.85f));
		// Video is shown only once the call is active and either side has video on or it was
		// requested.
		bool video = call.State == "Active" && (call.Video || call.PeerVideo || call.VideoRequested);
		if (video)
		{
			surface.Picture(mod.Media.RemoteVideo, 0f, 75f, 470f, 280f, false);
			if (mod.Media.RemoteVideo == null) surface.Label(call.PeerVideo ? T("Connexion vidéo…") : T("Caméra du correspondant coupée"), 0f, 75f, 440f, 100f, 24f, light);
		}
		else
		{
			ContactAvatar(contact, title, 0f, 95f, 155f, light);
		}
		// Active calls show mm:ss from callSecond, with the starting -1 shown as 00:00.
		string status = call.State == "Active" ? TimeSpan.FromSeconds(Math.Max(0, callSecond)).ToString(@"mm\:ss") :
			call.State == "Ringing" ? (call.Incoming ? T("Appel entrant") : T("Appel en cours…")) : T("Appel terminé");
		surface.Label(status, 0f, video ? -100 : -40, 520f, 45f, 25f, light);
		if (call.State == "Ringing")
		{
			if (call.Incoming)
			{
				surface.Tile("phone", T("Refuser"), -150f, -270f, red, () => mod.Request("reject", call: call.Id));
				// Answering keeps the requested video; the extra button below answers in audio
				// only.
				surface.Tile("phone", call.VideoRequested ? T("Avec caméra") : T("Répondre"), 150f, -270f, green, () => mod.Request("answer", call: call.Id, enabled: call.VideoRequested));
				if (call.VideoRequested) surface.Button(T("Répondre en audio"), 0f, -135f, 430f, 60f, () => mod.Request("answer", call: call.Id, enabled: false), dark);
			}
			else surface.Tile("phone", T("Annuler"), 0f, -270f, red, () => mod.Request("hangup", call: call.Id));
		}
		else if (call.State == "Active")
		{
			// The mic toggle acts locally through the mod and does not send a request.
			surface.Tile("microphone", mod.CallMicMuted ? T("Micro coupé") : T("Micro"), -180f, -195f, mod.CallMicMuted ? green : dark, mod.ToggleCallMicrophone);
			// Speaker and camera requests carry the wanted new state in the video argument.
			surface.Tile("speaker", T("Haut-parleur"), 0f, -195f, call.Speaker ? green : dark, () => mod.Request("speaker", call: call.Id, enabled: !call.Speaker));
			surface.Tile("camera", T("Caméra"), 180f, -195f, call.Video ? green : dark, () => mod.Request("video", call: call.Id, enabled: !call.Video));
			surface.Button(T("Raccrocher"), 0f, -380f, 290f, 80f, () => mod.Request("hangup", call: call.Id), red);
			if (call.PeerSpeaker) surface.Label(T("Correspondant sur haut-parleur"), 0f, -108f, 530f, 35f, 19f, new Color(0.64f, 0.73f, 0.85f));
		}
	}
	/// <summary>
	/// Four-digit PIN pad shared by the lock screen, the bank gate and PIN change; complete runs
	/// when the validate button is pressed.
	/// </summary>
	private void PinKeys(Action complete)
	{
		// Filled dots for typed digits: two digits give "●  ●  ○  ○".
		surface.Text(string.Join("  ", Enumerable.Range(0, 4).Select(i => i < pin.Length ? "●" : "○")), 205f, 65f, 34f);
		string[] lines = { "123", "456", "789", "0" };
		for (int row = 0; row < lines.Length; row++)
			for (int i = 0; i < lines[row].Length; i++)
			{
				string key = lines[row][i].ToString();
				// Rows of three keys, 155 apart, plus a lone 0; typing clears any error.
				surface.Button(key, (i - (lines[row].Length - 1) * 0.5f) * 155f, 100 - row * 100, 120f, 85f, () => { if (pin.Length < 4) { pin += key; pinError = ""; Refresh(); } });
			}
		surface.Button(T("Effacer"), -145f, -310f, 250f, 70f, () => { if (pin.Length > 0) pin = pin[..^1]; Refresh(); });
		surface.Button(T("Valider"), 145f, -310f, 250f, 70f, complete, Blue);
		if (pinError != "") surface.Text(Short(pinError, 90), -405f, 95f, 22f);
	}
	/// <summary>
	/// Screen lock PIN: a two-entry setup when setup is true, otherwise an unlock; it sends "pin"
	/// or "unlock", and the result arrives through the mod's lock state.
	/// </summary>
	private void SubmitPin(bool setup)
	{
		if (!PhonePin.Valid(pin)) { pinError = T("Saisis les quatre chiffres du code."); Refresh(); return; }
		if (setup && !pinConfirm) { pinFirst = pin; pin = ""; pinConfirm = true; Refresh(); return; }
		if (setup && pin != pinFirst) { pinError = T("Les codes ne correspondent pas."); pinFirst = pin = ""; pinConfirm = false; Refresh(); return; }
		mod.Request(setup ? "pin" : "unlock", text: pin); pinFirst = pin = ""; pinConfirm = false; Refresh();
	}
	/// <summary>
	/// Wipes every draft and selection when the screen locks, so the next unlock starts on the home
	/// page with empty forms.
	/// </summary>
	public void ForgetPrivate()
	{
		selectedMessage = null; mod.Notes?.Clear();
		number = name = body = attached = viewing = windyName = windyBody = windyPhoto = liveText = "";
		contactSearch = pinError = pinFirst = pin = editField = amount = "";
		// bankClosing is reset before Go, and returnPage after it, so leaving an open bank page
		// here, or the keyboard of the transfer form, still sets it again and sends "bankLock".
		pinConfirm = wasUnlocked = bankClosing = false; windySelected = null; Go("home"); returnPage = "";
	}
	/// <summary>
	/// Handles lock and unlock edges, live stream changes and banner expiry on every tick, before
	/// any drawing.
	/// </summary>
	private void TickExperienceUi()
	{
		bool unlocked = mod.ScreenUnlocked;
		// On unlock the PIN fields are cleared and the user lands on the call page if a call is in
		// progress, otherwise on home.
		if (unlocked && !wasUnlocked) { pinError = pinFirst = pin = ""; pinConfirm = false; Go(mod.View.Call.State != "Idle" ? "call" : "home"); }
		if (!unlocked && wasUnlocked) ForgetPrivate();
		wasUnlocked = unlocked;
		string active = mod.Live.Active?.Id ?? "";
		// A newly active live opens the live page, and while casting it is forced back whenever
		// the phone is not held.
		if (unlocked && active != "" && (active != lastLiveId || (mod.IsCasting && surface != null && !surface.IsHeld && page != "live")))
			Go("live");
		// When the live ends while its page is open, the list is shown.
		if (active == "" && lastLiveId != "" && page == "live") Go("liveList");
		lastLiveId = active;
		if (banner != null && Time.realtimeSinceStartup >= banner.Until) { banner = null; dirty = true; }
	}
	/// <summary>
	/// Cuts to max characters including the ellipsis: Short("abcdef", 4) gives "abc…"; values up to
	/// max are left as they are.
	/// </summary>
	private static string Short(string value, int max) => value.Length <= max ? value : value[..(max - 1)] + "…";
	/// <summary>
	/// Title and subtitle at fixed heights near the top of the screen.
	/// </summary>
	private void Header(string title, string subtitle) { surface.Label(title, 0,380f, 530f, 65f, 40f, Ink, true); surface.Label(subtitle, 0,325f, 530f, 45f, 21f, Muted, true); }
	/// <summary>
	/// Bank summary: balance, account tail, transfer button and the first two transactions.
	/// </summary>
	private void DrawBank()
	{
		PhoneView view = mod.ScreenProfile;
		Header("LabBank", T("Mes comptes   /   Banque personnelle"));
		surface.Panel(0f, 180f, 540f, 225f, Navy);
		surface.Label(T("COMPTE COURANT"), 0f, 250f, 490f, 38f, 21f, new Color(0.63f, 0.75f, 0.94f), true);
		// The balance is grouped with invariant culture, so 12345 shows as "12,345 $"; until the
		// bank data is ready, a placeholder is shown.
		surface.Label(view.BankReady ? view.Balance.ToString("N0", CultureInfo.InvariantCulture) + " $" : T("Indisponible"), 0f, 175f, 490f, 80f, 50f, Color.white, true);
		// Shows the last four digits of the phone number, or the whole number if it is shorter.
		surface.Label("LABRP     •••• " + view.Number[Math.Max(0,view.Number.Length - 4)..], 0f, 100f, 490f, 40f, 23f, Color.white, true);
		surface.Button(T("Faire un virement"), 0f, 5f, 540f, 75f, () => Go("bankTransfer"), Blue);
		surface.Label(T("DERNIÈRES OPÉRATIONS"), 0f, -75f, 530f, 40f, 22f, Muted, true);
		PhoneBankEntry[] preview = view.Transactions.Take(2).ToArray();
		if (preview.Length == 0) surface.Label(T("Aucun virement enregistré"), 0f, -165f, 510f, 65f, 25f, Muted);
		for (int i = 0; i < preview.Length; i++) BankEntry(preview[i], -150 - i * 90);
		surface.Button(T("Tout l’historique"), -135f, -345f, 255f, 60f, () => Go("transactions"), Navy);
		surface.Button(T("Actualiser"), 145f, -345f, 245f, 60f, () => mod.Request("sync"), Blue);
	}
	/// <summary>
	/// Transfer form: the payee number and amount go through the keyboard, and the amount is
	/// checked before the confirm page.
	/// </summary>
	private void DrawBankTransfer()
	{
		Header(T("Virement"), T("Un transfert entre comptes LabRP"));
		surface.Panel(0f, 155f, 540f, 240f, Card);
		surface.Label(T("BÉNÉFICIAIRE"), 0f, 245f, 490f, 35f, 20f, Muted, true);
		surface.Button(PhoneService.Display(number) == "" ? T("Choisir un numéro") : PhoneService.Display(number), 0f, 180f, 490f, 70f, () => Edit("number", "bankTransfer"), Navy);
		surface.Label(T("MONTANT"), 0f, 100f, 490f, 35f, 20f, Muted, true);
		surface.Button(amount == "" ? T("Saisir un montant") : amount + " $", 0f, 30f, 490f, 70f, () => Edit("amount", "bankTransfer"), Navy);
		// PhoneBankRules.Amount decides which amounts are accepted; a refused amount leaves the
		// form open with a status line.
		surface.Button(T("Continuer"), 0f, -115f, 540f, 75f, () => { if (PhoneBankRules.Amount(amount, out _)) Go("confirmBank"); else mod.LocalStatus(T("Saisir un montant entier positif.")); }, Blue);
		surface.Label(T("Solde disponible : ") + mod.ScreenProfile.Balance.ToString("N0", CultureInfo.InvariantCulture) + " $", 0f, -230f, 520f, 65f, 25f, Muted);
		surface.Button(T("Retour aux comptes"), 0f, -345f, 400f, 60f, () => Go("bank"), Navy);
	}
	/// <summary>
	/// One transaction row: label and local time on the left, signed amount on the right.
	/// </summary>
	private void BankEntry(PhoneBankEntry t, float y)
	{
		surface.Panel(0f, y, 540f, 80f, Card);
		surface.Label(t.Label + "\n" + t.Utc.ToLocalTime().ToString("dd/MM HH:mm"), -70f, y, 355f, 70f, 22f, Ink, true);
		// Positive amounts get a "+" and green; negatives keep their own minus sign.
		surface.Label((t.Amount > 0 ? "+" : "") + t.Amount + " $", 195f, y, 135f, 65f, 24f, t.Amount > 0 ? new Color(0.04f,0.5f,0.32f) : Ink);
	}
	private void DrawBankConfirm()
	{
		Header(T("Confirmer le virement"), T("Vérifie le bénéficiaire et le montant"));
		surface.Panel(0f, 125f, 540f, 240f, Card);
		surface.Label(amount + " $", 0f, 175f, 500f, 80f, 48f, Ink);
		surface.Label(T("Vers ") + PhoneService.Display(number), 0f, 65f, 500f, 70f, 28f, Muted);
		// The amount is checked again and sent as a number; the bank page opens whether or not it
		// passed.
		surface.Button(T("Confirmer"), 0f, -100f, 530f, 75f, () => { if (PhoneBankRules.Amount(amount, out long value)) mod.Request("transfer", number, amount: value); Go("bank"); }, Blue);
		surface.Button(T("Modifier"), 0f, -235f, 420f, 65f, () => Go("bankTransfer"), Navy);
	}
	/// <summary>
	/// Full transaction list, five per page.
	/// </summary>
	private void DrawTransactions()
	{
		Header(T("Opérations"), T("Historique des virements"));
		PhoneBankEntry[] visible = mod.ScreenProfile.Transactions.Skip(offset).Take(5).ToArray();
		for (int i = 0; i < visible.Length; i++) BankEntry(visible[i], 235 - i * 105);
		Pages(mod.ScreenProfile.Transactions.Count, 5);
	}
	// Photo gallery, also used to pick a wallpaper, a contact's picture
	// or a photo to attach to a message or a post.
	private void DrawGallery()
	{
		// The mode comes from the page: wallpaper picker, contact photo picker, attach picker, or
		// plain browsing, which opens the viewer.
		bool wallpaperPicker = page == "wallpaperPicker";
		bool contactPicker = page == "contactPhoto";
		bool attach = page == "attach";
		List<string> gallery = mod.Gallery;
		Header(wallpaperPicker ? T("Fond d’écran") : contactPicker ? T("Photo du contact") : attach ? T("Joindre une photo") : T("Galerie"), gallery.Count.ToString() + T(" photos   •   Photos de ce téléphone"));
		string[] shown = gallery.Skip(offset).Take(9).ToArray();
		for (int i = 0; i < shown.Length; i++)
		{
			string id = shown[i];
			// 3 by 3 grid: index 4 sits at x = 0, y = 225 - 170 = 55.
			float x = (i % 3 - 1) * 180, y = 225 - i / 3 * 170;
			surface.PhotoTile(mod.Media.PictureFor(id), x, y, 170f, 128f, () =>
			{
				if (wallpaperPicker)
				{
					// Only photos already synchronized with this phone can be used.
					if (!mod.Access.Gallery.Contains(id)) { mod.LocalStatus(T("Photo en cours de synchronisation. Réessayer dans quelques secondes.")); return; }
					mod.Request("wallpaper", photo: id); Go("appearance");
				}
				else if (contactPicker)
				{
					// Contact photos also need the photo to be synced; the request names the
					// contact by the shared number.
					if (!mod.Access.Gallery.Contains(id)) { mod.LocalStatus(T("Photo en cours de synchronisation. Réessayer dans quelques secondes.")); return; }
					mod.Request("contactPhoto", number, photo: id); Go("contact");
				}
				else if (attach)
				{
					// Attaching needs the texture loaded, and the photo goes to whichever draft
					// attachDestination names.
					if (mod.Media.PictureFor(id) == null) { mod.LocalStatus(T("Attendre le chargement de la photo.")); return; }
					if (attachDestination == "windyCompose") windyPhoto = id; else attached = id;
					Go(attachDestination);
				}
				else { viewing = id; viewerBack = "gallery"; mod.Media.ViewPhoto(id); Go("viewer"); }
			});
		}
		// In attach and plain modes there is no back button of its own; only the home button
		// leaves.
		if (gallery.Count == 0) surface.Label(T("Ta Galerie est vide.\nPrends ta première photo dans Photo."), 0f, 40f, 510f, 140f, 27f, Muted);
		Pages(gallery.Count, 9);
		if (wallpaperPicker) surface.Button(T("Retour"), 0f, -410f, 360f, 45f, () => Go("appearance"), Navy);
		if (contactPicker) surface.Button(T("Retour au contact"), 0f, -410f, 360f, 45f, () => Go("contact"), Navy);
	}
	/// <summary>
	/// Social feed: without a handle it asks for one; otherwise it shows the single post at the
	/// server's current offset.
	/// </summary>
	private void DrawWindy()
	{
		Header("Windy", T("Pour vous   /   @") + mod.Windy.Handle);
		if (mod.Windy.Handle == "")
		{
			surface.Label(T("Rejoins la conversation"), 0f, 195f, 500f, 100f, 30f, Ink);
			// The handle is typed into windyName and sent with "windyJoin".
			surface.Button(windyName == "" ? T("Choisir un pseudo") : "@" + windyName, 0f, 60f, 520f, 75f, () => Edit("windyName", "windy"), Navy);
			surface.Button(T("Créer mon compte"), 0f, -65f, 520f, 75f, () => mod.Request("windyJoin", name: windyName), Blue);
			return;
		}
		surface.Button(T("Publier"), -180f, 272f, 165f, 50f, () => Go("windyCompose"), Blue);
		surface.Button(T("Lives • ") + mod.Live.Available.Count, 0f, 272f, 165f, 50f, () => Go("liveList"), new Color(0.84f, 0.12f, 0.31f));
		// Paging is done by the server: each request asks for one offset, and Offset and Total
		// come back in mod.Windy.
		surface.Button(T("Actualiser"), 180f, 272f, 165f, 50f, () => mod.Request("windySync", offset: mod.Windy.Offset), Navy);
		WindyPostView post = mod.Windy.Posts.FirstOrDefault();
		if (post != null)
		{
			surface.Panel(0f, -35f, 550f, 545f, Card);
			surface.Panel(-230f, 198f, 48f, 48f, Blue);
			surface.Label(post.Handle.Substring(0, 1).ToUpperInvariant(), -230f, 198f, 45f, 45f, 28f, Color.white);
			surface.Label("@" + post.Handle, -5f, 198f, 395f, 50f, 26f, Ink, true);
			// Posts with a photo get a shorter text (110 characters) to leave room for the
			// picture.
			surface.Label(Short(post.Text, post.Photo != "" ? 110 : 280), 0f, post.Photo != "" ? 120 : 40, 510f, post.Photo != "" ? 100 : 280, 25f, Ink, true);
			if (post.Photo != "") surface.PhotoTile(mod.Media.PictureFor(post.Photo), 0f, -90f, 420f, 315f, () => { windySelected = post; mod.Media.ViewPhoto(post.Photo); Go("windyRead"); });
			surface.Label(post.Utc.ToLocalTime().ToString("dd/MM  HH:mm"), 0f, -280f, 510f, 35f, 20f, Muted, true);
		}
		else surface.Label(T("Le fil est calme.\nPublie le premier message !"), 0f, 40f, 510f, 160f, 28f, Muted);
		surface.Button(T("Plus récent"), -140f, -365f, 250f, 55f, () => mod.Request("windySync", offset: Math.Max(0, mod.Windy.Offset - 1)), Navy);
		// Moves to an older post only while one exists below Total.
		surface.Button(T("Plus ancien"), 140f, -365f, 250f, 55f, () => { if (mod.Windy.Offset + 1 < mod.Windy.Total) mod.Request("windySync", offset: mod.Windy.Offset + 1); }, Navy);
	}
	/// <summary>
	/// Post form: text and an optional photo; a photo post goes through Media.SendWindyPhoto and a
	/// text post as a "windyPost" request.
	/// </summary>
	private void DrawWindyCompose()
	{
		Header(T("Nouvelle publication"), "@" + mod.Windy.Handle);
		surface.Panel(0f, 150f, 540f, 240f, Card);
		surface.Label(windyBody == "" ? T("Quoi de neuf ?") : Short(windyBody, 200), 0f, 150f, 500f, 200f, 26f, Ink, true);
		surface.Button(T("Écrire le texte"), 0f, -30f, 530f, 65f, () => Edit("windyBody", "windyCompose"), Navy);
		surface.Button(windyPhoto == "" ? T("Joindre une photo") : T("Changer la photo"), 0f, -125f, 530f, 65f, () => { attachDestination = "windyCompose"; Go("attach"); }, Navy);
		surface.Button(mod.Media.UploadBusy ? T("Envoi…") : T("Publier"), 0f, -235f, 530f, 75f, () => {
			// An empty post with no photo is refused and shown as a status line; WindyPosted
			// clears the draft once the post is accepted.
			try { if (windyBody.Trim() == "" && windyPhoto == "") throw new InvalidOperationException(T("Écrire un message ou joindre une photo.")); if (windyPhoto != "") mod.Media.SendWindyPhoto(windyPhoto, windyBody); else mod.Request("windyPost", text: windyBody); }
			catch (Exception exception) { mod.LocalStatus(exception.Message); }
		}, Blue);
		if (windyPhoto != "") surface.Button(T("Retirer la photo"), 0f, -345f, 350f, 50f, () => { windyPhoto = ""; Refresh(); }, Navy);
	}
	/// <summary>
	/// Full view of the post picked in the feed, with its photo; tapping the photo does nothing.
	/// </summary>
	private void DrawWindyRead()
	{
		if (windySelected == null) { Go("windy"); return; }
		Header("@" + windySelected.Handle, windySelected.Utc.ToLocalTime().ToString("dd/MM HH:mm"));
		surface.Label(windySelected.Text, 0f, windySelected.Photo != "" ? 195f : 95f, 520f, windySelected.Photo != "" ? 180f : 370f, 24f, Ink, true);
		if (windySelected.Photo != "")
		{
			surface.PhotoTile(mod.Media.PictureFor(windySelected.Photo), 0f, -115f, 400f, 300f, () => { });
		}
		surface.Button(T("Retour au fil"), 0f, -345f, 400f, 60f, () => Go("windy"), Navy);
	}
	/// <summary>
	/// Live list: own live or start button, then every available stream.
	/// </summary>
	private void DrawLiveList()
	{
		Header("Windy Live", T("Regarde, commente et partage le moment"));
		surface.Button(mod.IsCasting ? T("Ton live") : T("Passer en live"), 0f, 255f, 530f, 65f, () => Go(mod.IsCasting ? "live" : "liveSetup"), new Color(0.85f, 0.11f, 0.3f));
		for (int i = 0; i < mod.Live.Available.Count; i++)
		{
			WindyLiveSummary live = mod.Live.Available[i];
			// Tapping one's own live just opens it; any other live sends "liveJoin" with its id.
			surface.Button($"LIVE   @{live.Handle}\n{live.Viewers}{T(" spectateurs   •   ")}{live.Likes} likes", 0f, 140 - i * 125, 530f, 105f, () => { if (mod.Live.Casting && mod.Live.Active?.Id == live.Id) Go("live"); else mod.Request("liveJoin", call: live.Id); }, Navy);
		}
		if (mod.Live.Available.Count == 0) surface.Label(T("Aucun live en cours"), 0f, 65f, 500f, 100f, 30f, Muted);
	}
	/// <summary>
	/// Camera preview and start button for a new live stream.
	/// </summary>
	private void DrawLiveSetup()
	{
		// While already casting, the live page is shown instead.
		if (mod.IsCasting) { DrawLive(); return; }
		Header(T("Ton live"), T("La caméra et le micro sont diffusés sur Windy"));
		surface.Picture(mod.Media.Camera.Preview, 0f, 95f, 440f, 330f, false);
		surface.Button(mod.Media.FrontCamera ? T("Caméra avant") : T("Caméra arrière"), 0f, -140f, 520f, 65f, () => { mod.Media.FrontCamera = !mod.Media.FrontCamera; Refresh(); }, Navy);
		// The front or back camera choice goes in the video argument.
		surface.Button(T("Commencer le live"), 0f, -245f, 520f, 75f, () => mod.Request("liveStart", enabled: mod.Media.FrontCamera), new Color(0.85f, 0.11f, 0.3f));
		surface.Label(T("Tu peux poser le téléphone pendant le live."), 0f, -350f, 510f, 70f, 22f, Muted);
	}
	/// <summary>
	/// Live view: own camera when casting, the remote stream when watching, the last three
	/// comments, and controls for the role.
	/// </summary>
	private void DrawLive()
	{
		WindyLiveSummary live = mod.Live.Active; if (live == null) { Go("liveList"); return; }
		surface.Label("LIVE   @" + live.Handle, 0f, 385f, 520f, 60f, 32f, new Color(0.85f, 0.11f, 0.3f), true);
		surface.Label(live.Viewers + T(" spectateurs   •   ") + live.Likes + " likes", 0f, 330f, 520f, 40f, 23f, Muted, true);
		// The cast cannot be shown until the camera stream exists; a null stream shows the
		// connecting text instead.
		Texture stream = mod.Live.Casting ? mod.Media.Camera.Live : mod.Media.RemoteLive;
		surface.Panel(0f, 105f, 530f, 400f, Navy);
		surface.Picture(stream, 0f, 105f, 520f, 390f, false);
		if (stream == null) surface.Label(T("Connexion au direct…"), 0f, 105f, 490f, 90f, 28f, Color.white);
		WindyLiveComment[] comments = mod.Live.Comments.TakeLast(3).ToArray();
		for (int i = 0; i < comments.Length; i++) surface.Label("@" + comments[i].Handle + "   " + Short(comments[i].Text, 75), 0f, -140 - i * 63, 525f, 58f, 21f, Ink, true);
		if (mod.Live.Casting)
		{
			surface.Button(live.Front ? T("Caméra arrière") : T("Caméra avant"), -140f, -355f, 260f, 65f, () => mod.Request("liveCamera", call: live.Id, enabled: !live.Front), Blue);
			surface.Button(T("Terminer"), 140f, -355f, 250f, 65f, () => mod.Request("liveStop", call: live.Id), new Color(.85f,.11f,.3f));
		}
		else
		{
			surface.Button(mod.Live.Liked ? T("Aimé") : T("J’aime"), -185f, -355f, 160f, 65f, () => mod.Request("liveLike", call: live.Id), new Color(.85f,.11f,.3f));
			// Comments are typed on the keyboard, which returns to the liveComment page to send
			// them.
			surface.Button(T("Commenter"), 0f, -355f, 190f, 65f, () => { liveText = ""; Edit("liveText", "liveComment"); }, Blue);
			surface.Button(T("Quitter"), 190f, -355f, 150f, 65f, () => mod.Request("liveLeave", call: live.Id), Navy);
		}
	}
	/// <summary>
	/// Preview of the typed comment with send and edit buttons.
	/// </summary>
	private void DrawLiveComment()
	{
		surface.Text(liveText, 145f, 240f, 28f);
		// Sends only while a live is active; the text is cleared and the live page reopened either
		// way.
		Row(T("Envoyer le commentaire"), -60f, () => { if (mod.Live.Active != null) mod.Request("liveComment", text: liveText, call: mod.Live.Active.Id); liveText = ""; Go("live"); });
		Row(T("Modifier"), -175f, () => Edit("liveText", "liveComment"));
	}
	/// <summary>
	/// Voice notes come first, then photos with their optional text, then plain text.
	/// </summary>
	private string MessagePreview(PhoneSms message) => message.Voice != "" ? T("Message vocal") + " • " + message.VoiceSeconds + " s" : message.Photo != "" ? T("Photo") + (message.Text != "" ? " • " + message.Text : "") : message.Text;
	/// <summary>
	/// Conversation list: one row per other party, five per page, each with its latest message.
	/// </summary>
	private void DrawInbox()
	{
		Header("Messages", T("Tes conversations"));
		surface.Button(T("Nouveau message"), 0, 275f, 530f, 55f, () => { attached = body = number = ""; Go("compose"); }, Blue);
		PhoneView view = mod.ScreenProfile;
		// The other party of a message is its To when this phone sent it, otherwise its From.
		string[] people = view.Messages.OrderByDescending(m => m.Utc).Select(m => m.From == view.Number ? m.To : m.From).Distinct().ToArray();
		string[] shown = people.Skip(offset).Take(5).ToArray();
		for (int i = 0; i < shown.Length; i++)
		{
			string person = shown[i];
			PhoneContact contact = view.Contacts.FirstOrDefault(c => c.Number == person);
			PhoneSms last = view.Messages.Where(m => m.From == person || m.To == person).OrderByDescending(m => m.Utc).First();
			// Unread only counts incoming messages.
			bool unread = view.Messages.Any(m => m.From == person && !m.Read);
			float y = 185 - i * 98f;
			// Opening a conversation also sends a "read" request for that number.
			surface.Button("", 0f, y, 540f, 90f, () => { number = person; Go("thread"); mod.Request("read", number); }, Card);
			ContactAvatar(contact, contact?.Name ?? person, -218f, y, 62f, Color.white);
			surface.Label((unread ? "● " : "") + (contact?.Name ?? PhoneService.Display(person)), 10f, y + 22f, 350f, 34f, 24f, unread ? Blue : Ink, true);
			surface.Label(Short(MessagePreview(last), 42), 10f, y - 16f, 350f, 37f, 19f, Muted, true);
			surface.Label(last.Utc.ToLocalTime().ToString("HH:mm"), 225f, y + 24f, 80f, 30f, 16f, Muted);
		}
		if (shown.Length == 0) surface.Label(T("Aucun message"), 0f, 70f, 510f, 100f, 28f, Muted);
		Pages(people.Length, 5);
	}
	/// <summary>
	/// Two messages per page, newest page first; inside a page the older message is drawn above the
	/// newer one.
	/// </summary>
	private void DrawThread()
	{
		PhoneContact contact = SelectedContact;
		Header(contact?.Name ?? PhoneService.Display(number), T("Conversation"));
		PhoneSms[] history = mod.ScreenProfile.Messages.Where(m => m.From == number || m.To == number)
			.OrderByDescending(m => m.Utc).ToArray();
		// With offset 0 and messages ordered newest first as A, B, C, the page holds A and B and
		// draws B then A.
		PhoneSms[] bubbles = history.Skip(offset).Take(2).Reverse().ToArray();
		for (int i = 0; i < bubbles.Length; i++)
		{
			var message = bubbles[i];
			bool sent = message.From == mod.ScreenProfile.Number;
			// Sent messages shift right in blue, received ones shift left on the card colour.
			float x = sent ? 35 : -35, y = 160 - i * 230;
			Color color = sent ? Blue : Card, ink = sent ? Color.white : Ink;
			surface.Panel(x, y, 475f, 210f, color);
			if (message.Photo != "")
			{
				surface.PhotoTile(mod.Media.PictureFor(message.Photo), x, y + 22f, 220f, 125f, () => { viewing = message.Photo; viewerBack = "thread"; mod.Media.ViewPhoto(message.Photo); Go("viewer"); });
				if (message.Text != "") surface.Label(Short(message.Text, 100), x, y - 62f, 435f, 52f, 19f, ink, true);
			}
			else if (message.Voice != "")
			{
				string id = message.Voice;
				surface.Button((mod.Notes.DownloadingId == id ? T("Chargement…") : mod.Notes.PlayingId == id ? T("Arrêter") : T("Écouter")) + "  •  " + T("Vocal") + "  •  " + message.VoiceSeconds + " s", x, y + 5f, 410f, 70f, () => {
					// One button plays, stops playing, or cancels a download, depending on the
					// note's state.
					try { if (mod.Notes.PlayingId == id || mod.Notes.DownloadingId == id) mod.Notes.StopPlayback(); else mod.Notes.Listen(id); Refresh(); }
					catch (Exception exception) { mod.LocalStatus(S(exception.Message)); }
				}, sent ? Navy : Blue);
				DrawVoiceBars(x, y - 58f, ink);
			}
			else
			{
				// Text messages open a full view, since the bubble cuts them at 150 characters.
				surface.Button("", x, y + 12f, 435f, 155f, () => { selectedMessage = message; Go("messageDetail"); }, color);
				surface.Label(Short(message.Text, 150), x, y + 12f, 425f, 145f, 23f, ink, true);
			}
			// Sent messages also show whether they were read.
			surface.Label(message.Utc.ToLocalTime().ToString("HH:mm") + (sent ? "  •  " + T(message.Read ? "Lu" : "Envoyé") : ""), x, y - 87f, 425f, 28f, 15f, ink, true);
		}
		if (bubbles.Length == 0) surface.Label(T("Commence la conversation"), 0f, 100f, 510f, 100f, 27f, Muted);
		surface.Button(T("Écrire"), -140f, -270f, 250f, 65f, () => { attached = body = ""; Go("compose"); }, Blue);
		surface.Button(T("Vocal"), 140f, -270f, 250f, 65f, () => Go("voiceRecord"), Navy);
		Pages(history.Length, 2);
		surface.Button(T("Messages"), 0f, -355f, 180f, 55f, () => Go("inbox"), Navy);
	}
	/// <summary>
	/// Full text of the message tapped in the thread; with none selected it goes back to the
	/// thread.
	/// </summary>
	private void DrawMessageDetail()
	{
		if (selectedMessage == null) { Go("thread"); return; }
		Header(T("Message"), SelectedContact?.Name ?? PhoneService.Display(number));
		surface.Panel(0f, 55f, 540f, 460f, Card);
		surface.Label(selectedMessage.Text, 0f, 55f, 500f, 425f, 23f, Ink, true);
		surface.Button(T("Retour"), 0f, -300f, 380f, 60f, () => Go("thread"), Navy);
	}
	/// <summary>
	/// Fixed bar heights drawn as a waveform; they do not follow the recording.
	/// </summary>
	private void DrawVoiceBars(float x, float y, Color color)
	{
		int[] levels = { 8, 17, 26, 13, 31, 22, 9, 27, 18, 12, 22, 30, 13, 8 };
		for (int i = 0; i < levels.Length; i++)
			surface.Panel(x + (i - (levels.Length - 1) * 0.5f) * 19f, y, 7f, levels[i], color);
	}
	/// <summary>
	/// Voice note recorder: record, stop, listen back and send to the shared number, with up to 15
	/// seconds shown.
	/// </summary>
	private void DrawVoiceRecorder()
	{
		Header(T("Message vocal"), SelectedContact?.Name ?? PhoneService.Display(number));
		surface.Panel(0f, 135f, 530f, 200f, Card);
		surface.Label(mod.Notes.Recording ? T("Enregistrement…") : mod.Notes.Draft ? T("Vocal prêt") : T("Enregistre ta voix"), 0f, 195f, 490f, 65f, 30f, Ink);
		// Elapsed time is shown against the fixed 00:15 label.
		surface.Label($"{TimeSpan.FromSeconds(mod.Notes.Elapsed):mm\\:ss} / 00:15", 0f, 100f, 490f, 65f, 40f, mod.Notes.Recording ? ContactRed : Ink);
		if (mod.Notes.Recording)
		{
			surface.Label(T("Niveau micro") + " : " + (int)(mod.Notes.InputLevel * 100f) + " %", 0f, 25f, 490f, 32f, 20f, Muted);
			surface.Label(T(mod.Notes.MicrophoneStatus), 0, -100f, 510f, 30f, 18f, Muted);
		}
		if (mod.Notes.Recording) surface.Button(T("Arrêter"), 0f, -40f, 530f, 75f, () => NoteAction(() => mod.Notes.Stop()), ContactRed);
		else surface.Button(mod.Notes.Draft ? T("Réenregistrer") : T("Enregistrer"), 0f, -40f, 530f, 75f, () => NoteAction(() => mod.Notes.Start()), ContactRed);
		if (mod.Notes.Draft)
		{
			surface.Button(T("Réécouter"), -140f, -155f, 250f, 70f, () => NoteAction(() => mod.Notes.Preview()), Navy);
			// The note is sent to the number of the open conversation.
			surface.Button(mod.Notes.Sending ? T("Envoi…") : T("Envoyer"), 140f, -155f, 250f, 70f, () => NoteAction(() => mod.Notes.Send(number)), Blue);
		}
		surface.Label(T("Micro Fusion • 15 secondes maximum"), 0, -265f, 510f, 50f, 20f, Muted);
		// Cancel throws the draft away before going back to the thread.
		surface.Button(T("Annuler"), 0f, -350f, 380f, 60f, () => { mod.Notes.Clear(); Go("thread"); }, Navy);
	}
	/// <summary>
	/// Runs a recorder action and redraws, or shows its error translated with S.
	/// </summary>
	private void NoteAction(Action action)
	{
		try { action(); Refresh(); }
		catch (Exception exception) { mod.LocalStatus(S(exception.Message)); }
	}
	/// <summary>
	/// Settings: tones, ring volume, camera rates, language, PIN change, lock and appearance.
	/// </summary>
	private void DrawSettings()
	{
		Header(T("Réglages"), "WindyPhone");
		// Sets callTone before opening the shared tones page, so the page edits the right list.
		surface.Button(T("Appels : ") + T(PhoneSounds.CallNames[mod.Sounds.Preferences.CallTone]), 0f, 235f, 530f, 65f, () => { callTone = true; Go("tones"); }, Navy);
		surface.Button(T("Messages : ") + T(PhoneSounds.MessageNames[mod.Sounds.Preferences.MessageTone]), 0f, 150f, 530f, 65f, () => { callTone = false; Go("tones"); }, Navy);
		surface.Label(T("Volume des sonneries : ") + Math.Round(mod.Sounds.Preferences.RingVolume * 100f) + " %", 0f, 75f, 530f, 45f, 24f, Ink);
		surface.Button("− 10 %", -140f, 10f, 250f, 55f, () => Volume(-0.1f), Blue);
		surface.Button("+ 10 %", 140f, 10f, 250f, 55f, () => Volume(0.1f), Blue);
		surface.Button(T("Fluidité caméra / visio"), 0f, -75f, 530f, 65f, () => Go("cameraSettings"), Navy);
		surface.Button(T("Langue") + " : " + (mod.Sounds.Preferences.Language == "en" ? "English" : "Français"), 0f, -165f, 530f, 65f, () => Go("language"), Blue);
		// Clears any PIN state so PIN change starts at its first entry.
		surface.Button(T("Changer le code"), -140f, -275f, 250f, 70f, () => { pinError = pinFirst = pin = ""; pinConfirm = false; Go("pinChange"); }, Navy);
		surface.Button(T("Verrouiller"), 140f, -275f, 250f, 70f, () => mod.LockPhone(), Navy);
		surface.Button(T("Apparence"), 0f, -355f, 530f, 55f, () => Go("appearance"), Blue);
	}
	/// <summary>
	/// Language choice between French and English.
	/// </summary>
	private void DrawLanguage()
	{
		Header(T("Langue"), "WindyPhone   •   Français / English");
		surface.Button((mod.Sounds.Preferences.Language == "fr" ? "✓  " : "") + "Français", 0f, 190f, 530f, 90f, () => Language("fr"), Blue);
		surface.Button((mod.Sounds.Preferences.Language == "en" ? "✓  " : "") + "English", 0f, 60f, 530f, 90f, () => Language("en"), Navy);
		surface.Button(T("Retour"), 0f, -200f, 400f, 65f, () => Go("settings"), Navy);
	}
	/// <summary>
	/// Saves the language; every later T and S call uses it.
	/// </summary>
	private void Language(string language)
	{
		try { mod.Sounds.SetLanguage(language); Refresh(); }
		catch (Exception exception) { mod.LocalStatus(exception.Message); }
	}
	/// <summary>
	/// Only the owner can change the screen PIN; anyone else gets a notice and no keypad.
	/// </summary>
	private void DrawPinChange()
	{
		// ScreenOwner is compared with the local player's id to tell the owner from someone
		// holding the phone.
		if (mod.ScreenOwner != PlayerIDManager.LocalPlatformID) { surface.Text(T("Le code est réservé au propriétaire."), 100f, 150f, 30f); return; }
		surface.Text(pinConfirm ? T("Confirme le nouveau code") : T("Nouveau code à quatre chiffres"), 300f, 75f, 29f);
		PinKeys(() => SubmitPin(true));
	}
	/// <summary>
	/// Lock screen: clock, date and PIN pad, or a notice when a non-owner holds a phone that has no
	/// PIN yet.
	/// </summary>
	private void DrawLock()
	{
		surface.Text(clock, 385f, 110f, 75f);
		surface.Text(PhoneLanguage.Date(mod.Sounds.Preferences.Language, DateTime.Now), 310f, 50f, 24f);
		bool owner = mod.ScreenOwner == PlayerIDManager.LocalPlatformID;
		bool setup = !mod.ScreenPinSet;
		// With no PIN set, only the owner may create one.
		if (setup && !owner) { surface.Text(T("Téléphone verrouillé\nLe propriétaire doit créer son code."), 70f, 200f, 30f); return; }
		surface.Text(setup ? (pinConfirm ? T("Confirme ton code") : T("Crée ton code à quatre chiffres")) : T("Saisis le code du téléphone"), 265f, 65f, 27f);
		PinKeys(() => SubmitPin(setup));
		// Counts only notifications for the owner of the phone on screen.
		int count = notifications.Count(n => n.Owner == mod.ScreenOwner);
		if (count > 0)
			surface.Text($"{count}{T(" notification(s)")}", -475f, 35f, 19f);
	}
}
