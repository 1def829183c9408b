/*
 * Photos, camera frames and voice notes travel in chunks of at most 12000 bytes. The rules check
 * kinds, sizes and JPEG headers; the assembler rebuilds a transfer once every chunk is in; the
 * store keeps each photo as a .jpg and .owner file pair named by its GUID id, plus a .captured
 * marker for photos taken on this phone and not yet in the gallery.
 */
using System.Globalization;

namespace BravoLia.Telephone;

/// <summary>One piece of a photo, frame or voice-note transfer.</summary>
public sealed class PhoneMediaChunk
{
    public string Session { get; set; } = "";
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Call { get; set; } = "";
    public uint Frame { get; set; }
    public int Index { get; set; }
    public int Count { get; set; }
    public byte[] Data { get; set; } = Array.Empty<byte>();
    public ulong Owner { get; set; }
    public ushort? Device { get; set; }
    public string Access { get; set; } = "";
}

public static class PhoneMediaRules
{
    public const int ChunkBytes = 12000, MaxPhoto = 65536, MaxFrame = 16384;
    private static readonly string[] Kinds = { "upload", "download", "live", "video", "voiceUpload", "voiceDownload" };
    public static bool Stream(string kind) => kind is "live" or "video";
    public static bool Voice(string kind) => kind is "voiceUpload" or "voiceDownload";
    /// <summary>The largest transfer of a kind: a 320×240 frame, a 640×480 photo or the longest voice note.</summary>
    public static int Limit(string kind) => Stream(kind) ? MaxFrame : Voice(kind) ? PhoneVoiceNoteRules.MaxBytes : MaxPhoto;

    public static PhoneMediaChunk[] Split(string session, string id, string kind, byte[] bytes, string call = "", uint frame = 0)
    {
        if (!Kinds.Contains(kind) || !Guid.TryParseExact(id, "N", out _) || bytes == null || bytes.Length == 0 || bytes.Length > Limit(kind))
            throw new InvalidOperationException("Transfert invalide.");
        int count = (bytes.Length + ChunkBytes - 1) / ChunkBytes;
        return Enumerable.Range(0, count).Select(i => new PhoneMediaChunk
        {
            Session = session, Id = id, Kind = kind, Call = call ?? "", Frame = frame, Index = i, Count = count,
            Data = bytes.AsSpan(i * ChunkBytes, Math.Min(ChunkBytes, bytes.Length - i * ChunkBytes)).ToArray()
        }).ToArray();
    }

    /// <summary>A chunk whose kind, id, place and size can belong to a transfer.</summary>
    public static bool Valid(PhoneMediaChunk c) => c != null && Kinds.Contains(c.Kind) && Guid.TryParseExact(c.Id, "N", out _)
        && c.Data != null && c.Data.Length > 0 && c.Data.Length <= ChunkBytes && c.Count > 0
        && c.Count <= (Limit(c.Kind) + ChunkBytes - 1) / ChunkBytes && c.Index >= 0 && c.Index < c.Count;

    /// <summary>
    /// A baseline or progressive JPEG of exactly width × height: it starts with SOI, ends with EOI
    /// and its frame header gives that size.
    /// </summary>
    public static bool Jpeg(byte[] b, int width, int height)
    {
        if (b == null || b.Length < 4 || b.Length > MaxPhoto || b[0] != 0xFF || b[1] != 0xD8 || b[^2] != 0xFF || b[^1] != 0xD9) return false;
        int i = 2;
        while (i + 4 <= b.Length && b[i] == 0xFF)
        {
            byte marker = b[i + 1];
            int length = (b[i + 2] << 8) | b[i + 3];
            if (length < 2) return false;
            // SOF0 to SOF15, less DHT (C4), JPG (C8) and DAC (CC), hold the frame size.
            if (marker >= 0xC0 && marker <= 0xCF && marker is not (0xC4 or 0xC8 or 0xCC))
                return i + 9 <= b.Length && ((b[i + 5] << 8) | b[i + 6]) == height && ((b[i + 7] << 8) | b[i + 8]) == width;
            if (marker == 0xDA) return false;
            i += 2 + length;
        }
        return false;
    }
}

public static class PhoneMicrophoneRules
{
    /// <summary>Samples written since the cursor in a looping clip: cursor 47000 and position 1000 of 48000 give 2000.</summary>
    public static int Available(int cursor, int position, int samples) => samples <= 0 ? 0 : ((position - cursor) % samples + samples) % samples;

    /// <summary>Interleaved floats to 16-bit mono, averaging the channels.</summary>
    public static short[] Mono(float[] samples, int channels)
    {
        channels = Math.Max(1, channels);
        var mono = new short[samples.Length / channels];
        for (int i = 0; i < mono.Length; i++)
        {
            float sum = 0;
            for (int c = 0; c < channels; c++) sum += samples[i * channels + c];
            mono[i] = (short)Math.Clamp(sum / channels * 32767f, -32768f, 32767f);
        }
        return mono;
    }

    public static float Peak(short[] samples) => samples.Length == 0 ? 0 : samples.Max(s => Math.Abs((int)s)) / 32768f;

    /// <summary>Returns the note unless it is silence (peak under 1 %).</summary>
    public static byte[] Audible(byte[] note)
    {
        if (PhoneVoiceNoteRules.Decode(note).All(s => Math.Abs(s) < .01f)) throw new InvalidOperationException("Aucun son capté. Vérifier le micro.");
        return note;
    }
}

