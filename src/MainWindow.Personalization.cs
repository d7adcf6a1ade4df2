using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NortaTia;

public partial class MainWindow : Window
{
    /// <summary>
    /// The schedule of the monitor being edited on the wallpaper page; it is the object cached by
    /// WallpaperSettings, so the timer sees every change made here.
    /// </summary>
    private WallpaperScheduleSettings settings = new();
    /// <summary>
    /// -1 means no queue row is selected; RenderQueue compares each row index with it, so no row
    /// gets the accent border.
    /// </summary>
    private int selectedQueueIndex = -1;
    private ComboBox interval = null!;
    private ComboBox day = null!;
    private ComboBox hour = null!;
    private WrapPanel galleryPanel = null!;
    private StackPanel queuePanel = null!;
    private Image wallpaperPreview = null!;
    private TextBlock wallpaperPreviewName = null!;
    private ProgressBar wallpaperDownloadBar = null!;
    private TextBlock wallpaperDownloadLabel = null!;
    /// <summary>Index-aligned with WallpaperIntervals.</summary>
    private static readonly string[] WallpaperIntervalsEn = ["1 second", "10 seconds", "30 seconds", "60 seconds", "10 minutes", "30 minutes", "1 hour", "3 hours", "6 hours", "12 hours", "1 day", "1 week"];
    /// <summary>
    /// The keys are what wallpaperFit and WallpaperScheduleSettings.Fit store and what the
    /// wallpaper services read.
    /// </summary>
    private static readonly (string Key, string Pl, string En)[] WallpaperFits = [("Fill", "Wypełnienie", "Fill"), ("Fit", "Dopasowanie", "Fit"), ("Stretch", "Rozciągnięcie", "Stretch"), ("Tile", "Sąsiadująco", "Tile"), ("Center", "Wyśrodkowanie", "Center"), ("Span", "Rozciągnięcie na ekrany", "Span")];

