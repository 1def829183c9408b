// Stand-in for the multiplayer library's world (LabFusion.Entities, .RPC, .Scene, .Voice,
// .Voice.Unity, .Audio, .Senders, .Utilities, .UI): network players with their rigs, spawned
// entities that every player resolves by id, one shared level, the voice codec (Deflate, then
// A-law samples), voice chat carried to the other players' speakers, and the interop helpers.
// The spawned phone is a plain body (rigidbody and a 7.5 x 15 x 1 cm mesh), not the game's asset.
using System.IO.Compression;
using System.Runtime.CompilerServices;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Player;
using Stubs;
using UnityEngine;

namespace LabFusion.Entities
{
    public enum EntitySource { None, Scene, Player, Mod }

    public sealed class RigRefs
    {
        internal Lobby.Member member;
        public Hand LeftHand => member.LeftHand;
        public Hand RightHand => member.RightHand;
        public Transform Head => member.Head;
    }

    public sealed class NetworkPlayer
    {
        public bool HasRig => RigRefs.member.Rig;
        public RigRefs RigRefs { get; } = new();
    }

    public static class NetworkPlayerManager
    {
        public static bool TryGetPlayer(byte smallId, out NetworkPlayer player)
        {
            Lobby.Member member = Lobby.Members.FirstOrDefault(m => m.PlayerID.SmallID == smallId);
            player = member == null ? null : new NetworkPlayer { RigRefs = { member = member } };
            return player != null;
        }
    }

    public interface IEntityExtender { }
    public interface IMarrowEntityExtender : IEntityExtender { MarrowEntity MarrowEntity { get; } }

    public sealed class NetworkEntity : IMarrowEntityExtender
    {
        public ushort ID { get; internal set; }
        public bool IsRegistered { get; internal set; }
        public ulong Owner { get; internal set; }
        public MarrowEntity MarrowEntity { get; internal set; }
        public T GetExtender<T>() where T : class, IEntityExtender => this as T;
    }

    public sealed class EntityIDList
    {
        private readonly Dictionary<ushort, NetworkEntity> entities = [];
        public NetworkEntity GetEntity(ushort id) => entities.TryGetValue(id, out var e) ? e : null;
        internal void Add(NetworkEntity e) { entities[e.ID] = e; e.IsRegistered = true; }
        internal void Remove(ushort id) { if (entities.Remove(id, out var e)) e.IsRegistered = false; }
    }

    public sealed class EntityIDManager { public EntityIDList RegisteredEntities { get; } = new(); internal ushort next = 1; }

    public static class NetworkEntityManager
    {
        public static EntityIDManager IDManager { get; } = new();
        /// <summary>
        /// Ownership changes at once and only locally in this stub. LabFusion sends an ownership
        /// request over the network instead.
        /// </summary>
        public static void TakeOwnership(NetworkEntity entity) => entity.Owner = PlayerIDManager.LocalPlatformID;
    }
}

namespace LabFusion.RPC
{
    using LabFusion.Entities;

    public static class NetworkAssetSpawner
    {
        public struct SpawnCallbackInfo { public NetworkEntity Entity; public GameObject Spawned; }
        public struct SpawnRequestInfo
        {
            public Spawnable Spawnable; public Vector3 Position; public Quaternion Rotation;
            public bool SpawnEffect; public EntitySource SpawnSource; public Action<SpawnCallbackInfo> SpawnCallback;
        }
        public struct DespawnRequestInfo { public ushort EntityID; public bool DespawnEffect; }

        /// <summary>Spawns the crate's object for everyone; the callback comes on the next frame, as after the network round trip.</summary>
        public static void Spawn(SpawnRequestInfo info)
        {
            // SpawnEffect and SpawnSource are ignored in this stub, so no spawn effect ever plays.
            // LabFusion plays one when SpawnEffect is set.
            if (info.Spawnable?.crateRef == null || !info.Spawnable.crateRef.TryGetCrate(out var crate)) return;
            var root = new GameObject(crate.Barcode);
            root.transform.position = info.Position;
            root.transform.rotation = info.Rotation;
            root.AddComponent<Rigidbody>();
            var body = new GameObject("Body");
            body.transform.SetParent(root.transform, false);
            body.AddComponent<MeshRenderer>();
            body.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(0.075f, 0.15f, 0.01f)) };
            var entity = new NetworkEntity { ID = NetworkEntityManager.IDManager.next++, Owner = PlayerIDManager.LocalPlatformID, MarrowEntity = root.AddComponent<MarrowEntity>() };
            NetworkEntityManager.IDManager.RegisteredEntities.Add(entity);
            Seat.Current.Post(() => info.SpawnCallback?.Invoke(new SpawnCallbackInfo { Entity = entity, Spawned = root }));
        }

        /// <summary>
        /// DespawnEffect is ignored here, unlike LabFusion, which plays a despawn effect when it is
        /// set.
        /// </summary>
        public static void Despawn(DespawnRequestInfo info)
        {
            NetworkEntity entity = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(info.EntityID);
            if (entity == null) return;
            NetworkEntityManager.IDManager.RegisteredEntities.Remove(info.EntityID);
            UnityEngine.Object.Destroy(entity.MarrowEntity?.gameObject);
        }
    }
}

namespace LabFusion.Scene
{
    /// <summary>All players of the lobby are in the one level, already loaded.</summary>
    public static class FusionSceneManager
    {
        public static string Barcode => "Stubs.Level.Lobby";
        public static bool IsLoading() => false;
    }
    public static class NetworkSceneManager
    {
        public static bool IsLevelNetworked => Lobby.Local != null;
        public static bool InCurrentLevel(PlayerID id) => id != null && id.IsValid && !id.Metadata.Loading.GetValue();
    }
}

