/*
 * Defines the loudspeaker audio packet and its client receiver. A packet is a 16-byte GUID built
 * from the call token, then a little-endian 16-bit device number, then the bytes of a voice frame.
 * Read reverses this and passes the tail to PhoneVoicePacket to get the call, actor, sequence and
 * audio.
 */
namespace BravoLia.Telephone;

using System.Buffers.Binary;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;

public sealed class PhoneSpeakerPacket : INetSerializable
{
    public byte[] Payload = [];

    /// <summary>
    /// Size is an int-sized length prefix plus the payload bytes.
    /// </summary>
    public int? GetSize() => sizeof(int) + Payload.Length;
    public void Serialize(INetSerializer serializer) => serializer.SerializeValue(ref Payload);

    public static PhoneSpeakerPacket Create(string token, ushort device, PhoneVoicePacket frame)
    {
        byte[] packet = new byte[18 + frame.Payload.Length];
        // new Guid throws when token is not a GUID string, and Read gives the token back in
        // 32-digit "N" form.
        new Guid(token).ToByteArray().CopyTo(packet, 0);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(16, 2), device);
        frame.Payload.CopyTo(packet, 18);
        return new() { Payload = packet };
    }

    public bool Read(out string token, out ushort device, out string call,
        out ulong actor, out uint seq, out byte[] audio)
    {
        token = call = "";
        device = 0;
        actor = 0;
        seq = 0;
        audio = null!;
        // At least 47 bytes means the 18-byte header plus at least 29 bytes of voice frame.
        if (Payload == null || Payload.Length < 47
            || Payload.Length > 49200)
        {
            return false;
        }
        token = new Guid(Payload.AsSpan(0, 16)).ToString("N");
        device = BinaryPrimitives.ReadUInt16LittleEndian(
            Payload.AsSpan(16, sizeof(ushort)));
        return new PhoneVoicePacket
        {
            Payload = Payload.AsSpan(18).ToArray()
        }.Read(out call, out actor, out seq, out audio);
    }
}

public sealed class PhoneSpeakerMessage : ModuleMessageHandler
{
    public override ExpectedReceiverType ExpectedReceiver =>
        ExpectedReceiverType.Both;

    protected override void OnHandleMessage(ReceivedMessage message)
    {
        if (NetworkInfo.IsHost || message.IsServerHandled
            || message.Sender != 0
            || message.Bytes.Length > 50000)
        {
            return;
        }

        try
        {
            PhoneSpeakerPacket packet =
                message.ReadData<PhoneSpeakerPacket>();
            // Read acts as a validation gate: the parsed values are not used here, and the whole
            // packet is queued, so the consumer reads it again.
            if (packet.Read(
                out string token,
                out ushort device,
                out string call,
                out ulong actor,
                out uint seq,
                out byte[] audio))
            {
                PhoneMod.Instance?.EnqueueSpeaker(packet);
            }
        }
        catch (Exception)
        {
        }
    }
}
