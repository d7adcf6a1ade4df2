/*
 * Holds a fixed set of named colour themes as hex strings and turns any such string into a WPF
 * brush when the UI needs one.
 */
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace NortaTia.Core;

/// <summary>
/// The four colour values are strings that ThemeCatalog.Brush can parse, such as "#131923"; the
/// explicit init properties carry the positional values.
/// </summary>
public record AppTheme(string Name, string Background, string Panel, string Accent, string Text)
{
    public string Name { get; init; } = Name;

    public string Background { get; init; } = Background;

    public string Panel { get; init; } = Panel;

    public string Accent { get; init; } = Accent;

    public string Text { get; init; } = Text;
}

public static class ThemeCatalog
{
    /// <summary>
    /// A new brush is made on each call, and the string goes through WPF's ColorConverter, so a
    /// value it cannot parse throws instead of giving a default colour.
    /// </summary>
    public static SolidColorBrush Brush(string hex)
        => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));

    /// <summary>
    /// Fifteen themes, all in "#RRGGBB" form; Frost Light is the only one with a light background
    /// and dark text.
    /// </summary>
    public static readonly AppTheme[] All =
    [
        new("Obsidian", "#131923", "#202A39", "#8BA6D5", "#F0F3F9"),
        new("Chameleon Purple", "#100D19", "#211329", "#E438CF", "#F8F0FF"),
        new("Chameleon Green", "#0C1715", "#142B23", "#44E6A7", "#EFFCF6"),
        new("Chameleon Yellow", "#19140E", "#302619", "#F8D34E", "#FFF9E8"),
        new("DARK", "#08090C", "#15171B", "#8993A3", "#F2F2F4"),
        new("Inferno Orange", "#201712", "#37251C", "#F79A4A", "#FFF2E7"),
        new("Arctic", "#122132", "#1B354B", "#6CD5FF", "#F0FAFF"),
        new("Violet Storm", "#20182D", "#38294D", "#AF8DFF", "#F8F3FF"),
        new("Crimson", "#24171B", "#3C252C", "#F06C7B", "#FFF1F2"),
        new("Emerald", "#13221C", "#20392E", "#64D4A0", "#F0FFF7"),
        new("Solar", "#282116", "#3C3020", "#E4BA65", "#FFF9EC"),
        new("Cyber", "#11232A", "#1D3841", "#56DBDA", "#F0FFFF"),
        new("Frost Light", "#E8EEF6", "#FFFFFF", "#477DC1", "#17273E"),
        new("Midnight", "#12182B", "#202B49", "#829AFF", "#F1F4FF"),
        new("Monochrome", "#171717", "#2A2A2A", "#BDBDBD", "#FAFAFA")
    ];
}
