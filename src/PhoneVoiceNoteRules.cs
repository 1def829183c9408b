/*
 * Defines the voice-note byte format, records microphone frames into it, and stores notes on disk
 * per owner. A note is a 16-byte header ("WNV1", rate, sample count, a zero word) followed by
 * 16-bit samples in BitConverter byte order. The recorder resamples to one fixed rate and pads to
 * the elapsed time. The store keeps a .note and .owner file pair for each GUID id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;

namespace BravoLia.Telephone;

/// <summary>One strict mono PCM format shared by capture and playback.</summary>
public static class PhoneVoiceNoteRules
{
    /// <summary>
    /// MaxBytes is 16 + 48000 × 15 × 2, the longest note at the highest rate.
    /// </summary>
    public const int Rate = 8000, Seconds = 15, HighRate = 48_000, MaxBytes = 1_440_016;

    public static bool Valid(byte[] b)
    {
        // The 8016-byte minimum is the header plus half a second at 8 kHz (4000 samples × 2).
        if (b == null || b.Length < 8016 || b.Length > MaxBytes || b[0] != 'W' || b[1] != 'N' || b[2] != 'V' || b[3] != '1') return false;
        var rate = BitConverter.ToInt32(b, 4); var count = BitConverter.ToInt32(b, 8);
        // The count must cover half a second to 15 seconds at its own rate, and the length must
        // match it exactly. For example, 2 s at 16 kHz gives count 32000 and 64016 bytes.
        return rate is 8000 or 16000 or 32000 or HighRate
            && BitConverter.ToInt32(b, 12) == 0 && count >= rate / 2 && count <= rate * Seconds
            && b.Length == 16 + count * 2;
    }

    public static byte[] Pack(short[] samples, int rate = Rate)
    {
        if (rate is not (8000 or 16000 or 32000 or HighRate) || samples == null
            || samples.Length < rate / 2 || samples.Length > rate * Seconds)
            throw new InvalidOperationException("Vocal : 0,5 à 15 secondes.");
        var b = new byte[16 + samples.Length * 2];
        b[0] = (byte)'W'; b[1] = (byte)'N'; b[2] = (byte)'V'; b[3] = (byte)'1';
        BitConverter.GetBytes(rate).CopyTo(b, 4);
        BitConverter.GetBytes(samples.Length).CopyTo(b, 8);
        System.Buffer.BlockCopy(samples, 0, b, 16, samples.Length * 2); return b;
    }
    /// <summary>
    /// For example, 64016 bytes at 16 kHz gives 64000 / 32000 = 2 seconds. Invalid input gives 0
    /// rather than an exception.
    /// </summary>
    public static float Duration(byte[] b) => Valid(b) ? (b.Length - 16) / (2f * SampleRate(b)) : 0;
    public static int SampleRate(byte[] b) => Valid(b) ? BitConverter.ToInt32(b, 4) : throw new InvalidDataException("Vocal invalide.");
    public static float[] Decode(byte[] b)
    {
        if (!Valid(b)) throw new InvalidDataException("Vocal invalide.");
        var r = new float[(b.Length - 16) / 2];
        // Samples are scaled by 1/32768 into [-1, 1).
        for (var i = 0; i < r.Length; i++) r[i] = BitConverter.ToInt16(b, 16 + i * 2) / 32768f;
        return r;
    }
}

/// <summary>
/// Collects resampled microphone audio for one note. Capture ignores frames with an invalid elapsed
/// time and stops adding samples at 15 seconds.
/// </summary>
public sealed class PhoneNoteRecorder
{
    private readonly int outputRate;
    private readonly PhonePcmResampler resampler;
    private readonly List<short> samples = new();

    public PhoneNoteRecorder(int rate = PhoneVoiceNoteRules.Rate)
    {
        if (rate is not (8000 or 16000 or 32000 or PhoneVoiceNoteRules.HighRate)) throw new ArgumentOutOfRangeException(nameof(rate));
        outputRate = rate; resampler = new PhonePcmResampler(rate);
    }
    public void Capture(short[] frame, int rate, double elapsed)
    {
        if (!double.IsFinite(elapsed) || elapsed < 0) return;
        resampler.Push(frame, rate, sample =>
        {
            if (samples.Count < outputRate * PhoneVoiceNoteRules.Seconds) samples.Add(sample);
        });
    }
    public byte[] Finish(double elapsed)
    {
        if (!double.IsFinite(elapsed) || elapsed < .5) throw new InvalidOperationException("Vocal : 0,5 à 15 secondes.");
        // The elapsed time decides the length: samples are padded with silence or truncated to
        // elapsed × rate, capped at 15 s. For example, 2.5 s at 8 kHz with 18000 captured samples
        // gives 20000, so 2000 zeros are appended.
        var count = (int)Math.Min(outputRate * PhoneVoiceNoteRules.Seconds, elapsed * outputRate);
        while (samples.Count < count) samples.Add(0);
        return PhoneVoiceNoteRules.Pack(samples.Take(count).ToArray(), outputRate);
    }
}

/// <summary>Safe-name store with ownership and quota limits.</summary>
public sealed class PhoneNoteStore
{
    private readonly string folder;
    private readonly int ownerLimit, totalLimit;

    public PhoneNoteStore(string folder, int ownerLimit = 100,
        int totalLimit = 1000)
    {
        this.ownerLimit = ownerLimit; this.totalLimit = totalLimit; this.folder = folder;
        Directory.CreateDirectory(folder);
    }
    private string PathFor(string id, string suffix)
    {
        // Only a 32-hex-digit GUID is accepted, so a file name never contains separators or dots
        // from the id. Anything else throws InvalidOperationException.
        if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidOperationException("Vocal invalide.");
        return System.IO.Path.Combine(folder, id + suffix);
    }
    public bool Owns(ulong owner, string id)
    {
        var path = PathFor(id, ".owner");
        // The owner file holds the owner id as an invariant-culture decimal string.
        return File.Exists(path) && File.ReadAllText(path)
            == owner.ToString(CultureInfo.InvariantCulture);
    }
    public void Save(ulong owner, string id, byte[] bytes)
    {
        if (!PhoneVoiceNoteRules.Valid(bytes)) throw new InvalidDataException("Vocal invalide.");
        var note = PathFor(id, ".note"); var info = PathFor(id, ".owner");
        // Saving an existing id succeeds only for the same owner with identical bytes, so a
        // repeated save does nothing.
        if (File.Exists(note))
        {
            if (!Owns(owner, id) || !Read(id).SequenceEqual(bytes)) throw new InvalidOperationException("Vocal déjà attribué.");
        }
        else
        {
            // The quota reads every .owner file. Once the folder holds totalLimit notes, or this
            // owner holds ownerLimit, new notes are refused.
            var owners = Directory.GetFiles(folder, "*.owner");
            if (owners.Length >= totalLimit || owners.Count(f =>
                File.ReadAllText(f) == owner.ToString(CultureInfo.InvariantCulture)) >= ownerLimit)
                throw new InvalidOperationException("Stockage des vocaux plein.");
            try // no partially valid orphan propagates after failure
            {
                // Both files are written as .tmp first and then moved into place, note before
                // owner.
                File.WriteAllBytes(note + ".tmp", bytes);
                File.WriteAllText(info + ".tmp", owner.ToString(CultureInfo.InvariantCulture));
                File.Move(note + ".tmp", note);
                File.Move(info + ".tmp", info);
            }
            catch
            {
                // On any failure, both temporary and final files are removed and the original
                // exception is rethrown.
                foreach (var path in new[] { note + ".tmp", info + ".tmp", note, info })
                    try { if (File.Exists(path)) File.Delete(path); } catch { }
                throw;
            }
        }
    }
    /// <summary>
    /// Drops the oldest notes until one more fits under the total limit, for the local cache, whose
    /// notes can be fetched from the host again.
    /// </summary>
    public void Evict()
    {
        foreach (var f in Directory.GetFiles(folder, "*.owner").OrderBy(File.GetLastWriteTimeUtc).SkipLast(totalLimit - 1))
            Forget(System.IO.Path.GetFileNameWithoutExtension(f));
    }
    public void Forget(string id) { File.Delete(PathFor(id, ".note")); File.Delete(PathFor(id, ".owner")); }
    public bool TryRead(string id, out byte[] bytes)
    {
        bytes = null;
        // Only data and IO errors become false; the InvalidOperationException for a malformed id
        // still propagates.
        try { bytes = Read(id); return true; }
        catch (InvalidDataException) { bytes = null; return false; }
        catch (IOException) { bytes = null; return false; }
    }
    public byte[] Read(string id)
    {
        var path = PathFor(id, ".note");
        // The size limit is checked before reading, so an oversized file is never loaded.
        if (!File.Exists(path) || new FileInfo(path).Length > PhoneVoiceNoteRules.MaxBytes)
            throw new InvalidDataException("Vocal indisponible.");
        var b = File.ReadAllBytes(path);
        if (!PhoneVoiceNoteRules.Valid(b)) throw new InvalidDataException("Vocal invalide.");
        return b;
    }
}
