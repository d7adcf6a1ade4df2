/*
 * Builds the Home page: a themed banner, a title row, and a four-by-two grid of metric cards.
 * DashboardWithCoolingCaseFan takes the selected dashboard metrics and fills the "SYS FAN" slot
 * from live case-fan readings held in the window's shared fan state. Home turns each metric into a
 * card, and ApplyMetricTexture gives it a layered background chosen from the metric key and the
 * selected theme, with ThemeAsset and ReferenceImage resolving the theme-specific asset.
 * GraphicBrush is a separate static helper that stacks a gradient, an asset image and a tint into
 * one frozen brush.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NortaTia;

public partial class MainWindow
{
    IReadOnlyList<NortaTia.Core.Metric> DashboardWithCoolingCaseFan(bool homeFallbacks = false)
    {
        var metrics = NortaTia.Core.DashboardMetricSelector.Select(liveMetrics, homeFallbacks).ToArray();
        // A fan qualifies if it has been observed before or is reporting a finite RPM above zero
        // now. Duplicate ids are compared case-insensitively and the first one wins. Sorting by
        // name keeps the pick stable between refreshes.
        var fans = liveFans
            .Where(f => !IsGpuFan(f) && !IsCpuFan(f.Name) && !IsPumpFan(f.Name))
            .Where(f => observedFanIds.Contains(f.Id) || f.Rpm is { } rpm && double.IsFinite(rpm) && rpm > 0)
            .GroupBy(f => f.Id, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Prefers a fan that is spinning now and falls back to any candidate. The result is null
        // when no case fan qualifies.
        var preferred = fans.FirstOrDefault(f => f.Rpm is { } rpm && double.IsFinite(rpm) && rpm > 0) ??
                        fans.FirstOrDefault();
        var index = Array.FindIndex(metrics, m => m.Label == "SYS FAN");
        if (index >= 0)
        {
            // A live reading always overwrites the slot. Otherwise the slot is replaced only when
            // it holds no positive value. For example, a preferred fan at 0 RPM leaves an existing
            // 650 in place, but over a null it writes 0. With no preferred fan, the slot keeps its
            // own key and value.
            double? value = preferred?.Rpm is { } rpm && double.IsFinite(rpm) && rpm >= 0 ? rpm : null;
            if (value is > 0) metrics[index] = new NortaTia.Core.Metric(preferred!.Id, "SYS FAN", value, "RPM");
            else if (metrics[index].Value is not { } current || current <= 0) metrics[index] = new NortaTia.Core.Metric(preferred?.Id ?? metrics[index].Key, "SYS FAN", value ?? metrics[index].Value, "RPM");
        }
        return metrics;
    }

    void Home()
    {
        UpdateHardwareCaptions();
        var banner = new Border { Height = 116, Margin = new Thickness(0, 0, 14, 22), BorderBrush = new SolidColorBrush(Color.FromRgb(75, 91, 119)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Background = (Brush)FindResource("PanelBrush") };
        banner.Background = ReferenceImage(ThemeAsset("ref_banner"));
        banner.BorderBrush = (Brush)FindResource("CardEdgeBrush");
        Add(banner);
        var homeTitle = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 9) };
        homeTitle.Children.Add(new Viewbox { Width = 27, Height = 27, Margin = new Thickness(0, 0, 13, 8), Child = new System.Windows.Shapes.Path { Data = Geometry.Parse(headerPaths[0]), Stroke = (Brush)FindResource("AccentBrush"), StrokeThickness = 1.8, Fill = Brushes.Transparent } });
        homeTitle.Children.Add(Txt(Tr("Główna", "Home"), 27, true));
        Add(homeTitle);
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4, Rows = 2, Margin = new Thickness(0, 0, 0, 10) };
        // Example: at a height of 1000 the card height is (1000-365)/2 = 317.5, which lies inside
        // 270–320. At 1200 the result 417.5 clamps to 320.
        var expandedView = WindowState == WindowState.Maximized || ActualHeight >= 940;
        var cardHeight = expandedView ? Math.Max(270, Math.Min(320, (ActualHeight - 365) / 2)) : 270;
        // Taking eight metrics matches the 4x2 UniformGrid, so any extra metrics are dropped.
        foreach (var metric in DashboardWithCoolingCaseFan(homeFallbacks: true).Take(8))
        {
            var value = FormatMetricValue(metric);
            var card = Card(Txt(MetricTitle(metric.Label), 18, true), Txt(value, 39, true));
            card.MinHeight = cardHeight; card.Margin = new Thickness(0, 0, 14, 17);
            // The Motherboard label forces the motherboard texture whatever its key says, because
            // the texture is otherwise picked by substrings of the key.
            ApplyMetricTexture(card, metric.Label == "Motherboard" ? "motherboard" : metric.Key);
            // The card content is detached first, since a WPF element can have only one parent,
            // and is then re-hosted above the watermark layer.
            var content = card.Child; card.Child = null;
            var stack = new Grid { ClipToBounds = true };
            // Adds a faint blurred copy of the value as a watermark. RPM values use a smaller font
            // because they have more digits.
            stack.Children.Add(new TextBlock { Text = value, FontSize = metric.Unit.Equals("RPM", StringComparison.OrdinalIgnoreCase) ? 49 : 76, FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("AccentBrush"), Opacity = .105, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 47, 10, 0), IsHitTestVisible = false, Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 17 } });
            if (content is not null) stack.Children.Add(content);
            card.Child = stack; AddHomeHardwareCaption(card, metric.Label); grid.Children.Add(card);
        }
        Add(grid);
    }
    static Brush GraphicBrush(string asset, Color baseColor, Color accent, Color secondary, bool chameleon)
    {
        var backing = new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(baseColor, 0),
            new GradientStop(Color.FromRgb((byte)Math.Clamp(baseColor.R + 8, 0, 255), (byte)Math.Clamp(baseColor.G + 10, 0, 255), (byte)Math.Clamp(baseColor.B + 18, 0, 255)), .58),
            new GradientStop(baseColor, 1)
        }, new Point(0, 0), new Point(1, 1));
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(backing, null, new RectangleGeometry(new Rect(0, 0, 700, 520))));
        // The chameleon flag strengthens both the image opacity and the alpha of the tint stops
        // below.
        var image = new ImageBrush(new BitmapImage(new Uri($"pack://application:,,,/Assets/{asset}.png", UriKind.Absolute))) { Stretch = Stretch.Fill, Opacity = chameleon ? .78 : .58 };
        group.Children.Add(new GeometryDrawing(image, null, new RectangleGeometry(new Rect(0, 0, 700, 520))));
        var tint = new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(Color.FromArgb(0, accent.R, accent.G, accent.B), 0),
            new GradientStop(Color.FromArgb(chameleon ? (byte)46 : (byte)20, accent.R, accent.G, accent.B), .8),
            new GradientStop(Color.FromArgb(chameleon ? (byte)33 : (byte)14, secondary.R, secondary.G, secondary.B), 1)
        }, new Point(0, 0), new Point(1, 1));
        group.Children.Add(new GeometryDrawing(tint, null, new RectangleGeometry(new Rect(0, 0, 700, 520))));
        // Freezing makes the brush immutable, so it can be shared and is cheaper to render.
        var brush = new DrawingBrush(group) { Stretch = Stretch.Fill }; brush.Freeze();
        return brush;
    }
    /// <summary>
    /// Other themes add a slug of their name. A theme named "Deep Sea" would map "ref_banner" to
    /// "ref_banner_deep_sea".
    /// </summary>
    string ThemeAsset(string name) => selectedTheme == "Chameleon Purple"
        ? name
        : $"{name}_{System.Text.RegularExpressions.Regex.Replace(selectedTheme.ToLowerInvariant(), "[^a-z0-9]+", "_").Trim('_')}";
    static ImageBrush ReferenceImage(string file, double opacity = 1) => new(new BitmapImage(new Uri($"pack://application:,,,/Assets/{file}.png", UriKind.Absolute))) { Stretch = Stretch.Fill, Opacity = opacity };

    void ApplyMetricTexture(Border card, string key)
    {
        // First throws if selectedTheme is not in the catalog.
        var current = NortaTia.Core.ThemeCatalog.All.First(x => x.Name == selectedTheme);
        var lowerKey = key.ToLowerInvariant();
        // The order of the checks decides ties. "gpu_fan" becomes gpu, "sys_fan_rpm" becomes
        // sysfan, a key containing "pump" is pump even if it also says fan, and anything unmatched
        // falls back to cpu.
        var type = lowerKey.Contains("gpu") ? "gpu" : lowerKey.Contains("ram") || lowerKey.Contains("memory") ? "ram" : lowerKey.Contains("ssd") || lowerKey.Contains("disk") ? "ssd" : lowerKey.Contains("pump") ? "pump" : lowerKey.Contains("fan") || lowerKey.Contains("rpm") ? lowerKey.Contains("sys") ? "sysfan" : "fan" : lowerKey.Contains("motherboard") || lowerKey.Contains("board") ? "motherboard" : "cpu";
        var panelColor = Core.ThemeCatalog.Brush(current.Panel).Color;
        var component = ReferenceImage(ThemeAsset($"clean_{type}"));
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(new SolidColorBrush(panelColor), null, new RectangleGeometry(new Rect(0, 0, 300, 270))));
        // The component image fills only the lower 168 units of the 300x270 canvas. The mask above
        // it fades the panel colour from opaque at the top to transparent at the bottom, so the
        // card text stays readable over a plain area.
        group.Children.Add(new GeometryDrawing(component, null, new RectangleGeometry(new Rect(0, 102, 300, 168))));
        var mask = new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(Color.FromArgb(255, panelColor.R, panelColor.G, panelColor.B), 0),
            new GradientStop(Color.FromArgb(245, panelColor.R, panelColor.G, panelColor.B), .30),
            new GradientStop(Color.FromArgb(40, panelColor.R, panelColor.G, panelColor.B), .62),
            new GradientStop(Color.FromArgb(0, panelColor.R, panelColor.G, panelColor.B), 1)
        }, new Point(0, 0), new Point(0, 1));
        group.Children.Add(new GeometryDrawing(mask, null, new RectangleGeometry(new Rect(0, 0, 300, 270))));
        card.Background = new DrawingBrush(group) { Stretch = Stretch.Fill };
        card.BorderBrush = (Brush)FindResource("CardEdgeBrush"); card.BorderThickness = new Thickness(1.5);
        card.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Core.ThemeCatalog.Brush(current.Accent).Color, BlurRadius = 15, ShadowDepth = 0, Opacity = .23 };
    }
}
