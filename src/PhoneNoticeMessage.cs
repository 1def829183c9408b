/*
 * Client-side receiver for phone notices: a message passes only when this machine is not the host,
 * it is not server-handled, its sender ID is 0 and it is at most 4096 bytes. Its JSON payload then
 * becomes a PhoneNotice queued on the mod instance.
 */
namespace BravoLia.Telephone;

using System.Text.Json;
using LabFusion.Network;
using LabFusion.SDK.Modules;

public sealed class PhoneNoticeMessage : ModuleMessageHandler
{
    public override ExpectedReceiverType ExpectedReceiver => ExpectedReceiverType.Both;

    protected override void OnHandleMessage(ReceivedMessage message)
    {
        if (NetworkInfo.IsHost || message.IsServerHandled
            || message.Sender != 0
            || message.Bytes.Length > 4096)
        {
            return;
        }

        try
        {
            byte[] payload = message.ReadData<PhonePacket>().Payload;
            // Second cap on the inner payload, checked before JSON parsing.
            if (payload.Length > 4000)
            {
                return;
            }

            PhoneNotice? notice = JsonSerializer.Deserialize<PhoneNotice>(payload);
            if (notice != null)
            {
                PhoneMod.Instance?.EnqueueNotice(notice);
            }
        }
        catch (Exception)
        {
        }
    }
}
