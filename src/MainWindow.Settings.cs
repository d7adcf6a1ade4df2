using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NortaTia.Core;

namespace NortaTia;

public partial class MainWindow
{
    /// <summary>
    /// Builds the settings page. Each control writes its field, saves with SaveAppSettings and
    /// shows the change at once; values are set before the handlers are attached, so building the
    /// page saves nothing.
    /// </summary>
    void Settings()
    {
        // The initializer sets ItemsSource before SelectedItem, and the selection depends on that
        // order; a selected value that is not in the list leaves the box empty.
        ComboBox Choice(IEnumerable<string> items, string selected) => new() { ItemsSource = items.ToList(), SelectedItem = selected, Width = 300, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 14) };
        CheckBox Check(string text, bool value) => new() { Content = text, IsChecked = value, FontSize = 14, Margin = new Thickness(0, 0, 0, 12), Foreground = (Brush)FindResource("TextBrush") };

        var theme = Choice(ThemeCatalog.All.Select(t => t.Name), selectedTheme);
        theme.SelectionChanged += (_, _) =>
        {
            // A cleared selection raises the event with no item, so it is ignored.
            if (theme.SelectedItem is not string name) return;
            selectedTheme = name;
            SaveAppSettings();
            // The theme is saved before it is applied, and the page is rebuilt only after that.
            ApplyTheme();
            ShowPage();
        };
        var lang = Choice(["PL", "ENG"], language);
        lang.SelectionChanged += (_, _) =>
        {
            if (lang.SelectedItem is not string code) return;
            language = code;
            SaveAppSettings();
            // Navigation labels are updated before the page is rebuilt, so both show the new
            // language.
            UpdateNavigation();
            ShowPage();
        };
        var fahrenheit = Check(Tr("Temperatury w stopniach Fahrenheita (°F)", "Temperatures in degrees Fahrenheit (°F)"), useFahrenheit);
        // Click fires only on user clicks, not when IsChecked is set in code, so only the user's
        // choice is saved.
        fahrenheit.Click += (_, _) => { useFahrenheit = fahrenheit.IsChecked == true; SaveAppSettings(); };
        var transparencyLabel = Txt(Tr("Przezroczystość okna: ", "Window opacity: ") + transparencyPercent + " %", 14, false);
        // The minimum of 20 matches the clamp in LoadAppSettings; snapping at step 1 keeps the
        // value a whole number.
        var transparency = new Slider { Minimum = 20, Maximum = 100, Value = transparencyPercent, Width = 300, HorizontalAlignment = HorizontalAlignment.Left, IsSnapToTickEnabled = true, TickFrequency = 1, Margin = new Thickness(0, 0, 0, 14) };
        transparency.ValueChanged += (_, _) =>
        {
            transparencyPercent = (int)Math.Round(transparency.Value);
            // For example, 75 gives an Opacity of 0.75.
            Opacity = transparencyPercent / 100.0;
            transparencyLabel.Text = Tr("Przezroczystość okna: ", "Window opacity: ") + transparencyPercent + " %";
            SaveAppSettings();
        };
        Add(Card(Txt(Tr("Wygląd", "Appearance"), 18, true),
            Txt(Tr("Motyw", "Theme"), 14, false), theme,
            Txt(Tr("Język", "Language"), 14, false), lang,
            fahrenheit, transparencyLabel, transparency));

        var startup = Check(Tr("Uruchamiaj z systemem Windows", "Start with Windows"), startWithWindows);
        // ChangeStartup saves on success and puts the box back to the real state on failure.
        startup.Checked += (_, _) => ChangeStartup(true, startup);
        // Checked and Unchecked also fire when ChangeStartup resets the box in code; its guard
        // flag stops that from writing the registry again.
        startup.Unchecked += (_, _) => ChangeStartup(false, startup);
        var minimized = Check(Tr("Uruchamiaj zminimalizowany", "Start minimized"), startMinimized);
        minimized.Click += (_, _) => { startMinimized = minimized.IsChecked == true; SaveAppSettings(); };
        var tray = Check(Tr("Minimalizuj do zasobnika systemowego", "Minimize to the system tray"), minimizeToTrayEnabled);
        tray.Click += (_, _) => { minimizeToTrayEnabled = tray.IsChecked == true; SaveAppSettings(); };
        Add(Card(Txt(Tr("Uruchamianie", "Startup"), 18, true), startup, minimized, tray));

        void Reset(bool deleteProfiles)
        {
            // The theme is reapplied because the reset replaced it with the default, and the page
            // is rebuilt to show the reset values.
            ResetApplicationSettings(deleteProfiles);
            ApplyTheme();
            ShowPage();
        }
        var actions = new WrapPanel();
        actions.Children.Add(Btn(Tr("Przywróć ustawienia domyślne", "Restore default settings"), () => Reset(false)));
        actions.Children.Add(Btn(Tr("Przywróć i usuń profile", "Restore and delete profiles"), () => Reset(true)));
        Add(Card(Txt(Tr("Reset", "Reset"), 18, true),
            Txt(Tr("Przywraca motyw, język, jednostki, przezroczystość i opcje uruchamiania oraz usuwa zapisane ustawienia RGB.", "Restores the theme, language, units, opacity and startup options, and removes the saved RGB settings."), 13, false),
            actions));
    }
}
