using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace NortaTia;

/// <summary>
/// Sets the desktop wallpaper for all monitors. The fit names are the ones the window stores
/// (Fill, Fit, Stretch, Tile, Center, Span); Windows reads them back from the registry values
/// WallpaperStyle and TileWallpaper when the wallpaper is set.
/// </summary>
public sealed class WindowsWallpaperService
{
    private const uint SPI_SETDESKWALLPAPER = 0x0014;
    private const uint SPIF_UPDATEINIFILE = 0x01;
    private const uint SPIF_SENDCHANGE = 0x02;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint param, string? value, uint flags);

    private static (string Style, string Tile) RegistryStyle(string fit) => fit switch
    {
        "Fit" => ("6", "0"),
        "Stretch" => ("2", "0"),
        "Tile" => ("0", "1"),
        "Center" => ("0", "0"),
        "Span" => ("22", "0"),
        _ => ("10", "0")
    };

    public static void Apply(string file, string fit)
    {
        var (style, tile) = RegistryStyle(fit);
        // The style must be in the registry before the wallpaper is set, because setting it is
        // what makes Explorer read the style again.
        using (var key = Registry.CurrentUser.CreateSubKey(@"Control Panel\Desktop"))
        {
            key.SetValue("WallpaperStyle", style);
            key.SetValue("TileWallpaper", tile);
        }
        if (!SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, file, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE))
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
    }
}
