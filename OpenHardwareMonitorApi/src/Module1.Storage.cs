using System;
using NativeStorage = std.NativeStorage;

/// <summary>
/// Module1's native strings, lists, maps and memory, in the layout its other members read: a wide
/// string is 24 bytes, its chars inline while the capacity at 20 is at most 7, else in a block
/// whose address is at 0, its length at 16; a map node is 44 bytes: left 0, parent 4, right 8,
/// colour 12, is-head 13, key string 16, value 40. Pointers are kept in 4-byte fields.
/// </summary>
internal partial class Module1
{
	internal static unsafe char* GetStringChars(std.StringValue* str)
	{
		if (*(uint*)((nint)str + 20) > 7U)
		{
			return (char*)*(int*)str;
		}
		return (char*)str;
	}

	internal static unsafe char* GetWritableStringChars(std.StringValue* str)
	{
		return GetStringChars(str);
	}

	internal static unsafe NativeStorage* ReallocateForAssign(NativeStorage* str, uint _Count, std.AssignTag tag, char* _Ptr)
	{
		return ReallocateString(str, 0U, _Count, _Ptr, '\0');
	}

	internal static unsafe NativeStorage* ReallocateForAppendFill(NativeStorage* str, uint _Size_increase, std.AppendFillTag tag, uint _Count, char _Ch)
	{
		return ReallocateString(str, GetStringLength(str), _Size_increase, null, _Ch);
	}

	internal static unsafe NativeStorage* ReallocateForAppend(NativeStorage* str, uint _Size_increase, std.AppendTag tag, char* _Ptr, uint _Count)
	{
		return ReallocateString(str, GetStringLength(str), _Size_increase, _Ptr, '\0');
	}

	/// <summary>
	/// Moves the string to a new block that holds _Keep + _Size_increase chars: the first _Keep stay,
	/// then come _Size_increase chars copied from _Ptr or, when _Ptr is null, copies of _Ch. The new
	/// capacity is the size | 7, or 1.5 times the old capacity where that is more, at most
	/// GetStringMaxSize. _Ptr is read before the old block is released, so it may point into it.
	/// </summary>
	internal static unsafe NativeStorage* ReallocateString(NativeStorage* str, uint _Keep, uint _Size_increase, char* _Ptr, char _Ch)
	{
		uint max = GetStringMaxSize(str);
		if (_Size_increase > max - _Keep)
		{
			ThrowLengthError();
		}
		uint size = _Keep + _Size_increase;
		uint old = *(uint*)((nint)str + 20);
		uint capacity = size | 7U;
		if (capacity > max || old > max - (old >> 1))
		{
			capacity = max;
		}
		else if (capacity < old + (old >> 1))
		{
			capacity = old + (old >> 1);
		}
		char* block = AllocateStringBuffer(null, &capacity);
		char* chars = GetStringChars((std.StringValue*)str);
		CopyChars(block, chars, _Keep);
		if (_Ptr != null)
		{
			CopyChars(block + _Keep, _Ptr, _Size_increase);
		}
		else
		{
			FillChars(block + _Keep, _Size_increase, _Ch);
		}
		block[size] = '\0';
		if (old > 7U)
		{
			ReleaseBytes((uint)chars, old * 2U + 2U);
		}
		*(int*)str = (int)block;
		*(int*)((nint)str + 16) = (int)size;
		*(int*)((nint)str + 20) = (int)capacity;
		return str;
	}

	/// <summary>
	/// The first _Ch at or after _Start_at, or npos (0xFFFFFFFF).
	/// </summary>
	internal static unsafe uint FindChar(char* _Haystack, uint _Hay_size, uint _Start_at, char _Ch)
	{
		for (uint i = _Start_at; i < _Hay_size; i++)
		{
			if (_Haystack[i] == _Ch)
			{
				return i;
			}
		}
		return uint.MaxValue;
	}

	/// <summary>
	/// Takes all 24 bytes, inline chars or block address with length and capacity, and leaves
	/// _Right empty.
	/// </summary>
	internal static unsafe void TakeString(NativeStorage* str, NativeStorage* _Right)
	{
		*str = *_Right;
		ResetStringState(_Right);
	}

	/// <summary>
	/// Key order: the chars both share, then the shorter first.
	/// </summary>
	internal static unsafe bool KeyLess(std.TreeCompare* tree, NativeStorage* _Left, NativeStorage* _Right)
	{
		uint left = GetStringLength(_Left);
		uint right = GetStringLength(_Right);
		int order = CompareChars(GetStringChars((std.StringValue*)_Left), GetStringChars((std.StringValue*)_Right), left < right ? left : right);
		return order != 0 ? order < 0 : left < right;
	}

	/// <summary>
	/// From 4096 bytes on, AllocateBytes aligned the block and kept its raw address in the int just
	/// below it.
	/// </summary>
	internal static unsafe void ReleaseBytes(uint _Ptr, uint _Bytes)
	{
		if (_Bytes >= 4096U)
		{
			_Ptr = *(uint*)((nint)_Ptr - 4);
		}
		delete((void*)_Ptr, _Bytes);
	}

	internal static unsafe void ReleaseObject(uint _Ptr)
	{
		FreeNativeBlock((void*)_Ptr);
	}

