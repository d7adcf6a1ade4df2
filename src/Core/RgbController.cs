/*
 * Finds matching USB HID RGB controllers and sets their colours and effects by sending HID
 * reports. Each setter scans the devices again on every call. It rebuilds the controller Id from
 * vendor, product and path, and throws IOException when no device matches that Id any more. Under
 * a per-class lock, the setter opens the device path and exchanges two reports: a fixed preamble
 * and then the command. Each write waits up to 600 ms for a reply. Effects 5 to 8 repeat one
 * colour for every LED, so the same class's ConfigureLedCount must first store a count for that
 * controller and channel.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.IO;

namespace NortaTia.Core;

/// <summary>
/// Drives ports 1 to 5 of controllers whose product id lies in 0x1fa5..0x1fb5. Its static state is
/// shared by all instances of this class but not with the driver below.
/// </summary>
public sealed class ThermaltakeRiingPlusRgbControllerDriver : IRgbControllerDriver
{
    /// <summary>
    /// Win32 CreateFileW returns a SafeFileHandle, so the handle is closed when the using block
    /// that holds it ends.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFile(string path, uint access, uint share, nint security, uint disposition, uint flags, nint template);
    /// <summary>
    /// Guards both LedCounts and the open-and-exchange sequence, so two callers never interleave
    /// their preamble and command reports.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// Keys are "controllerId|channel" and are compared case-insensitively. Values are LED counts
    /// from 1 to 60, read by SetEffect for effects 5 to 8.
    /// </summary>
    static readonly Dictionary<string, int> LedCounts = new(StringComparer.OrdinalIgnoreCase);

    public static void ConfigureLedCount(string controllerId, string channel, int count)
    {
        // Accepts a non-blank Id, a channel that parses as port 1..5 and a count of 1..60. Any
        // other input throws ArgumentOutOfRangeException.
        if (string.IsNullOrWhiteSpace(controllerId) || !int.TryParse(channel, out int port) || port is < 1 or > 5 || count is < 1 or > 60) throw new ArgumentOutOfRangeException(nameof(count));
        // A later call with the same key overwrites the stored count.
        lock (Gate) LedCounts[controllerId + "|" + channel] = count;
    }

    public void SetLedColors(RgbControllerInfo controller, string channel, IReadOnlyList<(byte R, byte G, byte B)> colors, byte brightness = 100)
    {
        if (colors is null || colors.Count == 0) throw new ArgumentException("Podaj kolory diod Thermaltake.", nameof(colors));
        // The channel must parse as port 1..5 and must also appear in the controller's own channel
        // list. The info must be controllable and have the manufacturer "Thermaltake".
        if (!controller.Controllable || controller.Manufacturer != "Thermaltake" || !int.TryParse(channel, out int port) || port is < 1 or > 5 || !controller.Channels.Any(c => c.Id == channel)) throw new InvalidOperationException("Nieobsługiwany port Thermaltake.");
        // Matches by rebuilding the exact Id format that Discover produces, so a device that now
        // has a different path is not found.
        var device = Devices().FirstOrDefault(d => controller.Id.Equals($"USB:264A:{d.ProductId:X4}:{d.Path}", StringComparison.OrdinalIgnoreCase)) ?? throw new IOException("Kontroler Thermaltake nie jest dostępny.");
        // The report holds a report id, four header bytes and three bytes per LED. For example, 60
        // colours need 5 + 180 = 185 bytes of OutputLength.
        if (5 + colors.Count * 3 > device.OutputLength) throw new NotSupportedException("Liczba diod przekracza pojemność pojedynczego raportu HID.");
        // Clamping to 100 keeps each scaled channel at or below its input. For example, a channel
        // value of 200 at brightness 50 becomes 100.
        var percent = Math.Min(100, (int)brightness);
        var command = new List<byte> { 0x32, 0x52, (byte)port, 0x18 };
        foreach (var (r, g, b) in colors)
        {
            // Colour bytes are sent in G, R, B order.
            command.Add((byte)(g * percent / 100));
            command.Add((byte)(r * percent / 100));
            command.Add((byte)(b * percent / 100));
        }
        lock (Gate)
        {
            // Access 0xC0000000 requests generic read and write, share mode 3 lets others read and
            // write, and disposition 3 opens only an existing path.
            using var handle = CreateFile(device.Path, 0xC0000000, 3, 0, 3, 0, 0);
            if (handle.IsInvalid) throw new IOException("Nie można otworzyć kontrolera Thermaltake.");
            using var stream = new FileStream(handle, FileAccess.ReadWrite, Math.Max(8, device.OutputLength), false);
            // The preamble must be acknowledged first; if its exchange throws, the command is
            // never written.
            Exchange(stream, device, [0xfe, 0x33]); Exchange(stream, device, [.. command]);
        }
    }

    public string DriverId => "nortatia.thermaltake.riing-plus";

    /// <summary>
    /// Keeps devices with this vendor and product range whose reports are large enough for
    /// Exchange. Output must be at least 8 bytes, and input at least 4 because the reply status is
    /// read at index 3.
    /// </summary>
    static IEnumerable<RgbUsbHidDiscovery.HidInfo> Devices() => RgbUsbHidDiscovery.Scan(thermaltakeOnly: true).Where(d => d.VendorId == 0x264a && d.ProductId is >= 0x1fa5 and <= 0x1fb5 && d.OutputLength >= 8 && d.InputLength >= 4);

    /// <summary>
    /// Reports every matching device with five channels, "1" to "5". The Id built here is the key
    /// that the setters and LedCounts rely on.
    /// </summary>
    public IReadOnlyList<RgbControllerInfo> Discover() => Devices().Select(d => new RgbControllerInfo($"USB:264A:{d.ProductId:X4}:{d.Path}", "Thermaltake", "Riing Plus USB", true,
        RgbCapabilities.StaticColor | RgbCapabilities.HardwareEffects | RgbCapabilities.Brightness | RgbCapabilities.Speed,
        Enumerable.Range(1, 5).Select(i => new RgbChannel(i.ToString(), "Port " + i)).ToArray(), "Thermaltake USB HID")).ToArray();

    /// <summary>
    /// A static colour is effect 1 with speed 50; the second colour and the rainbow flag get
    /// default values.
    /// </summary>
    public void SetStatic(RgbControllerInfo controller, string channel, byte r, byte g, byte b, byte brightness)
        => SetEffect(controller, channel, 1, r, g, b, 0, 0, 0, brightness, 50, false);

    public void SetEffect(RgbControllerInfo controller, string channel, byte effectId, byte r, byte g, byte b, byte r2, byte g2, byte b2, byte brightness, byte speed, bool rainbow)
    {
        if (!controller.Controllable || controller.Manufacturer != "Thermaltake" || !int.TryParse(channel, out int port) || port is < 1 or > 5 || !controller.Channels.Any(c => c.Id == channel))
            throw new InvalidOperationException("Nieobsługiwany port Thermaltake.");
        if (effectId > 8) throw new NotSupportedException("Nieobsługiwany efekt Thermaltake.");
        var device = Devices().FirstOrDefault(d => controller.Id.Equals($"USB:264A:{d.ProductId:X4}:{d.Path}", StringComparison.OrdinalIgnoreCase))
            ?? throw new IOException("Kontroler Thermaltake nie jest dostępny.");
        // Base mode per effect: 0 and 1 give 25, effects 2 to 7 step by 4 from 0, and 8 gives 24.
        var mode = effectId switch { 0 or 1 => (byte)25, 2 => (byte)0, 3 => (byte)4, 4 => (byte)8, 5 => (byte)12, 6 => (byte)16, 7 => (byte)20, _ => (byte)24 };
        // Only effects 2 to 7 add a speed offset, and slower speeds add more. Effect 3 at speed 30
        // gives 4 + 2 = 6, and at speed 80 gives 4.
        if (effectId is >= 2 and <= 7) mode += (byte)(speed < 25 ? 3 : speed < 50 ? 2 : speed < 75 ? 1 : 0);
        // Effect 0 sends black. Any other effect scales each channel by the brightness capped at
        // 100.
        byte gg = effectId == 0 ? (byte)0 : (byte)(g * Math.Min(brightness, (byte)100) / 100), rr = effectId == 0 ? (byte)0 : (byte)(r * Math.Min(brightness, (byte)100) / 100), bb = effectId == 0 ? (byte)0 : (byte)(b * Math.Min(brightness, (byte)100) / 100);
        int leds = 0;
        // A missing key leaves leds at 0, which throws, so ConfigureLedCount must run before these
        // effects are used.
        if (effectId is >= 5 and <= 8) { lock (Gate) LedCounts.TryGetValue(controller.Id + "|" + channel, out leds); if (leds == 0) throw new InvalidOperationException("Wybierz liczbę diod podłączonego urządzenia Thermaltake."); }
        var command = new List<byte> { 0x32, 0x52, (byte)port, mode };
        // Effects 0, 1 and 4 send one colour triple, effects 5 to 8 send one triple per configured
        // LED, and effects 2 and 3 send only the mode.
        if (effectId is <= 1 or 4) command.AddRange([gg, rr, bb]); else if (effectId is >= 5 and <= 8) for (int i = 0; i < leds; i++) command.AddRange([gg, rr, bb]);
        // The + 1 counts the report id byte that Exchange adds. For example, 60 LEDs need 4 + 180
        // + 1 = 185 bytes.
        if (command.Count + 1 > device.OutputLength) throw new NotSupportedException("Za dużo diod dla rozmiaru raportu HID tego kontrolera.");
        lock (Gate)
        {
            using var handle = CreateFile(device.Path, 0xC0000000, 3, 0, 3, 0, 0);
            if (handle.IsInvalid) throw new IOException("Nie można otworzyć kontrolera Thermaltake.");
            using var stream = new FileStream(handle, FileAccess.ReadWrite, Math.Max(8, device.OutputLength), false);
            Exchange(stream, device, [0xfe, 0x33]);
            Exchange(stream, device, [.. command]);
        }
    }

    /// <summary>
    /// Sends one output report and reads one input report. It is internal, so other code in the
    /// assembly can call it.
    /// </summary>
    internal static void Exchange(FileStream stream, RgbUsbHidDiscovery.HidInfo device, byte[] command)
    {
        // Byte 0 is report id 0. The bytes after the command stay zero, because the full
        // OutputLength is always written.
        var report = new byte[device.OutputLength]; report[0] = 0;
        // Rejects a command that cannot fit after the report id byte.
        if (command.Length + 1 > report.Length) throw new NotSupportedException("Raport HID jest za krótki.");
        Array.Copy(command, 0, report, 1, command.Length);
        stream.Write(report, 0, report.Length);
        var input = new byte[device.InputLength];
        // The read is abandoned after 600 ms. The resulting OperationCanceledException is turned
        // into an IOException.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(600));
        // Success needs at least 4 bytes read and a status byte of 0xfc at index 3. Any other
        // reply counts as a rejection.
        try { if (stream.ReadAsync(input, timeout.Token).AsTask().GetAwaiter().GetResult() < 4 || input[3] != 0xfc) throw new IOException("Kontroler Thermaltake odrzucił polecenie RGB."); }
        catch (OperationCanceledException) { throw new IOException("Kontroler Thermaltake nie odpowiedział."); }
    }
}

/// <summary>Driver kontrolerów Thermaltake DPSG PSU RGB USB.</summary>
public sealed class ThermaltakeDpsgRgbControllerDriver : IRgbControllerDriver
{
    /// <summary>
    /// Follows the same flow as the driver above, but for a single-channel device with product id
    /// 0x2329. It has its own lock and its own LED counts.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFile(string path, uint access, uint share, nint security, uint disposition, uint flags, nint template);
    static readonly object Gate = new();
    static readonly Dictionary<string, int> LedCounts = new(StringComparer.OrdinalIgnoreCase);

    public static void ConfigureLedCount(string controllerId, string channel, int count)
    {
        // Only channel "1" is accepted, because the device reports one channel.
        if (string.IsNullOrWhiteSpace(controllerId) || !int.TryParse(channel, out int port) || port != 1 || count is < 1 or > 60) throw new ArgumentOutOfRangeException(nameof(count));
        lock (Gate) LedCounts[controllerId + "|" + channel] = count;
    }

    public void SetLedColors(RgbControllerInfo controller, string channel, IReadOnlyList<(byte R, byte G, byte B)> colors, byte brightness = 100)
    {
        if (colors is null || colors.Count == 0) throw new ArgumentException("Podaj kolory diod Thermaltake.", nameof(colors));
        if (!controller.Controllable || controller.Manufacturer != "Thermaltake" || !int.TryParse(channel, out int port) || port != 1 || !controller.Channels.Any(c => c.Id == channel))
            throw new InvalidOperationException("Nieobsługiwany port Thermaltake.");
        var device = Devices().FirstOrDefault(d => controller.Id.Equals($"USB:264A:{d.ProductId:X4}:{d.Path}", StringComparison.OrdinalIgnoreCase))
            ?? throw new IOException("Kontroler Thermaltake nie jest dostępny.");
        // The header here is three bytes, so the check is 1 + 3 + 3n. For example, 60 colours need
        // 184 bytes.
        if (4 + colors.Count * 3 > device.OutputLength) throw new NotSupportedException("Liczba diod przekracza pojemność pojedynczego raportu HID.");
        var percent = Math.Min(100, (int)brightness);
        // The header carries no port byte, since there is only one channel.
        var command = new List<byte> { 0x30, 0x42, 0x18 };
        foreach (var (r, g, b) in colors)
        {
            command.Add((byte)(g * percent / 100));
            command.Add((byte)(r * percent / 100));
            command.Add((byte)(b * percent / 100));
        }
        lock (Gate)
        {
            using var handle = CreateFile(device.Path, 0xC0000000, 3, 0, 3, 0, 0);
            if (handle.IsInvalid) throw new IOException("Nie można otworzyć kontrolera Thermaltake.");
            using var stream = new FileStream(handle, FileAccess.ReadWrite, Math.Max(8, device.OutputLength), false);
            // The preamble's reply is read, but its status byte is not checked. Only the command's
            // reply must carry 0xfc.
            Exchange(stream, device, [0xfe, 0x31], false); Exchange(stream, device, [.. command], true);
        }
    }

    public string DriverId => "nortatia.thermaltake.dpsg";

    static IEnumerable<RgbUsbHidDiscovery.HidInfo> Devices() => RgbUsbHidDiscovery.Scan(thermaltakeOnly: true).Where(d => d.VendorId == 0x264a && d.ProductId == 0x2329 && d.OutputLength >= 8 && d.InputLength >= 4);

    public IReadOnlyList<RgbControllerInfo> Discover() => Devices().Select(d => new RgbControllerInfo($"USB:264A:{d.ProductId:X4}:{d.Path}", "Thermaltake", "DPSG PSU RGB USB", true,
        RgbCapabilities.StaticColor | RgbCapabilities.HardwareEffects | RgbCapabilities.Brightness | RgbCapabilities.Speed,
        [new RgbChannel("1", "PSU RGB")], "Thermaltake USB HID")).ToArray();

    public void SetStatic(RgbControllerInfo controller, string channel, byte r, byte g, byte b, byte brightness)
        => SetEffect(controller, channel, 1, r, g, b, 0, 0, 0, brightness, 50, false);

    public void SetEffect(RgbControllerInfo controller, string channel, byte effectId, byte r, byte g, byte b, byte r2, byte g2, byte b2, byte brightness, byte speed, bool rainbow)
    {
        if (!controller.Controllable || controller.Manufacturer != "Thermaltake" || !int.TryParse(channel, out int port) || port != 1 || !controller.Channels.Any(c => c.Id == channel))
            throw new InvalidOperationException("Nieobsługiwany port Thermaltake.");
        if (effectId > 8) throw new NotSupportedException("Nieobsługiwany efekt Thermaltake.");
        var device = Devices().FirstOrDefault(d => controller.Id.Equals($"USB:264A:{d.ProductId:X4}:{d.Path}", StringComparison.OrdinalIgnoreCase))
            ?? throw new IOException("Kontroler Thermaltake nie jest dostępny.");
        // Uses the same effect-to-mode mapping and speed offsets as the driver above.
        var mode = effectId switch { 0 or 1 => (byte)25, 2 => (byte)0, 3 => (byte)4, 4 => (byte)8, 5 => (byte)12, 6 => (byte)16, 7 => (byte)20, _ => (byte)24 };
        if (effectId is >= 2 and <= 7) mode += (byte)(speed < 25 ? 3 : speed < 50 ? 2 : speed < 75 ? 1 : 0);
        byte gg = effectId == 0 ? (byte)0 : (byte)(g * Math.Min(brightness, (byte)100) / 100), rr = effectId == 0 ? (byte)0 : (byte)(r * Math.Min(brightness, (byte)100) / 100), bb = effectId == 0 ? (byte)0 : (byte)(b * Math.Min(brightness, (byte)100) / 100);
        int leds = 0;
        if (effectId is >= 5 and <= 8) { lock (Gate) LedCounts.TryGetValue(controller.Id + "|" + channel, out leds); if (leds == 0) throw new InvalidOperationException("Wybierz liczbę diod podłączonego urządzenia Thermaltake."); }
        // The mode follows the two-byte header directly, with no port byte.
        var command = new List<byte> { 0x30, 0x42, mode };
        if (effectId is <= 1 or 4) command.AddRange([gg, rr, bb]); else if (effectId is >= 5 and <= 8) for (int i = 0; i < leds; i++) command.AddRange([gg, rr, bb]);
        // The + 1 counts the report id byte. For example, 60 LEDs need 3 + 180 + 1 = 184 bytes.
        if (command.Count + 1 > device.OutputLength) throw new NotSupportedException("Za dużo diod dla rozmiaru raportu HID tego kontrolera.");
        lock (Gate)
        {
            using var handle = CreateFile(device.Path, 0xC0000000, 3, 0, 3, 0, 0);
            if (handle.IsInvalid) throw new IOException("Nie można otworzyć kontrolera Thermaltake.");
            using var stream = new FileStream(handle, FileAccess.ReadWrite, Math.Max(8, device.OutputLength), false);
            Exchange(stream, device, [0xfe, 0x31], false);
            Exchange(stream, device, [.. command], true);
        }
    }

    /// <summary>
    /// Works like the other driver's Exchange, except that when checkStatus is false any reply of
    /// at least 4 bytes is accepted.
    /// </summary>
    static void Exchange(FileStream stream, RgbUsbHidDiscovery.HidInfo device, byte[] command, bool checkStatus = true)
    {
        var report = new byte[device.OutputLength]; report[0] = 0;
        if (command.Length + 1 > report.Length) throw new NotSupportedException("Raport HID jest za krótki.");
        Array.Copy(command, 0, report, 1, command.Length);
        stream.Write(report, 0, report.Length);
        var input = new byte[device.InputLength];
        using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(600));
        // The status at index 3 is tested only when checkStatus is true. A short read fails either
        // way.
        try { if (stream.ReadAsync(input, timeout.Token).AsTask().GetAwaiter().GetResult() < 4 || (checkStatus && input[3] != 0xfc)) throw new IOException("Kontroler Thermaltake odrzucił polecenie RGB."); }
        catch (OperationCanceledException) { throw new IOException("Kontroler Thermaltake nie odpowiedział."); }
    }
}
