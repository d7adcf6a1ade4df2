using System.ComponentModel;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using HidSharp;
using Microsoft.Win32.SafeHandles;

namespace NortaTia.Core;

/// <summary>
/// HID enumeration for the drivers. Each flag keeps only the USB vendor of one driver family, in
/// the order of the registry's driver list; with no flag every HID interface is returned.
/// </summary>
public static class RgbUsbHidDiscovery
{
    public sealed record HidInfo(ushort VendorId, ushort ProductId, string Path, int OutputLength, int InputLength, int FeatureLength, ushort UsagePage, ushort Usage, string? ProductName);

    public static IEnumerable<HidInfo> Scan(bool gigabyteOnly = false, bool asrockOnly = false, bool corsairOnly = false, bool nzxtOnly = false, bool lianLiOnly = false, bool razerOnly = false, bool coolerMasterOnly = false, bool thermaltakeOnly = false)
    {
        var vendors = new List<int>();
        // Gigabyte's Fusion 2 USB controllers carry the vendor id of their ITE chip.
        if (gigabyteOnly) vendors.Add(0x048D);
        if (asrockOnly) vendors.Add(0x26CE);
        if (corsairOnly) vendors.Add(0x1B1C);
        if (nzxtOnly) vendors.Add(0x1E71);
        if (lianLiOnly) vendors.Add(0x0CF2);
        if (razerOnly) vendors.Add(0x1532);
        if (coolerMasterOnly) vendors.Add(0x2516);
        if (thermaltakeOnly) vendors.Add(0x264A);
        return Enumerate([.. vendors]);
    }

    internal static IEnumerable<HidInfo> Enumerate(params int[] vendors)
    {
        var result = new List<HidInfo>();
        foreach (var device in DeviceList.Local.GetHidDevices())
        {
            if (vendors.Length > 0 && !vendors.Contains(device.VendorID)) continue;
            // Report lengths come from the report descriptor; an interface whose descriptor cannot
            // be read is not usable by any driver and is left out.
            try
            {
                var usage = device.GetReportDescriptor().DeviceItems.FirstOrDefault()?.Usages.GetAllValues().FirstOrDefault() ?? 0;
                string? name;
                try { name = device.GetProductName(); } catch { name = null; }
                result.Add(new HidInfo((ushort)device.VendorID, (ushort)device.ProductID, device.DevicePath, device.GetMaxOutputReportLength(), device.GetMaxInputReportLength(), device.GetMaxFeatureReportLength(), (ushort)(usage >> 16), (ushort)usage, name));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException or InvalidOperationException) { }
        }
        return result;
    }
}

/// <summary>The MSI Mystic Light interfaces; the 185-byte board talks through feature reports.</summary>
public static class MsiMysticLightHidDiscovery
{
    public static IEnumerable<RgbUsbHidDiscovery.HidInfo> Scan() => RgbUsbHidDiscovery.Enumerate(0x1462);
}

/// <summary>
/// Opens a HID path through the Windows HID calls and moves whole output or feature reports.
/// Byte 0 of every report is its report id.
/// </summary>
internal static class RgbHid
{
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFile(string path, uint access, uint share, nint security, uint disposition, uint flags, nint template);
    [DllImport("hid.dll", SetLastError = true)]
    static extern bool HidD_SetFeature(SafeFileHandle device, byte[] buffer, int length);
    [DllImport("hid.dll", SetLastError = true)]
    static extern bool HidD_GetFeature(SafeFileHandle device, byte[] buffer, int length);