	/// <summary>
	/// The length error: a size past what a string, list or block can hold.
	/// </summary>
	internal static void ThrowLengthError()
	{
		throw new ArgumentOutOfRangeException(null, "The requested length exceeds the maximum size.");
	}

	/// <summary>
	/// Appends when the list is full: the new buffer grows by GetFloatVectorGrowth, takes the
	/// elements before _Whereptr and then the value.
	/// </summary>
	internal static unsafe float* AppendFloatReallocate(std.FloatVector* vector, int _Whereptr, float* _Val)
	{
		uint size = (uint)(*(int*)((nint)vector + 4) - *(int*)vector) >> 2;
		if (size == GetFloatVectorMaxSize(vector))
		{
			ThrowLengthError();
		}
		uint capacity = GetFloatVectorGrowth(vector, size + 1U);
		float* newvec = (float*)AllocateBytes(capacity << 2);
		float* placed = CopyFloatRange((float*)*(int*)vector, (float*)_Whereptr, newvec, null);
		AssignFloat(placed, _Val);
		AssignFloatVectorBuffer(vector, newvec, size + 1U, capacity);
		return placed;
	}

	internal static unsafe OpenHardwareMonitorApi.GpuInfo* AppendGpuInfoReallocate(std.GpuInfoVector* vector, int _Whereptr, OpenHardwareMonitorApi.GpuInfo* _Val)
	{
		uint size = (uint)((*(int*)((nint)vector + 4) - *(int*)vector) / 12);
		if (size == GetGpuInfoMaxSize(vector))
		{
			ThrowLengthError();
		}
		uint capacity = GetGpuInfoGrowth(vector, size + 1U);
		OpenHardwareMonitorApi.GpuInfo* newvec = (OpenHardwareMonitorApi.GpuInfo*)AllocateBytes(capacity * 12U);
		OpenHardwareMonitorApi.GpuInfo* placed = CopyGpuInfoRange((OpenHardwareMonitorApi.GpuInfo*)*(int*)vector, (OpenHardwareMonitorApi.GpuInfo*)_Whereptr, newvec, null);
		AssignGpuInfo(placed, _Val);
		AssignGpuInfoVector(vector, newvec, size + 1U, capacity);
		return placed;
	}

	internal static unsafe void AssignGpuInfo(OpenHardwareMonitorApi.GpuInfo* _Obj, OpenHardwareMonitorApi.GpuInfo* value)
	{
		*_Obj = *value;
	}

	/// <summary>
	/// Makes the empty list a copy of _Count entries from the range whose begin and last are read
	/// from _First and _Last.
	/// </summary>
	internal static unsafe void ConstructGpuInfoVector(std.GpuInfoVector* vector, uint _Count, OpenHardwareMonitorApi.GpuInfo** _First, OpenHardwareMonitorApi.GpuInfo** _Last)
	{
		if (_Count != 0U)
		{
			ReserveGpuInfo(vector, _Count);
			OpenHardwareMonitorApi.GpuInfo* first = (OpenHardwareMonitorApi.GpuInfo*)*(int*)_First;
			OpenHardwareMonitorApi.GpuInfo* last = (OpenHardwareMonitorApi.GpuInfo*)*(int*)_Last;
			*(int*)((nint)vector + 4) = (int)CopyGpuInfoRange(first, last, (OpenHardwareMonitorApi.GpuInfo*)*(int*)vector, null);
		}
	}

	/// <summary>
	/// A map's head node: all three links point back at it, it is black and marked as the head.
	/// </summary>
	internal static unsafe std.TreeNode* AllocateHeadNode(std.TreeNodeAllocator* _Al)
	{
		std.TreeNode* head = (std.TreeNode*)AllocateBytes(44U);
		*(int*)head = (int)head;
		*(int*)((nint)head + 4) = (int)head;
		*(int*)((nint)head + 8) = (int)head;
		*(sbyte*)((nint)head + 12) = 1;
		*(sbyte*)((nint)head + 13) = 1;
		return head;
	}

	internal static unsafe void FreeTreeNode(std.TreeNodeAllocator* _Al, std.TreeNode* _Pnode)
	{
		ResetStringStorage((NativeStorage*)((nint)_Pnode + 16));
		ReleaseBytes((uint)_Pnode, 44U);
	}

	/// <summary>
	/// Frees every node from the root at the head's offset 4 down, then the head itself.
	/// </summary>
	internal static unsafe void EraseTree(std.TreeValue* tree, std.TreeNodeAllocator* _Al)
	{
		std.TreeNode* head = (std.TreeNode*)*(int*)tree;
		EraseSubtree(tree, _Al, (std.TreeNode*)*(int*)((nint)head + 4));
		ReleaseBytes((uint)head, 44U);
	}

	internal static unsafe void DestroyMonitor(OpenHardwareMonitorApi.COpenHardwareMonitor* monitor)
	{
		DestroyMap(GetStorageSensors(monitor));
		DestroyMap(GetGpuSensors(monitor));
		DestroyMap(GetCpuSensors(monitor));
		FreeGpuInfoList((std.GpuInfoVector*)((nint)monitor + 16));
		ReleaseBytes((uint)monitor, 64U);
	}
}
