using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CrtImplementationDetails
{
  // Its first 4 bytes are the handle slot that holds the load error's message.
  [StructLayout(LayoutKind.Sequential, Size = 4)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct LanguageSupport { }

  internal enum Progress { None }

  // Names this module.
  internal class ThisModule { }
}