    internal static SafeFileHandle Open(string path)
    {
        var handle = CreateFile(path, 0xC0000000, 3, 0, 3, 0, 0);
        if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(), "Nie można otworzyć kontrolera RGB.");
        return handle;
    }

    /// <summary>Writes each payload as one zero-padded output report of the given length.</summary>
    internal static void Write(string path, int length, params byte[][] reports)
    {
        using var handle = Open(path);
        using var stream = new FileStream(handle, FileAccess.ReadWrite, Math.Max(8, length), false);
        foreach (var payload in reports)
        {
            if (payload.Length > length) throw new NotSupportedException("Raport HID jest za krótki.");
            var report = new byte[length];
            Array.Copy(payload, report, payload.Length);
            stream.Write(report, 0, report.Length);
        }
    }

    internal static void SetFeature(SafeFileHandle handle, byte[] report)
    {
        if (!HidD_SetFeature(handle, report, report.Length)) throw new Win32Exception(Marshal.GetLastWin32Error(), "Kontroler RGB odrzucił raport HID.");
    }

    internal static byte[] GetFeature(SafeFileHandle handle, byte reportId, int length)
    {
        var report = new byte[length]; report[0] = reportId;
        if (!HidD_GetFeature(handle, report, report.Length)) throw new Win32Exception(Marshal.GetLastWin32Error(), "Nie można odczytać raportu HID kontrolera RGB.");
        return report;
    }

    /// <summary>Sends each payload as one zero-padded feature report of the given length.</summary>
    internal static void SetFeatures(string path, int length, params byte[][] reports)
    {
        using var handle = Open(path);
        foreach (var payload in reports)
        {
            var report = new byte[length];
            Array.Copy(payload, report, payload.Length);
            SetFeature(handle, report);
        }
    }

    /// <summary>
    /// The device is found again by rebuilding the id Discover produced, so an unplugged device
    /// or a changed path fails with IOException.
    /// </summary>
    internal static RgbUsbHidDiscovery.HidInfo Find(IEnumerable<RgbUsbHidDiscovery.HidInfo> devices, RgbControllerInfo controller)
        => devices.FirstOrDefault(d => controller.Id.Equals(Id(d), StringComparison.OrdinalIgnoreCase)) ?? throw new IOException("Kontroler RGB nie jest już dostępny.");

    internal static string Id(RgbUsbHidDiscovery.HidInfo d) => $"USB:{d.VendorId:X4}:{d.ProductId:X4}:{d.Path}";

    /// <summary>Colour scaled by brightness in percent, capped at 100.</summary>
    internal static byte Scale(byte c, byte brightness) => (byte)(c * Math.Min(brightness, (byte)100) / 100);
}

/// <summary>
/// The MSI Mystic Light board 1462:7D25 keeps all its zones in one 185-byte feature report
/// (id 0x52). The report is read, only the chosen JRAINBOW zone is changed, and it is written back.
/// </summary>
public static class MsiMysticLightStaticDriver
{
    static readonly object Gate = new();

    public static void Apply(string path, int featureLength, string channel, byte r, byte g, byte b, byte brightness)
        => ApplyEffect(path, featureLength, channel, 1, r, g, b, r, g, b, brightness, 50, false);

    public static void ApplyEffect(string path, int featureLength, string channel, byte effectId, byte r, byte g, byte b, byte r2, byte g2, byte b2, byte brightness, byte speed, bool rainbow)
    {
        // JRAINBOW1 and JRAINBOW2 are the 11-byte zones at offsets 31 and 42, after the report id
        // and the three 10-byte zones JRGB1, JPIPE1 and JPIPE2.
        var offset = channel switch { "JRAINBOW1" => 31, "JRAINBOW2" => 42, _ => throw new InvalidOperationException("Nieobsługiwany kanał MSI.") };
        if (featureLength < 185) throw new NotSupportedException("Raport MSI jest za krótki.");
        lock (Gate)
        {
            using var handle = RgbHid.Open(path);
            var report = RgbHid.GetFeature(handle, 0x52, 185);
            // Zone bytes: effect, colour, speed and brightness, second colour, colour flags. The
            // brightness takes bits 2-6 in tenths, the speed bits 0-1 (0 slow, 2 fast).
            report[offset] = effectId;
            report[offset + 1] = r; report[offset + 2] = g; report[offset + 3] = b;
            report[offset + 4] = (byte)((Math.Min(brightness, (byte)100) / 10) << 2 | (speed < 34 ? 0 : speed < 67 ? 1 : 2));
            report[offset + 5] = r2; report[offset + 6] = g2; report[offset + 7] = b2;
            // Bit 7 set means the zone shows the chosen colours instead of the rainbow.
            report[offset + 8] = (byte)(rainbow ? report[offset + 8] & 0x7F : report[offset + 8] | 0x80);
            // The last byte asks the board to keep the setting after a restart; it is left off.
            report[184] = 0;
            RgbHid.SetFeature(handle, report);
        }
    }
}

/// <summary>
/// ASUS Aura USB mainboard controller (0B05:18F3): 65-byte reports with id 0xEC.
/// </summary>
public static class AsusAuraHidTransport
{
    static readonly object Gate = new();

    public sealed record Configuration(int MainboardLeds, int[] HeaderLeds);

