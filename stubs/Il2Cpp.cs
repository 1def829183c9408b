// Stand-in for the game's interop and its own assemblies (Il2CppInterop.Runtime, Il2CppSLZ.*):
// arrays that live in unmanaged memory with the engine's layout (data after a header of four
// pointers), the player's hands and controllers, the phone's spawnable crate in the warehouse,
// and the laser cursor. Only what src/ calls.
using System.Collections;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Il2CppInterop.Runtime { }
namespace Il2CppInterop.Runtime.InteropTypes { }

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : IEnumerable<T>
    {
        public abstract int Length { get; }
        public abstract T this[int index] { get; set; }
        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < Length; i++) yield return this[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        private readonly T[] items;
        public Il2CppReferenceArray(T[] items) => this.items = (T[])items.Clone();
        public override int Length => items.Length;
        public override T this[int index] { get => items[index]; set => items[index] = value; }
    }

    public sealed unsafe class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        private static readonly int Header = 4 * IntPtr.Size;
        private readonly int length;
        public IntPtr Pointer { get; }
        public Il2CppStructArray(int length)
        {
            this.length = length;
            int bytes = Header + length * sizeof(T);
            Pointer = Marshal.AllocHGlobal(bytes);
            // The header is left all zero, whereas a real IL2CPP array header holds the class
            // pointer and the array's length; only the elements past the header are ever read or
            // written here.
            new Span<byte>((void*)Pointer, bytes).Clear();
        }
        public Il2CppStructArray(T[] values) : this(values.Length) { for (int i = 0; i < values.Length; i++) this[i] = values[i]; }
        /// <summary>
        /// The block comes from the process heap and is freed only by this finalizer, unlike a real
        /// IL2CPP array, which lives on the IL2CPP heap and is owned by its garbage collector.
        /// </summary>
        ~Il2CppStructArray() => Marshal.FreeHGlobal(Pointer);
        public override int Length => length;
        public override T this[int index]
        {
            get { if ((uint)index >= (uint)length) throw new IndexOutOfRangeException(); return ((T*)(Pointer + Header))[index]; }
            set { if ((uint)index >= (uint)length) throw new IndexOutOfRangeException(); ((T*)(Pointer + Header))[index] = value; }
        }
        public static implicit operator Il2CppStructArray<T>(T[] values) => new(values);
    }
}

namespace Il2CppSLZ.Marrow
{
    public class Hand : MonoBehaviour { public GameObject m_CurrentAttachedGO; }
    public class BaseController : MonoBehaviour
    {
        /// <summary>Set by the host program for one frame when the player presses B.</summary>
        public bool bButtonDown;
        public bool GetBButtonDown() => bButtonDown;
    }
    public class ControllerRig : MonoBehaviour { public bool IsMenuTapDisabled { get; set; } }
    public class OpenControllerRig : ControllerRig { }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public class MarrowEntity : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public sealed class Crate { public string Barcode = ""; }
    /// <summary>The game's content: the crates of the pallets the player has installed.</summary>
    public sealed class AssetWarehouse
    {
        private readonly Dictionary<string, Crate> crates = [];
        public static AssetWarehouse Instance { get; } = new();
        public void AddCrate(string barcode) => crates[barcode] = new Crate { Barcode = barcode };
        internal bool TryGet(string barcode, out Crate crate) => crates.TryGetValue(barcode ?? "", out crate);
    }
    public sealed class SpawnableCrateReference
    {
        public readonly string Barcode;
        public SpawnableCrateReference(string barcode) => Barcode = barcode;
        public bool TryGetCrate(out Crate crate) => AssetWarehouse.Instance.TryGet(Barcode, out crate);
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public sealed class Spawnable { public Warehouse.SpawnableCrateReference crateRef; }
}

namespace Il2CppSLZ.Bonelab
{
    public class LaserCursor : MonoBehaviour
    {
        public sealed class CursorRegion { public Bounds bounds; public Transform center; }
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<CursorRegion> regions;
    }
}
