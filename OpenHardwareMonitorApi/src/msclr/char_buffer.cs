using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace msclr.interop.details
{
  // Holds the address of a native block at offset 0.
  [StructLayout(LayoutKind.Sequential, Size = 4)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct char_buffer { }
}