    public static Configuration GetConfiguration(string path)
    {
        lock (Gate)
        {
            using var handle = RgbHid.Open(path);
            using var stream = new FileStream(handle, FileAccess.ReadWrite, 65, false);
            var request = new byte[65]; request[0] = 0xEC; request[1] = 0xB0;
            stream.Write(request, 0, request.Length);
            var reply = new byte[65];
            // A reply that has not come within 600 ms counts as none, so a silent board does not
            // hold discovery.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(600));
            var read = 0;
            try { read = stream.ReadAsync(reply, timeout.Token).AsTask().GetAwaiter().GetResult(); }
            catch (OperationCanceledException) { }
            // The configuration table starts at byte 4 of the 0x30 reply: byte 0x02 of it is the
            // number of ARGB headers, byte 0x1B the number of mainboard LEDs.
            if (read < 33 || reply[1] != 0x30) throw new IOException("Kontroler ASUS nie zwrócił konfiguracji.");
            // The table does not hold the length of the strips on the headers; each is given the
            // 120 LEDs that direct mode can address.
            return new Configuration(reply[4 + 0x1B], Enumerable.Repeat(120, reply[4 + 0x02]).ToArray());
        }
    }

    public static void SetStatic(string path, byte channel, byte r, byte g, byte b) => SetEffect(path, channel, 1, r, g, b);

    public static void SetEffect(string path, byte channel, byte effectId, byte r, byte g, byte b)
    {
        var config = GetConfiguration(path);
        // Effect channel 0 is the mainboard and its colour covers all mainboard LEDs; header n is
        // effect channel n and its colour sits in the slot after the mainboard LEDs.
        int first = channel == 0 ? 0 : config.MainboardLeds + channel - 1, count = channel == 0 ? config.MainboardLeds : 1;
        if (first + count > 16) throw new NotSupportedException("Kanał ASUS poza tablicą kolorów.");
        var color = new byte[65]; color[0] = 0xEC; color[1] = 0x36;
        var mask = ((1 << count) - 1) << first;
        color[2] = (byte)(mask >> 8); color[3] = (byte)mask;
        for (var i = first; i < first + count; i++) { color[5 + i * 3] = r; color[6 + i * 3] = g; color[7 + i * 3] = b; }
        lock (Gate) RgbHid.Write(path, 65, [0xEC, 0x35, channel, 0, 0, effectId], color, [0xEC, 0x3F, 0x55]);
    }

    public static void SetPixels(string path, byte channel, byte[] rgbData)
    {
        // Direct mode (0xFF) takes at most 20 LEDs a report; the mainboard is direct device 4 and
        // header n is device n - 1. The last report carries the apply bit 0x80.
        byte device = channel == 0 ? (byte)4 : (byte)(channel - 1);
        var reports = new List<byte[]> { new byte[] { 0xEC, 0x35, channel, 0, 0, 0xFF } };
        var leds = rgbData.Length / 3;
        for (var start = 0; start < leds; start += 20)
        {
            var count = Math.Min(20, leds - start);
            var report = new byte[5 + count * 3];
            report[0] = 0xEC; report[1] = 0x40; report[2] = (byte)(device | (start + count >= leds ? 0x80 : 0)); report[3] = (byte)start; report[4] = (byte)count;
            Array.Copy(rgbData, start * 3, report, 5, count * 3);
            reports.Add(report);
        }
        lock (Gate) RgbHid.Write(path, 65, [.. reports]);
    }
}

/// <summary>Present USB devices from WMI, for listing the ones no driver claims.</summary>
public static class RgbDeviceDiscovery
{
    public sealed record UsbCandidate(string VendorId, string ProductId, string InstanceId, string Name);

    public static IEnumerable<UsbCandidate> ScanUsbCandidates()
    {
        // WMI only exists on Windows; elsewhere there is nothing to list.
        if (!OperatingSystem.IsWindows()) return [];
        var result = new List<UsbCandidate>();
        using var searcher = new ManagementObjectSearcher("SELECT DeviceID, Name FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB%'");
        foreach (var device in searcher.Get().Cast<ManagementObject>())
        {
            var id = device["DeviceID"] as string ?? "";
            var match = Regex.Match(id, @"VID_([0-9A-F]{4})&PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
            if (match.Success) result.Add(new UsbCandidate(match.Groups[1].Value.ToUpperInvariant(), match.Groups[2].Value.ToUpperInvariant(), id, device["Name"] as string ?? id));
        }
        // One entry per device: a composite device's interfaces share its vendor and product id.
        return result.GroupBy(c => c.VendorId + ":" + c.ProductId).Select(g => g.First()).ToArray();
    }
}
