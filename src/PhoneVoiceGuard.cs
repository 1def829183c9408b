/*
 * Inflates the frame in 4 KB chunks and stops as soon as the running total exceeds MaxSamples.
 * Corrupt data returns false instead of throwing.
 */
using System.IO;
using System.IO.Compression;

namespace BravoLia.Telephone;

/// <summary>
/// Bounded decode validation for Deflate-compressed voice frames.
///
/// Input is limited to MaxFrame bytes and decoded output to MaxSamples bytes, so
/// oversized or malformed arrays fail before retained output memory can grow.
/// </summary>
public static class PhoneVoiceGuard
{
    public const int MaxFrame = 49_152;
    public const int MaxSamples = 96_000;

    public static bool Valid(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0 || bytes.Length > MaxFrame) return false;
        try
        {
            using var raw = new MemoryStream(bytes);
            using var deflate = new DeflateStream(raw, CompressionMode.Decompress);
            var buffer = new byte[4096]; var total = 0; int read;
            while ((read = deflate.Read(buffer, 0, buffer.Length)) > 0)
            {
                total += read;
                if (total > MaxSamples) return false;
            }
            // A stream that inflates to zero bytes is rejected as well.
            return total > 0;
        }
        catch (InvalidDataException) { return false; }
        catch (IOException) { return false; }
    }
}
