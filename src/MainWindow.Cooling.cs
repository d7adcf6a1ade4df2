using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using NortaTia.Core;

namespace NortaTia;

public partial class MainWindow
{
    // The selected fan's state and the controls Cooling() builds for it; they are set again each
    // time the page is built.
    private bool gpuSelected;
    private string? controlId;
    private bool canControl;
    private ComboBox mode = null!;
    private Slider slider = null!;
    private TextBox percent = null!;
    private string? fixedSource;
    private bool selectableSource;
    private ComboBox source = null!;
    private int[] curve = [];
    private UIElement curveChart = null!;
    private ComboBox profileChoice = null!;

    /// <summary>
    /// The page's handlers live in CoolingPageState, which holds the same fields; it is filled
    /// from the window's fields at each call, so it always acts on the page as last built.
    /// </summary>
    private CoolingPageState CoolingPage => new()
    {
        owner = this, gpuSelected = gpuSelected, controlId = controlId, canControl = canControl,
        mode = mode, slider = slider, percent = percent, fixedSource = fixedSource,
        selectableSource = selectableSource, source = source, curve = curve, curveChart = curveChart, profileChoice = profileChoice
    };

    private void AddFanTiles(IEnumerable<(string id, string label, double? rpm)> rows) => CoolingPage.AddFanTiles(rows);
    private void SliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => CoolingPage.OnSliderChanged(sender, e);
    private void ApplyPercentBox() => CoolingPage.OnPercentCommitted(percent, new RoutedEventArgs());
    private void ModeChanged(object sender, SelectionChangedEventArgs e) => CoolingPage.OnModeChanged(sender, e);
    private void ApplyFanMode() => CoolingPage.ApplyFanMode();
    private void SaveProfileAs() => CoolingPage.SaveProfile();
    private void LoadSelectedProfile() => CoolingPage.LoadProfile();
    private void DeleteSelectedProfile() => CoolingPage.DeleteProfile();
    private void RestoreAllFansAuto() => CoolingPage.RestoreAllAuto();

    private void UpdateCurve(Canvas canvas, Polyline line, Ellipse[] markers, TextBlock[] values, int[] speeds) =>
        new FanCurveEditor { canvas = canvas, line = line, markers = markers, values = values, speeds = speeds }.Redraw();

    private static int[] DefaultFanCurve() => new CoolingChannelData().Curve;

    /// <summary>
    /// Reads the curve at a temperature, linearly between its points at fanCurveTemperatures; below
    /// the first and above the last point it holds the end value. For example, the default curve
    /// gives 48% at 55 °C.
    /// </summary>
    internal static int InterpolateFanCurve(int[] curve, double temperature)
    {
        if (temperature <= fanCurveTemperatures[0]) return curve[0];
        for (int i = 1; i < fanCurveTemperatures.Length; i++)
        {
            if (temperature > fanCurveTemperatures[i]) continue;
            double fraction = (temperature - fanCurveTemperatures[i - 1]) / (fanCurveTemperatures[i] - fanCurveTemperatures[i - 1]);
            return (int)Math.Round(curve[i - 1] + (curve[i] - curve[i - 1]) * fraction);
        }
        return curve[fanCurveTemperatures.Length - 1];
    }

    /// <summary>
    /// GPU fans follow the GPU temperature, and CPU fans and pumps the CPU; other fans may follow
    /// any source (null).
    /// </summary>
    private string? FixedFanTemperatureSource(string id)
    {
        if (id == GpuControlKey) return "GPU";
        FenrovioHardwareProvider.FanChannel? fan = liveFans.FirstOrDefault(f => f.ControlId == id || f.Id == id);
        if (fan is null) return null;
        return IsGpuFan(fan) || IsAmdGpuSensorFan(fan) ? "GPU" : CoolingPage.IsCpuOrPumpFan(fan) ? "CPU" : null;
    }

    /// <summary>
    /// A fan read from an AMD card's sensors: the sensor library keeps their ids under
    /// "/gpu-amd/", whatever the sensor is called.
    /// </summary>
    private static bool IsAmdGpuSensorFan(FenrovioHardwareProvider.FanChannel fan) =>
        fan.Id.StartsWith("/gpu-amd/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The GPU fan goes through NVML or ADLX, not the sensor library: Auto gives the fan back to
    /// the driver, Manual and Curve set the percent.
    /// </summary>
    private bool ApplyGpuFan(string mode, int percent, out string error) =>
        mode == "Auto (BIOS)" ? gpuFanControl.RestoreAuto(out error) : gpuFanControl.SetManual(percent, out error);
}
