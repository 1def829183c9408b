/*
 * The host's Windy feed, kept in windy.json: one account with a handle per player, and posts
 * newest first, at most 300. A command nonce already seen for the account changes nothing, so a
 * repeated command does not post twice. A page holds one post.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BravoLia.Telephone;

public sealed class PhoneWindy
{
    public const int MaxPosts = 300, MaxText = 280, MaxNonces = 32;
    private readonly string file;
    private readonly WindyDatabase db;

    public PhoneWindy(string file)
    {
        this.file = file;
        db = File.Exists(file) ? JsonSerializer.Deserialize<WindyDatabase>(File.ReadAllText(file)) ?? throw new InvalidDataException("windy.json vide.") : new WindyDatabase();
    }

    /// <summary>
    /// A handle is 3 to 20 letters, digits, dots or underscores, compared without case; a leading
    /// @ and spaces around it are dropped, so " @Lia_2 " gives "lia_2".
    /// </summary>
    public static string Handle(string handle)
    {
        string h = (handle ?? "").Trim().TrimStart('@').ToLowerInvariant();
        if (!Regex.IsMatch(h, "^[a-z0-9._]{3,20}$")) throw new InvalidOperationException("Pseudo Windy : 3 à 20 lettres, chiffres, points ou tirets bas.");
        return h;
    }

    private WindyAccount? Account(ulong owner) => db.Accounts.FirstOrDefault(a => a.Player == owner);

    private static bool Seen(WindyAccount account, string nonce)
    {
        if (string.IsNullOrEmpty(nonce) || account.Nonces.Contains(nonce)) return !string.IsNullOrEmpty(nonce);
        account.Nonces.Add(nonce);
        while (account.Nonces.Count > MaxNonces) account.Nonces.RemoveAt(0);
        return false;
    }

    /// <summary>Creates the owner's account, or renames it; a handle another player holds is refused.</summary>
    public void Register(ulong owner, string name, string nonce)
    {
        string handle = Handle(name);
        if (db.Accounts.Any(a => a.Player != owner && a.Handle == handle)) throw new InvalidOperationException("Pseudo Windy déjà pris.");
        var account = Account(owner);
        if (account == null) db.Accounts.Add(account = new WindyAccount { Player = owner });
        if (Seen(account, nonce)) return;
        account.Handle = handle;
        Save();
    }

    /// <summary>Adds a post; false when the nonce shows it was already posted.</summary>
    public bool Post(ulong owner, string text, string photo, string nonce, DateTime utc)
    {
        var account = Account(owner);
        if (account == null || account.Handle == "") throw new InvalidOperationException("Créer un compte Windy d'abord.");
        text = (text ?? "").Trim(); photo ??= "";
        if (text.Length > MaxText) throw new InvalidOperationException("Publication : 280 caractères maximum.");
        if (text == "" && photo == "") throw new InvalidOperationException("Publication vide.");
        if (photo != "" && !Guid.TryParseExact(photo, "N", out _)) throw new InvalidOperationException("Photo invalide.");
        if (Seen(account, nonce)) return false;
        db.Posts.Insert(0, new WindyPost { Id = Guid.NewGuid().ToString("N"), Author = owner, Utc = utc, Text = text, Photo = photo });
        if (db.Posts.Count > MaxPosts) db.Posts.RemoveRange(MaxPosts, db.Posts.Count - MaxPosts);
        Save();
        return true;
    }

    /// <summary>The owner's page at offset: one post, with the owner's handle and the feed's total.</summary>
    public WindyView View(ulong owner, int offset)
    {
        var v = new WindyView { Owner = owner, Handle = Account(owner)?.Handle ?? "", Offset = offset, Total = db.Posts.Count };
        foreach (var post in db.Posts.Skip(Math.Max(0, offset)).Take(1))
            v.Posts.Add(new WindyPostView { Id = post.Id, Handle = Account(post.Author)?.Handle ?? "", Utc = post.Utc, Text = post.Text, Photo = post.Photo, Mine = post.Author == owner });
        return v;
    }

    public bool PhotoReferenced(string id) => db.Posts.Any(p => p.Photo == id);

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file + ".tmp", JsonSerializer.SerializeToUtf8Bytes(db));
        File.Move(file + ".tmp", file, true);
    }
}
