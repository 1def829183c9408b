/*
 * Keeps each player's phone account in one in-memory database that is loaded from a JSON file,
 * checked and indexed at startup, and migrated when its numbers or PINs need converting. Every
 * change runs through Commit: it snapshots the database, applies the change, runs the full
 * validation, writes the file with a backup, and rebuilds the two lookup dictionaries. If any step
 * throws, the snapshot is restored. Public methods call Ensure first, so any player id gets an
 * account with a fresh random number on first use. Replayed actions are ignored by remembering the
 * command nonce, transaction id or call id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BravoLia.Telephone;

public sealed class PhoneService
{
    public const int MaxContacts = 100;
    public const int MaxMessages = 100;
    public const int MaxText = 320;
    private const int MaxAccounts = 2048;
    /// <summary>
    /// The whole persisted state; it is replaced by a fresh deserialized copy when Commit rolls
    /// back, so never hold on to it across a failed change.
    /// </summary>
    private PhoneDatabase db;
    /// <summary>
    /// Lookup by player id. It must point to the same objects as db.Accounts, which is why Index
    /// runs after every commit and every rollback.
    /// </summary>
    private Dictionary<ulong, PhoneAccount> accounts;
    /// <summary>
    /// Lookup by normalized ten-digit number, with ordinal comparison. Used to resolve SMS
    /// recipients and FindPlayer input.
    /// </summary>
    private Dictionary<string, PhoneAccount> numbers;
    private readonly string file;
    public int Count => accounts.Count;
    public PhoneService(string file)
    {
        this.file = file;
        // The 16 MiB limit is checked before the file is read, and Save enforces the same limit on
        // output.
        if (File.Exists(file) && new FileInfo(file).Length > 16 * 1024 * 1024) throw new InvalidDataException("Base téléphone trop volumineuse.");
        db = File.Exists(file) ? System.Text.Json.JsonSerializer.Deserialize<PhoneDatabase>(File.ReadAllText(file)) : new PhoneDatabase();
        // Validate must run before Index: ToDictionary throws on duplicate players or numbers, and
        // Validate rejects those first with a clearer message.
        Validate(); Index();
        // Migration runs when numbers were never randomized, or when any account still has a PIN
        // set with a digit count other than 4.
        if (!db.RandomNumbers || db.Accounts.Any(a => a.PinHash != "" && a.PinDigits != 4)) Migrate();
    }
    /// <summary>
    /// Returns "06" followed by eight digits that are not yet in occupied, and adds the result to
    /// that set so that repeated calls sharing the set never collide. GetInt32 excludes its upper
    /// bound, so values stay within 10000000–99999999 and always have eight digits; 12345678 gives
    /// "0612345678".
    /// </summary>
    private static string RandomNumber(HashSet<string> occupied)
    {
        string value;
        do value = "06" + System.Security.Cryptography.RandomNumberGenerator.GetInt32(10000000, 100000000).ToString("D8", System.Globalization.CultureInfo.InvariantCulture); while (occupied.Contains(value));
        occupied.Add(value); return value;
    }
    /// <summary>
    /// Runs inside Commit, so a failure while remapping or saving leaves the database as it was
    /// loaded.
    /// </summary>
    private void Migrate() => Commit(() =>
    {
        if (!db.RandomNumbers) {
            var occupied = new HashSet<string>(db.Accounts.Select(a => a.Number));
            // Every old number maps to a new random one. The occupied set starts with the old
            // numbers, so no new number can equal an old one still waiting to be rewritten.
            Dictionary<string, string> map = db.Accounts.ToDictionary(a => a.Number, _ => RandomNumber(occupied));
            foreach (var account in db.Accounts) {
                account.Number = map[account.Number];
                // References to numbers that belong to no account, such as contacts for unassigned
                // numbers, are left unchanged.
                foreach (var call in account.Calls) if (map.TryGetValue(call.Number, out var n)) call.Number = n;
                foreach (var contact in account.Contacts) if (map.TryGetValue(contact.Number, out var n)) contact.Number = n;
                foreach (var sms in account.Messages) { if (map.TryGetValue(sms.From, out var n)) sms.From = n; if (map.TryGetValue(sms.To, out var m)) sms.To = m; }
                foreach (var entry in account.Transactions) foreach (var pair in map) {
                    // Bank labels hold the spaced Display form written by BankMovement, so the old
                    // form is matched exactly and swapped for the new one. For example, "De 06 12
                    // 34 56 78" becomes "De " plus the new spaced number.
                    if (entry.Label == "De " + Display(pair.Key)) entry.Label = "De " + Display(pair.Value);
                    else if (entry.Label == "Vers " + Display(pair.Key)) entry.Label = "Vers " + Display(pair.Value);
                }
            }
            db.RandomNumbers = true;
        }
        // PINs stored under another digit count cannot be converted, so they are cleared and the
        // player has to set a new four-digit PIN.
        foreach (var account in db.Accounts) if (account.PinDigits != 4) { account.PinSalt = account.PinHash = ""; account.PinDigits = 4; }
    });
    /// <summary>
    /// Strips spaces, hyphens and dots, then requires exactly ten ASCII digits. For example, "06
    /// 12-34.56 78" becomes "0612345678". Input longer than 40 characters is rejected before
    /// stripping.
    /// </summary>
    public static string Normalize(string number)
    {
        if (number == null || number.Length > 40) throw new InvalidOperationException("Numéro invalide.");
        string digits = new(number.Where(c => c != ' ' && c != '-' && c != '.').ToArray());
        if (digits.Length != 10 || digits.Any(c => c < '0' || c > '9')) throw new InvalidOperationException("Saisir un numéro RP de 10 chiffres.");
        return digits;
    }
    /// <summary>
    /// Splits a ten-character number into five pairs, so "0612345678" becomes "06 12 34 56 78".
    /// Other lengths are returned as they are, and null becomes "".
    /// </summary>
    public static string Display(string number) => number?.Length == 10 ? string.Join(" ", Enumerable.Range(0, 5).Select(i => number.Substring(i * 2, 2))) : number ?? "";
    private void Index() { accounts = db.Accounts.ToDictionary(a => a.Player); numbers = db.Accounts.ToDictionary(a => a.Number, StringComparer.Ordinal); }
    /// <summary>
    /// Checks the database against the limits the mutators keep, so both loading and every Save
    /// reject inconsistent data.
    /// </summary>
    private void Validate() {
        if (db == null || db.Version != 1 || db.NextNumber < 1 || db.NextNumber > 100000000 || db.Accounts == null || db.Accounts.Count > MaxAccounts || db.Accounts.Any(a => a == null))
            throw new InvalidDataException("Base téléphone invalide. Conserver le fichier et vérifier son backup.");
        if (db.Accounts.Select(a => a.Player).Distinct().Count() != db.Accounts.Count || db.Accounts.Select(a => a.Number).Distinct().Count() != db.Accounts.Count) throw new InvalidDataException("Identités ou numéros dupliqués.");
        foreach (var a in db.Accounts)
        {
            // Stored numbers must already be in normalized form and start with "06". The list
            // limits match MaxContacts, MaxMessages and the nonce history of 128.
            if (Normalize(a.Number) != a.Number || !a.Number.StartsWith("06") || a.Contacts == null || a.Messages == null || a.RecentCommands == null || a.Contacts.Count > MaxContacts || a.Messages.Count > MaxMessages || a.RecentCommands.Count > 128)
                throw new InvalidDataException("Compte téléphone invalide.");
            if (a.Wallpaper == null || (a.Wallpaper != "" && !Guid.TryParseExact(a.Wallpaper, "N", out _))) throw new InvalidDataException("Fond d’écran invalide.");
            // An empty call number is allowed only on an incoming masked call, which is exactly
            // what RecordCall writes for the callee.
            if (a.Calls == null || a.Calls.Count > 50 || a.Calls.Any(c => c == null || !Guid.TryParseExact(c.Id, "N", out _) || c.Number == null || ((c.Number == "") ? (!c.Incoming || !c.Masked) : Normalize(c.Number) != c.Number) || c.Seconds < 0 || c.Seconds > 86400 || !new[] { "completed", "missed", "cancelled", "declined" }.Contains(c.Outcome)))
                throw new InvalidDataException("Historique appels invalide.");
            if (a.Transactions == null || a.Transactions.Count > 20 || a.Transactions.Any(t => t == null || !Guid.TryParseExact(t.Id, "N", out _) || t.Label == null || t.Label.Length > 80)) throw new InvalidDataException("Historique banque invalide.");
            if (a.GalleryDeleted == null || a.GalleryDeleted.Count > 200 || a.GalleryDeleted.Any(id => !Guid.TryParseExact(id, "N", out _))) throw new InvalidDataException("Historique Galerie invalide.");
            if (a.Gallery == null || a.Gallery.Count > 100 || a.Gallery.Any(id => !Guid.TryParseExact(id, "N", out _)) || a.Gallery.Count != a.Gallery.Distinct().Count()) throw new InvalidDataException("Galerie invalide.");
            // Salt and hash must be both empty (no PIN) or both set.
            if (a.PinSalt == null || a.PinHash == null || (a.PinSalt == "") != (a.PinHash == "")) throw new InvalidDataException("Code téléphone invalide.");
            // A contact photo is either "" or a 32-hex-digit GUID; a null photo fails the GUID
            // parse.
            foreach (var c in a.Contacts)
                if (c == null || (c.Photo != "" && !Guid.TryParseExact(c.Photo ?? "", "N", out _)) || Normalize(c.Number) != c.Number || string.IsNullOrWhiteSpace(c.Name) || c.Name.Length > 32 || c.Name.Any(char.IsControl))
                    throw new InvalidDataException("Contact invalide.");
            if (a.Contacts.Select(c => c.Number).Distinct().Count() != a.Contacts.Count) throw new InvalidDataException("Contacts dupliqués.");
            // A message must involve this account as sender or recipient and carry text, a photo
            // or a voice clip. A voice clip needs a GUID and a length of 1–15 seconds.
            foreach (var m in a.Messages)
                if (m == null || (m.Voice != "" && (!Guid.TryParseExact(m.Voice ?? "", "N", out _) || m.VoiceSeconds < 1 || m.VoiceSeconds > PhoneVoiceNoteRules.Seconds)) || !Guid.TryParseExact(m.Id, "N", out _) || Normalize(m.From) != m.From || Normalize(m.To) != m.To ||
                    (m.From != a.Number && m.To != a.Number) || (string.IsNullOrWhiteSpace(m.Text) && string.IsNullOrEmpty(m.Photo) && string.IsNullOrEmpty(m.Voice)) || m.Text.Length > MaxText || (!string.IsNullOrEmpty(m.Photo) && !Guid.TryParseExact(m.Photo, "N", out _)))
                    throw new InvalidDataException("Message invalide.");
            if (a.Messages.Select(m => m.Id).Distinct().Count() != a.Messages.Count) throw new InvalidDataException("Messages dupliqués.");
            if (a.RecentCommands.Any(s => !Guid.TryParseExact(s, "N", out _))) throw new InvalidDataException("Commande sauvegardée invalide.");
        }
    }
    /// <summary>
    /// Validation runs before anything is written, so an invalid state makes the surrounding Commit
    /// roll back instead of being saved.
    /// </summary>
    private void Save() { Validate(); Directory.CreateDirectory(Path.GetDirectoryName(file));
        byte[] bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(db);
        if (bytes.Length > 16 * 1024 * 1024) throw new InvalidOperationException("Base téléphone pleine.");
        string temp = file + ".tmp"; try {
            // The previous file is kept as .bak before the new content replaces it.
            if (File.Exists(file)) File.Copy(file, file + ".bak", true);
            // The bytes are written to a temp file and flushed to disk, then the temp file is
            // moved over the target. Readers see either the old file or the complete new one. The
            // finally block removes a temp file left behind if the write or move fails.
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(bytes); stream.Flush(true); } File.Move(temp, file, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Rollback deserializes the snapshot into new objects. Account references obtained before a
    /// failed commit therefore no longer belong to db.
    /// </summary>
    private void Commit(Action action)
    {
        byte[] before = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(db);
        try { action(); Save(); Index(); } catch { db = System.Text.Json.JsonSerializer.Deserialize<PhoneDatabase>(before); Index(); throw; }
    }
    /// <summary>
    /// Returns the existing account, or creates and saves one with a unique random number. Nothing
    /// is created when the 2048-account limit is reached.
    /// </summary>
    public PhoneAccount Ensure(ulong id)
    {
        if (accounts.TryGetValue(id, out var account)) return account;
        if (accounts.Count >= MaxAccounts) throw new InvalidOperationException("Capacité des comptes téléphone atteinte.");
        // PinDigits is set to 4 so that new accounts never trigger the PIN reset in Migrate.
        Commit(() => { string number = RandomNumber(new HashSet<string>(numbers.Keys)); db.NextNumber++; db.Accounts.Add(new PhoneAccount { Player = id, Number = number, PinDigits = 4 }); });
        return accounts[id];
    }
    /// <summary>
    /// Runs one client command at most once per nonce. A repeated nonce returns Duplicate without
    /// touching data. If the operation throws, the whole commit rolls back and the nonce is not
    /// recorded, so the same command can be retried.
    /// </summary>
    public PhoneChange Apply(ulong id, PhoneCommand command, DateTime utc)
    {
        Ensure(id); if (command == null || !Guid.TryParseExact(command.Nonce, "N", out _)) throw new InvalidOperationException("Identifiant de commande invalide.");
        var account = accounts[id];
        if (account.RecentCommands.Contains(command.Nonce)) return new PhoneChange { Duplicate = true, Notice = "Action déjà enregistrée." };
        var change = new PhoneChange();
        // Every operation, including an unknown one, needs a valid number, because normalization
        // happens before the switch.
        string number = Normalize(command.Number);
        Commit(() => {
            switch (command.Operation) {
                case "contact":
                    string name = (command.Name ?? "").Trim();
                    if (name.Length < 1 || name.Length > 32 || name.Any(char.IsControl)) throw new InvalidOperationException("Nom de contact : 1 à 32 caractères.");
                    if (number == account.Number) throw new InvalidOperationException("C'est ton propre numéro.");
                    var contact = account.Contacts.FirstOrDefault(c => c.Number == number);
                    // Inserts or renames: an existing contact with the same number only gets its
                    // name replaced, so the 100-contact limit applies only to new numbers.
                    if (contact == null) { if (account.Contacts.Count >= MaxContacts) throw new InvalidOperationException("100 contacts maximum."); account.Contacts.Add(new PhoneContact { Number = number, Name = name }); } else contact.Name = name;
                    change.Notice = "Contact enregistré."; break;
                case "contactPhoto":
                    var target = account.Contacts.FirstOrDefault(c => c.Number == number);
                    if (target == null) throw new InvalidOperationException("Enregistrer le contact avant de choisir sa photo.");
                    // An empty photo clears the contact picture. Any other value must be a photo
                    // in this account's gallery.
                    string photo = command.Photo ?? ""; if (photo != "" && (!Guid.TryParseExact(photo, "N", out _) || !account.Gallery.Contains(photo)))
                        throw new InvalidOperationException("Choisir une photo de la Galerie de ce téléphone.");
                    target.Photo = photo; change.Notice = photo == "" ? "Photo du contact retirée." : "Photo du contact enregistrée."; break;
                case "deleteContact":
                    // Removing a number that is not in the contacts still succeeds.
                    account.Contacts.RemoveAll(c => c.Number == number); change.Notice = "Contact supprimé."; break;
                case "sms":
                    string text = (command.Text ?? "").Trim();
                    // Newlines are the only control characters allowed. Empty text is accepted
                    // when a photo or voice attachment is present.
                    if ((text.Length < 1 && string.IsNullOrEmpty(command.Photo) && string.IsNullOrEmpty(command.Voice)) || text.Length > MaxText || text.Any(c => char.IsControl(c) && c != '\n')) throw new InvalidOperationException("SMS : 1 à 320 caractères.");
                    if (number == account.Number) throw new InvalidOperationException("Impossible d'envoyer un SMS à soi-même.");
                    if (!numbers.TryGetValue(number, out var recipient)) throw new InvalidOperationException("Ce numéro n'est pas attribué sur ce serveur.");
                    if (!string.IsNullOrEmpty(command.Photo) && !Guid.TryParseExact(command.Photo, "N", out _)) throw new InvalidOperationException("Pièce jointe invalide.");
                    if (!string.IsNullOrEmpty(command.Voice) && !string.IsNullOrEmpty(command.Photo)) throw new InvalidOperationException("Choisir une photo ou un vocal.");
                    if (!string.IsNullOrEmpty(command.Voice) && (!Guid.TryParseExact(command.Voice, "N", out _) || command.VoiceSeconds < 1 || command.VoiceSeconds > PhoneVoiceNoteRules.Seconds)) throw new InvalidOperationException("Vocal invalide.");
                    // Both copies share one id. The sender's copy is stored as read and the
                    // recipient's as unread, and Recipient tells the caller whom to notify.
                    var messageId = Guid.NewGuid().ToString("N");
                    AddMessage(account, new PhoneSms { Id = messageId, From = account.Number, To = number, Text = text, Photo = command.Photo ?? "", Voice = command.Voice ?? "", VoiceSeconds = command.VoiceSeconds, Utc = utc.ToUniversalTime(), Read = true });
                    AddMessage(recipient, new PhoneSms { Id = messageId, From = account.Number, To = number, Text = text, Photo = command.Photo ?? "", Voice = command.Voice ?? "", VoiceSeconds = command.VoiceSeconds, Utc = utc.ToUniversalTime() });
                    change.Recipient = recipient.Player; change.Notice = "SMS enregistré et envoyé."; break;
                case "read":
                    // Marks as read only messages received from that number, and sets an empty
                    // notice so no text is shown.
                    foreach (var sms in account.Messages.Where(m => m.To == account.Number && m.From == number)) sms.Read = true; change.Notice = ""; break;
                default: throw new InvalidOperationException("Action téléphone inconnue.");
            }
            // The history keeps the newest 128 nonces, dropping the oldest first, which matches
            // the limit checked by Validate.
            account.RecentCommands.Add(command.Nonce); if (account.RecentCommands.Count > 128) account.RecentCommands.RemoveAt(0);
        });
        return change;
    }
    /// <summary>
    /// Drops the oldest messages from the front once the account holds more than 100.
    /// </summary>
    private static void AddMessage(PhoneAccount account, PhoneSms message) { account.Messages.Add(message); while (account.Messages.Count > MaxMessages) account.Messages.RemoveAt(0); }
    /// <summary>
    /// Records a nonce for an action carried out elsewhere. Returns false if it was already seen,
    /// or true after saving it in the same 128-entry history that Apply uses.
    /// </summary>
    public bool ReserveExternal(ulong actor, string nonce)
    {
        var account = Ensure(actor);
        if (!Guid.TryParseExact(nonce, "N", out _)) throw new InvalidOperationException("Commande invalide.");
        if (account.RecentCommands.Contains(nonce)) return false;
        Commit(() => { account.RecentCommands.Add(nonce); while (account.RecentCommands.Count > 128) account.RecentCommands.RemoveAt(0); });
        return true;
    }
    /// <summary>
    /// Repeats are detected by the nonce in the source's history. Each side gets an entry at index
    /// 0 (newest first), with the amount negated for the source, and lists are trimmed from the end
    /// to 20 entries.
    /// </summary>
    public void BankMovement(ulong from, ulong to, long amount, string nonce, DateTime utc)
    {
        var source = Ensure(from); var target = Ensure(to);
        if (source.Transactions.Any(t => t.Id == nonce)) return;
        Commit(() => { source.Transactions.Insert(0, new PhoneBankEntry { Id = nonce, Amount = -amount, Label = "Vers " + Display(target.Number), Utc = utc }); target.Transactions.Insert(0, new PhoneBankEntry { Id = nonce, Amount = amount, Label = "De " + Display(source.Number), Utc = utc }); while (source.Transactions.Count > 20) source.Transactions.RemoveAt(20); while (target.Transactions.Count > 20) target.Transactions.RemoveAt(20); });
    }
    public bool BankPinSet(ulong owner) => Ensure(owner).BankPinHash != "";
    public bool VerifyBankPin(ulong owner, string pin) { var account = Ensure(owner); return PhonePin.Verify(pin, account.BankPinSalt, account.BankPinHash); }
    /// <summary>
    /// Salt and hash are computed before Commit, so only the assignments are inside the rolled-back
    /// section.
    /// </summary>
    public void SetBankPin(ulong owner, string pin) { var account = Ensure(owner); string salt = PhonePin.Salt(), hash = PhonePin.Hash(pin, salt); Commit(() => { account.BankPinSalt = salt; account.BankPinHash = hash; }); }
    public bool PinSet(ulong owner) => Ensure(owner).PinHash != "";
    public bool VerifyPin(ulong owner, string pin) { var account = Ensure(owner); return PhonePin.Verify(pin, account.PinSalt, account.PinHash); }
    /// <summary>
    /// Also sets PinDigits to 4, so a fresh PIN never triggers the startup reset.
    /// </summary>
    public void SetPin(ulong owner, string pin) { var account = Ensure(owner); string salt = PhonePin.Salt(), hash = PhonePin.Hash(pin, salt); Commit(() => { account.PinSalt = salt; account.PinHash = hash; account.PinDigits = 4; }); }
    public List<string> DeletedPhotos(ulong owner) => Ensure(owner).GalleryDeleted.ToList();
    public List<string> Gallery(ulong owner) => Ensure(owner).Gallery.ToList();
    /// <summary>
    /// Ids already in the gallery or in the deleted list are ignored, so a deleted photo is not
    /// re-added while its id is remembered. New photos go to the front.
    /// </summary>
    public void AddPhoto(ulong owner, string id) { if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidOperationException("Photo invalide."); var account = Ensure(owner); if (account.GalleryDeleted.Contains(id) || account.Gallery.Contains(id)) return; if (account.Gallery.Count >= 100) throw new InvalidOperationException("Galerie pleine (100 photos)."); Commit(() => account.Gallery.Insert(0, id)); }
    public bool PhotoDeleted(ulong owner, string id) => Ensure(owner).GalleryDeleted.Contains(id);
    /// <summary>
    /// Moves the id from the gallery to the deleted list, which keeps its newest 200 ids. Deleting
    /// twice does nothing.
    /// </summary>
    public void DeletePhoto(ulong owner, string id) { if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidOperationException("Photo invalide."); var account = Ensure(owner); if (account.GalleryDeleted.Contains(id)) return; Commit(() => { account.Gallery.Remove(id); account.GalleryDeleted.Add(id); while (account.GalleryDeleted.Count > 200) account.GalleryDeleted.RemoveAt(0); }); }
    public string Wallpaper(ulong owner) => Ensure(owner).Wallpaper;
    public bool IsWallpaper(ulong owner, string id) => !string.IsNullOrEmpty(id) && Wallpaper(owner) == id;
    /// <summary>
    /// Null or "" clears the wallpaper. Any other id must be in this account's gallery.
    /// </summary>
    public void SetWallpaper(ulong owner, string id) { id ??= ""; var account = Ensure(owner); if (id != "" && (!Guid.TryParseExact(id, "N", out _) || !account.Gallery.Contains(id))) throw new InvalidOperationException("Choisir une photo de la Galerie de ce téléphone."); Commit(() => account.Wallpaper = id); }
    public bool CanReadVoice(ulong owner, string id) => Ensure(owner).Messages.Any(m => m.Voice == id);
    /// <summary>
    /// Searches every account, unlike CanReadPhoto, which checks a single player's wallpaper,
    /// gallery, contacts and messages.
    /// </summary>
    public bool PhotoReferenced(string photo) => db.Accounts.Any(a => a.Wallpaper == photo || a.Gallery.Contains(photo) || a.Contacts.Any(c => c.Photo == photo) || a.Messages.Any(m => m.Photo == photo));
    public bool CanReadPhoto(ulong player, string photo) => Ensure(player).Wallpaper == photo || Ensure(player).Gallery.Contains(photo) || Ensure(player).Contacts.Any(c => c.Photo == photo) || Ensure(player).Messages.Any(m => m.Photo == photo);
    /// <summary>
    /// Throws on malformed input through Normalize, and returns null when the number belongs to no
    /// account.
    /// </summary>
    public ulong? FindPlayer(string input) => numbers.TryGetValue(Normalize(input), out var a) ? a.Player : null;
    public void RecordCall(ulong caller, ulong callee, PhoneCallResult result)
    {
        var a = Ensure(caller); var b = Ensure(callee);
        // A call id already present on either side means the call was recorded, so nothing is
        // written twice.
        if (a.Calls.Any(c => c.Id == result.Id) || b.Calls.Any(c => c.Id == result.Id)) return;
        Commit(() => { a.Calls.Insert(0, new PhoneCallEntry { Id = result.Id, Number = b.Number, Outcome = result.Outcome, Incoming = false, Masked = result.Masked, Seconds = result.Seconds, Utc = result.Utc });
            // The caller always sees the callee's number, while the callee gets "" for a masked
            // call. Both lists stay newest first and are capped at 50.
            b.Calls.Insert(0, new PhoneCallEntry { Id = result.Id, Number = result.Masked ? "" : a.Number, Outcome = result.Outcome, Incoming = true, Masked = result.Masked, Seconds = result.Seconds, Utc = result.Utc });
            while (a.Calls.Count > 50) a.Calls.RemoveAt(50); while (b.Calls.Count > 50) b.Calls.RemoveAt(50); });
    }
    public PhoneView PrivateView(ulong id)
    {
        var a = Ensure(id);
        // Each entry is copied into a new object, so changes made through the view do not reach
        // the stored account.
        return new PhoneView { Player = id, Number = a.Number, Calls = a.Calls.Select(c => new PhoneCallEntry { Id = c.Id, Number = c.Number, Outcome = c.Outcome, Incoming = c.Incoming, Masked = c.Masked, Seconds = c.Seconds, Utc = c.Utc }).ToList(), Transactions = a.Transactions.Select(t => new PhoneBankEntry { Id = t.Id, Amount = t.Amount, Label = t.Label, Utc = t.Utc }).ToList(), Contacts = a.Contacts.Select(c => new PhoneContact { Number = c.Number, Name = c.Name, Photo = c.Photo }).ToList(), Messages = a.Messages.Select(m => new PhoneSms { Id = m.Id, From = m.From, To = m.To, Text = m.Text, Photo = m.Photo, Voice = m.Voice, VoiceSeconds = m.VoiceSeconds, Utc = m.Utc, Read = m.Read }).ToList() };
    }
}
