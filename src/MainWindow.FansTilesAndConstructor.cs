/*
 * Drives armed fan curves from live temperature readings, remembers which fans have been seen
 * spinning, builds the glowing monitoring tiles and wires up window startup. The constructor loads
 * the saved settings and hooks events. Loaded then opens the hardware monitor once, detects GPU
 * fan control, refreshes data and starts the refresh timer. For each control,
 * RefreshActiveFanCurves picks a temperature source, reads it from liveMetrics and writes a new
 * speed only when the interpolated target changes. The fields armedFanCurves, fanCurves,
 * lastCurveOutputs, touchedPwmControls, monitoringMaxima and observedFanIds are state shared
 * across these methods.
 */
using Microsoft.Win32;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using NortaTia.Core;
using static NortaTia.Native.NativeMethods;

namespace NortaTia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Priority order: a fixed source for the control wins, then the caller's request, then the
    /// saved per-control choice. With none of these the result is "CPU".
    /// </summary>
    private string EffectiveFanTemperatureSource(string id, string? requested = null)
    {
        return FixedFanTemperatureSource(id)
            ?? requested
            ?? fanTemperatureSources.GetValueOrDefault(id, "CPU");
    }

    /// <summary>
    /// Only sources that currently yield a temperature are listed, so the result changes as
    /// liveMetrics changes.
    /// </summary>
    private string[] AvailableFanTemperatureSources() =>
        new[] { "CPU", "GPU", "MB", "HDD" }.Where(s => FanCurveTemperature(s) is not null).ToArray();

    private double? FanCurveTemperature(string source)
    {
        // Keeps only °C metrics with finite values in 0–125, then filters them by key prefix. An
        // unknown source matches nothing and returns null.
        Metric[] candidates = liveMetrics
            .Where(m => m.Unit == "°C" && m.Value is { } v && double.IsFinite(v) && v is >= 0 and <= 125)
            .Where(m => source switch
            {
                "CPU" => m.Key.StartsWith("cpu.", StringComparison.OrdinalIgnoreCase),
                "GPU" => m.Key.StartsWith("gpu.", StringComparison.OrdinalIgnoreCase),
                "MB" => m.Key.StartsWith("mb.", StringComparison.OrdinalIgnoreCase),
                "HDD" => m.Key.StartsWith("disk.temp.", StringComparison.OrdinalIgnoreCase),
                _ => false
            }).ToArray();
        if (candidates.Length == 0) return null;
        // Ranking for CPU favours labels containing "Package". GPU favours "Core" and pushes "Hot"
        // below unlabelled sensors. Any other source favours keys containing "selected".
        // OrderByDescending is stable, so ties keep liveMetrics order. Example: GPU "Hot Spot"
        // (-10), "Memory" (0), "Core" (100) picks Core.
        return source switch
        {
            "CPU" => candidates.OrderByDescending(m => m.Label.Contains("Package", StringComparison.OrdinalIgnoreCase) ? 100 : 0).First().Value,
            "GPU" => candidates.OrderByDescending(m => m.Label.Contains("Core", StringComparison.OrdinalIgnoreCase) ? 100 : m.Label.Contains("Hot", StringComparison.OrdinalIgnoreCase) ? -10 : 0).First().Value,
            _ => candidates.OrderByDescending(m => m.Key.Contains("selected", StringComparison.OrdinalIgnoreCase) ? 100 : 0).First().Value
        };
    }

    private void RefreshActiveFanCurves()
    {
        // The GPU fan goes through gpuFanControl, so this part runs even when the hardware
        // provider is null.
        if (armedFanCurves.Contains(GpuControlKey) && fanCurves.TryGetValue(GpuControlKey, out var gpuCurve))
        {
            string gpuSource = EffectiveFanTemperatureSource(GpuControlKey);
            double? gpuTemp = FanCurveTemperature(gpuSource);
            if (gpuTemp is { } gpuTemperature)
            {
                // Clamped to the control's range: a curve value of 10 with a minimum of 30 becomes
                // 30.
                int target = Math.Clamp(InterpolateFanCurve(gpuCurve, gpuTemperature), gpuFanControl.MinimumPercent, gpuFanControl.MaximumPercent);
                // Writes only when the target differs from the last successful write. If the write
                // fails, the curve is disarmed and its cached output dropped, so it is not
                // retried.
                if (!lastCurveOutputs.TryGetValue(GpuControlKey, out int previousGpu) || previousGpu != target)
                    if (gpuFanControl.SetManual(target, out _)) lastCurveOutputs[GpuControlKey] = target;
                    else { armedFanCurves.Remove(GpuControlKey); lastCurveOutputs.Remove(GpuControlKey); }
            }
        }
        // Motherboard-controlled fans need the hardware provider.
        if (hardware is null) return;
        foreach (var f in liveFans.Where(f => f.CanControl && f.ControlId is not null))
        {
            // A fan is driven only when its control id is both armed and has a stored curve.
            if (!armedFanCurves.Contains(f.ControlId!) || !fanCurves.TryGetValue(f.ControlId!, out var curve)) continue;
            string source = EffectiveFanTemperatureSource(f.ControlId!);
            double? temp = FanCurveTemperature(source);
            // With no temperature reading, the fan keeps whatever speed it last received.
            if (temp is null) continue;
            int target = InterpolateFanCurve(curve, temp.Value);
            // Here a failed write leaves the curve armed and the cache unchanged, so the next pass
            // tries again. No clamping is applied on this path.
            if (!lastCurveOutputs.TryGetValue(f.ControlId!, out int previous) || previous != target)
                if (hardware.SetManual(f.ControlId!, target))
                {
                    lastCurveOutputs[f.ControlId!] = target;
                    // Records which PWM channels have been given a manual value.
                    touchedPwmControls.Add(f.ControlId!);
                }
        }
    }

    /// <summary>
    /// Observed fan ids are stored per user, one id per line.
    /// </summary>
    private static string FanMemoryPath => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NortaTia", "observed-fans.txt");
    private void LoadObservedFans()
    {
        // Adds to the existing set, skips blank lines and ignores read errors.
        try { if (File.Exists(FanMemoryPath)) foreach (string id in File.ReadAllLines(FanMemoryPath)) if (!string.IsNullOrWhiteSpace(id)) observedFanIds.Add(id); } catch { }
    }

    private void RememberRunningFans()
    {
        bool changed = false;
        // Only fans with a positive, finite RPM count. `changed` stays false when every id is
        // already known, so the file is rewritten, sorted, only when a new fan appears.
        foreach (var fan in liveFans)
            if (fan.Rpm is { } rpm && double.IsFinite(rpm) && rpm > 0) changed |= observedFanIds.Add(fan.Id);
        if (changed) try { Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FanMemoryPath)!); File.WriteAllLines(FanMemoryPath, observedFanIds.OrderBy(x => x)); } catch { }
    }

    /// <summary>
    /// Polish titles apply only to these exact labels; any other label passes through unchanged.
    /// </summary>
    private string MetricTitle(string label) => language == "PL" ? label switch
    {
        "CPU Temperature" => "Procesor",
        "GPU Temperature" => "Karta graficzna",
        "Motherboard" => "Płyta główna",
        "RAM Usage" => "Użycie pamięci RAM",
        "SSD Temperature" => "Temperatura dysku",
        "CPU FAN" => "Wentylator procesora",
        "PUMP FAN" => "Szybkość pompy CPU",
        "SYS FAN" => "Wentylator obudowy",
        "GPU Load" => "Obciążenie GPU",
        "CPU Load" => "Obciążenie procesora",
        "GPU Memory Temperature" => "Temperatura pamięci GPU",
        "GPU Hotspot Temperature" => "GPU Hot Spot",
        "GPU Fan" => "Wentylator GPU",
        _ => label
    } : label;

    private bool IsGpuFan(FenrovioHardwareProvider.FanChannel f) => f.Name.StartsWith("GPU ", StringComparison.OrdinalIgnoreCase);
    private static bool IsPumpFan(string name) => name.Contains("pump", StringComparison.OrdinalIgnoreCase) || name.Contains("aio", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A name containing both "cpu" and "pump" is not a CPU fan, and FanTitle checks pump first.
    /// </summary>
    private static bool IsCpuFan(string name) => name.Contains("cpu", StringComparison.OrdinalIgnoreCase) && !name.Contains("pump", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Only the exact name "GPU" maps to the GPU title; unmatched names fall back to the case fan
    /// title.
    /// </summary>
    private string FanTitle(string name) => language == "PL" ? name switch
    {
        "GPU" => "Wentylator GPU",
        _ when IsPumpFan(name) => "Szybkość pompy CPU",
        _ when IsCpuFan(name) => "Wentylator procesora",
        _ => "Wentylator obudowy"
    } : name;

    private static bool IsFahrenheitValue(string displayedValue) => displayedValue.EndsWith(" °F", StringComparison.Ordinal);

    private void AddMonitoringMaximum(Border tile, string key, string displayedValue)
    {
        // The displayed value is expected as "number unit". With no space, or a leading space, no
        // maximum label is added.
        int separator = displayedValue.IndexOf(' ');
        if (separator <= 0) return;
        if (!double.TryParse(displayedValue[..separator], NumberStyles.Float, CultureInfo.CurrentCulture, out double current) || !double.IsFinite(current)) return;
        // Maxima are stored in Celsius so that readings stay comparable whichever unit is shown.
        // Example: "50 °F" becomes (50-32)*5/9 = 10, and the line showing the maximum converts it
        // back to 50.
        if (IsFahrenheitValue(displayedValue)) current = (current - 32) * 5 / 9;

        if (!monitoringMaxima.TryGetValue(key, out double maximum) || current > maximum)
            monitoringMaxima[key] = current;

        string unit = displayedValue[(separator + 1)..].Trim();
        double shownMaximum = unit == "°F" ? monitoringMaxima[key] * 9 / 5 + 32 : monitoringMaxima[key];
        var accent = ThemeCatalog.Brush(ThemeCatalog.All.First(x => x.Name == selectedTheme).Accent).Color;
        // The label colour keeps 30% of the accent over a light grey. Accent channel 0 gives byte
        // 178, and 255 gives 255.
        var label = new TextBlock
        {
            Text = $"MAX: {shownMaximum.ToString(unit == "RPM" ? "0" : "0.#")} {unit}",
            FontSize = 12, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb((byte)(accent.R * 0.30 + 178.5), (byte)(accent.G * 0.30 + 178.5), (byte)(accent.B * 0.30 + 178.5))),
            Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 3, ShadowDepth = 1, Opacity = 0.95 },
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Margin = new Thickness(7, 5, 13, 11), IsHitTestVisible = false
        };

        // The existing tile content is moved into a Grid so the label can overlay it at the
        // bottom-right without replacing it.
        var child = tile.Child;
        tile.Child = null;
        var panel = new Grid();
        if (child is not null) panel.Children.Add(child);
        panel.Children.Add(label);
        tile.Child = panel;
    }

    private Border GlowTile(string title, string value, int height = 118, bool selected = false)
    {
        var theme = ThemeCatalog.All.First(x => x.Name == selectedTheme);
        // Linear blend per channel: ratio 0 gives a, ratio 1 gives b.
        Color Mix(Color a, Color b, double ratio) => Color.FromRgb((byte)(a.R * (1 - ratio) + b.R * ratio), (byte)(a.G * (1 - ratio) + b.G * ratio), (byte)(a.B * (1 - ratio) + b.B * ratio));
        Color baseColor = ThemeCatalog.Brush(theme.Panel).Color;
        Color accent = ThemeCatalog.Brush(theme.Accent).Color;
        // Strongest accent at top-left, neutral center, subtle accent at bottom-right.
        var surface = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        // Selected tiles get a stronger top-left accent, a thicker border and a wider, brighter
        // glow.
        surface.GradientStops.Add(new GradientStop(Mix(baseColor, accent, selected ? 0.33 : 0.15), 0));
        surface.GradientStops.Add(new GradientStop(baseColor, 0.68));
        surface.GradientStops.Add(new GradientStop(Mix(baseColor, accent, 0.22), 1));
        var panel = new StackPanel { Margin = new Thickness(14, 13, 8, 8) };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, MaxHeight = 42, Foreground = (Brush)FindResource("TextBrush") });
        panel.Children.Add(new TextBlock { Text = value, FontSize = 23, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 0), Foreground = (Brush)FindResource("TextBrush") });
        var tile = new Border
        {
            Height = height, CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(selected ? 1.8 : 1), BorderBrush = (Brush)FindResource("CardEdgeBrush"),
            Background = surface, Child = panel, Margin = new Thickness(0, 0, 9, 10),
            Effect = new DropShadowEffect { Color = accent, BlurRadius = selected ? 22 : 11, Opacity = selected ? .38 : .13, ShadowDepth = 0 }
        };
        return tile;
    }

    /// <summary>
    /// Settings load before ApplyTheme and ShowPage, so the first page is built with them. Opening
    /// the hardware is deferred to Loaded.
    /// </summary>
    public MainWindow()
    {
        Closing += OnWindowClosing;
        InitializeComponent();
        LoadInstallerPreferences();
        LoadObservedFans();
        LoadLightingSettings();
        LoadCoolingProfileNames();
        LoadAppSettings();
        ApplyTheme();
        ShowPage();
        WallpaperSettings();
        StateChanged += OnWindowStateChanged;
        SizeChanged += OnWindowSizeChanged;
        refreshTimer.Tick += OnRefreshTimerTick;
        Loaded += MainWindow_Loaded;
        ContentRendered += OnWindowShown;
        Closed += OnWindowClosed;
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // This guard keeps the hardware from being opened twice if Loaded fires again.
        if (hardwareInitialized) return;
        hardwareInitialized = true;
        try
        {
            fenrovioComputer = new LibreHardwareMonitor.Hardware.Computer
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
            fenrovioComputer.Open();
            hardware = new FenrovioHardwareProvider(fenrovioComputer);
        }
        catch (Exception ex)
        {
            // On failure, the message is kept and any partly created objects are released and
            // nulled, so later code sees no hardware. GPU fan detection and the refresh still run
            // afterwards.
            hardwareError = ex.Message; hardware?.Dispose(); hardware = null; fenrovioComputer?.Close(); fenrovioComputer = null;
        }
        gpuFanControl.Detect();
        RefreshHardware();
        // Pages that show hardware data are rebuilt once the first refresh has filled them.
        if (current == "Home" || current == "Cooling" || current == "Monitoring") ShowPage();
        refreshTimer.Start();
    }

    /// <summary>
    /// Lazily yields the root, then every sub-hardware depth-first in pre-order.
    /// </summary>
    private static IEnumerable<LibreHardwareMonitor.Hardware.IHardware> WalkFenrovioHardware(LibreHardwareMonitor.Hardware.IHardware root)
    {
        yield return root;
        foreach (var child in root.SubHardware)
            foreach (var descendant in WalkFenrovioHardware(child))
                yield return descendant;
    }
}
