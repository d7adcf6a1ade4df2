// Stand-in for the hardware and sensor classes of LibreHardwareMonitorLib (not served by the
// package registry), reading one Linux hwmon folder: tempN_input/_label (millidegrees), fanN_input
// (RPM), inN_input (millivolts) and pwmN/pwmN_enable (0-255, shown and set as percent).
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

        /// <summary>A board root that only holds its chips.</summary>
        public HwmonHardware(string name, IHardware[] chips)
        {
            HardwareType = HardwareType.Motherboard;
            Name = name;
            Identifier = new Identifier("motherboard");
            Sensors = [];
            SubHardware = chips;
        }

        public HwmonHardware(string dir, string chip, HardwareType type)
        {
            HardwareType = type;
            SubHardware = [];
            string hwmon = Path.GetFileName(dir);
            Identifier = new Identifier("hwmon", hwmon);
            // A drive or GPU says what it is through its device folder; a chip is named by its driver.
            Name = ReadText(Path.Combine(dir, "device", "model")) ?? ReadText(Path.Combine(dir, "device", "product_name")) ?? chip;

            var sensors = new List<ISensor>();
            void AddAll(string prefix, string suffix, SensorType sensorType, string defaultName, float scale)
            {
                int index = 0;
                foreach (int n in Numbers(dir, prefix, suffix))
                {
                    string label = ReadText(Path.Combine(dir, $"{prefix}{n}_label")) ?? $"{defaultName} #{n}";
                    sensors.Add(new HwmonSensor(label, new Identifier("hwmon", hwmon, sensorType.ToString().ToLowerInvariant(), index.ToString()),
                        index++, sensorType, Path.Combine(dir, $"{prefix}{n}{suffix}"), scale, null));
                }
            }
            AddAll("temp", "_input", SensorType.Temperature, "Temperature", 1000f);
            AddAll("fan", "_input", SensorType.Fan, "Fan", 1f);
            AddAll("in", "_input", SensorType.Voltage, "Voltage", 1000f);

            int controlIndex = 0;
            foreach (int n in Numbers(dir, "pwm", ""))
            {
                string pwm = Path.Combine(dir, $"pwm{n}");
                // pwmN drives fanN, so the control takes the fan's label where the chip gives one.
                string label = ReadText(Path.Combine(dir, $"fan{n}_label")) ?? $"Fan Control #{n}";
                var control = File.Exists(pwm + "_enable") ? new HwmonControl(pwm) : null;
                sensors.Add(new HwmonSensor(label, new Identifier("hwmon", hwmon, "control", controlIndex.ToString()),
                    controlIndex++, SensorType.Control, pwm, 2.55f, control));
            }
            Sensors = sensors.ToArray();
            Update();
        }

        /// <summary>Re-reads this hardware's own sensors. As in the real library, a board root's
        /// Update does not reach its chips: each sub-hardware is updated on its own.</summary>
        public void Update()
        {
            foreach (var sensor in Sensors.Cast<HwmonSensor>()) sensor.Read();
        }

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

    internal sealed class HwmonSensor(string name, Identifier identifier, int index, SensorType type, string file, float scale, IControl? control) : ISensor
    {
        public string Name => name;
        public Identifier Identifier => identifier;
        public int Index => index;
        public SensorType SensorType => type;
        public float? Value { get; private set; }
        public IControl? Control => control;

        /// <summary>An unreadable or non-numeric file (a sensor that faults) gives no value.</summary>
        internal void Read() =>
            Value = float.TryParse(HwmonHardware.ReadText(file), NumberStyles.Float, CultureInfo.InvariantCulture, out float raw) ? raw / scale : null;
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
