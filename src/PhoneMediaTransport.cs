/*
 * Media chunks travel as JSON in a PhonePacket: to the host, which queues them under the sender's
 * platform ID, and back to one player from sender 0. Camera frames take the unreliable channel,
 * everything else the reliable one. Windy feed pages go from the host to one player the same way.
 */
using System.Text.Json;
using LabFusion.Network;
using LabFusion.SDK.Modules;

namespace BravoLia.Telephone;

public static class PhoneMediaTransport
{
    /// <summary>
    /// Each handler is registered only when none exists for its type yet, so calling Register again
    /// does not add a second one.
    /// </summary>
    public static void Register()
    {
        if (ModuleMessageManager.GetHandlerByType(typeof(PhoneMediaToHost)) == null)
            ModuleMessageManager.RegisterHandler<PhoneMediaToHost>();
        if (ModuleMessageManager.GetHandlerByType(typeof(PhoneMediaToClient)) == null)
            ModuleMessageManager.RegisterHandler<PhoneMediaToClient>();
    }

    /// <summary>
    /// Only "live" and "video" chunks, the camera frames, take the unreliable channel; photos and
    /// voice notes always go reliably.
    /// </summary>
    private static NetworkChannel Channel(PhoneMediaChunk chunk) => PhoneMediaRules.Stream(chunk.Kind) ? NetworkChannel.Unreliable : NetworkChannel.Reliable;

    public static void Send(PhoneMediaChunk chunk) => MessageRelay.RelayModule<PhoneMediaToHost, PhonePacket>(
        PhonePacket.From(chunk), new MessageRoute(RelayType.ToServer, Channel(chunk)));

    /// <summary>
    /// The byte id routes the chunk to that one player, unlike Send, which always targets the
    /// server.
    /// </summary>
    public static void Reply(PhoneMediaChunk chunk, byte id) => MessageRelay.RelayModule<PhoneMediaToClient, PhonePacket>(
        PhonePacket.From(chunk), new MessageRoute(id, Channel(chunk)));
}

public sealed class PhoneMediaToHost : ModuleMessageHandler
{
    public override ExpectedReceiverType ExpectedReceiver => ExpectedReceiverType.ServerOnly;
    protected override void OnHandleMessage(ReceivedMessage message)
    {
        // A chunk's 12000 data bytes take 16000 in base64, so 20000 leaves room for the rest.
        if (!NetworkInfo.IsHost || !message.IsServerHandled || !message.Sender.HasValue || message.Bytes.Length > 20480) return;
        // A failure in any step below, such as bad JSON or an unknown sender, drops the message
        // without any effect.
        try
        {
            // The queue key is the platform ID resolved from the network sender, not the Owner
            // field inside the chunk, so a player cannot queue chunks under someone else.
            var sender = LabFusion.Player.PlayerIDManager.GetPlayerID(message.Sender.Value);
            if (sender == null || !sender.IsValid) return;
            byte[] payload = message.ReadData<PhonePacket>().Payload;
            // The payload is capped below the 20480-byte message limit checked above, before JSON
            // parsing.
            if (payload == null || payload.Length > 20000) return;
            var chunk = JsonSerializer.Deserialize<PhoneMediaChunk>(payload);
            // The last argument is true on this host path and false in PhoneMediaToClient.
            if (chunk != null) PhoneMod.Instance?.Media?.Enqueue(sender.PlatformID, chunk, true);
        }
        catch (Exception) { }
    }
}

public sealed class PhoneMediaToClient : ModuleMessageHandler
{
    public override ExpectedReceiverType ExpectedReceiver => ExpectedReceiverType.ClientsOnly;
    protected override void OnHandleMessage(ReceivedMessage message)
    {
        // Clients accept only messages relayed from sender 0, and a host ignores this handler
        // entirely.
        if (NetworkInfo.IsHost || message.IsServerHandled || message.Sender != 0 || message.Bytes.Length > 20480) return;
        try
        {
            byte[] payload = message.ReadData<PhonePacket>().Payload;
            if (payload == null || payload.Length > 20000) return;
            var chunk = JsonSerializer.Deserialize<PhoneMediaChunk>(payload);
            // Replies are queued under actor 0 instead of a peer's platform ID.
            if (chunk != null) PhoneMod.Instance?.Media?.Enqueue(0, chunk, false);
        }
        catch (Exception) { }
    }
}

public static class PhoneWindyTransport
{
    public static void Register()
    {
        if (ModuleMessageManager.GetHandlerByType(typeof(PhoneWindyMessage)) == null)
            ModuleMessageManager.RegisterHandler<PhoneWindyMessage>();
    }

    /// <summary>
    /// Windy pages always use the reliable channel, whatever their content.
    /// </summary>
    public static void Reply(WindyView view, byte id) => MessageRelay.RelayModule<PhoneWindyMessage, PhonePacket>(
        PhonePacket.From(view), new MessageRoute(id, NetworkChannel.Reliable));
}

public sealed class PhoneWindyMessage : ModuleMessageHandler
{
    public override ExpectedReceiverType ExpectedReceiver => ExpectedReceiverType.ClientsOnly;
    protected override void OnHandleMessage(ReceivedMessage message)
    {
        // Windy messages have tighter limits than media: 16384 bytes per message and 16000 for the
        // payload.
        if (NetworkInfo.IsHost || message.IsServerHandled || message.Sender != 0 || message.Bytes.Length > 16384) return;
        try
        {
            byte[] payload = message.ReadData<PhonePacket>().Payload;
            if (payload == null || payload.Length > 16000) return;
            var view = JsonSerializer.Deserialize<WindyView>(payload);
            // A page addressed to another player is dropped, so only its recipient queues it.
            if (view != null && view.Player == LabFusion.Player.PlayerIDManager.LocalPlatformID) PhoneMod.Instance?.EnqueueWindy(view);
        }
        catch (Exception) { }
    }
}
