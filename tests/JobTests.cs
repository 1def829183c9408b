using BravoLia.Telephone.Example;
using Xunit;

namespace BravoLia.Telephone.Tests;

public class JobTests
{
    [Fact]
    public void JoiningPlayerGetsNumberAndUnlocksWithNewPin()
    {
        using var lobby = new PhoneLobby();
        lobby.Join("Hote"); var guest = lobby.Join("Invite");
        Assert.True(lobby.Until(() => guest.Number != "" && lobby.Buttons(guest).Contains("Valider"), 20));
        Assert.Matches("^06[0-9]{8}$", guest.Number);
        // The first code entered sets the PIN; entering it again unlocks the phone.
        for (int round = 0; round < 2; round++)
        {
            foreach (var key in new[] { "1", "2", "3", "4", "Valider" }) { Assert.True(lobby.Press(guest, key)); lobby.Run(0.3f); }
            lobby.Run(1);
        }
        Assert.Contains("Accueil", lobby.Buttons(guest));
        Assert.Contains("Contacts", lobby.Buttons(guest));
    }
}
