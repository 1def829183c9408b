/*
 * Routes phone data over LabFusion module messages. The host sends access updates and live call
 * state reliably to one client, clients send voice packets unreliably to the host, and the host
 * sends voice on to a chosen client. Each receiving handler checks role, sender and byte size
 * before decoding, then hands the result to a PhoneMod.Instance queue and swallows any exception.
 * Handlers receive nothing until PhoneLiveTransport.Register has added them.
 */
using System;
using System.Linq;
using System.Text.Json;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using UnityEngine;

namespace BravoLia.Telephone;

/// <summary>Module message: access update from the host/server about the local player's phone.</summary>
public sealed class PhoneAccessMessage : ModuleMessageHandler
{
    public override ExpectedReceiverType ExpectedReceiver => ExpectedReceiverType.ClientsOnly;

    protected override void OnHandleMessage(ReceivedMessage m)
    {
        // Rejects the message on the host, on server-side delivery, from any sender but 0 (a null
        // sender also fails, since null != 0 is true), or above 256 KiB, all before any decoding.
        if (NetworkInfo.IsHost || m.IsServerHandled || m.Sender != 0 || m.Bytes.Length > 256 * 1024) return;
        try
        {
            var v = JsonSerializer.Deserialize<PhoneAccessView>(m.ReadData<PhonePacket>().Payload);
            // Kept only when addressed to the local platform ID with protocol 16. A null result or
            // a mismatch is dropped silently, and malformed JSON ends in the empty catch.
            if (v is not null && v.Player == PlayerIDManager.LocalPlatformID && v.Protocol == 16)
                PhoneMod.Instance?.EnqueueAccess(v);
        }
        catch (Exception) { }
    }
}

/// <summary>Module message: one reliable DeviceLive state to a peer.</summary>
public sealed class WindyLiveMessage : ModuleMessageHandler
{
    public override ExpectedReceiverType ExpectedReceiver => ExpectedReceiverType.ClientsOnly;

    protected override void OnHandleMessage(ReceivedMessage m)
    {
        // Same gates as the access handler, but the size cap is 16000 bytes.
        if (NetworkInfo.IsHost || m.IsServerHandled || m.Sender != 0 || m.Bytes.Length > 16000) return;
        try
        {
            var v = JsonSerializer.Deserialize<WindyLiveView>(m.ReadData<PhonePacket>().Payload);
            if (v is not null && v.Player == PlayerIDManager.LocalPlatformID && v.Protocol == 16)
                PhoneMod.Instance?.EnqueueLive(v);
        }
        catch (Exception) { }
    }
}

/// <summary>Host end of the voice path; resolves the sender from the connection instead of trusting the packet.</summary>
public sealed class WindyLiveVoiceHost : ModuleMessageHandler
{
    public override ExpectedReceiverType ExpectedReceiver => ExpectedReceiverType.ServerOnly;
    protected override void OnHandleMessage(ReceivedMessage m)
    {
        // Accepts only on the host, for server-handled delivery with a known connection sender, up
        // to 50000 bytes.
        if (!NetworkInfo.IsHost || !m.IsServerHandled || m.Sender is null || m.Bytes.Length > 50000) return;
        try
        {
            // The sender comes from the connection. The ID-shaped field the packet carries is ignored
            // on this path.
            var sender = PlayerIDManager.GetPlayerID(m.Sender.Value);
            var pkt = m.ReadData<PhoneVoicePacket>();
            if (sender is not null && sender.IsValid && pkt.Read(out string token, out ulong _, out uint seq, out byte[] pcm))
                PhoneMod.Instance?.EnqueueLiveVoice(sender.PlatformID, token, seq, pcm, true);
        }
        catch (Exception) { }
    }
}

/// <summary>Client end of the same voice path; the host supplies the sender ID.</summary>
public sealed class WindyLiveVoiceClient : ModuleMessageHandler
{
    public override ExpectedReceiverType ExpectedReceiver => ExpectedReceiverType.ClientsOnly;
    protected override void OnHandleMessage(ReceivedMessage m)
    {
        if (NetworkInfo.IsHost || m.IsServerHandled || m.Sender != 0 || m.Bytes.Length > 50000) return;
        try
        {
            var pkt = m.ReadData<PhoneVoicePacket>();
            // Here the packet's second field is taken as the sender, because only host-relayed
            // messages get past the gate above. The final argument is false here and true in the
            // host handler.
            if (pkt.Read(out string token, out ulong sender, out uint seq, out byte[] pcm))
                PhoneMod.Instance?.EnqueueLiveVoice(sender, token, seq, pcm, false);
        }
        catch (Exception) { }
    }
}

public static class PhoneLiveTransport
{
    public static void Register()
    {
        // Each lookup skips registration when that handler type already exists, so calling
        // Register again adds no duplicates.
        if (ModuleMessageManager.GetHandlerByType(typeof(PhoneAccessMessage)) == null) ModuleMessageManager.RegisterHandler<PhoneAccessMessage>();
        if (ModuleMessageManager.GetHandlerByType(typeof(WindyLiveMessage)) == null) ModuleMessageManager.RegisterHandler<WindyLiveMessage>();
        if (ModuleMessageManager.GetHandlerByType(typeof(WindyLiveVoiceHost)) == null) ModuleMessageManager.RegisterHandler<WindyLiveVoiceHost>();
        if (ModuleMessageManager.GetHandlerByType(typeof(WindyLiveVoiceClient)) == null) ModuleMessageManager.RegisterHandler<WindyLiveVoiceClient>();
    }

    /// <summary>
    /// Access and State go on the reliable channel to a single target.
    /// </summary>
    public static void Access(PhoneAccessView v, byte target) => MessageRelay.RelayModule<PhoneAccessMessage, PhonePacket>(PhonePacket.From(v), new MessageRoute(target, NetworkChannel.Reliable));
    public static void State(WindyLiveView v, byte target) => MessageRelay.RelayModule<WindyLiveMessage, PhonePacket>(PhonePacket.From(v), new MessageRoute(target, NetworkChannel.Reliable));
    /// <summary>
    /// Voice always goes on the unreliable channel. Send goes to the server handler, and Voice goes
    /// to one client's handler.
    /// </summary>
    public static void Send(PhoneVoicePacket p) => MessageRelay.RelayModule<WindyLiveVoiceHost, PhoneVoicePacket>(p, new MessageRoute(RelayType.ToServer, NetworkChannel.Unreliable));
    public static void Voice(PhoneVoicePacket p, byte target) => MessageRelay.RelayModule<WindyLiveVoiceClient, PhoneVoicePacket>(p, new MessageRoute(target, NetworkChannel.Unreliable));
}
