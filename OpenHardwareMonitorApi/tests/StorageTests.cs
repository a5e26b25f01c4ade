/*
 * Drives Module1's native containers directly through raw memory, reading and writing their fields
 * by byte offset. The containers are a wide string whose capacity sits at byte 20, lists of three
 * pointers (start, end, end of capacity), maps made of a head pointer and a size whose nodes are
 * built by hand, sized memory blocks, and the monitor record built from those parts. Parallel runs
 * are turned off for the whole assembly, because the monitor tests share the process-wide
 * HARDWARE_SENSORS and the single monitor.
 */
using System;
using System.Runtime.InteropServices;
using OpenHardwareMonitorApi;
using Xunit;
using NativeStorage = std.NativeStorage;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Module1's native strings, lists, maps and memory, which keep pointers in 4-byte fields.
[Trait("Pointers", "32-bit")]
public unsafe class StorageTests
{
  /// <summary>
  /// Reads the string's capacity in characters from the int at byte 20.
  /// </summary>
  static uint Capacity(NativeStorage* str) { return (uint)*(int*)((nint)str + 20); }

  static int[] Ints(int address, int count)
  {
    var values = new int[count];
    Marshal.Copy((IntPtr)address, values, 0, count);
    return values;
  }

  static NativeStorage* Assign(NativeStorage* str, string text)
  {
    // Pins the managed text so the native side can copy it, and returns the string pointer it was
    // given, which tests reuse.
    fixed (char* chars = text)
      return Module1.AssignFromChars(str, chars, (uint)text.Length);
  }

  // Makes a root node with the given key in an empty map.
  static std.TreeNode* AddRoot(int* map, string key)
  {
    int head = *map;
    // The 44 bytes hold three links at 0, 4 and 8, two flag bytes at 12, the key string at 16 and
    // four bytes after it.
    int node = (int)Module1.AllocateBytes(44);
    *(int*)node = head;
    *(int*)(node + 4) = head;
    *(int*)(node + 8) = head;
    *(short*)(node + 12) = 0;
    // The key field starts as raw memory, so it is reset to an empty string before Assign writes
    // to it.
    Module1.ResetStringState((NativeStorage*)(node + 16));
    Assign((NativeStorage*)(node + 16), key);
    *(int*)head = *(int*)(head + 4) = *(int*)(head + 8) = node;
    // The map's second field is its size, set to 1 to match the one node linked from the head.
    map[1] = 1;
    return (std.TreeNode*)node;
  }

  [Fact]
  public void WideStringsStayInlineUpToSevenCharsThenGrowByTheRule()
  {
    NativeStorage str;
    Module1.ResetStringState(&str);
    Assign(&str, "abc");
    // Three characters fit inline, so the data pointer is the string's own address.
    Assert.Equal((nint)(&str), (nint)Module1.GetStringData(&str));
    fixed (char* more = "defgh")
      Module1.AppendChars(&str, more, 5);
    Assert.Equal("abcdefgh", Module1.ReadStringFromNative(&str));
    // Eight characters outgrow the inline 7. The expected capacities fit the larger of two
    // figures: the request with its low three bits set, or one and a half times the old capacity.
    // Here 8|7 = 15 beats 7 + 3 = 10.
    Assert.Equal(15U, Capacity(&str));
    Module1.AppendFillChars(&str, 10, 'x');
    // With 18 characters, 18|7 = 23 beats 15 + 7 = 22.
    Assert.Equal(23U, Capacity(&str));
    Module1.ResizeString(&str, 24, 'y');
    // With 24 characters, 23 + 11 = 34 beats 24|7 = 31.
    Assert.Equal(34U, Capacity(&str));
    // Growing pads with the given character, and only the first y is checked.
    Assert.Equal("abcdefghxxxxxxxxxxy", Module1.ReadStringFromNative(&str).Substring(0, 19));
    Module1.ResizeString(&str, 4, ' ');
    // Shrinking cuts the string to 4 characters, and the fill character goes unused.
    Assert.Equal("abcd", Module1.ReadStringFromNative(&str));
    // The search starts at the given index: 'c' at index 2 is found from 1, while from 3 the
    // result is uint.MaxValue for not found.
    Assert.Equal(2U, Module1.FindCharInString(&str, 'c', 1));
    Assert.Equal(uint.MaxValue, Module1.FindCharInString(&str, 'c', 3));
    NativeStorage other;
    Module1.ResetStringState(&other);
    // This moves rather than copies: other takes the text, and str is left empty with the inline
    // capacity 7.
    Module1.AssignStringValue(&other, &str);
    Assert.Equal("abcd", Module1.ReadStringFromNative(&other));
    Assert.Equal("", Module1.ReadStringFromNative(&str));
    Assert.Equal(7U, Capacity(&str));
    // Only other is freed, since after the move str holds nothing beyond its inline buffer.
    Module1.ResetStringStorage(&other);
  }