    private void BuildWallpaperPage(StackPanel topNav)
    {
        // With no detected monitor the id is empty, and the page edits the schedule kept for the
        // whole desktop (settingsMonitorId null).
        settingsMonitorId = string.IsNullOrEmpty(selectedWallpaperMonitorId) ? null : selectedWallpaperMonitorId;
        settings = WallpaperSettings();
        wallpaperFit = settings.Fit;
        // The queue index refers to settings.Files, which was just replaced, so the selection is
        // cleared rather than left pointing into another schedule's list.
        selectedQueueIndex = -1;
        Add(topNav);

        var categories = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        // "All" is the window's default category and joins every folder.
        foreach (var (key, label) in WallpaperCategories.Select((c, i) => (c, Tr(WallpaperCategoryLabelsPl[i], WallpaperCategoryLabelsEn[i]))).Prepend(("All", Tr("Wszystkie", "All"))))
        {
            var category = key;
            var button = Btn(label, () => { wallpaperCategory = category; ShowPage(); });
            button.MinWidth = 0; button.Margin = new Thickness(0, 0, 8, 8);
            // SetResourceReference keeps the border bound to AccentBrush, so a theme change
            // recolours it without rebuilding the button.
            if (category == wallpaperCategory) { button.SetResourceReference(Control.BorderBrushProperty, "AccentBrush"); button.BorderThickness = new Thickness(2); }
            categories.Children.Add(button);
        }
        galleryPanel = new WrapPanel();
        // galleryPanel must exist before RenderGallery runs, because RenderGallery clears and
        // fills it.
        RenderGallery();
        var left = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        left.Children.Add(categories);
        left.Children.Add(Card(Txt(Tr("Galeria", "Gallery"), 18, true), galleryPanel));

        wallpaperPreview = new Image { Height = 190, Stretch = Stretch.Uniform, Margin = new Thickness(0, 6, 0, 6) };
        wallpaperPreviewName = Txt("", 12, false);
        // Both preview controls are assigned just above because RenderWallpaperPreview writes to
        // each of them.
        RenderWallpaperPreview();
        var fit = new ComboBox { Width = 220, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var f in WallpaperFits) fit.Items.Add(new ComboBoxItem { Content = Tr(f.Pl, f.En), Tag = f.Key });
        // An unknown stored fit makes FindIndex return -1, which Math.Max turns into 0, so "Fill"
        // shows. The index is set before the handler is attached, so building the page does not
        // write wallpaperFit.
        fit.SelectedIndex = Math.Max(0, Array.FindIndex(WallpaperFits, f => f.Key == wallpaperFit));
        // A missing item or tag falls back to "Fill", the first entry of WallpaperFits.
        fit.SelectionChanged += (_, _) => wallpaperFit = (fit.SelectedItem as ComboBoxItem)?.Tag as string ?? "Fill";
        var preview = Card(Txt(Tr("Podgląd", "Preview"), 18, true), wallpaperPreview, wallpaperPreviewName,
            Txt(Tr("Dopasowanie", "Fit"), 14, false), fit,
            Btn(Tr("Ustaw jako tapetę", "Set as wallpaper"), SetSelectedWallpaper),
            Btn(Tr("Dodaj do kolejki", "Add to queue"), AddSelectedWallpaperToQueue));

        // The bar and label start from the shared download fields, so a download still running
        // when the page is rebuilt shows its current progress.
        wallpaperDownloadBar = new ProgressBar { Height = 8, Maximum = 100, Value = wallpaperDownloadPercent, Margin = new Thickness(0, 6, 0, 4) };
        wallpaperDownloadLabel = Txt(wallpaperDownloadStatus, 12, false);
        var download = Card(Txt(Tr("Tapety z serwera", "Wallpapers from the server"), 18, true),
            Btn(Tr("Pobierz tapety", "Download wallpapers"), () => _ = DownloadWallpapersAsync(UpdateWallpaperDownload)),
            wallpaperDownloadBar, wallpaperDownloadLabel);

        interval = new ComboBox { Width = 220, HorizontalAlignment = HorizontalAlignment.Left };
        // The Tag holds the WallpaperIntervals text in every language; the English list is used
        // only for display and must stay index-aligned with it.
        for (int i = 0; i < WallpaperIntervals.Length; i++) interval.Items.Add(new ComboBoxItem { Content = Tr(WallpaperIntervals[i], WallpaperIntervalsEn[i]), Tag = WallpaperIntervals[i] });
        // A stored interval that is not in WallpaperIntervals gives -1, which leaves the box with
        // no selection.
        interval.SelectedIndex = Array.IndexOf(WallpaperIntervals, settings.Interval);
        // DayNames starts on Sunday, the same order as DayOfWeek, which NextWallpaperDate compares
        // Weekday with.
        day = new ComboBox { Width = 220, HorizontalAlignment = HorizontalAlignment.Left, ItemsSource = System.Globalization.CultureInfo.GetCultureInfo(Tr("pl-PL", "en-US")).DateTimeFormat.DayNames, SelectedIndex = settings.Weekday };
        // The hour index is the hour itself, 0..23; for example, index 7 shows "07:00".
        hour = new ComboBox { Width = 220, HorizontalAlignment = HorizontalAlignment.Left, ItemsSource = Enumerable.Range(0, 24).Select(h => $"{h:00}:00").ToArray(), SelectedIndex = settings.Hour };
        queuePanel = new StackPanel();
        // queuePanel is created first because RenderQueue clears and fills it.
        RenderQueue();
        var scheduleButtons = new WrapPanel();
        // Start and Stop redraw the queue so its last line shows the new on/off state and the next
        // change time.
        foreach (var button in new[] { Btn(Tr("Usuń z kolejki", "Remove from queue"), RemoveSelectedQueueItem), Btn(Tr("Uruchom harmonogram", "Start schedule"), () => { StartSchedule(); RenderQueue(); }), Btn(Tr("Zatrzymaj", "Stop"), () => { StopSchedule(); RenderQueue(); }) })
        {
            button.Margin = new Thickness(0, 0, 8, 8);
            scheduleButtons.Children.Add(button);
        }
        var queue = Card(Txt(Tr("Kolejka i harmonogram", "Queue and schedule"), 18, true), queuePanel,
            Txt(Tr("Zmiana co", "Change every"), 14, false), interval,
            Txt(Tr("Dzień tygodnia (co tydzień)", "Weekday (weekly)"), 14, false), day,
            Txt(Tr("Godzina (co dzień i co tydzień)", "Hour (daily and weekly)"), 14, false), hour,
            scheduleButtons);

        var right = new StackPanel();
        right.Children.Add(preview);
        right.Children.Add(queue);
        right.Children.Add(download);
        var columns = new Grid();
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(380) });
        // left stays in column 0, the star column, so it takes all the width that the fixed
        // 380-pixel right column leaves.
        Grid.SetColumn(right, 1);
        columns.Children.Add(left);
        columns.Children.Add(right);
        Add(columns);
    }

    private void RenderGallery()
    {
        galleryPanel.Children.Clear();
        // "All" is not an entry of WallpaperCategories; it joins every category's files in that
        // list's order.
        var files = wallpaperCategory == "All" ? WallpaperCategories.SelectMany(GetCategoryWallpapers).ToArray() : GetCategoryWallpapers(wallpaperCategory).ToArray();
        foreach (var file in files)
        {
            // file is a foreach variable and is fresh on each iteration, so each tile selects its
            // own file.
            var tile = Btn("", () => SelectWallpaperFile(file));
            // The thumbnail is decoded at 320, twice the 160-pixel tile width.
            tile.Content = new Image { Source = WallpaperThumbnail(file, 320), Width = 160, Height = 90, Stretch = Stretch.UniformToFill };
            tile.MinWidth = 0; tile.MinHeight = 0; tile.Padding = new Thickness(2); tile.Margin = new Thickness(0, 0, 8, 8);
            tile.ToolTip = Path.GetFileName(file);
            // This is plain ordinal string equality, so the highlight needs the same path spelling
            // as selectedWallpaper.
            if (file == selectedWallpaper) { tile.SetResourceReference(Control.BorderBrushProperty, "AccentBrush"); tile.BorderThickness = new Thickness(3); }
            galleryPanel.Children.Add(tile);
        }
        if (files.Length == 0) galleryPanel.Children.Add(Txt(Tr("Brak tapet w tej kategorii. Pobierz je z serwera.", "No wallpapers in this category. Download them from the server."), 13, false));
    }

    private void RenderWallpaperPreview()
    {
        // File.Exists returns false for null, empty or deleted paths, so any of these shows the
        // prompt instead of an image.
        var valid = File.Exists(selectedWallpaper);
        wallpaperPreview.Source = valid ? WallpaperThumbnail(selectedWallpaper, 720) : null;
        wallpaperPreviewName.Text = valid ? Path.GetFileName(selectedWallpaper) : Tr("Wybierz tapetę z galerii.", "Choose a wallpaper from the gallery.");
    }

    private void RenderQueue()
    {
        queuePanel.Children.Clear();
        for (int i = 0; i < settings.Files.Count; i++)
        {
            // The for variable i is shared by all iterations, so each lambda needs this copy;
            // without it every row would select Files.Count.
            var index = i;
            var row = Btn("", () => SelectQueueItem(index));
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(new Image { Source = WallpaperThumbnail(settings.Files[i], 320), Width = 64, Height = 36, Stretch = Stretch.UniformToFill, Margin = new Thickness(0, 0, 8, 0) });
            // The arrow marks the wallpaper the schedule showed last.
            var name = Txt((i == settings.Index ? "▶ " : "") + Path.GetFileName(settings.Files[i]), 12, false);
            name.VerticalAlignment = VerticalAlignment.Center;
            content.Children.Add(name);
            row.Content = content; row.HorizontalContentAlignment = HorizontalAlignment.Left;
            row.MinWidth = 0; row.Margin = new Thickness(0, 0, 0, 4);
            if (index == selectedQueueIndex) { row.SetResourceReference(Control.BorderBrushProperty, "AccentBrush"); row.BorderThickness = new Thickness(2); }
            queuePanel.Children.Add(row);
        }
        if (settings.Files.Count == 0) queuePanel.Children.Add(Txt(Tr("Kolejka jest pusta.", "The queue is empty."), 13, false));
        // The status line always comes last, after the rows or the empty note; "g" formats
        // NextChange as a short date and time in the current culture.
        queuePanel.Children.Add(Txt(settings.Enabled ? Tr("Harmonogram włączony, następna zmiana: ", "Schedule on, next change: ") + settings.NextChange.ToString("g") : Tr("Harmonogram wyłączony.", "Schedule off."), 12, false));
    }

    private void UpdateWallpaperDownload()
    {
        wallpaperDownloadBar.Value = wallpaperDownloadPercent;
        wallpaperDownloadLabel.Text = wallpaperDownloadStatus;
        // The last call of a download comes after the files are in place, so the gallery is drawn again.
        if (wallpaperDownloadFinished) RenderGallery();
    }

    private void SetSelectedWallpaper()
    {
        if (!File.Exists(selectedWallpaper)) { ShowNotice(Tr("Najpierw wybierz tapetę.", "Choose a wallpaper first.")); return; }
        try
        {
            // The monitor's selection is recorded only after Set returns, so a throwing Set leaves
            // monitorSelections unchanged.
            if (settingsMonitorId != null) { MultiMonitorWallpaper.Set(settingsMonitorId, selectedWallpaper, wallpaperFit); monitorSelections[settingsMonitorId] = selectedWallpaper; }
            else WindowsWallpaperService.Apply(selectedWallpaper, wallpaperFit);
        }
        catch (Exception ex) { Error(ex); }
    }

    private void AddSelectedWallpaperToQueue()
    {
        if (!File.Exists(selectedWallpaper)) { ShowNotice(Tr("Najpierw wybierz tapetę.", "Choose a wallpaper first.")); return; }
        // Adding a file that is already queued, in any letter case, does nothing and shows no
        // notice.
        if (settings.Files.Contains(selectedWallpaper, StringComparer.OrdinalIgnoreCase)) return;
        // WallpaperSettings keeps only the first 10 files when it loads, so more are not taken.
        if (settings.Files.Count >= 10) { ShowNotice(Tr("Kolejka mieści 10 tapet.", "The queue holds 10 wallpapers.")); return; }
        settings.Files.Add(selectedWallpaper);
        // The queue is saved before it is redrawn, so the list shown is the one just saved.
        SaveWallpaperSettings();
        RenderQueue();
    }

    // Icons and sounds: the page logic lives in PersonalizationState and the entry classes; the
    // window keeps one state object and forwards to it.
    private PersonalizationState? personalizationPage;
    /// <summary>
    /// The state is created on first use and kept, so every forwarder below shares one state whose
    /// owner is this window.
    /// </summary>
    private PersonalizationState PersonalizationPage => personalizationPage ??= new PersonalizationState { owner = this };
    private Image folderPreview { get => PersonalizationPage.folderPreview; set => PersonalizationPage.folderPreview = value; }
    private TextBlock folderName { get => PersonalizationPage.folderName; set => PersonalizationPage.folderName = value; }
    private TextBlock folderEmptyLabel { get => PersonalizationPage.folderEmptyLabel; set => PersonalizationPage.folderEmptyLabel = value; }
    private void UpdateFolderPreview() => PersonalizationPage.UpdateFolderPreview();
    private void ChooseSpecificFolder() => PersonalizationPage.ChooseFolder();
    private void SetFolderIconFromDialog() => PersonalizationPage.ApplyFolderIcon();
    private void ClearFolderIcon() => PersonalizationPage.ResetFolderIcon();
    /// <summary>
    /// A new entry is made on each call; only the page state is shared between entries.
    /// </summary>
    private RegistryIconEntry IconEntry(string path) => new() { path = path, page = PersonalizationPage };
    /// <summary>
    /// The key path is AppEvents\Schemes\Apps\{app}\{event}\.Current; the app and event names are
    /// what RestoreSound needs to find the scheme's .Default entry.
    /// </summary>
    private SoundEventEntry SoundEntry(string keyPath)
    {
        // Segment 3 is the app and segment 4 is the event, so
        // "AppEvents\Schemes\Apps\.Default\SystemAsterisk\.Current" gives app ".Default" and event
        // "SystemAsterisk". A path with fewer than five segments throws IndexOutOfRangeException.
        var parts = keyPath.Split('\\');
        return new() { keyPath = keyPath, ev = parts[4], appEntry = new() { app = parts[3], page = PersonalizationPage } };
    }
    private void ChangeIcon(string path) => IconEntry(path).ChangeIcon();
    private void PreviewSound(string keyPath) => SoundEntry(keyPath).Play();
    private void ChangeSound(string keyPath) => SoundEntry(keyPath).ChooseSound();
}
