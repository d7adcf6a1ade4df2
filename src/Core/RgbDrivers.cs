namespace NortaTia.Core;

/// <summary>
/// Gigabyte RGB Fusion 2 USB (ITE 048D:5702 / 8297): 64-byte feature reports with id 0xCC, one
/// effect report per zone, then the apply report.
/// </summary>
public sealed class GigabyteFusion2RgbControllerDriver : IRgbControllerDriver
{
    static readonly object Gate = new();

    public string DriverId => "nortatia.gigabyte.fusion2-usb";

    static IEnumerable<RgbUsbHidDiscovery.HidInfo> Devices() => RgbUsbHidDiscovery.Scan(gigabyteOnly: true).Where(d => d.ProductId is 0x5702 or 0x5711 or 0x8297 && d.FeatureLength >= 64);

    public IReadOnlyList<RgbControllerInfo> Discover() => Devices().GroupBy(d => d.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
        .Select(d => new RgbControllerInfo(RgbHid.Id(d), "Gigabyte", "RGB Fusion 2 USB", true, RgbCapabilities.StaticColor | RgbCapabilities.HardwareEffects | RgbCapabilities.Brightness | RgbCapabilities.Speed,
            Enumerable.Range(1, 8).Select(i => new RgbChannel(i.ToString(), "Strefa " + i)).ToArray(), "Gigabyte USB HID")).ToArray();

    public void SetStatic(RgbControllerInfo controller, string channel, byte r, byte g, byte b, byte brightness)
        => SetEffect(controller, channel, 1, r, g, b, 0, 0, 0, brightness, 50, false);

    public void SetEffect(RgbControllerInfo controller, string channel, byte effectId, byte r, byte g, byte b, byte r2, byte g2, byte b2, byte brightness, byte speed, bool rainbow)
    {
        if (!controller.Controllable || controller.Manufacturer != "Gigabyte" || !int.TryParse(channel, out var zone) || zone is < 1 or > 8 || !controller.Channels.Any(c => c.Id == channel))
            throw new InvalidOperationException("Nieobsługiwana strefa Gigabyte.");
        if (effectId > 5) throw new NotSupportedException("Nieobsługiwany efekt Gigabyte.");
        var d = RgbHid.Find(Devices(), controller);
        // Zone n is header 0x20 + n - 1 with bit n - 1 in the zone mask (bytes 2-5). Off is a
        // black static colour; double blink is blink with two flashes; effect types (byte 11):
        // 1 static, 2 pulse, 3 flash, 4 colour cycle. Byte 12 is the brightness, 13 the minimum.
        var p = new byte[64];
        p[0] = 0xCC; p[1] = (byte)(0x20 + zone - 1); p[2] = (byte)(1 << (zone - 1));
        p[11] = effectId switch { 0 or 1 => (byte)1, 2 => (byte)2, 3 or 4 => (byte)3, _ => (byte)4 };
        p[12] = (byte)(Math.Min(brightness, (byte)100) * 255 / 100);
        // Colour 0 is the little-endian 0x00RRGGBB word at bytes 14-17.
        if (effectId != 0) { p[14] = b; p[15] = g; p[16] = r; }
        // Faster speed gives shorter fade-in, fade-out and hold words (from byte 22), in ms.
        ushort fade = (ushort)(1600 - Math.Min(speed, (byte)100) * 12), hold = (ushort)(fade / 2);
        if (effectId >= 2) { p[22] = (byte)fade; p[23] = (byte)(fade >> 8); p[24] = (byte)fade; p[25] = (byte)(fade >> 8); p[26] = (byte)hold; p[27] = (byte)(hold >> 8); }
        // Effect parameters from byte 30: the colour cycle's colour count, then for the flashes
        // the double-flash flag (31) and the flash count (32).
        if (effectId == 5) p[30] = 7;
        if (effectId is 3 or 4) { p[31] = (byte)(effectId - 3); p[32] = (byte)(effectId - 2); }
        // The apply report selects zones 0-7; the 0x5711 chip's mask also covers its zones 8-10.
        lock (Gate) RgbHid.SetFeatures(d.Path, d.FeatureLength, p, [0xCC, 0x28, 0xFF, d.ProductId == 0x5711 ? (byte)0x07 : (byte)0]);
    }
}

/// <summary>
/// ASRock Polychrome USB (26CE:01A2): one 64-byte write-zone report (0x10) per zone, carrying
/// the mode, colour and speed.
/// </summary>
public sealed class AsrockPolychromeUsbRgbControllerDriver : IRgbControllerDriver
{
    static readonly object Gate = new();
    static readonly string[] Zones = ["RGB_LED1", "RGB_LED2", "ARGB1", "ARGB2", "PCH", "IO", "PCB", "AUDIO"];