/// <summary>Rebuilds transfers per actor; incomplete ones expire after 15 seconds.</summary>
public sealed class PhoneMediaAssembler
{
    public const int MaxPending = 64;
    public const float Timeout = 15;
    private sealed class Pending { public byte[][] Parts = null!; public int Received; public float Started; }
    private readonly Dictionary<(ulong, string, string), Pending> pending = new();

    /// <summary>Returns the whole transfer when this chunk completes it, otherwise null.</summary>
    public byte[]? Add(ulong actor, PhoneMediaChunk c, float now)
    {
        if (!PhoneMediaRules.Valid(c)) throw new InvalidOperationException("Fragment média invalide.");
        var key = (actor, c.Kind, c.Id);
        if (!pending.TryGetValue(key, out var p))
        {
            if (pending.Keys.Count(k => k.Item1 == actor) >= MaxPending) throw new InvalidOperationException("Trop de transferts en cours.");
            pending[key] = p = new Pending { Parts = new byte[c.Count][], Started = now };
        }
        if (p.Parts.Length != c.Count) { pending.Remove(key); throw new InvalidOperationException("Fragment média invalide."); }
        if (p.Parts[c.Index] == null) { p.Parts[c.Index] = c.Data; p.Received++; }
        if (p.Received < p.Parts.Length) return null;
        pending.Remove(key);
        byte[] whole = p.Parts.SelectMany(part => part).ToArray();
        if (whole.Length > PhoneMediaRules.Limit(c.Kind)) throw new InvalidOperationException("Transfert trop volumineux.");
        return whole;
    }
    public void Expire(float now) { foreach (var key in pending.Where(p => now - p.Value.Started > Timeout).Select(p => p.Key).ToArray()) pending.Remove(key); }
    public void Clear() => pending.Clear();
}

/// <summary>Photos on disk with their owner, under a limit on the number kept.</summary>
public sealed class PhoneMediaStore
{
    private readonly string folder;
    private readonly int limit;
    public PhoneMediaStore(string folder, int limit) { this.folder = folder; this.limit = limit; Directory.CreateDirectory(folder); }
    private string PathFor(string id, string suffix)
    {
        if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidOperationException("Photo invalide.");
        return Path.Combine(folder, id + suffix);
    }
    private static string Text(ulong owner) => owner.ToString(CultureInfo.InvariantCulture);
    public bool Owns(ulong owner, string id) { var path = PathFor(id, ".owner"); return File.Exists(path) && File.ReadAllText(path) == Text(owner); }
    public int OwnedCount(ulong owner) => Directory.GetFiles(folder, "*.owner").Count(f => File.ReadAllText(f) == Text(owner));

    /// <summary>
    /// Saves a 640×480 JPEG. An id held by one owner is refused to another; owner 0 (a copy
    /// downloaded from the host) keeps whatever owner the id already has.
    /// </summary>
    public void Save(string id, ulong owner, byte[] bytes)
    {
        if (!PhoneMediaRules.Jpeg(bytes, 640, 480)) throw new InvalidOperationException("Photo invalide.");
        string photo = PathFor(id, ".jpg"), ownerFile = PathFor(id, ".owner");
        if (File.Exists(ownerFile))
        {
            string current = File.ReadAllText(ownerFile);
            if (owner != 0 && current != Text(0) && current != Text(owner)) throw new InvalidOperationException("Photo déjà attribuée.");
        }
        else if (Directory.GetFiles(folder, "*.jpg").Length >= limit) throw new InvalidOperationException("Stockage des photos plein.");
        File.WriteAllBytes(photo + ".tmp", bytes);
        File.Move(photo + ".tmp", photo, true);
        if (owner != 0 || !File.Exists(ownerFile)) File.WriteAllText(ownerFile, Text(owner));
    }

    /// <summary>Throws an IOException when the photo is not on disk.</summary>
    public byte[] Read(string id)
    {
        string path = PathFor(id, ".jpg");
        if (!File.Exists(path)) throw new FileNotFoundException("Photo indisponible.", id);
        if (new FileInfo(path).Length > PhoneMediaRules.MaxPhoto) throw new InvalidOperationException("Photo invalide.");
        return File.ReadAllBytes(path);
    }

    public void MarkCaptured(string id, ulong owner) => File.WriteAllText(PathFor(id, ".captured"), Text(owner));
    public void UnmarkCaptured(string id) => File.Delete(PathFor(id, ".captured"));
    /// <summary>The owner's photos taken on this phone, oldest first.</summary>
    public IEnumerable<string> Captured(ulong owner) => Directory.GetFiles(folder, "*.captured").Where(f => File.ReadAllText(f) == Text(owner))
        .OrderBy(File.GetLastWriteTimeUtc).Select(Path.GetFileNameWithoutExtension).Where(id => File.Exists(PathFor(id, ".jpg"))).ToArray();
    public void Delete(string id) { foreach (var suffix in new[] { ".jpg", ".owner", ".captured" }) File.Delete(PathFor(id, suffix)); }

    /// <summary>Deletes photos that nothing references and that were saved before the cutoff.</summary>
    public void Prune(Func<string, bool> referenced, DateTime before)
    {
        foreach (string file in Directory.GetFiles(folder, "*.jpg"))
        {
            string id = Path.GetFileNameWithoutExtension(file);
            if (Guid.TryParseExact(id, "N", out _) && File.GetLastWriteTimeUtc(file) < before && !referenced(id)) Delete(id);
        }
    }
}
