// Stand-in for the public API of LibreHardwareMonitorLib (namespace LibreHardwareMonitor.Hardware),
// which the package registry does not serve. Only the members NortaTia uses are declared.
namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType { Motherboard, SuperIO, Cpu, Memory, GpuNvidia, GpuAmd, GpuIntel, Storage }

    public enum SensorType { Voltage, Clock, Temperature, Load, Fan, Control }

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
        HardwareType HardwareType { get; }
        string Name { get; }
        Identifier Identifier { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
    }

    public interface ISensor
    {
        string Name { get; }
        Identifier Identifier { get; }
        int Index { get; }
        SensorType SensorType { get; }
        float? Value { get; }
        IControl? Control { get; }
    }

    public interface IControl
    {
        void SetDefault();
        void SetSoftware(float value);
    }

    /// <summary>Sensor parameters are not read from hwmon; the type exists for IVisitor.</summary>
    public interface IParameter;

    /// <summary>A path such as "/hwmon/hwmon2/fan/0".</summary>
    public sealed class Identifier(params string[] parts)
    {
        public override string ToString() => "/" + string.Join("/", parts);
    }
}

// Only imported by the app; the real library keeps its board types here. A namespace with no
// type is not written to the assembly, so it holds the board-name lookup the stand-in uses.
namespace LibreHardwareMonitor.Hardware.Motherboard
{
    internal static class BoardName
    {
        /// <summary>The board's name from DMI beside the hwmon root (/sys/class/dmi/id).</summary>
        public static string Read(string hwmonRoot) =>
            HwmonHardware.ReadText(Path.Combine(hwmonRoot, "..", "dmi", "id", "board_name")) ?? "Motherboard";
    }
}
