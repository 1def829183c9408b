/*
 * Derives and checks four-digit codes with PBKDF2-SHA256, so only a random salt and a derived hash
 * need to be stored. Salt makes the per-code salt, Hash derives a 32-byte value from a code and a
 * salt, and Verify derives it again and compares the result with the stored hash.
 */
using System.Security.Cryptography;

namespace BravoLia.Telephone;

/// <summary>Four-digit bank authorization without retaining the code itself.</summary>
public static class PhonePin
{
    /// <summary>Accepts exactly four decimal digits, including leading zero.</summary>
    public static bool Valid(string? pin)
        => pin is { Length: 4 } && pin.All(c => c is >= '0' and <= '9');

    /// <summary>Creates an unpredictable PBKDF2 salt encoded in Base64.</summary>
    public static string Salt()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));

    /// <summary>Derives an authorization hash from a validated code and salt.</summary>
    public static string Hash(string pin, string salt)
    {
        if (!Valid(pin))
            throw new InvalidOperationException("Le code doit contenir quatre chiffres.");
        // Each guess costs 100,000 iterations. Changing the count, the algorithm or the output
        // length makes every stored hash stop matching.
        using var pbkdf2 = new Rfc2898DeriveBytes(
            pin,
            Convert.FromBase64String(salt),
            100_000,
            HashAlgorithmName.SHA256);
        return Convert.ToBase64String(pbkdf2.GetBytes(32));
    }

    /// <summary>Compares a code with stored material in constant time.</summary>
    public static bool Verify(string? pin, string? salt, string? hash)
    {
        if (!Valid(pin) || string.IsNullOrEmpty(salt) || string.IsNullOrEmpty(hash))
            return false;
        try
        {
            // The comparison does not stop at the first differing byte. Arrays of different
            // lengths just compare unequal.
            return CryptographicOperations.FixedTimeEquals(
                Convert.FromBase64String(Hash(pin!, salt!)),
                Convert.FromBase64String(hash!));
        }
        catch (FormatException)
        {
            // Malformed Base64 in the salt or the stored hash counts as a failed check rather than
            // an error.
            return false;
        }
    }
}
