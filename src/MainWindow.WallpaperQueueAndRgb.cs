/*
 * Handles the wallpaper queue schedule and the RGB lighting page of the main window. The queue
 * methods edit settings.Files and the schedule flags, save, then re-render, and they stop the
 * shared wallpaperTimer only when no per-monitor or wallpaper schedule is still enabled. On the
 * RGB side, DiscoverRgb fills the controller chooser and calls SelectRgbController, which rebuilds
 * the channel and effect lists and restores that controller's saved values. While
 * restoringLightingSettings is set, PersistLightingSettings does nothing. ApplyRgb and the
 * Thermaltake helpers send colours, LED counts and preview layouts to the driver that
 * RgbControllerRegistry returns for the active controller.
 */
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using NortaTia.Core;
using LibreHardwareMonitor.Hardware;
using static NortaTia.Core.NativeMethods;
namespace NortaTia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Does nothing when no valid row is selected, including the -1 "none" value. settings.Index is
    /// cleared because the items after the removed one each move down by one place.
    /// </summary>
    private void RemoveSelectedQueueItem()
    {
        if (selectedQueueIndex < 0 || selectedQueueIndex >= settings.Files.Count) return;
        settings.Files.RemoveAt(selectedQueueIndex);
        settings.Index = -1;
        selectedQueueIndex = -1;
        // An empty queue turns its schedule off. The shared timer is stopped only if no
        // per-monitor schedule or the wallpaper schedule still needs it.
        if (settings.Files.Count == 0 && settings.Enabled)
        {
            settings.Enabled = false;
            if (!monitorSchedules.Values.Any(x => x.Enabled) && wallpaperSchedule?.Enabled != true) wallpaperTimer?.Stop();
        }
        SaveWallpaperSettings();
        RenderQueue();
    }
    /// <summary>
    /// Copies the schedule combo boxes into settings. The interval comes from the selected item's
    /// Tag and falls back to "1 godzina" when nothing is selected. An unselected day or hour (-1)
    /// is stored as 0.
    /// </summary>
    private void ReadScheduleControls()
    {
        settings.Interval = (interval.SelectedItem as ComboBoxItem)?.Tag as string ?? "1 godzina";
        settings.Weekday = Math.Max(0, day.SelectedIndex);
        settings.Hour = Math.Max(0, hour.SelectedIndex);
        settings.Fit = wallpaperFit;
    }
    /// <summary>
    /// Refuses to start with an empty queue. The controls are read before NextWallpaperDate runs,
    /// so the first change time uses the interval, day and hour shown now. The enabled state is
    /// saved before the timer starts.
    /// </summary>
    private void StartSchedule()
    {
        if (settings.Files.Count == 0)
        {
            MessageBox.Show(this, Tr("Dodaj tapety do kolejki.", "Add wallpapers to the queue."));
            return;
        }
        ReadScheduleControls();
        settings.Random = false;
        settings.Enabled = true;
        settings.NextChange = NextWallpaperDate(settings, DateTime.Now);
        SaveWallpaperSettings();
        StartWallpaperTimer();
    }
    /// <summary>
    /// Saves the disabled state. The timer is shared, so it keeps running while any monitor
    /// schedule or the wallpaper schedule is enabled; a null wallpaperSchedule counts as disabled.
    /// </summary>
    private void StopSchedule()
    {
        settings.Enabled = false;
        SaveWallpaperSettings();
        if (!monitorSchedules.Values.Any(x => x.Enabled) && wallpaperSchedule?.Enabled != true)
            wallpaperTimer?.Stop();
    }
    private void SelectQueueItem(int index) { selectedQueueIndex = index; RenderQueue(); }
    private void SelectWallpaperFile(string file) { selectedWallpaper = file; RenderWallpaperPreview(); RenderGallery(); }

    /// <summary>
    /// Throws when no controller is active. The "all" entry is matched by its translated text,
    /// because that is the string stored in zone. In that case every channel id is returned once,
    /// with duplicates removed ignoring case. Otherwise the selected text must equal a channel id
    /// exactly, and a one-element array is returned.
    /// </summary>
    private string[] SelectedChannels()
    {
        var controller = activeRgbController ?? throw new InvalidOperationException("Nie wybrano obsługiwanego kontrolera.");
        if (zone.SelectedItem?.ToString() == Tr("Wszystkie obsługiwane kanały", "All supported channels"))
            return controller.Channels.Select(c => c.Id).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var selected = zone.SelectedItem?.ToString();
        if (selected is null || !controller.Channels.Any(c => c.Id == selected))
            throw new InvalidOperationException("Wybierz dostępny kanał.");
        return [selected];
    }
    /// <summary>
    /// Partial input fails to parse while typing. The preview and the slot's colour simply keep
    /// their last valid colour.
    /// </summary>
    private void Hex_TextChanged(object sender, TextChangedEventArgs e) { try { preview.Background = new SolidColorBrush(primaryColor = (Color)ColorConverter.ConvertFromString(hex.Text)); } catch { } }
    private void Hex_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => activeColor = 2;
    private void Hex_GotColor1Focus(object sender, KeyboardFocusChangedEventArgs e) { activeColor = 1; }
    /// <summary>
    /// Same silent fallback as the primary handler, but it updates secondaryColor and preview2.
    /// </summary>
    private void Hex2_TextChanged(object sender, TextChangedEventArgs e) { try { preview2.Background = new SolidColorBrush(secondaryColor = (Color)ColorConverter.ConvertFromString(hex2.Text)); } catch { } }
    /// <summary>
    /// Opens the picker on the current second colour, or on orange if the field does not parse. The
    /// result is written back as #RRGGBB without alpha, so R=255, G=128, B=0 becomes "#FF8000".
    /// Setting hex2.Text fires Hex2_TextChanged, which updates secondaryColor and the preview.
    /// </summary>
    private void PickColor2_Click(object sender, MouseButtonEventArgs e)
    {
        activeColor = 2;
        Color current;
        try { current = (Color)ColorConverter.ConvertFromString(hex2.Text); } catch { current = Colors.Orange; }
        var dialog = new ColorPickerDialog(this, current, language == "PL");
        if (dialog.ShowDialog() == true)
        {
            var selected = dialog.SelectedColor;
            hex2.Text = $"#{selected.R:X2}{selected.G:X2}{selected.B:X2}";
        }
    }
    /// <summary>
    /// Mirror of PickColor2_Click for the first colour, defaulting to red. The write to hex.Text
    /// updates primaryColor through Hex_TextChanged.
    /// </summary>
    private void PickColor1_Click(object sender, MouseButtonEventArgs e)
    {
        activeColor = 1;
        Color current;
        try { current = (Color)ColorConverter.ConvertFromString(hex.Text); } catch { current = Colors.Red; }
        var dialog = new ColorPickerDialog(this, current, language == "PL");
        if (dialog.ShowDialog() == true)
        {
            var selected = dialog.SelectedColor;
            hex.Text = $"#{selected.R:X2}{selected.G:X2}{selected.B:X2}";
        }
    }
    /// <summary>
    /// Styles both tiles in one pass. The active tile gets a 0.23 accent fill, a solid 2.5 border
    /// and a glow. The other tile gets a 0.035 fill, an accent border at alpha 90 of 255, thickness
    /// 1 and no effect. If activeColor is neither 1 nor 2, both tiles are drawn inactive.
    /// </summary>
    private void UpdateTileSelection()
    {
        foreach (var (tile, active) in new[] { (tileOne, activeColor == 1), (tileTwo, activeColor == 2) })
        {
            tile.Background = new SolidColorBrush(tileAccent) { Opacity = active ? 0.23 : 0.035 };
            tile.BorderBrush = new SolidColorBrush(active ? tileAccent : Color.FromArgb(90, tileAccent.R, tileAccent.G, tileAccent.B));
            tile.BorderThickness = new Thickness(active ? 2.5 : 1);
            tile.Effect = active ? new DropShadowEffect { Color = tileAccent, BlurRadius = 16, ShadowDepth = 0, Opacity = .5 } : null;
        }
    }
    /// <summary>
    /// Each tile handler below only records which colour slot is active and restyles the tiles.
    /// </summary>
    private void Tile1_MouseDown(object sender, MouseButtonEventArgs e) { activeColor = 1; UpdateTileSelection(); }
    private void Tile2_MouseDown(object sender, MouseButtonEventArgs e) { activeColor = 2; UpdateTileSelection(); }
    private void Tile1_GotFocus(object sender, KeyboardFocusChangedEventArgs e) { activeColor = 1; UpdateTileSelection(); }
    private void Tile2_GotFocus(object sender, KeyboardFocusChangedEventArgs e) { activeColor = 2; UpdateTileSelection(); }
    private void TileColor1_MouseDown(object sender, MouseButtonEventArgs e) { activeColor = 1; UpdateTileSelection(); }
    private void TileColor2_MouseDown(object sender, MouseButtonEventArgs e) { activeColor = 2; UpdateTileSelection(); }
    /// <summary>
    /// Looks up the driver for the controller on every call and throws when no controller is
    /// selected.
    /// </summary>
    private void ApplySelectedRgbColor(string channel, Color color, byte level)
    {
        var controller = activeRgbController ?? throw new InvalidOperationException("Brak wybranego kontrolera RGB.");
        RgbControllerRegistry.GetDriver(controller).SetStatic(controller, channel, color.R, color.G, color.B, level);
    }
    /// <summary>
    /// Passes both colours to the driver as separate bytes, together with brightness, speed and the
    /// rainbow flag.
    /// </summary>
    private void ApplySelectedRgbEffect(string channel, byte mode, Color first, Color second, byte level, byte speedLevel, bool rainbow)
    {
        var controller = activeRgbController ?? throw new InvalidOperationException("Brak wybranego kontrolera RGB.");
        RgbControllerRegistry.GetDriver(controller).SetEffect(controller, channel, mode, first.R, first.G, first.B, second.R, second.G, second.B, level, speedLevel, rainbow);
    }
    /// <summary>
    /// While the flag is set, PersistLightingSettings returns early, so the half-rebuilt mode and
    /// channel lists are not saved. An out-of-range index leaves no controller and takes the else
    /// branch. The "all channels" entry is added only when there are at least two channels, and
    /// index 0 then selects it. The flag is cleared before RestoreControllerSettings runs, which
    /// sets and clears it again itself.
    /// </summary>
    private void SelectRgbController(int index)
    {
        restoringLightingSettings = true;
        activeRgbController = index >= 0 && index < availableControllers.Length ? availableControllers[index] : null;
        RefreshTtLedCounts();
        RefreshModes();
        zone.Items.Clear();
        if (activeRgbController is { Channels.Count: > 0 } selected)
        {
            if (selected.Channels.Count > 1)
                zone.Items.Add(Tr("Wszystkie obsługiwane kanały", "All supported channels"));
            foreach (var channel in selected.Channels)
                zone.Items.Add(channel.Id);
            zone.SelectedIndex = 0;
            zone.IsEnabled = true;
            controllerHeading.Text = selected.Manufacturer + " — " + selected.Name;
            status.Text = "";
            status.Visibility = Visibility.Collapsed;
            restoringLightingSettings = false;
            RestoreControllerSettings();
        }
        else
        {
            zone.IsEnabled = false;
            controllerHeading.Text = "Kontrolery RGB/ARGB";
            status.Text = Tr("Brak obsługiwanego kontrolera RGB.", "No supported RGB controller.");
            status.Visibility = Visibility.Visible;
            restoringLightingSettings = false;
        }
    }
    /// <summary>
    /// Keeps only controllable controllers that have at least one channel. The chooser is enabled
    /// only when there is a real choice. The last-used controller id is matched ignoring case, and
    /// the first controller is used when it is not found. SelectRgbController is called explicitly
    /// because setting SelectedIndex to an unchanged value raises no selection event. Any failure
    /// in discovery leaves no active controller and shows the message.
    /// </summary>
    private void DiscoverRgb()
    {
        try
        {
            availableControllers = RgbControllerRegistry.DiscoverSupported().Where(c => c.Controllable && c.Channels.Count > 0).ToArray();
            controllerChoice.Items.Clear();
            foreach (var info in availableControllers)
                controllerChoice.Items.Add(info.Manufacturer + " — " + info.Name + " (" + info.Id + ")");
            controllerChoice.IsEnabled = availableControllers.Length > 1;
            var savedIndex = Array.FindIndex(availableControllers,
                c => string.Equals(c.Id, lastLightingControllerId, StringComparison.OrdinalIgnoreCase));
            int selectedIndex = savedIndex >= 0 ? savedIndex : 0;
            if (availableControllers.Length > 0) controllerChoice.SelectedIndex = selectedIndex;
            SelectRgbController(availableControllers.Length > 0 ? selectedIndex : -1);
        }
        catch (Exception error)
        {
            activeRgbController = null;
            zone.Items.Clear();
            zone.IsEnabled = false;
            status.Text = "RGB: " + error.Message;
            status.Visibility = Visibility.Visible;
        }
    }
    private void ControllerChoice_SelectionChanged(object sender, SelectionChangedEventArgs e)
    { SelectRgbController(controllerChoice.SelectedIndex); }
    /// <summary>
    /// Records whether the last successful static apply was the "off" request.
    /// </summary>
    private bool rgbOff;
    private void ApplyRgb(bool off)
    {
        // Any selected effect other than a static colour is handled by the page's RunEffectIfAnimated. Only
        // when that returns false, or when switching off, does the static path below run.
        if (!off && lightingPage.RunEffectIfAnimated()) return;
        // Any running effect is stopped before the static colour is written.
        StopRgbEffect();
        try
        {
            // The colour field is checked even when turning off, so an invalid entry such as
            // "#F00" also blocks Off.
            if (!Regex.IsMatch(hex.Text.Trim(), "^#[0-9a-fA-F]{6}$")) throw new InvalidOperationException("Kolor musi mieć format #RRGGBB.");
            var color = off ? Colors.Black : (Color)ColorConverter.ConvertFromString(hex.Text.Trim());
            foreach (var channel in SelectedChannels())
                ApplySelectedRgbColor(channel, color, (byte)Math.Clamp(Math.Round(brightness.Value), 0, 100));
            // The state flags change only after every channel has succeeded. A failure part way
            // through leaves earlier channels changed while the flags keep their old values.
            effectActive = false;
            staticActive = !off;
            rgbOff = off;
            status.Text = "";
            status.Visibility = Visibility.Collapsed;
        }
        catch (Exception error)
        { status.Text = "RGB: " + error.Message; status.Visibility = Visibility.Visible; }
    }
    private void Apply_Click(object sender, RoutedEventArgs e) => ApplyRgb(false);
    private void Off_Click(object sender, RoutedEventArgs e) => ApplyRgb(true);

    /// <summary>
    /// The theme accent is looked up by selectedTheme name; First throws if no theme has that name.
    /// A primary button gets a 0.30 fill and a 1.5 border, other buttons a 0.13 fill and a 1
    /// border.
    /// </summary>
    private void StyleButton(Button button, bool primary = false)
    {
        button.MinHeight = 44;
        button.MinWidth = 165;
        button.FontWeight = FontWeights.SemiBold;
        button.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
        var accent = ThemeCatalog.Brush(ThemeCatalog.All.First(t => t.Name == selectedTheme).Accent).Color;
        button.Background = new SolidColorBrush(accent) { Opacity = primary ? .30 : .13 };
        button.BorderBrush = (Brush)FindResource("AccentBrush"); button.BorderThickness = new Thickness(primary ? 1.5 : 1);
        button.Foreground = (Brush)FindResource("TextBrush");
        button.Padding = new Thickness(18, 11, 18, 11);
    }

    /// <summary>
    /// Prefers the item's Tag, which RefreshModes sets to the untranslated name, so comparisons and
    /// saved values do not depend on the UI language. It then falls back to the item text, then to
    /// "Statyczny".
    /// </summary>
    private string SelectedEffect() =>
        (effects.SelectedItem as ComboBoxItem)?.Tag as string ?? effects.SelectedItem?.ToString() ?? "Statyczny";
    /// <summary>
    /// True only for Corsair controllers whose id begins with one of the two listed prefixes,
    /// compared ignoring case.
    /// </summary>
    private bool IsCorsairCommanderCore => activeRgbController?.Manufacturer == "Corsair" && activeRgbController.Id.StartsWith("USB:1B1C:", StringComparison.OrdinalIgnoreCase)
        && (activeRgbController.Id.StartsWith("USB:1B1C:0C1C:", StringComparison.OrdinalIgnoreCase) || activeRgbController.Id.StartsWith("USB:1B1C:0C2A:", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// The first match wins. The "Riing Trio USB" name is checked before the Thermaltake
    /// manufacturer, and the Commander Core before other Corsair devices. No controller, or an
    /// unlisted maker, gets nativeModes.
    /// </summary>
    private (string Name, byte Mode, bool Rainbow)[] RgbModes() =>
        activeRgbController?.Name == "Riing Trio USB" ? thermaltakeTrioModes :
        activeRgbController?.Manufacturer == "Thermaltake" ? thermaltakeModes :
        activeRgbController?.Manufacturer == "Razer" ? razerModes :
        activeRgbController?.Manufacturer == "Lian Li" ? lianLiModes :
        activeRgbController?.Manufacturer == "NZXT" ? nzxtModes :
        activeRgbController?.Manufacturer == "ASUS" ? asusModes :
        activeRgbController?.Manufacturer == "Gigabyte" ? gigabyteModes :
        activeRgbController?.Manufacturer == "ASRock" ? asrockModes :
        IsCorsairCommanderCore ? corsairCoreModes :
        activeRgbController?.Manufacturer == "Corsair" ? corsairModes : nativeModes;
    /// <summary>
    /// Keeps the previous effect when the new table has the same untranslated name, and otherwise
    /// selects the first mode. Items show translated text but keep the original name in Tag.
    /// </summary>
    private void RefreshModes()
    {
        var previous = SelectedEffect();
        effects.Items.Clear();
        foreach (var (name, _, _) in RgbModes()) effects.Items.Add(new ComboBoxItem { Content = language == "PL" ? name : TranslateEffectName(name), Tag = name });
        var index = RgbModes().ToList().FindIndex(m => m.Name == previous);
        effects.SelectedIndex = index >= 0 ? index : 0;
    }
    /// <summary>
    /// Skipped during a restore or when no controller is active. The entry for the controller id is
    /// replaced whole. The "all channels" choice is stored as the Polish literal in either UI
    /// language, and RestoreControllerSettings maps it back. The stored controller id is what
    /// DiscoverRgb reselects next time.
    /// </summary>
    private void PersistLightingSettings()
    {
        if (restoringLightingSettings || activeRgbController is null) return;
        var controllerId = activeRgbController.Id;
        lightingSettings[controllerId] = new LightingSettingsData
        {
            ControllerId = controllerId,
            Channel = zone.SelectedItem?.ToString() is { } channel && channel == Tr("Wszystkie obsługiwane kanały","All supported channels") ? "Wszystkie obsługiwane kanały" : zone.SelectedItem?.ToString() ?? "",
            Color1 = hex.Text,
            Color2 = hex2.Text,
            Effect = SelectedEffect(),
            Brightness = brightness.Value,
            Speed = speed.Value
        };
        lastLightingControllerId = controllerId;
        SaveLightingSettings();
    }
    /// <summary>
    /// The flag stops the control changes below from saving a half-restored state. The finally
    /// block clears it even on the early return when nothing is saved. Brightness is clamped to
    /// 0..100 and speed to 1..100. A saved channel or effect missing from the current lists is
    /// skipped, so the selection made during the list rebuild stays.
    /// </summary>
    private void RestoreControllerSettings()
    {
        if (activeRgbController is null) return;
        restoringLightingSettings = true;
        try
        {
            if (!lightingSettings.TryGetValue(activeRgbController.Id, out var saved)) return;
            hex.Text = saved.Color1;
            hex2.Text = saved.Color2;
            brightness.Value = Math.Clamp(saved.Brightness, 0, 100);
            speed.Value = Math.Clamp(saved.Speed, 1, 100);
            if (zone.Items.Contains(saved.Channel == "Wszystkie obsługiwane kanały" ? Tr("Wszystkie obsługiwane kanały","All supported channels") : saved.Channel))
                zone.SelectedItem = saved.Channel == "Wszystkie obsługiwane kanały" ? Tr("Wszystkie obsługiwane kanały","All supported channels") : saved.Channel;
            foreach (ComboBoxItem item in effects.Items)
                if ((string?)item.Tag == saved.Effect) { effects.SelectedItem = item; break; }
        }
        finally { restoringLightingSettings = false; }
    }

    /// <summary>
    /// True only for Thermaltake controllers whose driver is either the Riing Plus or the DPSG
    /// driver type.
    /// </summary>
    private bool IsRiingPlusDpsg =>
        activeRgbController?.Manufacturer == "Thermaltake" &&
        NortaTia.Core.RgbControllerRegistry.GetDriver(activeRgbController) is NortaTia.Core.ThermaltakeRiingPlusRgbControllerDriver or NortaTia.Core.ThermaltakeDpsgRgbControllerDriver;
    private void Profile_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Profiles 1 and 3 select the third LED-count entry; every other profile selects the
        // first.
        if (IsRiingPlusDpsg) ttLedCount.SelectedIndex = ttProfile.SelectedIndex is 1 or 3 ? 2 : 0;
    }
    /// <summary>
    /// Compares untranslated effect tags, so the result is the same in either UI language.
    /// </summary>
    private bool PixelMode() => activeRgbController?.Manufacturer == "Thermaltake" && (SelectedEffect() == "Indywidualne LED" || SelectedEffect() == "Jednolity kolor każdej diody");
    private void RefreshPixelState()
    {
        var visibility = PixelMode() ? Visibility.Visible : Visibility.Collapsed;
        ttPixelLabel.Visibility = visibility;
        ttPixels.Visibility = visibility;
    }
    /// <summary>
    /// Splits the text on commas, semicolons and whitespace, and each part must be #RRGGBB. The
    /// count must be between 1 and 60 for the Riing Trio, or 1 and 18 otherwise, and must equal the
    /// chosen LED count. For example, "#FF0000, #00FF00" gives two colours with a count of 2 and
    /// throws with a count of 3.
    /// </summary>
    private List<(byte R, byte G, byte B)> CollectFailSafePixelColors()
    {
        var result = new List<(byte R, byte G, byte B)>();
        foreach (var part in ttPixels.Text.Split([',', ';', '\n', '\r', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (!Regex.IsMatch(part, "^#[0-9a-fA-F]{6}$")) throw new InvalidOperationException("Kolory LED muszą mieć format #RRGGBB.");
            var color = (Color)ColorConverter.ConvertFromString(part);
            result.Add((color.R, color.G, color.B));
        }
        if (result.Count == 0 || result.Count > (activeRgbController?.Name == "Riing Trio USB" ? 60 : 18)) throw new InvalidOperationException("Nieprawidłowa liczba kolorów LED.");
        if (!int.TryParse(ttLedCount.SelectedItem?.ToString(), out var expectedCount) || expectedCount != result.Count)
            throw new InvalidOperationException("Liczba kolorów musi być równa wybranej liczbie LED na porcie.");
        return result;
    }
    private void LedCount_SelectionChanged(object? sender, SelectionChangedEventArgs e) => RefreshPixelState();
    /// <summary>
    /// Runs only for Thermaltake controllers with a numeric LED count. For each selected channel
    /// the driver is chosen by id prefix, then by the Trio name, and otherwise the Riing Plus
    /// driver is used. SelectedChannels can throw here.
    /// </summary>
    private void ConfigureThermaltakeLedLayout()
    {
        if (activeRgbController?.Manufacturer != "Thermaltake") return;
        if (!int.TryParse(ttLedCount.SelectedItem?.ToString(), out var count)) return;
        foreach (var channel in SelectedChannels())
        {
            if (activeRgbController.Id.StartsWith("USB:264A:2329:", StringComparison.OrdinalIgnoreCase))
                ThermaltakeDpsgRgbControllerDriver.ConfigureLedCount(activeRgbController.Id, channel, count);
            else if (activeRgbController?.Name == "Riing Trio USB") ThermaltakeRiingTrioRgbControllerDriver.ConfigureLedCount(activeRgbController.Id, channel, count);
            else ThermaltakeRiingPlusRgbControllerDriver.ConfigureLedCount(activeRgbController.Id, channel, count);
        }
    }
    /// <summary>
    /// Controllers other than Riing Plus or DPSG show the full 24×5 grid. Otherwise the count
    /// defaults to 12. Profile 1 puts all LEDs in one row, and other profiles use 4 columns for 12
    /// LEDs, 3 for 9, and 6 for any other count. Rows use ceiling division: 10 LEDs in 6 columns
    /// gives (10+5)/6 = 2 rows. LEDs past the count are collapsed.
    /// </summary>
    private void RefreshPreview()
    {
        if (!IsRiingPlusDpsg)
        {
            ledPreview.Columns = 24;
            ledPreview.Rows = 5;
            foreach (var led in previewLeds) led.Visibility = Visibility.Visible;
            return;
        }

        var count = int.TryParse(ttLedCount.SelectedItem?.ToString(), out var value) ? value : 12;
        var columns = ttProfile.SelectedIndex == 1 ? count : count switch { 12 => 4, 9 => 3, _ => 6 };
        ledPreview.Columns = columns;
        ledPreview.Rows = (count + columns - 1) / columns;
        for (var i = 0; i < previewLeds.Count; i++)
            previewLeds[i].Visibility = i < count ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Both selection handlers only redraw the LED preview.
    /// </summary>
    private void PixelPreview_SelectionChanged(object? sender, SelectionChangedEventArgs e) => RefreshPreview();
    private void ProfilePreview_SelectionChanged(object? sender, SelectionChangedEventArgs e) => RefreshPreview();
}
