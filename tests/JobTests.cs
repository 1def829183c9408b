using BravoLia.Telephone.Example;
using Xunit;

namespace BravoLia.Telephone.Tests;

public class JobTests
{
    private static void Tap(PhoneLobby lobby, PhonePlayer p, string label) { Assert.True(lobby.Press(p, label), label + " not in " + string.Join("|", lobby.Buttons(p))); lobby.Run(0.3f); }
    private static void Type(PhoneLobby lobby, PhonePlayer p, string text) { foreach (char c in text) Tap(lobby, p, c.ToString()); Tap(lobby, p, "Terminé"); }
    private static void Pin(PhoneLobby lobby, PhonePlayer p, string pin) { foreach (char c in pin) Tap(lobby, p, c.ToString()); Tap(lobby, p, "Valider"); lobby.Run(1); }

    /// <summary>Host and guest joined, each phone in hand, PIN 1234 set and unlocked, on the home screen.</summary>
    private static (PhoneLobby lobby, PhonePlayer host, PhonePlayer guest) Lobby()
    {
        var lobby = new PhoneLobby();
        var host = lobby.Join("Hote"); var guest = lobby.Join("Invite");
        foreach (var p in new[] { host, guest })
        {
            Assert.True(lobby.Until(() => p.Number != "" && lobby.Buttons(p).Contains("Valider"), 20));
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
        Assert.Matches("^06[0-9]{8}$", guest.Number);
        Assert.NotEqual(host.Number, guest.Number);
    }

    [Fact]
    public void ContactIsAddedRenamedAndDeleted()
    {
        var (lobby, host, guest) = Lobby();
        using var _ = lobby;
        Tap(lobby, guest, "Contacts"); Tap(lobby, guest, "+ Ajouter");
        Tap(lobby, guest, "Saisir le nom"); Type(lobby, guest, "ami");
        Tap(lobby, guest, "Saisir le numéro"); Type(lobby, guest, host.Number);
        Tap(lobby, guest, "Enregistrer");
        Assert.Equal("ami", Assert.Single(guest.Mod.View.Contacts, c => c.Number == host.Number).Name);
        Tap(lobby, guest, "Modifier le contact"); Tap(lobby, guest, "ami"); Type(lobby, guest, "s");
        Tap(lobby, guest, "Enregistrer");
        Assert.Equal("amis", Assert.Single(guest.Mod.View.Contacts).Name);
        Tap(lobby, guest, "Supprimer le contact"); Tap(lobby, guest, "Supprimer");
        Assert.Empty(guest.Mod.View.Contacts);
    }
}
