// The example start: a host and one more player in one process, each with its own PhoneMod and
// UserData folder (under the folder given as the first argument, or a temporary one). It runs
// their frames until both phones are spawned, held and numbered, prints the mod's log and each
// player's status and number as they change, then shuts down.
using BravoLia.Telephone.Example;

using var lobby = new PhoneLobby(args.Length > 0 ? args[0] : null);
var host = lobby.Join("Hote");
var guest = lobby.Join("Invite");
var seen = new Dictionary<PhonePlayer, string>();
void Print()
{
    foreach (var p in lobby.Players)
    {
        string line = $"{p.Name}: numéro {BravoLia.Telephone.PhoneService.Display(p.Number)}, état {p.Status}";
        if (!seen.TryGetValue(p, out var last) || last != line) Console.WriteLine(seen[p] = line);
    }
}
for (int frame = 0; frame < 400 && !(host.Number != "" && guest.Number != "" && lobby.Buttons(host).Count > 0 && lobby.Buttons(guest).Count > 0); frame++) { lobby.Frame(); Print(); }
lobby.Run(1); Print();
Console.WriteLine($"UserData : {lobby.Folder}");
