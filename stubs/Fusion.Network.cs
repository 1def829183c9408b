// Stand-in for the multiplayer library's players and messages (LabFusion.Network, .Serialization,
// .SDK.Modules, .Player, .SDK.Metadata): players come from the in-process lobby, and a module
// message is serialized by its packet's own Serialize, carried to the receiving player's seat and
// handed, on that player's next frame, to the handler that player registered.
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using LabFusion.SDK.Metadata;
using Stubs;

namespace LabFusion.Network
{
    public enum ExpectedReceiverType { ServerOnly, ClientsOnly, Both }
    public enum NetworkChannel { Reliable, Unreliable }
    public enum RelayType { None, ToServer, ToClients, ToOtherClients, ToTarget }

    public static class NetworkInfo
    {
        public static bool HasServer => Lobby.Local != null;
        public static bool IsHost => Lobby.Local?.PlayerID.SmallID == 0;
    }

    public readonly struct MessageRoute
    {
        public readonly RelayType Type;
        public readonly byte? Target;
        public readonly NetworkChannel Channel;
        public MessageRoute(byte target, NetworkChannel channel) { Type = RelayType.ToTarget; Target = target; Channel = channel; }
        public MessageRoute(RelayType type, NetworkChannel channel) { Type = type; Target = null; Channel = channel; }
    }

    public static class CommonMessageRoutes
    {
        public static readonly MessageRoute ReliableToServer = new(RelayType.ToServer, NetworkChannel.Reliable);
    }

    public readonly struct ReceivedMessage
    {
        public bool IsServerHandled { get; init; }
        public byte? Sender { get; init; }
        public byte[] Bytes { get; init; }
        public T ReadData<T>() where T : INetSerializable, new()
        {
            var data = new T();
            data.Serialize(new NetReader(Bytes));
            return data;
        }
    }

    public static class MessageRelay
    {
        /// <summary>Sends data to the host or to one client, where the handler of the same type receives it.</summary>
        public static void RelayModule<THandler, TData>(TData data, MessageRoute route) where THandler : ModuleMessageHandler where TData : INetSerializable
        {
            var writer = new NetWriter();
            data.Serialize(writer);
            byte[] bytes = writer.ToArray();
            Lobby.Member from = Lobby.Local ?? throw new InvalidOperationException("Not connected.");
            // Only ToServer and ToTarget are carried in this stub, and other relay types throw
            // NotSupportedException. LabFusion can also relay to all clients or to the other
            // clients.
            byte? target = route.Type switch { RelayType.ToServer => 0, RelayType.ToTarget => route.Target, _ => throw new NotSupportedException(route.Type.ToString()) };
            Lobby.Member to = Lobby.Members.FirstOrDefault(m => m.PlayerID.SmallID == target);
            if (to == null) return;
            var message = new ReceivedMessage { IsServerHandled = route.Type == RelayType.ToServer, Sender = from.PlayerID.SmallID, Bytes = bytes };
            to.Seat.Post(() => ModuleMessageManager.Deliver(typeof(THandler), message));
        }
    }
}

namespace LabFusion.Network.Serialization
{
    public interface INetSerializer
    {
        bool IsReader { get; }
        void SerializeValue(ref byte[] value);
    }

    public interface INetSerializable
    {
        int? GetSize();
        void Serialize(INetSerializer serializer);
    }

    /// <summary>Writes each byte array as its int32 length, then its bytes.</summary>
    internal sealed class NetWriter : INetSerializer
    {
        private readonly MemoryStream stream = new();
        public bool IsReader => false;
        public void SerializeValue(ref byte[] value)
        {
            value ??= [];
            stream.Write(BitConverter.GetBytes(value.Length));
            stream.Write(value);
        }
        public byte[] ToArray() => stream.ToArray();
    }