    public string DriverId => "nortatia.asrock.polychrome-usb";

    static IEnumerable<RgbUsbHidDiscovery.HidInfo> Devices() => RgbUsbHidDiscovery.Scan(asrockOnly: true).Where(d => d.ProductId == 0x01A2 && d.OutputLength >= 65);

    public IReadOnlyList<RgbControllerInfo> Discover() => Devices().GroupBy(d => d.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
        .Select(d => new RgbControllerInfo(RgbHid.Id(d), "ASRock", "Polychrome USB", true, RgbCapabilities.StaticColor | RgbCapabilities.HardwareEffects | RgbCapabilities.Brightness | RgbCapabilities.Speed,
            Zones.Select(z => new RgbChannel(z, z)).ToArray(), "ASRock USB HID")).ToArray();

    public void SetStatic(RgbControllerInfo controller, string channel, byte r, byte g, byte b, byte brightness)
        => SetEffect(controller, channel, 1, r, g, b, 0, 0, 0, brightness, 50, false);

    public void SetEffect(RgbControllerInfo controller, string channel, byte effectId, byte r, byte g, byte b, byte r2, byte g2, byte b2, byte brightness, byte speed, bool rainbow)
    {
        var zone = Array.IndexOf(Zones, channel);
        if (!controller.Controllable || controller.Manufacturer != "ASRock" || zone < 0 || !controller.Channels.Any(c => c.Id == channel))
            throw new InvalidOperationException("Nieobsługiwana strefa ASRock.");
        // The controller's own mode numbers; 6 (music) needs the sound input and is not offered.
        if (effectId is 6 or > 14) throw new NotSupportedException("Nieobsługiwany efekt ASRock.");
        var d = RgbHid.Find(Devices(), controller);
        // Byte 0 is the report id. Speed 0xFF is the fastest.
        byte[] p = [0, 0x10, 0, (byte)zone, effectId, RgbHid.Scale(r, brightness), RgbHid.Scale(g, brightness), RgbHid.Scale(b, brightness), (byte)(Math.Min(speed, (byte)100) * 255 / 100), 0xFF];
        lock (Gate) RgbHid.Write(d.Path, d.OutputLength, p);
    }
}

/// <summary>
/// NZXT HUE 2 family (1E71): 64-byte reports; the 0x28 0x03 message sets a channel's mode with
/// its colours in G, R, B order.
/// </summary>
public sealed class NzxtHue2RgbControllerDriver : IRgbControllerDriver
{
    static readonly object Gate = new();
    static readonly Dictionary<ushort, (string Name, int Channels)> Products = new()
    {
        [0x2001] = ("HUE 2", 4), [0x2002] = ("HUE 2 Ambient", 2), [0x2006] = ("Smart Device V2", 2), [0x200D] = ("Smart Device V2", 2),
        [0x2009] = ("RGB & Fan Controller", 2), [0x200E] = ("RGB & Fan Controller", 2), [0x2010] = ("RGB & Fan Controller", 2), [0x2011] = ("RGB & Fan Controller", 3)
    };

    public string DriverId => "nortatia.nzxt.hue2";

    static IEnumerable<RgbUsbHidDiscovery.HidInfo> Devices() => RgbUsbHidDiscovery.Scan(nzxtOnly: true).Where(d => Products.ContainsKey(d.ProductId) && d.OutputLength >= 64);

