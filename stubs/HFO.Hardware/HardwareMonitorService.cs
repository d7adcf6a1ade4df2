// Stand-in for the maker's HFO.Hardware library (not available), written from its callers: a
// service that opens a Computer with every kind of hardware and reads a SensorSnapshot from it.
using LibreHardwareMonitor.Hardware;

namespace HFO.Hardware
{
    public sealed class HardwareMonitorService : IDisposable
    {
        public Computer Computer { get; } = new()
        {
            IsCpuEnabled = true,
            IsMotherboardEnabled = true,
            IsMemoryEnabled = true,
            IsGpuEnabled = true,
            IsStorageEnabled = true,
            IsControllerEnabled = true,
            IsNetworkEnabled = true,
            IsPowerMonitorEnabled = true,
        };

        public void Start() => Computer.Open();

        /// <summary>Updates every hardware, then fills a snapshot: the board and GPU readers for
        /// their parts, and here the CPU package, the first drive and the memory load.</summary>
        public SensorSnapshot Read()
        {
            foreach (var hardware in Computer.Hardware.SelectMany(Walk)) hardware.Update();
            var snapshot = new SensorSnapshot();
            foreach (var hardware in Computer.Hardware.SelectMany(Walk))
            {
                MotherboardSensors.Read(hardware, snapshot);
                GpuSensors.Read(hardware, snapshot);
                var temps = hardware.Sensors.Where(s => s.SensorType == SensorType.Temperature && s.Value is not null).ToList();
                var load = hardware.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Load && s.Value is not null)?.Value;
                switch (hardware.HardwareType)
                {
                    case HardwareType.Cpu:
                        snapshot.CpuTemperature ??= (temps.FirstOrDefault(s => SensorNames.Has(s, "package", "tctl", "tdie")) ?? temps.FirstOrDefault())?.Value;
                        snapshot.CpuLoad ??= load;
                        break;
                    case HardwareType.Storage:
                        snapshot.StorageTemperature ??= (temps.FirstOrDefault(s => SensorNames.Has(s, "composite")) ?? temps.FirstOrDefault())?.Value;
                        break;
                    case HardwareType.Memory:
                        snapshot.RamLoad ??= load;
                        break;
                }
            }
            return snapshot;
        }

        private static IEnumerable<IHardware> Walk(IHardware hardware) => hardware.SubHardware.SelectMany(Walk).Prepend(hardware);

        public void Dispose() => Computer.Close();
    }

    /// <summary>The readings one pass gathers; null where the hardware gives none.</summary>
    public sealed class SensorSnapshot
    {
        public float? CpuTemperature { get; set; }
        public float? CpuLoad { get; set; }
        public float? GpuTemperature { get; set; }
        public float? GpuLoad { get; set; }
        public float? GpuHotspot { get; set; }
        public float? PchTemperature { get; set; }
        public float? StorageTemperature { get; set; }
        public float? CpuFanRpm { get; set; }
        public float? PumpRpm { get; set; }
        public float? CaseFanRpm { get; set; }
        public float? RamLoad { get; set; }
    }

    internal static class SensorNames
    {
        public static bool Has(ISensor sensor, params string[] words) =>
            words.Any(w => sensor.Name.Contains(w, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Board fans by their names (pump first, so "CPU pump" is a pump) and the PCH
    /// temperature; other hardware is left alone. The first reading of each kind is kept.</summary>
    public static class MotherboardSensors
    {
        public static void Read(IHardware hardware, SensorSnapshot target)
        {
            if (hardware.HardwareType is not (HardwareType.Motherboard or HardwareType.SuperIO)) return;
            foreach (var sensor in hardware.Sensors.Where(s => s.Value is not null))
            {
                if (sensor.SensorType == SensorType.Temperature && SensorNames.Has(sensor, "pch"))
                    target.PchTemperature ??= sensor.Value;
                else if (sensor.SensorType != SensorType.Fan) continue;
                else if (SensorNames.Has(sensor, "pump", "aio", "water"))
                    target.PumpRpm ??= sensor.Value;
                else if (SensorNames.Has(sensor, "cpu"))
                    target.CpuFanRpm ??= sensor.Value;
                else if (SensorNames.Has(sensor, "case", "chassis", "sys", "cha"))
                    target.CaseFanRpm ??= sensor.Value;
            }
        }
    }

    /// <summary>GPU core temperature, load and hot spot (junction) from a GPU's sensors.</summary>
    public static class GpuSensors
    {
        public static void Read(IHardware hardware, SensorSnapshot target)
        {
            if (hardware.HardwareType is not (HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel)) return;
            var temps = hardware.Sensors.Where(s => s.SensorType == SensorType.Temperature && s.Value is not null).ToList();
            target.GpuHotspot ??= temps.FirstOrDefault(s => SensorNames.Has(s, "hot spot", "hotspot", "junction") && !SensorNames.Has(s, "mem"))?.Value;
            target.GpuTemperature ??= temps.FirstOrDefault(s => !SensorNames.Has(s, "hot spot", "hotspot", "junction", "mem"))?.Value;
            target.GpuLoad ??= hardware.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Load && s.Value is not null)?.Value;
        }
    }
}
