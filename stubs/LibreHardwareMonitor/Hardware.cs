// Stand-in for the LibreHardwareMonitor library, which no registry serves: only the members that
// this project calls. It reads no real hardware. Open reads the device list from the JSON file named
// by HARDWARE_SENSORS, and a device's Update reads its sensors' current values from that file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace LibreHardwareMonitor.Hardware
{
  /// <summary>
  /// This stub has only two sensor types, so any other type name in the file makes Enum.Parse
  /// throw. The library's SensorType has many more, such as Voltage, Clock and Fan.
  /// </summary>
  public enum SensorType { Load, Temperature }

  public interface IVisitor
  {
    void VisitComputer(IComputer computer);
    void VisitHardware(IHardware hardware);
    void VisitSensor(ISensor sensor);
    void VisitParameter(IParameter parameter);
  }

  public interface IComputer
  {
    void Traverse(IVisitor visitor);
  }

  public interface IHardware
  {
    string Name { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
    void Accept(IVisitor visitor);
  }

  public interface ISensor
  {
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
  }

  public interface IParameter { }

  public class Computer : IComputer
  {
    Hardware[] devices = new Hardware[0];

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }

    /// <summary>
    /// The stand-in reads no hardware registers, so the ring-0 flag changes nothing here.
    /// </summary>
    public void Open(bool useRing0)
    {
      devices = Hardware.Read(Environment.GetEnvironmentVariable("HARDWARE_SENSORS"));
    }

    public void Close()
    {
      devices = new Hardware[0];
    }

    public void Traverse(IVisitor visitor)
    {
      foreach (Hardware device in devices.Where(d => IsEnabled(d.Class)))
        device.Accept(visitor);
    }

    bool IsEnabled(string deviceClass)
    {
      switch (deviceClass)
      {
        case "Cpu": return IsCpuEnabled;
        case "Gpu": return IsGpuEnabled;
        case "Storage": return IsStorageEnabled;
        case "Motherboard": return IsMotherboardEnabled;
        default: return false;
      }
    }
  }

  class Hardware : IHardware
  {
    readonly string file;
    readonly int[] path;

    Hardware(string file, int[] path, Dictionary<string, object> entry)
    {
      this.file = file;
      this.path = path;
      Class = (string)entry["class"];
      Name = (string)entry["name"];
      Sensors = Items(entry, "sensors").Select(s => (ISensor)new Sensor((string)s["name"], (SensorType)Enum.Parse(typeof(SensorType), (string)s["type"]))).ToArray();
      SubHardware = Items(entry, "subHardware").Select((s, i) => (IHardware)new Hardware(file, path.Concat(new[] { i }).ToArray(), s)).ToArray();
    }

    public string Class { get; }
    public string Name { get; }
    public ISensor[] Sensors { get; }
    public IHardware[] SubHardware { get; }

    internal static Hardware[] Read(string file)
    {
      return Load(file).Select((d, i) => new Hardware(file, new[] { i }, d)).ToArray();
    }

    /// <summary>
    /// Reads this device's entry anew and takes each sensor's value from it, in order.
    /// </summary>
    public void Update()
    {
      Dictionary<string, object> entry = Load(file)[path[0]];
      foreach (int i in path.Skip(1))
        entry = Items(entry, "subHardware")[i];
      List<Dictionary<string, object>> values = Items(entry, "sensors");
      for (int i = 0; i < Sensors.Length; i++)
        ((Sensor)Sensors[i]).Value = values[i]["value"] == null ? (float?)null : Convert.ToSingle(values[i]["value"]);
    }

    public void Accept(IVisitor visitor)
    {
      visitor.VisitHardware(this);
    }

    static List<Dictionary<string, object>> Load(string file)
    {
      return new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(file));
    }

    static List<Dictionary<string, object>> Items(Dictionary<string, object> entry, string key)
    {
      object items;
      return entry.TryGetValue(key, out items) && items != null
        ? ((System.Collections.IEnumerable)items).Cast<Dictionary<string, object>>().ToList()
        : new List<Dictionary<string, object>>();
    }
  }

  class Sensor : ISensor
  {
    public Sensor(string name, SensorType sensorType)
    {
      Name = name;
      SensorType = sensorType;
    }

    public string Name { get; }
    public SensorType SensorType { get; }
    public float? Value { get; set; }
  }
}