    public IReadOnlyList<RgbControllerInfo> Discover() => Devices().GroupBy(d => d.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
        .Select(d => new RgbControllerInfo(RgbHid.Id(d), "NZXT", Products[d.ProductId].Name, true, RgbCapabilities.StaticColor | RgbCapabilities.HardwareEffects | RgbCapabilities.TwoColors | RgbCapabilities.Brightness | RgbCapabilities.Speed,
            Enumerable.Range(1, Products[d.ProductId].Channels).Select(i => new RgbChannel(i.ToString(), "LED " + i)).ToArray(), "NZXT USB HID")).ToArray();

    public void SetStatic(RgbControllerInfo controller, string channel, byte r, byte g, byte b, byte brightness)
        => SetEffect(controller, channel, 1, r, g, b, 0, 0, 0, brightness, 50, false);

    public void SetEffect(RgbControllerInfo controller, string channel, byte effectId, byte r, byte g, byte b, byte r2, byte g2, byte b2, byte brightness, byte speed, bool rainbow)
    {
        if (!controller.Controllable || controller.Manufacturer != "NZXT" || !int.TryParse(channel, out var port) || port is < 1 or > 4 || !controller.Channels.Any(c => c.Id == channel))
            throw new InvalidOperationException("Nieobsługiwany kanał NZXT.");
        if (effectId > 12) throw new NotSupportedException("Nieobsługiwany efekt NZXT.");
        var d = RgbHid.Find(Devices(), controller);
        // Page effect ids to the device's modes: fixed 0x00, fading 0x01, spectrum 0x02,
        // marquee 0x03, alternating 0x05, pulse 0x06, breathing 0x07, candle 0x08, starry night
        // 0x09, rainbow flow 0x0B, rainbow pulse 0x0D. Off is a black fixed colour.
        byte mode = effectId switch { 0 or 1 => 0x00, 2 => 0x07, 3 => 0x06, 4 => 0x01, 5 => 0x02, 6 => 0x0B, 7 => 0x0D, 8 => 0x09, 9 => 0x08, 10 => 0x03, _ => 0x05 };
        (byte R, byte G, byte B)[] colors = effectId == 0 ? [(0, 0, 0)] : effectId is 4 or 11 or 12 ? [(r, g, b), (r2, g2, b2)] : [(r, g, b)];
        // Channel bit, 0x28, mode, speed 0 (slowest) to 4, the moving flag (left off only for the
        // still alternating effect 11), direction 0, colour count and 0; the colours follow.
        var p = new List<byte> { 0x28, 0x03, (byte)(1 << (port - 1)), 0x28, mode, (byte)(Math.Min(speed, (byte)100) * 4 / 100), effectId == 11 ? (byte)0 : (byte)1, 0, (byte)colors.Length, 0 };
        foreach (var c in colors) p.AddRange([RgbHid.Scale(c.G, brightness), RgbHid.Scale(c.R, brightness), RgbHid.Scale(c.B, brightness)]);
        lock (Gate) RgbHid.Write(d.Path, d.OutputLength, [.. p]);
    }
}

/// <summary>
/// Lian Li UNI HUB SL Infinity (0CF2:A102): reports with id 0xE0. Each of the four ports has an
/// inner and an outer ring channel; both get the start message (0x10 0x60, the port, four fans),
/// the colours (0x30 + channel, in R, B, G order) and then the mode (0x10 + channel).
/// </summary>
public sealed class LianLiSlInfinityRgbControllerDriver : IRgbControllerDriver
{
    static readonly object Gate = new();
    static readonly byte[] Modes = [0, 1, 2, 4, 5, 24, 26, 28, 30, 32, 34, 35, 36];

    public string DriverId => "nortatia.lianli.sl-infinity";

    static IEnumerable<RgbUsbHidDiscovery.HidInfo> Devices() => RgbUsbHidDiscovery.Scan(lianLiOnly: true).Where(d => d.ProductId == 0xA102 && d.OutputLength >= 65);

