/*
 * Defines the shared RGB model: a driver contract that discovers controllers and writes static
 * colours or hardware effects to a named channel, flags for what a controller can do, and the
 * controller description that discovery returns. RgbControllerInfo works out its kind from the USB
 * ids in its Id and its vendor from the exact Manufacturer text, so both depend on the strings the
 * driver fills in.
 */
namespace NortaTia.Core;

public interface IRgbControllerDriver
{
    string DriverId { get; }
    IReadOnlyList<RgbControllerInfo> Discover();
    void SetStatic(RgbControllerInfo controller, string channel, byte r, byte g, byte b, byte brightness);
    void SetEffect(RgbControllerInfo controller, string channel, byte effectId, byte r, byte g, byte b, byte r2, byte g2, byte b2, byte brightness, byte speed, bool rainbow);
}

/// <summary>
/// The values combine bit by bit. For example, a controller with StaticColor and Brightness has the
/// value 1 + 8 = 9.
/// </summary>
[Flags]
public enum RgbCapabilities { None = 0, StaticColor = 1, HardwareEffects = 2, TwoColors = 4, Brightness = 8, Speed = 16 }

public enum RgbControllerType { Standard, PrismHid, NzxtKrakenProgramming }

public enum RgbVendor { Other, Msi, Asus, Gigabyte, Asrock, Corsair, Nzxt, LianLi, Razer, CoolerMaster, Thermaltake }

public sealed record RgbChannel(string Id, string Name);

/// <summary>
/// The values are stored as given and not checked. Type and Vendor are worked out again from Id and
/// Manufacturer on each read.
/// </summary>
public sealed class RgbControllerInfo(string id, string manufacturer, string name, bool controllable, RgbCapabilities capabilities, IReadOnlyList<RgbChannel> channels, string note)
{
    public string Id { get; } = id;
    public string Manufacturer { get; } = manufacturer;
    public string Name { get; } = name;
    public bool Controllable { get; } = controllable;
    public RgbCapabilities Capabilities { get; } = capabilities;
    public IReadOnlyList<RgbChannel> Channels { get; } = channels;
    public string Note { get; } = note;

    /// <summary>
    /// The type comes from the USB ids in the "USB:VVVV:PPPP:..." id: the Cooler Master Wraith
    /// Prism (2516:0051) and the NZXT Kraken coolers, whose LEDs share the pump's controller.
    /// </summary>
    public RgbControllerType Type => Id.StartsWith("USB:2516:0051:", StringComparison.OrdinalIgnoreCase) ? RgbControllerType.PrismHid
        : Id.StartsWith("USB:1E71:", StringComparison.OrdinalIgnoreCase) && Id.Length > 13 && Id.Substring(9, 4).ToUpperInvariant() is "170E" or "1715" or "2007" or "2014" or "3008" ? RgbControllerType.NzxtKrakenProgramming
        : RgbControllerType.Standard;

    /// <summary>
    /// The match is exact and case-sensitive. Any other spelling, such as "Asus" or "MSI " with a
    /// trailing space, falls to Other.
    /// </summary>
    public RgbVendor Vendor => Manufacturer switch
    {
        "MSI" => RgbVendor.Msi,
        "ASUS" => RgbVendor.Asus,
        "Gigabyte" => RgbVendor.Gigabyte,
        "ASRock" => RgbVendor.Asrock,
        "Corsair" => RgbVendor.Corsair,
        "NZXT" => RgbVendor.Nzxt,
        "Lian Li" => RgbVendor.LianLi,
        "Razer" => RgbVendor.Razer,
        "Cooler Master" => RgbVendor.CoolerMaster,
        "Thermaltake" => RgbVendor.Thermaltake,
        _ => RgbVendor.Other
    };
}

/// <summary>The controller a lighting write goes to.</summary>
public sealed record RgbControllerDevice(RgbControllerInfo Controller);
