/*
 * Checks that the RGB controller drivers refuse bad arguments before any device access. The
 * Controller helper builds a static-colour controller for a given maker, name and channel list.
 * The tests then call SetStatic, SetEffect, SetLedColors and ConfigureLedCount with one wrong part
 * at a time and check the exception type. A call whose arguments pass every check throws
 * IOException at the device lookup, so that exception marks the point past validation. LED counts
 * set through ConfigureLedCount are kept by controller id and channel, and later calls on a driver
 * instance read them.
 */
using NortaTia.Core;
using Xunit;

namespace NortaTia.Tests;

// This machine has no USB RGB controller, so every call that gets past a driver's checks ends
// where the device would be looked up.
public class LightingTests
{
    /// <summary>
    /// Each channel string fills both parts of its RgbChannel, and every controller made here
    /// shares the same id.
    /// </summary>
    static RgbControllerInfo Controller(string manufacturer, string name = "Test", bool controllable = true, params string[] channels)
        => new("USB:0000:0000:test", manufacturer, name, controllable, RgbCapabilities.StaticColor, channels.Select(c => new RgbChannel(c, c)).ToArray(), "");

    [Fact]
    public void DiscoveryWithoutDevicesListsNothing()
    {
        // With no device attached, both supported and candidate discovery come back empty.
        Assert.Empty(RgbControllerRegistry.DiscoverSupported());
        Assert.Empty(RgbControllerRegistry.DiscoverCandidates());
    }

    [Fact]
    public void GetDriverRefusesControllerNotControllableOrGone()
    {
        // A controller marked not controllable is refused outright.
        Assert.Throws<InvalidOperationException>(() => RgbControllerRegistry.GetDriver(Controller("Thermaltake", controllable: false, channels: "1")));
        // A controllable one whose device is not present is refused too, and its message must
        // contain the word checked.
        var gone = Assert.Throws<InvalidOperationException>(() => RgbControllerRegistry.GetDriver(Controller("Thermaltake", channels: "1")));
        Assert.Contains("Odśwież", gone.Message);
    }

    // Driver, manufacturer and name it accepts, a good channel, a channel out of its range, an
    // effect id it refuses.
    public static TheoryData<IRgbControllerDriver, string, string, string, string, byte> Drivers => new()
    {
        { new GigabyteFusion2RgbControllerDriver(), "Gigabyte", "RGB Fusion 2 USB", "1", "9", 6 },
        { new AsrockPolychromeUsbRgbControllerDriver(), "ASRock", "Polychrome USB", "ARGB1", "ARGB3", 6 },
        { new NzxtHue2RgbControllerDriver(), "NZXT", "HUE 2", "1", "5", 13 },
        { new LianLiSlInfinityRgbControllerDriver(), "Lian Li", "UNI HUB SL Infinity", "1", "5", 3 },
        { new RazerChromaArgbRgbControllerDriver(), "Razer", "Chroma ARGB Controller", "1", "7", 5 },
        { new CoolerMasterArgbRgbControllerDriver(), "Cooler Master", "ARGB LED Controller", "1", "5", 7 },
        { new CoolerMasterGen2A1RgbControllerDriver(), "Cooler Master", "ARGB Gen 2 A1", "1", "4", 7 },
        { new ThermaltakeRiingTrioRgbControllerDriver(), "Thermaltake", "Riing Trio USB", "1", "6", 2 },
        { new ThermaltakeRiingPlusRgbControllerDriver(), "Thermaltake", "Riing Plus USB", "1", "6", 9 },
        { new ThermaltakeDpsgRgbControllerDriver(), "Thermaltake", "DPSG PSU RGB USB", "1", "2", 9 },
        { new CorsairCommanderCoreRgbControllerDriver(), "Corsair", "Commander CORE", "0", "6", 4 },
        { new CorsairCommanderProRgbControllerDriver(), "Corsair", "Commander PRO", "0:10", "0:11", 5 },
    };

    [Theory, MemberData(nameof(Drivers))]
    public void DriverChecksArgumentsBeforeOpeningDevice(IRgbControllerDriver driver, string manufacturer, string name, string channel, string badChannel, byte badEffect)
    {
        // Lists both the good and the out-of-range channel, so the third check fails on range and
        // not on listing.
        var good = Controller(manufacturer, name, true, channel, badChannel);
        // Static colour for Corsair CORE is effect 0; the others take 1.
        byte staticEffect = driver is CorsairCommanderCoreRgbControllerDriver ? (byte)0 : (byte)1;
        // One wrong part per call: a different maker, a controller that is not controllable, a
        // channel outside the driver's range, a channel the controller does not list, and an
        // effect id the driver does not support.
        Assert.Throws<InvalidOperationException>(() => driver.SetStatic(Controller("Other", name, true, channel), channel, 1, 2, 3, 100));
        Assert.Throws<InvalidOperationException>(() => driver.SetStatic(Controller(manufacturer, name, false, channel), channel, 1, 2, 3, 100));
        Assert.Throws<InvalidOperationException>(() => driver.SetStatic(good, badChannel, 1, 2, 3, 100));
        // Here the good channel is used but the controller lists only the bad one, so a channel
        // must also be listed by the controller.
        Assert.Throws<InvalidOperationException>(() => driver.SetStatic(Controller(manufacturer, name, true, badChannel), channel, 1, 2, 3, 100));
        Assert.Throws<NotSupportedException>(() => driver.SetEffect(good, channel, badEffect, 1, 2, 3, 4, 5, 6, 100, 50, false));
        // Good arguments reach the device lookup, which finds nothing here.
        Assert.Throws<IOException>(() => driver.SetEffect(good, channel, staticEffect, 1, 2, 3, 4, 5, 6, 100, 50, false));
    }

