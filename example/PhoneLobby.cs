/*
 * Does the part of the mod loader and of the game for the example and the tests: a Fusion lobby
 * in one process whose players each have their own PhoneMod, UserData folder and frames. Each
 * frame advances the clock, runs every player's received messages, OnUpdate and coroutines, and
 * puts each player's phone in their right hand once the mod has spawned it. Buttons drawn on a
 * phone screen and BoneMenu items are pressed by their labels, as a player would.
 */
using System.Reflection;
using BoneLib.BoneMenu;
using Il2CppTMPro;
using LabFusion.Entities;
using MelonLoader;
using MelonLoader.Utils;
using Stubs;
using UnityEngine;

namespace BravoLia.Telephone.Example;

public sealed class PhonePlayer
{
    public string Name = "";
    public Seat Seat;
    public Lobby.Member Member;
    public PhoneMod Mod;
    public string UserData = "";
    /// <summary>The player's hand holds its phone while this is true.</summary>
    public bool Holding = true;
    /// <summary>Another player whose phone this player's hand holds instead, when set.</summary>
    public PhonePlayer Picked;
    public ulong Id => Member.PlayerID.PlatformID;
    public string Number => Mod.View.Number;
    public string Status => Mod.Status;
    internal readonly Dictionary<FieldInfo, object> statics = new();
}

public sealed class PhoneLobby : IDisposable
{
    public const string Barcode = "BravoLia.Telephone.Spawnable.Phone";
    private static readonly FieldInfo[] PlayerStatics = typeof(PhoneShutter).GetFields(BindingFlags.Static | BindingFlags.NonPublic);
    private static readonly PropertyInfo InstanceProperty = typeof(PhoneMod).GetProperty(nameof(PhoneMod.Instance));
    public readonly List<PhonePlayer> Players = new();
    public readonly string Folder;
    public PhonePlayer Host => Players[0];

