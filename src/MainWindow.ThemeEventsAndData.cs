/*
 * Builds the theme brushes and borderless dialog windows, handles the main window's lifecycle
 * events, and holds small colour, naming and sensor-ranking helpers together with the plain
 * settings and manifest shapes. ApplyTheme looks up the selected catalog theme and writes fresh
 * brushes into the window's resources under fixed keys. CreateThemeDialog then copies several of
 * those same keys into each new dialog. The closing, closed, state, size, shown and timer handlers
 * share page state through current and lastHomeHeight. OnWindowClosed releases the timers, fan
 * control and hardware in a fixed order. The nested classes near the end are property bags whose
 * initializers supply the defaults.
 */
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;
using System.Net.Http;
using NortaTia.Core;
using TextBox = System.Windows.Controls.TextBox;
using Button = System.Windows.Controls.Button;

namespace NortaTia;

public partial class MainWindow : Window
{
    #region Theme
    /// <summary>
    /// Makes a fixed-size, borderless dialog that is owned by and centred on the main window. Its
    /// Content is a rounded, shadowed Border with no child yet. The brushes are read once here, so
    /// a later ApplyTheme call does not restyle a dialog that is already open.
    /// </summary>
    private Window CreateThemeDialog(string title, double width, double height)
    {
        // WPF requires WindowStyle None whenever AllowsTransparency is true, and the transparent
        // background lets the Border's rounded corners and shadow show through. Setting the
        // minimum size equal to the size, together with NoResize, keeps the dialog at exactly the
        // requested size. FindResource throws if any key it asks for is missing.
        Window dialog = new() { Title = title, Width = width, Height = height, MinWidth = width, MinHeight = height, ResizeMode = System.Windows.ResizeMode.NoResize, WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner, WindowStyle = System.Windows.WindowStyle.None, AllowsTransparency = true, Background = System.Windows.Media.Brushes.Transparent, Owner = this, FontFamily = FontFamily, Foreground = (System.Windows.Media.Brush)FindResource("TextBrush") };
        // Control templates are theme-key driven, but a new top-level window does not
        // automatically inherit MainWindow's locally defined brushes. Share them so
        // dialog buttons keep the active theme's text/background instead of falling
        // back to framework colors.
        foreach (string key in new[] { "BgBrush", "PanelBrush", "AccentBrush", "TextBrush", "CardEdgeBrush" })
            dialog.Resources[key] = FindResource(key);
        // Dialogs are real top-level windows, so inherit the app's theme templates.
        // Without explicitly sharing these control templates, dialogs would use
        // framework-default button/input glyphs instead of the rounded app controls.
        foreach (Type controlType in new[] { typeof(Button), typeof(TextBox), typeof(TextBlock) })
            if (Resources.Contains(controlType)) dialog.Resources[controlType] = Resources[controlType];
        // The shadow has a blur radius of 22 and a depth of 7 at 50% opacity, and it is drawn on
        // the Border rather than the window.
        dialog.Content = new Border { Background = (System.Windows.Media.Brush)FindResource("BgBrush"), BorderBrush = (System.Windows.Media.Brush)FindResource("AccentBrush"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Effect = new DropShadowEffect { BlurRadius = 22, ShadowDepth = 7, Opacity = .50, Color = Colors.Black } };
        return dialog;
    }
    /// <summary>
    /// Standard HSV-to-RGB conversion with hue in degrees and saturation and value in 0..1. For
    /// example, hue 90, saturation 1 and value 1 give chroma 1; 90/60 % 2 is 1.5, so segment is
    /// 1-|0.5| = 0.5 and match is 0. That lands in the 60–120 branch, giving (0.5, 1, 0), which
    /// becomes (128, 255, 0) because Math.Round rounds 127.5 to even.
    /// </summary>
    private static Color HsvToRgb(double hue, double saturation, double value)
    {
        double chroma = value * saturation, segment = chroma * (1 - Math.Abs(hue / 60d % 2 - 1)), match = value - chroma;
        double red, green, blue;
        if (hue < 60) { red = chroma; green = segment; blue = 0; }
        else if (hue < 120) { red = segment; green = chroma; blue = 0; }
        else if (hue < 180) { red = 0; green = chroma; blue = segment; }
        else if (hue < 240) { red = 0; green = segment; blue = chroma; }
        else if (hue < 300) { red = segment; green = 0; blue = chroma; }
        else { red = chroma; green = 0; blue = segment; }
        // The clamp keeps each channel in 0..255 even when saturation or value lies outside 0..1.
        return Color.FromRgb((byte)Math.Clamp((int)Math.Round((red + match) * 255), 0, 255), (byte)Math.Clamp((int)Math.Round((green + match) * 255), 0, 255), (byte)Math.Clamp((int)Math.Round((blue + match) * 255), 0, 255));
    }
    /// <summary>
    /// Only the three Chameleon theme names have their own second colour. Every other theme mixes
    /// toward white, and ApplyTheme keeps that mix faint.
    /// </summary>
    private static Color ChameleonSecondary(string name) => name switch
    {
        "Chameleon Purple" => Color.FromRgb(36, 230, 224),
        "Chameleon Green" => Color.FromRgb(112, 234, 90),
        "Chameleon Yellow" => Color.FromRgb(255, 145, 46),
        _ => Colors.White
    };
    /// <summary>
    /// Returns a top-left to bottom-right gradient. The start is the base colour pushed toward
    /// primary by strength, position .47 is the pure base colour, and the end is the base colour
    /// pushed toward secondary.
    /// </summary>
    private static Brush ChameleonGradient(string baseHex, Color primary, Color secondary, double strength)
    {
        // Linear interpolation per channel. For example, with amount .14, a base red of 20 and a
        // primary red of 200, the result is 20*.86 + 200*.14 = 45.2, which rounds to 45.
        static Color Mix(Color a, Color b, double amount) => Color.FromRgb(
            (byte)Math.Clamp((int)Math.Round(a.R * (1 - amount) + b.R * amount), 0, 255),
            (byte)Math.Clamp((int)Math.Round(a.G * (1 - amount) + b.G * amount), 0, 255),
            (byte)Math.Clamp((int)Math.Round(a.B * (1 - amount) + b.B * amount), 0, 255));
        // The hex string is turned into a catalog brush only to take its colour.
        var baseColor = NortaTia.Core.ThemeCatalog.Brush(baseHex).Color;
        var stops = new GradientStopCollection { new GradientStop(Mix(baseColor, primary, strength), 0), new GradientStop(baseColor, .47), new GradientStop(Mix(baseColor, secondary, strength), 1) };
        return new LinearGradientBrush(stops, new Point(0, 0), new Point(1, 1));
    }
    #endregion

    /// <summary>Applies the user's selected theme.</summary>
    private void ApplyTheme()
    {
        // First throws if selectedTheme matches no catalog name, so the saved theme name must
        // match a catalog entry exactly. The trailing space in the prefix means only names of the
        // form "Chameleon X" count as chameleon themes.
        var t = NortaTia.Core.ThemeCatalog.All.First(x => x.Name == selectedTheme);
        bool chameleon = selectedTheme.StartsWith("Chameleon ", StringComparison.Ordinal);
        // Chameleon themes blend background and panel at .14 and .16, while other themes use .04
        // and .03, so their white-tinted ends stay close to the base colour.
        var primary = NortaTia.Core.ThemeCatalog.Brush(t.Accent).Color;
        var secondary = ChameleonSecondary(selectedTheme);
        Resources["BgBrush"] = ChameleonGradient(t.Background, primary, secondary, chameleon ? .14 : .04);
        // The shell art uses the same asset for every theme.
        Resources["ShellArtBrush"] = ReferenceImage(ThemeAsset("shared_chameleon_purple_soft"), 1);
        Resources["PanelBrush"] = ChameleonGradient(t.Panel, primary, secondary, chameleon ? .16 : .03);
        // For chameleon themes the accent becomes a horizontal two-colour gradient, so anything
        // reading this key gets a gradient rather than a single colour.
        Resources["AccentBrush"] = chameleon ? new LinearGradientBrush(primary, secondary, new Point(0, 0), new Point(1, 0)) : NortaTia.Core.ThemeCatalog.Brush(t.Accent);
        Resources["TextBrush"] = NortaTia.Core.ThemeCatalog.Brush(t.Text);
        Resources["SidebarBrush"] = GraphicBrush("sidebar", NortaTia.Core.ThemeCatalog.Brush(t.Panel).Color, primary, secondary, chameleon);
        // No background picture shows on the menu or the title bar.
        Resources["SidebarArtBrush"] = Brushes.Transparent;
        Resources["TitleArtBrush"] = Brushes.Transparent;
        // The card edge runs diagonally, unlike the horizontal accent gradient.
        Resources["CardEdgeBrush"] = chameleon ? new LinearGradientBrush(primary, secondary, new Point(0, 0), new Point(1, 1)) : NortaTia.Core.ThemeCatalog.Brush(t.Accent);
        // Runs only after every brush key has been replaced.
        UpdateNavigation();
    }
    /// <summary>
    /// Persists app and lighting settings before stopping the RGB effect and removing the tray
    /// icon. The handler never sets e.Cancel, so closing always continues.
    /// </summary>
    private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        SaveAppSettings();
        SaveLightingSettings();
        StopRgbEffect();
        DisposeTrayIcon();
    }