  [Fact]
  public void SelfAssignmentKeepsTheStringAndTooLongARequestIsTheLengthError()
  {
    NativeStorage str;
    Module1.ResetStringState(&str);
    // Fifteen characters is past the inline 7, so the text lives in a separate buffer that both
    // self-assignments below must keep.
    NativeStorage* same = Assign(&str, "a longer string");
    Module1.AssignString(&str, &str);
    Module1.AssignStringValue(&str, &str);
    Assert.Equal("a longer string", Module1.ReadStringFromNative(&str));
    // The lambda uses the returned pointer because &str inside it would capture str, and C# allows
    // no address of a captured local. The request of 15 + 4294967275 = 4294967290 characters is
    // rejected, and the text stays as it was.
    Assert.Throws<ArgumentOutOfRangeException>(() => Module1.AppendFillChars(same, uint.MaxValue - 20U, 'x'));
    Assert.Equal("a longer string", Module1.ReadStringFromNative(&str));
    // Releases the separate buffer the 15-character text needed.
    Module1.ResetStringStorage(&str);
  }

  [Fact]
  public void FloatListsGrowByHalfTheirCapacityAndAtLeastToTheRequest()
  {
    // Three null pointers make an empty list, and capacity in floats is (end of capacity - start)
    // / 4.
    int* list = stackalloc int[3] { 0, 0, 0 };
    int[] capacities = new int[6];
    for (int i = 0; i < 6; i++)
    {
      float value = i;
      Module1.AppendFloat((std.FloatVector*)list, &value);
      capacities[i] = (list[2] - list[0]) / 4;
    }
    // Each growth takes the larger of old + old/2 and the size needed: 0 to 1, 1 to 2, 2 to 3, 3
    // to 4, then 4 to 6, and the sixth float fits in 6.
    Assert.Equal(new[] { 1, 2, 3, 4, 6, 6 }, capacities);
    var values = new float[6];
    Marshal.Copy((IntPtr)list[0], values, 0, 6);
    Assert.Equal(new[] { 0f, 1f, 2f, 3f, 4f, 5f }, values);
    Module1.FreeFloatVector((std.FloatVector*)list);
    // Freeing also nulls all three pointers, so the list reads as empty again.
    Assert.Equal(0, list[0] | list[1] | list[2]);
  }

  [Fact]
  public void GpuInfoListsReserveAppendPastTheCapacityAndCopy()
  {
    int* list = stackalloc int[3];
    // This makes room for two 12-byte records, so the third append has to grow the buffer.
    Module1.ReserveGpuInfo((std.GpuInfoVector*)list, 2);
    for (int i = 0; i < 3; i++)
    {
      int* info = stackalloc int[3] { i, i * 10, i * 100 };
      Module1.AppendGpuInfo((std.GpuInfoVector*)list, (GpuInfo*)info);
    }
    // Three records of 12 bytes put both the end and the end of capacity 36 bytes past the start,
    // since 2 + 2/2 = 3 equals the size needed.
    Assert.Equal(36, list[1] - list[0]);
    Assert.Equal(36, list[2] - list[0]);
    int* copy = stackalloc int[3];
    Module1.CopyGpuInfoVector((std.GpuInfoVector*)copy, (std.GpuInfoVector*)list);
    // The copy has its own buffer but the same nine ints.
    Assert.NotEqual(list[0], copy[0]);
    Assert.Equal(new[] { 0, 0, 0, 1, 10, 100, 2, 20, 200 }, Ints(copy[0], 9));
    // The byte count 357913942 × 12 = 4294967304 no longer fits in 32 bits, while one record fewer
    // gives 4294967292, and the reserve throws.
    Assert.Throws<ArgumentOutOfRangeException>(() => Module1.ReserveGpuInfo((std.GpuInfoVector*)copy, 357913942));
    // Each list owns its buffer, so both are freed.
    Module1.FreeGpuInfoList((std.GpuInfoVector*)list);
    Module1.FreeGpuInfoList((std.GpuInfoVector*)copy);
  }

