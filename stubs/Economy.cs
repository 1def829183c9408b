// Stand-in for the economy mod (LabRP.Economy): the host's ledger of player balances. A transfer
// moves money only when the payer has it; names come from the lobby.
using LabFusion.Network;
using LabFusion.Player;

namespace LabRP.Economy
{
    public static class ServerEconomy
    {
        private static readonly Dictionary<ulong, long> balances = [];
        public static bool IsHosting => NetworkInfo.IsHost;
        public static long GetBalance(ulong platformId) => balances.TryGetValue(platformId, out long b) ? b : 0;
        /// <summary>What the economy's own jobs (wages, shops) do: credit a player.</summary>
        public static void Credit(ulong platformId, long amount) => balances[platformId] = GetBalance(platformId) + amount;

        public static bool TryTransfer(byte fromSmallId, ulong toPlatformId, long amount)
        {
            PlayerID from = PlayerIDManager.GetPlayerID(fromSmallId);
            if (!IsHosting || from == null || amount <= 0 || from.PlatformID == toPlatformId || GetBalance(from.PlatformID) < amount) return false;
            balances[from.PlatformID] -= amount;
            Credit(toPlatformId, amount);
            Saved = false;
            return true;
        }

        /// <summary>False while a transfer is not yet saved.</summary>
        public static bool Saved { get; private set; } = true;
        public static void SaveIfHosting() { if (IsHosting) Saved = true; }
        public static string ResolveName(PlayerID id) => Stubs.Lobby.Members.FirstOrDefault(m => m.PlayerID == id)?.Name;
    }
}
