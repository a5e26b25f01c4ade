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
  internal struct SensorMap { }

  [StructLayout(LayoutKind.Sequential, Size = 8)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct SensorTree { }

  // The float list: begin, last, end.
  [StructLayout(LayoutKind.Sequential, Size = 12)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct FloatVector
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
  internal struct GpuInfoVector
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
  internal struct TreeIterator { }

  // Holders whose pointer sits at offset 4, or at 0 for GpuInfoVectorHolder; the last two hold a
  // 44-byte map node.
  [StructLayout(LayoutKind.Sequential, Size = 8)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct BufferHolderA { }

  [StructLayout(LayoutKind.Sequential, Size = 8)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct BufferHolderB { }

  [StructLayout(LayoutKind.Sequential, Size = 4)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct GpuInfoVectorHolder { }

  [StructLayout(LayoutKind.Sequential, Size = 8)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct TreeNodeHolder { }

  [StructLayout(LayoutKind.Sequential, Size = 8)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct TreeTempNode { }

  // A wide string's storage and its pair with the allocator: 24 bytes, as NativeStorage.
  [StructLayout(LayoutKind.Sequential, Size = 24)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct StringPair { }

  [StructLayout(LayoutKind.Sequential, Size = 24)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct StringValue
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
  internal struct TreeNode { }

  // The map seen as a tree (TreeValue, TreeCompare) and the allocators, which hold no state.
  [StructLayout(LayoutKind.Sequential, Size = 8)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct TreeValue { }

  [StructLayout(LayoutKind.Sequential, Size = 1)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct TreeNodeAllocator { }

  [StructLayout(LayoutKind.Sequential, Size = 8)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct TreeCompare { }

  [StructLayout(LayoutKind.Sequential, Size = 1)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct GpuInfoAllocator { }

  [StructLayout(LayoutKind.Sequential, Size = 1)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct CharAllocator { }

  [StructLayout(LayoutKind.Sequential, Size = 1)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct FloatAllocator { }

  // A shared pointer: the object, then its count block.
  [StructLayout(LayoutKind.Sequential, Size = 8)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct MonitorSharedPointer { }

  // Its count block: table, uses, weak uses.
  [StructLayout(LayoutKind.Sequential, Size = 12)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct _Ref_count_base { }

  // Tags that pick the string growth paths.
  internal struct AssignTag { }

  internal struct AppendFillTag { }

  internal struct AppendTag { }
}
