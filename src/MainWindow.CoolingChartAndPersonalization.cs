/*
 * Refreshes cooling RPM labels from the live fan list, builds an interactive seven-point fan curve
 * chart that edits a caller's speed array in place, and renders the Personalization and Profiles
 * pages. Personalization detects monitors, keeps the selected wallpaper monitor pointing at one
 * that exists, and builds a row of section buttons. Each button sets section state and calls
 * ShowPage to rebuild the page. The row is either handed to the wallpaper page builder or added
 * directly ahead of the icons page. Profiles appends named combinations to a list kept only for
 * the session.
 */
using NortaTia.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace NortaTia;

public partial class MainWindow : Window
{
    void UpdateCoolingRpmLabels()
    {
        // Each key is either the special "gpu.group" entry or a fan Id; the two cases resolve
        // their text differently.
        foreach (var pair in coolingRpmLabels)
        {
            if (pair.Key == "gpu.group")
            {
                // The group label shows the highest finite, non-negative RPM among GPU fans, so
                // fans at 1200 and 1450 give "1450 RPM"; with no valid reading it shows "— RPM".
                var gpuFans = liveFans
                    .Where(IsGpuFan)
                    .Where(f => f.Rpm is { } r && double.IsFinite(r) && r >= 0)
                    .Select(f => f.Rpm!.Value)
                    .ToArray();
                pair.Value.Text = gpuFans.Length == 0 ? "— RPM" : $"{gpuFans.Max():0} RPM";
            }
            else
            {
                var fan = liveFans.FirstOrDefault(f => f.Id == pair.Key);
                // When no live fan has this Id, the label keeps whatever text it already had
                // instead of falling back to the dash.
                if (fan is not null)
                    pair.Value.Text = fan.Rpm is { } r && double.IsFinite(r) ? $"{r:0} RPM" : "— RPM";
            }
        }
    }

