// Stand-in for the hardware and sensor classes of LibreHardwareMonitorLib (not served by the
// package registry), reading one Linux hwmon folder: tempN_input/_label (millidegrees), fanN_input
// (RPM), inN_input (millivolts) and pwmN/pwmN_enable (0-255, shown and set as percent), each indexed
// by its channel as the real library does (temp1 is index 0, in0 is index 0). It adds the loads Linux
// gives: "CPU Total" on a CPU (busy share of /proc/stat between two updates), "GPU Core" on an amdgpu
// (device/gpu_busy_percent) and the "Memory" load of the memory hardware (used share of /proc/meminfo).
using System.Globalization;

namespace LibreHardwareMonitor.Hardware
{
    internal sealed class HwmonHardware : IHardware
    {
        public HardwareType HardwareType { get; }
        public string Name { get; }
        public Identifier Identifier { get; }
        public ISensor[] Sensors { get; }
        public IHardware[] SubHardware { get; }

        /// <summary>Hardware that is no hwmon folder: a board root that only holds its chips, or the memory.</summary>
        public HwmonHardware(HardwareType type, string name, Identifier identifier, ISensor[] sensors, IHardware[] subHardware)
        {
            HardwareType = type;
            Name = name;
            Identifier = identifier;
            Sensors = sensors;
            SubHardware = subHardware;
            Update();
        }

        /// <summary>The system memory with its "Memory" load.</summary>
        public static HwmonHardware Memory() => new(HardwareType.Memory, "Generic Memory", new Identifier("ram"),
            [new HwmonSensor("Memory", new Identifier("ram", "load", "0"), 0, SensorType.Load, MemoryUsed, null)], []);

        public HwmonHardware(string dir, string chip, HardwareType type)
        {
            HardwareType = type;
            SubHardware = [];
            string hwmon = Path.GetFileName(dir);
            Identifier = new Identifier("hwmon", hwmon);
            // A drive or GPU says what it is through its device folder; a chip is named by its driver.
            Name = ReadText(Path.Combine(dir, "device", "model")) ?? ReadText(Path.Combine(dir, "device", "product_name")) ?? chip;

            var sensors = new List<ISensor>();
            // The index is the chip's channel: temp, fan and pwm count from 1, in from 0.
            void AddAll(string prefix, string suffix, SensorType sensorType, string defaultName, float scale, int first)
            {
                foreach (int n in Numbers(dir, prefix, suffix))
                {
                    string label = ReadText(Path.Combine(dir, $"{prefix}{n}_label")) ?? $"{defaultName} #{n}";
                    string file = Path.Combine(dir, $"{prefix}{n}{suffix}");
                    sensors.Add(new HwmonSensor(label, new Identifier("hwmon", hwmon, sensorType.ToString().ToLowerInvariant(), (n - first).ToString()),
                        n - first, sensorType, () => ReadNumber(file, scale), null));
                }
            }
            AddAll("temp", "_input", SensorType.Temperature, "Temperature", 1000f, 1);
            AddAll("fan", "_input", SensorType.Fan, "Fan", 1f, 1);
            AddAll("in", "_input", SensorType.Voltage, "Voltage", 1000f, 0);

            foreach (int n in Numbers(dir, "pwm", ""))
            {
                string pwm = Path.Combine(dir, $"pwm{n}");
                // pwmN drives fanN, so the control takes the fan's label where the chip gives one.
                string label = ReadText(Path.Combine(dir, $"fan{n}_label")) ?? $"Fan Control #{n}";
                var control = File.Exists(pwm + "_enable") ? new HwmonControl(pwm) : null;
                sensors.Add(new HwmonSensor(label, new Identifier("hwmon", hwmon, "control", (n - 1).ToString()),
                    n - 1, SensorType.Control, () => ReadNumber(pwm, 2.55f), control));
            }

            string busy = Path.Combine(dir, "device", "gpu_busy_percent");
            if (type == HardwareType.Cpu)
                sensors.Add(new HwmonSensor("CPU Total", new Identifier("hwmon", hwmon, "load", "0"), 0, SensorType.Load, CpuBusy(), null));
            else if (chip == "amdgpu" && File.Exists(busy))
                sensors.Add(new HwmonSensor("GPU Core", new Identifier("hwmon", hwmon, "load", "0"), 0, SensorType.Load, () => ReadNumber(busy, 1f), null));
            Sensors = sensors.ToArray();
            Update();
        }

