/*
 * An opaque 24-byte native value. Assign forwards to Module1.AssignString, but only when the
 * target pointer is not null.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace std
{
  [StructLayout(LayoutKind.Sequential, Size = 24)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct NativeStorage
  {
    public static unsafe void Assign(NativeStorage* target, NativeStorage* source)
    {
      if (target != null)
        Module1.AssignString(target, source);
    }
  }
}
