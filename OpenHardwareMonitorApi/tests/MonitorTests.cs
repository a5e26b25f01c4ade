using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LibreHardwareMonitor.Hardware;
using OpenHardwareMonitorApi;
using Xunit;

// MonitorGlobal, UpdateVisitor and Module1's sensor rules over devices that the hardware stand-in
// reads from the file named by HARDWARE_SENSORS.
public unsafe class MonitorTests
{
  /// <summary>
  /// Four top-level devices are joined by commas without the enclosing brackets, which Devices
  /// adds. The board's SuperIO child sits under subHardware. Each first sensor has its own value
  /// (12, 30, 3, 5), so the log shows which device was refreshed.
  /// </summary>
  const string Board = "{\"class\": \"Cpu\", \"name\": \"cpu\", \"sensors\": [" + "{\"name\": \"CPU Total\", \"type\": \"Load\", \"value\": 12}]}, "
    + "{\"class\": \"Gpu\", \"name\": \"gpu\", \"sensors\": [{\"name\": \"GPU Core\", \"type\": \"Load\", \"value\": 30}]}, "
    + "{\"class\": \"Storage\", \"name\": \"ssd\", \"sensors\": [{\"name\": \"Total Activity\", \"type\": \"Load\", \"value\": 3}]}, "
    + "{\"class\": \"Motherboard\", \"name\": \"board\", \"sensors\": [{\"name\": \"Fan\", \"type\": \"Load\", \"value\": 5}], \"subHardware\": ["
    + "{\"class\": \"SuperIO\", \"name\": \"superio\", \"sensors\": [{\"name\": \"System\", \"type\": \"Temperature\", \"value\": 36}]}]}";

  static void Devices(string json)
  {
    // Each call makes a fresh file, so each test reads only the devices it wrote. HARDWARE_SENSORS
    // is process-wide, so tests running at the same time would clash, and the assembly turns
    // parallel runs off.
    string file = Path.GetTempFileName();
    File.WriteAllText(file, "[" + json + "]");
    Environment.SetEnvironmentVariable("HARDWARE_SENSORS", file);
  }

  // Each device a refresh reaches, with the first sensor value of the one reached before it.
  class Recorder : UpdateVisitor
  {
    public readonly List<string> Seen = new List<string>();
    public IHardware Last;

    public override void VisitHardware(IHardware hardware)
    {
      // Last is still the previous device, whose base visit has already run, so the value is the
      // one that visit read. The first device gets nothing after the slash.
      Seen.Add(hardware.Name + "/" + Last?.Sensors.FirstOrDefault()?.Value);
      Last = hardware;
      // This runs after Last is set, so the value this device reads shows up only in the next
      // device's entry.
      base.VisitHardware(hardware);
    }
  }

  static List<string> Refresh(IComputer computer)
  {
    var recorder = new Recorder();
    recorder.VisitComputer(computer);
    return recorder.Seen;
  }

  static string Sensor(string name, string type, string value)
  {
    return "{\"name\": \"" + name + "\", \"type\": \"" + type + "\", \"value\": " + value + "}";
  }

  static IHardware Gpu(params string[] sensors)
  {
    Devices("{\"class\": \"Gpu\", \"name\": \"gpu\", \"sensors\": [" + string.Join(", ", sensors) + "]}");
    // Open reads the file that Devices just named. Only GPU is enabled, so the pass reaches just
    // this device, and Last ends up as that device.
    var computer = new Computer { IsGpuEnabled = true };
    computer.Open(false);
    var recorder = new Recorder();
    recorder.VisitComputer(computer);
    return recorder.Last;
  }

  [Fact]
  public void TheSharedMonitorOpensOnInitAndClosesOnUnInit()
  {
    Devices(Board);
    MonitorGlobal monitor = MonitorGlobal.Instance();
    // Instance hands back one shared object, so Init and UnInit act on the same monitor in every
    // test.
    Assert.Same(monitor, MonitorGlobal.Instance());
    monitor.Init(true);
    monitor.computer.IsCpuEnabled = true;
    // Only the CPU was switched on after Init, and the list shows that no other class is reached.
    Assert.Equal(new[] { "cpu/" }, Refresh(monitor.computer));
    monitor.UnInit();
    Assert.Empty(Refresh(monitor.computer));
  }

