using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace OpenHardwareMonitorApi
{
  // The monitor record: loads at 4, 8 and 12, the GpuInfo list at 16, the GPU load at 28 and maps
  // at 32, 40 and 56.
  [StructLayout(LayoutKind.Sequential, Size = 64)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct COpenHardwareMonitor { }

  // The monitor's interface: its table pointer.
  [StructLayout(LayoutKind.Sequential, Size = 4)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct IOpenHardwareMonitor { }

  [StructLayout(LayoutKind.Sequential, Size = 12)]
  [UnsafeValueType]
  [NativeCppClass]
  internal struct GpuInfo { }
}