    [Fact]
    public void MsiAndAsusRefuseWrongControllerOrChannel()
    {
        Assert.Throws<InvalidOperationException>(() => new Msi185RgbControllerDriver().SetStatic(Controller("MSI", channels: "JRAINBOW1"), "JRAINBOW2", 1, 2, 3, 100));
        // Even with the channel listed, this controller is still refused.
        Assert.Throws<InvalidOperationException>(() => new Msi185RgbControllerDriver().SetStatic(Controller("MSI", channels: "JRAINBOW1"), "JRAINBOW1", 1, 2, 3, 100));
        Assert.Throws<InvalidOperationException>(() => MsiMysticLightStaticDriver.Apply("none", 185, "JRGB1", 1, 2, 3, 100));
        Assert.Throws<NotSupportedException>(() => MsiMysticLightStaticDriver.ApplyEffect("none", 64, "JRAINBOW1", 2, 1, 2, 3, 4, 5, 6, 100, 50, false));
        Assert.Throws<InvalidOperationException>(() => new AsusAuraUsbRgbControllerDriver().SetStatic(Controller("MSI", channels: "0"), "0", 1, 2, 3, 100));
        // An effect id the Aura driver refuses throws InvalidOperationException rather than
        // NotSupportedException.
        Assert.Throws<InvalidOperationException>(() => new AsusAuraUsbRgbControllerDriver().SetEffect(Controller("ASUS", channels: "0"), "0", 2, 1, 2, 3, 4, 5, 6, 100, 50, false));
    }

    /// <summary>
    /// Channel 6 of Riing Plus and Trio and channel 2 of DPSG are out of range, and counts of 61,
    /// 45 and 0 are refused on valid channels.
    /// </summary>
    [Theory]
    [InlineData("plus", "1", 61)]
    [InlineData("plus", "6", 10)]
    [InlineData("dpsg", "2", 10)]
    [InlineData("dpsg", "1", 0)]
    [InlineData("trio", "1", 45)]
    [InlineData("trio", "6", 30)]
    public void LedCountOutsideRangeIsRefused(string driver, string channel, int count)
        => Assert.Throws<ArgumentOutOfRangeException>(() =>
        {
            // ConfigureLedCount is static and keyed by the controller id string and channel, so no
            // driver instance is needed.
            if (driver == "plus") ThermaltakeRiingPlusRgbControllerDriver.ConfigureLedCount("USB:264A:1FA5:x", channel, count);
            else if (driver == "dpsg") ThermaltakeDpsgRgbControllerDriver.ConfigureLedCount("USB:264A:2329:x", channel, count);
            else ThermaltakeRiingTrioRgbControllerDriver.ConfigureLedCount("USB:264A:2136:x", channel, count);
        });

    [Fact]
    public void PerLedEffectNeedsTheLedCountOfItsPort()
    {
        var trio = new ThermaltakeRiingTrioRgbControllerDriver();
        var controller = new RgbControllerInfo("USB:264A:2136:per-led", "Thermaltake", "Riing Trio USB", true, RgbCapabilities.StaticColor, [new RgbChannel("2", "Port 2")], "");
        // Effect 8 on a port with no configured LED count is refused, and so is a list of 20
        // colours.
        Assert.Throws<InvalidOperationException>(() => trio.SetEffect(controller, "2", 8, 1, 2, 3, 0, 0, 0, 100, 50, false));
        Assert.Throws<ArgumentException>(() => trio.SetLedColors(controller, "2", Enumerable.Repeat(((byte)1, (byte)2, (byte)3), 20).ToArray()));
        // Setting 60 LEDs on port 2 under this controller's id lets the same calls through to the
        // device lookup.
        ThermaltakeRiingTrioRgbControllerDriver.ConfigureLedCount(controller.Id, "2", 60);
        Assert.Throws<IOException>(() => trio.SetEffect(controller, "2", 8, 1, 2, 3, 0, 0, 0, 100, 50, false));
        Assert.Throws<IOException>(() => trio.SetLedColors(controller, "2", Enumerable.Repeat(((byte)1, (byte)2, (byte)3), 30).ToArray()));
        // The Riing Plus driver throws ArgumentException for an empty colour array.
        Assert.Throws<ArgumentException>(() => new ThermaltakeRiingPlusRgbControllerDriver().SetLedColors(controller, "2", []));
    }
}
