// Example: opens the shared monitor with every device class on, refreshes it once through the
// library's UpdateVisitor and prints each device with its sensors.
using System;
using LibreHardwareMonitor.Hardware;
using OpenHardwareMonitorApi;

class Program : IVisitor
{
  string indent = "";

  static void Main()
  {
    MonitorGlobal monitor = MonitorGlobal.Instance();
    monitor.Init(false);
    monitor.computer.IsCpuEnabled = true;
    monitor.computer.IsGpuEnabled = true;
    monitor.computer.IsStorageEnabled = true;
    monitor.computer.IsMotherboardEnabled = true;
    monitor.updateVisitor.VisitComputer(monitor.computer);
    monitor.computer.Traverse(new Program());
    monitor.UnInit();
  }

  public void VisitComputer(IComputer computer) { computer.Traverse(this); }

  public void VisitHardware(IHardware hardware)
  {
    Console.WriteLine(indent + hardware.Name);
    foreach (ISensor sensor in hardware.Sensors)
      Console.WriteLine("{0}  {1} ({2}): {3}", indent, sensor.Name, sensor.SensorType, sensor.Value?.ToString() ?? "no value");
    indent += "  ";
    foreach (IHardware subHardware in hardware.SubHardware)
      subHardware.Accept(this);
    indent = indent.Substring(2);
  }

  public void VisitSensor(ISensor sensor) { }

  public void VisitParameter(IParameter parameter) { }
}
