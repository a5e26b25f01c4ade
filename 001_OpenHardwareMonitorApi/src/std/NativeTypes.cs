using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace std
{
  // Opaque blocks laid out like the native types that Module1 reads at raw offsets; each size
  // matches the offsets read. Pointers are 4 bytes, as everywhere in Module1.

  // A map: head node at 0, count at 4.
  [StructLayout(LayoutKind.Sequential, Size = 8)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct aa { }

  [StructLayout(LayoutKind.Sequential, Size = 8)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct ah { }

  // The float list: begin, last, end.
  [StructLayout(LayoutKind.Sequential, Size = 12)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct ad
  {
    // Allocator slot, new buffer at 4, its count at 8.
    [StructLayout(LayoutKind.Sequential, Size = 12)]
    [UnsafeValueType]
    [NativeCppClass]
    internal struct _Reallocation_guard { }
  }

  // The GpuInfo list: begin, last, end.
  [StructLayout(LayoutKind.Sequential, Size = 12)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct z
  {
    [StructLayout(LayoutKind.Sequential, Size = 12)]
    [UnsafeValueType]
    [NativeCppClass]
    internal struct _Reallocation_guard { }
  }

  // A tree iterator: the node.
  [StructLayout(LayoutKind.Sequential, Size = 4)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct af { }

  // Holders whose pointer sits at offset 4, or at 0 for au.
  [StructLayout(LayoutKind.Sequential, Size = 8)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct ag { }

  [StructLayout(LayoutKind.Sequential, Size = 8)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct x { }

  [StructLayout(LayoutKind.Sequential, Size = 4)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct au { }

  [StructLayout(LayoutKind.Sequential, Size = 8)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct aw { }

  [StructLayout(LayoutKind.Sequential, Size = 8)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct ay { }

  // A wide string's storage and its pair with the allocator: 24 bytes, as NativeStorage.
  [StructLayout(LayoutKind.Sequential, Size = 24)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct ai { }

  [StructLayout(LayoutKind.Sequential, Size = 24)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct aj
  {
    // Eight inline chars or the address of the block.
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [UnsafeValueType]
    [NativeCppClass]
    internal struct _Bxty { }
  }

  // A map node: left 0, parent 4, right 8, colour 12, is-head 13, key string 16, value 40.
  [StructLayout(LayoutKind.Sequential, Size = 44)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct ak { }

  // The map seen as a tree (al, an) and the allocators (am, ao, ap, aq), which hold no state.
  [StructLayout(LayoutKind.Sequential, Size = 8)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct al { }

  [StructLayout(LayoutKind.Sequential, Size = 1)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct am { }

  [StructLayout(LayoutKind.Sequential, Size = 8)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct an { }

  [StructLayout(LayoutKind.Sequential, Size = 1)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct ao { }

  [StructLayout(LayoutKind.Sequential, Size = 1)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct ap { }

  [StructLayout(LayoutKind.Sequential, Size = 1)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct aq { }

  // A shared pointer: the object, then its count block.
  [StructLayout(LayoutKind.Sequential, Size = 8)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct y { }

  // Its count block: table, uses, weak uses.
  [StructLayout(LayoutKind.Sequential, Size = 12)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct _Ref_count_base { }

  // Tags that pick the string growth paths.
  internal struct e { internal struct __l2 { internal struct o { } } }

  internal struct c { internal struct __l2 { internal struct p { } } }

  internal struct d { internal struct __l2 { internal struct r { } } }
}
