/*
 * Tracks on the host which actor has unlocked which device, and until when. Unlock checks a code
 * through a verifier that the caller supplies, counts failures per actor and owner, and on success
 * replaces other leases on that device with a fresh random token. Valid and Renew check that token
 * against holding and expiry, and Renew extends it. Expire and Lock drop leases. PhoneAccessView
 * carries the fields exposed to another character, including that token.
 */
namespace BravoLia.Telephone;

/// <summary>Restrictive read view for another character.</summary>
public sealed class PhoneAccessView
{
    public int Protocol { get; set; } = 16;
    public ulong Player { get; set; }
    public ulong Owner { get; set; }
    public ushort Device { get; set; }
    public string Session { get; set; } = "";
    /// <summary>Whether the device has a PIN.</summary>
    public bool PinSet { get; set; }
    public string Wallpaper { get; set; } = "";
    public bool BankPinSet { get; set; }
    public bool BankUnlocked { get; set; }
    public PhoneView? Profile { get; set; }
    /// <summary>Short-lived unlock proof.</summary>
    public string Token { get; set; } = "";
    public string Notice { get; set; } = "";
    public System.Collections.Generic.List<string> Deleted { get; set; } = new();
    public System.Collections.Generic.List<string> Gallery { get; set; } = new();
    public long Revision { get; set; }
    public int Epoch { get; set; }
    public WindyView? Windy { get; set; }
}

/// <summary>Host-local, expiring proof that one actor is holding one device PIN.</summary>
public sealed class PhoneAccess
{
    /// <summary>Host-local unlock proof for one device.</summary>
    public sealed class Lease
    {
        public ulong Owner;
        public ushort Device;
        public string? Token;
        /// <summary>
        /// Absolute expiry on the same clock as the now arguments.
        /// </summary>
        public double Until;
        public bool BankAuthorized;
    }

    private readonly System.Collections.Generic.Dictionary<ulong, Lease> leases = new();
    /// <summary>
    /// Keyed by actor and owner, so a lockout on one owner does not block the same actor elsewhere.
    /// The value is the failure count and the time the cooldown ends.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<(ulong actor, ulong owner), (int count, double until)> failures = new();

    /// <summary>Get the lease for one local actor, if any.</summary>
    public Lease? Get(ulong actor) => leases.TryGetValue(actor, out var lease) ? lease : null;

    /// <summary>Delete every local lease and failed-PIN cooldown.</summary>
    public void Clear()
    {
        leases.Clear();
        failures.Clear();
    }

    public void Lock(ulong actor) => leases.Remove(actor);
    /// <summary>Unlock after verifying the PIN, with a cooldown after five failures.</summary>
    public string Unlock(ulong actor, ulong owner, ushort device, string pin,
                         bool held, Func<string, bool> verify, double now)
    {
        if (!held) throw new InvalidOperationException("Tenir ce téléphone pour le déverrouiller.");
        var key = (actor, owner);
        // A missing key leaves attempt at (0, 0), so a first try passes the cooldown check.
        failures.TryGetValue(key, out var attempt);
        if (now < attempt.until)
            throw new InvalidOperationException("Trop de tentatives. Attendre trente secondes.");
        if (!verify(pin))
        {
            attempt.count++;
            // Example: a fifth wrong code at now=100 resets the count to 0 and blocks until 130,
            // and after that another five failures are needed.
            if (attempt.count >= 5) { attempt = (0, now + 30); }
            failures[key] = attempt;
            throw new InvalidOperationException("Code incorrect.");
        }
        failures.Remove(key);
        // Drops every lease whose Device matches, whatever its owner or actor, so only the new
        // actor holds this device.
        foreach (var stale in leases.Where(p => p.Value.Device == device).Select(p => p.Key).ToArray())
            leases.Remove(stale);
        var token = Guid.NewGuid().ToString("N");
        // Assigning by actor replaces any lease the actor held on another device, so each actor
        // has at most one lease.
        leases[actor] = new Lease
        {
            Owner = owner,
            Device = device,
            Token = token,
            Until = now + 8
        };
        return token;
    }

    /// <summary>
    /// An expired lease fails here but is not removed. Renew or Expire removes it.
    /// </summary>
    public bool Valid(ulong actor, ulong owner, ushort device, string token,
                      bool held, double now)
        => held && leases.TryGetValue(actor, out var lease)
        && lease.Owner == owner && lease.Device == device
        && lease.Token == token && now < lease.Until;

    public bool Renew(ulong actor, ulong owner, ushort device, string token,
                      bool held, double now)
    {
        // Any mismatch also drops the actor's lease, so a wrong or stale token forces a new
        // unlock.
        if (!Valid(actor, owner, device, token, held, now)) { Lock(actor); return false; }
        // Extends from now, not from the old expiry, so a gap of more than eight seconds between
        // renewals ends access.
        leases[actor].Until = now + 8;
        return true;
    }

    /// <summary>Expire timed-out or released leases.</summary>
    public ulong[] Expire(double now, Func<ulong, Lease, bool> held)
    {
        // Keys are collected first because removing entries while enumerating the dictionary would
        // throw.
        var expired = leases.Where(p => now >= p.Value.Until || !held(p.Key, p.Value))
            .Select(p => p.Key).ToArray();
        foreach (var actor in expired) Lock(actor);
        return expired;
    }

    /// <summary>Return actors that hold a lease for one owner.</summary>
    public ulong[] Readers(ulong owner)
        => leases.Where(p => p.Value.Owner == owner).Select(p => p.Key).ToArray();
}