namespace LabFusion.Audio
{
    /// <summary>
    /// The rate is fixed at 48000 in this stub. LabFusion reports Unity's current audio output
    /// sample rate.
    /// </summary>
    public static class AudioInfo { public static int OutputSampleRate => 48000; }
}

namespace LabFusion.Voice
{
    public interface IVoiceReceiver { }
    public interface IVoiceSpeaker { PlayerID ID { get; } float Volume { get; set; } }
    public interface IVoiceManager
    {
        IVoiceReceiver GetReceiver();
        IVoiceSpeaker GetSpeaker(PlayerID id);
    }

    /// <summary>The current player's voice chat settings.</summary>
    public static class VoiceInfo
    {
        internal sealed class State { public IVoiceManager manager = new Unity.UnityVoiceManager(); public bool muted, deafened; }
        internal static State Own => Seat.Current.Get<State>();
        public static IVoiceManager VoiceManager => Own.manager;
        public static bool IsMuted { get => Own.muted; set => Own.muted = value; }
        public static bool IsDeafened { get => Own.deafened; set => Own.deafened = value; }
        public static bool CanTalk => VoiceManager != null && !IsMuted;
        public static bool CanHear => VoiceManager != null && !IsDeafened;
    }

    /// <summary>
    /// The multiplier is always 1 here, while LabFusion derives it from the player's voice volume
    /// setting.
    /// </summary>
    public static class VoiceVolume { public static float GetVolumeMultiplier() => 1f; }

    /// <summary>The voice frame codec: Deflate over G.711 A-law bytes.</summary>
    public static class VoiceConverter
    {
        public static short[] Decode(byte[] data)
        {
            using var inflate = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress);
            using var raw = new MemoryStream();
            inflate.CopyTo(raw);
            return raw.ToArray().Select(ALaw).ToArray();
        }

        private static short ALaw(byte value)
        {
            int a = value ^ 0x55, exponent = (a & 0x70) >> 4, mantissa = a & 0x0F;
            int sample = exponent == 0 ? (mantissa << 4) + 8 : ((mantissa << 4) + 0x108) << (exponent - 1);
            return (short)((a & 0x80) != 0 ? sample : -sample);
        }
    }
}

namespace LabFusion.Voice.Unity
{
    public sealed class UnityVoiceManager : IVoiceManager
    {
        private UnityVoiceReceiver receiver;
        private readonly Dictionary<ulong, UnityVoiceSpeaker> speakers = [];
        public IVoiceReceiver GetReceiver() => receiver ??= new UnityVoiceReceiver();
        public IVoiceSpeaker GetSpeaker(PlayerID id) => id == null ? null : speakers.TryGetValue(id.PlatformID, out var s) ? s : speakers[id.PlatformID] = new UnityVoiceSpeaker(id);
    }

    public sealed class UnityVoiceReceiver : IVoiceReceiver
    {
        private readonly AudioClip _voiceClip = Microphone.Start(GetValidMicrophoneName(), 48000);
        /// <summary>
        /// This stub always returns one fixed device name. LabFusion picks an available microphone
        /// from Unity's device list.
        /// </summary>
        public static string GetValidMicrophoneName() => "Microphone";
    }

    public sealed class UnityVoiceSpeaker : IVoiceSpeaker
    {
        public PlayerID ID { get; }
        public float Volume { get; set; } = 1;
        /// <summary>The samples of the last voice frame this speaker played.</summary>
        public short[] Played = [];
        public UnityVoiceSpeaker(PlayerID id) => ID = id;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnVoiceDataReceived(byte[] data) => Played = VoiceConverter.Decode(data);
    }
}

namespace LabFusion.Senders
{
    using LabFusion.Voice;
    using LabFusion.Voice.Unity;

    public static class PlayerSender
    {
        /// <summary>Carries the local player's voice frame to every other player's speaker for them.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendPlayerVoiceChat(byte[] data)
        {
            PlayerID from = PlayerIDManager.LocalID;
            foreach (var member in Lobby.Members.Where(m => m.PlayerID != from))
                member.Seat.Post(() => { if (!VoiceInfo.IsDeafened) (VoiceInfo.VoiceManager.GetSpeaker(from) as UnityVoiceSpeaker)?.OnVoiceDataReceived(data); });
        }
    }
}

namespace LabFusion.Utilities
{
    public static class InteropUtilities
    {
        public static unsafe void FloatArrayFastWrite(IntPtr ptr, int ptrSize, int index, float value) => ((float*)(ptr + 4 * ptrSize))[index] = value;
        public static unsafe void Copy(IntPtr ptr, int ptrSize, int length, float[] dest) { for (int i = 0; i < length; i++) dest[i] = ((float*)(ptr + 4 * ptrSize))[i]; }
    }

    public static class LaserCursorUtilities
    {
        /// <summary>Makes a laser cursor; it is handed over on the next frame.</summary>
        public static void CreateLaserCursor(Action<LaserCursor> callback)
        {
            var cursor = new GameObject("LaserCursor").AddComponent<LaserCursor>();
            Seat.Current.Post(() => callback?.Invoke(cursor));
        }
    }

    public static class UIMachineUtilities
    {
        public static void AddClickEvent(UnityEngine.UI.Button button, Action action) => button.onClick.AddListener(action);
        /// <summary>
        /// OverrideFonts does nothing in this stub. LabFusion replaces the fonts of the UI under
        /// root.
        /// </summary>
        public static void OverrideFonts(Transform root) { }
    }
}

namespace LabFusion.UI
{
    public class FusionUITrigger : MonoBehaviour { public UnityEngine.UI.Button button; }
}
