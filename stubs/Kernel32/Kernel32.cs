// Stand-in for the two pointer-encoding calls of the Windows kernel (KERNEL32's EncodePointer and
// DecodePointer), which Mono off Windows lacks. A pointer is encoded by mixing it with a secret
// drawn once per process; DecodePointer reverses that.
using System;

public static unsafe class Kernel32
{
  static readonly nint Secret = (nint)new Random().Next(1, int.MaxValue);

  public static void* EncodePointer(void* pointer)
  {
    return (void*)((nint)pointer ^ Secret);
  }

  public static void* DecodePointer(void* pointer)
  {
    return (void*)((nint)pointer ^ Secret);
  }
}
