using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// A GCHandle kept as a 4-byte int.
[StructLayout(LayoutKind.Sequential, Size = 4)]
[UnsafeValueType]
[NativeCppClass]
internal struct HandleSlot { }

[StructLayout(LayoutKind.Sequential, Size = 1)]
[UnsafeValueType]
[NativeCppClass]
internal struct AssemblyResolver { }

[StructLayout(LayoutKind.Sequential, Size = 16)]
[UnsafeValueType]
[NativeCppClass]
internal struct _s__ThrowInfo { }

// The message and whether to free it.
[StructLayout(LayoutKind.Sequential, Size = 8)]
[UnsafeValueType]
[NativeCppClass]
internal struct __std_exception_data { }

// The exception record and the context.
[StructLayout(LayoutKind.Sequential, Size = 8)]
[UnsafeValueType]
[NativeCppClass]
internal struct _EXCEPTION_POINTERS { }

// 4 bytes, two of 2, then 8 single bytes.
[StructLayout(LayoutKind.Sequential, Size = 16)]
[UnsafeValueType]
[NativeCppClass]
internal struct _GUID { }

internal enum __scrt_native_startup_state { uninitialized, initializing, initialized }
