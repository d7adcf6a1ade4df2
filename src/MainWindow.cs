/*
 * Holds the state and startup plumbing of the app's main window: it builds the window's layout in
 * code, keeps per-device and per-monitor settings in case-insensitive dictionaries, and checks how
 * the app is set to launch at logon. InitializeComponent creates a navigation area, a header with
 * page icon, title and a report button, and a scrolling content panel; it must run before anything
 * touches those controls. Startup registration is read from a Windows Task Scheduler task reached
 * through the COM Schedule.Service object, and RemoveLegacyRunEntry clears the older per-user Run
 * registry value. Native shell32 and user32 imports cover icon lookup, icon release and shell
 * change notification.
 */
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Forms;
using Button = System.Windows.Controls.Button;
using System.Windows.Markup;
using NortaTia.Core;
namespace NortaTia;

public partial class MainWindow : Window
{

/// <summary>
/// The app's name: the window title, the tray text and the dialogs' caption, and the value name
/// of the old HKCU Run key entry.
/// </summary>
private const string AppName = "NortaTia RGB";
private bool updatingStartupCheckbox;
/// <summary>
/// Name of the scheduled task that IsRegisteredForStartup looks up in the root task folder; it must
/// match the registered task exactly for the lookup to succeed.
/// </summary>
private const string StartupTaskName = "NortaTia RGB (Elevated Startup)";
/// <summary>
/// Like the other keyed collections here, this uses OrdinalIgnoreCase, so ids differing only in
/// letter case share one entry.
/// </summary>
private Dictionary<string, CoolingProfileData> coolingProfileStore =
    new(StringComparer.OrdinalIgnoreCase);
private const string DesktopIconRegistry =
    "Software\\Classes\\CLSID";
private readonly Dictionary<string, string> iconPrevious =
    new(StringComparer.OrdinalIgnoreCase);
private readonly Dictionary<string, string> soundPrevious =
    new(StringComparer.OrdinalIgnoreCase);
private string? selectedIconFolder;
private readonly Dictionary<string, LightingSettingsData> lightingSettings =
    new(StringComparer.OrdinalIgnoreCase);
private string? lastLightingControllerId;
private NotifyIcon? trayIcon;
private bool restoringFromTray;
private WallpaperScheduleSettings? wallpaperSchedule;
private readonly Dictionary<string, WallpaperScheduleSettings> monitorSchedules =
    new(StringComparer.OrdinalIgnoreCase);
private readonly Dictionary<string, string> monitorSelections =
    new(StringComparer.OrdinalIgnoreCase);
private readonly Dictionary<string, string> originalMonitorWallpapers =
    new(StringComparer.OrdinalIgnoreCase);
private string? settingsMonitorId;
private DispatcherTimer? wallpaperTimer;
private string wallpaperCategory = "All";
private readonly Random wallpaperRandom = new();
private bool wallpaperDownloading;
private double wallpaperDownloadPercent;
private string wallpaperDownloadStatus = "";
private bool wallpaperDownloadFinished;
private readonly FenrovioMultiVendorGpuFan gpuFanControl = new();
private const string GpuControlKey =
    "gpu.nvml.0";
private FenrovioHardwareProvider? hardware;
/// <summary>
/// A DispatcherTimer is created stopped, so this ticks every two seconds only after it is started
/// elsewhere; ticks run on the UI thread.
/// </summary>
private readonly DispatcherTimer refreshTimer =
    new() { Interval = TimeSpan.FromSeconds(2) };
private string? hardwareError;
private bool refreshing;
private readonly string[] pages = {
    "Home", "Monitoring", "Lighting", "Cooling",
    "Personalization", "Settings"
};
private readonly string[] headerPaths = {
    "M 3,3 H 11 V 9 H 3 Z M 13,3 H 21 V 21 H 13 Z M 3,13 H 11 V 21 H 3 Z",
    "M 3,20 H 21 V 3 H 1 V 20 A 1,1 0 0,1 3,19 M 6,17 A 2,2 0 0,0 8,15 A 2,2 0 0,0 6,13 A 2,2 0 0,0 4,15 A 2,2 0 0,0 6,17 M 24,13 A 2,2 0 0,0 22,15 A 2,2 0 0,0 24,17 A 2,2 0 0,0 26,15 A 2,2 0 0,0 24,13 M 17,10 A 2,2 0 0,0 15,8 A 2,2 0 0,0 13,10 A 2,2 0 0,0 15,12 A 2,2 0 0,0 17,10 M 7,9 H 21 M 1,4 H 7 V 2 H 9 V 8 H 7 V 6 H 1 M 15,3 H 23 V 5 H 17 V 13 H 15",
    "M 12,2 A 10,10 0 0,0 12,22 A 10,10 0 0,0 12,2 M 19.03,7.39 L 13.06,10.82 C 12.57,10.38 11.81,10 11,10 C 9.9,10 9,10.9 9,12 C 9,13.11 9.9,14 11,14 A 2,2 0 0,0 13,12 C 13,11.99 13,11.99 13,11.98 L 18.96,8.55 Z",
    "M 12,5 A 2,2 0 0,0 10,7 A 2,2 0 0,0 12,9 A 2,2 0 0,0 14,7 A 2,2 0 0,0 12,5 M 12,10 A 3,3 0 0,1 9,7 A 3,3 0 1,1 12,10 M 10.5,13H 5V21H 19V13H 16.5L 18,9H 20 C 20.55,9 21,8.55 21,8V6C 21,5.45 20.55,5 20,5H 17L 15.95,3.6 C 15.61,3.14 15.08,3 14.5,3H 9.5 C 8.92,3 8.39,3.14 8.05,3.6L 7,5H 4C 3.45,5 3,5.45 3,6V8C 3,8.55 3.45,9 4,9H 6L 7.5,13H 5" };
private readonly string[] labels = { "Home", "Monitoring", "Lighting", "Cooling", "Personalization", "Settings" };
private string current = "Home";
private DispatcherTimer? rgbEffectTimer;
private string selectedTheme = "DARK";
private bool startWithWindows;
private bool startMinimized;
private bool minimizeToTrayEnabled;
private int transparencyPercent = 100;
private string language = "ENG";
private bool useFahrenheit;
private string selectedFan = "Auto";
private readonly Dictionary<string, string> fanModes =
    new(StringComparer.OrdinalIgnoreCase);
private readonly Dictionary<string, int> fanPercents =
    new(StringComparer.OrdinalIgnoreCase);
private string? selectedFanId;
private readonly Dictionary<string, int[]> fanCurves =
    new(StringComparer.OrdinalIgnoreCase);
private readonly Dictionary<string, string> fanTemperatureSources =
    new(StringComparer.OrdinalIgnoreCase);
private readonly HashSet<string> armedFanCurves =
    new(StringComparer.OrdinalIgnoreCase);
private readonly HashSet<string> touchedPwmControls =
    new(StringComparer.OrdinalIgnoreCase);
private readonly Dictionary<string, int> lastCurveOutputs =
    new(StringComparer.OrdinalIgnoreCase);
private readonly List<string>
    rgbProfiles = new();
private readonly List<string> coolingProfiles = new();
private readonly List<string> combinedProfiles = new();
private bool hardwareInitialized;
private readonly HashSet<string> observedFanIds =
    new(StringComparer.OrdinalIgnoreCase);
private readonly Dictionary<string, double> monitoringMaxima =
    new(StringComparer.OrdinalIgnoreCase);
private double lastHomeHeight;
/// <summary>
/// The hardware captions start empty rather than null, so they can be shown before any hardware has
/// been read.
/// </summary>
private string hardwareCaptionCpu =""; private string hardwareCaptionGpu=""; private string hardwareCaptionBoard=""; private string hardwareCaptionDisk="";
private double? installedRamGb;
private string ramGeneration = "Detecting";
private bool memoryInventoryRead;
private readonly Dictionary<string,
    System.Windows.Controls.TextBlock>
    coolingRpmLabels =
    new(StringComparer.OrdinalIgnoreCase);
private readonly WindowsWallpaperService
    wallpaperService = new();
private string selectedWallpaper = "";
private string wallpaperFit = "Fill";
private string personalizationSection = "Themes";
private string selectedWallpaperMonitorId = "";
/// <summary>
/// These controls are set to null! only to satisfy nullable checks; they stay null until
/// InitializeComponent assigns them.
/// </summary>
internal Grid NavStack = null!;
internal Viewbox PageIcon = null!;
internal System.Windows.Shapes.Path PageIconPath = null!;
internal System.Windows.Controls.TextBlock PageTitle = null!;
internal Button ReportProblemButton = null!;
internal System.Windows.Controls.TextBlock ReportProblemLabel = null!;
internal ScrollViewer PageScroll = null!;
internal StackPanel PageContent = null!;
/// <summary>
/// The root grid has an auto-width navigation column and a star column for the body. The body's
/// first row auto-sizes to the header, and the second row takes the remaining height for the
/// scroller that holds PageContent.
/// </summary>
private void InitializeComponent()
{
    NavStack = new Grid();
    PageIconPath = new System.Windows.Shapes.Path { Stretch = Stretch.Uniform };
    PageIcon = new Viewbox { Child = PageIconPath };
    PageTitle = new System.Windows.Controls.TextBlock();
    ReportProblemLabel = new System.Windows.Controls.TextBlock();
    ReportProblemButton = new Button { Content = ReportProblemLabel };
    ReportProblemButton.Click += OpenDiagnosticReport_Click;
    PageContent = new StackPanel();
    PageScroll = new ScrollViewer { Content = PageContent };
    var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
    header.Children.Add(PageIcon);
    header.Children.Add(PageTitle);
    header.Children.Add(ReportProblemButton);
    var body = new Grid();
    body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    body.RowDefinitions.Add(new RowDefinition());
    Grid.SetRow(header, 0);
    Grid.SetRow(PageScroll, 1);
    body.Children.Add(header);
    body.Children.Add(PageScroll);
    var root = new Grid();
    root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    root.ColumnDefinitions.Add(new ColumnDefinition());
    Grid.SetColumn(NavStack, 0);
    Grid.SetColumn(body, 1);
    root.Children.Add(NavStack);
    root.Children.Add(body);
    Content = root;
    Title = AppName;
}
/// <summary>
/// Resolves to %LOCALAPPDATA%\NortaTia\app-settings.json for the current user, and is recomputed on
/// each access.
/// </summary>
private static string AppSettingsFile => System.IO.Path.Combine(
    Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData),
    "NortaTia", "app-settings.json");
