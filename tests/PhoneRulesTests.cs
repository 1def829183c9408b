/*
 * These tests check the static phone rule helpers and the stateful PIN lockout, media chunk
 * assembler and ambient audio buffer against fixed inputs and times. Each test builds fresh
 * objects, so no state is carried from one test to another. Times are passed in as plain numbers,
 * so blocking and expiry can be checked without waiting.
 */
using BravoLia.Telephone;
using Xunit;

namespace BravoLia.Telephone.Tests;

public class PhoneRulesTests
{
    [Fact]
    public void NumbersAreNormalizedToTenDigits()
    {
        // Spaces, dashes and dots are removed before the length check, and the ten digits are
        // kept.
        Assert.Equal("0612345678", PhoneService.Normalize("06 12-34.56 78"));
        Assert.Throws<InvalidOperationException>(() => PhoneService.Normalize("0612"));
    }

    [Fact]
    public void PinIsFourDigitsAndVerifiesOnlyAgainstItsOwnHash()
    {
        Assert.True(PhonePin.Valid("0123"));
        Assert.All(new[] { "123", "12345", "12a4", null }, p => Assert.False(PhonePin.Valid(p)));
        // The salt and hash come from the same helpers that Verify uses later, so a match depends
        // only on the PIN and the salt.
        string salt = PhonePin.Salt(), hash = PhonePin.Hash("0123", salt);
        Assert.True(PhonePin.Verify("0123", salt, hash));
        Assert.False(PhonePin.Verify("0124", salt, hash));
        // A salt that is not valid base64, or a null salt, makes Verify return false rather than
        // throw.
        Assert.False(PhonePin.Verify("0123", "pas du base64", hash));
        Assert.False(PhonePin.Verify("0123", null, hash));
        Assert.Throws<InvalidOperationException>(() => PhonePin.Hash("12", salt));
    }

    [Fact]
    public void FiveWrongPinsBlockThirtySecondsThenTheRightOneUnlocks()
    {
        var access = new PhoneAccess();
        // With that flag false the call is refused, even though the check given would accept any
        // PIN.
        Assert.Throws<InvalidOperationException>(() => access.Unlock(1, 1, 7, "1234", false, p => true, 0));
        for (int i = 0; i < 5; i++) Assert.Equal("Code incorrect.", Assert.Throws<InvalidOperationException>(() => access.Unlock(1, 1, 7, "0000", true, p => p == "1234", 10)).Message);
        // The five failures happen at time 10. At time 39 the actor is still blocked, since 39 is
        // less than 10 + 30, so even the right PIN is rejected.
        Assert.Contains("Trop de tentatives", Assert.Throws<InvalidOperationException>(() => access.Unlock(1, 1, 7, "1234", true, p => p == "1234", 39)).Message);
        // At 41 the block has ended, and the right PIN returns a token that Get reports for actor
        // 1.
        string token = access.Unlock(1, 1, 7, "1234", true, p => p == "1234", 41);
        Assert.Equal(token, access.Get(1)?.Token);
        // A second actor unlocking the same device takes it over.
        access.Unlock(2, 1, 7, "1234", true, p => true, 42);
        Assert.Null(access.Get(1));
    }

    [Fact]
    public void BankAmountsAreWholePositiveDigitStrings()
    {
        Assert.True(PhoneBankRules.Amount("0005", out long five)); Assert.Equal(5, five);
        // Zero, signs, spaces, commas, the empty string, null and a thirteen-digit string are all
        // rejected. Leading zeros, as in "0005", are accepted.
        Assert.All(new[] { "0", "-5", " 5", "5,0", "", "1234567890123", null }, a => Assert.False(PhoneBankRules.Amount(a, out _)));
    }

    [Fact]
    public void DialHashMasksTheCallAndLongInputIsRefused()
    {
        Assert.Equal("0612345678", PhoneDial.Parse(" #06 12 34 56 78", out bool masked)); Assert.True(masked);
        PhoneDial.Parse("0612345678", out masked); Assert.False(masked);
        // A leading blank run of 32 characters is enough to refuse the input, even though the
        // number itself is valid.
        Assert.Throws<InvalidOperationException>(() => PhoneDial.Parse(new string(' ', 32) + "0612345678", out _));
        Assert.Equal("# 06 12 34 56 78", PhoneDial.Display("#0612345678"));
    }