  [Fact]
  public void MapsStartEmptyFindTheBoundByKeyAndLoseTheirNodes()
  {
    // A map here is a head pointer followed by a size.
    int* map = stackalloc int[2];
    Module1.ConstructEmptyTree((std.SensorMap*)map);
    int head = *map;
    // An empty map's head points to itself in all three link fields.
    Assert.Equal(new[] { head, head, head }, Ints(head, 3));
    // The head's two flag bytes are both 1, while AddRoot clears them for a real node.
    Assert.Equal(0x0101, *(short*)(head + 12));
    std.TreeNode* node = AddRoot(map, "apple tree");
    NativeStorage key;
    Module1.ResetStringState(&key);
    // The result is true when the node is not the head and the key does not sort before the node's
    // key. The equal key and "b" pass, while "apple" and "a" sort before "apple tree" as its
    // prefixes.
    Assert.True(Module1.TreeBoundNotLess((std.SensorTree*)map, node, Assign(&key, "apple tree")));
    Assert.True(Module1.TreeBoundNotLess((std.SensorTree*)map, node, Assign(&key, "b")));
    Assert.False(Module1.TreeBoundNotLess((std.SensorTree*)map, node, Assign(&key, "apple")));
    Assert.False(Module1.TreeBoundNotLess((std.SensorTree*)map, node, Assign(&key, "a")));
    // The head never counts as a match, whatever the key.
    Assert.False(Module1.TreeBoundNotLess((std.SensorTree*)map, (std.TreeNode*)head, &key));
    Module1.ClearTreeNodes((std.SensorTree*)map);
    // Clearing drops the nodes and links the head back to itself, with size 0.
    Assert.Equal(new[] { head, head, head }, Ints(head, 3));
    Assert.Equal(0, map[1]);
    AddRoot(map, "cpu");
    // A node is put back first, so DestroyMap has a node as well as the head to release.
    Module1.DestroyMap((std.SensorMap*)map);
  }

  [Fact]
  public void LargeBlocksAreAlignedAndEachBlockIsReleasedByItsSize()
  {
    uint small = (uint)Module1.AllocateBytes(100);
    uint large = (uint)Module1.AllocateBytes(5000);
    // The 5000-byte block comes back on a 32-byte boundary, with the address of the underlying
    // allocation stored in the four bytes before it.
    Assert.Equal(0U, large % 32);
    uint raw = (uint)*(int*)(large - 4);
    // That address lies 4 to 35 bytes before the block: room for itself plus at most 31 bytes of
    // alignment.
    Assert.InRange(large - raw, 4U, 35U);
    Module1.ReleaseBytes(small, 100);
    // Each release is given the same size its block was allocated with.
    Module1.ReleaseBytes(large, 5000);
    // A request for zero bytes gives null.
    Assert.True(Module1.AllocateBytes(0) == null);
  }

  [Fact]
  public void TheMonitorRecordStartsAtMinusOneAndIsReleasedWhole()
  {
    // The 64-byte record has its GPU info list at 16, 20 and 24 and maps at 32, 40 and 56, each
    // map a head and a size.
    int monitor = (int)Module1.AllocateBytes(64);
    *(int*)(monitor + 16) = *(int*)(monitor + 20) = *(int*)(monitor + 24) = 0;
    foreach (int map in new[] { 32, 40, 56 })
      Module1.ConstructEmptyTree((std.SensorMap*)(monitor + map));
    int* info = stackalloc int[3];
    // One record in the list and a node in two maps give the initialization something to clear.
    Module1.AppendGpuInfo((std.GpuInfoVector*)(monitor + 16), (GpuInfo*)info);
    AddRoot((int*)(monitor + 32), "CPU Total");
    AddRoot((int*)(monitor + 56), "Total Activity");
    var record = (COpenHardwareMonitor*)monitor;
    Module1.InitializeHardwareMonitor(record);
    // Every load reads -1 after initialization.
    Assert.Equal(new[] { -1f, -1f, -1f, -1f }, new[] { Module1.ReadCpuLoad(record), Module1.ReadMemoryLoad(record), Module1.ReadNetworkLoad(record), Module1.ReadGpuLoad(record) });
    // The GPU list is emptied, so its end is back at its start.
    Assert.Equal(*(int*)(monitor + 16), *(int*)(monitor + 20));
    // ORing the sizes of the maps at 32 and 56 checks that both are zero.
    Assert.Equal(0, *(int*)(monitor + 36) | *(int*)(monitor + 60));
    // The map at 40 gets a node after initialization, so DisposeMonitor meets a filled map as well
    // as the GPU buffer.
    AddRoot((int*)(monitor + 40), "GPU Core");
    Module1.DisposeMonitor(record);
  }
}
