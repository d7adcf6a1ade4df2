/*
 * Two HID drivers set colours on Corsair lighting controllers by writing raw reports to device
 * paths found by RgbUsbHidDiscovery.Scan. Each driver builds controller IDs from the product ID
 * and path during discovery. On every colour call it rescans and matches that ID again, so a
 * controller that has been unplugged fails with IOException. The Commander CORE driver keeps the
 * last frame per device and resends every port each time, between endpoint open and close
 * commands. The PRO driver sends a short fixed command sequence per zone, and each driver
 * serialises all its writes through its own static lock.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace NortaTia.Core;

/// <summary>
/// Corsair Commander CORE / CORE XT maps each of its six ports to 34 LEDs.
/// </summary>
public sealed class CorsairCommanderCoreRgbControllerDriver : IRgbControllerDriver
{
    /// <summary>
    /// Static and shared by every instance, so writes to different Commander CORE units also wait
    /// on each other.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Last frame sent per device path, three bytes per LED, with keys compared case-insensitively
    /// like the IDs; ports a call does not touch keep the colours stored here, and a path seen for
    /// the first time starts all black.
    /// </summary>
    private static readonly Dictionary<string, byte[]> Frames = new(StringComparer.OrdinalIgnoreCase);
    private const byte RgbEndpoint = 0x22;
    private const int LedsPerPort = 34;

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string path, uint access, uint share, nint sec, uint disposition, uint flags, nint template);

    public string DriverId => "nortatia.corsair.commander-core";

    /// <summary>
    /// Keeps only vendor 0x1B1C with one of the two product IDs, a 97- or 1025-byte output report,
    /// at least 96 input bytes and usage page 0xFF42, usage 1; Exchange sizes every packet from
    /// these two report lengths.
    /// </summary>
    private static IEnumerable<RgbUsbHidDiscovery.HidInfo> Devices()
        => RgbUsbHidDiscovery.Scan(corsairOnly: true).Where(d => d.VendorId == 0x1B1C && (d.ProductId is 0x0C1C or 0x0C2A) && (d.OutputLength is 97 or 1025) && d.InputLength >= 96 && d.UsagePage == 0xFF42 && d.Usage == 1);

    public IReadOnlyList<RgbControllerInfo> Discover()
        => Devices().Select(d => new RgbControllerInfo(
            Id(d), "Corsair", d.ProductId == 0x0C2A ? "Commander CORE XT" : "Commander CORE", true,
            RgbCapabilities.StaticColor | RgbCapabilities.Brightness,
            Enumerable.Range(0, 6).Select(i => new RgbChannel(i.ToString(), $"Port RGB {i + 1} (do 34 LED)")).ToArray(), "Corsair USB HID")).ToArray();

    /// <summary>
    /// SetEffect rebuilds this string for each scanned device to find the controller again.
    /// </summary>
    private static string Id(RgbUsbHidDiscovery.HidInfo d) => $"USB:1B1C:{d.ProductId:X4}:{d.Path}";

    /// <summary>
    /// SetEffect reads only the first colour and brightness here; the speed and second colour
    /// passed do not change what is sent.
    /// </summary>
    public void SetStatic(RgbControllerInfo controller, string channel, byte r, byte g, byte b, byte brightness)
        => SetEffect(controller, channel, 0, r, g, b, 0, 0, 0, brightness, 50, false);

    public void SetEffect(RgbControllerInfo controller, string channel, byte effectId, byte r, byte g, byte b,
        byte r2, byte g2, byte b2, byte brightness, byte speed, bool rainbow)
    {
        // Only 0 (static colour) and 255 (off, which writes zeros) pass, and any other effect
        // throws before the device is opened.
        if (effectId is not 0 and not 255) throw new NotSupportedException("Commander CORE obsługuje tutaj wyłącznie kolor statyczny i wyłączenie.");
        if (controller.Manufacturer != "Corsair" || !controller.Controllable || !int.TryParse(channel, out var port) || port is < 0 or > 5 || !controller.Channels.Any(c => c.Id == channel))
            throw new InvalidOperationException("Nieprawidłowy port Commander CORE.");
        // Integer scaling with brightness as a percent: 200 at brightness 50 gives 100, and
        // results above 255 are clamped rather than wrapped.
        byte Scale(byte c) => effectId == 255 ? (byte)0 : (byte)Math.Clamp(c * brightness / 100, 0, 255);
        var d = Devices().FirstOrDefault(x => Id(x).Equals(controller.Id, StringComparison.OrdinalIgnoreCase)) ?? throw new IOException("Kontroler Commander CORE nie jest dostępny.");
        // On product 0x0C1C the frame starts with 34 extra LED slots before port 0, so its frame
        // is (6*34+34)*3 = 714 bytes; the XT starts at LED 0 and uses 612 bytes.
        var firstLed = d.ProductId == 0x0C1C ? LedsPerPort : 0;
        byte[] frame;
        lock (Gate)
        {
            if (!Frames.TryGetValue(d.Path, out var stored))
                Frames[d.Path] = stored = new byte[(6 * LedsPerPort + firstLed) * 3];
            // The copy is edited and sent under the same lock, so two calls on other ports of one
            // device never start from the same old frame; the stored frame is replaced only after
            // the whole write succeeds.
            frame = (byte[])stored.Clone();
            for (var i = 0; i < LedsPerPort; i++)
            {
                // Byte offset of LED i on this port: on the CORE, port 1 LED 0 is (34+34+0)*3 =
                // 204.
                var o = (firstLed + (port * LedsPerPort) + i) * 3;
                frame[o] = Scale(r); frame[o + 1] = Scale(g); frame[o + 2] = Scale(b);
            }

            // Read/write access, shared read and write, open-existing and no flags, so I/O is
            // synchronous; the handle lives only for this call.
            using (var handle = CreateFile(d.Path, 0xC0000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero))
            {
                if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(), "Nie można otworzyć Commander CORE.");
                using var stream = new FileStream(handle, FileAccess.ReadWrite, d.OutputLength, false);
                Exchange(stream, d, new byte[] { 1, 3, 0, 2 });
                // Handle 0 is closed, then opened on the colour endpoint; every write below goes to
                // handle 0.
                Exchange(stream, d, new byte[] { 5, 1, 0 });
                Exchange(stream, d, new byte[] { 0x0D, 0, RgbEndpoint });
                try
                {
                    // Payload is 0x12, a zero byte, then the whole frame, so every port is
                    // rewritten, not just the one asked for.
                    var colors = new byte[frame.Length + 2];
                    colors[0] = 0x12;
                    Buffer.BlockCopy(frame, 0, colors, 2, frame.Length);
                    // The first message has a 6-byte header plus as much payload as fits: with
                    // 97-byte reports first = 87, so its 93 bytes stay within Exchange's
                    // OutputLength - 2 limit.
                    var first = Math.Min(colors.Length, d.OutputLength - 10);
                    var firstMessage = new byte[6 + first];
                    firstMessage[0] = 6;
                    firstMessage[1] = 0;
                    // Total payload length, little-endian; for the CORE 716 gives 0xCC then 0x02,
                    // and bytes 4 and 5 stay zero.
                    firstMessage[2] = (byte)colors.Length;
                    firstMessage[3] = (byte)(colors.Length >> 8);
                    Buffer.BlockCopy(colors, 0, firstMessage, 6, first);
                    Exchange(stream, d, firstMessage);
                    // Continuation chunks hold up to OutputLength - 4 bytes: for the CORE at 97
                    // bytes, the 629 remaining bytes go as six chunks of 93 and one of 71; with
                    // 1025-byte reports the first message holds everything and this loop does not
                    // run.
                    for (var offset = first; offset < colors.Length;)
                    {
                        var chunk = Math.Min(colors.Length - offset, d.OutputLength - 4);
                        var message = new byte[2 + chunk];
                        message[0] = 7;
                        message[1] = 0;
                        Buffer.BlockCopy(colors, offset, message, 2, chunk);
                        Exchange(stream, d, message);
                        offset += chunk;
                    }
                }
                finally { Exchange(stream, d, new byte[] { 5, 1, 0 }); }
                Frames[d.Path] = (byte[])frame.Clone();
            }
        }
    }

    /// <summary>
    /// Each command becomes one OutputLength report: report ID 0, byte 8, the command, then zeros.
    /// It then blocks on one input report and requires only that at least 4 bytes arrive, without
    /// inspecting them.
    /// </summary>
    private static void Exchange(FileStream stream, RgbUsbHidDiscovery.HidInfo d, byte[] command)
    {
        if (command.Length > d.OutputLength - 2) throw new ArgumentOutOfRangeException(nameof(command));
        var packet = new byte[d.OutputLength];
        packet[0] = 0; packet[1] = 8;
        Buffer.BlockCopy(command, 0, packet, 2, command.Length);
        stream.Write(packet);
        stream.Flush();
        var response = new byte[d.InputLength];
        if (stream.Read(response, 0, response.Length) < 4) throw new IOException("Brak odpowiedzi kontrolera Corsair.");
    }
}

/// <summary>
/// Corsair Commander PRO, Lighting Node PRO and Lighting Node CORE HID RGB driver.
/// </summary>
public sealed class CorsairCommanderProRgbControllerDriver : IRgbControllerDriver
{
    /// <summary>
    /// Static, so writes to all PRO-family devices run one at a time.
    /// </summary>
    private static readonly object Gate = new();

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string path, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    public string DriverId => "nortatia.corsair.commander-lighting-node-pro";

    /// <summary>
    /// Besides the three product IDs, output reports must be at least 65 bytes, the same minimum
    /// Send enforces.
    /// </summary>
    private static IEnumerable<RgbUsbHidDiscovery.HidInfo> Interfaces()
        => RgbUsbHidDiscovery.Scan(corsairOnly: true).Where(d => d.VendorId == 0x1B1C && d.ProductId is 0x0C10 or 0x0C0B or 0x0C1A && d.OutputLength >= 65);

    public IReadOnlyList<RgbControllerInfo> Discover()
        => Interfaces().Select(d => new RgbControllerInfo("USB:1B1C:" + d.ProductId.ToString("X4") + ":" + d.Path, "Corsair", d.ProductId == 0x0C10 ? "Commander PRO" : d.ProductId == 0x0C1A ? "Lighting Node CORE" : "Lighting Node PRO", true, RgbCapabilities.StaticColor | RgbCapabilities.HardwareEffects | RgbCapabilities.TwoColors | RgbCapabilities.Speed, BuildChannels(d.ProductId), "Corsair HID")).ToArray();

    /// <summary>
    /// Builds one channel per LED count for each zone: 12 for the Lighting Node CORE (0x0C1A) and
    /// 24 for the others. IDs such as "1:48" mean zone 1 with 48 LEDs, listed count by count with
    /// zones inner.
    /// </summary>
    private static IReadOnlyList<RgbChannel> BuildChannels(ushort productId)
    {
        var result = new List<RgbChannel>();
        var groups = productId == 0x0C1A ? 1 : 2;
        foreach (byte count in new byte[] { 10, 16, 20, 24, 30, 32, 40, 48, 60, 72, 96, 120 })
            for (var g = 0; g < groups; g++) result.Add(new RgbChannel($"{g}:{count}", productId == 0x0C1A ? $"Wentylatory RGB — {count} diod łącznie" : $"Kanał LED {g + 1} — {count} diod"));
        return result;
    }

    /// <summary>
    /// Accepts only IDs shaped like BuildChannels output, zone 0 or 1 and a listed count, so "0:11"
    /// and "2:10" fail; both outputs are zero on failure.
    /// </summary>
    private static bool TryParseChannel(string channel, out byte zone, out byte ledCount)
    {
        zone = ledCount = 0;
        var p = channel.Split(':');
        return p.Length == 2 && byte.TryParse(p[0], out zone) && byte.TryParse(p[1], out ledCount) && zone <= 1 && new byte[] { 10, 16, 20, 24, 30, 32, 40, 48, 60, 72, 96, 120 }.Contains(ledCount);
    }

    public void SetStatic(RgbControllerInfo controller, string channel, byte r, byte g, byte b, byte brightness)
        => SetEffect(controller, channel, 4, r, g, b, r, g, b, brightness, 50, false);

    public void SetEffect(RgbControllerInfo controller, string channel, byte effectId, byte r, byte g, byte b,
        byte r2, byte g2, byte b2, byte brightness, byte speed, bool rainbow)
    {
        // Rounded scaling: 255 at brightness 50 is 127.5, which Math.Round's default round-to-even
        // turns into 128.
        byte Scale(byte c) => (byte)Math.Clamp((int)Math.Round(c * brightness / 100d), 0, 255);
        if (controller.Manufacturer != "Corsair" || !controller.Controllable || !TryParseChannel(channel, out var zone, out var count) || !controller.Channels.Any(c => c.Id == channel))
            throw new InvalidOperationException("Nieprawidłowy kanał Corsair.");
        if (effectId is not (0 or 1 or 2 or 3 or 4 or 6 or 7 or 8 or 9 or 10 or 255)) throw new NotSupportedException("Efekt nie jest obsługiwany przez ten kontroler Corsair.");
        var d = Interfaces().FirstOrDefault(x => ("USB:1B1C:" + x.ProductId.ToString("X4") + ":" + x.Path).Equals(controller.Id, StringComparison.OrdinalIgnoreCase)) ?? throw new IOException("Kontroler Corsair został odłączony.");
        // TryParseChannel allows zone 1, but this model only has zone 0.
        if (d.ProductId == 0x0C1A && zone != 0) throw new InvalidOperationException("Lighting Node CORE ma jeden kanał RGB.");
        // Effect packet: command 0x35, zone, LED count and mode in byte 4; off (255) is sent as
        // mode 4 with every colour byte left at zero.
        byte[] p = new byte[64]; p[0] = 0x35; p[1] = zone; p[3] = count; p[4] = effectId == 255 ? (byte)4 : effectId;
        // Speed maps to three steps: 67 and up gives 0, 34 to 66 gives 1, below 34 gives 2, so
        // SetStatic's 50 gives 1.
        p[5] = speed >= 67 ? (byte)0 : speed >= 34 ? (byte)1 : (byte)2; p[6] = 0x01; p[8] = 0xFF;
        // Bytes 9 to 17 hold colour 1, colour 2, then colour 1 again.
        if (effectId != 255) { p[9] = Scale(r); p[10] = Scale(g); p[11] = Scale(b); p[12] = Scale(r2); p[13] = Scale(g2); p[14] = Scale(b2); p[15] = Scale(r); p[16] = Scale(g); p[17] = Scale(b); }
        lock (Gate)
        using (var handle = CreateFile(d.Path, 0xC0000000, 3, IntPtr.Zero, 3, 0x40000000, IntPtr.Zero))
        {
            if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(), "Nie można otworzyć Corsair HID.");
            using var stream = new FileStream(handle, FileAccess.ReadWrite, d.OutputLength, true);
            int length = d.OutputLength;
            // Fixed order per call: three commands for the zone (the third with argument 1), the
            // effect packet, then 0x33 with 0xFF; no replies are read.
            Send(stream, length, 0x37, zone); Send(stream, length, 0x34, zone); Send(stream, length, 0x38, zone, 1); Send(stream, length, p); Send(stream, length, 0x33, 0xFF);
        }
    }

    private static void Send(FileStream stream, int length, byte command, byte arg, byte third = 0)
    {
        var p = new byte[64]; p[0] = command; p[1] = arg; p[2] = third;
        Send(stream, length, p);
    }

    /// <summary>
    /// Puts report ID 0 first and pads the 64-byte payload to the report length; a write still
    /// unfinished after 900 ms is cancelled and surfaces as IOException.
    /// </summary>
    private static void Send(FileStream stream, int length, byte[] payload)
    {
        var report = new byte[length];
        if (length < 65) throw new IOException("Nieobsługiwany rozmiar raportu Corsair HID.");
        Array.Copy(payload, 0, report, 1, payload.Length);
        using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(900));
        try
        {
            stream.WriteAsync(report.AsMemory(), timeout.Token).AsTask().GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            throw new IOException("Kontroler Corsair nie przyjął polecenia HID.");
        }
    }
}