    public IReadOnlyList<RgbControllerInfo> Discover() => Devices().GroupBy(d => d.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
        .Select(d => new RgbControllerInfo(RgbHid.Id(d), "Lian Li", "UNI HUB SL Infinity", true, RgbCapabilities.StaticColor | RgbCapabilities.HardwareEffects | RgbCapabilities.Brightness | RgbCapabilities.Speed,
            Enumerable.Range(1, 4).Select(i => new RgbChannel(i.ToString(), "Port " + i)).ToArray(), "Lian Li USB HID")).ToArray();

    public void SetStatic(RgbControllerInfo controller, string channel, byte r, byte g, byte b, byte brightness)
        => SetEffect(controller, channel, 1, r, g, b, 0, 0, 0, brightness, 50, false);

    public void SetEffect(RgbControllerInfo controller, string channel, byte effectId, byte r, byte g, byte b, byte r2, byte g2, byte b2, byte brightness, byte speed, bool rainbow)
    {
        if (!controller.Controllable || controller.Manufacturer != "Lian Li" || !int.TryParse(channel, out var port) || port is < 1 or > 4 || !controller.Channels.Any(c => c.Id == channel))
            throw new InvalidOperationException("Nieobsługiwany port Lian Li.");
        if (!Modes.Contains(effectId)) throw new NotSupportedException("Nieobsługiwany efekt Lian Li.");
        var d = RgbHid.Find(Devices(), controller);
        // Brightness steps: 0x00 full, 0x01 75%, 0x02 50%, 0x03 25%, 0x08 off (also used for
        // effect 0). Speed steps: 0x02 slowest, 0x01, 0x00, 0xFF, 0xFE fastest.
        byte level = effectId == 0 || brightness == 0 ? (byte)0x08 : brightness > 87 ? (byte)0 : brightness > 62 ? (byte)1 : brightness > 37 ? (byte)2 : (byte)3;
        byte pace = speed < 20 ? (byte)0x02 : speed < 40 ? (byte)0x01 : speed < 60 ? (byte)0x00 : speed < 80 ? (byte)0xFF : (byte)0xFE;
        var reports = new List<byte[]>();
        for (var ring = (port - 1) * 2; ring < port * 2; ring++)
        {
            // As many LEDs as the report holds get the colour.
            var colors = new byte[2 + (d.OutputLength - 2) / 3 * 3];
            colors[0] = 0xE0; colors[1] = (byte)(0x30 + ring);
            for (var i = 2; i < colors.Length; i += 3) { colors[i] = r; colors[i + 1] = b; colors[i + 2] = g; }
            reports.Add([0xE0, 0x10, 0x60, (byte)port, 4]);
            reports.Add(colors);
            reports.Add([0xE0, (byte)(0x10 + ring), effectId == 0 ? (byte)1 : effectId, pace, 0, level]);
        }
        lock (Gate) RgbHid.Write(d.Path, d.OutputLength, [.. reports]);
    }
}

/// <summary>
/// Razer Chroma ARGB controller (1532:0F1F): 90-byte feature reports of the Razer protocol,
/// extended-matrix effect (class 0x0F, command 0x02) per ARGB channel (LED id 0x1A to 0x1F),
/// then its brightness (0x0F, 0x04).
/// </summary>
public sealed class RazerChromaArgbRgbControllerDriver : IRgbControllerDriver
{
    static readonly object Gate = new();

    public string DriverId => "nortatia.razer.chroma-argb";

    static IEnumerable<RgbUsbHidDiscovery.HidInfo> Devices() => RgbUsbHidDiscovery.Scan(razerOnly: true).Where(d => d.ProductId == 0x0F1F && d.FeatureLength >= 91);

