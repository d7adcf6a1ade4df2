/*
 * Builds the lighting page of the main window. The page has a controller and zone picker, a 24 by
 * 8 colour palette, two colour tiles with hex boxes, a per-vendor effect list with Thermaltake
 * port options, a 120-LED animated preview, and brightness and speed sliders. Several actions
 * (runEffect, queueColorUpdate, applySelectedEffect, refreshVendorEffects,
 * restoreControllerSettings) start as empty lambdas and get their real bodies later. Lambdas
 * capture the variable rather than its value, so handlers attached before a reassignment still
 * call the final body. Live edits reach the device through liveTimer, and controllers are
 * discovered last, once every control and handler is in place.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using NortaTia.Core;

namespace NortaTia;

public partial class MainWindow
{
    /// <summary>
    /// Builds the page once and hands it to Add at the end. The fields it assigns are read by the
    /// partial class's other members that it calls, such as RefreshModes, RefreshPixelState and
    /// RestoreControllerSettings.
    /// </summary>
    private void Lighting()
    {
        var root = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        // Created first because the swatch handlers, the selection-reset handlers and the preview
        // timer all route through it. Near the end it also receives the final runEffect and
        // queueColorUpdate delegates.
        lightingPage = new LightingPage(this);
        // Guards queueColorUpdate from saving while settings are being restored:
        // SelectRgbController and RestoreControllerSettings raise it while they fill the controls.
        restoringLightingSettings = false;
        controllerHeading = Txt(Tr("Kontrolery RGB/ARGB", "RGB/ARGB controllers"), 16, true);
        status = Txt(Tr("Sprawdzanie połączenia...", "Checking connection..."), 13, false);
        status.TextWrapping = TextWrapping.Wrap;
        status.Visibility = Visibility.Collapsed;
        controllerChoice = new ComboBox { MinWidth = 220, MaxWidth = 340, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8) };
        zone = new ComboBox { MinWidth = 220, MaxWidth = 340, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        // Both stay empty until DiscoverRgb runs at the end. Until then, ElementAtOrDefault in the
        // controller handler yields null for any index.
        activeRgbController = null;
        availableControllers = [];
        hex = new TextBox { Text = "#FF0000", Width = 140, Margin = new Thickness(0, 0, 12, 0) };
        hex2 = new TextBox { Text = "#FF6500", Width = 140, Margin = new Thickness(0, 0, 12, 0) };
        // The background 255,101,0 is the same colour as hex2's starting text #FF6500, just as the
        // red of preview below matches #FF0000 in hex.
        preview2 = new System.Windows.Controls.Border
        {
            Width = 46,
            Height = 32,
            CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255,101,0)),
            BorderBrush = (System.Windows.Media.Brush)FindResource("CardEdgeBrush"),
            BorderThickness = new Thickness(1)
        };
        // 1 means colour 1 is being edited. The focus, tile and preview handlers below switch it
        // between 1 and 2.
        activeColor = 1;
        preview = new System.Windows.Controls.Border
        {
            Width = 46,
            Height = 32,
            CornerRadius = new CornerRadius(6),
            Background = System.Windows.Media.Brushes.Red,
            BorderBrush = (System.Windows.Media.Brush)FindResource("CardEdgeBrush"),
            BorderThickness = new Thickness(1)
        };
        hex.TextChanged += Hex_TextChanged;
        hex2.GotKeyboardFocus += (_, _) => activeColor = 2;
        hex.GotKeyboardFocus += (_, _) => activeColor = 1;
        hex2.TextChanged += Hex2_TextChanged;
        preview2.Cursor = System.Windows.Input.Cursors.Hand;
        preview2.MouseLeftButtonUp += PickColor2_Click;
        preview.Cursor = System.Windows.Input.Cursors.Hand;
        preview.MouseLeftButtonUp += PickColor1_Click;
        // 24 columns by 8 rows gives 192 swatches, filled row by row.
        var palette = new System.Windows.Controls.Primitives.UniformGrid { Columns = 24, Rows = 8, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, Margin = new Thickness(0, 4, 0, 10) };
        for (var r = 0; r < 8; r++)
            for (var c = 0; c < 24; c++)
            {
                // In HSV terms, the hue steps 15 degrees per column (360/24). Row 0 has saturation
                // 0 and value falling from 1 at column 0 to 1-23/25 = 0.08 at column 23, which
                // makes a grey ramp. Rows 1 to 7 are fully saturated, with value 1-(r-1)*0.12,
                // from 1.0 on row 1 down to 0.28 on row 7.
                var colorValue = HsvToRgb(c * 360.0 / 24, r == 0 ? 0 : 1, r == 0 ? 1 - c / 25.0 : 1 - (r - 1) * .12);
                var swatch = new System.Windows.Controls.Border
                {
                    Height = 26,
                    Margin = new Thickness(2),
                    CornerRadius = new CornerRadius(4),
                    Background = new SolidColorBrush(colorValue),
                    BorderBrush = (System.Windows.Media.Brush)FindResource("CardEdgeBrush"),
                    BorderThickness = new Thickness(1),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                // colorValue is declared inside the loop body, so each swatch's two handlers see
                // that swatch's own colour. Handlers on one element run in the order they were
                // added, so paletteColor is set before OnSwatchClicked runs.
                swatch.MouseLeftButtonUp += (_, _) => paletteColor = colorValue;
                swatch.MouseLeftButtonUp += new SwatchClickHandler { color = colorValue, owner = lightingPage }.OnSwatchClicked;
                palette.Children.Add(swatch);
            }
        var c1 = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        c1.Children.Add(hex);
        c1.Children.Add(preview);
        var c2 = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        c2.Children.Add(hex2);
        c2.Children.Add(preview2);
        var colorGrid = new System.Windows.Controls.Grid { Margin = new Thickness(0, 24, 0, 0) };
        colorGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        colorGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var s1 = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var c1Label = Txt(Tr("Wybierz 1 kolor", "Choose color 1"), 14, true);
        c1Label.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        s1.Children.Add(c1Label);
        s1.Children.Add(c1);
        var s2 = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var c2Label = Txt(Tr("Wybierz 2 kolor", "Choose color 2"), 14, true);
        c2Label.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        s2.Children.Add(c2Label);
        s2.Children.Add(c2);
        // The tiles have no background here. tileAccent and UpdateTileSelection decide how they
        // look.
        tileOne = new System.Windows.Controls.Border { Child = s1, CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 25, 14, 25), Margin = new Thickness(8, 0, 8, 0), Cursor = System.Windows.Input.Cursors.Hand };
        tileTwo = new System.Windows.Controls.Border { Child = s2, CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 25, 14, 25), Margin = new Thickness(8, 0, 8, 0), Cursor = System.Windows.Input.Cursors.Hand };
        // First throws if no theme matches selectedTheme, so it has to be a name that
        // ThemeCatalog.All contains.
        var accentColor = ThemeCatalog.Brush(ThemeCatalog.All.First(theme => theme.Name == selectedTheme).Accent).Color;
        tileAccent = accentColor;
        // Clicking a tile, focusing its hex box and pressing its preview all run the same three
        // steps for that colour. That keeps the highlighted tile and activeColor in step whichever
        // control the user touches.
        tileOne.MouseLeftButtonDown += (_, _) => { tileAccent = primaryColor; SetRgb(hex, tileOne, primaryColor); activeColor = 1; };
        tileTwo.MouseLeftButtonDown += (_, _) => { tileAccent = secondaryColor; SetRgb(hex2, tileTwo, secondaryColor); activeColor = 2; };
        hex.GotKeyboardFocus += (_, _) => { tileAccent = primaryColor; SetRgb(hex, tileOne, primaryColor); activeColor = 1; };
        hex2.GotKeyboardFocus += (_, _) => { tileAccent = secondaryColor; SetRgb(hex2, tileTwo, secondaryColor); activeColor = 2; };
        preview.MouseLeftButtonDown += (_, _) => { tileAccent = primaryColor; SetRgb(hex, tileOne, primaryColor); activeColor = 1; };
        preview2.MouseLeftButtonDown += (_, _) => { tileAccent = secondaryColor; SetRgb(hex2, tileTwo, secondaryColor); activeColor = 2; };
        // tileOne keeps the default column 0, so the tiles sit side by side in the two equal star
        // columns.
        System.Windows.Controls.Grid.SetColumn(tileTwo, 1);
        colorGrid.Children.Add(tileOne);
        colorGrid.Children.Add(tileTwo);
        // Called only after both tiles exist and tileAccent holds the theme's accent.
        UpdateTileSelection();
        // Range 0 to 100, starting at 80. The width limits set here are replaced when the slider
        // moves into the parameters card.
        brightness = new System.Windows.Controls.Slider { Minimum = 0, Maximum = 100, Value = 80, MinWidth = 220, MaxWidth = 430, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        var colorButtons = new System.Windows.Controls.WrapPanel { Margin = new Thickness(0, 70, 0, 8), HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        Action refreshVendorEffects = () => { };
        Action restoreControllerSettings = () => { };
        // Added before the lambda below, so the page's reset runs first on each selection change.
        controllerChoice.SelectionChanged += lightingPage.OnControllerSelectionReset;
        controllerChoice.SelectionChanged += (_, _) => {
            // The order matters here. Zones are refreshed for the chosen controller before the
            // protection checks may clear activeRgbController, and settings are restored before
            // the mode and effect list are refreshed. The list holds the controllers' names, in
            // the order of availableControllers.
            activeRgbController = availableControllers.ElementAtOrDefault(controllerChoice.SelectedIndex);
            SelectRgbController(controllerChoice.SelectedIndex);
            if (RuntimeState.ProtectPrism() && activeRgbController?.Type == RgbControllerType.PrismHid) activeRgbController = null;
            if (RuntimeState.ProtectCooling() && activeRgbController?.Type == RgbControllerType.NzxtKrakenProgramming) activeRgbController = null;
            // The else belongs to the inner if, so the log line is written only when the dialog is
            // declined. The result of TryStartCoolerCooldown is not checked here.
            if (activeRgbController?.Type == RgbControllerType.NzxtKrakenProgramming) if (CallbackDialog(AppText.CooldownProgrammingConfirm, UiMode.Caution)) TryStartCoolerCooldown(); else AppendLog("Sterowanie diodami CPU wymaga zakończenia cooldownu.");
            restoreControllerSettings();
            RefreshControllerMode();
            refreshVendorEffects();
        };
        Action runEffect = () => { };
        Action queueColorUpdate = () => { };
        Func<bool> applySelectedEffect = () => false;
        // Each of the apply, off and effect actions sets all three flags. The hex handlers then
        // decide from effectActive and staticActive whether an edit calls runEffect.
        effectActive = false;
        staticActive = false;
        rgbOff = false;
        // A local captured by the liveTimer tick. It keeps a second tick from starting a write
        // while one is still running.
        var liveWriteBusy = false;
        var apply = Btn(Tr("Ustaw kolor", "Apply color"), () => {
            if (RuntimeState.ProtectPrism()) return;
            if (NzxtLeaseBlocked()) return;
            // Declining the dialog or failing to start the cooldown stops the apply before any
            // flag changes.
            if (activeRgbController?.Type == RgbControllerType.NzxtKrakenProgramming) if (!CallbackDialog(AppText.CooldownProgrammingConfirm, UiMode.Caution) || !TryStartCoolerCooldown()) { AppendLog("Sterowanie diodami CPU wyłączone w cooldownie."); return; }
            // Apply color is what turns RGB back on after Turn off RGB.
            rgbOff = false;
            effectActive = false;
            staticActive = true;
            // StoreOperation and the success log run only if ApplyLivePreview and runEffect return
            // without throwing. Any exception is logged with an "RGB: " prefix instead.
            try { ApplyLivePreview(); runEffect(); StoreOperation("Kolor RGB"); AppendLog(string.Format(Tr("RGB ustawiony:\n{0}, {1}", "RGB set:\n{0}, {1}"), primaryColor, secondaryColor)); }
            catch (Exception exception) { AppendLog("RGB: " + exception.Message); }
        });
        var off = Btn(Tr("Wyłącz RGB", "Turn off RGB"), () => {
            if (RuntimeState.ProtectPrism()) return;
            if (NzxtLeaseBlocked()) return;
            // The same cooldown gate as Apply color, joined into one condition here.
            if (activeRgbController?.Type == RgbControllerType.NzxtKrakenProgramming && (!CallbackDialog(AppText.CooldownProgrammingConfirm, UiMode.Caution) || !TryStartCoolerCooldown())) { AppendLog("Sterowanie diodami CPU wyłączone w cooldownie."); return; }
            rgbOff = true;
            effectActive = false;
            staticActive = false;
            // The Kraken in programming mode is not written here. For any other controller,
            // activeRgbController must not be null, because the ! only silences the compiler
            // check.
            // A failed write leaves its error in the status line, so success is said only
            // after a write that went through.
            if (activeRgbController?.Type != RgbControllerType.NzxtKrakenProgramming) { WriteActiveRgb(new RgbControllerDevice(activeRgbController!), true); if (status.Visibility == Visibility.Visible) return; }
            AppendLog(Tr("RGB wyłączony dla wybranego kontrolera.", "RGB turned off for the selected controller."));
        });
        StyleButton(apply, true); StyleButton(off, false);
        colorButtons.Children.Add(apply);
        colorButtons.Children.Add(off);
        // Gives the same spacing to every button added to colorButtons so far.
        foreach (var btn in colorButtons.Children.OfType<Button>()) btn.Margin = new Thickness(0, 0, 10, 8);
        // Children are stacked top to bottom in the order added: heading, status, controller list,
        // zone list, palette and tiles.
        var left = new StackPanel();
        left.Children.Add(controllerHeading);
        left.Children.Add(status);
        left.Children.Add(controllerChoice);
        left.Children.Add(zone);
        var paletteLabel = Txt(Tr("Paleta RGB — wybierz kolor", "RGB palette — choose a color"), 14, true);
        paletteLabel.Margin = new Thickness(0, 16, 0, 0);
        left.Children.Add(paletteLabel);
        left.Children.Add(palette);
        left.Children.Add(colorGrid);
        // The minimum is 1, not 0, and the value starts at 50.
        speed = new System.Windows.Controls.Slider { Minimum = 1, Maximum = 100, Value = 50, MinWidth = 220, MaxWidth = 430, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        // Two star columns share the width 3 to 1.15 around a fixed 16 px gap. For example, at
        // 1000 px the 984 px left over splits into about 711 px and 273 px. The right column never
        // goes below 255 px.
        var tools = new System.Windows.Controls.Grid { Margin = new Thickness(0, 8, 0, 0) };
        tools.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        tools.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(16) });
        tools.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star), MinWidth = 255 });
        // The card fills the star row and the buttons take the auto row beneath it. The MinHeight
        // binding set later stretches this grid to the right column's height, which pushes the
        // buttons to the bottom.
        var leftColumn = new System.Windows.Controls.Grid();
        leftColumn.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        leftColumn.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
        var basicCard = Card(left);
        basicCard.Margin = new Thickness(0);
        System.Windows.Controls.Grid.SetRow(basicCard, 0);
        leftColumn.Children.Add(basicCard);
        colorButtons.Margin = new Thickness(0, 18, 0, 0);
        System.Windows.Controls.Grid.SetRow(colorButtons, 1);
        leftColumn.Children.Add(colorButtons);
        System.Windows.Controls.Grid.SetColumn(leftColumn, 0);
        tools.Children.Add(leftColumn);

        var effectOptions = new StackPanel();
        effectOptions.Children.Add(Txt(Tr("Efekty RGB", "RGB effects"), 18, true));
        effects = new System.Windows.Controls.ComboBox { Margin = new Thickness(0, 8, 0, 10), MinHeight = 34 };
        // Each entry is a display name, a device mode code and a flag. The flag is set on the
        // rainbow and cycling modes, which do not use the chosen colors. The codes are
        // vendor values and do not follow the list order, for example Corsair uses 255 for off.
        nativeModes =
        [
            ("Statyczny", 1, false), ("Oddychanie", 2, false), ("Miganie", 3, false),
            ("Podwójne miganie", 4, false), ("Błyskawica", 5, false), ("Meteor", 7, false),
            ("Pierścień kolorów", 15, true), ("Podwójny meteor", 17, true),
            ("Pulsowanie koloru (dwa kolory)", 21, false), ("Zmiana kolorów", 22, true),
            ("Fala kolorów (dwa kolory)", 23, false), ("Tęczowa fala", 26, true),
            ("Visor (dwa kolory)", 27, false), ("Tęczowe miganie", 29, true),
            ("Planetarny", 16, true), ("Energia", 18, true), ("Błyskanie (dwa kolory)", 19, false), ("Zegar kolorów", 20, true)
        ];
        // These vendor lists have the same shape as nativeModes. Several use 0 for off, and their
        // codes skip values, such as 240 to 244 for ASUS.
        asusModes = [
            ("Wyłączony", 0, false), ("Statyczny", 1, false), ("Oddychanie", 2, false),
            ("Cykl kolorów", 4, true), ("Tęczowa fala", 5, true),
            ("Stroboskop", 240, false), ("Gwiaździsta noc", 241, false),
            ("Kometa", 242, false), ("Gwiazda", 243, false), ("Przypływ", 244, false)
        ];
        gigabyteModes = [
            ("Wyłączony", 0, false), ("Statyczny", 1, false), ("Oddychanie", 2, false),
            ("Miganie", 3, false), ("Podwójne miganie", 4, false), ("Cykl kolorów", 5, true)
        ];
        asrockModes =
        [
            ("Wyłączony", 0, false), ("Statyczny", 1, false), ("Oddychanie", 2, false),
            ("Stroboskop", 3, false), ("Cykl kolorów", 4, true), ("Losowe kolory", 5, true),
            ("Fala", 7, true), ("Wiosna", 8, true), ("Stos", 9, true),
            ("Cram", 10, true), ("Skanowanie", 11, true), ("Neon", 12, true),
            ("Woda", 13, true), ("Tęcza", 14, true)
        ];
        corsairModes = [
            ("Wyłączony", 255, false), ("Statyczny", 4, false), ("Tęczowa fala", 0, true),
            ("Zmiana kolorów", 1, false), ("Pulsowanie kolorów", 2, false),
            ("Fala kolorów", 3, false), ("Visor", 6, false), ("Marquee", 7, false),
            ("Miganie", 8, false), ("Sekwencja", 9, false), ("Tęcza", 10, true)
        ];
        corsairCoreModes = [("Wyłączony",255,false),("Statyczny",0,false),("Oddychanie",240,false),("Stroboskop",241,false),("Zmiana kolorów",242,false),("Cykl kolorów",243,true),("Pulsowanie dwóch kolorów",244,false)];
        nzxtModes = [
            ("Wyłączony", 0, false), ("Statyczny", 1, false), ("Oddychanie", 2, false),
            ("Pulsowanie", 3, false), ("Przejście kolorów", 4, false), ("Fala widma", 5, true),
            ("Tęczowy przepływ", 6, true), ("Tęczowe pulsowanie", 7, true), ("Gwiaździsta noc", 8, false),
            ("Świeca", 9, false), ("Marquee", 10, false), ("Naprzemienny", 11, false), ("Ruch naprzemienny", 12, false)
        ];
        lianLiModes = [
            ("Wyłączony",0,false),("Statyczny",1,false),("Oddychanie",2,false),
            ("Tęczowe przejście",4,true),("Tęcza",5,true),
            ("Naprzemienny",24,false),("Przypływ",26,true),("Runway",28,true),
            ("Mieszanie",30,false),("Stos",32,true),("Neon",34,true),
            ("Cykl kolorów",35,true),("Meteor",36,true)];
        thermaltakeModes = [("Wyłączony",0,false),("Statyczny",1,false),("Flow",2,true),("Spectrum",3,true),("Ripple",4,false),("Blink",5,false),("Pulse",6,false),("Wave",7,false),("Jednolity kolor każdej diody",8,false)];
        // The Riing Trio list has only off, static and individual LEDs.
        thermaltakeTrioModes = [("Wyłączony",0,false),("Statyczny",1,false),("Indywidualne LED",8,false)];
        razerModes = [("Wyłączony",0,false),("Statyczny",1,false),("Oddychanie",2,false),("Cykl kolorów",3,true),("Tęczowa fala",4,true)];
        // Run once here so the effect list is filled before it joins the card. Later runs go
        // through the captured variable, which gets wrapped further down.
        refreshVendorEffects = RefreshModes;
        refreshVendorEffects();

        restoreControllerSettings = RestoreControllerSettings;
        effectOptions.Children.Add(effects);
        var ttProfileLabel = Txt("Thermaltake Riing Plus — urządzenie podłączone do portu", 12, false);
        ttProfile = new System.Windows.Controls.ComboBox { Margin = new Thickness(0, 2, 0, 10), MinHeight = 30 };
        // Index 0 is the manual setup, selected by default just below.
        foreach (var item in new[] { "Inne / ręczna konfiguracja", "Pacific Lumi Plus — pasek LED", "Pacific W4 / W5 / W6 — blok CPU", "Pacific PR22-D5 Plus — pompa / rezerwuar", "Pacific RL360 / CL360 Plus — zestaw chłodzenia" })
            ttProfile.Items.Add(item);
        ttProfile.SelectedIndex = 0;
        // This sets the starting state only; from here on, the binding makes the label follow the
        // list.
        ttProfileLabel.Visibility = ThermaltakeActive() ? Visibility.Visible : Visibility.Collapsed;
        ttProfile.Visibility = ttProfileLabel.Visibility;
        // The label then follows its list, which RefreshControllerMode shows for a Thermaltake controller.
        ttProfileLabel.SetBinding(VisibilityProperty, new System.Windows.Data.Binding(nameof(Visibility)) { Source = ttProfile });
        effectOptions.Children.Add(ttProfileLabel);
        effectOptions.Children.Add(ttProfile);
        var ttLedCountLabel = Txt("Thermaltake — liczba LED na porcie", 12, false);
        ttLedCount = new System.Windows.Controls.ComboBox { Margin = new Thickness(0, 2, 0, 10), MinHeight = 30 };
        // This runs while building the page, and activeRgbController was set to null above. So the
        // list offered here is 9, 12 and 18 until SelectRgbController picks a Riing Trio, and the
        // pixel label below starts collapsed.
        RefreshTtLedCounts();
        // A profile presets the port's LED count where it is known, then the count is applied.
        ttProfile.SelectionChanged += (sender, e) => { Profile_SelectionChanged(sender, e); ConfigureThermaltakeLedLayout(); };
        // activeRgbController is still null, so the comparison is false and the count list and its
        // label start collapsed. The binding below keeps the label in step afterwards.
        ttLedCountLabel.Visibility = activeRgbController?.Manufacturer == "Thermaltake" ? Visibility.Visible : Visibility.Collapsed;
        ttLedCount.Visibility = ttLedCountLabel.Visibility;
        ttLedCountLabel.SetBinding(VisibilityProperty, new System.Windows.Data.Binding(nameof(Visibility)) { Source = ttLedCount });
        effectOptions.Children.Add(ttLedCountLabel);
        effectOptions.Children.Add(ttLedCount);
        ttPixelLabel = Txt(Tr("Thermaltake — kolory diod (#RRGGBB, oddzielone przecinkami)", "Thermaltake — LED colors (#RRGGBB, comma-separated)"), 12, false);
        ttPixels = new System.Windows.Controls.TextBox { Text = "#FF0000, #00FF00, #0000FF", MinHeight = 58, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 2, 0, 10) };
        effectOptions.Children.Add(ttPixelLabel); effectOptions.Children.Add(ttPixels);
        // The first of four SelectionChanged handlers on effects. The reset, KeepZoneSelected and
        // the persist-and-mode-refresh handler are added after it and run in that order.
        effects.SelectionChanged += (_, _) => { SyncEffectSpeedMode(); RefreshPixelState(); };
        RefreshPixelState();
        var effectPreviewLabel = Txt(Tr("Podgląd efektu", "Effect preview"), 14, true);
        effectPreviewLabel.Margin = new Thickness(0, 16, 0, 0);
        effectOptions.Children.Add(effectPreviewLabel);
        previewHost = new System.Windows.Controls.Border { Height = 205, Margin = new Thickness(0, 4, 0, 12), CornerRadius = new CornerRadius(12), BorderBrush = (System.Windows.Media.Brush)FindResource("CardEdgeBrush"), BorderThickness = new Thickness(1), ClipToBounds = true };
        // 24 by 5 gives the 120 preview LEDs. previewLeds holds them in the grid's row-by-row
        // order, so index 24 is the first LED of the second row.
        ledPreview = new System.Windows.Controls.Primitives.UniformGrid { Columns = 24, Rows = 5, Margin = new Thickness(5) };
        previewLeds = [];
        for (var i = 0; i < 120; i++) { var led = new System.Windows.Controls.Border { Margin = new Thickness(1), CornerRadius = new CornerRadius(3), Background = System.Windows.Media.Brushes.Black }; previewLeds.Add(led); ledPreview.Children.Add(led); }
        previewHost.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(9,12,25)); previewHost.Child = ledPreview;
        ttProfile.SelectionChanged += (_, _) => { RefreshModes(); RefreshPreview(); };
        // A new LED count reloads the modes and applies the count to the layout before the preview
        // is redrawn.
        ttLedCount.SelectionChanged += (_, _) => { RefreshModes(); ConfigureThermaltakeLedLayout(); RefreshPreview(); };
        RefreshPixelState();
        effectOptions.Children.Add(previewHost);
        previewPhase = 0;
        // Every 45 ms tick advances previewPhase by 0.035, about 0.78 per second, and redraws the
        // preview.
        previewTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(45) };
        var oldRefreshVendorEffects = refreshVendorEffects;
        // Keeps the chosen effect across a list reload, clamped to the new length. For example,
        // index 12 with a new 6-entry list becomes 5. An empty list gives -1, which means no
        // selection.
        refreshVendorEffects = () => { var selected = effects.SelectedIndex; oldRefreshVendorEffects(); effects.SelectedIndex = Math.Min(selected, effects.Items.Count - 1); };
        previewTimer.Tick += (_, _) => { previewPhase += 0.035; lightingPage.RenderPreview(); };
        // The animation runs only while the preview is in the visual tree, so a hidden page does
        // not keep redrawing.
        previewHost.Loaded += (_, _) => previewTimer.Start();
        previewHost.Unloaded += (_, _) => previewTimer.Stop();
        effects.SelectionChanged += lightingPage.OnEffectSelectionReset;
        // The second of four hex TextChanged handlers. Hex_TextChanged runs before it, and
        // KeepZoneSelected and PersistLightingSettings run after it.
        hex.TextChanged += (_, _) => {
            ApplyHexValue();
            ApplyLivePreview();
            // Both colours reach the device through the live write that ApplyLivePreview queues
            // once a colour or an effect is applied. runEffect writes at once only while an
            // effect is applied, so the Color 2 handler below, which calls it only after a static
            // apply, leaves the write to the queue.
            if (effectActive || staticActive) runEffect();
        };
        hex2.TextChanged += (_, _) => {
            ApplyHex2Value();
            ApplyLivePreview();
            if (staticActive) runEffect();
        };
        ttPixels.TextChanged += (_, _) => lightingPage.RenderPreview();
        // Slider and pixel edits go to the page's live-update handlers instead of calling
        // runEffect directly.
        brightness.ValueChanged += (_, _) => lightingPage.QueueLiveUpdate();
        speed.ValueChanged += lightingPage.OnSpeedChangedLive;
        ttPixels.TextChanged += lightingPage.OnPixelsChangedLive;
        // Sets the speed mode for the first selected effect before any user change.
        SyncEffectSpeedMode();
        var effectRow = new System.Windows.Controls.WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 8) };
        var runBtn = Btn(Tr("Ustaw efekt", "Apply effect"), () => {
            if (RuntimeState.ProtectPrism()) return;
            if (NzxtLeaseBlocked()) return; if (activeRgbController?.Type == RgbControllerType.NzxtKrakenProgramming && (!CallbackDialog(AppText.CooldownProgrammingConfirm, UiMode.Caution) || !TryStartCoolerCooldown())) { AppendLog("Sterowanie diodami CPU wyłączone w cooldownie."); return; }
            var ok = applySelectedEffect();
            if (ok)
            {
                var effectName = Tr("Projektor", "Projector");
                // Falls back to "Projector" when the selection is not a ComboBoxItem or its
                // content is null. Colour tokens are stripped before the name is stored.
                if (effects.SelectedItem is ComboBoxItem selectedEffectItem) effectName = StripColorTokens(selectedEffectItem.Content?.ToString() ?? effectName);
                StoreOperation("Efekt RGB: " + effectName);
                AppendLog(Tr("Efekt RGB ustawiony:\n", "RGB effect set:\n") + effects.Text);
            }
            else if (effectStatus.Visibility != Visibility.Visible && !string.IsNullOrWhiteSpace(ThermaltakePixelError()))
                AppendLog("Efekt RGB: " + ThermaltakePixelError());
        });
        runBtn.Margin = new Thickness(0, 0, 8, 8);
        effectRow.Children.Add(runBtn);
        effectOptions.Children.Add(effectRow);
        // Created after the effect button, which is fine because its click handler reads
        // effectStatus only when it runs.
        effectStatus = Txt("", 12, false);
        effectStatus.Visibility = Visibility.Collapsed;
        effectStatus.TextWrapping = TextWrapping.Wrap;
        effectOptions.Children.Add(effectStatus);
        // runEffect stops and restarts this timer, so a burst of changes ends in one deferred
        // write 180 ms after the last one. For example, changes at 0, 100 and 200 ms give a single
        // tick at about 380 ms.
        liveTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        applySelectedEffect = () => {
            if (NzxtLeaseBlocked()) return false;
            // Unlike the buttons, this checks the lease and the Kraken cooldown before the Prism
            // protection.
            if (activeRgbController?.Type == RgbControllerType.NzxtKrakenProgramming) {
                if (!CallbackDialog(AppText.CooldownProgrammingConfirm, UiMode.Caution) || !TryStartCoolerCooldown()) {
                    AppendLog("Sterowanie diodami CPU wyłączone w cooldownie.");
                    return false;
                }
            }
            if (RuntimeState.ProtectPrism()) return false;
            // Combined with index > 24, the range test at the end leaves out indices 25 to 33. So
            // this fast path runs only for index 34 and above, when no Thermaltake controller is
            // active and the item is not a Lian Li Industrial entry with a non-negative int Tag.
            // It skips re-reading the hex boxes and the Thermaltake layout.
            if (effects.SelectedIndex > 24 && !ThermaltakeActive() && !(activeRgbController?.Manufacturer == "Lian Li Industrial" && effects.SelectedItem is ComboBoxItem selectedItem && selectedItem.Tag is int { } itemMode && itemMode >= 0) && !(effects.SelectedIndex is >= 17 and <= 19 or >= 20 and <= 33))
            {
                PersistLightingSettings();
                effectActive = true;
                staticActive = false;
                runEffect();
                return true;
            }
            ApplyHexValue(); ApplyHex2Value(); ApplyLivePreview(); ConfigureThermaltakeLedLayout();
            // Reached for indices 25 to 33, or for a tagged Lian Li Industrial entry at 34 and
            // above. It returns the preset's result without setting effectActive.
            if (effects.SelectedIndex > 24 && !ThermaltakeActive()) return TryStartPresetEffect(effects.SelectedIndex);
            // The flags are set before runEffect, which writes only while an effect is active. A
            // failed write shows its error in effectStatus, and then the effect is not reported set.
            PersistLightingSettings();
            effectActive = true;
            staticActive = false;
            runEffect();
            return effectStatus.Visibility != Visibility.Visible;
        };
        // Does nothing unless an effect is applied. Otherwise it writes at once and restarts
        // liveTimer, so every write is followed by another from the tick about 180 ms later.
        runEffect = () => {
            if (!effectActive) return;
            try { WriteActiveRgb(new RgbControllerDevice(activeRgbController!), false); }
            catch (Exception exception) { AppendLog("Efekt RGB: " + exception.Message); }
            liveTimer.Stop();
            liveTimer.Start();
        };
        liveTimer.Tick += (_, _) => {
            // Stopping first makes each start of the timer give at most one tick.
            liveTimer.Stop();
            if (liveWriteBusy) return;
            if (RuntimeState.ProtectPrism()) return;
            // liveSpeedRunning is a shared field swapped atomically. If it is already 1, this
            // write is skipped and not retried until the timer is started again. The finally block
            // resets it together with liveWriteBusy.
            if (Interlocked.Exchange(ref liveSpeedRunning, 1) != 0) return;
            liveWriteBusy = true;
            try
            {
                var started = DateTime.UtcNow;
                WriteActiveRgb(new RgbControllerDevice(activeRgbController!), false);
                var finished = DateTime.UtcNow;
                // The start and finish times are formatted with a Razer flag, and a message is
                // logged only when the formatter returns text.
                var message = RgbLiveWriteTiming.FormatSample(started, finished, activeRgbController?.Vendor == RgbVendor.Razer);
                if (!string.IsNullOrWhiteSpace(message)) Log.Info(message);
            }
            catch (Exception e) { AppendLog(Tr("Efekt RGB: ", "RGB effect: ") + e.Message); }
            finally { liveWriteBusy = false; Interlocked.Exchange(ref liveSpeedRunning, 0); }
        };
        // Saves both colors with the rest of the controller's settings. Nothing in this method
        // calls it; the page's state object gets it with runEffect.
        queueColorUpdate = () => {
            if (restoringLightingSettings) return;
            PersistLightingSettings();
        };
        // Assigned after the real bodies exist, so the page gets the final delegates, not the
        // empty placeholders.
        lightingPage.runEffect = runEffect;
        lightingPage.queueColorUpdate = queueColorUpdate;
        // KeepZoneSelected runs after every colour, slider, LED, effect and zone change.
        hex.TextChanged += (_, _) => KeepZoneSelected();
        hex2.TextChanged += (_, _) => KeepZoneSelected();
        brightness.ValueChanged += (_, _) => KeepZoneSelected();
        speed.ValueChanged += (_, _) => KeepZoneSelected();
        ttLedCount.SelectionChanged += (_, _) => KeepZoneSelected();
        ttPixels.TextChanged += (_, _) => KeepZoneSelected();
        effects.SelectionChanged += (_, _) => KeepZoneSelected();
        zone.SelectionChanged += (_, _) => KeepZoneSelected();
        // Leaving the tree stops the timer, so a write still waiting for its tick is dropped.
        effectOptions.Unloaded += (_, _) => { liveTimer.Stop(); };
        StyleButton(runBtn, true);

        var effectCard = Card(effectOptions);
        effectCard.Margin = new Thickness(0, 0, 0, 16);
        var rightStack = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
        rightStack.Children.Add(effectCard);

        var optionsStack = new StackPanel();
        optionsStack.Children.Add(Txt(Tr("Parametry świecenia", "Lighting parameters"), 18, true));
        var brightnessLabel = Txt(Tr("Jasność", "Brightness"), 14, true);
        brightnessLabel.Margin = new Thickness(0, 22, 0, 0);
        optionsStack.Children.Add(brightnessLabel);
        // Moving the sliders into the parameters card drops the width limits set at creation so
        // they stretch across the card.
        brightness.MinWidth = 0;
        brightness.MaxWidth = double.PositiveInfinity;
        brightness.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        brightness.Margin = new Thickness(0, 0, 0, 10);
        optionsStack.Children.Add(brightness);
        optionsStack.Children.Add(Txt(Tr("Szybkość / pulsowanie", "Speed / pulsing"), 14, true));
        speed.MinWidth = 0;
        speed.MaxWidth = double.PositiveInfinity;
        speed.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        optionsStack.Children.Add(speed);
        var parametersCard = Card(optionsStack);
        parametersCard.Margin = new Thickness(0);
        rightStack.Children.Add(parametersCard);
        // One-way, from the right stack's actual height to the left column's MinHeight, so the
        // left column is at least as tall as the right one.
        leftColumn.SetBinding(FrameworkElement.MinHeightProperty, new Binding("ActualHeight") { Source = rightStack, Mode = BindingMode.OneWay });
        System.Windows.Controls.Grid.SetColumn(rightStack, 2); tools.Children.Add(rightStack); root.Children.Add(tools);
        // The save handlers are attached last, so on each event they run after the handlers added
        // earlier and store the values those handlers produced.
        hex.TextChanged += (_, _) => PersistLightingSettings();
        hex2.TextChanged += (_, _) => PersistLightingSettings();
        brightness.ValueChanged += (_, _) => PersistLightingSettings();
        speed.ValueChanged += (_, _) => PersistLightingSettings();
        // An effect change also refreshes the controller mode after saving.
        effects.SelectionChanged += (_, _) => { PersistLightingSettings(); RefreshControllerMode(); };
        zone.SelectionChanged += (_, _) => PersistLightingSettings();
        // Finds the controllers only after every control and handler exists. Picking one restores
        // its saved settings, so the restored values fire the normal change handlers.
        DiscoverRgb();
        // Adds the page only after DiscoverRgb, so the first controller choice and its restored
        // settings are in place when it appears.
        Add(root);
    }
}
