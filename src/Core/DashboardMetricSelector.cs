/*
 * Picks eight dashboard readings from a flat list of sensor metrics and gives each a fixed display
 * label. Most slots take the first metric that passes an ordered list of tests on key prefix,
 * label words and value range. The motherboard slot instead uses a label score. A slot with no
 * match gets a placeholder with a null value. When homeFallbacks is set, a second pass fills
 * still-empty slots 2, 5, 6 and 7 with other readings, never reusing a key already shown.
 */
namespace NortaTia.Core;

public sealed class DashboardMetricSelector
{
    public static IReadOnlyList<Metric> Select(IReadOnlyList<Metric> metrics, bool homeFallbacks = false)
    {
        // Tests run in priority order, and within one test the first matching metric in input
        // order wins. A later test is tried only when no metric passes the earlier ones.
        Metric? Find(string label, string unit, params Func<Metric, bool>[] priorities)
        {
            foreach (var test in priorities)
            {
                var found = metrics.FirstOrDefault(test);
                if (found != null) return found with { Label = label };
            }
            // The placeholder's null value is what the fallback pass treats as an empty slot.
            return new Metric("unavailable." + label, label, null, unit);
        }

        Metric MotherboardMetric()
        {
            // An explicit "mb.temp.selected" key wins first. Otherwise the highest-ranked sensor
            // wins, and ties go to the earlier one because OrderByDescending is stable; for
            // example, "System" (95) beats "Temp #1" (35). Zero-scored sensors are filtered out,
            // and "mb.temp.pch" is the last resort.
            var sensor = metrics.FirstOrDefault(m => m.Key == "mb.temp.selected" && Temp(m)) ??
                metrics.OrderByDescending(MotherboardTemperatureRank).FirstOrDefault(m => MotherboardTemperatureRank(m) > 0) ??
                metrics.FirstOrDefault(m => m.Key == "mb.temp.pch" && Temp(m));
            if (sensor != null) return sensor with { Label = "Motherboard" };
            return new Metric("unavailable.Motherboard", "Motherboard", null, "°C");
        }

        // Array order fixes the slot indices Fill uses: 0 CPU temp, 1 GPU temp, 2 motherboard, 3
        // RAM, 4 SSD, 5 CPU fan, 6 pump, 7 SYS fan. SYS FAN prefers nonzero readings before
        // accepting a zero one.
        var selected = new[]
        {
            Find("CPU Temperature", "°C",
                m => Prefix(m, "cpu.temp.") && Temp(m) && (Word(m, "package") || Word(m, "tctl") || Word(m, "tdie")),
                m => Prefix(m, "cpu.temp.") && Temp(m) && (Word(m, "core max") || Word(m, "core average")),
                m => Prefix(m, "cpu.temp.") && Temp(m) && Word(m, "core"),
                m => Prefix(m, "cpu.temp.") && Temp(m)),
            Find("GPU Temperature", "°C",
                m => Prefix(m, "gpu.temp.") && Temp(m) && (Word(m, "core") || Word(m, "gpu temperature")),
                m => Prefix(m, "gpu.temp.") && Temp(m) && !Word(m, "hot spot") && !Word(m, "hotspot") && !Word(m, "memory") && !Word(m, "junction"),
                m => Prefix(m, "gpu.temp.") && Temp(m)),
            MotherboardMetric(),
            Find("RAM Usage", "%",
                m => Prefix(m, "ram.load.") && Load(m) && (Word(m, "memory") || Word(m, "used") || Word(m, "load")),
                m => Prefix(m, "ram.load.") && Load(m),
                m => Prefix(m, "other.load.") && Load(m) && Word(m, "memory")),
            Find("SSD Temperature", "°C",
                m => Prefix(m, "disk.temp.") && Temp(m) && !Word(m, "critical") && !Word(m, "warning") && (Word(m, "composite") || Word(m, "drive")),
                m => Prefix(m, "disk.temp.") && Temp(m) && !Word(m, "critical") && !Word(m, "warning") && !Word(m, "controller"),
                m => Prefix(m, "disk.temp.") && Temp(m) && !Word(m, "critical") && !Word(m, "warning")),
            Find("CPU FAN", "RPM",
                m => Rpm(m) && m.Key == "cpu.fan",
                m => Rpm(m) && Prefix(m, "mb.rpm.") && Word(m, "cpu") && !Word(m, "opt") && !Word(m, "pump") && !Word(m, "aio")),
            Find("PUMP FAN", "RPM",
                m => Rpm(m) && m.Key == "pump.rpm",
                m => Rpm(m) && Prefix(m, "mb.rpm.") && (Word(m, "pump") || Word(m, "aio") || Word(m, "water") || Word(m, "w_pump") || Word(m, "p_fan")),
                m => Rpm(m) && Prefix(m, "mb.rpm.") && (Word(m, "cpu opt") || Word(m, "cpu_opt")) && !Word(m, "sys")),
            Find("SYS FAN", "RPM",
                m => Rpm(m) && m.Value > 0 && m.Key == "case.rpm",
                m => Rpm(m) && m.Value > 0 && Prefix(m, "mb.rpm.") && (Word(m, "sys") || Word(m, "chassis") || Word(m, "case")) && !Word(m, "cpu") && !Word(m, "pump") && !Word(m, "aio"),
                m => Rpm(m) && m.Key == "case.rpm",
                m => Rpm(m) && Prefix(m, "mb.rpm.") && (Word(m, "sys") || Word(m, "chassis") || Word(m, "case")) && !Word(m, "cpu") && !Word(m, "pump") && !Word(m, "aio")),
        };

        if (!homeFallbacks) return selected;

        // Only keys of slots holding a real value are reserved, compared case-insensitively, so
        // placeholder keys block nothing.
        var used = new HashSet<string>(selected.Where(m => m.Value != null).Select(m => m.Key), StringComparer.OrdinalIgnoreCase);
        Metric? Pick(params Func<Metric, bool>[] tests)
        {
            foreach (var test in tests)
            {
                // Each hit is added to used, so one reading cannot fill two slots across
                // successive Fill calls.
                var found = metrics.FirstOrDefault(m => !used.Contains(m.Key) && test(m));
                if (found != null)
                {
                    used.Add(found.Key);
                    return found;
                }
            }
            return null;
        }
        void Fill(int slot, string label, params Func<Metric, bool>[] tests)
        {
            // Only a null value counts as empty; a fan reading 0 RPM keeps its slot.
            if (selected[slot].Value != null) return;
            var found = Pick(tests);
            if (found != null) selected[slot] = found with { Label = label };
        }

        Fill(2, "GPU Load", m => Prefix(m, "gpu.load.") && Pct(m) && (Word(m, "core") || Word(m, "gpu") || Word(m, "total")),
            m => Prefix(m, "gpu.load.") && Pct(m));
        Fill(5, "CPU Load", m => m.Key == "cpu.load.hfo" && Pct(m),
            m => Prefix(m, "cpu.load.") && Pct(m) && (Word(m, "total") || Word(m, "package")),
            m => Prefix(m, "cpu.load.") && Pct(m));
        // Slot 6 tries GPU memory temperature first.
        Fill(6, "GPU Memory Temperature", m => Prefix(m, "gpu.temp.") && GpuTemp(m) && (Word(m, "memory") || Word(m, "vram") || Word(m, "mem junction")));
        // This runs only when the memory-temperature Fill left slot 6 empty.
        Fill(6, "GPU Hotspot Temperature", m => Prefix(m, "gpu.temp.") && GpuTemp(m) && (Word(m, "hot spot") || Word(m, "hotspot") || Word(m, "junction")) && !Word(m, "memory"));
        Fill(7, "GPU Fan", m => Prefix(m, "gpu.rpm.") && Rpm(m));

        return selected;
    }