    private void OnWindowStateChanged(object? sender, System.EventArgs e)
    {
        // Moving to the tray needs both a minimized state and the tray option. Home is rebuilt on
        // every state change, including maximize and restore.
        if (WindowState == WindowState.Minimized && minimizeToTrayEnabled) MinimizeToTray();
        if (current == "Home") ShowPage();
    }

    private void OnWindowSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
        // Only Home is rebuilt, and only after a notable height change.
        if (current == "Home")
        {
            // Only height changes are tracked, and the IsLoaded check skips layout passes before
            // the window is loaded. For example, with lastHomeHeight at 700, a height of 760
            // (difference 60) is ignored, while 790 (difference 90) rebuilds Home and stores 790.
            if (IsLoaded && Math.Abs(ActualHeight - lastHomeHeight) > 85)
            {
                lastHomeHeight = ActualHeight;
                ShowPage();
            }
        }
    }

    private void OnRefreshTimerTick(object? sender, System.EventArgs e)
    {
        // Readings are refreshed first so that a page rebuilt on this tick shows the new values.
        RefreshHardware();
        // Home and Monitoring are rebuilt with fresh readings; any other page picks them
        // up the next time it is opened.
        if (current == "Home" || current == "Monitoring") ShowPage();
        // Cooling only refreshes its RPM labels so its sliders are not rebuilt.
        else if (current == "Cooling") UpdateCoolingRpmLabels();
    }

    private void OnWindowShown(object? sender, System.EventArgs e)
    {
        // Both the startMinimized setting and a --startup argument, in any letter case, are
        // needed. A manual launch therefore opens normally even when start-minimized is on.
        if (startMinimized && Environment.GetCommandLineArgs().Any(b => b.Equals("--startup", StringComparison.OrdinalIgnoreCase)))
        {
            WindowState = WindowState.Minimized;
            if (minimizeToTrayEnabled) MinimizeToTray();
        }
    }

    /// <summary>
    /// Timers stop first so that no tick runs while the hardware is being released. Each PWM
    /// control in touchedPwmControls is restored to its default before hardware is disposed.
    /// wallpaperTimer and hardware may be null here, but refreshTimer and gpuFanControl are used
    /// without a check.
    /// </summary>
    private void OnWindowClosed(object? sender, System.EventArgs e)
    {
        wallpaperTimer?.Stop();
        refreshTimer.Stop();
        armedFanCurves.Remove(GpuControlKey);
        gpuFanControl.Dispose();
        if (hardware is not null)
            foreach (string control in touchedPwmControls)
                hardware.RestoreDefault(control);
        hardware?.Dispose();
        fenrovioComputer?.Close();
    }

    /// <summary>
    /// Maps Polish effect labels to English by exact, case-sensitive match. Any other string,
    /// including a label that is already English, comes back unchanged. The lighting default
    /// "Statyczny", for example, becomes "Static".
    /// </summary>
    internal static string TranslateEffectName(string name) => name switch
    {
        "Wyłączony" => "Off",
        "Statyczny" => "Static",
        "Oddychanie" => "Breathing",
        "Miganie" => "Blinking",
        "Podwójne miganie" => "Double blinking",
        "Błyskawica" => "Lightning",
        "Pierścień kolorów" => "Color ring",
        "Podwójny meteor" => "Double meteor",
        "Pulsowanie koloru (dwa kolory)" => "Color pulse (two colors)",
        "Zmiana kolorów" => "Color shift",
        "Fala kolorów (dwa kolory)" => "Color wave (two colors)",
        "Tęczowa fala" => "Rainbow wave",
        "Visor (dwa kolory)" => "Visor (two colors)",
        "Tęczowe miganie" => "Rainbow blinking",
        "Planetarny" => "Planetary",
        "Energia" => "Energy",
        "Błyskanie (dwa kolory)" => "Flashing (two colors)",
        "Zegar kolorów" => "Color clock",
        "Cykl kolorów" => "Color cycle",
        "Stroboskop" => "Strobe",
        "Gwiaździsta noc" => "Starry night",
        "Kometa" => "Comet",
        "Gwiazda" => "Star",
        "Przypływ" => "Tide",
        "Losowe kolory" => "Random colors",
        "Fala" => "Wave",
        "Wiosna" => "Spring",
        "Stos" => "Stack",
        "Skanowanie" => "Scanning",
        "Woda" => "Water",
        "Tęcza" => "Rainbow",
        "Pulsowanie kolorów" => "Color pulse",
        "Fala kolorów" => "Color wave",
        "Sekwencja" => "Sequence",
        "Pulsowanie dwóch kolorów" => "Two-color pulse",
        "Pulsowanie" => "Pulsing",
        "Przejście kolorów" => "Color transition",
        "Fala widma" => "Spectrum wave",
        "Tęczowy przepływ" => "Rainbow flow",
        "Tęczowe pulsowanie" => "Rainbow pulse",
        "Świeca" => "Candle",
        "Naprzemienny" => "Alternating",
        "Ruch naprzemienny" => "Alternating motion",
        "Tęczowe przejście" => "Rainbow transition",
        "Mieszanie" => "Mixing",
        "Jednolity kolor każdej diody" => "Individual LED colors",
        "Indywidualne LED" => "Individual LEDs",
        _ => name,
    };

    /// <summary>Convert an HSV hue to a fully saturated colour.</summary>
    internal static Color RainbowColor(double hue, double value) =>
        HsvToRgb(((hue % 360) + 360) % 360, 1, Math.Clamp(value, 0, 1));

    /// <summary>Blend two colours by the given fraction.</summary>
    internal static Color BlendColors(Color a, Color b, double f)
    {
        // Clamping f keeps each weighted sum between the two channel values, so the byte casts
        // cannot overflow. For example, black and white at f .5 give 127.5 per channel, which
        // rounds to 128.
        f = Math.Clamp(f, 0, 1);
        return Color.FromRgb((byte)Math.Round(a.R * (1 - f) + b.R * f),
                             (byte)Math.Round(a.G * (1 - f) + b.G * f),
                             (byte)Math.Round(a.B * (1 - f) + b.B * f));
    }

    private string FormatMetric(NortaTia.Core.Metric m) =>
        FormatMetricValue(m);

    /// <summary>
    /// Ranks how strongly a sensor looks like a GPU hotspot reading, with 0 meaning no match. Exact
    /// names score above partial matches, and name matches score above identifier matches. For
    /// example, "GPU Hot Spot" scores 100 and "Hot Spot Temp" scores 94.
    /// </summary>
    internal static int HotspotSensorScore(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        string name = sensor.Name.Trim().ToLowerInvariant();
        string id = sensor.Identifier.ToString().ToLowerInvariant();
        // Memory and VRAM sensors are rejected before any hotspot test, so a "memory hotspot"
        // sensor scores 0.
        if (name.Contains("memory") || name.Contains("vram") || id.Contains("memory")) return 0;
        if (name is "gpu hot spot" or "gpu hotspot") return 100;
        if (name is "hot spot" or "hotspot") return 98;
        if (name.Contains("gpu") && name.Contains("hot spot")) return 96;
        if (name.Contains("gpu") && name.Contains("hotspot")) return 95;
        if (name.Contains("hot spot") || name.Contains("hotspot")) return 94;
        if (name.Contains("junction temperature") || name == "junction") return 85;
        // The identifier is checked only when no name rule matched, and it accepts three spellings
        // of hotspot.
        if (id.Contains("hotspot") || id.Contains("hot_spot") || id.Contains("hot-spot")) return 80;
        return 0;
    }
    #region Application Settings
    /// <summary>
    /// The default theme is one of the three Chameleon names, and Transparency starts at 100.
    /// </summary>
    private sealed class AppSettingsData
    {
        public string Theme { get; set; } = "Chameleon Purple";
        public string Language { get; set; } = "PL";
        public int Transparency { get; set; } = 100;
        public bool Fahrenheit { get; set; }
        public bool StartWithWindows { get; set; }
        public bool StartMinimized { get; set; }
        public bool MinimizeToTray { get; set; }
    }
    #endregion
    #region Cooling Profiles
    private sealed class CoolingProfileData
    {
        public string Name { get; set; } = "";
        public List<CoolingChannelData> Channels { get; set; } = [];
    }
    /// <summary>
    /// The default curve has seven percentages, the same count as the seven points in
    /// fanCurveTemperatures, and each channel starts in "Auto (BIOS)" mode.
    /// </summary>
    private sealed class CoolingChannelData
    {
        public string Id { get; set; } = "";
        public string Mode { get; set; } = "Auto (BIOS)";
        public int Percent { get; set; } = 65;
        public int[] Curve { get; set; } = [20, 30, 40, 55, 70, 85, 100];
        public string Source { get; set; } = "CPU";
    }
    #endregion
    #region Lighting Settings
    /// <summary>
    /// Effect holds the Polish label, which TranslateEffectName turns into English. Brightness and
    /// Speed are doubles that start at 80 and 50.
    /// </summary>
    private sealed class LightingSettingsData
    {
        public string ControllerId { get; set; } = "";
        public string Channel { get; set; } = "";
        public string Color1 { get; set; } = "#FF0000";
        public string Color2 { get; set; } = "#FF6500";
        public string Effect { get; set; } = "Statyczny";
        public double Brightness { get; set; } = 80;
        public double Speed { get; set; } = 50;
    }
    #endregion
    #region Desktop Wallpaper
    /// <summary>
    /// The category keys and both label arrays hold ten entries each in the same order, so one
    /// index selects a key and its labels. "custom" is last and is not among the server folders.
    /// </summary>
    private static readonly string[] WallpaperCategories = ["abstract", "animals", "cities", "geometric", "landscapes", "other", "space", "tech", "vehicles", "custom"];
    private static readonly string[] WallpaperCategoryLabelsPl = ["Abstrakcja", "Zwierzęta", "Miasta", "Geometria", "Krajobrazy", "Inne", "Kosmos", "Technologia", "Pojazdy", "Własne"];
    private static readonly string[] WallpaperCategoryLabelsEn = ["Abstract", "Animals", "Cities", "Geometric", "Landscapes", "Other", "Space", "Tech", "Vehicles", "Custom"];
    /// <summary>
    /// The interval choices are stored as Polish strings, and the schedule's default "1 godzina" is
    /// one of them.
    /// </summary>
    private static readonly string[] WallpaperIntervals = ["1 sekunda", "10 sekund", "30 sekund", "60 sekund", "10 minut", "30 minut", "1 godzina", "3 godziny", "6 godzin", "12 godzin", "1 dzień", "1 tydzień"];
    /// <summary>The wallpaper folders a manifest entry may name.</summary>
    private static readonly HashSet<string> ServerWallpaperFolders = new(["abstract", "animals", "cities", "geometric", "landscapes", "other", "space", "tech", "vehicles"], StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The trailing slash matters because a Uri built from this base and a relative path keeps
    /// "wallpapers/" rather than replacing that last segment.
    /// </summary>
    private static readonly Uri WallpaperServerBase = new("https://wallpapers-host.example/updates/wallpapers/");
    /// <summary>Built-in desktop icons with their shell CLSIDs.</summary>
    private static readonly (string Polish, string English, string Clsid)[] DesktopIcons =
    [
        ("Ten komputer", "This PC", "{20D04FE0-3AEA-1069-A2D8-08002B30309D}"),
        ("Kosz", "Recycle Bin", "{645FF040-5081-101B-9F08-00AA002F954E}"),
        ("Sieć", "Network", "{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}"),
        ("Pliki użytkownika", "User files", "{59031a47-3f72-44a7-89c5-5595fe6b30ee}"),
        ("Panel sterowania", "Control Panel", "{5399E694-6CE5-4D6C-8FCE-1D8870FDCBA0}")
    ];
    // Temperature points of the fan curve.
    private static readonly int[] fanCurveTemperatures = [30, 40, 50, 60, 70, 80, 90];
    /// <summary>
    /// Scheduling defaults are disabled, a one-hour interval, weekday 1, hour 9, the Fill fit,
    /// Index -1 and an empty file list. NextChange starts at DateTime's default value.
    /// </summary>
    private sealed class WallpaperScheduleSettings
    {
        public bool Enabled { get; set; }
        public string Interval { get; set; } = "1 godzina";
        public int Weekday { get; set; } = 1;
        public int Hour { get; set; } = 9;
        public bool Random { get; set; }
        public string Fit { get; set; } = "Fill";
        public int Index { get; set; } = -1;
        public System.DateTime NextChange { get; set; }
        public List<string> Files { get; set; } = [];
    }
    private sealed class WallpaperManifest
    {
        public int Version { get; set; }
        public List<WallpaperManifestEntry> Files { get; set; } = [];
    }
    /// <summary>
    /// Sha256 and Size are nullable, so a manifest entry may leave either of them out.
    /// </summary>
    private sealed class WallpaperManifestEntry
    {
        public string Path { get; set; } = "";
        public string? Sha256 { get; set; }
        public long? Size { get; set; }
    }
    #endregion
}