/// <summary>
/// Fills a ShellFileInfo structure for a path; the size argument tells the shell how large that
/// structure is.
/// </summary>
[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
private static extern IntPtr SHGetFileInfo(string path,uint attributes,out ShellFileInfo info,uint size,uint flags);
/// <summary>
/// Frees an HICON handle, such as those returned by ExtractIconEx, which the caller owns.
/// </summary>
[DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr handle);
/// <summary>
/// Returns how many icons were extracted, putting large and small icon handles in the out
/// parameters; each handle must later go to DestroyIcon.
/// </summary>
[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
private static extern uint ExtractIconEx(string file,int index,out IntPtr large,out IntPtr small,uint count);
/// <summary>
/// Tells the shell that something has changed so Explorer can refresh what it shows.
/// </summary>
[DllImport("shell32.dll")] private static extern void SHChangeNotify(uint eventId,uint flags,IntPtr item1,IntPtr item2);
/// <summary>Opens Windows Task Scheduler
/// using its COM service.</summary>
private static dynamic OpenStartupTaskFolder()
{
    // GetTypeFromProgID returns null when the ProgID is not registered, which is turned into an
    // explicit error here.
    Type scheduler = Type.GetTypeFromProgID(
        "Schedule.Service") ??
        throw new InvalidOperationException(
            "Windows Task Scheduler is unavailable.");
    dynamic service = Activator.CreateInstance(
        scheduler)!;
    // Connect with no arguments attaches to the local machine's scheduler as the current user;
    // GetFolder fails if this call is skipped.
    service.Connect();
    // The root folder "\" is where StartupTaskName is expected to live.
    return service.GetFolder("\\");
}
private static bool IsRegisteredForStartup()
{
    try
    {
        dynamic folder = OpenStartupTaskFolder();
        // GetTask throws when the task does not exist, so a missing task takes the catch path.
        return (bool)folder.GetTask(
            StartupTaskName).Enabled;
    }
    catch
    {
        // Any failure, including no scheduler, no task or denied access, is reported as not
        // registered rather than as an error.
        return false;
    }
}
/// <summary>
/// Startup is now handled through the scheduled task, so the Run entry under AppName is
/// removed to keep Windows from launching the app twice.
/// </summary>
private static void RemoveLegacyRunEntry()
{
    using RegistryKey run =
        Microsoft.Win32.Registry.CurrentUser
            .CreateSubKey(
                "Software\\Microsoft\\Windows\\CurrentVersion\\Run")
        ?? throw new InvalidOperationException(
            "Cannot access Windows startup registry key.");
    // Passing false means a missing value is ignored instead of throwing, so repeated calls are
    // harmless.
    run.DeleteValue(AppName, false);
}
}
