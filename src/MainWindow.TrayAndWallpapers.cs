/*
 * Runs the window's tray icon and a wallpaper feature. The feature downloads wallpapers listed in
 * a server manifest into local app data, checks each file, and rotates wallpapers on schedules
 * saved as JSON, one for the whole desktop and one per monitor. The settingsMonitorId field
 * chooses which schedule WallpaperSettings and SaveWallpaperSettings act on, so callers set it
 * around those calls. All loaded schedules are kept in wallpaperSchedule and monitorSchedules. One
 * shared one-second DispatcherTimer checks every enabled schedule on each tick.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace NortaTia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the tray icon lazily and only once, since later calls return while trayIcon is set.
    /// The menu and double-click handlers queue their work onto the WPF dispatcher with
    /// BeginInvoke.
    /// </summary>
    private void EnsureTrayIcon()
    {
        if (trayIcon != null) return;
        System.Drawing.Icon icon;
        // Falls back to the generic application icon if the process path is unknown, or if
        // extraction throws or returns null.
        try { icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? "") ?? System.Drawing.SystemIcons.Application; }
        catch { icon = System.Drawing.SystemIcons.Application; }
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add(language == "PL" ? "Otwórz NortaTia" : "Open NortaTia", null, (_, _) => Dispatcher.BeginInvoke(RestoreFromTray));
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add(language == "PL" ? "Zakończ" : "Exit", null, (_, _) => Dispatcher.BeginInvoke(() => Close()));
        trayIcon = new System.Windows.Forms.NotifyIcon { Icon = icon, Text = AppName, ContextMenuStrip = menu, Visible = true };
        trayIcon.DoubleClick += (_, _) => Dispatcher.BeginInvoke(RestoreFromTray);
    }

    /// <summary>
    /// Hides the window instead of minimizing when the option is on. The restoringFromTray check
    /// stops a window-state change made inside RestoreFromTray from hiding the window again.
    /// </summary>
    private void MinimizeToTray()
    {
        if (!minimizeToTrayEnabled || restoringFromTray) return;
        EnsureTrayIcon();
        ShowInTaskbar = false;
        Hide();
    }

    private void RestoreFromTray()
    {
        // The flag covers the whole show-and-activate sequence and is cleared in finally, so an
        // exception cannot leave it stuck on.
        restoringFromTray = true;
        try { ShowInTaskbar = true; Show(); WindowState = WindowState.Normal; Activate(); }
        finally { restoringFromTray = false; }
    }

    /// <summary>
    /// Clears trayIcon after disposal so a later EnsureTrayIcon call creates a fresh icon.
    /// </summary>
    private void DisposeTrayIcon()
    {
        if (trayIcon == null) return;
        trayIcon.Visible = false;
        trayIcon.ContextMenuStrip?.Dispose();
        trayIcon.Dispose();
        trayIcon = null;
    }

    /// <summary>
    /// Names a monitor's schedule file after the first 16 hex characters of the SHA-256 of its
    /// UTF-8 id. This gives a fixed-length name whatever characters the id contains.
    /// </summary>
    private static string MonitorSchedulePath(string id) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NortaTia", "wallpaper-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(id))).Substring(0, 16) + ".json");

    private static string WallpaperRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NortaTia", "wallpapers");
    private static string BundledWallpaperRoot => Path.Combine(AppContext.BaseDirectory, "Assets", "wallpapers");
    /// <summary>
    /// Checks the eight-byte PNG signature. Files under 24 bytes are rejected before reading, and
    /// any I/O error counts as invalid.
    /// </summary>
    private static bool IsValidPng(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            if (stream.Length < 24) return false;
            Span<byte> header = stackalloc byte[8];
            return stream.Read(header) == 8 && header.SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        }
        catch { return false; }
    }

    /// <summary>
    /// Accepts only "folder/name.png" with exactly one slash, a known server folder, no backslash
    /// or "..", and a name longer than four characters made of ASCII letters, digits, dot,
    /// underscore or hyphen. For example "nature/lake_01.png" passes, "nature/a/b.png" fails on
    /// part count and ".png" fails on length.
    /// </summary>
    private static bool ValidWallpaperPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Contains('\\') || path.Contains("..", StringComparison.Ordinal)) return false;
        var parts = path.Split('/');
        if (parts.Length != 2 || !ServerWallpaperFolders.Contains(parts[0])) return false;
        var name = parts[1];
        return name.Length > 4 && name.EndsWith(".png", StringComparison.OrdinalIgnoreCase) && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-');
    }

    /// <summary>
    /// For .mp4 it checks only that the file exists and is over 1024 bytes. For other files it
    /// checks the PNG signature, then Size and SHA-256 only when the entry supplies them, comparing
    /// hashes case-insensitively.
    /// </summary>
    private static bool WallpaperMatchesManifest(string path, WallpaperManifestEntry entry)
    {
        if (Path.GetExtension(path).Equals(".mp4", StringComparison.OrdinalIgnoreCase))
            return File.Exists(path) && new FileInfo(path).Length > 1024;
        if (!IsValidPng(path)) return false;
        try
        {
            if (entry.Size is long size && new FileInfo(path).Length != size) return false;
            if (!string.IsNullOrWhiteSpace(entry.Sha256))
            {
                using var stream = File.OpenRead(path);
                var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
                if (!hash.Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// The wallpaperDownloading flag blocks a second concurrent run. Progress goes out through
    /// shared status fields and the updateUi callback. A failure on one file is counted and the
    /// loop moves on, while a bad manifest aborts the whole run.
    /// </summary>
    private async Task DownloadWallpapersAsync(Action updateUi)
    {
        if (wallpaperDownloading) return;
        wallpaperDownloading = true;
        wallpaperDownloadFinished = false;
        wallpaperDownloadPercent = 0;
        wallpaperDownloadStatus = Tr("Łączenie z serwerem...", "Connecting to server...");
        updateUi();
        int completed = 0, downloaded = 0, failed = 0;
        long transferred = 0;
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("NortaTia/1.0");
            // The millisecond timestamp makes each manifest URL unique, so a cached copy is not
            // returned.
            using var manifestResponse = await client.GetAsync(new Uri(WallpaperServerBase, "manifest.json?ts=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
            manifestResponse.EnsureSuccessStatusCode();
            await using var manifestStream = await manifestResponse.Content.ReadAsStreamAsync();
            var manifest = await JsonSerializer.DeserializeAsync<WallpaperManifest>(manifestStream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // The whole manifest is checked before any file is touched, and one bad entry throws
            // to the outer catch.
            if (manifest?.Files == null || manifest.Version != 1) throw new InvalidDataException("Nieobsługiwana wersja manifestu tapet.");
            if (manifest.Files.Count > 10000) throw new InvalidDataException("Manifest zawiera zbyt wiele plików.");
            var files = manifest.Files;
            // Sizes must lie between 24 and 250,000,000 bytes, and a SHA-256, when present, must
            // be exactly 64 hex digits.
            if (files.Any(e => e == null || !ValidWallpaperPath(e.Path) || (e.Size is long size && (size < 24 || size > 250_000_000)) || (!string.IsNullOrWhiteSpace(e.Sha256) && (e.Sha256.Length != 64 || !e.Sha256.All(Uri.IsHexDigit))))) throw new InvalidDataException("Manifest zawiera niepoprawne ścieżki lub metadane.");
            // Paths are compared case-insensitively because two entries differing only in case
            // would map to the same destination on a case-insensitive file system.
            if (files.Select(e => e.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != files.Count) throw new InvalidDataException("Manifest zawiera powtarzające się pliki.");
            int total = files.Count;
            if (total == 0) throw new InvalidDataException("Manifest tapet jest pusty.");
            foreach (var entry in files)
            {
                var parts = entry.Path.Split('/');
                var folder = Path.Combine(WallpaperRoot, parts[0]);
                var destination = Path.Combine(folder, parts[1]);
                var tmp = destination + ".download";
                try
                {
                    Directory.CreateDirectory(folder);
                    // A file already on disk that matches its entry is skipped but still counts as
                    // completed, so reruns fetch only missing or changed files.
                    if (!WallpaperMatchesManifest(destination, entry))
                    {
                        // ResponseHeadersRead lets the body stream in chunks instead of being
                        // buffered whole in memory.
                        using var response = await client.GetAsync(new Uri(WallpaperServerBase, entry.Path), HttpCompletionOption.ResponseHeadersRead);
                        response.EnsureSuccessStatusCode();
                        await using var input = await response.Content.ReadAsStreamAsync();
                        // Data goes to a ".download" file beside the destination. The stream
                        // closes at the end of this block, before the file is checked and moved.
                        await using (var output = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                        {
                            var buffer = new byte[81920];
                            int count;
                            while ((count = await input.ReadAsync(buffer)) > 0)
                            {
                                await output.WriteAsync(buffer.AsMemory(0, count));
                                transferred += count;
                                // Updated after every chunk of up to 80 KB. Completed is not yet
                                // incremented, so it shows the count of earlier files.
                                wallpaperDownloadStatus = $"{completed}/{total} • {transferred / 1048576.0:0.0} MB";
                                updateUi();
                            }
                        }
                        // The finished temp file is checked first and only then moved over the
                        // destination, so an existing wallpaper is replaced only by a file that
                        // passed.
                        if (!WallpaperMatchesManifest(tmp, entry)) throw new InvalidDataException("Niepoprawny plik PNG lub suma kontrolna: " + entry.Path);
                        File.Move(tmp, destination, true);
                        downloaded++;
                    }
                }
                catch (Exception) { failed++; }
                finally
                {
                    // Deletes a temp file left by a failed or rejected download; after a
                    // successful move none exists. Errors here are ignored.
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                    completed++;
                    // For example, 3 of 8 entries finished gives 37.5.
                    wallpaperDownloadPercent = completed * 100.0 / total;
                    wallpaperDownloadStatus = $"{completed}/{total} • {transferred / 1048576.0:0.0} MB";
                    updateUi();
                }
            }
            // No failures and nothing downloaded means every file already matched.
            wallpaperDownloadStatus = failed == 0 ? (downloaded == 0 ? Tr("Tapety aktualne", "Wallpapers up to date") : Tr($"Gotowe: {downloaded} nowych tapet.", $"Done: {downloaded} new wallpapers.")) : Tr($"Pobrano: {downloaded}, błędy: {failed}. Ponów próbę.", $"Downloaded: {downloaded}, errors: {failed}. Retry.");
        }
        catch (Exception ex) { wallpaperDownloadStatus = Tr("Błąd pobierania: ", "Download error: ") + ex.Message; }
        finally { wallpaperDownloading = false; wallpaperDownloadFinished = true; updateUi(); }
    }

    private static string WallpaperConfigPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NortaTia", "wallpaper-schedule.json");

    /// <summary>
    /// A null settingsMonitorId returns the desktop schedule; any other value returns that
    /// monitor's schedule. Each is cached after the first load, and a missing or unreadable file
    /// gives defaults. The loaded values are normalised before caching.
    /// </summary>
    private WallpaperScheduleSettings WallpaperSettings()
    {
        var target = settingsMonitorId;
        if (target != null && monitorSchedules.TryGetValue(target, out var cached)) return cached;
        if (target == null && wallpaperSchedule != null) return wallpaperSchedule;
        WallpaperScheduleSettings? s = null;
        try
        {
            var path = target == null ? WallpaperConfigPath : MonitorSchedulePath(target);
            if (File.Exists(path)) s = JsonSerializer.Deserialize<WallpaperScheduleSettings>(File.ReadAllText(path));
        }
        catch { }
        s ??= new WallpaperScheduleSettings();
        s.Files ??= new();
        // Drops files no longer on disk and case-insensitive duplicates, then keeps at most ten.
        s.Files = s.Files.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).Take(10).ToList();
        // An unknown interval falls back to "1 godzina", and Hour and Weekday are clamped into
        // range.
        if (!WallpaperIntervals.Contains(s.Interval)) s.Interval = "1 godzina";
        s.Hour = Math.Clamp(s.Hour, 0, 23);
        s.Weekday = Math.Clamp(s.Weekday, 0, 6);
        // The desktop's schedule is loaded first, from the constructor, so the monitors' schedules
        // are loaded with it and resume after a restart without the wallpaper page being opened.
        if (target == null) { wallpaperSchedule = s; try { LoadMonitorSchedules(MultiMonitorWallpaper.GetMonitors()); } catch { } }
        else monitorSchedules[target] = s;
        // Loading an enabled schedule starts the shared timer.
        if (s.Enabled) { StartWallpaperTimer(); }
        return s;
    }

    /// <summary>
    /// Points settingsMonitorId at each monitor in turn so WallpaperSettings loads that monitor's
    /// schedule. The finally block restores the previous selection.
    /// </summary>
    private void LoadMonitorSchedules(IEnumerable<MultiMonitorWallpaper.Monitor> monitors)
    {
        var previous = settingsMonitorId;
        try { foreach (var m in monitors) { settingsMonitorId = m.Id; WallpaperSettings(); } }
        finally { settingsMonitorId = previous; }
    }

    /// <summary>
    /// Writes whichever schedule settingsMonitorId selects, and writes nothing if that schedule was
    /// never loaded.
    /// </summary>
    private void SaveWallpaperSettings()
    {
        var target = settingsMonitorId;
        var s = target == null ? wallpaperSchedule : monitorSchedules.GetValueOrDefault(target);
        if (s == null) return;
        var path = target == null ? WallpaperConfigPath : MonitorSchedulePath(target);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Saves one chosen schedule, or the desktop one for null, without changing the current
    /// selection.
    /// </summary>
    private void SaveMonitorSettings(string? id)
    {
        var previous = settingsMonitorId;
        try { settingsMonitorId = id; SaveWallpaperSettings(); } finally { settingsMonitorId = previous; }
    }

    /// <summary>
    /// Only fixed-length intervals map to a duration. Other values return null, so
    /// NextWallpaperDate falls back to the Hour and Weekday rules.
    /// </summary>
    private static TimeSpan? WallpaperDuration(string interval) => interval switch
    {
        "1 sekunda" => TimeSpan.FromSeconds(1),
        "10 sekund" => TimeSpan.FromSeconds(10),
        "30 sekund" => TimeSpan.FromSeconds(30),
        "60 sekund" => TimeSpan.FromSeconds(60),
        "10 minut" => TimeSpan.FromMinutes(10),
        "30 minut" => TimeSpan.FromMinutes(30),
        "1 godzina" => TimeSpan.FromHours(1),
        "3 godziny" => TimeSpan.FromHours(3),
        "6 godzin" => TimeSpan.FromHours(6),
        "12 godzin" => TimeSpan.FromHours(12),
        _ => null
    };

    /// <summary>
    /// Daily example: with Hour 7 at 09:00, today's 07:00 has passed, so tomorrow 07:00 is
    /// returned. Weekly example: Weekday 3 on a Monday (DayOfWeek counts Sunday as 0) gives
    /// (3-1+7)%7 = 2 days ahead. If today is the target day and the hour has passed, seven days are
    /// added.
    /// </summary>
    private static DateTime NextWallpaperDate(WallpaperScheduleSettings settings, DateTime now)
    {
        if (WallpaperDuration(settings.Interval) is { } duration) return now + duration;
        var next = now.Date.AddHours(settings.Hour);
        if (settings.Interval == "1 tydzień")
        {
            var daysAhead = (settings.Weekday - (int)next.DayOfWeek + 7) % 7;
            next = next.AddDays(daysAhead);
            if (next <= now) next = next.AddDays(7);
        }
        else if (next <= now) next = next.AddDays(1);
        return next;
    }

    private void StartWallpaperTimer()
    {
        // The timer is created once. Removing the handler before adding it keeps exactly one
        // subscription however often this runs.
        wallpaperTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        wallpaperTimer.Tick -= this.WallpaperTimerTick;
        wallpaperTimer.Tick += this.WallpaperTimerTick;
        wallpaperTimer.Start();
    }

    private void WallpaperTimerTick(object? sender, EventArgs e)
    {
        // Iterates over a snapshot, so changes to the dictionary during the loop cannot break the
        // enumeration.
        foreach (var pair in monitorSchedules.ToArray())
        {
            var id = pair.Key; var s = pair.Value;
            if (!s.Enabled) continue;
            try
            {
                // An empty queue disables the schedule. A schedule without NextChange only gets
                // its first date on this tick and changes no wallpaper.
                if (s.Files.Count == 0) { s.Enabled = false; SaveMonitorSettings(id); continue; }
                if (s.NextChange == default) { s.NextChange = NextWallpaperDate(s, DateTime.Now); SaveMonitorSettings(id); continue; }
                if (DateTime.Now < s.NextChange) continue;
                ApplyNextWallpaper(s, id);
                s.NextChange = NextWallpaperDate(s, DateTime.Now);
                SaveMonitorSettings(id);
            }
            catch (Exception ex) { s.Enabled = false; SaveMonitorSettings(id); MessageBox.Show(this, ex.Message, "NortaTia — harmonogram tapet", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
        // The desktop schedule follows the same steps; any exception disables it and shows a
        // warning.
        if (wallpaperSchedule is { Enabled: true } p)
        {
            try
            {
                if (p.Files.Count == 0) { p.Enabled = false; SaveMonitorSettings(null); }
                else if (p.NextChange == default) { p.NextChange = NextWallpaperDate(p, DateTime.Now); SaveMonitorSettings(null); }
                else if (DateTime.Now >= p.NextChange) { ApplyNextWallpaper(p, null); p.NextChange = NextWallpaperDate(p, DateTime.Now); SaveMonitorSettings(null); }
            }
            catch (Exception ex) { p.Enabled = false; SaveMonitorSettings(null); MessageBox.Show(this, ex.Message, "NortaTia — harmonogram tapet", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
        // Stops the timer once no schedule is enabled; StartWallpaperTimer restarts it.
        if (!monitorSchedules.Values.Any(x => x.Enabled) && wallpaperSchedule?.Enabled != true)
            wallpaperTimer?.Stop();
    }

    /// <summary>
    /// Prunes missing files and throws when none remain, which the tick handler treats by disabling
    /// the schedule.
    /// </summary>
    private void ApplyNextWallpaper(WallpaperScheduleSettings settings, string? id)
    {
        settings.Files.RemoveAll(f => !File.Exists(f));
        if (settings.Files.Count == 0) throw new FileNotFoundException("Brak dostępnych tapet w kolejce.");
        int next;
        if (settings.Random && settings.Files.Count > 1)
        {
            // Draws from Count-1 values and shifts past the current index, so the same wallpaper
            // is never picked twice in a row. With Count 4 and Index 2, Next(3) gives 0..2, and 2
            // becomes 3, so the result is 0, 1 or 3.
            next = wallpaperRandom.Next(settings.Files.Count - 1);
            if (next >= settings.Index && settings.Index >= 0 && settings.Index < settings.Files.Count) next++;
        }
        else next = (settings.Index + 1) % settings.Files.Count;
        // A monitor id sets that monitor's wallpaper; null sets the desktop-wide wallpaper.
        if (id != null) MultiMonitorWallpaper.Set(id, settings.Files[next], settings.Fit); else WindowsWallpaperService.Apply(settings.Files[next], settings.Fit);
        settings.Index = next;
        if (id != null) monitorSelections[id] = settings.Files[next]; else selectedWallpaper = settings.Files[next];
    }

    /// <summary>
    /// Decodes at the requested width and loads fully with OnLoad so the file is not held open.
    /// Freezing makes the image usable across threads, and any failure returns null.
    /// </summary>
    private static BitmapImage? WallpaperThumbnail(string path, int width)
    {
        try { var i = new BitmapImage(); i.BeginInit(); i.UriSource = new Uri(path, UriKind.Absolute); i.CacheOption = BitmapCacheOption.OnLoad; i.DecodePixelWidth = width; i.EndInit(); i.Freeze(); return i; }
        catch { return null; }
    }

    /// <summary>
    /// Lists images from both the downloaded and the bundled folder for a category, skipping
    /// folders that don't exist, and sorts them by full path case-insensitively.
    /// </summary>
    private static IEnumerable<string> GetCategoryWallpapers(string category) => new[] { Path.Combine(WallpaperRoot, category), Path.Combine(BundledWallpaperRoot, category) }.Where(Directory.Exists).SelectMany(Directory.EnumerateFiles).Where(f => new[] { ".png", ".jpg", ".jpeg", ".bmp" }.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase)).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
}