    public IReadOnlyList<RgbControllerInfo> Discover() => Devices().GroupBy(d => d.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
        .Select(d => new RgbControllerInfo(RgbHid.Id(d), "Razer", "Chroma ARGB Controller", true, RgbCapabilities.StaticColor | RgbCapabilities.HardwareEffects | RgbCapabilities.Brightness,
            Enumerable.Range(1, 6).Select(i => new RgbChannel(i.ToString(), "ARGB " + i)).ToArray(), "Razer USB HID")).ToArray();

    public void SetStatic(RgbControllerInfo controller, string channel, byte r, byte g, byte b, byte brightness)
        => SetEffect(controller, channel, 1, r, g, b, 0, 0, 0, brightness, 50, false);

    public void SetEffect(RgbControllerInfo controller, string channel, byte effectId, byte r, byte g, byte b, byte r2, byte g2, byte b2, byte brightness, byte speed, bool rainbow)
    {
        if (!controller.Controllable || controller.Manufacturer != "Razer" || !int.TryParse(channel, out var port) || port is < 1 or > 6 || !controller.Channels.Any(c => c.Id == channel))
            throw new InvalidOperationException("Nieobsługiwany kanał Razer.");
        if (effectId > 4) throw new NotSupportedException("Nieobsługiwany efekt Razer.");
        var d = RgbHid.Find(Devices(), controller);
        var led = (byte)(0x19 + port);
        // Arguments: storage 0x00 (not saved), LED id, effect, then effect-specific bytes. Static
        // and breathing carry one colour; the wave takes a direction and a speed (lower is faster).
        byte[] args = effectId switch
        {
            1 => [0, led, 0x01, 0, 0, 0x01, r, g, b],
            2 => [0, led, 0x02, 0x01, 0, 0x01, r, g, b],
            4 => [0, led, 0x04, 0x01, (byte)(0x60 - Math.Min(speed, (byte)100) * 0x50 / 100), 0],
            _ => [0, led, effectId, 0, 0, 0]
        };
        lock (Gate)
        {
            using var handle = RgbHid.Open(d.Path);
            RgbHid.SetFeature(handle, Report(0x02, args, d.FeatureLength));
            RgbHid.SetFeature(handle, Report(0x04, [0, led, (byte)(Math.Min(brightness, (byte)100) * 255 / 100)], d.FeatureLength));
        }
    }

    static byte[] Report(byte command, byte[] args, int length)
    {
        // Byte 0 is the report id; then status, transaction id, two bytes of remaining packets,
        // protocol, data size, class, command and 80 argument bytes. The CRC is the XOR of the
        // bytes from the remaining-packet count to the last argument.
        var p = new byte[length];
        p[2] = 0x3F; p[6] = (byte)args.Length; p[7] = 0x0F; p[8] = command;
        Array.Copy(args, 0, p, 9, args.Length);
        for (var i = 3; i < 89; i++) p[89] ^= p[i];
        return p;
    }
}

/// <summary>
/// What the two Cooler Master ARGB controllers share: discovery by product id, the port checks and
/// speed steps. Each one maps the page's effects to its own mode values and builds its own reports.
/// </summary>
public abstract class CoolerMasterRgbControllerDriver(string driverId, ushort productId, string name, int ports, Dictionary<byte, byte> modes) : IRgbControllerDriver
{
    protected static readonly object Gate = new();

    public string DriverId => driverId;

    IEnumerable<RgbUsbHidDiscovery.HidInfo> Devices() => RgbUsbHidDiscovery.Scan(coolerMasterOnly: true).Where(d => d.ProductId == productId && d.OutputLength >= 65);

