/*
 * Carries live call audio and call state between players through the session host. A client wraps
 * each audio frame with its call id, speaker and sequence number and sends it unreliably to the
 * host. The host handler passes the frame to PhoneMod under the sender's own platform id, and
 * frames relayed to clients are accepted only from sender 0. Call state travels from host to
 * client as JSON on the reliable channel. Every handler swallows exceptions, so malformed messages
 * are dropped.
 */
using System.Buffers.Binary;
using System.Text.Json;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
namespace BravoLia.Telephone;
public sealed class PhoneVoicePacket:INetSerializable{
 /// <summary>
 /// Payload layout: bytes 0–15 hold the call Guid, 16–23 the speaker (little-endian), 24–27 the
 /// sequence, and the audio starts at byte 28. The largest payload, 28 + 49152 = 49180 bytes, stays
 /// under the 50000-byte limit the handlers check.
 /// </summary>
 public const int Header=28,MaxAudio=49_152;public byte[] Payload=[];
 public int? GetSize()=>4+Payload.Length;public void Serialize(INetSerializer serializer)=>serializer.SerializeValue(ref Payload);
 public static PhoneVoicePacket Create(string call,ulong speaker,uint sequence,byte[] audio){
  if(audio==null||audio.Length==0||audio.Length>MaxAudio)throw new InvalidOperationException("Trame vocale invalide.");
  var buffer=new byte[Header+audio.Length];
  // new Guid accepts any standard Guid string and throws on anything else; Read returns the id in
  // 32-digit N form.
  new Guid(call).ToByteArray().CopyTo(buffer,0);BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(16),speaker);
  BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(24),sequence);audio.CopyTo(buffer,Header);
  return new(){Payload=buffer};
 }
 public bool Read(out string call,out ulong speaker,out uint sequence,out byte[] audio){
  call="";speaker=0;sequence=0;audio=null!;
  // A payload that is only the header is rejected, so the audio read back is never empty.
  if(Payload==null||Payload.Length<=Header||Payload.Length>Header+MaxAudio)return false;
  call=new Guid(Payload.AsSpan(0,16)).ToString("N");speaker=BinaryPrimitives.ReadUInt64LittleEndian(Payload.AsSpan(16));
  sequence=BinaryPrimitives.ReadUInt32LittleEndian(Payload.AsSpan(24,4));audio=Payload.AsSpan(Header).ToArray();return true;
 }
}
public sealed class PhoneVoiceToHost:ModuleMessageHandler{
 public override ExpectedReceiverType ExpectedReceiver=>ExpectedReceiverType.ServerOnly;
 protected override void OnHandleMessage(ReceivedMessage message){
  if(!NetworkInfo.IsHost||!message.IsServerHandled||message.Sender==null||message.Bytes.Length>50000)return;
  try{var sender=PlayerIDManager.GetPlayerID(message.Sender.Value);if(sender==null||!sender.IsValid)return;
   // The speaker field in the packet is ignored. The speaker is the sender's own platform id, and
   // true marks arrival on the host side.
   var packet=message.ReadData<PhoneVoicePacket>();if(packet.Read(out string call,out _,out uint sequence,out byte[] audio))PhoneMod.Instance?.EnqueueVoice(sender.PlatformID,call,sequence,audio,true);}catch(Exception){}
 }
}
public sealed class PhoneVoiceToClient:ModuleMessageHandler{
 public override ExpectedReceiverType ExpectedReceiver=>ExpectedReceiverType.ClientsOnly;
 protected override void OnHandleMessage(ReceivedMessage message){
  // Clients accept frames only from sender id 0, and only when they are not hosting.
  if(NetworkInfo.IsHost||message.IsServerHandled||message.Sender!=0||message.Bytes.Length>50000)return;
  try{var packet=message.ReadData<PhoneVoicePacket>();if(packet.Read(out string call,out ulong speaker,out uint sequence,out byte[] audio))PhoneMod.Instance?.EnqueueVoice(speaker,call,sequence,audio,false);}catch(Exception){}
 }
}
public static class PhoneVoiceTransport{
 public static void Register(){
  // Each handler is registered only if absent, so calling Register more than once is harmless.
  if(ModuleMessageManager.GetHandlerByType(typeof(PhoneVoiceToHost))==null)ModuleMessageManager.RegisterHandler<PhoneVoiceToHost>();
  if(ModuleMessageManager.GetHandlerByType(typeof(PhoneVoiceToClient))==null)ModuleMessageManager.RegisterHandler<PhoneVoiceToClient>();
  if(ModuleMessageManager.GetHandlerByType(typeof(PhoneCallStateMessage))==null)ModuleMessageManager.RegisterHandler<PhoneCallStateMessage>();
 }
 public static void Send(PhoneVoicePacket packet)=>MessageRelay.RelayModule<PhoneVoiceToHost,PhoneVoicePacket>(packet,new(RelayType.ToServer,NetworkChannel.Unreliable));
 public static void Reply(PhoneVoicePacket packet,byte recipient)=>MessageRelay.RelayModule<PhoneVoiceToClient,PhoneVoicePacket>(packet,new(recipient,NetworkChannel.Unreliable));
 /// <summary>
 /// Unlike audio frames, call state is sent on the reliable channel.
 /// </summary>
 public static void State(PhoneCallUpdate update,byte recipient)=>MessageRelay.RelayModule<PhoneCallStateMessage,PhonePacket>(PhonePacket.From(update),new(recipient,NetworkChannel.Reliable));
}
public sealed class PhoneCallStateMessage:ModuleMessageHandler{
 public override ExpectedReceiverType ExpectedReceiver=>ExpectedReceiverType.ClientsOnly;
 protected override void OnHandleMessage(ReceivedMessage message){
  if(NetworkInfo.IsHost||message.IsServerHandled||message.Sender!=0||message.Bytes.Length>4096)return;
  try{var bytes=message.ReadData<PhonePacket>().Payload;if(bytes==null||bytes.Length>4000)return;
   // An update is dropped unless its protocol is 16 and it is addressed to the local player's
   // platform id.
   var update=JsonSerializer.Deserialize<PhoneCallUpdate>(bytes);if(update!=null&&update.Protocol==16&&update.Player==PlayerIDManager.LocalPlatformID)PhoneMod.Instance?.EnqueueCall(update);}catch(Exception){}
 }
}