  [Fact]
  public void TheUpdateVisitorRefreshesEachEnabledClassAndEachDeviceBeforeItsSubDevices()
  {
    Devices(Board);
    MonitorGlobal monitor = MonitorGlobal.Instance();
    monitor.Init(false);
    Module1.SetCpuEnabled(null, true);
    Module1.SetGpuEnabled(null, false);
    Module1.SetStorageEnabled(null, true);
    Module1.SetMotherboardEnabled(null, true);
    // GPU is off and skipped. ssd/12 shows the CPU was updated before the disk was visited, and
    // superio/5 shows the board's own update ran before its SuperIO child.
    Assert.Equal(new[] { "cpu/", "ssd/12", "board/3", "superio/5" }, Refresh(monitor.computer));
    Module1.SetCpuEnabled(null, false);
    Module1.SetGpuEnabled(null, true);
    Module1.SetStorageEnabled(null, false);
    Module1.SetMotherboardEnabled(null, false);
    Assert.Equal(new[] { "gpu/" }, Refresh(monitor.computer));
    monitor.UnInit();
  }

  [Fact]
  public void GpuCoreLoadIsTheGpuCoreSensorOnceReachedElseTheHighestLoad()
  {
    float load;
    // GPU Core's 30 wins over the higher Memory and Video loads on either side of it.
    Assert.True(Module1.GetMaxGpuCoreLoad(null, Gpu(Sensor("GPU Memory", "Load", "80"), Sensor("GPU Core", "Load", "30"), Sensor("GPU Video", "Load", "90")), &load));
    Assert.Equal(30f, load);
    // Without a GPU Core sensor the highest Load is taken: the null Bus value and the 95
    // Temperature are passed over, which leaves 60.
    Module1.GetMaxGpuCoreLoad(null, Gpu(Sensor("GPU Bus", "Load", "null"), Sensor("GPU Hot Spot", "Temperature", "95"), Sensor("GPU Video", "Load", "60"), Sensor("GPU Memory", "Load", "20")), &load);
    Assert.Equal(60f, load);
    // With no Load sensor at all, the result is 0.
    Module1.GetMaxGpuCoreLoad(null, Gpu(Sensor("GPU Hot Spot", "Temperature", "95")), &load);
    Assert.Equal(0f, load);
  }

  [Fact]
  public void GpuMemoryLoadIsTheGpuMemorySensorElseZero()
  {
    float load = 7f;
    Assert.True(Module1.GetGpuMemoryLoad(null, Gpu(Sensor("GPU Core", "Load", "30"), Sensor("GPU Memory", "Load", "17.5")), &load));
    Assert.Equal(17.5f, load);
    // A GPU Memory sensor of the wrong type counts as none: the call still returns true but writes
    // 0 over the earlier 17.5.
    Assert.True(Module1.GetGpuMemoryLoad(null, Gpu(Sensor("GPU Core", "Load", "30"), Sensor("GPU Memory", "Temperature", "50")), &load));
    Assert.Equal(0f, load);
  }

  [Fact]
  public void HddActivityIsFoundOnlyAsATotalActivityLoad()
  {
    float activity = 7f;
    // The device's class plays no part; only the sensors of the hardware passed in are searched.
    Assert.True(Module1.GetHddActivity(null, Gpu(Sensor("Total Activity", "Load", "42")), &activity));
    Assert.Equal(42f, activity);
    activity = 7f;
    // Neither the Temperature-typed Total Activity nor the Used Space load qualifies, so the call
    // returns false and leaves activity at 7.
    Assert.False(Module1.GetHddActivity(null, Gpu(Sensor("Total Activity", "Temperature", "42"), Sensor("Used Space", "Load", "80")), &activity));
    Assert.Equal(7f, activity);
  }
}