    public IReadOnlyList<RgbControllerInfo> Discover() => Devices().GroupBy(d => d.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
        .Select(d => new RgbControllerInfo(RgbHid.Id(d), "Cooler Master", name, true, RgbCapabilities.StaticColor | RgbCapabilities.HardwareEffects | RgbCapabilities.Brightness | RgbCapabilities.Speed,
            Enumerable.Range(1, ports).Select(i => new RgbChannel(i.ToString(), "ARGB " + i)).ToArray(), "Cooler Master USB HID")).ToArray();

    public void SetStatic(RgbControllerInfo controller, string channel, byte r, byte g, byte b, byte brightness)
        => SetEffect(controller, channel, 1, r, g, b, 0, 0, 0, brightness, 50, false);

    public void SetEffect(RgbControllerInfo controller, string channel, byte effectId, byte r, byte g, byte b, byte r2, byte g2, byte b2, byte brightness, byte speed, bool rainbow)
    {
        if (!controller.Controllable || controller.Manufacturer != "Cooler Master" || !int.TryParse(channel, out var port) || port < 1 || port > ports || !controller.Channels.Any(c => c.Id == channel))
            throw new InvalidOperationException("Nieobsługiwany port Cooler Master.");
        // Page ids 0 off, 1 static, 2 breathing and 26 rainbow wave have a mode on both devices;
        // neither has a blink (3) or colour change (22) mode on its ARGB ports.
        if (!modes.TryGetValue(effectId, out var mode)) throw new NotSupportedException("Nieobsługiwany efekt Cooler Master.");
        var d = RgbHid.Find(Devices(), controller);
        // Five speed steps, 0 slowest; brightness 0-255.
        Write(d, port, mode, (byte)(Math.Min(speed, (byte)100) * 4 / 100), (byte)(Math.Min(brightness, (byte)100) * 255 / 100), r, g, b);
    }

    protected abstract void Write(RgbUsbHidDiscovery.HidInfo device, int port, byte mode, byte speed, byte level, byte r, byte g, byte b);
}

/// <summary>
/// Cooler Master ARGB LED controller (2516:1011): 65-byte reports; 0x80 0x01 0x01 selects the
/// ARGB effects, then 0x80 0x0B 0x02 gives a header (bit 0-3) its mode, the fixed-colour flag
/// 0x10, speed, brightness and colour. Modes: 0x0B off, 0x0A static, 0x04 breathing, 0x01 rainbow wave.
/// </summary>
public sealed class CoolerMasterArgbRgbControllerDriver() : CoolerMasterRgbControllerDriver("nortatia.coolermaster.argb", 0x1011, "ARGB LED Controller", 4, new() { [0] = 0x0B, [1] = 0x0A, [2] = 0x04, [26] = 0x01 })
{
    protected override void Write(RgbUsbHidDiscovery.HidInfo d, int port, byte mode, byte speed, byte level, byte r, byte g, byte b)
    {
        lock (Gate) RgbHid.Write(d.Path, d.OutputLength, [0, 0x80, 0x01, 0x01], [0, 0x80, 0x0B, 0x02, (byte)(1 << (port - 1)), mode, 0x10, speed, level, r, g, b]);
    }
}

/// <summary>
/// Cooler Master ARGB Gen 2 A1 (2516:0173): 65-byte reports; 0x80 0x03 0x02 gives a channel
/// (bit 0-2, all sub-channels) its mode, speed, brightness and colour, random colours off. Modes:
/// 0x09 off, 0x01 static, 0x04 breathing, 0x00 spectrum (rainbow wave).
/// </summary>
public sealed class CoolerMasterGen2A1RgbControllerDriver() : CoolerMasterRgbControllerDriver("nortatia.coolermaster.argb-gen2-a1", 0x0173, "ARGB Gen 2 A1", 3, new() { [0] = 0x09, [1] = 0x01, [2] = 0x04, [26] = 0x00 })
{
    protected override void Write(RgbUsbHidDiscovery.HidInfo d, int port, byte mode, byte speed, byte level, byte r, byte g, byte b)
    {
        lock (Gate) RgbHid.Write(d.Path, d.OutputLength, [0, 0x80, 0x03, 0x02, (byte)(1 << (port - 1)), 0xFF, mode, speed, level, r, g, b, 0]);
    }
}

/// <summary>
/// Thermaltake Riing Trio controller (264A:2135-2145): fans of 30 LEDs and only the per-LED mode;
/// after the 0xFE 0x33 start message the colours are sent in pages of one report each, and no
/// reply is awaited.
/// </summary>
public sealed class ThermaltakeRiingTrioRgbControllerDriver : IRgbControllerDriver
{
    static readonly object Gate = new();
    static readonly Dictionary<string, int> LedCounts = new(StringComparer.OrdinalIgnoreCase);

    public static void ConfigureLedCount(string controllerId, string channel, int count)
    {
        // One or two Trio fans on a port: 30 or 60 LEDs. Any bad argument is reported as
        // ArgumentOutOfRangeException on count, as for the Riing Plus.
        if (string.IsNullOrWhiteSpace(controllerId) || !int.TryParse(channel, out int port) || port is < 1 or > 5 || count is not (30 or 60)) throw new ArgumentOutOfRangeException(nameof(count));
        lock (Gate) LedCounts[controllerId + "|" + channel] = count;
    }

