/*
 * Builds the cooling page from the current fan readings. The fans are sorted into system, GPU and
 * sensor rows, and the GPU fans collapse into a single "gpu.group" row. The page then picks the
 * selected row and reads that fan's saved mode, manual percent and curve. Those dictionaries are
 * keyed by the fan's control id, falling back to the row id. The control card and the profile
 * toolbar are added below the fan tiles, and their enabled states follow the saved mode and
 * whether the selected fan can be controlled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NortaTia.Core;
using LibreHardwareMonitor.Hardware;
using FanChannel = NortaTia.Core.FenrovioHardwareProvider.FanChannel;

namespace NortaTia;

public partial class MainWindow
{
    void Cooling()
    {
        // Fans are split three ways: GPU fans, non-GPU fans that are not AMD GPU sensor fans, and
        // non-GPU fans that are AMD GPU sensor fans.
        FanChannel[] gpuFans = [.. liveFans.Where(IsGpuFan)];
        List<FanChannel> systemFans = [.. liveFans.Where(f => !IsGpuFan(f)).Where(f => !IsAmdGpuSensorFan(f))];
        List<FanChannel> sensorFans = [.. liveFans.Where(f => !IsGpuFan(f)).Where(f => IsAmdGpuSensorFan(f))];
        // Duplicate ids are compared without regard to case, and only the first is kept. Pump fans
        // sort after the other fans, then by name. At most 6 are kept, so that adding the GPU row
        // still fits in the 7 tiles taken below.
        systemFans = [.. systemFans.GroupBy(f => f.Id, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).OrderBy(f => IsPumpFan(f.Name) ? 1 : 0).ThenBy(f => f.Name).Take(6)];
        List<FanChannel> sensorChannels = [.. sensorFans.GroupBy(f => f.Id, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).OrderBy(f => f.Name).Take(7)];

        List<(string id, string label, double? rpm)> systemRows = [];
        systemRows.AddRange(systemFans.Select(f => (f.Id, f.Name, f.Rpm)));
        if (gpuFans.Length != 0)
        {
            // Only finite, non-negative readings count toward the GPU RPM. The group shows the
            // highest of them, or null when none is usable. For example, readings of 1200, NaN and
            // 1450 give 1450.
            double[] gpuRpms = [.. gpuFans.Where(f => f.Rpm is double rpm && double.IsFinite(rpm) && rpm >= 0).Select(f => f.Rpm!.Value)];
            double? gpuRpm = gpuRpms.Length == 0 ? null : gpuRpms.Max();
            systemRows.Add(("gpu.group", "GPU", gpuRpm));
        }
        else if (fenrovioComputer?.Hardware.Any(hardware => hardware.HardwareType is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel) == true)
        {
            // No GPU fan is reported, but a GPU is present in the hardware list, so a GPU row is
            // still shown with no RPM.
            systemRows.Add(("gpu.group", "GPU", default));
        }

        List<(string id, string label, double? rpm)> sensorRows = [.. sensorChannels.Select(f => (f.Id, f.Name, f.Rpm))];
        if (systemRows.Count == 0 && sensorRows.Count == 0)
        {
            Add(Txt(Tr("Brak aktywnych kanałów. Wykryte wcześniej wentylatory pozostaną widoczne przy 0 RPM.", "No active channels."), 13, false));
        }

        (string id, string label, double? rpm)[] allRows = [.. systemRows.Concat(sensorRows)];
        // If the stored selection no longer matches any row, the first row becomes the selection.
        // With no rows at all, the selection is left unchanged.
        if (allRows.Length != 0 && !allRows.Any(item => item.id == selectedFanId)) selectedFanId = allRows[0].id;
        FanChannel? selectedApiFan = liveFans.FirstOrDefault(fan => fan.Id == selectedFanId);
        // The live fan's name is preferred. Otherwise the row label is used, which covers the GPU
        // group; a missing row yields a default tuple whose null label falls back to "".
        selectedFan = selectedApiFan?.Name ?? allRows.FirstOrDefault(row => row.id == selectedFanId).label ?? "";
        // The RPM labels are cleared before the tiles are rebuilt.
        coolingRpmLabels.Clear();
        AddFanTiles(systemRows.Take(7));
        AddFanTiles(sensorRows.Take(7));

        gpuSelected = selectedFanId == "gpu.group";
        // The GPU group uses a fixed control key. Other fans use their own ControlId, which may be
        // null.
        controlId = gpuSelected ? GpuControlKey : selectedApiFan?.ControlId;
        canControl = gpuSelected
            ? gpuFanControl.IsAvailable
            : selectedApiFan?.CanControl == true && !string.IsNullOrWhiteSpace(controlId);
        // This key selects the entries in fanModes, fanPercents and fanCurves. A fan without a
        // control id falls back to its row id.
        string key = controlId ?? selectedFanId ?? "";
        string savedMode = fanModes.GetValueOrDefault(key, "Auto (BIOS)");

        // A saved value of "Curve" is stored untranslated and is mapped to the localized item
        // here. Other saved values are matched as stored.
        mode = new ComboBox { Width = 250, HorizontalAlignment = HorizontalAlignment.Left, ItemsSource = new[] { "Auto (BIOS)", "Manual", Tr("Krzywa", "Curve") }, SelectedItem = savedMode == "Curve" ? Tr("Krzywa", "Curve") : savedMode, IsEnabled = canControl };
        // For a GPU the slider range comes from the GPU controller; otherwise it is 0–100. The
        // saved value, or 65 when none is saved, is clamped into that range. For example, a saved
        // 20 becomes 30 if the GPU minimum is 30.
        slider = new Slider { Minimum = gpuSelected ? gpuFanControl.MinimumPercent : 0, Maximum = gpuSelected ? gpuFanControl.MaximumPercent : 100, TickFrequency = 1, IsSnapToTickEnabled = true, Value = Math.Clamp(fanPercents.GetValueOrDefault(key, 65), gpuSelected ? gpuFanControl.MinimumPercent : 0, gpuSelected ? gpuFanControl.MaximumPercent : 100), Width = 310, HorizontalAlignment = HorizontalAlignment.Left };
        percent = new TextBox { Text = ((int)slider.Value).ToString(), Width = 65, Height = 30, MinHeight = 0, Padding = new Thickness(8, 3, 8, 3), VerticalContentAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
        slider.ValueChanged += SliderChanged;
        percent!.LostFocus += (_, _) => ApplyPercentBox();
        // A fixed temperature source for this key hides the source picker further down.
        fixedSource = FixedFanTemperatureSource(key); selectableSource = fixedSource == null;
        string[] sources = AvailableFanTemperatureSources(); string effective = EffectiveFanTemperatureSource(key, null);
        // If the effective source is not in the list of available sources, nothing is selected.
        source = new ComboBox { Width = 190, HorizontalAlignment = HorizontalAlignment.Left, ItemsSource = sources, SelectedItem = sources.Contains(effective) ? effective : null };
        // When no curve is saved, a default curve is stored under the key before use. Later edits
        // therefore act on the same array held in fanCurves.
        curve = fanCurves.TryGetValue(key, out int[]? saved) ? saved : fanCurves[key] = DefaultFanCurve();
        curveChart = FanCurveChart(curve);

        Button apply = Btn(Tr("Zastosuj ustawienia", "Apply settings"), ApplyFanMode);
        var left = new StackPanel { Margin = new Thickness(0, 0, 24, 0) };
        left.Children.Add(Txt(Tr("Sterowanie: ", "Control: ") + FanTitle(selectedFan), 21, true));
        left.Children.Add(Txt(Tr("Tryb sterowania", "Control mode"), 15, false)); left.Children.Add(mode);
        left.Children.Add(Txt(Tr("Prędkość ręczna [%]", "Manual speed [%]"), 15, false));
        left.Children.Add(slider);
        var manualSpeedRow = new StackPanel { Orientation = Orientation.Horizontal };
        manualSpeedRow.Children.Add(percent);
        manualSpeedRow.Children.Add(new TextBlock { Text = "%", FontSize = 18, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(9, 0, 0, 0), Foreground = (Brush)FindResource("AccentBrush") });
        left.Children.Add(manualSpeedRow);
        // First requires selectedTheme to name a theme in the catalog.
        AppTheme chosenTheme = ThemeCatalog.All.First(t => t.Name == selectedTheme);
        Color accentGlow = ThemeCatalog.Brush(chosenTheme.Accent).Color;
        // The start colour lifts each accent channel toward white: 0 maps to 107 and 255 stays
        // 255.
        Color applyStart = Color.FromRgb(
            (byte)Math.Clamp(Math.Round(accentGlow.R * 0.58 + 107.1), 0, 255),
            (byte)Math.Clamp(Math.Round(accentGlow.G * 0.58 + 107.1), 0, 255),
            (byte)Math.Clamp(Math.Round(accentGlow.B * 0.58 + 107.1), 0, 255));
        // The end colour darkens each channel, with slightly larger offsets for green and blue.
        // For example, 255 gives 202 for red and 211 for blue.
        Color applyEnd = Color.FromRgb(
            (byte)Math.Clamp(Math.Round(accentGlow.R * 0.77 + 5.52), 0, 255),
            (byte)Math.Clamp(Math.Round(accentGlow.G * 0.77 + 8.05), 0, 255),
            (byte)Math.Clamp(Math.Round(accentGlow.B * 0.77 + 14.95), 0, 255));
        var applyGradient = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        applyGradient.GradientStops.Add(new GradientStop(applyStart, 0));
        applyGradient.GradientStops.Add(new GradientStop(accentGlow, 0.52));
        applyGradient.GradientStops.Add(new GradientStop(applyEnd, 1));
        apply.Background = applyGradient;
        apply.Foreground = Brushes.White; apply.BorderBrush = new SolidColorBrush(applyStart); apply.BorderThickness = new Thickness(1.5);
        apply.FontWeight = FontWeights.Bold; apply.FontSize = 14; apply.Height = 45; apply.MinHeight = 45; apply.Width = 245;
        apply.HorizontalAlignment = HorizontalAlignment.Center; apply.Margin = new Thickness(0, 34, 0, 0);
        apply.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = accentGlow, BlurRadius = 19, ShadowDepth = 0, Opacity = 0.62 };
        left.Children.Add(apply);
        // When the GPU is selected but cannot be controlled, the controller's last error is shown
        // under the reason.
        if (gpuSelected && !gpuFanControl.IsAvailable) { var missing = Txt(Tr("Sterowanie GPU niedostępne (NVIDIA NVML / AMD ADLX). ", "GPU control unavailable (NVIDIA NVML / AMD ADLX). ") + gpuFanControl.LastError, 12, false); missing.TextWrapping = TextWrapping.Wrap; missing.Margin = new Thickness(0, 10, 12, 0); left.Children.Add(missing); }

        var rightArea = new StackPanel { Margin = new Thickness(0, 0, 0, 0) };
        var sourcePanel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 16, 10) };
        TextBlock sourceLabel = Txt(Tr("Źródło temperatury krzywej", "Curve temperature source"), 14, false);
        sourceLabel.Margin = new Thickness(0, 0, 0, 3); source!.HorizontalAlignment = HorizontalAlignment.Right; source.Margin = new Thickness(0);
        sourcePanel.Children.Add(sourceLabel); sourcePanel.Children.Add(source);
        // The source picker is added only when the fan has no fixed temperature source.
        if (selectableSource) rightArea.Children.Add(sourcePanel);
        rightArea.Children.Add(Txt(Tr("Krzywa temperatury — przeciągnij punkty", "Temperature curve — drag points"), 14, false));
        rightArea.Children.Add(curveChart);

        var pageGrid = new Grid { Margin = new Thickness(0, 2, 0, 0) };
        // The controls column has a fixed width of 370, and the curve side takes the remaining
        // width.
        pageGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(370) });
        pageGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(left, 0); Grid.SetColumn(rightArea, 1);
        pageGrid.Children.Add(left); pageGrid.Children.Add(rightArea);
        Border cfgPanel = Card(pageGrid);

        // The handler is attached after the initial selection is set. The enabled states below
        // mirror what ModeChanged sets, so a freshly built page matches the saved mode.
        mode!.SelectionChanged += ModeChanged;
        // The slider and its text box are enabled only for Manual mode, while the chart and source
        // picker are enabled only for Curve mode. Every control also requires canControl.
        slider.IsEnabled = canControl && savedMode == "Manual";
        percent.IsEnabled = slider.IsEnabled;
        source.IsEnabled = canControl && selectableSource && savedMode == "Curve";
        curveChart.IsEnabled = canControl && savedMode == "Curve";
        apply.IsEnabled = canControl;

        cfgPanel.MinHeight = 0; Add(cfgPanel);

        Button save = Btn(Tr("Zapisz profil jako…", "Save profile as…"), SaveProfileAs);
        // With no profiles, SelectedIndex is -1 so the combo box stays empty.
        profileChoice = new ComboBox { Width = 230, Height = 39, MinHeight = 39, VerticalAlignment = VerticalAlignment.Center, ItemsSource = coolingProfiles, SelectedIndex = coolingProfiles.Count == 0 ? -1 : 0, Margin = new Thickness(8, 0, 8, 0) };
        var profileSelect = new Grid { VerticalAlignment = VerticalAlignment.Center };
        profileSelect.Children.Add(profileChoice);
        // The placeholder text lies over the combo box. IsHitTestVisible is false so that clicks
        // still reach the combo box.
        if (coolingProfiles.Count == 0) profileSelect.Children.Add(new TextBlock { Text = Tr("brak profili", "no profiles"), Opacity = 0.72, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(22, 0, 30, 0), IsHitTestVisible = false, Foreground = (Brush)FindResource("TextBrush") });
        Button open = Btn(Tr("Wczytaj profil", "Load profile"), LoadSelectedProfile), drop = Btn(Tr("Usuń profil", "Delete profile"), DeleteSelectedProfile);
        // Loading and deleting need at least one profile.
        open.IsEnabled = coolingProfiles.Count > 0; drop.IsEnabled = coolingProfiles.Count > 0;
        Button reset = Btn(Tr("Przywróć domyślne", "Restore defaults"), RestoreAllFansAuto);

        foreach (Button b in new[] { save, open, drop, reset }) { b.Height = 39; b.MinHeight = 39; b.VerticalAlignment = VerticalAlignment.Center; b.Margin = new Thickness(0); }
        Color profileAccent = ThemeCatalog.Brush(ThemeCatalog.All.First(t => t.Name == selectedTheme).Accent).Color;
        // This is a dark, slightly translucent tint of the accent. The int cast truncates, so
        // channel 0 gives 16 red and 255 gives 93 red.
        Color profileButtonBackground = Color.FromArgb(230, (byte)Math.Clamp((int)(profileAccent.R * 0.30 + 16.8), 0, 255), (byte)Math.Clamp((int)(profileAccent.G * 0.30 + 21), 0, 255), (byte)Math.Clamp((int)(profileAccent.B * 0.30 + 30.8), 0, 255));
        foreach (Button b in new[] { save, open, drop })
        {
            b.FontWeight = FontWeights.SemiBold; b.Foreground = (Brush)FindResource("TextBrush");
            b.Background = new SolidColorBrush(profileButtonBackground);
            b.BorderBrush = new SolidColorBrush(profileAccent); b.BorderThickness = new Thickness(1.3); b.Padding = new Thickness(14,7,14,7); b.MinWidth = 150;
        }
        reset.MinWidth = 190; reset.Padding = new Thickness(18,7,18,7); reset.FontWeight = FontWeights.SemiBold; reset.Foreground = Brushes.White;
        Color secondaryAccent = ThemeCatalog.Brush(ThemeCatalog.All.First(t => t.Name == selectedTheme).Accent).Color;
        // Chameleon themes supply their own secondary colour. Other themes blend the accent toward
        // white: 0 maps to 89 and 255 stays 255.
        Color restoreSecondaryEnd = selectedTheme.StartsWith("Chameleon ", StringComparison.Ordinal)
            ? ChameleonSecondary(selectedTheme)
            : Color.FromRgb((byte)Math.Clamp((int)Math.Round(secondaryAccent.R * 0.65 + 89.25), 0, 255), (byte)Math.Clamp((int)Math.Round(secondaryAccent.G * 0.65 + 89.25), 0, 255), (byte)Math.Clamp((int)Math.Round(secondaryAccent.B * 0.65 + 89.25), 0, 255));
        reset.Background = new LinearGradientBrush(secondaryAccent, restoreSecondaryEnd, new Point(0, 0), new Point(1, 0)); reset.BorderBrush = new SolidColorBrush(restoreSecondaryEnd); reset.BorderThickness = new Thickness(1);
        var controlsRow = new Grid { VerticalAlignment = VerticalAlignment.Center };
        controlsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The star-sized middle column pushes the reset button to the right edge, while the
        // profile controls stay on the left.
        controlsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        controlsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var profileControls = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        profileControls.Children.Add(save);
        profileControls.Children.Add(profileSelect);
        profileControls.Children.Add(open);
        profileControls.Children.Add(drop);
        drop.Margin = new Thickness(8,0,0,0);
        Grid.SetColumn(profileControls, 0); controlsRow.Children.Add(profileControls);
        Grid.SetColumn(reset, 2); controlsRow.Children.Add(reset);
        var controlsWell = new Border {
            Background = (Brush)FindResource("PanelBrush"),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(13,7,13,7),
            Margin = new Thickness(0,12,14,0),
            Child = controlsRow };
        Add(controlsWell);
    }
}