    [Fact]
    public void ChunksAreReassembledInAnyOrderOnceEachAndBadOnesRefused()
    {
        string id = Guid.NewGuid().ToString("N");
        byte[] bytes = Enumerable.Range(0, 30000).Select(i => (byte)i).ToArray();
        var chunks = PhoneMediaRules.Split("s", id, "upload", bytes);
        // 30000 bytes yield three chunks, so each chunk holds between 10000 and 14999 bytes.
        Assert.Equal(3, chunks.Length);
        var assembler = new PhoneMediaAssembler();
        Assert.Null(assembler.Add(1, chunks[2], 0));
        // A repeated chunk is ignored, and the whole buffer is returned only when the last missing
        // chunk arrives.
        Assert.Null(assembler.Add(1, chunks[2], 0));
        Assert.Null(assembler.Add(1, chunks[0], 0));
        Assert.Equal(bytes, assembler.Add(1, chunks[1], 0));
        // Once the transfer is complete, the same id starts a new pending transfer. Expire(40)
        // drops it, so chunks 1 and 2 added afterwards cannot complete it.
        Assert.Null(assembler.Add(1, chunks[0], 20));
        assembler.Expire(40);
        Assert.Null(assembler.Add(1, chunks[1], 40));
        Assert.Null(assembler.Add(1, chunks[2], 40));
        // A chunk whose total count differs from the count stored for the pending transfer is
        // refused.
        chunks[0].Count = 4;
        Assert.Throws<InvalidOperationException>(() => assembler.Add(1, chunks[0], 40));
        Assert.Throws<InvalidOperationException>(() => PhoneMediaRules.Split("s", id, "video", bytes));
        Assert.Throws<InvalidOperationException>(() => PhoneMediaRules.Split("s", "pas-un-id", "upload", bytes));
        var many = new PhoneMediaAssembler();
        // Filling actor 2 up to MaxPending distinct ids means one more new id is refused.
        for (int i = 0; i < PhoneMediaAssembler.MaxPending; i++) many.Add(2, PhoneMediaRules.Split("s", Guid.NewGuid().ToString("N"), "upload", bytes)[0], 0);
        Assert.Throws<InvalidOperationException>(() => many.Add(2, chunks[0], 0));
    }

    [Fact]
    public void JpegCheckReadsTheFrameSizeBetweenStartAndEnd()
    {
        // The helper builds a start marker, optional extra segments, a frame header and an end
        // marker.
        byte[] Jpeg(byte sof, params byte[] before) => new byte[] { 0xFF, 0xD8 }.Concat(before)
            .Concat(new byte[] { 0xFF, sof, 0, 11, 8, 0x01, 0xE0, 0x02, 0x80, 1, 1, 0x11, 0 }).Concat(new byte[] { 0xFF, 0xD9 }).ToArray();
        Assert.True(PhoneMediaRules.Jpeg(Jpeg(0xC0), 640, 480));
        Assert.True(PhoneMediaRules.Jpeg(Jpeg(0xC2, 0xFF, 0xC4, 0, 2), 640, 480));
        // JPEG frame headers store the height before the width, so swapping the expected size
        // fails.
        Assert.False(PhoneMediaRules.Jpeg(Jpeg(0xC0), 480, 640));
        // A start-of-scan segment placed before the frame header makes the check fail.
        Assert.False(PhoneMediaRules.Jpeg(Jpeg(0xC0, 0xFF, 0xDA, 0, 2), 640, 480));
        Assert.False(PhoneMediaRules.Jpeg(Jpeg(0xC0)[..^1], 640, 480));
    }

    [Fact]
    public void WindyHandleIsLoweredAndKeepsOnlyAllowedCharacters()
    {
        Assert.Equal("invite_1.b", PhoneWindy.Handle(" @Invite_1.b "));
        // The accepted length is more than two and fewer than 21 characters. Accented letters and
        // spaces are refused.
        Assert.All(new[] { "ab", "é_abc", "un pseudo", new string('a', 21) }, h => Assert.Throws<InvalidOperationException>(() => PhoneWindy.Handle(h)));
    }

    [Fact]
    public void EnglishTranslatesTableEntriesStatusesWithNumbersAndDatesFrenchStays()
    {
        Assert.Equal("Back", PhoneLanguage.Text("en", "Retour"));
        // The table lookup is case-sensitive, and unknown text is returned unchanged.
        Assert.Equal("retour", PhoneLanguage.Text("en", "retour"));
        Assert.Equal("Retour", PhoneLanguage.Text("fr", "Retour"));
        Assert.Equal("Transfer received: 50 $ from 06 12", PhoneLanguage.Status("en", "Virement reçu : 50 $ de 06 12"));
        // A status that matches no pattern stays in French.
        Assert.Equal("Virement effectué : 1 000 $.", PhoneLanguage.Status("en", "Virement effectué : 1 000 $."));
        var friday = new DateTime(2026, 8, 7);
        Assert.Equal(("Friday 7 August", "vendredi 7 août"), (PhoneLanguage.Date("en", friday), PhoneLanguage.Date("fr", friday)));
        Assert.False(PhoneLanguage.Valid("de"));
    }

    [Fact]
    public void AmbientMixAddsAllowedNearbyVoicesAndSoftLimitsPeaks()
    {
        var buffer = new PhoneAmbientBuffer();
        short[] own = { 32000, 0 };
        Assert.Same(own, buffer.Mix(own, 48000, 0, _ => true));
        buffer.Add(1, new short[] { 32000, 10000 }, 48000, 0.5f, 0);
        buffer.Add(2, new short[] { 20000, 20000 }, 48000, 0.5f, 0);
        // Only voice 1 passes the filter. Half of 10000 added to 0 gives about 5000, while 32000
        // plus 16000 is softly limited just below 32767.
        short[] mix = buffer.Mix(own, 48000, 0.1, id => id == 1);
        Assert.InRange(mix[0], 31000, 32767);
        Assert.InRange(mix[1], 4990, 5010);
        // By time 0.5 the buffered voices no longer count, so the caller's own array comes back.
        Assert.Same(own, buffer.Mix(own, 48000, 0.5, _ => true));
    }
}
