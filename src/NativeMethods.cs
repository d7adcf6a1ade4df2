using System;
using System.Runtime.InteropServices;

namespace NortaTia
{
    /// <summary>
    /// The Win32 SHFILEINFO that SHGetFileInfo fills; the text fields must keep their fixed sizes
    /// because the size passed to the call is taken from this layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct ShellFileInfo
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }
}

namespace NortaTia.Native
{
    /// <summary>
    /// Imported with using static by the window's start-up part; the P/Invoke declarations the
    /// window calls live on MainWindow itself.
    /// </summary>
    internal static class NativeMethods
    {
    }
}

namespace NortaTia.Core
{
    /// <summary>
    /// Imported with using static by the lighting part; the drivers declare the native calls they
    /// make themselves, so none is declared here.
    /// </summary>
    internal static class NativeMethods
    {
    }
}