        /// <summary>Re-reads this hardware's own sensors. As in the real library, a board root's
        /// Update does not reach its chips: each sub-hardware is updated on its own.</summary>
        public void Update()
        {
            foreach (var sensor in Sensors.Cast<HwmonSensor>()) sensor.Read();
        }

        /// <summary>The busy share of all CPUs since the previous call, from the first line of
        /// /proc/stat; none before a second call, and the last share while no time has passed.</summary>
        private static Func<float?> CpuBusy()
        {
            long lastIdle = 0, lastTotal = 0;
            float? load = null;
            return () =>
            {
                // cpu user nice system idle iowait irq softirq steal (guest time is inside user).
                var ticks = (ReadText("/proc/stat") ?? "").Split('\n')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Skip(1).Take(8).Select(t => long.TryParse(t, out long v) ? v : 0).ToArray();
                if (ticks.Length < 5) return null;
                long idle = ticks[3] + ticks[4], total = ticks.Sum();
                if (lastTotal > 0 && total > lastTotal) load = 100f * (total - lastTotal - (idle - lastIdle)) / (total - lastTotal);
                (lastIdle, lastTotal) = (idle, total);
                return load;
            };
        }

        /// <summary>The used share of MemTotal (what MemAvailable does not cover), from /proc/meminfo.</summary>
        private static float? MemoryUsed()
        {
            var kb = (ReadText("/proc/meminfo") ?? "").Split('\n').Select(l => l.Split(':', 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0], p => long.TryParse(p[1].Trim().Split(' ')[0], out long v) ? v : 0);
            return kb.TryGetValue("MemTotal", out long total) && total > 0 && kb.TryGetValue("MemAvailable", out long available)
                ? 100f * (total - available) / total : null;
        }

        /// <summary>An unreadable or non-numeric file (a sensor that faults) gives no value.</summary>
        private static float? ReadNumber(string file, float scale) =>
            float.TryParse(ReadText(file), NumberStyles.Float, CultureInfo.InvariantCulture, out float raw) ? raw / scale : null;

        /// <summary>The N of every prefixN+suffix file, in order (temp1_input, temp2_input, ...).</summary>
        private static IEnumerable<int> Numbers(string dir, string prefix, string suffix) =>
            Directory.GetFiles(dir, prefix + "*" + suffix)
                .Select(f => Path.GetFileName(f)[prefix.Length..^suffix.Length])
                .Select(n => int.TryParse(n, NumberStyles.None, CultureInfo.InvariantCulture, out int i) ? i : -1)
                .Where(i => i >= 0)
                .Order();

        internal static string? ReadText(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }
    }

    internal sealed class HwmonSensor(string name, Identifier identifier, int index, SensorType type, Func<float?> read, IControl? control) : ISensor
    {
        public string Name => name;
        public Identifier Identifier => identifier;
        public int Index => index;
        public SensorType SensorType => type;
        public float? Value { get; private set; }
        public IControl? Control => control;

        internal void Read() => Value = read();
    }

    /// <summary>
    /// Software control writes pwmN_enable = 1 (manual) and the duty cycle; the default puts back
    /// the mode pwmN_enable had when the tree was opened (usually 2, the chip's automatic mode).
    /// </summary>
    internal sealed class HwmonControl(string pwm) : IControl
    {
        private readonly string defaultMode = HwmonHardware.ReadText(pwm + "_enable") ?? "2";

        public void SetSoftware(float value)
        {
            File.WriteAllText(pwm + "_enable", "1");
            File.WriteAllText(pwm, ((int)Math.Round(value * 2.55f)).ToString(CultureInfo.InvariantCulture));
        }

        public void SetDefault() => File.WriteAllText(pwm + "_enable", defaultMode);
    }
}