    internal static bool Prefix(Metric m, string prefix) => m.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    internal static bool Word(Metric m, string word) => m.Label.Contains(word, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A null value fails the first comparison, so it is rejected. The range excludes 0 and caps at
    /// 110; for example, 0 or 111 fails.
    /// </summary>
    internal static bool Temp(Metric m) => m.Value > 0 && m.Value <= 110 && double.IsFinite(m.Value.GetValueOrDefault());
    /// <summary>
    /// Unlike Temp, this requires the "RPM" unit and accepts 0.
    /// </summary>
    internal static bool Rpm(Metric m) => m.Unit == "RPM" && double.IsFinite(m.Value.GetValueOrDefault()) && m.Value >= 0 && m.Value <= 12000;

    /// <summary>
    /// Scores motherboard temperature sensors by label. Exact names outrank partial matches; for
    /// example, "Motherboard" scores 100, "CPU Motherboard" scores 90, and any label not listed
    /// scores 0.
    /// </summary>
    internal static int MotherboardTemperatureRank(Metric m)
    {
        if (!Prefix(m, "mb.temp.") || !Temp(m)) return 0;
        // Trimming and lowercasing make the exact-label checks ignore case and surrounding spaces.
        var label = m.Label.Trim().ToLowerInvariant();
        if (label is "motherboard" or "mainboard" or "motherboard temperature" or "mainboard temperature")
            return 100;
        if (label is "system" or "system temperature") return 95;
        if (label.Contains("motherboard") || label.Contains("mainboard")) return 90;
        if (label.Contains("system temp")) return 85;
        if (label is "board" or "board temperature") return 80;
        // Lowest-priority generic sensors/aliases.
        if (label is "temp #1" or "tmpin0") return 35;
        return 0;
    }

    internal static bool Pct(Metric m) => m.Unit == "%" && m.Value >= 0 && m.Value <= 100 && double.IsFinite(m.Value.GetValueOrDefault());
    /// <summary>
    /// There is no unit check here. Any value above -1 passes, so -0.5 is accepted.
    /// </summary>
    internal static bool Load(Metric m) => m.Value > -1 && m.Value <= 100 && double.IsFinite(m.Value.GetValueOrDefault());
    /// <summary>
    /// This differs from Temp by requiring "°C" and allowing up to 115.
    /// </summary>
    internal static bool GpuTemp(Metric m) => m.Unit == "°C" && m.Value > 0 && m.Value <= 115 && double.IsFinite(m.Value.GetValueOrDefault());
}
