/*
 * Builds the list of RGB controllers the app can drive and the USB devices it can only show, and
 * hands back the driver for a chosen controller. Each driver's Discover scans hardware and reports
 * controllers under Ids of the form "USB:VID:PID:path"; the registry merges these, and GetDriver
 * matches on that Id to pick a driver. The MSI and ASUS drivers re-scan and match the Id again
 * before each write, so a controller that was unplugged fails with an exception instead of being
 * written to.
 */
namespace NortaTia.Core;

public static class RgbControllerRegistry
{
    /// <summary>
    /// Order matters: both DiscoverSupported and GetDriver take the first driver whose scan yields
    /// a given Id.
    /// </summary>
    private static readonly IRgbControllerDriver[] Drivers =
    {
        new Msi185RgbControllerDriver(), new AsusAuraUsbRgbControllerDriver(), new GigabyteFusion2RgbControllerDriver(), new AsrockPolychromeUsbRgbControllerDriver(), new CorsairCommanderProRgbControllerDriver(), new CorsairCommanderCoreRgbControllerDriver(), new NzxtHue2RgbControllerDriver(), new LianLiSlInfinityRgbControllerDriver(), new RazerChromaArgbRgbControllerDriver(), new CoolerMasterArgbRgbControllerDriver(), new CoolerMasterGen2A1RgbControllerDriver(), new ThermaltakeRiingPlusRgbControllerDriver(), new ThermaltakeDpsgRgbControllerDriver(), new ThermaltakeRiingTrioRgbControllerDriver()
    };

    /// <summary>
    /// Runs every driver's Discover again, in array order, until one reports the same Id ignoring
    /// case, so each call rescans hardware. Throws at once for a controller marked not
    /// controllable, and throws if no driver still reports the Id.
    /// </summary>
    public static IRgbControllerDriver GetDriver(RgbControllerInfo controller)
    {
        if (!controller.Controllable) throw new InvalidOperationException("Kontroler nie jest obsługiwany.");
        foreach (var driver in Drivers)
            if (driver.Discover().Any(c => string.Equals(c.Id, controller.Id, StringComparison.OrdinalIgnoreCase))) return driver;
        throw new InvalidOperationException("Sterownik kontrolera nie jest już dostępny. Odśwież wykrywanie.");
    }