    public void SetLedColors(RgbControllerInfo controller, string channel, IReadOnlyList<(byte R, byte G, byte B)> colors, byte brightness = 100)
    {
        if (colors is null || colors.Count is not (30 or 60)) throw new ArgumentException("Podaj 30 lub 60 kolorów diod Riing Trio.", nameof(colors));
        var port = Port(controller, channel);
        var device = RgbHid.Find(Devices(), controller);
        Send(device, port, colors.Select(c => (RgbHid.Scale(c.R, brightness), RgbHid.Scale(c.G, brightness), RgbHid.Scale(c.B, brightness))).ToArray());
    }

    public string DriverId => "nortatia.thermaltake.riing-trio";

    static IEnumerable<RgbUsbHidDiscovery.HidInfo> Devices() => RgbUsbHidDiscovery.Scan(thermaltakeOnly: true).Where(d => d.VendorId == 0x264a && d.ProductId is >= 0x2135 and <= 0x2145 && d.OutputLength >= 8 && d.InputLength >= 4);

    public IReadOnlyList<RgbControllerInfo> Discover() => Devices().GroupBy(d => d.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
        .Select(d => new RgbControllerInfo(RgbHid.Id(d), "Thermaltake", "Riing Trio USB", true, RgbCapabilities.StaticColor | RgbCapabilities.HardwareEffects | RgbCapabilities.Brightness,
            Enumerable.Range(1, 5).Select(i => new RgbChannel(i.ToString(), "Port " + i)).ToArray(), "Thermaltake USB HID")).ToArray();

    public void SetStatic(RgbControllerInfo controller, string channel, byte r, byte g, byte b, byte brightness)
        => SetEffect(controller, channel, 1, r, g, b, 0, 0, 0, brightness, 50, false);

    public void SetEffect(RgbControllerInfo controller, string channel, byte effectId, byte r, byte g, byte b, byte r2, byte g2, byte b2, byte brightness, byte speed, bool rainbow)
    {
        var port = Port(controller, channel);
        if (effectId is not (0 or 1 or 8)) throw new NotSupportedException("Nieobsługiwany efekt Riing Trio.");
        int leds;
        lock (Gate) LedCounts.TryGetValue(controller.Id + "|" + channel, out leds);
        // Effect 8 repeats the colour on every LED and needs the count chosen for this port.
        if (effectId == 8 && leds == 0) throw new InvalidOperationException("Wybierz liczbę diod podłączonego urządzenia Thermaltake.");
        var device = RgbHid.Find(Devices(), controller);
        var color = effectId == 0 ? ((byte)0, (byte)0, (byte)0) : (RgbHid.Scale(r, brightness), RgbHid.Scale(g, brightness), RgbHid.Scale(b, brightness));
        // The device has no static mode: static and off repeat the colour too, on the chosen
        // count or, with none chosen, on the 60 LEDs of two fans.
        Send(device, port, Enumerable.Repeat(color, leds == 0 ? 60 : leds).ToArray());
    }

    static int Port(RgbControllerInfo controller, string channel)
    {
        if (!controller.Controllable || controller.Name != "Riing Trio USB" || controller.Manufacturer != "Thermaltake" || !int.TryParse(channel, out int port) || port is < 1 or > 5 || !controller.Channels.Any(c => c.Id == channel))
            throw new InvalidOperationException("Nieobsługiwany port Thermaltake.");
        return port;
    }

    static void Send(RgbUsbHidDiscovery.HidInfo device, int port, (byte R, byte G, byte B)[] colors)
    {
        // Per-LED mode 0x24: after the report id, 0x32 0x52, the port, 0x24, 0x03, the page
        // number (from 1) and a zero, so each page's up to 19 G, R, B triples start at byte 8.
        var reports = new List<byte[]> { new byte[] { 0, 0xFE, 0x33 } };
        for (var page = 0; page * 19 < colors.Length; page++)
        {
            var report = new List<byte> { 0, 0x32, 0x52, (byte)port, 0x24, 0x03, (byte)(page + 1), 0 };
            foreach (var (r, g, b) in colors.Skip(page * 19).Take(19)) report.AddRange([g, r, b]);
            reports.Add([.. report]);
        }
        lock (Gate) RgbHid.Write(device.Path, device.OutputLength, [.. reports]);
    }
}
