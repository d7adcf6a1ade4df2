/*
 * Nested helper classes for MainWindow that hold the per-page state and event handlers of the
 * lighting, cooling and personalization pages. Each one holds a back-reference to the window,
 * either directly as owner or through page.owner, and most user actions end by calling ShowPage so
 * the page is rebuilt from the updated window state. The two RGB animation classes run per tick
 * and check on every tick that the Lighting page and the same controller are still current,
 * stopping the effect otherwise. Cooling actions record their outcome in the window's fan
 * dictionaries and sets, and personalization entries write HKCU registry values while remembering
 * earlier ones for restore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using NortaTia.Core;
using Microsoft.Win32;
using Controls = System.Windows.Controls;
using LibreHardwareMonitor.Hardware;
namespace NortaTia;
public partial class MainWindow
{
    /// <summary>
    /// Settings shared by both RGB animations and the lighting page; page links back to the page
    /// state, which holds the window, speed slider and active controller.
    /// </summary>
    private sealed class RgbEffectState
    {
        public string selected;
        public System.Windows.Media.Color color;
        public byte brightnessPercent;
        /// <summary>
        /// Mode.Mode selects the animation branch; RgbStaticEffectAnimation handles values 240 to
        /// 244 and sends any other value unchanged as a static colour.
        /// </summary>
        public (string Name, byte Mode, bool Rainbow) mode;
        public System.Windows.Media.Color color2;
        public LightingPageState page;
        /// <summary>
        /// Modes are matched by Name only, so two entries with the same name both count as
        /// selected.
        /// </summary>
        public bool IsSelectedMode((string Name, byte Mode, bool Rainbow) m) {
            return m.Name == selected;
        }
    }
    private sealed class RgbStaticEffectAnimation
    {
        public NortaTia.Core.RgbControllerInfo controller;
        public int frame;
        public string[] targetZones;
        public NortaTia.Core.IRgbControllerDriver driver;
        public RgbEffectState state;
        /// <summary>
        /// Each tick advances frame, derives time t from the speed slider and a 0..1 wave w, then
        /// sends one colour and brightness to every target zone. Example: speed 55 gives 0.16 + 0.5
        /// = 0.66 per frame, so frame 10 gives t = 6.6.
        /// </summary>
        public void OnTick(object? sender, EventArgs e) {
            // Leaving the Lighting page or switching controller ends the effect on the next tick.
            if (state.page.owner.current != "Lighting" || state.page.activeRgbController?.Id != controller.Id) { state.page.owner.StopRgbEffect(); return; }
            try {
                int b = frame + 1;
                frame = b;
                double t = b * (0.16 + state.page.speed.Value / 110d);
                double w = (1d + Math.Sin(t * 2.5d)) / 2d;
                Color c = state.color;
                byte k = state.brightnessPercent;
                switch (state.mode.Mode) {
                    // Breathing: brightness swings between 8% and 100% of the set value;
                    // brightness 80 with w = 0.5 gives 80 × 0.54 = 43.2, rounded to 43.
                    case 240: k = (byte)Math.Clamp((int)Math.Round(state.brightnessPercent * (0.08d + (0.92d * w))), 0, 100); break;
                    // Blink: full brightness while sin(6t) is positive, otherwise 0.
                    case 241: k = Math.Sin(t * 6d) > 0 ? state.brightnessPercent : (byte)0; break;
                    // Linear blend from color (w = 0) to color2 (w = 1), channel by channel.
                    case 242: c = Color.FromRgb((byte)Math.Round((state.color.R * (1-w)) + (state.color2.R * w)), (byte)Math.Round((state.color.G * (1-w)) + (state.color2.G * w)), (byte)Math.Round((state.color.B * (1-w)) + (state.color2.B * w))); break;
                    // Hue advances 45 degrees per unit of t and wraps at 360.
                    case 243: c = RainbowColor(t * 45d % 360d, 1d); break;
                    // Swaps between color and color2 every 6 frames while brightness pulses
                    // between 12% and 100% of the set value.
                    case 244: c = frame % 12 < 6 ? state.color : state.color2; k = (byte)Math.Clamp((int)Math.Round(state.brightnessPercent * (0.12d + (0.88d * w))), 0, 100); break;
                }
                // Every zone gets the same colour on a tick, so zones stay in step.
                foreach (string zone in targetZones) driver.SetStatic(controller, zone, c.R, c.G, c.B, k);
            } catch { state.page.owner.StopRgbEffect(); }
        }
    }
    /// <summary>
    /// Tick handler for software effects on ASUS controllers; it only computes a phase and leaves
    /// the per-pixel work to the ASUS Aura USB driver.
    /// </summary>
    private sealed class AuraSoftwareEffectAnimation
    {
        public int frame;
        public string[] targetZones;
        public RgbEffectState state;
        public void OnTick(object? sender, EventArgs e) {
            // Stops when the page changes or the active controller is no longer reported as ASUS.
            if (state.page.owner.current != "Lighting" || state.page.activeRgbController?.Manufacturer != "ASUS") { state.page.owner.StopRgbEffect(); return; }
            try {
                // Phase grows by 0.15 + speed/130 per frame; speed 65 gives 0.65 per frame.
                double phase = ++frame * (0.15d + state.page.speed.Value / 130d);
                foreach (string zoneText in targetZones) {
                    // The active controller is re-read for each zone, so a controller cleared
                    // mid-tick ends the loop.
                    if (state.page.activeRgbController is null) break;
                    // Zones whose text is not a byte, or a controller whose registry driver is not
                    // the ASUS Aura driver, are skipped; all zones share the same phase.
                    if (byte.TryParse(zoneText, out byte zone) && RgbControllerRegistry.GetDriver(state.page.activeRgbController) is AsusAuraUsbRgbControllerDriver driver) driver.SetSoftwarePixels(state.page.activeRgbController, zoneText, state.mode.Mode, state.color, state.color2, state.brightnessPercent, phase);
                }
            } catch { state.page.owner.StopRgbEffect(); }
        }
    }
    /// <summary>
    /// Controls and flags of the cooling page for the selected fan channel; canControl, gpuSelected
    /// and controlId decide which back end ApplyFanMode uses.
    /// </summary>
    private sealed class CoolingPageState
    {
        public NortaTia.MainWindow owner;
        public System.Windows.Controls.TextBox percent;
        public System.Windows.Controls.Slider slider;
        public bool canControl;
        public bool gpuSelected;
        public string controlId;
        public System.Windows.Controls.ComboBox mode;
        public string fixedSource;
        public System.Windows.Controls.ComboBox source;
        public int[] curve;
        public bool selectableSource;
        public UIElement curveChart;
        public System.Windows.Controls.ComboBox profileChoice;
        /// <summary>
        /// GPU fans are excluded first, so a GPU fan whose name looks like a CPU or pump fan is not
        /// counted here.
        /// </summary>
        public bool IsCpuOrPumpFan(NortaTia.Core.FenrovioHardwareProvider.FanChannel f) {
            return !owner.IsGpuFan(f) && (NortaTia.MainWindow.IsCpuFan(f.Name) || NortaTia.MainWindow.IsPumpFan(f.Name));
        }
        /// <summary>
        /// A fan counts as active once it has been observed or while it reports a finite RPM above
        /// zero; a null or NaN RPM alone means inactive.
        /// </summary>
        public bool IsFanActive(NortaTia.Core.FenrovioHardwareProvider.FanChannel f) {
            return owner.observedFanIds.Contains(f.Id) || (f.Rpm is double rpm && double.IsFinite(rpm) && rpm > 0);
        }
        /// <summary>
        /// Case fans are every channel that is not GPU, CPU or pump, so unnamed or unknown channels
        /// land here.
        /// </summary>
        public bool IsCaseFan(NortaTia.Core.FenrovioHardwareProvider.FanChannel f) {
            return !owner.IsGpuFan(f) && !NortaTia.MainWindow.IsCpuFan(f.Name) && !NortaTia.MainWindow.IsPumpFan(f.Name);
        }
        public bool IsCaseFanActive(NortaTia.Core.FenrovioHardwareProvider.FanChannel f) {
            return owner.observedFanIds.Contains(f.Id) || (f.Rpm is double rpm && double.IsFinite(rpm) && rpm > 0);
        }
        public bool IsSelectedEntry((string Id, string Label, double? Rpm) f) {
            return f.Id == owner.selectedFanId;
        }
        public bool IsSelectedFan(NortaTia.Core.FenrovioHardwareProvider.FanChannel f) {
            return f.Id == owner.selectedFanId;
        }
        /// <summary>
        /// Builds one row of at most seven clickable fan tiles; extra entries are dropped and
        /// missing slots are padded so the seven columns keep equal widths.
        /// </summary>
        public void AddFanTiles(IEnumerable<(string Id, string Label, double? Rpm)> entries) {
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 7, Rows = 1, Margin = new System.Windows.Thickness(0, 0, 5, 2) };
            int count = 0;
            foreach (var fan in entries.Take(7)) {
                // A null or non-finite RPM is shown as a dash instead of a number.
                string label = fan.Label; string title = owner.FanTitle(label); string value = fan.Rpm is double rpm && double.IsFinite(rpm) ? rpm.ToString("0") + " RPM" : "— RPM";
                var tile = owner.GlowTile(title, value, 105, owner.selectedFanId == fan.Id);
                // Registers the tile's last TextBlock as the RPM label for this fan Id, which
                // relies on GlowTile placing the value text last inside a StackPanel.
                if (tile.Child is System.Windows.Controls.StackPanel stack && stack.Children.OfType<System.Windows.Controls.TextBlock>().LastOrDefault() is System.Windows.Controls.TextBlock rpmText) owner.coolingRpmLabels[fan.Id] = rpmText;
                var button = new System.Windows.Controls.Button { Content = tile, Padding = new System.Windows.Thickness(0), BorderThickness = new System.Windows.Thickness(0), Background = System.Windows.Media.Brushes.Transparent, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch };
                // Clicking stores both the Id and the label as the selection and rebuilds the
                // page.
                button.Click += (_, __) => { owner.selectedFanId = fan.Id; owner.selectedFan = label; owner.ShowPage(); };
                grid.Children.Add(button);
                count++;
            }
            // Placeholders keep only the tile frame, faded and ignoring input.
            for (; count < 7; count++) { var placeholder = owner.GlowTile("", "", 105, false); placeholder.Child = null; placeholder.Opacity = .16; placeholder.Effect = null; placeholder.IsHitTestVisible = false; grid.Children.Add(placeholder); }
            owner.Add(grid);
        }
        public void OnSliderChanged(object? sender, System.Windows.RoutedPropertyChangedEventArgs<double> e) {
            // Keeps the text box showing the slider value as a whole number.
            percent.Text = ((int)Math.Round(slider.Value)).ToString();
        }
        public void OnPercentCommitted(object? sender, System.Windows.RoutedEventArgs e) {
            // Typed values are clamped to the slider range, so 150 becomes the maximum; text that
            // is not a number is replaced with the current slider value.
            if (int.TryParse(percent.Text, out var value)) slider.Value = Math.Clamp(value, (int)slider.Minimum, (int)slider.Maximum);
            else percent.Text = ((int)slider.Value).ToString();
        }
        /// <summary>
        /// Applies the chosen mode to the GPU fan control or to the motherboard PWM channel and
        /// updates the window's tracking state only when the hardware call succeeds.
        /// </summary>
        public void ApplyFanMode() {
            // A GPU channel does not need owner.hardware; motherboard channels need hardware and a
            // controlId.
            if (!canControl || ((!gpuSelected && owner.hardware == null) || controlId == null)) { System.Windows.MessageBox.Show(gpuSelected ? owner.gpuFanControl.LastError : owner.Tr("Ten kanał nie udostępnia sterowania PWM.", "This channel has no PWM control.")); return; }
            // No selection is treated as Auto (BIOS).
            string m = mode.SelectedItem as string ?? "Auto (BIOS)";
            // The localized curve label is normalized to "Curve" so the stored mode does not
            // depend on the UI language.
            if (m == owner.Tr("Krzywa", "Curve")) m = "Curve";
            if (m == "Auto (BIOS)") {
                string error = ""; bool restored = gpuSelected ? owner.ApplyGpuFan(m, 0, out error) : owner.hardware!.RestoreDefault(controlId);
                if (!restored) { System.Windows.MessageBox.Show(gpuSelected ? error : owner.Tr("Nie udało się przywrócić trybu Auto.", "Could not restore Auto mode.")); return; }
                // Back in Auto the channel is no longer curve-driven or counted as a touched PWM
                // control.
                owner.armedFanCurves.Remove(controlId); owner.lastCurveOutputs.Remove(controlId); owner.touchedPwmControls.Remove(controlId);
            }
            else if (m == "Manual") {
                int p = (int)Math.Round(slider.Value); string error = "";
                bool applied = gpuSelected ? owner.ApplyGpuFan(m, p, out error) : owner.hardware!.SetManual(controlId, p);
                if (!applied) { System.Windows.MessageBox.Show(gpuSelected ? error : owner.Tr("Nie udało się ustawić PWM.", "Could not set PWM.")); return; }
                owner.fanPercents[controlId] = p;
                // Only motherboard channels are tracked as touched; the GPU is restored separately
                // in RestoreAllAuto.
                if (!gpuSelected) owner.touchedPwmControls.Add(controlId);
                owner.armedFanCurves.Remove(controlId); owner.lastCurveOutputs.Remove(controlId);
            }
            else {
                // A fixed source takes priority over the combo box.
                string src = fixedSource ?? source.SelectedItem as string ?? "";
                double? temp0 = owner.FanCurveTemperature(src);
                if (temp0 is not double temp) { System.Windows.MessageBox.Show(owner.Tr("Brak odczytu temperatury wybranego źródła.", "Selected temperature source is unavailable.")); return; }
                // The curve is evaluated once at the current temperature to set the starting
                // output; GPU output is then clamped to the card's allowed range.
                int p = NortaTia.MainWindow.InterpolateFanCurve(curve, temp);
                if (gpuSelected) p = Math.Clamp(p, owner.gpuFanControl.MinimumPercent, owner.gpuFanControl.MaximumPercent);
                string error = "";
                bool started = gpuSelected ? owner.ApplyGpuFan(m, p, out error) : owner.hardware!.SetManual(controlId, p);
                if (!started) { System.Windows.MessageBox.Show(gpuSelected ? error : owner.Tr("Nie udało się uruchomić krzywej PWM.", "Could not activate PWM curve.")); return; }
                // Arming the curve and storing its source and last output lets later refreshes
                // keep driving this channel from that source.
                owner.fanTemperatureSources[controlId] = src; owner.lastCurveOutputs[controlId] = p; owner.armedFanCurves.Add(controlId); if (!gpuSelected) owner.touchedPwmControls.Add(controlId);
            }
            // Reached only on success, because every failure path returns before this line.
            owner.fanModes[controlId] = m; owner.RefreshHardware(); owner.ShowPage();
        }
        public bool IsSelectedTheme(NortaTia.Core.AppTheme t) {
            return t.Name == owner.selectedTheme;
        }
        /// <summary>
        /// Manual is compared as a fixed string while the curve label is compared in its localized
        /// form, matching how the items are added.
        /// </summary>
        public void OnModeChanged(object? sender, SelectionChangedEventArgs e) {
            var selectedMode = mode.SelectedItem as string;
            // The slider, text box, source list and curve chart are usable only in the mode that
            // uses them and only on controllable channels.
            slider.IsEnabled = canControl && selectedMode == "Manual";
            percent.IsEnabled = slider.IsEnabled;
            source.IsEnabled = canControl && selectableSource && selectedMode == owner.Tr("Krzywa", "Curve");
            curveChart.IsEnabled = canControl && selectedMode == owner.Tr("Krzywa", "Curve");
        }
        public void SaveProfile() {
            if (owner.SaveCoolingProfile()) owner.ShowPage();
        }
        public void LoadProfile() {
            if (profileChoice.SelectedItem is string name && owner.LoadCoolingProfile(name)) owner.ShowPage();
        }
        public void DeleteProfile() {
            if (profileChoice.SelectedItem is string name && owner.DeleteCoolingProfile(name)) owner.ShowPage();
        }
        public void RestoreAllAuto() {
            // Requires confirmation because every controllable channel is reset, not only the
            // selected one.
            if (!owner.ConfirmThemed(owner.Tr("Przywrócić automatyczne sterowanie WSZYSTKICH obsługiwanych wentylatorów i pompy?", "Restore automatic control of ALL supported fans and pumps?"))) return;
            owner.armedFanCurves.Clear(); owner.lastCurveOutputs.Clear(); var failures = new List<string>();
            // Targets the union of controllable live channels and any touched controls, compared
            // case-insensitively; ToArray takes a snapshot because the loop removes ids from
            // touchedPwmControls, which Concat would otherwise still be reading.
            foreach (string id in owner.liveFans.Where(f => f.CanControl && !string.IsNullOrWhiteSpace(f.ControlId)).Select(f => f.ControlId!).Concat(owner.touchedPwmControls).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()) {
                // A missing hardware object counts as a failure for that id.
                if (owner.hardware?.RestoreDefault(id) == true) { owner.fanModes[id] = "Auto (BIOS)"; owner.touchedPwmControls.Remove(id); }
                else failures.Add(id);
            }
            // The GPU fan is restored through its own control and stored under GpuControlKey.
            if (owner.gpuFanControl.IsAvailable) {
                if (owner.gpuFanControl.RestoreAuto(out var error)) owner.fanModes[GpuControlKey] = "Auto (BIOS)";
                else failures.Add("GPU: " + error);
            }
            owner.RefreshHardware(); owner.ShowPage();
            // Failures are reported only after the page has been refreshed with what did succeed.
            if (failures.Count > 0) System.Windows.MessageBox.Show(owner.Tr("Nie udało się przywrócić części kanałów:\n", "Some channels could not be restored:\n") + string.Join("\n", failures), AppName);
        }
        public bool IsCurrentTheme(NortaTia.Core.AppTheme t) {
            // Themes are matched by name against the window's selected theme.
            return t.Name == owner.selectedTheme;
        }
        public bool MatchesSelectedTheme(NortaTia.Core.AppTheme t) {
            return t.Name == owner.selectedTheme;
        }
    }
    /// <summary>
    /// Seven-point fan curve drawn on a canvas: x runs evenly from 45 to 595 and y from 16 at 100%
    /// to 181 at 0%.
    /// </summary>
    private sealed class FanCurveEditor
    {
        public System.Windows.Shapes.Polyline line;
        public int[] speeds;
        public System.Windows.Shapes.Ellipse[] markers;
        public System.Windows.Controls.TextBlock[] values;
        /// <summary>
        /// Index of the point being dragged, or -1 when none is.
        /// </summary>
        public int dragged;
        public System.Windows.Controls.Canvas canvas;
        public void Redraw() {
            // Example: speed 40 gives y = 16 + 165 × 60 / 100 = 115; each percentage label sits 28
            // units above its point but never above the canvas top.
            line.Points.Clear(); for (int i = 0; i < 7; i++) { double x = 45 + 550 * i / 6d, y = 16 + 165 * (100 - speeds[i]) / 100d; line.Points.Add(new System.Windows.Point(x, y)); Controls.Canvas.SetLeft(markers[i], x - 7); Controls.Canvas.SetTop(markers[i], y - 7); values[i].Text = speeds[i] + "%"; Controls.Canvas.SetLeft(values[i], x - 14); Controls.Canvas.SetTop(values[i], Math.Max(0, y - 28)); }
        }
    }
    /// <summary>
    /// Mouse handlers for one curve point; the dot captures the mouse so dragging continues outside
    /// the small ellipse.
    /// </summary>
    private sealed class FanCurvePoint
    {
        public int index;
        public System.Windows.Shapes.Ellipse dot;
        public FanCurveEditor editor;
        public void OnMouseDown(object? sender, System.Windows.Input.MouseButtonEventArgs e) {
            editor.dragged = index; dot.CaptureMouse(); e.Handled = true;
        }
        public void OnMouseUp(object? sender, System.Windows.Input.MouseButtonEventArgs e) {
            editor.dragged = -1; dot.ReleaseMouseCapture(); e.Handled = true;
        }
        public void OnMouseMove(object? sender, System.Windows.Input.MouseEventArgs e) {
            // Moves are ignored unless this point is the one being dragged and the left button is
            // still held.
            if (editor.dragged != index || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
            // Inverts the y mapping of Redraw: y = 115 gives 100 - (99/165 × 100) = 40%; only the
            // vertical position is used and the result is clamped to 0..100.
            var point = e.GetPosition(editor.canvas); int p = (int)Math.Round(100 - ((point.Y - 16) / 165 * 100)); editor.speeds[index] = Math.Clamp(p, 0, 100); editor.Redraw();
        }
    }
    private sealed class PersonalizationState
    {
        public NortaTia.MainWindow owner;
        public System.Windows.Controls.Image folderPreview;
        public System.Windows.Controls.TextBlock folderEmptyLabel;
        public System.Windows.Controls.TextBlock folderName;
        public void MuteAllSounds() {
            // Nothing changes unless the user answers Yes.
            if (System.Windows.MessageBox.Show(this.owner, owner.Tr("Wyciszyć wszystkie zdarzenia dźwiękowe Windows?", "Mute all Windows sound events?"), "NortaTia", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try { owner.MuteAllWindowsSounds(); owner.ShowPage(); } catch (Exception ex) { owner.Error(ex); }
        }
        public void UpdateFolderPreview() {
            bool valid = owner.selectedIconFolder != null && Directory.Exists(owner.selectedIconFolder);
            // A missing or deleted folder hides the preview and shows the empty label; the
            // trailing separator is trimmed so GetFileName returns the last folder name, for
            // example "Games" from "C:\Games\".
            folderPreview.Source = valid ? NortaTia.MainWindow.LoadShellIcon(owner.selectedIconFolder!) : null; folderEmptyLabel.Visibility = valid ? Visibility.Collapsed : Visibility.Visible; folderName.Text = valid ? System.IO.Path.GetFileName(owner.selectedIconFolder!.TrimEnd(System.IO.Path.DirectorySeparatorChar)) : "";
        }
        public void ChooseFolder() {
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = owner.Tr("Wybierz folder", "Choose a folder"), Multiselect = false };
            if (dialog.ShowDialog(owner) == true) { owner.selectedIconFolder = dialog.FolderName; UpdateFolderPreview(); }
        }
        public void ApplyFolderIcon() {
            // Requires an existing folder first; cancelling the icon picker does nothing.
            string? folder = owner.selectedIconFolder; if (folder == null || !Directory.Exists(folder)) { System.Windows.MessageBox.Show(owner.Tr("Najpierw wybierz folder.", "Choose a folder first.")); return; }
            string? icon = owner.ChooseIcon(); if (icon == null) return;
            try { NortaTia.MainWindow.SetFolderIcon(folder, icon); UpdateFolderPreview(); }
            catch (Exception ex) { owner.Error(ex); }
        }
        public void ResetFolderIcon() {
            // Without a valid folder the reset quietly does nothing.
            string? folder = owner.selectedIconFolder; if (folder == null || !Directory.Exists(folder)) return;
            try { NortaTia.MainWindow.RestoreFolderIcon(folder); UpdateFolderPreview(); }
            catch (Exception ex) { owner.Error(ex); }
        }
    }
    /// <summary>
    /// One icon entry whose path is a key under HKEY_CURRENT_USER; the icon is stored in its
    /// default value.
    /// </summary>
    private sealed class RegistryIconEntry
    {
        public string path;
        public PersonalizationState page;
        public void ChangeIcon() {
            string? file = page.owner.ChooseIcon(); if (file == null) return;
            try {
                // The original value is saved only on the first change, so restoring after several
                // changes returns to the original.
                if (!page.owner.iconPrevious.ContainsKey(path)) page.owner.iconPrevious[path] = NortaTia.MainWindow.ReadDefault(path);
                // CreateSubKey creates the key when it is missing, so icons can be set for keys
                // that did not exist.
                using var key = Registry.CurrentUser.CreateSubKey(path, true);
                key?.SetValue("", file, RegistryValueKind.String);
                // The shell is notified after writing so the new icon can show without a restart.
                NortaTia.MainWindow.NotifyShell();
                page.owner.ShowPage();
            } catch (Exception ex) { page.owner.Error(ex); }
        }
        public void RestoreIcon() {
            try { page.owner.RestoreRegistryIcon(path); NortaTia.MainWindow.NotifyShell(); page.owner.ShowPage(); } catch (Exception ex) { page.owner.Error(ex); }
        }
    }
    private sealed class SoundAppEntry
    {
        public string app;
        public PersonalizationState page;
    }
    /// <summary>
    /// One sound event of an application; keyPath is the registry key holding its WAV path in the
    /// default value.
    /// </summary>
    private sealed class SoundEventEntry
    {
        public string ev;
        public string keyPath;
        public SoundAppEntry appEntry;
        public void Play() {
            // Environment variables in the stored path are expanded before checking the file; a
            // missing value becomes an empty path and is reported as a missing WAV file.
            try { string path = Environment.ExpandEnvironmentVariables(NortaTia.MainWindow.ReadDefault(keyPath) ?? ""); if (!File.Exists(path)) throw new FileNotFoundException(appEntry.page.owner.Tr("Brak pliku WAV dla tego zdarzenia.", "No WAV file for this event."), path); using var player = new System.Media.SoundPlayer(path); player.Play(); }
            catch (Exception ex) { appEntry.page.owner.Error(ex); }
        }
        public void ChooseSound() {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "WAV (*.wav)|*.wav", CheckFileExists = true };
            if (dialog.ShowDialog(appEntry.page.owner) != true) return;
            // Cancelling the file dialog leaves the registry unchanged.
            try { appEntry.page.owner.SaveSound(keyPath, dialog.FileName); appEntry.page.owner.ShowPage(); }
            catch (Exception ex) { appEntry.page.owner.Error(ex); }
        }
        public void ClearSound() {
            // An empty path clears the sound for this event.
            try { appEntry.page.owner.SaveSound(keyPath, ""); appEntry.page.owner.ShowPage(); } catch (Exception ex) { appEntry.page.owner.Error(ex); }
        }
        public void RestoreSound() {
            // Prefers the value remembered before the first change, otherwise the scheme's
            // .Default entry for the same app and event; the value is written as ExpandString so
            // environment variables stay unexpanded, and null becomes empty.
            try { string defaultKeyPath = "AppEvents\\Schemes\\Apps\\" + appEntry.app + "\\" + ev + "\\.Default"; string? value = appEntry.page.owner.soundPrevious.TryGetValue(keyPath, out var previous) ? previous : NortaTia.MainWindow.ReadDefault(defaultKeyPath); using var key = Registry.CurrentUser.CreateSubKey(keyPath, true); key?.SetValue("", value ?? "", RegistryValueKind.ExpandString); appEntry.page.owner.ShowPage(); }
            catch (Exception ex) { appEntry.page.owner.Error(ex); }
        }
    }
}