    public PhoneLobby(string folder = null)
    {
        Folder = folder ?? Path.Combine(Path.GetTempPath(), "telephone-" + Guid.NewGuid().ToString("N"));
        Lobby.Reset();
        Il2CppSLZ.Marrow.Warehouse.AssetWarehouse.Instance.AddCrate(Barcode);
        // Each player's own statics of the mod are kept with its seat and swapped in when it runs.
        Seat.Entering = (left, entered) =>
        {
            var from = Players.FirstOrDefault(p => p.Seat == left); var to = Players.FirstOrDefault(p => p.Seat == entered);
            if (from != null) foreach (var f in PlayerStatics) from.statics[f] = f.GetValue(null);
            foreach (var f in PlayerStatics) f.SetValue(null, to != null && to.statics.TryGetValue(f, out var v) ? v : f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
            InstanceProperty.SetValue(null, to?.Mod);
        };
    }

    /// <summary>A player joins: the first one hosts. The loader creates the mod and initialises it.</summary>
    public PhonePlayer Join(string name)
    {
        var player = new PhonePlayer { Name = name, Seat = new Seat(name), UserData = Path.Combine(Folder, name) };
        Players.Add(player);
        player.Member = Lobby.Join(player.Seat, (ulong)(76561190000000000 + Players.Count), name);
        player.Seat.Run(() => { MelonEnvironment.UserDataDirectory = player.UserData; player.Mod = new PhoneMod(); player.Mod.OnInitializeMelon(); });
        return player;
    }

    /// <summary>
    /// The game's voice chat: one frame of the player's voice, in A-law bytes then Deflate, sent to
    /// every other player's speaker.
    /// </summary>
    public void Speak(PhonePlayer p, short[] pcm)
    {
        byte[] alaw = pcm.Select(s => (byte)Enumerable.Range(0, 256).MinBy(b => Math.Abs(ALawLevels[b] - s))).ToArray();
        p.Seat.Run(() => LabFusion.Senders.PlayerSender.SendPlayerVoiceChat(Deflate(alaw)));
    }

    /// <summary>The sample each A-law byte stands for, as the voice codec decodes it.</summary>
    private static readonly short[] ALawLevels = Enumerable.Range(0, 256).Select(b => LabFusion.Voice.VoiceConverter.Decode(Deflate(new[] { (byte)b }))[0]).ToArray();

    private static byte[] Deflate(byte[] bytes)
    {
        using var packed = new MemoryStream();
        using (var deflate = new System.IO.Compression.DeflateStream(packed, System.IO.Compression.CompressionMode.Compress)) deflate.Write(bytes);
        return packed.ToArray();
    }

    /// <summary>One frame of every player, with the clock advanced by seconds first.</summary>
    public void Frame(float seconds = 0.05f)
    {
        Time.Advance(seconds);
        foreach (var p in Players)
        {
            p.Seat.Drain();
            p.Seat.Run(() => { p.Mod.OnUpdate(); MelonCoroutines.Process(); Hold(p); });
        }
    }

    public void Run(float seconds, float step = 0.05f) { for (float t = 0; t < seconds; t += step) Frame(step); }

    /// <summary>Runs frames until the condition holds; false when it still doesn't after the given seconds.</summary>
    public bool Until(Func<bool> condition, float seconds = 10f, float step = 0.05f)
    {
        for (float t = 0; t < seconds; t += step) { if (condition()) return true; Frame(step); }
        return condition();
    }

    /// <summary>The phone object the host spawned for this player, as every player resolves it.</summary>
    public GameObject Phone(PhonePlayer p)
    {
        ushort? id = Host.Mod.View.Devices.FirstOrDefault(d => d.Owner == p.Id)?.Device;
        return id == null ? null : NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(id.Value)?.GetExtender<IMarrowEntityExtender>()?.MarrowEntity?.gameObject;
    }

    private void Hold(PhonePlayer p)
    {
        GameObject phone = p.Picked != null ? Phone(p.Picked) : p.Holding ? Phone(p) : null;
        if (p.Member.RightHand.m_CurrentAttachedGO != phone) p.Member.RightHand.m_CurrentAttachedGO = phone;
    }

    /// <summary>Labels of the buttons currently drawn on the player's phone screen.</summary>
    public List<string> Buttons(PhonePlayer p) => Labels(p).Select(b => b.label).ToList();

    /// <summary>Presses the first drawn button whose label contains text; false when there is none.</summary>
    public bool Press(PhonePlayer p, string text)
    {
        var labels = Labels(p);
        var match = labels.FirstOrDefault(b => b.label == text);
        if (match.button == null) match = labels.FirstOrDefault(b => b.label.Contains(text));
        if (match.button == null) return false;
        p.Seat.Run(() => match.button.onClick.Invoke());
        return true;
    }

    private List<(string label, UnityEngine.UI.Button button)> Labels(PhonePlayer p)
    {
        var found = new List<(string, UnityEngine.UI.Button)>();
        GameObject phone = Phone(p.Picked ?? p);
        if (phone != null) Walk(phone.transform, null, found);
        return found;
    }

    private static void Walk(Transform t, UnityEngine.UI.Button button, List<(string, UnityEngine.UI.Button)> found)
    {
        if (t == null || !t.gameObject.activeInHierarchy) return;
        button = t.gameObject.GetComponent<UnityEngine.UI.Button>() ?? button;
        var text = t.gameObject.GetComponent<TextMeshProUGUI>();
        if (text != null && button != null && !string.IsNullOrEmpty(text.text)) found.Add((text.text, button));
        // A drawn photo has no caption: it is pressed by the label "[photo]".
        if (button != null && t.gameObject.GetComponent<UnityEngine.UI.RawImage>()?.texture != null) found.Add(("[photo]", button));
        // A tile is a button without text followed by its caption or picture, so either presses that button.
        UnityEngine.UI.Button tile = null;
        for (int i = 0; i < t.childCount; i++)
        {
            var child = t.GetChild(i);
            var own = child.gameObject.GetComponent<UnityEngine.UI.Button>();
            if (own != null) tile = child.gameObject.GetComponentsInChildren<TextMeshProUGUI>().Any(x => !string.IsNullOrEmpty(x.text)) ? null : own;
            Walk(child, own == null && button == null ? tile : button, found);
        }
    }

    /// <summary>Presses a BoneMenu item of the player's menu by its name.</summary>
    public bool Menu(PhonePlayer p, string name)
    {
        FunctionElement item = null;
        p.Seat.Run(() => item = Find(Page.Root, name, new HashSet<Page>()));
        if (item == null) return false;
        p.Seat.Run(item.Invoke);
        return true;
    }

    private static FunctionElement Find(Page page, string name, HashSet<Page> seen)
    {
        if (page == null || !seen.Add(page)) return null;
        foreach (var e in page.Elements)
        {
            if (e is FunctionElement f && f.ElementName == name) return f;
            if (e is PageLinkElement link && Find(link.LinkedPage, name, seen) is { } inner) return inner;
        }
        return null;
    }

    /// <summary>The loader's end: every mod is deinitialised.</summary>
    public void Dispose()
    {
        foreach (var p in Players) p.Seat.Run(() => p.Mod.OnDeinitializeMelon());
        Seat.Entering = null;
    }
}
