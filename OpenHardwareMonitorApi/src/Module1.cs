/*
 * Helper routines for a monitoring module that mixes managed and native code. It declares native
 * entry points, reads monitor readings and sensor maps from fixed byte offsets of a native monitor
 * object, and scans LibreHardwareMonitor sensors for GPU and disk load. It also manages native
 * wide strings, growable arrays of floats and of 12-byte GPU entries, and node-based sensor trees
 * by raw pointer arithmetic. Memory comes from AllocateBytes and goes back through ReleaseBytes.
 * Module startup and shutdown keep encoded exit-callback lists under a managed lock, hold the
 * load-error message in a GC handle slot, and count active domains for unload.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using LibreHardwareMonitor.Hardware;
using NativeStorage = std.NativeStorage;

internal partial class Module1
{
	/// <summary>
	/// Pairs with EncodePointer: the exit-list begin and end pointers are stored encoded and must
	/// be decoded before use.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	public static unsafe void* DecodePointer(void* _Ptr) => Kernel32.DecodePointer(_Ptr);

	/// <summary>
	/// Every pointer written back to the exit-list fields goes through this, so readers can pass it
	/// to DecodePointer.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	public static unsafe void* EncodePointer(void* _Ptr) => Kernel32.EncodePointer(_Ptr);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe AssemblyResolver* CreateAssemblyResolver(AssemblyResolver* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* __std_find_last_trivial_2(void* p0, void* p1, ushort p2);

	/// <summary>
	/// Bound to the C runtime malloc. The size is a 32-bit unsigned count of bytes.
	/// </summary>
	[DllImport("msvcrt.dll", EntryPoint = "malloc", CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* AllocateNativeBlock(uint p0);

	[DllImport("msvcrt.dll", EntryPoint = "_wtoi", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int _wtoi(char* p0);

	[DllImport("msvcrt.dll", EntryPoint = "free", CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void FreeNativeBlock(void* p0);

	[DllImport("KERNEL32.dll", EntryPoint = "WideCharToMultiByte", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int WideCharToMultiByte(uint p0, uint p1, char* p2, int p3, sbyte* p4, int p5, sbyte* p6, int* p7);

	[DllImport("msvcrt.dll", EntryPoint = "free", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void FreeNarrowString(sbyte* p0);

	[DllImport("msvcrt.dll", EntryPoint = "free", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void DestroyNarrowString(sbyte* p0);

	[DllImport("msvcrt.dll", EntryPoint = "_invalid_parameter_noinfo_noreturn", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void _invalid_parameter_noinfo_noreturn();

	/// <summary>
	/// Also bound to malloc. AllocateBytes uses it for blocks under 4096 bytes, and
	/// AllocateAlignedBytes uses it for the padded larger blocks.
	/// </summary>
	[DllImport("msvcrt.dll", EntryPoint = "malloc", CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* @new(uint p0);

	[DllImport("msvcrt.dll", EntryPoint = "_CxxThrowException", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

	/// <summary>
	/// The size argument is pushed after the pointer. free reads only the pointer, and cdecl leaves
	/// stack cleanup to the caller.
	/// </summary>
	[DllImport("msvcrt.dll", EntryPoint = "free", CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void FreeNativeBlock(void* p0, uint p1);

	[DllImport("msvcrt.dll", EntryPoint = "free", CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void delete(void* p0, uint p1);

	[DllImport("msvcrt.dll", EntryPoint = "__std_exception_destroy", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void __std_exception_destroy(__std_exception_data* p0);

	[DllImport("msvcrt.dll", EntryPoint = "__std_exception_copy", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void __std_exception_copy(__std_exception_data* p0, __std_exception_data* p1);

	/// <summary>
	/// memmove tolerates overlapping ranges, so CopyChars and the byte-range copies work even when
	/// source and destination share a buffer.
	/// </summary>
	[DllImport("msvcrt.dll", EntryPoint = "memmove", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* memmove(void* p0, void* p1, uint p2);

	[DllImport("msvcrt.dll", EntryPoint = "__FrameUnwindFilter", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* _getFiberPtrId();

	/// <summary>
	/// Called from RunExitCallbackAndCleanup only while NativeRuntimeOwned is set.
	/// </summary>
	[DllImport("msvcrt.dll", EntryPoint = "_cexit", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void _cexit();

	[DllImport("KERNEL32.dll", EntryPoint = "Sleep", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void Sleep(uint p0);

	[DllImport("msvcrt.dll", EntryPoint = "abort", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void abort();

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void __security_init_cookie();

	internal static unsafe void DisposeRefCount(std._Ref_count_base* refCount)
	{
	}

	/// <summary>
	/// The length is read from offset 16 of the native string. It is checked against int.MaxValue
	/// because the managed string constructor takes an int count.
	/// </summary>
	internal static unsafe string ReadStringFromNative(NativeStorage* str)
	{
		uint length = *(uint*)((nint)str + 16);
		char* chars = GetStringChars((std.StringValue*)str);
		if (length > int.MaxValue)
		{
			throw new ArgumentOutOfRangeException("Size of string exceeds INT_MAX.");
		}
		return new string(chars, 0, (int)length);
	}

	/// <summary>
	/// The monitor keeps float readings at offsets 4 (CPU), 8 (memory), 12 (network) and 28 (GPU).
	/// InitializeHardwareMonitor sets each of them to -1.
	/// </summary>
	internal static unsafe float ReadCpuLoad(OpenHardwareMonitorApi.COpenHardwareMonitor* monitor)
	{
		return *(float*)((nint)monitor + 4);
	}

	internal static unsafe float ReadMemoryLoad(OpenHardwareMonitorApi.COpenHardwareMonitor* monitor)
	{
		return *(float*)((nint)monitor + 8);
	}

	internal static unsafe float ReadNetworkLoad(OpenHardwareMonitorApi.COpenHardwareMonitor* monitor)
	{
		return *(float*)((nint)monitor + 12);
	}

	internal static unsafe float ReadGpuLoad(OpenHardwareMonitorApi.COpenHardwareMonitor* monitor)
	{
		return *(float*)((nint)monitor + 28);
	}

	/// <summary>
	/// The monitor holds sensor maps at offsets 32 (CPU), 40 (GPU) and 56 (storage). The returned
	/// pointer points into the monitor itself, so it is valid only as long as the monitor is.
	/// </summary>
	internal static unsafe std.SensorMap* GetCpuSensors(OpenHardwareMonitorApi.COpenHardwareMonitor* monitor)
	{
		return (std.SensorMap*)((nint)monitor + 32);
	}

	internal static unsafe std.SensorMap* GetGpuSensors(OpenHardwareMonitorApi.COpenHardwareMonitor* monitor)
	{
		return (std.SensorMap*)((nint)monitor + 40);
	}

	internal static unsafe std.SensorMap* GetStorageSensors(OpenHardwareMonitorApi.COpenHardwareMonitor* monitor)
	{
		return (std.SensorMap*)((nint)monitor + 56);
	}

	/// <summary>
	/// The monitor argument is not read. The flag is set on the single computer object from
	/// MonitorGlobal.Instance(), so every monitor shares these enable flags.
	/// </summary>
	internal static unsafe void SetCpuEnabled(OpenHardwareMonitorApi.COpenHardwareMonitor* monitor, [MarshalAs(UnmanagedType.U1)] bool enable)
	{
		OpenHardwareMonitorApi.MonitorGlobal.Instance().computer.IsCpuEnabled = enable;
	}

	internal static unsafe void SetGpuEnabled(OpenHardwareMonitorApi.COpenHardwareMonitor* monitor, [MarshalAs(UnmanagedType.U1)] bool enable)
	{
		OpenHardwareMonitorApi.MonitorGlobal.Instance().computer.IsGpuEnabled = enable;
	}

	internal static unsafe void SetStorageEnabled(OpenHardwareMonitorApi.COpenHardwareMonitor* monitor, [MarshalAs(UnmanagedType.U1)] bool enable)
	{
		OpenHardwareMonitorApi.MonitorGlobal.Instance().computer.IsStorageEnabled = enable;
	}

	internal static unsafe void SetMotherboardEnabled(OpenHardwareMonitorApi.COpenHardwareMonitor* monitor, [MarshalAs(UnmanagedType.U1)] bool enable)
	{
		OpenHardwareMonitorApi.MonitorGlobal.Instance().computer.IsMotherboardEnabled = enable;
	}

	/// <summary>
	/// Returns the Load sensor named "GPU Core" if one exists. Otherwise it returns the largest
	/// Load value, or 0 if there are none. It always returns true.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool GetMaxGpuCoreLoad(OpenHardwareMonitorApi.COpenHardwareMonitor* monitor, IHardware hardware, float* gpu_usage)
	{
		float max = 0f;
		for (int i = 0; i < hardware.Sensors.Length; i++)
		{
			if (hardware.Sensors[i].SensorType == SensorType.Load)
			{
				float value = (float)Convert.ToDouble(hardware.Sensors[i].Value);
				// A name match returns at once, even if an earlier sensor was higher. Example:
				// loads "GPU Video" 40 then "GPU Core" 25 give 25. With no core sensor, loads 40
				// and 60 give 60.
				if (hardware.Sensors[i].Name == "GPU Core")
				{
					*gpu_usage = value;
					return true;
				}
				if (value > max)
				{
					max = value;
				}
			}
		}
		*gpu_usage = max;
		return true;
	}

	/// <summary>
	/// Looks only for the Load sensor named "GPU Memory". If none is found it writes 0 and still
	/// returns true, so callers cannot tell a missing sensor from zero load.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool GetGpuMemoryLoad(OpenHardwareMonitorApi.COpenHardwareMonitor* monitor, IHardware hardware, float* gpumem_usage)
	{
		for (int i = 0; i < hardware.Sensors.Length; i++)
		{
			if (hardware.Sensors[i].SensorType == SensorType.Load)
			{
				float value = (float)Convert.ToDouble(hardware.Sensors[i].Value);
				if (hardware.Sensors[i].Name == "GPU Memory")
				{
					*gpumem_usage = value;
					return true;
				}
			}
		}
		*gpumem_usage = 0f;
		return true;
	}

	/// <summary>
	/// Unlike the GPU readers, this returns false when no "Total Activity" Load sensor exists and
	/// leaves *hdd_usage unchanged.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool GetHddActivity(OpenHardwareMonitorApi.COpenHardwareMonitor* monitor, IHardware hardware, float* hdd_usage)
	{
		for (int i = 0; i < hardware.Sensors.Length; i++)
		{
			if (hardware.Sensors[i].SensorType == SensorType.Load && hardware.Sensors[i].Name == "Total Activity")
			{
				*hdd_usage = (float)Convert.ToDouble(hardware.Sensors[i].Value);
				return true;
			}
		}
		return false;
	}

	internal static unsafe void DestroyMap(std.SensorMap* map)
	{
		DestroyTree((std.SensorTree*)map);
	}

	/// <summary>
	/// -1 marks a reading as not yet taken. The GPU list keeps its buffer and only has its end
	/// reset. The CPU and storage trees at 32 and 56 lose every node but keep their head node.
	/// </summary>
	internal static unsafe void InitializeHardwareMonitor(OpenHardwareMonitorApi.COpenHardwareMonitor* monitor)
	{
		*(float*)((nint)monitor + 4) = -1f;
		*(float*)((nint)monitor + 8) = -1f;
		*(float*)((nint)monitor + 12) = -1f;
		ClearGpuInfoList((std.GpuInfoVector*)((nint)monitor + 16));
		ClearTreeNodes((std.SensorTree*)((nint)monitor + 32));
		ClearTreeNodes((std.SensorTree*)((nint)monitor + 56));
		*(float*)((nint)monitor + 28) = -1f;
	}

	internal static unsafe void FreeFloatVector(std.FloatVector* vector)
	{
		FreeFloatVectorBuffer(vector);
	}

	/// <summary>
	/// The pointer is stored at offset 4 of the holder, and a zero there means nothing to release.
	/// FreeBufferB reads the same layout.
	/// </summary>
	internal static unsafe void FreeBufferA(std.BufferHolderA* holder)
	{
		uint block = *(uint*)((nint)holder + 4);
		if (block != 0U)
		{
			ReleaseObject(block);
		}
	}

	internal static unsafe void FreeBufferB(std.BufferHolderB* holder)
	{
		uint block = *(uint*)((nint)holder + 4);
		if (block != 0U)
		{
			ReleaseObject(block);
		}
	}

	/// <summary>
	/// The first 32-bit field of the buffer is the block pointer handed to free.
	/// </summary>
	internal static unsafe void ReleaseInteropHandle(msclr.interop.details.char_buffer* handle)
	{
		FreeNativeBlock((void*)*(int*)handle);
	}

	/// <summary>
	/// The head pointer and size are zeroed before InitTreeHeader allocates the head node. A tree
	/// is never left with a stale head.
	/// </summary>
	internal static unsafe std.SensorMap* ConstructEmptyTree(std.SensorMap* tree)
	{
		*(int*)tree = 0;
		*(int*)((nint)tree + 4) = 0;
		InitTreeHeader((std.SensorTree*)tree);
		return tree;
	}

	/// <summary>
	/// The head is at offset 0 and the size at 4. A node whose byte at offset 13 is nonzero is the
	/// head, which ends every walk. The root is the head's link at offset 4.
	/// </summary>
	internal static unsafe void ClearTreeNodes(std.SensorTree* tree)
	{
		std.TreeNode* head = (std.TreeNode*)*(int*)tree;
		std.TreeNode* node = (std.TreeNode*)*(int*)((nint)head + 4);
		if (*(sbyte*)((nint)node + 13) == 0)
		{
			do
			{
				// The subtree linked at offset 8 is erased recursively, then the loop moves on to
				// the node linked at offset 0. Recursion therefore goes down only one side.
				EraseSubtree((std.TreeValue*)tree, (std.TreeNodeAllocator*)tree, (std.TreeNode*)*(int*)((nint)node + 8));
				std.TreeNode* erased = node;
				node = (std.TreeNode*)*(int*)node;
				// The next node is read before this one is freed, because its links are gone after
				// FreeTreeNode.
				FreeTreeNode((std.TreeNodeAllocator*)tree, erased);
			}
			while (*(sbyte*)((nint)node + 13) == 0);
		}
		*(int*)((nint)head + 4) = (int)head;
		*(int*)head = (int)head;
		*(int*)((nint)head + 8) = (int)head;
		*(int*)((nint)tree + 4) = 0;
	}

	internal static unsafe void DestroyTree(std.SensorTree* tree)
	{
		EraseTree((std.TreeValue*)tree, (std.TreeNodeAllocator*)tree);
	}

	/// <summary>
	/// Sets the end pointer back to the start without freeing the buffer, so capacity is kept for
	/// reuse.
	/// </summary>
	internal static unsafe void ClearGpuInfoList(std.GpuInfoVector* vector)
	{
		uint first = *(uint*)vector;
		if ((int)first != *(int*)((nint)vector + 4))
		{
			*(int*)((nint)vector + 4) = (int)first;
		}
	}

	internal static unsafe void FreeGpuInfoList(std.GpuInfoVector* vector)
	{
		FreeGpuInfoBuffer(vector);
	}

	/// <summary>
	/// The target is zeroed first, so it is a valid empty list before ConstructGpuInfoVector runs.
	/// The source entry count is (last - first) / 12.
	/// </summary>
	[SpecialName]
	internal static unsafe std.GpuInfoVector* CopyGpuInfoVector(std.GpuInfoVector* vector, std.GpuInfoVector* _Right)
	{
		*(int*)vector = 0;
		*(int*)((nint)vector + 4) = 0;
		*(int*)((nint)vector + 8) = 0;
		// Offset 4 holds the end of the used entries, so the range [first, last) is every entry in
		// the source.
		std.GpuInfoVector* last = (std.GpuInfoVector*)((nint)_Right + 4);
		ConstructGpuInfoVector(vector, (uint)((*(int*)last - *(int*)_Right) / 12), (OpenHardwareMonitorApi.GpuInfo**)_Right, (OpenHardwareMonitorApi.GpuInfo**)last);
		return vector;
	}

	/// <summary>
	/// FindChar searches the first length characters starting at _Off for _Ch.
	/// </summary>
	internal static unsafe uint FindCharInString(NativeStorage* str, [MarshalAs(UnmanagedType.U2)] char _Ch, uint _Off)
	{
		uint length = *(uint*)((nint)str + 16);
		return FindChar(GetStringChars((std.StringValue*)str), length, _Off, _Ch);
	}

	/// <summary>
	/// Shrinking only rewrites the length and a terminator. Example: length 5 to 3 sets length 3
	/// and puts 0 at index 3. Growing from 5 to 8 with 'x' appends three 'x'.
	/// </summary>
	internal static unsafe void ResizeString(NativeStorage* str, uint _New_size, [MarshalAs(UnmanagedType.U2)] char _Ch)
	{
		uint length = *(uint*)((nint)str + 16);
		if (_New_size <= length)
		{
			*(int*)((nint)str + 16) = (int)_New_size;
			*(short*)((int)(_New_size * 2U) + (nint)GetWritableStringChars((std.StringValue*)str)) = 0;
			return;
		}
		AppendFillChars(str, _New_size - length, _Ch);
	}

	internal static unsafe uint GetStringLength(NativeStorage* str)
	{
		return *(uint*)((nint)str + 16);
	}

	internal static unsafe char* GetStringData(NativeStorage* str)
	{
		return GetWritableStringChars((std.StringValue*)str);
	}

	/// <summary>
	/// Assigning a string to itself returns early. Otherwise the source characters are copied by
	/// AssignFromChars, which handles any overlap through memmove.
	/// </summary>
	internal static unsafe NativeStorage* AssignString(NativeStorage* str, NativeStorage* _Right)
	{
		if (str == _Right)
		{
			return str;
		}
		uint length = *(uint*)((nint)_Right + 16);
		char* chars = GetStringChars((std.StringValue*)_Right);
		AssignFromChars(str, chars, length);
		return str;
	}

	internal static unsafe void InitializeCompressedPair(std.StringPair* pair)
	{
	}

	/// <summary>
	/// Unlike AssignString, this frees the target's buffer and then TakeString takes over the
	/// source's contents.
	/// </summary>
	internal static unsafe NativeStorage* AssignStringValue(NativeStorage* str, NativeStorage* _Right)
	{
		if (str == _Right)
		{
			return str;
		}
		ResetStringStorage(str);
		TakeString(str, _Right);
		return str;
	}

	/// <summary>
	/// Frees the whole capacity, from first to the end-of-storage pointer at offset 8, rounded down
	/// to whole floats. It then zeroes all three pointers so the vector reads as empty and
	/// unallocated.
	/// </summary>
	internal static unsafe void FreeFloatVectorBuffer(std.FloatVector* vector)
	{
		uint first = *(uint*)vector;
		if (first != 0U)
		{
			ReleaseBytes(first, (uint)((int)(*(uint*)((nint)vector + 8) - first) >> 2 << 2));
			*(int*)vector = 0;
			*(int*)((nint)vector + 4) = 0;
			*(int*)((nint)vector + 8) = 0;
		}
	}

	/// <summary>
	/// Only the node pointer is stored; _Plist is not kept.
	/// </summary>
	internal static unsafe std.TreeIterator* InitTreeIterator(std.TreeIterator* iterator, std.TreeNode* _Pnode, std.TreeValue* _Plist)
	{
		*(int*)iterator = (int)_Pnode;
		return iterator;
	}

	/// <summary>
	/// Frees capacity counted in whole 12-byte entries, then zeroes the three pointers as
	/// FreeFloatVectorBuffer does.
	/// </summary>
	internal static unsafe void FreeGpuInfoBuffer(std.GpuInfoVector* vector)
	{
		uint first = *(uint*)vector;
		if (first != 0U)
		{
			ReleaseBytes(first, (uint)((*(int*)((nint)vector + 8) - (int)first) / 12 * 12));
			*(int*)vector = 0;
			*(int*)((nint)vector + 4) = 0;
			*(int*)((nint)vector + 8) = 0;
		}
	}

	/// <summary>
	/// A capacity above 7 means the characters live in a separate block whose address is at offset
	/// 0. That block holds capacity + 1 chars of 2 bytes each; capacity 15 frees 32 bytes. The
	/// string then returns to its inline form: length 0, capacity 7 and an empty first char.
	/// </summary>
	internal static unsafe void ResetStringStorage(NativeStorage* str)
	{
		uint capacity = *(uint*)((nint)str + 20);
		if (capacity > 7U)
		{
			ReleaseBytes(*(uint*)str, capacity * 2U + 2U);
		}
		*(int*)((nint)str + 16) = 0;
		*(int*)((nint)str + 20) = 7;
		*(short*)str = 0;
	}

	/// <summary>
	/// No capacity check is made. The caller must already have room for _New_size characters plus
	/// the terminator.
	/// </summary>
	internal static unsafe void SetStringLengthUnchecked(NativeStorage* str, uint _New_size)
	{
		*(int*)((nint)str + 16) = (int)_New_size;
		*(short*)((int)(_New_size * 2U) + (nint)GetWritableStringChars((std.StringValue*)str)) = 0;
	}

	/// <summary>
	/// If _Count fits in the current capacity, the characters are copied in place and terminated. A
	/// longer source goes to ReallocateForAssign, which needs a fresh buffer.
	/// </summary>
	internal static unsafe NativeStorage* AssignFromChars(NativeStorage* str, char* _Ptr, uint _Count)
	{
		if (_Count <= *(uint*)((nint)str + 20))
		{
			char* chars = GetWritableStringChars((std.StringValue*)str);
			*(int*)((nint)str + 16) = (int)_Count;
			CopyChars(chars, _Ptr, _Count);
			*(short*)((int)(_Count * 2U) + (nint)chars) = 0;
			return str;
		}
		std.AssignTag tag = default;
		return ReallocateForAssign(str, _Count, tag, _Ptr);
	}

	/// <summary>
	/// Free room is capacity minus length. Example: capacity 7, length 5, count 2 fits; the length
	/// becomes 7 and the terminator goes at index 7. A count of 3 goes to ReallocateForAppendFill.
	/// </summary>
	internal static unsafe NativeStorage* AppendFillChars(NativeStorage* str, uint _Count, [MarshalAs(UnmanagedType.U2)] char _Ch)
	{
		uint length = *(uint*)((nint)str + 16);
		if (_Count <= (uint)(*(int*)((nint)str + 20) - (int)length))
		{
			*(int*)((nint)str + 16) = (int)(_Count + length);
			char* chars = GetWritableStringChars((std.StringValue*)str);
			FillChars((char*)((int)(length * 2U) + (nint)chars), _Count, _Ch);
			*(short*)((int)((_Count + length) * 2U) + (nint)chars) = 0;
			return str;
		}
		std.AppendFillTag tag = default;
		return ReallocateForAppendFill(str, _Count, tag, _Count, _Ch);
	}

	/// <summary>
	/// Puts the string back in inline form without freeing anything. The caller must already have
	/// released or handed over any separate buffer, or it leaks.
	/// </summary>
	internal static unsafe void ResetStringState(NativeStorage* str)
	{
		*(int*)((nint)str + 16) = 0;
		*(int*)((nint)str + 20) = 7;
		*(short*)str = 0;
	}

	internal static unsafe void DestroyStringBuffer(std.StringValue._Bxty* buffer)
	{
	}

	/// <summary>
	/// Counts 2-byte units up to the first zero. An empty string returns 0 without entering the
	/// loop.
	/// </summary>
	internal static unsafe uint GetWideStringLength(char* _First)
	{
		char* end = _First;
		if (*(short*)_First != 0)
		{
			do
			{
				end++;
			}
			while (*(short*)end != 0);
		}
		return (uint)(end - _First);
	}

	internal static unsafe void InitTreeHeader(std.SensorTree* tree)
	{
		*(int*)tree = (int)AllocateHeadNode((std.TreeNodeAllocator*)tree);
	}

	/// <summary>
	/// Same room test as AppendFillChars, but it copies _Count characters from _Ptr instead of
	/// repeating one.
	/// </summary>
	internal static unsafe NativeStorage* AppendChars(NativeStorage* str, char* _Ptr, uint _Count)
	{
		uint length = *(uint*)((nint)str + 16);
		if (_Count <= (uint)(*(int*)((nint)str + 20) - (int)length))
		{
			*(int*)((nint)str + 16) = (int)(_Count + length);
			char* chars = GetWritableStringChars((std.StringValue*)str);
			CopyChars((char*)((int)(length * 2U) + (nint)chars), _Ptr, _Count);
			*(short*)((int)((_Count + length) * 2U) + (nint)chars) = 0;
			return str;
		}
		std.AppendTag tag = default;
		return ReallocateForAppend(str, _Count, tag, _Ptr, _Count);
	}

	internal static unsafe char* FillChars(char* _First, uint _Count, [MarshalAs(UnmanagedType.U2)] char _Ch)
	{
		char* dest = _First;
		uint remaining = _Count;
		if (0U < _Count)
		{
			do
			{
				*dest = _Ch;
				dest++;
				remaining -= 1U;
			}
			while (remaining > 0U);
		}
		return _First;
	}

	/// <summary>
	/// _Count is in characters; shifting it left by 1 gives the byte count, since each char is 2
	/// bytes.
	/// </summary>
	internal static unsafe char* CopyChars(char* _First1, char* _First2, uint _Count)
	{
		memmove(_First1, _First2, _Count << 1);
		return _First1;
	}

	/// <summary>
	/// Compares unsigned 16-bit code units and returns -1 or 1 at the first difference, or 0 when
	/// the ranges are equal or _Count is 0. Example: "ab" against "ac" gives -1.
	/// </summary>
	internal static unsafe int CompareChars(char* _First1, char* _First2, uint _Count)
	{
		char* left = _First1;
		char* right = _First2;
		uint remaining = _Count;
		if (0U < _Count)
		{
			do
			{
				if (*(ushort*)left != *(ushort*)right)
				{
					int order = -1;
					if ((uint)(*(ushort*)left) >= (uint)(*(ushort*)right))
					{
						// The values are known to differ here, so >= means greater and the result
						// becomes 1.
						order = -order;
					}
					return order;
				}
				left++;
				right++;
				remaining -= 1U;
			}
			while (0U < remaining);
		}
		return 0;
	}

	/// <summary>
	/// When last has not reached the end of storage, the value is written at last and last moves
	/// one float forward. A full vector goes to AppendFloatReallocate. Either way the address of
	/// the new element is returned.
	/// </summary>
	internal static unsafe float* AppendFloat(std.FloatVector* vector, float* _Newvec)
	{
		std.FloatVector* lastSlot = (std.FloatVector*)((nint)vector + 4);
		uint last = *(uint*)lastSlot;
		if ((int)last != *(int*)((nint)vector + 8))
		{
			float** lastPointer = (float**)lastSlot;
			AssignFloat(*lastPointer, _Newvec);
			float* placed = *lastPointer;
			*lastPointer = placed + 1;
			return placed;
		}
		return AppendFloatReallocate(vector, (int)last, _Newvec);
	}

	/// <summary>
	/// Same walk as ClearTreeNodes, starting at _Rootnode. Passing the head node does nothing,
	/// because its flag at offset 13 is set.
	/// </summary>
	internal static unsafe void EraseSubtree(std.TreeValue* tree, std.TreeNodeAllocator* _Al, std.TreeNode* _Rootnode)
	{
		if (*(sbyte*)((nint)_Rootnode + 13) == 0)
		{
			do
			{
				EraseSubtree(tree, _Al, (std.TreeNode*)*(int*)((nint)_Rootnode + 8));
				std.TreeNode* erased = _Rootnode;
				_Rootnode = (std.TreeNode*)*(int*)_Rootnode;
				FreeTreeNode(_Al, erased);
			}
			while (*(sbyte*)((nint)_Rootnode + 13) == 0);
		}
	}

	/// <summary>
	/// The holder's first field points to a GPU list, whose buffer is freed but which is not itself
	/// released.
	/// </summary>
	internal static unsafe void FreeGpuInfoHolder(std.GpuInfoVectorHolder* holder)
	{
		uint list = *(uint*)holder;
		if (list != 0U)
		{
			FreeGpuInfoBuffer((std.GpuInfoVector*)list);
		}
	}

	internal static unsafe uint GetStringMaxSize(NativeStorage* str)
	{
		return 2147483646U;
	}

	/// <summary>
	/// Tree nodes are 44 bytes, the same size InitTreeNodeHolder allocates. A zero pointer at
	/// offset 4 means the holder owns nothing.
	/// </summary>
	internal static unsafe void FreeTreeTempNode(std.TreeTempNode* holder)
	{
		uint node = *(uint*)((nint)holder + 4);
		if (node != 0U)
		{
			ReleaseBytes(node, 44U);
		}
	}

	internal static unsafe void FreeTreeNodeHolder(std.TreeNodeHolder* holder)
	{
		uint node = *(uint*)((nint)holder + 4);
		if (node != 0U)
		{
			ReleaseBytes(node, 44U);
		}
	}

	/// <summary>
	/// Swaps both the object pointer and the reference-count block pointer between the two holders.
	/// No counts change.
	/// </summary>
	internal static unsafe void SwapRefCounts(std.MonitorSharedPointer* pointer, std.MonitorSharedPointer* _Right)
	{
		OpenHardwareMonitorApi.IOpenHardwareMonitor* monitor = (OpenHardwareMonitorApi.IOpenHardwareMonitor*)*(int*)pointer;
		*(int*)pointer = *(int*)_Right;
		*(int*)_Right = (int)monitor;
		std._Ref_count_base* refCount = (std._Ref_count_base*)*(int*)((nint)pointer + 4);
		*(int*)((nint)pointer + 4) = *(int*)((nint)_Right + 4);
		*(int*)((nint)_Right + 4) = (int)refCount;
	}

	internal static unsafe uint GetHashSeed(std.SensorTree* tree)
	{
		return 97612893U;
	}

	/// <summary>
	/// Replaces the buffer pointers without freeing any old buffer, so it suits a vector that is
	/// still unallocated. Example: capacity 3 allocates 36 bytes.
	/// </summary>
	internal static unsafe void ReserveGpuInfo(std.GpuInfoVector* vector, uint _Newcapacity)
	{
		if (_Newcapacity > GetGpuInfoMaxSize(vector))
		{
			ThrowLengthError();
		}
		int bytes = (int)_Newcapacity * 12;
		// Begin and last both start at block and end at block + bytes, which leaves the list empty
		// with room for _Newcapacity entries.
		OpenHardwareMonitorApi.GpuInfo* block = (OpenHardwareMonitorApi.GpuInfo*)AllocateBytes((uint)bytes);
		*(int*)vector = (int)block;
		*(int*)((nint)vector + 4) = (int)block;
		*(int*)((nint)vector + 8) = (int)(bytes + (nint)block);
	}

	internal static unsafe uint GetGpuInfoMaxSize(std.GpuInfoVector* vector)
	{
		return 357913941U;
	}

	/// <summary>
	/// Same scheme as AppendFloat with 12-byte entries. The slot at last is filled, and last moves
	/// forward 12 bytes.
	/// </summary>
	internal static unsafe OpenHardwareMonitorApi.GpuInfo* AppendGpuInfo(std.GpuInfoVector* vector, OpenHardwareMonitorApi.GpuInfo* _Newvec)
	{
		std.GpuInfoVector* lastSlot = (std.GpuInfoVector*)((nint)vector + 4);
		uint last = *(uint*)lastSlot;
		if ((int)last != *(int*)((nint)vector + 8))
		{
			OpenHardwareMonitorApi.GpuInfo** lastPointer = (OpenHardwareMonitorApi.GpuInfo**)lastSlot;
			AssignGpuInfo(*lastPointer, _Newvec);
			OpenHardwareMonitorApi.GpuInfo* placed = *lastPointer;
			*(int*)lastPointer = (int)((nint)placed + 12);
			return placed;
		}
		return AppendGpuInfoReallocate(vector, (int)last, _Newvec);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool TreeBoundNotLess(std.SensorTree* tree, std.TreeNode* _Bound, NativeStorage* _Keyval)
	{
		// The head node never counts as a match. For any other node, the result depends on KeyLess
		// comparing _Keyval with the key stored at offset 16.
		return *(sbyte*)((nint)_Bound + 13) == 0 && !KeyLess((std.TreeCompare*)tree, _Keyval, (NativeStorage*)((nint)_Bound + 16));
	}

	/// <summary>
	/// Returns the destination just past the copied entries. The span is rounded down to whole
	/// 12-byte entries.
	/// </summary>
	internal static unsafe OpenHardwareMonitorApi.GpuInfo* CopyGpuInfoRange(OpenHardwareMonitorApi.GpuInfo* _First, OpenHardwareMonitorApi.GpuInfo* _Last, OpenHardwareMonitorApi.GpuInfo* _Dest, std.GpuInfoAllocator* _Al)
	{
		CopyGpuInfoBytes(_First, _Last, _Dest);
		return (OpenHardwareMonitorApi.GpuInfo*)(((nint)_Last - (nint)_First) / 12 * 12 + (nint)_Dest);
	}

	/// <summary>
	/// One slot is added for the terminator before allocating. Example: capacity 15 allocates 16
	/// chars (32 bytes), then *_Capacity is set back to 15. This matches the capacity * 2 + 2 bytes
	/// that ResetStringStorage frees.
	/// </summary>
	internal static unsafe char* AllocateStringBuffer(std.CharAllocator* _Al, uint* _Capacity)
	{
		*_Capacity += 1;
		uint capacity = *_Capacity;
		if (capacity > int.MaxValue)
		{
			ThrowLengthError();
		}
		void* block = AllocateBytes(capacity << 1);
		*_Capacity -= 1;
		return (char*)block;
	}

	internal static unsafe void AssignCharPointer(char** _Obj, char** value)
	{
		*(int*)_Obj = *(int*)value;
	}

	internal static unsafe void AssignTreeNodePointer(std.TreeNode** _Obj, std.TreeNode** value)
	{
		*(int*)_Obj = *(int*)value;
	}

	/// <summary>
	/// Zero bytes gives null. Requests of 4096 bytes or more take the aligned path, and smaller
	/// ones come straight from malloc.
	/// </summary>
	internal static unsafe void* AllocateBytes(uint _Bytes)
	{
		if (_Bytes == 0U)
		{
			return null;
		}
		if (_Bytes >= 4096U)
		{
			return AllocateAlignedBytes(_Bytes);
		}
		return @new(_Bytes);
	}

	/// <summary>
	/// The guard holds a block pointer at offset 4 and an element count at offset 8. A zero pointer
	/// means there is nothing to free.
	/// </summary>
	internal static unsafe void ReleaseFloatGuard(std.FloatVector._Reallocation_guard* guard)
	{
		uint block = *(uint*)((nint)guard + 4);
		if (block != 0U)
		{
			ReleaseBytes(block, (uint)(*(int*)((nint)guard + 8) << 2));
		}
	}

	/// <summary>
	/// Frees any old buffer, then installs the new one with end = start + size and end of storage =
	/// start + capacity, both counted in floats.
	/// </summary>
	internal static unsafe void AssignFloatVectorBuffer(std.FloatVector* vector, float* _Newvec, uint _Newsize, uint _Newcapacity)
	{
		nint last = (nint)vector + 4;
		uint first = *(uint*)vector;
		if (first != 0U)
		{
			ReleaseBytes(first, (uint)((int)(*(uint*)((nint)vector + 8) - first) >> 2 << 2));
		}
		*(int*)vector = (int)_Newvec;
		*(int*)last = (int)((int)_Newsize * 4 + (nint)_Newvec);
		*(int*)((nint)vector + 8) = (int)((int)_Newcapacity * 4 + (nint)_Newvec);
	}

	/// <summary>
	/// Grows capacity by half, capped at the maximum element count and never below _Newsize.
	/// Example: capacity 10 gives 15; a request for 20 gives 20. The test capacity &gt; max -
	/// capacity/2 stops capacity + capacity/2 from overflowing.
	/// </summary>
	internal static unsafe uint GetFloatVectorGrowth(std.FloatVector* vector, uint _Newsize)
	{
		uint capacity = (uint)(*(int*)((nint)vector + 8) - *(int*)vector >> 2);
		uint max = GetFloatVectorMaxSize(vector);
		uint half = capacity >> 1;
		if (capacity > max - half)
		{
			return max;
		}
		uint grown = half + capacity;
		if (grown >= _Newsize)
		{
			return grown;
		}
		return _Newsize;
	}

	internal static unsafe uint GetFloatVectorMaxSize(std.FloatVector* vector)
	{
		return 1073741823U;
	}

	/// <summary>
	/// The slot is zeroed first, so it holds 0 until the 44-byte allocation returns.
	/// </summary>
	internal static unsafe void InitTreeNodeHolder(std.TreeNodeHolder* holder)
	{
		*(int*)((nint)holder + 4) = 0;
		*(int*)((nint)holder + 4) = (int)AllocateBytes(44U);
	}

	internal static unsafe void DisposeMonitor(OpenHardwareMonitorApi.COpenHardwareMonitor* _Obj)
	{
		DestroyMonitor(_Obj);
	}

	internal static unsafe void AssignFloat(float* _Obj, float* value)
	{
		*_Obj = *value;
	}

	internal static unsafe float* CopyFloatRange(float* _First, float* _Last, float* _Dest, std.FloatAllocator* _Al)
	{
		CopyFloatBytes(_First, _Last, _Dest);
		return (float*)((((nint)_Last - (nint)_First) >> 2) * 4 + (nint)_Dest);
	}

	internal static unsafe void AssignTreePointerRef(std.TreeNode** _Obj, std.TreeNode** value)
	{
		*(int*)_Obj = *(int*)value;
	}

	/// <summary>
	/// Copies the raw byte span and returns the destination plus that many bytes.
	/// </summary>
	internal static unsafe OpenHardwareMonitorApi.GpuInfo* CopyGpuInfoBytes(OpenHardwareMonitorApi.GpuInfo* _First, OpenHardwareMonitorApi.GpuInfo* _Last, OpenHardwareMonitorApi.GpuInfo* _Dest)
	{
		uint bytes = (uint)((nint)_Last - (nint)_First);
		memmove(_Dest, _First, bytes);
		return (OpenHardwareMonitorApi.GpuInfo*)((int)bytes + (nint)_Dest);
	}

	/// <summary>
	/// Adds 35 bytes of padding and rejects sizes where that wraps. The mask clears the low five
	/// bits. Example: raw 4096 becomes 4131 and then 4128, and raw is stored at 4124. The gap is 4
	/// to 35 bytes, so the stored pointer and all _Bytes fit inside the block.
	/// </summary>
	internal static unsafe void* AllocateAlignedBytes(uint _Bytes)
	{
		uint total = _Bytes + 35U;
		if (total <= _Bytes)
		{
			ThrowLengthError();
		}
		uint raw = (uint)@new(total);
		if (raw != 0U)
		{
			uint aligned = raw + 35U & 4294967264U;
			*(int*)((nint)aligned - 4) = (int)raw;
			return (void*)aligned;
		}
		_invalid_parameter_noinfo_noreturn();
		return null;
	}

	/// <summary>
	/// Same as ReleaseFloatGuard, but the count at offset 8 is multiplied by 12.
	/// </summary>
	internal static unsafe void ReleaseGpuGuard(std.GpuInfoVector._Reallocation_guard* guard)
	{
		uint block = *(uint*)((nint)guard + 4);
		if (block != 0U)
		{
			ReleaseBytes(block, (uint)(*(int*)((nint)guard + 8) * 12));
		}
	}

	/// <summary>
	/// Frees the old buffer, measured in whole 12-byte entries, then sets start, end and end of
	/// storage for the new buffer.
	/// </summary>
	internal static unsafe void AssignGpuInfoVector(std.GpuInfoVector* vector, OpenHardwareMonitorApi.GpuInfo* _Newvec, uint _Newsize, uint _Newcapacity)
	{
		nint last = (nint)vector + 4;
		uint first = *(uint*)vector;
		if (first != 0U)
		{
			ReleaseBytes(first, (uint)((*(int*)((nint)vector + 8) - (int)first) / 12 * 12));
		}
		*(int*)vector = (int)_Newvec;
		*(int*)last = (int)((int)_Newsize * 12 + (nint)_Newvec);
		*(int*)((nint)vector + 8) = (int)((int)_Newcapacity * 12 + (nint)_Newvec);
	}

	/// <summary>
	/// Uses the same rule as GetFloatVectorGrowth, counting 12-byte entries. Example: capacity 4
	/// gives 6, and a request for 9 gives 9.
	/// </summary>
	internal static unsafe uint GetGpuInfoGrowth(std.GpuInfoVector* vector, uint _Newsize)
	{
		uint capacity = (uint)((*(int*)((nint)vector + 8) - *(int*)vector) / 12);
		uint max = GetGpuInfoMaxSize(vector);
		uint half = capacity >> 1;
		if (capacity > max - half)
		{
			return max;
		}
		uint grown = half + capacity;
		if (grown >= _Newsize)
		{
			return grown;
		}
		return _Newsize;
	}

	internal static unsafe OpenHardwareMonitorApi.GpuInfo* CopyGpuInfoRangeWithAlloc(OpenHardwareMonitorApi.GpuInfo* _First, OpenHardwareMonitorApi.GpuInfo* _Last, OpenHardwareMonitorApi.GpuInfo* _Dest, std.GpuInfoAllocator* _Al)
	{
		CopyGpuInfoBytes(_First, _Last, _Dest);
		return (OpenHardwareMonitorApi.GpuInfo*)(((nint)_Last - (nint)_First) / 12 * 12 + (nint)_Dest);
	}

	internal static unsafe float* CopyFloatBytes(float* _First, float* _Last, float* _Dest)
	{
		uint bytes = (uint)((nint)_Last - (nint)_First);
		memmove(_Dest, _First, bytes);
		return (float*)((int)bytes + (nint)_Dest);
	}

	/// <summary>
	/// ManagedStateHandle stores a GCHandle as a raw pointer. This rebuilds and boxes it, or
	/// returns null when none has been stored.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe ValueType GetManagedHandle()
	{
		if (ManagedStateHandle != null)
		{
			nint handle = new IntPtr(ManagedStateHandle);
			return (ValueType)GCHandle.FromIntPtr(handle);
		}
		return null;
	}

	/// <summary>
	/// The field is cleared before StoreManagedHandle runs, so it never holds a stale handle.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	internal static unsafe void SetManagedHandle(object value)
	{
		ManagedStateHandle = null;
		StoreManagedHandle(value);
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	[SecurityCritical]
	internal static bool HasManagedHandle()
	{
		return GetLockObject() != null;
	}

	/// <summary>
	/// The first acquire creates the lock object and starts the count at 0, so it leaves
	/// InitCounter at 1. Every acquire needs a matching ReleaseInitCounter; FreeManagedHandle runs
	/// when the count drops back to 0.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void AcquireInitCounter()
	{
		if (!HasManagedHandle())
		{
			SetManagedHandle(new object());
			InitCounter = 0;
		}
		InitCounter++;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void ReleaseInitCounter()
	{
		if (--InitCounter == 0)
		{
			FreeManagedHandle();
		}
	}

	/// <summary>
	/// EnterManagedMonitor and ExitManagedMonitor need a lock object; the Try variants check for
	/// one first.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void EnterManagedMonitor()
	{
		Monitor.Enter(GetLockObject());
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void ExitManagedMonitor()
	{
		Monitor.Exit(GetLockObject());
	}

	/// <summary>
	/// The result tells the caller whether the monitor was entered, and so whether
	/// TryExitManagedMonitor must be called.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	[SecurityCritical]
	[DebuggerStepThrough]
	internal static bool TryEnterManagedMonitor()
	{
		bool result = false;
		if (HasManagedHandle())
		{
			EnterManagedMonitor();
			result = true;
		}
		return result;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool TryExitManagedMonitor()
	{
		bool result = false;
		if (HasManagedHandle())
		{
			ExitManagedMonitor();
			result = true;
		}
		return result;
	}

	/// <summary>
	/// Returns whether a lock object exists after the acquire. The exit-list initializers use this
	/// to decide whether to allocate.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	[DebuggerStepThrough]
	[SecurityCritical]
	internal static bool BeginInitAcquire()
	{
		AcquireInitCounter();
		return HasManagedHandle();
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void EndInitRelease()
	{
		ReleaseInitCounter();
	}

	/// <summary>
	/// The exit list is kept as encoded pointers. It is decoded, appended to and re-encoded while
	/// the managed lock is held. Returns 0 only when func was stored. Returns -1 for a null func,
	/// when no lock object exists, or when memory runs out. The list is typed void** rather than a
	/// pointer to delegate*&lt;void&gt;, a type that Mono cannot load.
	/// </summary>
	[SecurityCritical]
	internal static unsafe int _atexit_helper(delegate*<void> func, uint* __pexit_list_size, void*** __ponexitend_e, void*** __ponexitbegin_e)
	{
		delegate*<void> registered = null;
		if (func == null)
		{
			return -1;
		}
		if (TryEnterManagedMonitor())
		{
			try
			{
				try
				{
					void** begin = (void**)DecodePointer(*__ponexitbegin_e);
					void** end = (void**)DecodePointer(*__ponexitend_e);
					// The used byte count is kept so the end pointer can be rebuilt after a
					// reallocation moves the block.
					int used = (int)((nint)end - (nint)begin);
					// The list grows once the entry count reaches the size. Example: size 32 with
					// 128 bytes used gives 31 < 32, so the block grows from 128 to 256 bytes and
					// the size rises to 64. Above 512 entries, each step adds 512 entries (2048
					// bytes).
					if (*__pexit_list_size - 1U < (uint)used >> 2)
					{
						try
						{
							uint bytes = *__pexit_list_size * 4U;
							uint grow = bytes >= 2048U ? 2048U : bytes;
							IntPtr grown = Marshal.ReAllocHGlobal(new IntPtr(begin), new IntPtr((int)(bytes + grow)));
							// The block can move, so the end pointer is rebuilt from the used
							// byte count.
							end = (void**)((nint)grown.ToPointer() + used);
							begin = (void**)grown.ToPointer();
							uint size = *__pexit_list_size;
							uint added = 512U >= size ? size : 512U;
							*__pexit_list_size = size + added;
						}
						catch (OutOfMemoryException)
						{
							// If the larger request runs out of memory, a smaller one adds room
							// for only four entries.
							IntPtr smaller = Marshal.ReAllocHGlobal(new IntPtr(begin), new IntPtr((int)(*__pexit_list_size * 4U + 16U)));
							end = (void**)((nint)smaller.ToPointer() - (nint)begin + (nint)end);
							begin = (void**)smaller.ToPointer();
							*__pexit_list_size = *__pexit_list_size + 4U;
						}
					}
					*end = (void*)func;
					end++;
					registered = func;
					*__ponexitbegin_e = (void**)EncodePointer(begin);
					*__ponexitend_e = (void**)EncodePointer(end);
				}
				catch (OutOfMemoryException)
				{
				}
			}
			finally
			{
				TryExitManagedMonitor();
			}
			// Stays null when the append itself ran out of memory, so the caller gets -1.
			if (registered != null)
			{
				return 0;
			}
		}
		return -1;
	}

	/// <summary>
	/// 128 bytes gives 32 four-byte slots. Begin and end are the same encoded pointer, which means
	/// an empty list. Returns 1 only when the lock object exists.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe int _initatexit_m()
	{
		int result = 0;
		if (BeginInitAcquire())
		{
			IntPtr block = Marshal.AllocHGlobal(128);
			void** encoded = (void**)EncodePointer(block.ToPointer());
			__onexitbegin_m = encoded;
			__onexitend_m = encoded;
			__exit_list_size = 32U;
			result = 1;
		}
		return result;
	}

	/// <summary>
	/// Unlike _initatexit_m, this returns 1 even when no lock object exists and nothing was
	/// allocated.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe int _initatexit_app_domain()
	{
		if (BeginInitAcquire())
		{
			IntPtr block = Marshal.AllocHGlobal(128);
			void** encoded = (void**)EncodePointer(block.ToPointer());
			__onexitbegin_app_domain = encoded;
			__onexitend_app_domain = encoded;
			__exit_list_size_app_domain = 32U;
		}
		return 1;
	}

	internal static void ThrowNestedException(Exception innerException, Exception nestedException)
	{
		throw new CrtImplementationDetails.ModuleLoadExceptionHandlerException(CrtImplementationDetails.ModuleLoadException.Nested, innerException, nestedException);
	}

	internal static void ThrowModuleLoadError(string errorMessage)
	{
		throw new CrtImplementationDetails.ModuleLoadException(errorMessage);
	}

	internal static void ThrowModuleLoadErrorWithInner(string errorMessage, Exception innerException)
	{
		throw new CrtImplementationDetails.ModuleLoadException(errorMessage, innerException);
	}

	/// <summary>
	/// OnDomainUnload is added here by InitializeUninitializer, and the uninitializer calls it when
	/// the domain unloads.
	/// </summary>
	internal static void RegisterUnloadHandler(EventHandler handler)
	{
		CrtImplementationDetails.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
	}

	[SecuritySafeCritical]
	internal static unsafe Guid ToGuid(_GUID* guid)
	{
		// Follows the GUID layout: a 32-bit field, two 16-bit fields, then 8 single bytes.
		return new Guid(*(uint*)guid, *(ushort*)((nint)guid + 4), *(ushort*)((nint)guid + 6), *(byte*)((nint)guid + 8), *(byte*)((nint)guid + 9), *(byte*)((nint)guid + 10), *(byte*)((nint)guid + 11), *(byte*)((nint)guid + 12), *(byte*)((nint)guid + 13), *(byte*)((nint)guid + 14), *(byte*)((nint)guid + 15));
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool __scrt_is_safe_for_managed_code()
	{
		// Returns false for reason values 0 and 1 and true for any other value.
		switch (__scrt_native_dllmain_reason)
		{
		case 0U:
		case 1U:
			return false;
		default:
			return true;
		}
	}

	[SecuritySafeCritical]
	internal static unsafe int KeepAliveCookie(void* cookie)
	{
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	[SecuritySafeCritical]
	internal static bool IsNativeStartupPending()
	{
		// Pending means the default domain has not started yet, or, in another domain, neither
		// native startup nor the native startup state has moved past uninitialized.
		return (IsDefaultDomain() && !DefaultDomainStarted) || (IsNonDefaultDomain() && !NativeStartupDone && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsStartupComplete()
	{
		return StartupComplete;
	}

	internal static void ResetExitCounter()
	{
		ExitRegistered = 0;
	}

	internal static void ResetExitRunning()
	{
		ExitRunning = 0;
	}

	internal static void ResetUnloadPending()
	{
		UnloadPending = false;
	}

	internal static void ResetRegistrationProgress()
	{
		RegistrationProgress = CrtImplementationDetails.Progress.None;
	}

	internal static void ResetUnloadProgress()
	{
		UnloadProgress = CrtImplementationDetails.Progress.None;
	}

	internal static void ResetStartupProgress()
	{
		StartupProgress = CrtImplementationDetails.Progress.None;
	}

	internal static void ResetShutdownProgress()
	{
		ShutdownProgress = CrtImplementationDetails.Progress.None;
	}

	[SecuritySafeCritical]
	internal static unsafe void InitializeDefaultAppDomain(CrtImplementationDetails.LanguageSupport* blob)
	{
		// The message is stored before the step that may fail. InitializeLanguageSupport reads it
		// back through GetHandleMessage to report which stage failed.
		SetHandleMessage((HandleSlot*)blob, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		StartDefaultDomain();
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static unsafe void InitializeUninitializer(CrtImplementationDetails.LanguageSupport* blob)
	{
		// Same pattern: a failure while registering OnDomainUnload is reported with this message.
		SetHandleMessage((HandleSlot*)blob, "The C++ module failed to load during registration for the unload events.\n");
		RegisterUnloadHandler(new EventHandler(OnDomainUnload));
	}

	[SecurityCritical]
	internal static void RunAppExitCallback()
	{
		_app_exit_callback();
	}

	/// <summary>
	/// _cexit runs only when NativeRuntimeOwned is set. The startup state is reset, so a later load
	/// starts from uninitialized.
	/// </summary>
	[SecurityCritical]
	internal static unsafe int RunExitCallbackAndCleanup(void* cookie)
	{
		_exit_callback();
		DefaultDomainStarted = false;
		if (NativeRuntimeOwned)
		{
			_cexit();
			__scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
			NativeRuntimeOwned = false;
		}
		NativeStartupDone = false;
		return 0;
	}

	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[PrePrepareMethod]
	internal static void OnDomainUnload(object source, EventArgs arguments)
	{
		// Runs only once exit work has been registered. The exchange lets only the first caller
		// through, even if unload is raised more than once or from several threads. Only the
		// caller that brings ActiveDomainCount to 0 goes on to CleanupAfterLastDomain.
		if (ExitRegistered != 0 && Interlocked.Exchange(ref ExitRunning, 1) == 0)
		{
			bool lastDomain = Interlocked.Decrement(ref ActiveDomainCount) == 0;
			RunAppExitCallback();
			if (lastDomain)
			{
				CleanupAfterLastDomain();
			}
		}
	}

	/// <summary>
	/// Undoes the domain count taken in InitializeLanguageSupport and runs the app exit callback.
	/// An exception here is wrapped together with the original one.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static unsafe void HandleUnloadException(CrtImplementationDetails.LanguageSupport* blob, Exception innerException)
	{
		try
		{
			bool lastDomain = Interlocked.Decrement(ref ActiveDomainCount) == 0;
			RunAppExitCallback();
			if (lastDomain)
			{
				CleanupAfterLastDomain();
			}
		}
		catch (Exception nestedException)
		{
			ThrowNestedException(innerException, nestedException);
		}
	}

	[SecurityCritical]
	internal static unsafe CrtImplementationDetails.LanguageSupport* AllocateHandleSlot(CrtImplementationDetails.LanguageSupport* blob)
	{
		AllocateHandle((HandleSlot*)blob);
		return blob;
	}

	[SecurityCritical]
	internal static unsafe void FreeHandleSlot(CrtImplementationDetails.LanguageSupport* blob)
	{
		FreeHandle((HandleSlot*)blob);
	}

	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[DebuggerStepThrough]
	internal static unsafe void InitializeLanguageSupport(CrtImplementationDetails.LanguageSupport* blob)
	{
		bool domainCounted = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			SetHandleMessage((HandleSlot*)blob, "The C++ module failed to load.\n");
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				// Done in the finally of an empty try inside a constrained region, so a thread
				// abort cannot fall between the increment and setting domainCounted. The catch uses
				// domainCounted to decide whether ActiveDomainCount has to be undone through
				// HandleUnloadException.
				Interlocked.Increment(ref ActiveDomainCount);
				domainCounted = true;
			}
			// Any stage that fails leaves its own message in the handle slot before throwing.
			RunStartupStages(blob);
		}
		catch (Exception ex)
		{
			if (domainCounted)
			{
				HandleUnloadException(blob, ex);
			}
			// Always throws. The error carries the most recent stage message and the original
			// exception.
			ThrowModuleLoadErrorWithInner(GetHandleMessage((HandleSlot*)blob), ex);
		}
	}

	[SecuritySafeCritical]
	internal static unsafe string GetHandleMessage(HandleSlot* blob)
	{
		// The slot's first 32-bit field is a GCHandle created by AllocateHandle. Its target is the
		// current message string.
		GCHandle gcHandle = (GCHandle)new IntPtr(*(int*)blob);
		return (string)gcHandle.Target;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static unsafe HandleSlot* SetHandleMessage(HandleSlot* blob, string message)
	{
		GCHandle gcHandle = (GCHandle)new IntPtr(*(int*)blob);
		gcHandle.Target = message;
		return blob;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static unsafe void FreeHandle(HandleSlot* blob)
	{
		GCHandle gcHandle = (GCHandle)new IntPtr(*(int*)blob);
		// The slot is zeroed after Free, so it no longer holds a freed handle value.
		gcHandle.Free();
		*(int*)blob = 0;
	}

	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal static unsafe HandleSlot* AllocateHandle(HandleSlot* blob)
	{
		// The handle starts with a null target. SetHandleMessage fills it in later.
		IntPtr handle = (IntPtr)GCHandle.Alloc(null);
		*(int*)blob = (int)handle.ToPointer();
		return blob;
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle()
	{
		return typeof(CrtImplementationDetails.ThisModule).Module.ModuleHandle;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe delegate*<void*> ResolveMethodFunctionPointer(delegate*<void*> methodToken)
	{
		ModuleHandle moduleHandle = GetThisModuleHandle();
		// The pointer's value is used as a metadata method token and resolved in this module to an
		// entry address.
		RuntimeMethodHandle runtimeMethodHandle = moduleHandle.ResolveMethodHandle((int)(nint)(void*)methodToken);
		IntPtr functionPointer = runtimeMethodHandle.GetFunctionPointer();
		return (delegate*<void*>)functionPointer.ToPointer();
	}

	/// <summary>
	/// The end of the domain exit list, stored encoded; it equals __onexitbegin_app_domain when the
	/// list is empty.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe void** __onexitend_app_domain;

	/// <summary>
	/// Holds a GCHandle as a raw pointer, or null when none has been stored.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe void* ManagedStateHandle;

	/// <summary>
	/// The number of unmatched AcquireInitCounter calls. The handle is freed when it returns to 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int InitCounter;

	[FixedAddressValueType]
	internal static uint __exit_list_size_app_domain;

	[FixedAddressValueType]
	internal static unsafe void** __onexitbegin_app_domain;

	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress StartupProgress;

	/// <summary>
	/// Set to 1 by Interlocked.Exchange in OnDomainUnload, so exit work runs once.
	/// </summary>
	[FixedAddressValueType]
	internal static int ExitRunning;

	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress ShutdownProgress;

	/// <summary>
	/// OnDomainUnload does nothing while this is 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int ExitRegistered;

	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress UnloadProgress;

	[FixedAddressValueType]
	internal static bool UnloadPending;

	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress RegistrationProgress;
}
