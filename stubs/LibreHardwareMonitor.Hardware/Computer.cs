// Stand-in for LibreHardwareMonitor.Hardware.Computer (LibreHardwareMonitorLib, not served by the
// package registry). It reads the Linux hwmon tree instead of the Windows drivers: by default
// /sys/class/hwmon, or the folder named by the NORTATIA_HWMON_ROOT environment variable. The memory
// hardware reads /proc/meminfo.
namespace LibreHardwareMonitor.Hardware
{
    public class Computer : IComputer
    {
        public const string HwmonRootVariable = "NORTATIA_HWMON_ROOT";

        public bool IsCpuEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }
        public bool IsControllerEnabled { get; set; }
        public bool IsNetworkEnabled { get; set; }
        public bool IsPowerMonitorEnabled { get; set; }

        public IList<IHardware> Hardware { get; } = new List<IHardware>();

        /// <summary>
        /// One hardware per hwmonN folder, typed from its name file. Board chips (Super I/O,
        /// ACPI zones) become sub-hardware of one Motherboard, as the real library arranges them;
        /// chips of no known kind are left out. The memory is one hardware more. No tree, no hardware.
        /// </summary>
        public void Open()
        {
            Close();
            string root = Environment.GetEnvironmentVariable(HwmonRootVariable) is { Length: > 0 } custom ? custom : "/sys/class/hwmon";
            if (!Directory.Exists(root)) return;

            var board = new List<IHardware>();
            foreach (var dir in Directory.GetDirectories(root, "hwmon*").OrderBy(d => int.TryParse(Path.GetFileName(d)[5..], out int n) ? n : int.MaxValue))
            {
                string chip = HwmonHardware.ReadText(Path.Combine(dir, "name")) ?? "";
                HardwareType? type = chip switch
                {
                    "coretemp" or "k10temp" or "zenpower" or "k8temp" => HardwareType.Cpu,
                    "amdgpu" or "radeon" => HardwareType.GpuAmd,
                    "nouveau" => HardwareType.GpuNvidia,
                    "i915" or "xe" => HardwareType.GpuIntel,
                    "nvme" or "drivetemp" => HardwareType.Storage,
                    "spd5118" or "jc42" => HardwareType.Memory,
                    _ when chip.StartsWith("nct") || chip.StartsWith("it8") || chip.StartsWith("w83") || chip.StartsWith("f71") ||
                           chip.StartsWith("asus") || chip is "acpitz" || chip.StartsWith("pch_") => HardwareType.SuperIO,
                    _ => null
                };
                if (type is not { } kind || !Enabled(kind)) continue;
                var hardware = new HwmonHardware(dir, chip, kind);
                if (kind == HardwareType.SuperIO) board.Add(hardware);
                else Hardware.Add(hardware);
            }
            if (IsMemoryEnabled) Hardware.Add(HwmonHardware.Memory());
            if (board.Count > 0)
            {
                Hardware.Insert(0, new HwmonHardware(HardwareType.Motherboard, Motherboard.BoardName.Read(root), new Identifier("motherboard"), [], board.ToArray()));
            }
        }

        private bool Enabled(HardwareType type) => type switch
        {
            HardwareType.Cpu => IsCpuEnabled,
            HardwareType.Memory => IsMemoryEnabled,
            HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => IsGpuEnabled,
            HardwareType.Storage => IsStorageEnabled,
            _ => IsMotherboardEnabled
        };

        public void Close() => Hardware.Clear();

        public void Traverse(IVisitor visitor)
        {
            foreach (var hardware in Hardware)
                visitor.VisitHardware(hardware);
        }
    }
}