    /// <summary>
    /// Flattens all drivers' results and keeps the first entry per Id ignoring case, so a duplicate
    /// from a later driver in the array is dropped.
    /// </summary>
    public static IReadOnlyList<RgbControllerInfo> DiscoverSupported() => Drivers.SelectMany(d => d.Discover()).GroupBy(d => d.Id, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToArray();

    /// <summary>
    /// Lists every HID interface with VID 0B05 and PID 18F3 as not controllable, whatever the Aura
    /// driver found; DiscoverCandidates later removes those the driver controls. A blank product
    /// name falls back to "Aura USB".
    /// </summary>
    public static IReadOnlyList<RgbControllerInfo> DiscoverAsusAuraCandidates() =>
        RgbUsbHidDiscovery.Scan().Where(d => d.VendorId == 0x0B05 && d.ProductId == 0x18F3)
            .Select(d => new RgbControllerInfo("USB:0B05:18F3:" + d.Path, "ASUS", string.IsNullOrWhiteSpace(d.ProductName) ? "Aura USB" : d.ProductName, false, RgbCapabilities.None, Array.Empty<RgbChannel>(), "Urządzenie nieobsługiwane")).ToArray();

    /// <summary>
    /// The PID goes into the Id as four upper-case hex digits, so PID 0x2136 gives "USB:264A:2136:"
    /// plus the path.
    /// </summary>
    public static IReadOnlyList<RgbControllerInfo> DiscoverThermaltakeTrioCandidates() =>
        RgbUsbHidDiscovery.Scan(thermaltakeOnly: true).Where(d => d.VendorId == 0x264A && d.ProductId is 0x2136 or 0x2137)
            .Select(d => new RgbControllerInfo($"USB:264A:{d.ProductId:X4}:{d.Path}", "Thermaltake", "Riing Trio USB", false, RgbCapabilities.None, Array.Empty<RgbChannel>(), "Protokół sterowania RGB niepotwierdzony")).ToArray();

    /// <summary>
    /// Takes PIDs 0x2260 through 0x2270 inclusive plus 0x232B, keeping one entry per device path
    /// ignoring case.
    /// </summary>
    public static IReadOnlyList<RgbControllerInfo> DiscoverThermaltakeQuadCandidates() =>
        RgbUsbHidDiscovery.Scan(thermaltakeOnly: true)
            .Where(d => d.VendorId == 0x264A && (d.ProductId is >= 0x2260 and <= 0x2270 || d.ProductId == 0x232B))
            .GroupBy(d => d.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
            .Select(d => new RgbControllerInfo($"USB:264A:{d.ProductId:X4}:{d.Path}", "Thermaltake", "Riing Quad USB", false, RgbCapabilities.None, Array.Empty<RgbChannel>(), "Riing Quad — sterowanie RGB niedostępne")).ToArray();

    public static IReadOnlyList<RgbControllerInfo> DiscoverCandidates()
    {
        // The supported list is computed once and used both for the prefix filter below and for
        // removing controllable Aura entries.
        var supported = DiscoverSupported();
        var seen = supported.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The generic scan drops the Aura VID/PID and the Quad PID range because those are listed
        // by their own methods above; a Thermaltake PID that does not parse as hex is kept.
        var candidates = RgbDeviceDiscovery.ScanUsbCandidates()
            .Where(c => !(c.VendorId.Equals("0B05", StringComparison.OrdinalIgnoreCase) && c.ProductId.Equals("18F3", StringComparison.OrdinalIgnoreCase)))
            .Where(c => !(c.VendorId.Equals("264A", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(c.ProductId, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var pid)
                && ((pid >= 0x2260 && pid <= 0x2270) || pid == 0x232B)))
            .Where(c => !seen.Any(id => id.StartsWith("USB:" + c.VendorId + ":" + c.ProductId + ":", StringComparison.OrdinalIgnoreCase)))
            .Select(c => new RgbControllerInfo($"USB:{c.VendorId}:{c.ProductId}:{c.InstanceId}", VendorName(c.VendorId), c.Name, false, RgbCapabilities.None, Array.Empty<RgbChannel>(), "Wykryto urządzenie USB; brak zweryfikowanego sterownika NortaTia."));
        // Aura candidates come first, then Quad, then the generic USB ones; supported controllers
        // are not part of the result, so an Aura device that its driver controls is left out.
        return DiscoverAsusAuraCandidates().Where(c => !supported.Any(s => s.Controllable && s.Id.Equals(c.Id, StringComparison.OrdinalIgnoreCase))).Concat(DiscoverThermaltakeQuadCandidates()).Concat(candidates).ToArray();
    }

    /// <summary>
    /// Upper-cases the VID first, so "1b1c" and "1B1C" both give Corsair; an unmapped VID gets the
    /// generic label.
    /// </summary>
    private static string VendorName(string vid) => vid.ToUpperInvariant() switch
    {
        "1462" => "MSI",
        "048D" => "ITE (producent kontrolera)",
        "1B1C" => "Corsair",
        "1E71" => "NZXT",
        "1532" => "Razer",
        "1458" => "Gigabyte",
        "264A" => "Thermaltake",
        "1849" => "ASRock",
        "0B05" => "ASUS",
        _ => "Nieustalony producent"
    };
}

public sealed class Msi185RgbControllerDriver : IRgbControllerDriver
{
    public string DriverId => "nortatia.msi.185.1462-7d25";
    /// <summary>
    /// Accepts only controllable MSI entries whose channel list has this channel, then rescans and
    /// needs an interface with feature length of at least 185 whose path gives the same Id. Returns
    /// that path and the live feature length for the write.
    /// </summary>
    private static (string path, int featureLength) Resolve(RgbControllerInfo controller, string channel)
    {
        if (!controller.Controllable || controller.Manufacturer != "MSI" || !controller.Channels.Any(c => c.Id == channel)) throw new InvalidOperationException("Kanał lub kontroler nie jest obsługiwany.");
        var hid = MsiMysticLightHidDiscovery.Scan().FirstOrDefault(d => d.VendorId == 0x1462 && d.ProductId == 0x7D25 && d.FeatureLength >= 185 && string.Equals(controller.Id, "USB:1462:7D25:" + d.Path, StringComparison.OrdinalIgnoreCase));
        if (hid == null) throw new InvalidOperationException("Kontroler został odłączony.");
        return (hid.Path, hid.FeatureLength);
    }
    public void SetStatic(RgbControllerInfo controller, string channel, byte r, byte g, byte b, byte brightness)
    { var device = Resolve(controller, channel); MsiMysticLightStaticDriver.Apply(device.path, device.featureLength, channel, r, g, b, brightness); }
    public void SetEffect(RgbControllerInfo controller, string channel, byte effectId, byte r, byte g, byte b, byte r2, byte g2, byte b2, byte brightness, byte speed, bool rainbow)
    { var device = Resolve(controller, channel); MsiMysticLightStaticDriver.ApplyEffect(device.path, device.featureLength, channel, effectId, r, g, b, r2, g2, b2, brightness, speed, rainbow); }
    /// <summary>
    /// Every matching interface with feature length of at least 185 becomes a controllable
    /// controller with exactly two channels, one entry per path ignoring case.
    /// </summary>
    public IReadOnlyList<RgbControllerInfo> Discover() =>
        MsiMysticLightHidDiscovery.Scan()
            .Where(d => d.VendorId == 0x1462 && d.ProductId == 0x7D25 && d.FeatureLength >= 185)
            .GroupBy(d => d.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
            .Select(d => new RgbControllerInfo("USB:1462:7D25:" + d.Path, "MSI", "Mystic Light", true,
                RgbCapabilities.StaticColor | RgbCapabilities.HardwareEffects | RgbCapabilities.TwoColors | RgbCapabilities.Brightness | RgbCapabilities.Speed,
                new[] { new RgbChannel("JRAINBOW1", "JRAINBOW1"), new RgbChannel("JRAINBOW2", "JRAINBOW2") },
                "Obsługa eksperymentalna dla tego PID; pozostałe kanały niepotwierdzone."))
            .ToArray();
}

public sealed class AsusAuraUsbRgbControllerDriver : IRgbControllerDriver
{
    public string DriverId => "nortatia.asus.aura-usb.0b05-18f3";
    /// <summary>
    /// Only interfaces with a 65-byte output report and an input report of at least 65 bytes are
    /// used; each is queried for its LED layout while scanning.
    /// </summary>
    public IReadOnlyList<RgbControllerInfo> Discover() =>
        RgbUsbHidDiscovery.Scan().Where(d => d.VendorId == 0x0B05 && d.ProductId == 0x18F3 && d.OutputLength == 65 && d.InputLength >= 65)
            .GroupBy(d => d.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
            .Select(d =>
            {
                try
                {
                    var config = AsusAuraHidTransport.GetConfiguration(d.Path);
                    var channels = new List<RgbChannel>();
                    // Channel "0" is the mainboard zone and is added only if it has LEDs; headers
                    // become "1" to "n" in layout order, so SetSoftwarePixels can map Id n to
                    // HeaderLeds[n - 1].
                    if (config.MainboardLeds > 0) channels.Add(new RgbChannel("0", "Płyta główna / RGB 12V"));
                    for (var i = 0; i < config.HeaderLeds.Length; i++)
                        channels.Add(new RgbChannel((i + 1).ToString(), $"ARGB {i + 1} ({config.HeaderLeds[i]} LED)"));
                    // The controller counts as controllable only if at least one channel was
                    // found.
                    return new RgbControllerInfo("USB:0B05:18F3:" + d.Path, "ASUS", string.IsNullOrWhiteSpace(d.ProductName) ? "Aura USB" : d.ProductName, channels.Count > 0,
                        RgbCapabilities.StaticColor | RgbCapabilities.HardwareEffects, channels, "ASUS Aura USB");
                }
                catch
                {
                    // Any failure while reading the layout still lists the device, with no
                    // channels and marked not controllable, so one bad device does not stop the
                    // scan.
                    return new RgbControllerInfo("USB:0B05:18F3:" + d.Path, "ASUS", string.IsNullOrWhiteSpace(d.ProductName) ? "Aura USB" : d.ProductName, false, RgbCapabilities.None, Array.Empty<RgbChannel>(), "Kontroler niedostępny");
                }
            }).ToArray();
    private static string Resolve(RgbControllerInfo controller, string channel)
    {
        if (!controller.Controllable || controller.Manufacturer != "ASUS" || !controller.Channels.Any(c => c.Id == channel)) throw new InvalidOperationException("Nieobsługiwany kanał ASUS.");
        // Runs a fresh discovery so the Id is checked against devices present now, then strips the
        // fixed prefix from the Id to get back the HID path.
        var live = new AsusAuraUsbRgbControllerDriver().Discover().FirstOrDefault(c => string.Equals(c.Id, controller.Id, StringComparison.OrdinalIgnoreCase));
        if (live == null) throw new InvalidOperationException("Kontroler ASUS został odłączony.");
        return live.Id["USB:0B05:18F3:".Length..];
    }
    public void SetStatic(RgbControllerInfo controller, string channel, byte r, byte g, byte b, byte brightness)
    {
        var path = Resolve(controller, channel);
        // Brightness is a percentage applied by integer maths: r = 200 at brightness 50 sends 200
        // * 50 / 100 = 100.
        AsusAuraHidTransport.SetStatic(path, byte.Parse(channel), (byte)(r * brightness / 100), (byte)(g * brightness / 100), (byte)(b * brightness / 100));
    }

    public void SetSoftwarePixels(RgbControllerInfo controller, string channel, byte effect, System.Windows.Media.Color primary, System.Windows.Media.Color secondary, byte brightness, double time)
    {
        // Only effect codes 240 to 244 render here; each call sends one frame computed for the
        // given time, so animation needs repeated calls with a moving time.
        if (effect < 240 || effect > 244) throw new ArgumentOutOfRangeException(nameof(effect));
        var path = Resolve(controller, channel);
        var config = AsusAuraHidTransport.GetConfiguration(path);
        int header = byte.Parse(channel);
        var leds = header == 0 ? config.MainboardLeds : config.HeaderLeds[header - 1];
        // A zone with no LEDs, or more than 255, is skipped without writing.
        if (leds <= 0 || leds > 255) return;
        var data = new byte[leds * 3];
        for (var i = 0; i < leds; i++)
        {
            // p runs from 0 at the first LED to 1 at the last; with one LED the divisor is clamped
            // to 1, so p is 0.
            var p = (double)i / Math.Max(1, leds - 1);
            double level, mix;
            switch (effect)
            {
                // Whole strip on or off by the half-second: time 0.3 gives floor(0.6) = 0, even,
                // so level 1; time 0.6 gives floor(1.2) = 1, so level 0.
                case 240: level = (int)Math.Floor(time * 2) % 2 == 0 ? 1 : 0; break;
                case 241: level = Math.Pow(Math.Max(0, Math.Sin(i * 19.37 + Math.Floor(time * 2) * 7.13)), 9); break;
                // A bright spot at position time * 0.15 modulo 1 that falls to zero 0.2 away along
                // the strip: at time 2 the peak sits at p = 0.3 and LEDs beyond p = 0.1 to 0.5 are
                // dark.
                case 242: level = Math.Pow(Math.Max(0, 1 - Math.Abs(p - (time * .15 % 1)) * 5), 3); break;
                case 243: level = Math.Pow(Math.Max(0, Math.Sin(i * 8.3 + time * 4)), 18); break;
                // Level never drops below 0.12, so the wave keeps a dim floor between crests.
                case 244: level = .12 + .88 * (.5 + .5 * Math.Sin(p * 12 - time * 3)); break;
                default: level = 0; break;
            }
            // Only effect 244 blends in the secondary colour, following the same wave as its
            // level; the other effects use the primary colour alone.
            mix = effect == 244 ? .5 + .5 * Math.Sin(p * 12 - time * 3) : 0;
            var scale = level * Math.Clamp(brightness / 100.0, 0, 1);
            // Bytes are written as R, G, B per LED, rounded and clamped to 0 to 255 after blending
            // and scaling.
            data[i * 3] = (byte)Math.Clamp((int)Math.Round((primary.R * (1 - mix) + secondary.R * mix) * scale), 0, 255);
            data[i * 3 + 1] = (byte)Math.Clamp((int)Math.Round((primary.G * (1 - mix) + secondary.G * mix) * scale), 0, 255);
            data[i * 3 + 2] = (byte)Math.Clamp((int)Math.Round((primary.B * (1 - mix) + secondary.B * mix) * scale), 0, 255);
        }
        AsusAuraHidTransport.SetPixels(path, (byte)header, data);
    }
    public void SetEffect(RgbControllerInfo controller, string channel, byte effectId, byte r, byte g, byte b, byte r2, byte g2, byte b2, byte brightness, byte speed, bool rainbow)
    {
        var path = Resolve(controller, channel);
        // Effect 1 is routed to SetStatic, which resolves the controller again; any other Id goes
        // to the transport with colours scaled by the brightness percentage.
        if (effectId == 1) { SetStatic(controller, channel, r, g, b, brightness); return; }
        AsusAuraHidTransport.SetEffect(path, byte.Parse(channel), effectId, (byte)(r * brightness / 100), (byte)(g * brightness / 100), (byte)(b * brightness / 100));
    }
}