    internal sealed class NetReader : INetSerializer
    {
        private readonly byte[] bytes;
        private int position;
        public NetReader(byte[] bytes) => this.bytes = bytes;
        public bool IsReader => true;
        public void SerializeValue(ref byte[] value)
        {
            int length = BitConverter.ToInt32(bytes, position);
            if (length < 0 || length > bytes.Length - position - 4) throw new InvalidDataException("Truncated message.");
            value = bytes.AsSpan(position + 4, length).ToArray();
            position += 4 + length;
        }
    }
}

namespace LabFusion.SDK.Modules
{
    public abstract class ModuleMessageHandler
    {
        public virtual LabFusion.Network.ExpectedReceiverType ExpectedReceiver => LabFusion.Network.ExpectedReceiverType.Both;
        protected virtual void OnHandleMessage(LabFusion.Network.ReceivedMessage received) { }

        internal void Handle(LabFusion.Network.ReceivedMessage received)
        {
            // The library refuses a message that came the wrong way for its handler.
            if (ExpectedReceiver == LabFusion.Network.ExpectedReceiverType.ServerOnly && !received.IsServerHandled) return;
            if (ExpectedReceiver == LabFusion.Network.ExpectedReceiverType.ClientsOnly && received.IsServerHandled) return;
            try { OnHandleMessage(received); }
            catch (Exception e) { Console.WriteLine($"[{Seat.Current.Name}] [Fusion] {GetType().Name}: {e.Message}"); }
        }
    }

    public static class ModuleMessageManager
    {
        private sealed class State { public readonly Dictionary<Type, ModuleMessageHandler> handlers = []; }
        private static Dictionary<Type, ModuleMessageHandler> Handlers => Seat.Current.Get<State>().handlers;
        public static ModuleMessageHandler GetHandlerByType(Type type) => Handlers.TryGetValue(type, out var h) ? h : null;
        public static void RegisterHandler<T>() where T : ModuleMessageHandler, new()
        {
            if (Handlers.ContainsKey(typeof(T))) throw new InvalidOperationException(typeof(T).Name + " is already registered.");
            Handlers[typeof(T)] = new T();
        }
        internal static void Deliver(Type type, LabFusion.Network.ReceivedMessage message) => GetHandlerByType(type)?.Handle(message);
    }
}

namespace LabFusion.SDK.Metadata
{
    public class MetadataVariableT<T>
    {
        private T value;
        public T GetValue() => value;
        /// <summary>
        /// SetValue only stores the value in this object here. In LabFusion, a player's metadata
        /// variable is synced to the other players.
        /// </summary>
        public void SetValue(T newValue) => value = newValue;
    }
    public sealed class MetadataBool : MetadataVariableT<bool> { }
}

namespace LabFusion.Player
{
    public sealed class PlayerMetadata { public readonly MetadataBool Loading = new(); }

    public sealed class PlayerID
    {
        public readonly ulong PlatformID;
        public readonly byte SmallID;
        public PlayerMetadata Metadata { get; } = new();
        public PlayerID(ulong platformId, byte smallId) { PlatformID = platformId; SmallID = smallId; }
        public bool IsValid => Lobby.Members.Any(m => m.PlayerID == this);
        public bool IsMe => Lobby.Local?.PlayerID == this;
    }

    public static class PlayerIDManager
    {
        public static IEnumerable<PlayerID> PlayerIDs => Lobby.Members.Select(m => m.PlayerID).ToArray();
        public static PlayerID LocalID => Lobby.Local?.PlayerID;
        public static ulong LocalPlatformID => LocalID?.PlatformID ?? 0;
        public static byte LocalSmallID => LocalID?.SmallID ?? 0;
        public static PlayerID GetPlayerID(byte smallId) => Lobby.Members.FirstOrDefault(m => m.PlayerID.SmallID == smallId)?.PlayerID;
        public static PlayerID GetPlayerID(ulong platformId) => Lobby.Members.FirstOrDefault(m => m.PlayerID.PlatformID == platformId)?.PlayerID;
    }
}
