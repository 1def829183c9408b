/*
 * Holds phone settings with defaults. Validate throws one InvalidOperationException when any field
 * leaves its allowed set, and Copy gives an independent duplicate.
 */
namespace BravoLia.Telephone;

public sealed class PhonePreferences
{
    public string Theme { get; set; } = "light";
    public string Language { get; set; } = "fr";
    public int CallTone { get; set; }
    public int MessageTone { get; set; }
    public int VideoFps { get; set; } = 15;
    public int PhotoFps { get; set; } = 30;
    public float RingVolume { get; set; } = 1;

    public void Validate()
    {
        // Allowed values: theme light or dark, video 8, 15 or 24 fps, photo 15, 30 or 45 fps, a
        // finite ring volume from 0 to 1, and tones from 0 to 3.
        if (Theme != "light" && Theme != "dark"
            || !PhoneLanguage.Valid(Language)
            || VideoFps != 8 && VideoFps != 15 && VideoFps != 24
            || PhotoFps != 15 && PhotoFps != 30 && PhotoFps != 45
            || !float.IsFinite(RingVolume) || RingVolume < 0 || RingVolume > 1
            || CallTone < 0 || CallTone > 3 || MessageTone < 0 || MessageTone > 3)
            throw new InvalidOperationException("Sonnerie invalide.");
    }

    /// <summary>
    /// Copies each property one by one, so a new property must be added here too.
    /// </summary>
    public PhonePreferences Copy() => new()
    {
        Theme = Theme,
        Language = Language,
        CallTone = CallTone,
        MessageTone = MessageTone,
        RingVolume = RingVolume,
        VideoFps = VideoFps,
        PhotoFps = PhotoFps
    };
}
