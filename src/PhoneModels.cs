/*
 * The data the phone keeps and exchanges as JSON: the accounts database saved in accounts.json,
 * the commands a player sends to the host (PhonePacket, Protocol 16), the private view the host
 * publishes back, the notices sent to nearby players, and the host's configuration.json with its
 * screen placement. Defaults are the values PhoneService.Validate accepts for a new account.
 */
namespace BravoLia.Telephone;

public sealed class PhoneDatabase
{
    public int Version { get; set; } = 1;
    public int NextNumber { get; set; } = 1;
    /// <summary>False in files written before numbers were random; PhoneService migrates those.</summary>
    public bool RandomNumbers { get; set; }
    public List<PhoneAccount> Accounts { get; set; } = new();
}

public sealed class PhoneAccount
{
    public ulong Player { get; set; }
    public string Number { get; set; } = "";
    public string PinSalt { get; set; } = "";
    public string PinHash { get; set; } = "";
    public int PinDigits { get; set; } = 4;
    public string BankPinSalt { get; set; } = "";
    public string BankPinHash { get; set; } = "";
    public string Wallpaper { get; set; } = "";
    public List<PhoneContact> Contacts { get; set; } = new();
    public List<PhoneSms> Messages { get; set; } = new();
    public List<PhoneCallEntry> Calls { get; set; } = new();
    public List<PhoneBankEntry> Transactions { get; set; } = new();
    public List<string> Gallery { get; set; } = new();
    public List<string> GalleryDeleted { get; set; } = new();
    public List<string> RecentCommands { get; set; } = new();
}

public sealed class PhoneContact
{
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    public string Photo { get; set; } = "";
}

public sealed class PhoneSms
{
    public string Id { get; set; } = "";
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string Text { get; set; } = "";
    public string Photo { get; set; } = "";
    public string Voice { get; set; } = "";
    public int VoiceSeconds { get; set; }
    public DateTime Utc { get; set; }
    public bool Read { get; set; }
}

public sealed class PhoneCallEntry
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    public string Outcome { get; set; } = "";
    public bool Incoming { get; set; }
    public bool Masked { get; set; }
    public int Seconds { get; set; }
    public DateTime Utc { get; set; }
}

public sealed class PhoneBankEntry
{
    public string Id { get; set; } = "";
    public long Amount { get; set; }
    public string Label { get; set; } = "";
    public DateTime Utc { get; set; }
}

/// <summary>What PhoneService.Apply did: the text to show, whom to notify, and whether the nonce was a replay.</summary>
public sealed class PhoneChange
{
    public string Notice { get; set; } = "";
    public ulong? Recipient { get; set; }
    public bool Duplicate { get; set; }
}

/// <summary>One player's request to the host; the host trusts the sender id, not these fields.</summary>
public sealed class PhoneCommand
{
    public int Protocol { get; set; } = 16;
    public string Operation { get; set; } = "";
    public string Session { get; set; } = "";
    public string Nonce { get; set; } = "";
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    public string Text { get; set; } = "";
    public string Call { get; set; } = "";
    public bool VoiceReady { get; set; }
    public bool ListenReady { get; set; }
    public bool Enabled { get; set; }
    public long Amount { get; set; }
    public string Photo { get; set; } = "";
    public string Voice { get; set; } = "";
    public int VoiceSeconds { get; set; }
    public int Offset { get; set; }
    public ulong Owner { get; set; }
    public ushort? Device { get; set; }
    public string Access { get; set; } = "";
    public int Epoch { get; set; }
}

/// <summary>Everything one player sees of their own account, as the host last published it.</summary>
public sealed class PhoneView
{
    public int Protocol { get; set; } = 16;
    public ulong Player { get; set; }
    public string Number { get; set; } = "";
    public string Session { get; set; } = "";
    public long Revision { get; set; }
    public string Scene { get; set; } = "";
    public ushort? Device { get; set; }
    public List<PhoneDeviceInfo> Devices { get; set; } = new();
    public string DeviceStatus { get; set; } = "";
    public string Notice { get; set; } = "";
    public PhoneConfiguration Configuration { get; set; } = new();
    public PhoneCallView Call { get; set; } = new();
    public long CallRevision { get; set; }
    public bool BankReady { get; set; }
    public long Balance { get; set; }
    public List<PhoneCallEntry> Calls { get; set; } = new();
    public List<PhoneBankEntry> Transactions { get; set; } = new();
    public List<PhoneContact> Contacts { get; set; } = new();
    public List<PhoneSms> Messages { get; set; } = new();
}

/// <summary>A short message to one player: a shared number, a gallery removal, an upload result, a transfer.</summary>
public sealed class PhoneNotice
{
    public int Protocol { get; set; } = 16;
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public ulong Player { get; set; }
    public string Session { get; set; } = "";
    public ulong Owner { get; set; }
    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";
    public string Number { get; set; } = "";
    public string Text { get; set; } = "";
}

/// <summary>The host's configuration.json, also sent to every player inside the view.</summary>
public sealed class PhoneConfiguration
{
    public string Barcode { get; set; } = "BravoLia.Telephone.Spawnable.Phone";
    public bool AutoSpawn { get; set; } = true;
    public ScreenSettings Screen { get; set; } = new();

    /// <summary>Throws when a value is out of range; rotations are brought back to 0–359°.</summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Barcode) || Barcode.Length > 256 || Screen == null) throw new InvalidOperationException("Configuration invalide.");
        Screen.Validate();
    }
}

/// <summary>The player's offsets to the screen that PhoneSurface fits on the phone body.</summary>
public sealed class ScreenSettings
{
    public bool ReverseFace { get; set; }
    public float SizeMultiplier { get; set; } = 1;
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float RotationX { get; set; }
    public float RotationY { get; set; }
    public float RotationZ { get; set; }

    public void Validate()
    {
        float[] offsets = [X, Y, Z, RotationX, RotationY, RotationZ];
        if (!float.IsFinite(SizeMultiplier) || SizeMultiplier < 0.25f || SizeMultiplier > 4 || offsets.Any(v => !float.IsFinite(v)) || Math.Abs(X) > 0.5f || Math.Abs(Y) > 0.5f || Math.Abs(Z) > 0.5f)
            throw new InvalidOperationException("Réglage de l'écran hors limites.");
        RotationX = (RotationX % 360 + 360) % 360; RotationY = (RotationY % 360 + 360) % 360; RotationZ = (RotationZ % 360 + 360) % 360;
    }
}
