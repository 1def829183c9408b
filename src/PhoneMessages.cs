/*
 * Phone traffic travels as JSON in UTF-8, wrapped in a single byte-array packet. The host alone
 * accepts commands; it checks the sender and sizes before queueing each one under the sender's
 * platform ID. Clients accept views only from sender 0, and only those addressed to the local
 * player with protocol 16.
 */
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;
using System;
using System.Text.Json;

namespace BravoLia.Telephone;

/// <summary>Trafic du téléphone. Le payload sérialisé en UTF-8 est relayé par le serveur.</summary>
public sealed class PhonePacket : INetSerializable
{
	public byte[] Payload = Array.Empty<byte>();
	/// <summary>
	/// Reported size is the payload length plus four bytes, so a 100-byte JSON payload gives 104.
	/// </summary>
	public int? GetSize() => 4 + Payload.Length;
	public void Serialize(INetSerializer serializer) => serializer.SerializeValue(ref Payload);
	public static PhonePacket From<T>(T value) => new() { Payload = JsonSerializer.SerializeToUtf8Bytes(value) };
}

public sealed class PhoneCommandMessage : ModuleMessageHandler
{
	public override LabFusion.Network.ExpectedReceiverType ExpectedReceiver => LabFusion.Network.ExpectedReceiverType.ServerOnly;
	protected override void OnHandleMessage(LabFusion.Network.ReceivedMessage message)
	{
		// Oversized or non-server-handled messages, and messages with no sender, are dropped
		// before any parsing.
		if (!LabFusion.Network.NetworkInfo.IsHost || !message.IsServerHandled || !message.Sender.HasValue || message.Bytes.Length > 8192) return;
		try
		{
			LabFusion.Player.PlayerID? sender = LabFusion.Player.PlayerIDManager.GetPlayerID(message.Sender.Value);
			if (sender == null || !sender.IsValid) return;
			byte[] payload = message.ReadData<PhonePacket>().Payload;
			if (payload == null || payload.Length > 8000) return;
			PhoneCommand? command = JsonSerializer.Deserialize<PhoneCommand>(payload);
			// The command is queued under the network sender's platform ID, not under any identity
			// the JSON might carry.
			if (command != null) PhoneMod.Instance?.Enqueue(sender.PlatformID, command);
		}
		catch (Exception) { }
	}
}

public sealed class PhoneViewMessage : ModuleMessageHandler
{
	public override LabFusion.Network.ExpectedReceiverType ExpectedReceiver => LabFusion.Network.ExpectedReceiverType.ClientsOnly;
	protected override void OnHandleMessage(LabFusion.Network.ReceivedMessage message)
	{
		// Sender 0 is the only accepted source; messages from any other sender are ignored.
		if (LabFusion.Network.NetworkInfo.IsHost || message.IsServerHandled || message.Sender != 0 || message.Bytes.Length > 262144) return;
		try
		{
			byte[] payload = message.ReadData<PhonePacket>().Payload;
			if (payload == null || payload.Length > 260000) return;
			PhoneView? view = JsonSerializer.Deserialize<PhoneView>(payload);
			// Views for another player, or with any other protocol number, are dropped. Malformed
			// JSON is swallowed by the catch.
			if (view != null && view.Player == LabFusion.Player.PlayerIDManager.LocalPlatformID && view.Protocol == 16)
				PhoneMod.Instance?.Enqueue(view);
		}
		catch (Exception) { }
	}
}
