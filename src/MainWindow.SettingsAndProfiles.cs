/*
 * Persists and restores the window's application settings and named cooling profiles as JSON, and
 * applies profile channels to fan hardware. Settings load into fields and the window's opacity,
 * but startup registration is always re-read from the system rather than taken from the file.
 * Cooling profiles live in two parallel collections, a store keyed by name and a list of names,
 * which load, save and delete keep in step with the file. Loading a profile validates every
 * channel and checks that each saved channel is present. It then asks the user to confirm, applies
 * channels one at a time, and rolls back the ones already applied if a later one fails. A separate
 * pair of helpers pauses the refresh timer around the modal diagnostic report.
 */
using NortaTia.Core;
using System;
using Microsoft.Win32;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Computer = LibreHardwareMonitor.Hardware.Computer;


namespace NortaTia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Applies the startup checkbox change to the system, then records and saves it.
        /// updatingStartupCheckbox is raised while this method resets the checkbox itself, so that
        /// programmatic IsChecked change returns early instead of re-entering here.
        /// </summary>
        private void ChangeStartup(bool enabled, CheckBox checkbox)
        {
            if (updatingStartupCheckbox)
                return;

            try
            {
                SetWindowsStartup(enabled);
                startWithWindows = enabled;
                SaveAppSettings();
            }
            catch (Exception ex)
            {
                // On failure the checkbox goes back to the real registration state rather than the
                // old field value, with the guard flag held around the assignment.
                updatingStartupCheckbox = true;
                startWithWindows = IsRegisteredForStartup();
                checkbox.IsChecked = startWithWindows;
                updatingStartupCheckbox = false;

                MessageBox.Show(
                    Tr("Nie udało się zmienić autostartu: ", "Could not change startup: ") + ex.Message,
                    AppName,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        /// <summary>
        /// Reads saved settings into fields; any read or parse error is swallowed, and the fields
        /// keep whatever values they already had.
        /// </summary>
        private void LoadAppSettings()
        {
            try
            {
                if (File.Exists(AppSettingsFile))
                {
                    var settings = JsonSerializer.Deserialize<AppSettingsData>(File.ReadAllText(AppSettingsFile));
                    if (settings is not null)
                    {
                        // An unknown theme name is ignored, so selectedTheme keeps its prior
                        // value. Language accepts only "ENG"; anything else, including null,
                        // becomes "PL".
                        if (ThemeCatalog.All.Any(t => t.Name == settings.Theme))
                            selectedTheme = settings.Theme;
                        language = settings.Language == "ENG" ? "ENG" : "PL";
                        useFahrenheit = settings.Fahrenheit;
                        // Transparency is held to 20–100 percent. A stored 5 becomes 20, which
                        // gives Opacity 0.2 below.
                        transparencyPercent = Math.Clamp(settings.Transparency, 20, 100);
                        startMinimized = settings.StartMinimized;
                        minimizeToTrayEnabled = settings.MinimizeToTray;
                    }
                }
            }
            catch { }

            // Autostart pozostaje źródłem prawdy w systemie.
            startWithWindows = IsRegisteredForStartup();
            // Runs even when the file is missing or unreadable, so Opacity always matches
            // transparencyPercent after loading.
            Opacity = transparencyPercent / 100.0;
        }

        /// <summary>
        /// Writes the current setting fields to JSON and silently ignores failures.
        /// StartWithWindows is written, but LoadAppSettings ignores it in favour of
        /// IsRegisteredForStartup.
        /// </summary>
        private void SaveAppSettings()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(AppSettingsFile)!);
                var settings = new AppSettingsData
                {
                    Theme = selectedTheme,
                    Language = language,
                    Fahrenheit = useFahrenheit,
                    Transparency = transparencyPercent,
                    StartWithWindows = startWithWindows,
                    StartMinimized = startMinimized,
                    MinimizeToTray = minimizeToTrayEnabled
                };
                // The JSON goes to a .tmp file first and is then moved over the real file with
                // overwrite, so an interrupted write does not leave a truncated settings file in
                // place.
                var tmpSettings = AppSettingsFile + ".tmp";
                File.WriteAllText(tmpSettings, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(tmpSettings, AppSettingsFile, true);
            }
            catch { }
        }

        /// <summary>
        /// Restores default settings, disables startup, clears lighting state and its file, and
        /// optionally deletes cooling profiles. Each step reports its own error and carries on, so
        /// one failure does not stop the others, and the final save always runs.
        /// </summary>
        private void ResetApplicationSettings(bool deleteProfiles)
        {
            try
            {
                SetWindowsStartup(false);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Tr("Nie udało się wyłączyć autostartu: ", "Could not disable startup: ") + ex.Message,
                    AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            selectedTheme = "Chameleon Purple";
            language = "PL";
            useFahrenheit = false;
            // Re-read after the disable attempt, so if SetWindowsStartup threw, the field reflects
            // whatever registration remains.
            startWithWindows = IsRegisteredForStartup();
            startMinimized = false;
            minimizeToTrayEnabled = false;
            transparencyPercent = 100;
            Opacity = 1.0;

            lightingSettings.Clear();
            lastLightingControllerId = "";
            try
            {
                if (File.Exists(LightingSettingsFile)) File.Delete(LightingSettingsFile);
            }
            catch (Exception ex) { MessageBox.Show("RGB settings: " + ex.Message); }

            // The file is deleted before the in-memory collections are cleared; if the delete
            // throws, the collections keep their contents, matching the file still on disk.
            if (deleteProfiles)
            {
                try
                {
                    if (File.Exists(CoolingProfilesFile)) File.Delete(CoolingProfilesFile);
                    coolingProfileStore.Clear();
                    coolingProfiles.Clear();
                    rgbProfiles.Clear();
                    combinedProfiles.Clear();
                }
                catch (Exception ex) { MessageBox.Show("Cooling profiles: " + ex.Message); }
            }

            SaveAppSettings();
        }
        /// <summary>
        /// Path to cooling-profiles.json in the NortaTia folder under the user's local application
        /// data; the directory is created on demand before each write.
        /// </summary>
        private static string CoolingProfilesFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NortaTia", "cooling-profiles.json");

        /// <summary>
        /// Rebuilds both profile collections from the file. Entries with a blank name or a null
        /// channel list are skipped, and a name already in the store is skipped, so the first
        /// occurrence wins. A missing file leaves both collections empty. A read or parse error
        /// shows a message and keeps whatever was added before the failure.
        /// </summary>
        private void LoadCoolingProfileNames()
        {
            coolingProfileStore.Clear();
            coolingProfiles.Clear();
            try
            {
                if (!File.Exists(CoolingProfilesFile)) return;
                // A JSON literal null deserializes to null and is treated as an empty list.
                var loaded = JsonSerializer.Deserialize<List<CoolingProfileData>>(File.ReadAllText(CoolingProfilesFile))
                    ?? new List<CoolingProfileData>();
                foreach (var profile in loaded)
                {
                    if (string.IsNullOrWhiteSpace(profile.Name) || profile.Channels is null || coolingProfileStore.ContainsKey(profile.Name)) continue;
                    coolingProfileStore.Add(profile.Name, profile);
                    coolingProfiles.Add(profile.Name);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Tr("Nie udało się odczytać profili chłodzenia: ", "Could not read cooling profiles: ") + ex.Message);
            }
        }

        /// <summary>
        /// Prompts for a name, snapshots every controllable fan channel plus the GPU fan if
        /// available, adds the snapshot to the store and rewrites the whole file. The name list is
        /// updated only after the write succeeds, and on failure the store entry is removed, so the
        /// store, the list and the file stay in step.
        /// </summary>
        private bool SaveCoolingProfile()
        {
            var name = AskProfileName(Tr("Profil chłodzenia", "Cooling profile"));
            if (string.IsNullOrWhiteSpace(name)) return false;
            if (coolingProfileStore.ContainsKey(name))
            {
                ShowNotice(Tr("Profil o tej nazwie już istnieje.", "A profile with this name already exists."));
                return false;
            }

            // Motherboard channels are deduplicated case-insensitively by control id;
            // GpuControlKey is appended separately when gpuFanControl reports itself available.
            var ids = liveFans.Where(f => f.CanControl && !string.IsNullOrWhiteSpace(f.ControlId)).Select(f => f.ControlId).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (gpuFanControl.IsAvailable) ids.Add(GpuControlKey);
            if (ids.Count == 0)
            {
                ShowNotice(Tr("Brak dostępnych kanałów sterowania wentylatorami.", "No controllable fan channels are available."));
                return false;
            }

            var profile = new CoolingProfileData { Name = name };
            foreach (var id in ids) profile.Channels.Add(CaptureCoolingChannel(id));
            coolingProfileStore.Add(name, profile);

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CoolingProfilesFile)!);
                // The file always holds every profile in the store, not just the new one.
                var json = JsonSerializer.Serialize(coolingProfileStore.Values.ToList(), new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(CoolingProfilesFile, json);
                coolingProfiles.Add(name);
                ShowNotice(Tr("Zapisano profil chłodzenia.", "Cooling profile saved."));
                return true;
            }
            catch (Exception ex)
            {
                coolingProfileStore.Remove(name);
                MessageBox.Show(Tr("Nie udało się zapisać profilu: ", "Could not save profile: ") + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes the file without the named profile first and only then removes the profile from
        /// memory, so a failed write leaves both the file and the collections unchanged. Returns
        /// false for unknown names or when the user declines.
        /// </summary>
        private bool DeleteCoolingProfile(string name)
        {
            if (!coolingProfileStore.ContainsKey(name)) return false;
            if (!ConfirmThemed(Tr("Usunąć zapisany profil chłodzenia „", "Delete saved cooling profile ‘") + name + Tr("”?", "’?"))) return false;
            try
            {
                var remaining = coolingProfileStore.Values.Where(p => !string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
                Directory.CreateDirectory(Path.GetDirectoryName(CoolingProfilesFile)!);
                var json = JsonSerializer.Serialize(remaining, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(CoolingProfilesFile, json);
                coolingProfileStore.Remove(name);
                coolingProfiles.RemoveAll(p => string.Equals(p, name, StringComparison.OrdinalIgnoreCase));
                ShowNotice(Tr("Usunięto profil chłodzenia.", "Cooling profile deleted."));
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(Tr("Nie udało się usunąć profilu: ", "Could not delete profile: ") + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Snapshots a channel's current settings, falling back to "Auto (BIOS)", 65 percent and
        /// the default curve when the id has no stored value. The curve array is cloned so later
        /// edits in fanCurves do not alter the snapshot.
        /// </summary>
        private CoolingChannelData CaptureCoolingChannel(string id) => new()
        {
            Id = id,
            Mode = fanModes.GetValueOrDefault(id, "Auto (BIOS)"),
            Percent = fanPercents.GetValueOrDefault(id, 65),
            Curve = fanCurves.TryGetValue(id, out var curve) ? (int[])curve.Clone() : DefaultFanCurve(),
            Source = EffectiveFanTemperatureSource(id, null)
        };

        /// <summary>
        /// Applies a profile in stages: structural validation, availability of every saved channel,
        /// per-channel speed checks, user confirmation, then application with rollback. No fan
        /// setting changes until every check and the confirmation have passed.
        /// </summary>
        private bool LoadCoolingProfile(string name)
        {
            if (!coolingProfileStore.TryGetValue(name, out var profile)) return false;
            var channels = profile.Channels;
            // Rejects the whole profile if any channel has a blank id, an unknown mode or source,
            // or a percent outside 0–100. It also rejects curves that are not exactly seven values
            // each in 0–100, and two channels sharing an id when case is ignored.
            if (channels is null || channels.Count == 0 ||
                channels.Any(c => c is null || string.IsNullOrWhiteSpace(c.Id) ||
                    c.Mode is not ("Auto (BIOS)" or "Manual" or "Curve") ||
                    c.Percent is < 0 or > 100 || c.Curve is null || c.Curve.Length != 7 ||
                    c.Curve.Any(v => v is < 0 or > 100) ||
                    c.Source is not ("CPU" or "GPU" or "MB" or "HDD")) ||
                channels.Select(c => c.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != channels.Count)
            {
                MessageBox.Show(Tr("Profil zawiera nieprawidłowe dane.", "The profile contains invalid data."));
                return false;
            }

            var available = liveFans.Where(f => f.CanControl && !string.IsNullOrWhiteSpace(f.ControlId))
                .Select(f => f.ControlId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (gpuFanControl.IsAvailable) available.Add(GpuControlKey);
            // Every saved channel must be controllable now. A profile that includes a GPU fan
            // fails here on a machine where gpuFanControl is unavailable, and the message lists
            // the missing ids.
            var missing = channels.Where(c => !available.Contains(c.Id)).Select(c => c.Id).ToArray();
            if (missing.Length > 0)
            {
                MessageBox.Show(Tr("Nie wszystkie zapisane wentylatory są dostępne:\n", "Some saved fan channels are unavailable:\n") + string.Join("\n", missing));
                return false;
            }

            foreach (var channel in channels)
            {
                // Manual channels below 20 percent are refused. A Curve channel needs a live
                // temperature reading, and at that temperature its curve must interpolate to at
                // least 20 percent; a curve giving 15 at the current temperature is refused.
                if (channel.Mode == "Manual" && channel.Percent < 20)
                {
                    MessageBox.Show(Tr("Prędkość ręczna musi wynosić co najmniej 20%.", "Manual speed must be at least 20%."));
                    return false;
                }
                if (channel.Mode == "Curve" &&
                    !(FanCurveTemperature(EffectiveFanTemperatureSource(channel.Id, channel.Source)) is double temp &&
                      InterpolateFanCurve(channel.Curve, temp) >= 20))
                {
                    MessageBox.Show(Tr("Brak temperatury lub nieprawidłowa krzywa dla: ", "Temperature unavailable or invalid curve for: ") + channel.Id);
                    return false;
                }
            }

            if (!ConfirmThemed(Tr("Zastosować profil chłodzenia „", "Apply cooling profile ‘") + name + Tr("”?", "’?"))) return false;
            // Current settings of each profile channel are captured before anything changes, to
            // serve as the rollback target.
            var previous = channels.Select(c => CaptureCoolingChannel(c.Id)).ToList();
            var applied = new List<CoolingChannelData>();
            // Curve arming and last outputs are dropped for all profile channels first, so no
            // curve logic drives a channel while the profile is being applied.
            foreach (var channel in channels)
            {
                armedFanCurves.Remove(channel.Id);
                lastCurveOutputs.Remove(channel.Id);
            }
            foreach (var channel in channels)
            {
                if (!ApplyCoolingChannel(channel, out var error))
                {
                    // On failure, channels applied so far are set back from the snapshot, and each
                    // channel that was in Curve mode before gets its curve re-armed. The message
                    // ends with the error from the failed channel.
                    foreach (var old in previous.Where(p => applied.Any(a => a.Id == p.Id))) ApplyCoolingChannel(old, out _);
                    foreach (var old in previous.Where(p => p.Mode == "Curve")) armedFanCurves.Add(old.Id);
                    MessageBox.Show(Tr("Nie udało się wczytać profilu. Przywrócono poprzednie ustawienia tam, gdzie było to możliwe.\n", "Could not apply the profile. Previous settings were restored where possible.\n") + error);
                    return false;
                }
                applied.Add(channel);
            }
            RefreshHardware();
            return true;
        }

        /// <summary>
        /// Sets one channel on the hardware and, on success, records its mode, percent, curve and
        /// source in the per-channel dictionaries. Curve mode computes the starting speed from the
        /// current temperature. The GPU path clamps non-auto speeds to its reported range, while
        /// motherboard channels go through hardware and count as failed when hardware is null.
        /// </summary>
        private bool ApplyCoolingChannel(CoolingChannelData channel, out string error)
        {
            error = "";
            var isGpu = channel.Id == GpuControlKey;
            var temperature = channel.Mode == "Curve" ? FanCurveTemperature(EffectiveFanTemperatureSource(channel.Id, channel.Source)) : null;
            if (channel.Mode == "Curve" && temperature is null)
            {
                error = Tr("Brak odczytu temperatury źródła krzywej dla: ", "Curve temperature source is unavailable for: ") + channel.Id;
                return false;
            }

            var percent = channel.Mode == "Curve" ? InterpolateFanCurve(channel.Curve, temperature!.Value) : channel.Percent;
            if (isGpu && channel.Mode != "Auto (BIOS)") percent = Math.Clamp(percent, gpuFanControl.MinimumPercent, gpuFanControl.MaximumPercent);
            var applied = isGpu
                ? (channel.Mode == "Auto (BIOS)" ? gpuFanControl.RestoreAuto(out error) : gpuFanControl.SetManual(percent, out error))
                : (channel.Mode == "Auto (BIOS)" ? hardware?.RestoreDefault(channel.Id) : hardware?.SetManual(channel.Id, percent)) == true;
            if (!applied)
            {
                // The motherboard calls give no message, so the channel id becomes the error text.
                if (string.IsNullOrWhiteSpace(error)) error = channel.Id;
                return false;
            }

            fanModes[channel.Id] = channel.Mode;
            // fanPercents keeps the profile's manual percent even in Curve mode; the interpolated
            // value is stored only in lastCurveOutputs.
            fanPercents[channel.Id] = channel.Percent;
            fanCurves[channel.Id] = (int[])channel.Curve.Clone();
            fanTemperatureSources[channel.Id] = EffectiveFanTemperatureSource(channel.Id, channel.Source);
            armedFanCurves.Remove(channel.Id);
            lastCurveOutputs.Remove(channel.Id);
            if (channel.Mode == "Curve")
            {
                armedFanCurves.Add(channel.Id);
                lastCurveOutputs[channel.Id] = percent;
            }
            // touchedPwmControls tracks motherboard channels this code has moved off BIOS control;
            // returning one to Auto removes it. GPU channels are never added.
            if (!isGpu)
            {
                if (channel.Mode == "Auto (BIOS)") touchedPwmControls.Remove(channel.Id);
                else touchedPwmControls.Add(channel.Id);
            }
            return true;
        }

        /// <summary>
        /// Hands the monitoring Computer to the diagnostics and throws if monitoring has not been
        /// set up.
        /// </summary>
        internal Computer GetDiagnosticComputer() => fenrovioComputer ?? throw new InvalidOperationException("Monitoring sprzętu nie został zainicjalizowany.");

        /// <summary>
        /// Stops the refresh timer and reports whether it had been running, so the caller can later
        /// restore exactly the prior state.
        /// </summary>
        internal bool PauseMonitoringForDiagnosticScan()
        {
            bool wasRunning = refreshTimer.IsEnabled;
            refreshTimer.Stop();
            return wasRunning;
        }

        internal void ResumeMonitoringAfterDiagnosticScan(bool wasRunning)
        {
            // Restarts only when the timer was running before and the window is still loaded, so a
            // scan started while monitoring was paused, or one that ends after the window closed,
            // does not start the timer.
            if (wasRunning && IsLoaded)
                refreshTimer.Start();
        }

        private void OpenDiagnosticReport_Click(object sender, RoutedEventArgs e)
        {
            // Only the Cooling, Lighting and Monitoring pages open the report. The dialog is
            // modal, and finally resumes the timer even if the window throws.
            if (current is not ("Cooling" or "Lighting" or "Monitoring")) return;
            bool monitoringWasRunning = PauseMonitoringForDiagnosticScan();
            try
            {
                new DiagnosticReportWindow(this, current).ShowDialog();
            }
            finally
            {
                ResumeMonitoringAfterDiagnosticScan(monitoringWasRunning);
            }
        }

    }
}
