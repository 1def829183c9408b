/*
 * Holds the saved record of one owner's device: whether it has a code, whether it is parked, its
 * Placement, and its X, Y, Z and Yaw values.
 */
namespace BravoLia.Telephone;

/// <summary>Stored state of one per-owner device.</summary>
public sealed class PhoneDeviceInfo
{
    public ulong Owner { get; set; }
    public ushort Device { get; set; }
    public bool PinSet { get; set; }
    public bool Parked { get; set; }
    public long Placement { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float Yaw { get; set; }
}
