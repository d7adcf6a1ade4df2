// Stand-in for HardwareScanner.Core.HardwareScanService from the maker's HardwareScanner library
// (not available), written from its caller, the diagnostic report window: a plain-text report of
// a Computer's hardware and sensors, each hardware read afresh first. It names no user and no machine.
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using LibreHardwareMonitor.Hardware;

namespace HardwareScanner.Core
{
    public sealed class HardwareScanService
    {
        public string Scan(Computer computer)
        {
            var report = new StringBuilder();
            report.AppendLine("Hardware scan report");
            report.AppendLine("Created (UTC): " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            report.AppendLine("System: " + RuntimeInformation.OSDescription + " (" + RuntimeInformation.OSArchitecture + ")");
            report.AppendLine("Processors: " + Environment.ProcessorCount.ToString(CultureInfo.InvariantCulture));
            if (computer.Hardware.Count == 0) report.AppendLine().AppendLine("No hardware sensors found.");
            foreach (var hardware in computer.Hardware) Append(report, hardware, "");
            return report.ToString();
        }

        private static void Append(StringBuilder report, IHardware hardware, string indent)
        {
            // The window's refresh is paused while the report is open, so the readings are taken now.
            hardware.Update();
            report.AppendLine().AppendLine($"{indent}[{hardware.HardwareType}] {hardware.Name} ({hardware.Identifier})");
            foreach (var sensor in hardware.Sensors)
                report.AppendLine($"{indent}  {sensor.SensorType,-12} {sensor.Name}: " +
                    (sensor.Value is float value ? value.ToString("0.##", CultureInfo.InvariantCulture) : "n/a"));
            foreach (var sub in hardware.SubHardware) Append(report, sub, indent + "  ");
        }
    }
}
