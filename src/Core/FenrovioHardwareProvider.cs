/*
 * Reads fan channels and sensor metrics from a LibreHardwareMonitor Computer and sets fan speeds
 * through its control sensors. The Computer is either passed in directly or taken from an HFO
 * monitor service, which the parameterless constructor creates and starts itself. Fans,
 * ReadMetrics, Apply and Dispose all run under one lock, and each walks the whole hardware tree
 * through All. ReadMetrics merges the HFO snapshot values, a scored motherboard temperature pick,
 * and a keyed metric for each sensor. When no CPU temperature is in range, it also uses Intel or
 * AMD legacy engines, which are started lazily and at most once each.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using LibreHardwareMonitor.Hardware;

namespace NortaTia.Core
{
    public sealed class FenrovioHardwareProvider : IHardwareProvider, IDisposable
    {
        /// <summary>
        /// Null when the provider was built from a Computer, so the service-only ReadMetrics
        /// overload cannot be used in that mode.
        /// </summary>
        private readonly HFO.Hardware.HardwareMonitorService hfoService;
        /// <summary>
        /// Null in both service modes; when set, ReadMetrics updates this tree itself instead of
        /// relying on the service's Read.
        /// </summary>
        private readonly Computer directComputer;
        /// <summary>
        /// True only for the parameterless constructor, so Dispose tears down a service this
        /// provider created but leaves a caller's service running.
        /// </summary>
        private readonly bool ownsHfoService;

        private CpuTool.Hardware.IntelLegacy.IntelLegacySensorEngine? intelFallback;
        private CpuTool.Hardware.AmdLegacy.AmdLegacySensorEngine? amdFallback;
        /// <summary>
        /// These flags are set before any start attempt, so an engine that fails, throws or is
        /// unsupported on this platform is never retried on later reads.
        /// </summary>
        private bool amdFallbackAttempted;
        private bool intelFallbackAttempted;

        /// <summary>
        /// Prefers the direct Computer and otherwise uses the service's, so the rest of the class
        /// works the same in both modes.
        /// </summary>
        private Computer computer => directComputer ?? hfoService.Computer;

        /// <summary>
        /// Runs only from ReadMetrics inside the lock, so the attempted flag needs no locking of
        /// its own.
        /// </summary>
        private void InitializeAmdFallback()
        {
            if (amdFallbackAttempted)
                return;

            amdFallbackAttempted = true;
            CpuTool.Hardware.AmdLegacy.AmdLegacySensorEngine? engine = null;

            try
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    return;

                engine = new CpuTool.Hardware.AmdLegacy.AmdLegacySensorEngine();

                // Only an engine whose Start returns true is kept; any other is disposed at once
                // and amdFallback stays null.
                if (engine.Start())
                {
                    amdFallback = engine;
                }
                else
                {
                    engine.Dispose();
                }
            }
            catch
            {
                // amdFallback is only assigned after Start succeeds, so the engine that threw is
                // disposed through its local.
                engine?.Dispose();
                amdFallback = null;
            }
        }

        /// <summary>
        /// Besides Windows, this requires X86Base support, and the engine is created with the
        /// logical processor count.
        /// </summary>
        private void InitializeIntelFallback()
        {
            if (intelFallbackAttempted)
                return;

            intelFallbackAttempted = true;
            CpuTool.Hardware.IntelLegacy.IntelLegacySensorEngine? engine = null;

            try
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ||
                    !System.Runtime.Intrinsics.X86.X86Base.IsSupported)
                {
                    return;
                }

                engine = new CpuTool.Hardware.IntelLegacy.IntelLegacySensorEngine(
                    Environment.ProcessorCount);

                if (engine.Start())
                {
                    intelFallback = engine;
                }
                else
                {
                    engine.Dispose();
                }
            }
            catch (Exception)
            {
                engine?.Dispose();
                intelFallback = null;
            }
        }

        /// <summary>
        /// Serialises all hardware access, so updates, reads, control writes and disposal never
        /// interleave.
        /// </summary>
        private readonly object gate = new();
        /// <summary>
        /// Used only in direct-Computer mode to refresh every node before metrics are read.
        /// </summary>
        private readonly FullHardwareUpdateVisitor updateVisitor = new();

        private static bool IsGpu(IHardware hardware) => hardware.HardwareType is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel;

        public FenrovioHardwareProvider(Computer computer)
        {
            directComputer = computer ?? throw new ArgumentNullException(nameof(computer));
            ownsHfoService = false;
        }

        public FenrovioHardwareProvider(HFO.Hardware.HardwareMonitorService service)
        {
            hfoService = service ?? throw new ArgumentNullException(nameof(service));
            ownsHfoService = false;
        }

        /// <summary>
        /// The service is started immediately, so ReadMetrics() can call Read right after
        /// construction.
        /// </summary>
        public FenrovioHardwareProvider()
        {
            hfoService = new HFO.Hardware.HardwareMonitorService();
            ownsHfoService = true;
            hfoService.Start();
        }

        /// <summary>
        /// Yields in depth-first pre-order, a parent before its sub-hardware, to any nesting depth.
        /// </summary>
        private static IEnumerable<IHardware> Walk(IHardware h)
        {
            yield return h;
            foreach (var sub in h.SubHardware)
            foreach (var item in Walk(sub))
                yield return item;
        }

        /// <summary>
        /// Evaluated lazily, so each enumeration re-walks the current tree rather than a cached
        /// list.
        /// </summary>
        private IEnumerable<IHardware> All() => computer.Hardware.SelectMany(Walk);

        /// <summary>
        /// The order of the checks decides ties. "CPU Pump" and "AIO CPU" both give PUMP because
        /// pump words are tested first, while "CPU case fan" gives CPU FAN. Anything unmatched is
        /// plain FAN.
        /// </summary>
        private static string BoardFanKind(string name)
        {
            string lower = name.ToLowerInvariant();
            if (lower.Contains("pump") || lower.Contains("aio") || lower.Contains("water") || lower.Contains("wpump") || lower.Contains("w_pump")) return "PUMP";
            if (lower.Contains("cpu") || lower.Contains("processor")) return "CPU FAN";
            if (lower.Contains("case") || lower.Contains("chassis") || lower.Contains("cha fan") || lower.Contains("system fan") || lower.Contains("sys fan")) return "CASE FAN";
            return "FAN";
        }

        /// <summary>
        /// Tries the unused fans in tiers: exact case-insensitive name, a single fan of the same
        /// kind, the same Index, the first fan of the same kind, then the only remaining fan. For
        /// example, control "CPU Fan" with index 0 against "Fan #1" (index 0) and "Fan #2" has no
        /// name or kind match, so it gets Fan #1 by index. Returns null when no fan is unused, or
        /// when nothing matches and several remain.
        /// </summary>
        private static ISensor? MatchFanSensor(ISensor control, List<ISensor> fans, HashSet<ISensor> used)
        {
            var available = fans.Where(f => !used.Contains(f)).ToList();
            if (available.Count == 0) return null;

            var byName = available.FirstOrDefault(f => f.Name.Equals(control.Name, StringComparison.OrdinalIgnoreCase));
            if (byName is not null) return byName;

            var kind = BoardFanKind(control.Name);
            var sameKind = available.Where(f => BoardFanKind(f.Name) == kind).ToList();
            if (sameKind.Count == 1) return sameKind[0];

            var sameIndex = available.FirstOrDefault(f => f.Index == control.Index);
            return sameIndex ?? sameKind.FirstOrDefault() ?? (available.Count == 1 ? available[0] : null);
        }

        public IReadOnlyList<FanChannel> Fans()
        {
            lock (gate)
            {
                var result = new List<FanChannel>();
                // Adds an HFO board reading only if it is finite in [0, 12000] and no existing
                // channel has the same BoardFanKind. The id replaces spaces, for example
                // "hfo.readonly.CPU_FAN".
                void AddReadOnly(string label, float? rpm)
                {
                    if (rpm is not float x || !float.IsFinite(x) || x < 0 || x > 12000) return;
                    if (result.Any(c => BoardFanKind(c.Name) == BoardFanKind(label))) return;
                    result.Add(new FanChannel("hfo.readonly." + label.Replace(" ", "_"), label, x, false, null));
                }

                foreach (var hardware in All().Where(h => !IsGpu(h)))
                {
                    var fans = hardware.Sensors.Where(s => s.SensorType == SensorType.Fan).ToList();
                    var controls = hardware.Sensors.Where(s => s.SensorType == SensorType.Control && s.Control is not null).ToList();
                    // CPU fan controls match first, then pumps, then the rest, each by Index, so
                    // the likeliest pairs claim fans from the shared used set before others can.
                    var orderedControls = controls.OrderBy(c => BoardFanKind(c.Name) == "CPU FAN" ? 0 : (BoardFanKind(c.Name) == "PUMP" ? 1 : 2))
                                                 .ThenBy(c => c.Index)
                                                 .ToList();
                    // Matching is per hardware node; a fan on one chip is never paired with a
                    // control on another.
                    var used = new HashSet<ISensor>();

                    foreach (var control in orderedControls)
                    {
                        var fan = MatchFanSensor(control, fans, used);
                        if (fan is not null) used.Add(fan);
                        // Every control yields a controllable channel even without a fan. The id
                        // then falls back to the control's identifier and Rpm is null.
                        result.Add(new FanChannel(fan?.Identifier.ToString() ?? control.Identifier.ToString(), control.Name, fan?.Value, true, control.Identifier.ToString()));
                    }

                    // Fans no control claimed are still listed, but as read-only.
                    foreach (var fan in fans.Where(f => !used.Contains(f)))
                        result.Add(new FanChannel(fan.Identifier.ToString(), fan.Name, fan.Value, false, null));
                }

                foreach (var gpu in All().Where(IsGpu))
                {
                    var sensors = gpu.Sensors.Where(s => s.SensorType == SensorType.Fan).ToList();
                    var controls = gpu.Sensors.Where(s => s.SensorType == SensorType.Control && s.Control is not null).ToList();
                    var usedControls = new HashSet<ISensor>();
                    foreach (var sensor in sensors)
                    {
                        // A GPU fan without a finite reading in [0, 15000] is skipped entirely,
                        // including any control that would have paired with it.
                        if (sensor.Value is not float rpm || !float.IsFinite(rpm) || rpm < 0 || rpm > 15000) continue;
                        var matched = controls.Where(c => !usedControls.Contains(c) && c.Index == sensor.Index).ToList();
                        // A control is taken when it is the single unused one with the fan's
                        // Index. Otherwise it is taken only when the GPU has exactly one fan and
                        // one control.
                        var control = matched.Count == 1 ? matched[0] : (controls.Count == 1 && sensors.Count == 1 ? controls[0] : null);
                        if (control is not null) usedControls.Add(control);
                        // "Fan 1" becomes "GPU Fan 1" and "1" becomes "GPU FAN 1".
                        var label = sensor.Name.Contains("fan", StringComparison.OrdinalIgnoreCase) ? "GPU " + sensor.Name : "GPU FAN " + sensor.Name;
                        result.Add(new FanChannel(sensor.Identifier.ToString(), label, rpm, control is not null, control?.Identifier.ToString()));
                    }
                }

                // Filled fresh from the current tree and applied last, so HFO fan readings only
                // appear for kinds that no sensor channel already covers.
                var hfo = new HFO.Hardware.SensorSnapshot();
                foreach (var h in All()) HFO.Hardware.MotherboardSensors.Read(h, hfo);
                AddReadOnly("CPU FAN", hfo.CpuFanRpm);
                AddReadOnly("PUMP", hfo.PumpRpm);
                AddReadOnly("CASE FAN", hfo.CaseFanRpm);
                return result;
            }
        }

        /// <summary>
        /// Only motherboard roots and their sub-hardware are scanned, and only values in (0, 110]
        /// count. The strict greater-than keeps the first sensor found at the top score.
        /// Unrecognised names score 0 and can never be chosen, so the result is null when no name
        /// matches.
        /// </summary>
        private ISensor? FindBestMotherboardTemperatureSensor()
        {
            ISensor? bestSensor = null;
            int bestScore = 0;

            foreach (var root in computer.Hardware)
            {
                if (root.HardwareType != HardwareType.Motherboard)
                    continue;

                foreach (var hardware in Walk(root))
                {
                    foreach (var sensor in hardware.Sensors)
                    {
                        if (sensor.SensorType != SensorType.Temperature || sensor.Value is not float value)
                            continue;

                        if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0 || value > 110)
                            continue;

                        var name = sensor.Name.Trim().ToLowerInvariant();

                        int score = 0;

                        if (name == "motherboard" || name == "mainboard" ||
                            name == "motherboard temperature" || name == "mainboard temperature")
                            score = 100;
                        else if (name == "system" || name == "system temperature")
                            score = 95;
                        else if (name.Contains("motherboard") || name.Contains("mainboard"))
                            score = 90;
                        else if (name.Contains("system temp"))
                            score = 85;
                        else if (name == "board" || name == "board temperature")
                            score = 80;
                        else if (name == "temp #1" || name == "temperature #1")
                            score = 40;
                        else if (name == "tmpin0")
                            score = 30;

                        if (score > bestScore)
                        {
                            bestScore = score;
                            bestSensor = sensor;
                        }
                    }
                }
            }

            return bestSensor;
        }

        /// <summary>
        /// Needs the service; in direct-Computer mode it throws instead of reading.
        /// </summary>
        public IReadOnlyList<Metric> ReadMetrics() =>
            ReadMetrics(hfoService?.Read() ?? throw new InvalidOperationException("HFO service not active in direct FenroVio mode"));

        /// <summary>
        /// In direct mode the passed snapshot is filled here, with board and GPU values, before
        /// use.
        /// </summary>
        public IReadOnlyList<Metric> ReadMetrics(HFO.Hardware.SensorSnapshot hfoSnapshot)
        {
            // Drops null, non-finite or out-of-range values; both bounds are inclusive.
            void AddSelected(List<Metric> target, string key, string label,
                             float? value, string unit, float min, float max)
            {
                if (value is null) return;
                var v = value.Value;
                if (!float.IsFinite(v) || v < min || v > max) return;
                target.Add(new Metric(key, label, v, unit));
            }

            lock (gate)
            {
                // Sensor values are read fresh from the hardware before anything is collected; the
                // HFO service has already refreshed its computer in Read(). With no service, the
                // board and GPU readings it would give come from the computer just refreshed.
                if (directComputer is not null)
                {
                    // Refreshes every hardware node through the visitor before anything is read.
                    updateVisitor.VisitComputer(computer);
                    foreach (var h in All())
                    {
                        HFO.Hardware.MotherboardSensors.Read(h, hfoSnapshot);
                        HFO.Hardware.GpuSensors.Read(h, hfoSnapshot);
                    }
                }
                var result = new List<Metric>();

                // HFO-derived metrics come first in the result, ahead of fallback and per-sensor
                // entries.
                AddSelected(result, "cpu.temp.hfo", "CPU Package (HFO)", hfoSnapshot.CpuTemperature, "°C", 1, 110);
                AddSelected(result, "cpu.load.hfo", "CPU Total (HFO)", hfoSnapshot.CpuLoad, "%", 0, 100);
                AddSelected(result, "gpu.temp.hfo", "GPU Core (HFO)", hfoSnapshot.GpuTemperature, "°C", 1, 110);
                AddSelected(result, "gpu.load.hfo", "GPU Load (HFO)", hfoSnapshot.GpuLoad, "%", 0, 100);
                AddSelected(result, "mb.temp.pch", "PCH (HFO)", hfoSnapshot.PchTemperature, "°C", 1, 110);
                AddSelected(result, "disk.temp.hfo", "Drive Composite (HFO)", hfoSnapshot.StorageTemperature, "°C", 1, 110);
                AddSelected(result, "cpu.fan", "CPU FAN (HFO)", hfoSnapshot.CpuFanRpm, "RPM", 0, 12000);
                AddSelected(result, "pump.rpm", "PUMP FAN (HFO)", hfoSnapshot.PumpRpm, "RPM", 0, 12000);
                AddSelected(result, "case.rpm", "SYS FAN (HFO)", hfoSnapshot.CaseFanRpm, "RPM", 0, 12000);
                AddSelected(result, "ram.load.hfo", "Memory (HFO)", hfoSnapshot.RamLoad, "%", 0, 100);

                // Chosen before the per-sensor loop and compared there by reference, so the chosen
                // sensor is reported a second time under a fixed key.
                var selectedSensor = FindBestMotherboardTemperatureSensor();

                // CPU temperatures in (0, 110]; when there are none the vendor fallbacks below are
                // tried.
                var cpuTemperatureSensors = All()
                   .Where(h => h.HardwareType == HardwareType.Cpu)
                   .SelectMany(h => h.Sensors)
                   .Where(s => s.SensorType == SensorType.Temperature && s.Value is > 0 and <= 110)
                   .ToList();

                if (cpuTemperatureSensors.Count == 0)
                {
                    // Decided by "Intel" appearing in a CPU hardware name.
                    bool hasIntel = All().Any(h =>
                        h.HardwareType == HardwareType.Cpu &&
                        h.Name.Contains("Intel", StringComparison.OrdinalIgnoreCase));

                    if (hasIntel)
                    {
                        InitializeIntelFallback();

                        // The engine is queried only if it started; without a snapshot nothing is
                        // added.
                        if (intelFallback is not null &&
                            intelFallback.TryGetLatestSnapshot(out var snapshot))
                        {
                            if (snapshot.PackageTemperatureC is double package &&
                                double.IsFinite(package) &&
                                package > 0 &&
                                package <= 110)
                            {
                                result.Add(new Metric(
                                    "cpu.temp.0",
                                    "CPU Package (FenroVio Intel fallback)",
                                    package,
                                    "°C"));
                            }

                            if (snapshot.CoreMaxTemperatureC is double core &&
                                double.IsFinite(core) &&
                                core > 0 &&
                                core <= 110)
                            {
                                result.Add(new Metric(
                                    "cpu.temp.1",
                                    "CPU Core Max (FenroVio Intel fallback)",
                                    core,
                                    "°C"));
                            }
                        }
                    }
                }

                // This is checked independently of the Intel branch, so a CPU whose name matches
                // both runs both fallbacks, and each can emit "cpu.temp.0".
                if (cpuTemperatureSensors.Count == 0)
                {
                    bool hasAmd = All().Any(h =>
                        h.HardwareType == HardwareType.Cpu &&
                        (h.Name.Contains("AMD", StringComparison.OrdinalIgnoreCase) ||
                         h.Name.Contains("Ryzen", StringComparison.OrdinalIgnoreCase)));

                    if (hasAmd)
                    {
                        InitializeAmdFallback();

                        if (amdFallback is not null &&
                            amdFallback.TryGetSnapshot(out var amdSnapshot))
                        {
                            // Package temperature is preferred, then Tdie, then Tctl; the first
                            // non-null one is range-checked.
                            float? fallbackTemp =
                                amdSnapshot.PackageTemperatureC ??
                                amdSnapshot.TdieTemperatureC ??
                                amdSnapshot.TctlTemperatureC;

                            if (fallbackTemp is not null && float.IsFinite(fallbackTemp.Value) &&
                                fallbackTemp.Value > 0 && fallbackTemp.Value <= 110)
                            {
                                result.Add(new Metric(
                                    "cpu.temp.0",
                                    "CPU Package (FenroVio AMD fallback)",
                                    fallbackTemp.Value,
                                    "°C"));
                            }
                        }
                    }
                }

                // The first device to use a key keeps it; a later one, such as a second drive, adds
                // its place in the hardware list, so its readings do not share another's key.
                var keyOwners = new Dictionary<string, IHardware>();
                // One-based position of the hardware in All order, used only to make clashing keys
                // unique.
                var hardwareNumber = 0;
                foreach (var hardware in All())
                {
                    hardwareNumber++;
                    foreach (var s in hardware.Sensors)
                    {
                        if (s.Value is not float v || !float.IsFinite(v)) continue;
                        // Temperatures here are accepted up to 150, wider than the 110 used for
                        // the selected values. Sensor types other than the three listed pass with
                        // any finite value.
                        if (s.SensorType == SensorType.Temperature && (v <= 0 || v > 150)) continue;
                        if (s.SensorType == SensorType.Fan && (v < 0 || v > 15000)) continue;
                        if (s.SensorType == SensorType.Load && (v < 0 || v > 100)) continue;

                        var hardwareKind = hardware.HardwareType switch
                        {
                            HardwareType.Cpu => "cpu",
                            HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => "gpu",
                            HardwareType.Motherboard or HardwareType.SuperIO => "mb",
                            HardwareType.Memory => "ram",
                            HardwareType.Storage => "disk",
                            _ => "other"
                        };
                        var sensorKind = s.SensorType switch
                        {
                            SensorType.Temperature => "temp",
                            SensorType.Load => "load",
                            SensorType.Fan => "rpm",
                            SensorType.Clock => "clock",
                            SensorType.Voltage => "voltage",
                            _ => "sensor"
                        };
                        var unit = s.SensorType switch
                        {
                            SensorType.Temperature => "°C",
                            SensorType.Fan => "RPM",
                            SensorType.Load => "%",
                            SensorType.Clock => "MHz",
                            SensorType.Voltage => "V",
                            _ => ""
                        };

                        // The key is built from kind, type and sensor index, for example
                        // "cpu.temp.2"; a second drive's first temperature is "disk.temp.0.5" when
                        // it is the fifth hardware.
                        var key = hardwareKind + "." + sensorKind + "." + s.Index;
                        // The same hardware reusing a key keeps the plain key. Suffixed keys are
                        // not recorded as owned, so a third device with the same key gets its own
                        // number.
                        if (keyOwners.TryGetValue(key, out var owner) && owner != hardware) key += "." + hardwareNumber;
                        else keyOwners[key] = hardware;
                        result.Add(new Metric(key, s.Name, v, unit));

                        // Emitted next to the sensor's own keyed entry, and only when this
                        // sensor's current value passed the filters above.
                        if (s == selectedSensor)
                            result.Add(new Metric("mb.temp.selected", "Motherboard", v, "°C"));
                    }
                }

                return result;
            }
        }

        private static bool IsElevated()
        {
            try
            {
                using var id = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A null percent makes Apply hand the fan back to its default control.
        /// </summary>
        public bool RestoreDefault(string controlId) => Apply(controlId, null);

        /// <summary>
        /// Percents outside 20 to 100 inclusive return false without touching hardware.
        /// </summary>
        public bool SetManual(string controlId, int percent) =>
            percent is >= 20 and <= 100 && Apply(controlId, percent);

        /// <summary>
        /// Finds the first control sensor whose identifier string equals id, as given in a
        /// FanChannel's ControlId. Returns false when no such sensor exists, it has no control, or
        /// the call throws.
        /// </summary>
        private bool Apply(string id, int? percent)
        {
            lock (gate)
            {
                var sensor = All().SelectMany(h => h.Sensors)
                    .FirstOrDefault(s => s.SensorType == SensorType.Control && s.Identifier.ToString() == id);
                if (sensor?.Control is null)
                {
                    return false;
                }

                try
                {
                    if (percent is null)
                    {
                        sensor.Control.SetDefault();
                    }
                    else
                    {
                        sensor.Control.SetSoftware(percent.Value);
                    }

                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Id is the paired fan's identifier when there is one, otherwise the control's. ControlId
        /// is what SetManual and RestoreDefault take.
        /// </summary>
        public sealed record FanChannel(string Id, string Name, double? Rpm, bool CanControl, string? ControlId);

        /// <summary>
        /// Holding the lock makes disposal wait for any read or control write in progress. A
        /// Computer passed into the constructor is not disposed here.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                intelFallback?.Dispose();
                intelFallback = null;
                amdFallback?.Dispose();
                amdFallback = null;

                if (ownsHfoService)
                    hfoService?.Dispose();

                Log.Info("FenrovioHardwareProvider disposed.");
            }
        }

        /// <summary>
        /// Updates every hardware node and its sub-hardware: a motherboard root cannot update
        /// itself, its fans and temperatures sit on its chips (sub-hardware).
        /// </summary>
        private sealed class FullHardwareUpdateVisitor : IVisitor
        {
            /// <summary>
            /// Traverse hands each root hardware to VisitHardware, which updates it and then
            /// recurses into its sub-hardware.
            /// </summary>
            public void VisitComputer(IComputer computer) => computer.Traverse(this);
            public void VisitHardware(IHardware hardware) { hardware.Update(); foreach (var sub in hardware.SubHardware) VisitHardware(sub); }
            public void VisitSensor(ISensor sensor) { }
            public void VisitParameter(IParameter parameter) { }
        }
    }
}