    /// <summary>
    /// Draws on a fixed 640x215 canvas whose plot spans x 45..595 and y 16..181, so 165 px covers
    /// 0..100%. Seven markers are read from and written to speeds by index, so the caller sees
    /// dragged values directly. Seven temperature labels are also read from fanCurveTemperatures.
    /// </summary>
    UIElement FanCurveChart(int[] speeds)
    {
        var canvas = new Canvas { Width=640, Height=215, Background=Brushes.Transparent, ClipToBounds=false };
        var line = new Polyline { Stroke=(Brush)FindResource("AccentBrush"), StrokeThickness=3, StrokeLineJoin=PenLineJoin.Round };
        var markers = new Ellipse[7];
        var values = new TextBlock[7];
        // Shared by every marker's handlers through their closures; -1 means no marker is being
        // dragged, so stray MouseMove events are ignored.
        int dragged = -1;
        var grid = (Brush)FindResource("CardEdgeBrush");
        var accent = (Brush)FindResource("AccentBrush");
        var text = (Brush)FindResource("TextBrush");

        for (int speed = 0; speed <= 100; speed += 20)
        {
            // Maps a percentage to a canvas height, top being 100%; for 60% this gives y = 16 +
            // 165*40/100 = 82.
            double y = 16 + 165.0 * (100 - speed) / 100.0;
            canvas.Children.Add(new Line { X1=45, Y1=y, X2=595, Y2=y, Stroke=grid, StrokeThickness=.8, Opacity=.7 });
            var label = new TextBlock { Text = speed + "%", FontSize = 11, Foreground = text };
            Canvas.SetLeft(label, 2); Canvas.SetTop(label, y - 8); canvas.Children.Add(label);
        }
        for (int point = 0; point < 7; point++)
        {
            // Seven columns are spaced 550/6 (about 91.7 px) apart, so point 3 sits at x = 320.
            double x = 45 + 550.0 * point / 6.0;
            canvas.Children.Add(new Line { X1=x, Y1=16, X2=x, Y2=181, Stroke=grid, StrokeThickness=.8, Opacity=.6 });
            var label = new TextBlock { Text = fanCurveTemperatures[point] + "°C", FontSize = 11, Foreground = text };
            Canvas.SetLeft(label, x - 14); Canvas.SetTop(label, 189); canvas.Children.Add(label);
        }

        // Added after the grid and before the markers, so the curve draws over the gridlines but
        // under the dots and value labels.
        canvas.Children.Add(line);
        for (int point = 0; point < 7; point++)
        {
            // A for-loop variable is shared by every iteration's lambdas, so each handler needs
            // its own copy of the index.
            int index = point;
            var valueLabel = new TextBlock { FontSize = 11, Foreground = accent, IsHitTestVisible = false };
            values[index] = valueLabel;
            canvas.Children.Add(valueLabel);
            var dot = new Ellipse { Width=14, Height=14, Fill=accent, Stroke=text, StrokeThickness=1.5, Cursor=Cursors.SizeNS };
            markers[index] = dot;
            canvas.Children.Add(dot);
            dot.MouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                dragged = index;
                // Capturing the mouse keeps MouseMove and MouseLeftButtonUp coming to this dot
                // even when the pointer leaves it mid-drag.
                dot.CaptureMouse();
            };
            dot.MouseLeftButtonUp += (_, e) => { dragged = -1; dot.ReleaseMouseCapture(); e.Handled = true; };
            dot.MouseMove += (_, e) =>
            {
                if (dragged != index) return;
                double p = e.GetPosition(canvas).Y;
                // Inverts the y mapping from the grid loop: y = 82 gives (1 - 66/165)*100 = 60%.
                // Dragging above or below the plot clamps to 100 or 0.
                speeds[index] = Math.Clamp((int)Math.Round((1 - (p - 16) / 165.0) * 100), 0, 100);
                UpdateCurve(canvas, line, markers, values, speeds);
            };
        }
        UpdateCurve(canvas, line, markers, values, speeds);
        // Stretch.Fill scales the fixed canvas to the available width at 215 high, possibly
        // distorting it. GetPosition(canvas) still reports canvas units, so the drag math is
        // unaffected.
        return new Viewbox { Stretch=Stretch.Fill, HorizontalAlignment=HorizontalAlignment.Stretch, VerticalAlignment=VerticalAlignment.Stretch, Height=215, Child=canvas };
    }

    void Personalization()
    {
        var topNav = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0,4,0,15) };

        IReadOnlyList<MultiMonitorWallpaper.Monitor> detectedMonitors;
        string? detectError = null;
        // A detection failure does not stop the page; the list becomes empty and the message is
        // kept for the fallback button's tooltip.
        try
        {
            detectedMonitors = MultiMonitorWallpaper.GetMonitors();
        }
        catch (Exception ex)
        {
            detectedMonitors = Array.Empty<MultiMonitorWallpaper.Monitor>();
            detectError = ex.Message;
        }

        // Zsynchronizuj edytor tapet z tym samym monitorem zaznaczonym w menu.
        if (detectedMonitors.Count > 0 && !detectedMonitors.Any(m => m.Id == selectedWallpaperMonitorId))
            selectedWallpaperMonitorId = detectedMonitors[0].Id;

        // Called after the selection check, with the detected list, which may be empty.
        LoadMonitorSchedules(detectedMonitors);

        foreach (var m in detectedMonitors)
        {
            var id = m.Id;
            // A monitor button is highlighted only while the wallpaper section is active and it is
            // the monitor currently selected.
            var selected = personalizationSection=="Tapety" && id == selectedWallpaperMonitorId;
            var btn = Btn("", () => { selectedWallpaperMonitorId=id; personalizationSection="Tapety"; ShowPage(); });
            btn.MinWidth=175; btn.MinHeight=64; btn.Height=64; btn.MaxHeight=64; btn.VerticalAlignment=VerticalAlignment.Top; btn.Padding=new Thickness(0);
            btn.Margin=new Thickness(0,0,12,0);
            var content = new Grid { Height=48, Width=175 };
            content.Children.Add(new TextBlock
            {
                Text=Tr("Tapety","Wallpapers"), FontSize=16,
                FontWeight=selected ? FontWeights.Bold : FontWeights.Normal,
                HorizontalAlignment=HorizontalAlignment.Center, VerticalAlignment=VerticalAlignment.Center
            });
            content.Children.Add(new TextBlock
            {
                Text=m.Name, FontSize=9, Opacity=.72, MaxWidth=155,
                TextTrimming=TextTrimming.CharacterEllipsis,
                HorizontalAlignment=HorizontalAlignment.Center, VerticalAlignment=VerticalAlignment.Bottom,
                Margin=new Thickness(0,0,0,0), IsHitTestVisible=false
            });
            btn.Content=content;
            if (selected) { btn.SetResourceReference(Control.BorderBrushProperty,"AccentBrush"); btn.BorderThickness=new Thickness(2); }
            topNav.Children.Add(btn);
        }
        // With no monitors there is still one wallpaper button; its tooltip says whether Windows
        // returned an empty list or detection threw.
        if (detectedMonitors.Count == 0)
        {
            var wallpapersButton = Btn(Tr("Tapety","Wallpapers"), () => { personalizationSection="Tapety"; ShowPage(); });
            wallpapersButton.MinWidth=175; wallpapersButton.MinHeight=64;
            wallpapersButton.MaxHeight=64;
            wallpapersButton.Height=64; wallpapersButton.Padding=new Thickness(0); wallpapersButton.VerticalAlignment=VerticalAlignment.Top; wallpapersButton.FontSize=16;
            wallpapersButton.Margin=new Thickness(0,0,12,0);
            wallpapersButton.ToolTip=detectError==null
                ? Tr("Windows nie udostępnił listy monitorów.", "Windows did not provide a monitor list.")
                : Tr("Błąd wykrywania monitorów: ", "Monitor detection error: ") + detectError;
            if (personalizationSection=="Tapety") { wallpapersButton.SetResourceReference(Control.BorderBrushProperty,"AccentBrush"); wallpapersButton.BorderThickness=new Thickness(2); }
            topNav.Children.Add(wallpapersButton);
        }

        // Section names are plain Polish strings compared with ==, so the values set here must
        // match the checks below exactly.
        var iconsAndSoundsButton = Btn(Tr("Ikony i dźwięki","Icons and sounds"), () => { personalizationSection="Ikony i dźwięki"; ShowPage(); });
        iconsAndSoundsButton.MinWidth=230; iconsAndSoundsButton.MinHeight=64;
        iconsAndSoundsButton.MaxHeight=64;
        iconsAndSoundsButton.Height=64; iconsAndSoundsButton.Padding=new Thickness(0); iconsAndSoundsButton.VerticalAlignment=VerticalAlignment.Top;
        iconsAndSoundsButton.Margin=new Thickness(0);
        iconsAndSoundsButton.FontSize=16; iconsAndSoundsButton.FontWeight=personalizationSection=="Ikony i dźwięki"?FontWeights.Bold:FontWeights.Normal;
        if (personalizationSection=="Ikony i dźwięki") { iconsAndSoundsButton.SetResourceReference(Control.BorderBrushProperty,"AccentBrush"); iconsAndSoundsButton.BorderThickness=new Thickness(2); }
        topNav.Children.Add(iconsAndSoundsButton);

        // The wallpaper builder receives the unadded nav row and is responsible for placing it.
        // The icons branch adds the row itself before building its content.
        if (personalizationSection == "Tapety")
        {
            BuildWallpaperPage(topNav);
            return;
        }

        Add(topNav);
        BuildIconsPage();
    }

    void Profiles()
    {
        Add(Txt("Profile RGB + profile Cooling = profil łączony",17,true));
        var rgb=new ComboBox{Width=300,HorizontalAlignment=HorizontalAlignment.Left,ItemsSource=rgbProfiles,SelectedIndex=0};
        var cool=new ComboBox{Width=300,HorizontalAlignment=HorizontalAlignment.Left,ItemsSource=coolingProfiles,SelectedIndex=0};
        var name=new TextBox{Text="Mój profil 1",Width=300,HorizontalAlignment=HorizontalAlignment.Left};
        // Saving requires a name that is not blank or whitespace and stores it trimmed. Duplicates
        // are accepted, and ShowPage rebuilds the page so the new name appears in the list card
        // below.
        Add(Card(Txt("Nowy profil łączony",18,true),
            Txt("Nazwa",15,false),name,
            Txt("Profil podświetlenia",15,false),rgb,
            Txt("Profil chłodzenia",15,false),cool,
            Btn("Zapisz połączenie",()=>{if(!string.IsNullOrWhiteSpace(name.Text)){combinedProfiles.Add(name.Text.Trim());MessageBox.Show("Profil zapisano w bieżącej sesji.");ShowPage();}})));
        // All combined profile names are joined with bullet separators into a single text line.
        Add(Card(Txt("Profile predefiniowane i własne",18,true),Txt(string.Join("  •  ",combinedProfiles),14,false),Txt("FULL DARK POWER = ciemno + maksymalna dozwolona wydajność; SILENT DARK = ciemno + bezpieczna cicha krzywa.",13,false)));
    }
}
