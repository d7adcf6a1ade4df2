using System.Runtime.InteropServices;

namespace NortaTia;

/// <summary>
/// Per-monitor wallpapers through the shell's IDesktopWallpaper. The position (fit) is one setting
/// for the whole desktop in Windows, so setting one monitor also sets the fit of the others.
/// </summary>
public static class MultiMonitorWallpaper
{
    public sealed record Monitor(string Id, string Name);

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    private enum DesktopWallpaperPosition { Center = 0, Tile = 1, Stretch = 2, Fit = 3, Fill = 4, Span = 5 }

    // Methods are declared in vtable order; the slideshow ones are only there to keep it.
    [ComImport, Guid("B92B56A9-8B55-4E14-9A89-0199BBB6F93B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDesktopWallpaper
    {
        void SetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string? monitorId, [MarshalAs(UnmanagedType.LPWStr)] string wallpaper);
        [return: MarshalAs(UnmanagedType.LPWStr)] string GetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string? monitorId);
        [return: MarshalAs(UnmanagedType.LPWStr)] string GetMonitorDevicePathAt(uint monitorIndex);
        uint GetMonitorDevicePathCount();
        // S_FALSE (1) means the monitor is not attached, so the result is kept to be checked.
        [PreserveSig] int GetMonitorRECT([MarshalAs(UnmanagedType.LPWStr)] string monitorId, out Rect displayRect);
        void SetBackgroundColor(uint color);
        uint GetBackgroundColor();
        void SetPosition(DesktopWallpaperPosition position);
        DesktopWallpaperPosition GetPosition();
        void SetSlideshow(IntPtr items);
        IntPtr GetSlideshow();
        void SetSlideshowOptions(int options, uint slideshowTick);
        void GetSlideshowOptions(out int options, out uint slideshowTick);
        void AdvanceSlideshow([MarshalAs(UnmanagedType.LPWStr)] string? monitorId, int direction);
        int GetStatus();
        void Enable([MarshalAs(UnmanagedType.Bool)] bool enable);
    }

    [ComImport, Guid("C2CF3110-460E-4fc1-B9D0-8A1C0C9CC4BD")]
    private class DesktopWallpaperClass { }

    private static IDesktopWallpaper Create() => (IDesktopWallpaper)new DesktopWallpaperClass();

    public static void Set(string monitorId, string file, string fit)
    {
        var wallpaper = Create();
        try
        {
            wallpaper.SetPosition(Enum.TryParse<DesktopWallpaperPosition>(fit, out var position) ? position : DesktopWallpaperPosition.Fill);
            wallpaper.SetWallpaper(monitorId, file);
        }
        finally { Marshal.ReleaseComObject(wallpaper); }
    }

    public static IReadOnlyList<Monitor> GetMonitors()
    {
        var wallpaper = Create();
        try
        {
            var monitors = new List<Monitor>();
            var count = wallpaper.GetMonitorDevicePathCount();
            for (uint i = 0; i < count; i++)
            {
                var id = wallpaper.GetMonitorDevicePathAt(i);
                // The list also holds detached monitors that still have a wallpaper assigned;
                // GetMonitorRECT tells them apart, and they are left out.
                if (wallpaper.GetMonitorRECT(id, out var r) != 0) continue;
                monitors.Add(new Monitor(id, $"{monitors.Count + 1}: {r.Right - r.Left}×{r.Bottom - r.Top}"));
            }
            return monitors;
        }
        finally { Marshal.ReleaseComObject(wallpaper); }
    }
}
