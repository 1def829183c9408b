/*
 * Host-side manager for one phone per player: Ensure spawns the phone through the network spawner
 * a short way in front of and below the player's head, records it in a dictionary keyed by
 * platform ID and parks it there. Tick clears the parked flag once the caller's held check reports
 * the phone is grabbed, while Catalog and Status report each phone's state. A generation counter
 * and a per-device token let a late spawn callback notice that Reset, Remove or a timeout made its
 * entry stale, in which case it despawns the new entity.
 */
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.RPC;
using LabFusion.Scene;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;
namespace BravoLia.Telephone;

public sealed class PhoneDevices
{
    /// <summary>
    /// Holds an entry for a pending or failed attempt as well as for a live phone.
    /// </summary>
    readonly Dictionary<ulong, Device> devices = [];
    public Action<PhoneDeviceInfo, GameObject> Parked;
    /// <summary>
    /// Incremented only by Reset; spawn callbacks compare it with the value captured when they
    /// started.
    /// </summary>
    int generation;
    /// <summary>
    /// Each park takes the next value, so a later placement always has a higher Placement number.
    /// </summary>
    long placements;
    Spawnable cachedSpawnable;
    string cachedBarcode = "";
    sealed class Device
    {
        public NetworkEntity Entity;
        public GameObject Object;
        public bool Pending;
        public float Started, Recalled;
        public int Token;
        public PhoneDeviceInfo Placement;
        public string Error = "", Barcode = "";
    }
    /// <summary>
    /// Yields an ID only when the object is active and its entity registered, so pending or failed
    /// entries give null.
    /// </summary>
    public ushort? Id(ulong player) => devices.TryGetValue(player, out Device d) && d.Object != null && d.Object.activeInHierarchy && d.Entity != null && d.Entity.IsRegistered ? d.Entity.ID : null;
    public PhoneDeviceInfo[] Catalog(Func<ulong, bool> pin) => devices.Keys.Where(p => Id(p).HasValue).Select(p => Info(p, Id(p).Value, pin(p))).ToArray();
    /// <summary>
    /// A device that was never parked reports Parked false and zero coordinates.
    /// </summary>
    PhoneDeviceInfo Info(ulong owner, ushort id, bool pin) { var p = devices[owner].Placement; return new() { Owner = owner, Device = id, PinSet = pin, Parked = p?.Parked ?? false, Placement = p?.Placement ?? 0, X = p?.X ?? 0, Y = p?.Y ?? 0, Z = p?.Z ?? 0, Yaw = p?.Yaw ?? 0 }; }
    /// <summary>
    /// Only clears Parked and never sets it; only Park sets it again.
    /// </summary>
    public void Tick(Func<ulong, ushort, bool> held) { foreach (var p in devices) { var device = p.Value; var id = Id(p.Key); if (!id.HasValue) continue; var hold = held(p.Key, id.Value); if ((device.Placement?.Parked ?? false) && hold) device.Placement.Parked = false; } }
    /// <summary>
    /// Zeroes every child rigidbody's velocity so the phone stays where it is placed, then notifies
    /// Parked subscribers.
    /// </summary>
    void Park(Device d, Vector3 position, float yaw, ulong owner, bool preserveRotation = false)
    {
        d.Placement = new() { Owner = owner, Device = d.Entity.ID, Parked = true, Placement = ++placements, X = position.x, Y = position.y, Z = position.z, Yaw = yaw };
        d.Object.transform.position = position;
        if (!preserveRotation) d.Object.transform.rotation = Quaternion.Euler(0, yaw, 0);
        foreach (var r in d.Object.GetComponentsInChildren<Rigidbody>()) { r.velocity = Vector3.zero; r.angularVelocity = Vector3.zero; }
        Parked?.Invoke(d.Placement, d.Object);
    }
    /// <summary>
    /// Checks in order: no entry, error, pending, live (parked or available), and otherwise asks
    /// for recreation.
    /// </summary>
    public string Status(ulong player) => !devices.TryGetValue(player, out Device d) ? "En attente du téléphone." : d.Error != "" ? d.Error : d.Pending ? "Téléphone en préparation…" : Id(player).HasValue ? d.Placement?.Parked ?? false ? "Téléphone en attente de prise en main." : "Téléphone disponible." : "Recréer le téléphone depuis BoneMenu.";
    /// <summary>
    /// Bumping the token makes an in-flight spawn callback for this entry despawn its result.
    /// </summary>
    public void Remove(ulong player) { if (!devices.TryGetValue(player, out Device d)) return; d.Token++; Despawn(d.Entity); devices.Remove(player); }
    public void Reset() { generation++; cachedSpawnable = null; cachedBarcode = ""; foreach (var d in devices.Values) { d.Token++; Despawn(d.Entity); } devices.Clear(); }
    public void Ensure(PlayerID player, PhoneConfiguration config, bool replace = false, Func<ulong,ushort,bool> held = null)
    {
        // Only the host acts, and only for players in the current level.
        if (!NetworkInfo.IsHost || player == null || !player.IsValid || !NetworkSceneManager.InCurrentLevel(player)) return;
        // With replace, a live phone with the same barcode is recalled to the head instead of
        // respawned. This is refused if it is held or was recalled under two seconds ago. Any
        // other case removes the entry and spawns a new phone.
        if (replace && devices.TryGetValue(player.PlatformID, out Device old)) { if (old.Pending) throw new InvalidOperationException("Téléphone déjà en préparation."); if (Id(player.PlatformID) != null && old.Barcode == config.Barcode) { if (held != null && held(player.PlatformID, Id(player.PlatformID).Value)) throw new InvalidOperationException("Relâcher le téléphone avant de le rappeler."); if (Time.realtimeSinceStartup - old.Recalled < 2) throw new InvalidOperationException("Attendre avant de rappeler le téléphone."); if (!NetworkPlayerManager.TryGetPlayer(player.SmallID, out var np) || !np.HasRig || np.RigRefs.Head == null) return; NetworkEntityManager.TakeOwnership(old.Entity); var h = np.RigRefs.Head; Park(old, h.position + h.forward * .45f + Vector3.down * .35f, h.eulerAngles.y, player.PlatformID); old.Recalled = Time.realtimeSinceStartup; old.Error = ""; return; } Remove(player.PlatformID); }
        // An entry that has been pending for more than 30 seconds is invalidated and gets an
        // error. Otherwise an existing entry, even an errored one, blocks a spawn until replace is
        // used.
        if (devices.TryGetValue(player.PlatformID, out Device current)) { if (current.Pending && Time.realtimeSinceStartup - current.Started > 30) { current.Token++; current.Pending = false; current.Error = "Téléphone indisponible : vérifier le pallet puis recréer."; } return; }
        if (player.Metadata.Loading.GetValue()) return;
        if (!NetworkPlayerManager.TryGetPlayer(player.SmallID, out NetworkPlayer remote) || !remote.HasRig || remote.RigRefs.Head == null) return;
        var warehouse = AssetWarehouse.Instance; if (warehouse == null) return;
        // A missing crate stores an error entry, so later calls stop at the check above.
        if (cachedSpawnable == null || cachedBarcode != config.Barcode) { var crate = new SpawnableCrateReference(config.Barcode); if (!crate.TryGetCrate(out _)) { devices[player.PlatformID] = new Device { Error = "Pallet Phone absent : l'installer puis recréer le téléphone." }; return; } cachedBarcode = config.Barcode; cachedSpawnable = new() { crateRef = crate }; }
        var entry = devices[player.PlatformID] = new Device { Pending = true, Started = Time.realtimeSinceStartup, Barcode = config.Barcode };
        // Captured so the callback can detect a Reset or a token bump that happened while it
        // waited.
        int epoch = generation, token = entry.Token;
        var head = remote.RigRefs.Head;
        // For example, a head at (0, 1.6, 0) facing +z gives (0, 1.25, 0.45).
        Vector3 spawnPosition = head.position + head.forward * .45f + Vector3.down * .35f;
        float spawnYaw = head.eulerAngles.y;
        NetworkAssetSpawner.Spawn(new() { Spawnable = cachedSpawnable, Position = spawnPosition, Rotation = Quaternion.Euler(0, spawnYaw, 0), SpawnEffect = false, SpawnSource=EntitySource.Mod, SpawnCallback = info =>
        {
            // Keeps the result only if this exact entry is still current.
            if (!(generation == epoch && token == entry.Token && devices.TryGetValue(player.PlatformID, out Device current) && current == entry)) { Despawn(info.Entity); return; }
            entry.Pending = false; entry.Entity = info.Entity; entry.Object = info.Spawned;
            if (info.Entity != null && info.Spawned != null) Park(entry, spawnPosition, spawnYaw, player.PlatformID);
            if (info.Entity == null || info.Spawned == null) entry.Error = "Échec du spawn : recréer le téléphone.";
        } });
    }
    /// <summary>
    /// Returns null if the ID is not registered or has no Marrow entity.
    /// </summary>
    public static GameObject Resolve(ushort id) { var e = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(id); return e?.GetExtender<IMarrowEntityExtender>()?.MarrowEntity?.gameObject; }
    /// <summary>
    /// Does nothing unless this side is the host with a server running and the entity is
    /// registered.
    /// </summary>
    static void Despawn(NetworkEntity entity) { if (entity != null && entity.IsRegistered && NetworkInfo.HasServer && NetworkInfo.IsHost) NetworkAssetSpawner.Despawn(new() { EntityID = entity.ID, DespawnEffect = false }); }
}
