/*
 * Builds the monitoring page as a fixed grid of five columns by four rows. The rows hold
 * temperatures, drive temperatures, fan speeds, and load plus RAM. Each row starts as a list of
 * title and text pairs. The data comes from the metrics returned by DashboardWithCoolingCaseFan,
 * from the hardware tree of fenrovioComputer as flattened by WalkFenrovioHardware, and from the
 * liveFans and liveMetrics fields. These fields are read as they stand, so whatever fills them
 * must do so before Monitoring runs. Each pair then becomes a textured GlowTile, and slots without
 * data become dimmed placeholders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Interop;
using System.Timers;
using Microsoft.Win32;
using LibreHardwareMonitor.Hardware;
using NortaTia.Core;

namespace NortaTia;

public partial class MainWindow : Window
{
    /// <summary>
    /// When this is null, the hardware list is empty, so there are no GPU memory, hot spot or drive
    /// entries, and the GPU fan tile appears only if liveFans has a GPU fan.
    /// </summary>
    private Computer? fenrovioComputer;
    /// <summary>
    /// Load metrics, matched by key prefix and label, feed the CPU and GPU load tiles. They start
    /// empty, so those tiles are skipped until they are filled.
    /// </summary>
    private IReadOnlyList<Metric> liveMetrics = [];
    /// <summary>
    /// Only fan channels accepted by IsGpuFan and having a finite, non-negative RPM are used.
    /// </summary>
    private IReadOnlyList<FenrovioHardwareProvider.FanChannel> liveFans = [];
    private void Monitoring() {
        var temps = new List<(string Label, string Value)>();
        var disks = new List<(string Label, string Value)>();
        var fans = new List<(string Label, string Value)>();
        var tiles = new List<(string Label, string Value)>();
        // The result is made into an array because it is searched several times below.
        var allMetrics = DashboardWithCoolingCaseFan(false).ToArray();
        var cpuMetric = allMetrics.FirstOrDefault(m => m.Label == "CPU Temperature");
        var gpuMetric = allMetrics.FirstOrDefault(m => m.Label == "GPU Temperature");
        var moboMetric = allMetrics.FirstOrDefault(m => m.Label == "Motherboard");

        if (cpuMetric != null) temps.Add((MetricTitle(cpuMetric.Label), FormatMetric(cpuMetric)));
        if (moboMetric != null) temps.Add((MetricTitle(moboMetric.Label), FormatMetric(moboMetric)));
        // This title is fixed text rather than coming from MetricTitle, so the GPU core keeps the
        // numbered GPU 1 to 3 naming.
        if (gpuMetric != null) temps.Add((Tr("GPU 1 — rdzeń", "GPU 1 — core"), FormatMetric(gpuMetric)));

        var hardware = fenrovioComputer?.Hardware.SelectMany(WalkFenrovioHardware).ToArray() ?? Array.Empty<IHardware>();
        var gpuSensors = hardware
            .Where(h => h.HardwareType is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel)
            .SelectMany(h => h.Sensors)
        .Where(s => s.SensorType == SensorType.Temperature && s.Value is { } value && float.IsFinite(value))
            .ToArray();
        // Takes the first finite GPU temperature sensor whose name mentions memory, mem junction
        // or vram, in any letter case.
        var gpuMemorySensor = gpuSensors.FirstOrDefault(s => s.Name.Contains("memory", StringComparison.OrdinalIgnoreCase)
            || s.Name.Contains("mem junction", StringComparison.OrdinalIgnoreCase)
            || s.Name.Contains("vram", StringComparison.OrdinalIgnoreCase));
        // Among the GPU temperature sensors, this takes the value of the one with the highest
        // positive HotspotSensorScore. It stays null when none qualifies.
        var hotSpot = gpuSensors.Where(static s => HotspotSensorScore(s) > 0)
            .OrderByDescending(HotspotSensorScore).FirstOrDefault()?.Value;
        // This is the fallback when no sensor scored as a hot spot. It reads each GPU through
        // HFO's reader and stops at the first GPU that gives a finite, positive hot spot.
        if (hotSpot == null)
        {
            foreach (var g in hardware.Where(h => h.HardwareType is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel))
            {
                var hfoSnapshot = new HFO.Hardware.SensorSnapshot();
                HFO.Hardware.GpuSensors.Read(g, hfoSnapshot);
                if (hfoSnapshot.GpuHotspot is { } hs && float.IsFinite(hs) && hs > 0) { hotSpot = hs; break; }
            }
        }

        if (gpuMemorySensor?.Value is { } memoryTemperature)
            temps.Add((Tr("GPU 2 — pamięć", "GPU 2 — memory"), FormatTemperature(memoryTemperature)));
        if (hotSpot is { } hotSpotValue && float.IsFinite(hotSpotValue) && hotSpotValue > 0)
            temps.Add((Tr("GPU 3 — Hot Spot", "GPU 3 — hot spot"), FormatTemperature(hotSpotValue)));

        foreach (var drive in hardware.Where(h => h.HardwareType == HardwareType.Storage))
        {
            var storageSensors = drive.Sensors.Where(s => s.SensorType == SensorType.Temperature && s.Value is { } value && float.IsFinite(value)).ToArray();
            // Sensors are preferred in this order: a name containing Composite, then one
            // containing Temperature, then any sensor. For example, a drive with Temperature 1 and
            // Composite picks Composite.
            var driveSensor =
                storageSensors.FirstOrDefault(s => s.Name.Contains("Composite", StringComparison.OrdinalIgnoreCase)) ??
                storageSensors.FirstOrDefault(s => s.Name.Contains("Temperature", StringComparison.OrdinalIgnoreCase)) ??
                storageSensors.FirstOrDefault();
            // A drive still gets an entry when it has no usable sensor; its value is then shown as
            // a dash. A blank drive name falls back to the fixed word.
            disks.Add((Tr("Dysk: ", "Drive: ") + (string.IsNullOrWhiteSpace(drive.Name) ? "Dysk" : drive.Name.Trim()),
                driveSensor?.Value is { } v ? FormatTemperature(v) : "—"));
        }

        // Fan entries keep the order in which they appear in allMetrics.
        foreach (var fan in allMetrics.Where(static m => m.Label is "CPU FAN" or "PUMP FAN" or "SYS FAN"))
            fans.Add((MetricTitle(fan.Label), FormatMetric(fan)));

        // All GPU fans share one entry that shows the fastest one. For example, readings of 1200
        // and 1450 give "1450 RPM".
        var gpuFans = liveFans.Where(IsGpuFan).Where(f => f.Rpm is { } rpm && double.IsFinite(rpm) && rpm >= 0).ToArray();
        if (gpuFans.Length > 0)
            fans.Add((Tr("Wentylator GPU", "GPU fan"), gpuFans.Max(f => f.Rpm!.Value).ToString("0") + " RPM"));
        else if (hardware.Any(h => h.HardwareType is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel))
            fans.Add((Tr("Wentylator GPU", "GPU fan"), "— RPM"));

        // The metric with key cpu.load.hfo is used only if it has a value. Otherwise any cpu.load
        // metric whose label contains "total" is used, and if its value is null, the check below
        // skips the tile.
        var cpu = liveMetrics.FirstOrDefault(m => m.Key == "cpu.load.hfo" && m.Value.HasValue)
            ?? liveMetrics.FirstOrDefault(m => m.Key.StartsWith("cpu.load.", StringComparison.OrdinalIgnoreCase) && m.Label.Contains("total", StringComparison.OrdinalIgnoreCase));
        var gpu = liveMetrics.FirstOrDefault(m => m.Key.StartsWith("gpu.load.", StringComparison.OrdinalIgnoreCase) && m.Label.Contains("core", StringComparison.OrdinalIgnoreCase));
        // Loads that are not finite or fall outside 0 to 100 produce no tile.
        if (cpu?.Value is { } cpuLoad && double.IsFinite(cpuLoad) && cpuLoad is >= 0 and <= 100)
            tiles.Add((Tr("Obciążenie procesora", "CPU load"), cpuLoad.ToString("0.#") + " %"));
        if (gpu?.Value is { } gpuLoad && double.IsFinite(gpuLoad) && gpuLoad is >= 0 and <= 100)
            tiles.Add((Tr("Obciążenie GPU", "GPU load"), gpuLoad.ToString("0.#") + " %"));
        var ram = allMetrics.FirstOrDefault(m => m.Label == "RAM Usage");
        if (ram != null)
            tiles.Add((MetricTitle(ram.Label), FormatMetric(ram)));

        // The height is (window height − 300) / 4, kept between 142 and 195. At a height of 1000
        // this gives 175. Before layout, when the height is 0, 900 is assumed, which gives 150.
        int tileHeight = (int)Math.Clamp(((ActualHeight > 0 ? ActualHeight : 900) - 300) / 4.0, 142, 195);
        // In a normal (not maximized) window, 15 is added, up to 211. For example, 175 becomes
        // 190.
        if (WindowState == WindowState.Normal) tileHeight = Math.Min(211, tileHeight + 15);

        var grid = new Grid { Margin = new Thickness(0, 0, 4, 8) };
        for (int c = 0; c < 5; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int r = 0; r < 4; r++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Each row shows at most five entries; the column loop never reaches a sixth, such as a
        // sixth drive.
        var rows = new[] { temps, disks, fans, tiles };
        for (int r = 0; r < rows.Length; r++)
        {
            for (int c = 0; c < 5; c++)
            {
                Border tile;
                if (c < rows[r].Count)
                {
                    tile = GlowTile(rows[r][c].Label, rows[r][c].Value, tileHeight, false);
                    // The texture kind comes from the row and the entry's title, so an entry that
                    // shifts left when an earlier one is skipped keeps its own kind.
                    var metricKind = r switch
                    {
                        0 => rows[r][c].Label == MetricTitle("Motherboard") ? "motherboard" : rows[r][c].Label.StartsWith("GPU", StringComparison.Ordinal) ? "gpu" : "cpu",
                        1 => "disk",
                        2 => rows[r][c].Label.Contains("pump", StringComparison.OrdinalIgnoreCase) || rows[r][c].Label.Contains("pompy", StringComparison.OrdinalIgnoreCase) ? "pump" : rows[r][c].Label.Contains("GPU", StringComparison.OrdinalIgnoreCase) ? "gpu" : "fan",
                        3 => rows[r][c].Label == MetricTitle("RAM Usage") ? "ram" : rows[r][c].Label.Contains("GPU", StringComparison.Ordinal) ? "gpu" : "cpu",
                        _ => "cpu"
                    };
                    // A temporary Border only carries the texture; only its Background is copied
                    // to the tile.
                    var texture = new Border();
                    ApplyMetricTexture(texture, metricKind);
                    tile.Background = texture.Background;
                    // The key comes from the grid position. If an earlier entry is skipped, a
                    // later metric moves into a different key.
                    AddMonitoringMaximum(tile, $"monitoring.{r}.{c}", rows[r][c].Value);
                }
                else
                {
                    // Puste miejsce zachowuje siatkę 5x4 w tej samej wielkości.
                    tile = GlowTile("", "", tileHeight, false);
                    // The placeholder has no content, is dimmed, has no effect and ignores the
                    // mouse, but it still takes the full tile size.
                    tile.Child = null;
                    tile.Opacity = .16;
                    tile.Effect = null;
                    tile.IsHitTestVisible = false;
                }
                Grid.SetRow(tile, r);
                Grid.SetColumn(tile, c);
                grid.Children.Add(tile);
            }
        }
        Add(grid);
    }
}
