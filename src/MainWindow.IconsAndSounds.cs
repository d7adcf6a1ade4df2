/*
 * Builds the icons-and-sounds page from the current user's registry, and reads and writes the
 * settings behind it. BuildIconsPage lays out two card columns made by MakeColumn. The left column
 * gets a row for each DesktopIcons entry, with a preview from LoadDesktopIcon, LoadShellIcon and
 * IconSource, and a folder-icon section. The right column gets a row for each sound event under
 * AppEvents\Schemes\Apps that has a .Current subkey. Sound edits go through SaveSound, which
 * records each key's first value in soundPrevious; RestoreRegistryIcon reads iconPrevious, and
 * SetFolderIcon and RestoreFolderIcon manage a folder's desktop.ini and its backup.
 */
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using LibreHardwareMonitor.Hardware;
using MessageBox = System.Windows.MessageBox;

namespace NortaTia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each call builds the whole page: a title, then a grid of two equal star columns with a 14px
    /// gap between them. Each row's lambdas capture that row's own registry path, so its buttons
    /// act only on that key.
    /// </summary>
    private void BuildIconsPage()
    {
        // The outer scroller is switched off so that each column's own ScrollViewer scrolls
        // instead. That only works because both columns get the fixed height computed below.
        PageScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        PageScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        var page = new StackPanel { Margin = new Thickness(0, 5, 16, 0) };
        page.Children.Add(Txt(Tr("Ikony i dźwięki", "Icons and sounds"), 22, true));
        var twoColumns = new Grid();
        twoColumns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        twoColumns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        twoColumns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var icons = MakeColumn(Tr("Ikony", "Icons"), showScrollbar: false, bottomPadding: 4);
        var sounds = MakeColumn(Tr("Dźwięki systemowe", "System sounds"), Tr("Wycisz wszystkie", "Mute all"), PersonalizationPage.MuteAllSounds);
        var viewportHeight = PageScroll.ActualHeight;
        // A viewport taller than 300 gives its height less 145, but never under 420. For example,
        // 700 gives 555, and 500 gives 420 because 355 is raised to the floor. A height of 300 or
        // less, including 0 before layout has run, falls back to 620.
        var columnHeight = viewportHeight > 300 ? Math.Max(420, viewportHeight - 145) : 620;
        icons.Column.Height = columnHeight;
        sounds.Column.Height = columnHeight;
        Grid.SetColumn(icons.Column, 0);
        Grid.SetColumn(sounds.Column, 2);
        twoColumns.Children.Add(icons.Column);
        twoColumns.Children.Add(sounds.Column);
        page.Children.Add(twoColumns);
        Add(page);
        foreach (var (name, english, clsid) in DesktopIcons)
        {
            // This is the per-user DefaultIcon key under Software\Classes, the same key
            // LoadDesktopIcon reads before the classes root.
            var iconPath = @"Software\Classes\CLSID\" + clsid + @"\DefaultIcon";
            // LoadDesktopIcon can return null, and then MakeEntry puts an 8px spacer where the
            // image would be.
            var row = MakeEntry(Tr(name, english), Tr("Ikona pulpitu", "Desktop icon"), LoadDesktopIcon(clsid));
            row.Actions.Children.Add(SmallButton(Tr("Zmień", "Change"), () => ChangeIcon(iconPath)));
            row.Actions.Children.Add(SmallButton(Tr("Przywróć", "Restore"), () => IconEntry(iconPath).RestoreIcon()));
            icons.Panel.Children.Add(row.Row);
        }
        var folderLabel = Txt(Tr("Ikona wybranego folderu", "Selected folder icon"), 17, true);
        folderLabel.Margin = new Thickness(0, 12, 0, 6);
        icons.Panel.Children.Add(folderLabel);
        var folderPreviewPanel = new StackPanel { Orientation = Orientation.Vertical, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0) };
        folderPreview = new Image { Width = 64, Height = 64, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center };
        folderName = new TextBlock { Text = "", FontSize = 13, Foreground = (Brush)FindResource("TextBrush"), TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0), MaxWidth = 350, TextTrimming = TextTrimming.CharacterEllipsis };
        folderPreviewPanel.Children.Add(folderPreview);
        folderPreviewPanel.Children.Add(folderName);
        folderEmptyLabel = new TextBlock { Text = Tr("Puste", "Empty"), FontSize = 14, Foreground = (Brush)FindResource("TextBrush"), Opacity = 0.18, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        // The slot stacks three children in one grid cell: the frame at the back, the "Empty"
        // label, then the preview panel on top. The frame and label are not hit-test visible, so
        // they never take clicks.
        var folderPreviewSlot = new Grid { Width = 180, Height = 112, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 17) };
        var folderFrame = new Border { Width = 180, Height = 112, CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Color.FromArgb(48, 145, 166, 204)), Background = new SolidColorBrush(Color.FromArgb(12, 15, 23, 38)), IsHitTestVisible = false };
        folderPreviewSlot.Children.Add(folderFrame);
        folderPreviewSlot.Children.Add(folderEmptyLabel);
        folderPreviewSlot.Children.Add(folderPreviewPanel);
        icons.Panel.Children.Add(folderPreviewSlot);
        // Called once folderPreview, folderName and folderEmptyLabel have been assigned and placed
        // in the slot.
        UpdateFolderPreview();
        var folderActions = new WrapPanel { Margin = new Thickness(0, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
        folderActions.Children.Add(FolderActionButton(Tr("Wybierz folder", "Choose folder"), ChooseSpecificFolder));
        folderActions.Children.Add(FolderActionButton(Tr("Zmień ikonę", "Change icon"), SetFolderIconFromDialog));
        folderActions.Children.Add(FolderActionButton(Tr("Przywróć", "Restore"), ClearFolderIcon));
        icons.Panel.Children.Add(folderActions);

        // Each application key, and each event key inside it, is listed sorted case-insensitively
        // in the current culture. An application key that fails to open is skipped.
        using var events = Registry.CurrentUser.OpenSubKey(@"AppEvents\Schemes\Apps");
        var count = 0;
        if (events is not null)
        {
            foreach (var app in events.GetSubKeyNames().OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase))
            {
                using var appKey = events.OpenSubKey(app);
                if (appKey is null) continue;
                foreach (var ev in appKey.GetSubKeyNames().OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase))
                {
                    var keyPath = $@"AppEvents\Schemes\Apps\{app}\{ev}\.Current";
                    using var currentKey = Registry.CurrentUser.OpenSubKey(keyPath);
                    // Only events with a .Current subkey get a row and add to count.
                    if (currentKey is null) continue;
                    count++;
                    // Events of .Default show only the event name; other events show "app —
                    // event". A label from ReadEventLabel replaces the event name in either form,
                    // so app Explorer with event Navigating and no label gives "Explorer —
                    // Navigating".
                    var rawTitle = app == ".Default" ? ev : $"{app} — {ev}";
                    var friendly = ReadEventLabel(ev);
                    var title = friendly is null ? rawTitle : app == ".Default" ? friendly : $"{app} — {friendly}";
                    // Only the file name of the expanded value is shown. A missing value becomes
                    // an empty string, which shows the no-sound text.
                    var soundFile = System.IO.Path.GetFileName(Environment.ExpandEnvironmentVariables(ReadDefault(keyPath) ?? ""));
                    var row = MakeEntry(title, string.IsNullOrEmpty(soundFile) ? Tr("Brak dźwięku", "No sound") : soundFile);
                    row.Actions.Children.Add(SmallButton("▶", () => PreviewSound(keyPath)));
                    row.Actions.Children.Add(SmallButton(Tr("Zmień", "Change"), () => ChangeSound(keyPath)));
                    row.Actions.Children.Add(SmallButton(Tr("Wycisz", "Mute"), () => SoundEntry(keyPath).ClearSound()));
                    row.Actions.Children.Add(SmallButton(Tr("Przywróć", "Restore"), () => SoundEntry(keyPath).RestoreSound()));
                    sounds.Panel.Children.Add(row.Row);
                }
            }
        }
        // This message is the column's only content when the Apps key is missing or no event has a
        // .Current key.
        if (count == 0) sounds.Panel.Children.Add(Txt(Tr("Brak zdarzeń dźwiękowych w profilu użytkownika.", "No sound events found in the user profile."), 13, false));
    }

    /// <summary>
    /// Builds a card with an auto-height header row and a star-height row that holds a ScrollViewer
    /// around the returned Panel. The caller fills Panel and places Column. A header button is
    /// added only when both headerAction and onHeaderAction are given. With showScrollbar false,
    /// the bar shows only when the content overflows. CanContentScroll false makes the viewer
    /// scroll by pixels, not by child.
    /// </summary>
    private (Border Column, StackPanel Panel) MakeColumn(string title, string? headerAction = null, Action? onHeaderAction = null, bool showScrollbar = true, int bottomPadding = 16)
    {
        var grid = new Grid { Margin = new Thickness(18, 7, 18, bottomPadding) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var header = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var heading = Txt(title, 19, true);
        heading.Margin = new Thickness(0, 0, 8, 0);
        heading.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(heading);
        if (headerAction is not null && onHeaderAction is not null)
        {
            var button = SmallButton(headerAction, onHeaderAction);
            button.FontSize = 12;
            button.Padding = new Thickness(12, 7, 12, 7);
            Grid.SetColumn(button, 1);
            header.Children.Add(button);
        }
        grid.Children.Add(header);
        var panel = new StackPanel();
        var scroller = new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = showScrollbar ? ScrollBarVisibility.Visible : ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            CanContentScroll = false,
        };
        Grid.SetRow(scroller, 1);
        grid.Children.Add(scroller);
        return (new Border { Style = (Style)FindResource("Card"), Child = grid, Margin = new Thickness(0), VerticalAlignment = VerticalAlignment.Stretch }, panel);
    }

    /// <summary>
    /// Returns a row border and its empty Actions panel, to which the caller adds buttons. Column 0
    /// holds a 30px preview or, when preview is null, an 8px spacer. Column 1 holds the wrapping
    /// title and a subtitle trimmed at 250px. Column 2 holds the actions. A faint 1px separator
    /// closes each row.
    /// </summary>
    private (Border Row, StackPanel Actions) MakeEntry(string title, string subtitle, ImageSource? preview = null)
    {
        var grid = new Grid { Margin = new Thickness(0), MinHeight = 54 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (preview is not null)
            grid.Children.Add(new Image { Source = preview, Width = 30, Height = 30, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center });
        else
            grid.Children.Add(new Border { Width = 8 });
        var text = new StackPanel { Margin = new Thickness(0, 2, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TextBrush"), TextWrapping = TextWrapping.Wrap });
        text.Children.Add(new TextBlock { Text = subtitle, FontSize = 11, Foreground = (Brush)FindResource("TextBrush"), Opacity = .65, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 250 });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);
        var rowPanel = new StackPanel();
        rowPanel.Children.Add(grid);
        rowPanel.Children.Add(new Border { Height = 1, Background = (Brush)FindResource("CardEdgeBrush"), Opacity = .42, Margin = new Thickness(0, 0, 0, 2) });
        return (new Border { Background = Brushes.Transparent, Padding = new Thickness(2, 4, 2, 4), Child = rowPanel }, actions);
    }

    /// <summary>
    /// The label is taken from the user's EventLabels key first, then from HKEY_CLASSES_ROOT. A
    /// blank value, or one starting with '@' (an indirect resource reference), gives null, and the
    /// caller then shows the raw event name.
    /// </summary>
    private static string? ReadEventLabel(string eventName)
    {
        using var user = Registry.CurrentUser.OpenSubKey($@"AppEvents\EventLabels\{eventName}");
        using var machine = Registry.ClassesRoot.OpenSubKey($@"AppEvents\EventLabels\{eventName}");
        var label = user?.GetValue("") as string ?? machine?.GetValue("") as string;
        return string.IsNullOrWhiteSpace(label) || label.StartsWith('@') ? null : label;
    }

    /// <summary>
    /// Walks the same app and event keys as the page and writes an empty sound into every existing
    /// .Current key through SaveSound, so each key's earlier value is recorded before it is
    /// cleared. Events with no .Current key are left alone, and a missing Apps key does nothing.
    /// </summary>
    private void MuteAllWindowsSounds()
    {
        using var events = Registry.CurrentUser.OpenSubKey(@"AppEvents\Schemes\Apps");
        if (events is null) return;
        foreach (var appName in events.GetSubKeyNames())
        {
            using var appKey = events.OpenSubKey(appName);
            if (appKey is null) continue;
            foreach (var eventName in appKey.GetSubKeyNames())
            {
                var path = $@"AppEvents\Schemes\Apps\{appName}\{eventName}\.Current";
                using var currentKey = Registry.CurrentUser.OpenSubKey(path);
                if (currentKey is not null) SaveSound(path, "");
            }
        }
    }

    /// <summary>
    /// Reads a DefaultIcon value of the form "path,index", per-user key first, then the classes
    /// root. If no file or icon is found there, it falls back to the shell's icon for the CLSID.
    /// Any exception gives null.
    /// </summary>
    private static ImageSource? LoadDesktopIcon(string clsid)
    {
        try
        {
            var path = @"CLSID\" + clsid + @"\DefaultIcon";
            using var user = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + path);
            using var machine = Registry.ClassesRoot.OpenSubKey(path);
            var value = (user?.GetValue("") as string ?? machine?.GetValue("") as string)?.Trim();
            if (!string.IsNullOrEmpty(value)) {
                var index = 0;
                var comma = value.LastIndexOf(',');
                // A comma at position 0 is not treated as a separator. For example,
                // "C:\x\icons.dll,3" gives index 3 and path "C:\x\icons.dll". A tail that is not
                // an integer keeps the whole value as the path, with index 0.
                if (comma > 0 && int.TryParse(value[(comma + 1)..], out var configured)) {
                    index = configured;
                    value = value[..comma];
                }
                // Surrounding quotes are stripped and variables such as %SystemRoot% are expanded,
                // so File.Exists checks a real path.
                value = Environment.ExpandEnvironmentVariables(value.Trim('"'));
                if (File.Exists(value) && ExtractIconEx(value, index, out var large, out var small, 1) > 0) {
                    // The small icon is preferred. IconSource destroys the handle it is given, so
                    // only the unused large handle is destroyed here.
                    if (small != IntPtr.Zero) { if (large != IntPtr.Zero) DestroyIcon(large); return IconSource(small); }
                    return IconSource(large);
                }
            }
            // The braces are trimmed and then put back, so both "{X}" and "X" give "shell:::{X}".
            return LoadShellIcon("shell:::{" + clsid.Trim('{', '}') + "}");
        }
        catch { return null; }
    }

    private static ImageSource? LoadShellIcon(string path)
    {
        try {
            // 0x100 is SHGFI_ICON, which asks for an icon handle in info.hIcon. IconSource then
            // converts that handle and frees it.
            SHGetFileInfo(path, 0, out var info, (uint)System.Runtime.InteropServices.Marshal.SizeOf<ShellFileInfo>(), 0x00000100);
            return IconSource(info.hIcon);
        } catch { return null; }
    }

    /// <summary>
    /// Turns a native icon handle into a frozen 32x32 BitmapSource. The finally block destroys
    /// every non-zero handle, even if conversion throws, so callers must not use or free the handle
    /// afterwards. A zero handle returns null without any call.
    /// </summary>
    private static ImageSource? IconSource(IntPtr handle)
    {
        if (handle == IntPtr.Zero) return null;
        try
        {
            var bitmap = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(handle, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(32, 32));
            // Freezing makes the bitmap read-only, so WPF needs no change tracking and other
            // threads can use it.
            bitmap.Freeze();
            return bitmap;
        }
        finally { DestroyIcon(handle); }
    }

    /// <summary>
    /// These are larger, accent-bordered buttons for the three folder actions; the right and bottom
    /// margins space them when the WrapPanel wraps.
    /// </summary>
    private Button FolderActionButton(string label, Action action)
    {
        var button = Btn(label, action);
        button.MinWidth = 120;
        button.MinHeight = 43;
        button.FontSize = 13;
        button.FontWeight = FontWeights.SemiBold;
        button.Padding = new Thickness(13, 9, 13, 9);
        button.Margin = new Thickness(0, 0, 9, 8);
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.BorderBrush = (Brush)FindResource("AccentBrush");
        button.BorderThickness = new Thickness(1);
        return button;
    }

    /// <summary>
    /// MinWidth 0 keeps narrow labels such as ▶ from being padded out to a default width.
    /// </summary>
    private Button SmallButton(string label, Action action)
    {
        var button = Btn(label, action);
        button.MinWidth = 0;
        button.MinHeight = 30;
        button.Padding = new Thickness(6, 3, 6, 3);
        button.FontSize = 11;
        button.Margin = new Thickness(3, 0, 0, 0);
        return button;
    }

    /// <summary>
    /// Returns the chosen path, or null if the dialog is cancelled. The filter also offers DLL and
    /// EXE icon libraries, but SetFolderIcon refuses anything other than .ico.
    /// </summary>
    private string? ChooseIcon()
    {
        var dialog = new OpenFileDialog { Filter = "Ikony (*.ico)|*.ico|Biblioteki ikon (*.dll;*.exe)|*.dll;*.exe", CheckFileExists = true };
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Reads the unnamed value of a per-user key as a string. The result is null when the key is
    /// missing or the value is not a string. GetValue expands REG_EXPAND_SZ values by default.
    /// </summary>
    private static string? ReadDefault(string path)
    {
        using var key = Registry.CurrentUser.OpenSubKey(path);
        return key?.GetValue("") as string;
    }

    /// <summary>
    /// Creates the key if it is missing. A recorded value is written back. A recorded null, or no
    /// record at all, deletes the unnamed value, so LoadDesktopIcon falls back to the classes-root
    /// value.
    /// </summary>
    private void RestoreRegistryIcon(string path)
    {
        using var key = Registry.CurrentUser.CreateSubKey(path, true);
        if (key is null) return;
        if (iconPrevious.TryGetValue(path, out var value)) { if (value is null) key.DeleteValue("", false); else key.SetValue("", value); return; }
        key.DeleteValue("", false);
    }

    private void SaveSound(string path, string file)
    {
        // Only the first change records the old value, so later changes keep the original for a
        // restore; a null for "no value" is recorded as well.
        if (!soundPrevious.ContainsKey(path)) soundPrevious[path] = ReadDefault(path);
        using var key = Registry.CurrentUser.CreateSubKey(path, true);
        // Stored as REG_EXPAND_SZ so %variables% in the path stay resolvable. An empty string
        // mutes the event.
        key?.SetValue("", file, RegistryValueKind.ExpandString);
    }

    /// <summary>
    /// Only .ico files are accepted. Explorer reads desktop.ini only in folders marked read-only or
    /// system, which is why the folder gets the read-only flag and the file becomes hidden and
    /// system.
    /// </summary>
    private static void SetFolderIcon(string folder, string icon)
    {
        if (!Path.GetExtension(icon).Equals(".ico", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Folder icons require an ICO file.");
        var ini = Path.Combine(folder, "desktop.ini");
        // An existing desktop.ini that this code did not write is backed up, overwriting any
        // earlier backup, so RestoreFolderIcon can put it back; a second change leaves the user's
        // backup as it is. The copy keeps the file's attributes, so a restore gives back the
        // hidden or system file it found; as writing over a hidden or system file is refused, an
        // old backup's attributes are reset before it is overwritten, and the file's own after it
        // is copied.
        var backup = ini + ".nortatia.bak";
        if (File.Exists(ini))
        {
            // The marker line written below is how an earlier write by this code is told apart
            // from the user's own desktop.ini.
            if (!File.ReadAllText(ini).Contains("; NortaTia managed", StringComparison.Ordinal))
            {
                if (File.Exists(backup)) File.SetAttributes(backup, FileAttributes.Normal);
                File.Copy(ini, backup, true);
            }
            File.SetAttributes(ini, FileAttributes.Normal);
        }
        // The file is written as UTF-16 with a single IconResource entry at index 0, followed by
        // the marker line.
        File.WriteAllText(ini, "[.ShellClassInfo]\r\nIconResource=" + icon + ",0\r\n; NortaTia managed\r\n", System.Text.Encoding.Unicode);
        File.SetAttributes(ini, File.GetAttributes(ini) | FileAttributes.Hidden | FileAttributes.System);
        File.SetAttributes(folder, File.GetAttributes(folder) | FileAttributes.ReadOnly);
        NotifyShell();
    }

    /// <summary>
    /// A backup takes priority: it is copied back over desktop.ini with the attributes it was saved
    /// with, then deleted. Without a backup, desktop.ini is deleted only if it carries the marker,
    /// so a file this code never wrote stays.
    /// </summary>
    private static void RestoreFolderIcon(string folder)
    {
        var ini = Path.Combine(folder, "desktop.ini");
        var backup = ini + ".nortatia.bak";
        if (File.Exists(backup)) { File.SetAttributes(ini, FileAttributes.Normal); File.Copy(backup, ini, true); File.Delete(backup); }
        else if (File.Exists(ini) && File.ReadAllText(ini).Contains("; NortaTia managed", StringComparison.Ordinal)) { File.SetAttributes(ini, FileAttributes.Normal); File.Delete(ini); }
        // Tells the shell to refresh, so the folder's icon updates without restarting Explorer.
        NotifyShell();
    }

    /// <summary>
    /// Shows the exception's message as a warning box owned by this window.
    /// </summary>
    private void Error(Exception ex) => MessageBox.Show(this, ex.Message, "NortaTia", MessageBoxButton.OK, MessageBoxImage.Warning);
    /// <summary>
    /// 0x08000000 is SHCNE_ASSOCCHANGED, which makes the shell refresh icons broadly. It takes no
    /// item arguments, so both pointers are zero.
    /// </summary>
    private static void NotifyShell() => SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);

    /// <summary>
    /// The path is computed on every access and points to a NortaTia folder under the user's local
    /// application data.
    /// </summary>
    private static string LightingSettingsFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NortaTia", "lighting-settings.json");

    /// <summary>
    /// Merges the saved list into lightingSettings, keyed by ControllerId. Entries with a blank id
    /// are skipped, and a later entry with the same id replaces an earlier one. A missing file or
    /// null JSON changes nothing, and read or parse errors are caught and ignored.
    /// </summary>
    private void LoadLightingSettings()
    {
        try
        {
            if (!File.Exists(LightingSettingsFile)) return;
            foreach (var settings in JsonSerializer.Deserialize<List<LightingSettingsData>>(File.ReadAllText(LightingSettingsFile)) ?? [])
            {
                if (!string.IsNullOrWhiteSpace(settings.ControllerId)) lightingSettings[settings.ControllerId] = settings;
            }
        }
        catch { }
    }

    /// <summary>
    /// Writes every value of lightingSettings as indented JSON to a .tmp file, then moves it over
    /// the real file, so a failed write leaves the previous file whole. The directory is created
    /// first in case it does not exist yet. Errors are caught and ignored.
    /// </summary>
    private void SaveLightingSettings()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LightingSettingsFile)!);
            var temporary = LightingSettingsFile + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(lightingSettings.Values, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporary, LightingSettingsFile, true);
        }
        catch { }
    }
}
