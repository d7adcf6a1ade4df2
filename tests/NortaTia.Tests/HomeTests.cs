/*
 * Checks DashboardMetricSelector, which turns a list of metrics into eight tiles with fixed labels
 * and units. Each tile is keyed by the metric it picked, or by "unavailable." plus its label.
 * HomeTests runs the selector on what the provider reads from a desktop tree.
 * DashboardFallbackTests feeds it hand-made metrics to show which reading a tile prefers, what
 * range it rejects, and how homeFallbacks fills empty slots without reusing a reading.
 */
using Xunit;
using NortaTia.Core;

namespace NortaTia.Tests;

[Collection("hwmon")]
public class HomeTests
{
    [Fact]
    public void Select_FillsTheEightTilesFromWhatTheProviderReads()
    {
        using var tree = HwmonTree.Desktop();
        // Built after the tree, so it reads the tree's chips.
        using var provider = new FenrovioHardwareProvider();

        var tiles = DashboardMetricSelector.Select(provider.ReadMetrics(), homeFallbacks: true);

        // The tile order is CPU, GPU, board, RAM, disk, CPU fan, pump, case fan; RAM is filtered
        // out here because its value depends on the machine.
        Assert.Equal(
        [
            ("cpu.temp.hfo", "CPU Temperature", 45.0),
            ("gpu.temp.hfo", "GPU Temperature", 55.0),
            ("mb.temp.selected", "Motherboard", 35.0),
            ("disk.temp.hfo", "SSD Temperature", 40.0),
            ("cpu.fan", "CPU FAN", 1200.0),
            // No pump and no case fan: the GPU's hot spot (amdgpu's "junction") and fan fill in.
            ("gpu.temp.1", "GPU Hotspot Temperature", 70.0),
            ("gpu.rpm.0", "GPU Fan", 1500.0),
        ], tiles.Where(t => t.Label != "RAM Usage").Select(t => (t.Key, t.Label, t.Value)));
        // The memory load is this machine's own (/proc/meminfo).
        Assert.Equal(("ram.load.hfo", "RAM Usage"), (tiles[3].Key, tiles[3].Label));
        // GetValueOrDefault(-1) turns a missing value into one outside 0..100, so a null fails the
        // check.
        Assert.InRange(tiles[3].Value.GetValueOrDefault(-1), 0, 100);
    }
}

public class DashboardFallbackTests
{
    /// <summary>
    /// The unit defaults to degrees, so only fan and load metrics pass one.
    /// </summary>
    private static Metric M(string key, string label, double? value, string unit = "°C") => new(key, label, value, unit);

    /// <summary>
    /// The selected reading wins when it is in range; without it, Motherboard beats System; a
    /// selected reading at 120 is passed over for Board; SYSTIN is never used, so PCH fills the
    /// tile or it stays empty.
    /// </summary>
    public static TheoryData<Metric[], string, double?> BoardCases => new()
    {
        { [M("mb.temp.1", "Motherboard", 40), M("mb.temp.selected", "Motherboard", 33)], "mb.temp.selected", 33 },
        { [M("mb.temp.0", "System", 36), M("mb.temp.1", "Motherboard", 41)], "mb.temp.1", 41 },
        { [M("mb.temp.selected", "Motherboard", 120), M("mb.temp.0", "Board", 30)], "mb.temp.0", 30 },
        { [M("mb.temp.0", "SYSTIN", 30), M("mb.temp.pch", "PCH (HFO)", 50)], "mb.temp.pch", 50 },
        { [M("mb.temp.0", "SYSTIN", 30)], "unavailable.Motherboard", null },
    };

    [Theory]
    [MemberData(nameof(BoardCases))]
    public void Select_Motherboard_SelectedThenRankedThenPch(Metric[] metrics, string key, double? value)
    {
        // The board tile is index 2 and keeps its own label whichever reading fills it.
        var board = DashboardMetricSelector.Select(metrics)[2];

        Assert.Equal(("Motherboard", key, value), (board.Label, board.Key, board.Value));
    }

    [Fact]
    public void Select_WithNothing_GivesEightEmptyTilesWithTheirUnits()
    {
        var tiles = DashboardMetricSelector.Select([], homeFallbacks: true);

        // Even an empty list gives all eight tiles, each with a null value.
        Assert.All(tiles, t => Assert.Equal(("unavailable." + t.Label, null), (t.Key, t.Value)));
        Assert.Equal(["°C", "°C", "°C", "%", "°C", "RPM", "RPM", "RPM"], tiles.Select(t => t.Unit));
    }

    [Fact]
    public void Select_PrefersPackageAndSkipsTemperaturesOver110()
    {
        var tiles = DashboardMetricSelector.Select(
            [M("cpu.temp.0", "Core 0", 50), M("cpu.temp.1", "CPU Package", 111), M("cpu.temp.2", "Tctl", 60)]);

        // Package at 111 is over the limit, and Tctl is taken over the earlier Core 0.
        Assert.Equal(("cpu.temp.2", 60.0), (tiles[0].Key, tiles[0].Value));
    }

    [Fact]
    public void Select_SysFan_PrefersASpinningFanToAStoppedOne()
    {
        var stoppedOnly = DashboardMetricSelector.Select([M("case.rpm", "SYS FAN (HFO)", 0, "RPM")]);
        var both = DashboardMetricSelector.Select([M("case.rpm", "SYS FAN (HFO)", 0, "RPM"), M("mb.rpm.3", "Chassis Fan 2", 800, "RPM")]);

        // A stopped fan still fills the tile when it is the only reading; it is not treated as
        // missing.
        Assert.Equal(("case.rpm", 0.0), (stoppedOnly[7].Key, stoppedOnly[7].Value));
        Assert.Equal(("mb.rpm.3", 800.0), (both[7].Key, both[7].Value));
    }

    [Fact]
    public void Select_HomeFallbacks_FillOnlyEmptyTilesAndNeverRepeatAReading()
    {
        Metric[] metrics =
        [
            M("gpu.temp.0", "GPU Hot Spot", 80),
            M("gpu.load.0", "GPU Core", 50, "%"),
            M("cpu.load.0", "CPU Total", 20, "%"),
            M("cpu.load.hfo", "CPU Total (HFO)", 22, "%"),
        ];

        var plain = DashboardMetricSelector.Select(metrics);
        var home = DashboardMetricSelector.Select(metrics, homeFallbacks: true);

        // Without fallbacks, the board and CPU fan tiles stay empty; with them, those tiles take
        // GPU load and CPU load, the latter from the HFO key rather than cpu.load.0.
        Assert.Equal(["unavailable.Motherboard", "unavailable.CPU FAN"], new[] { plain[2].Key, plain[5].Key });
        Assert.Equal(("GPU Load", 50.0), (home[2].Label, home[2].Value));
        Assert.Equal(("CPU Load", "cpu.load.hfo"), (home[5].Label, home[5].Key));
        // The only GPU temperature is already the GPU tile, so the pump slot stays empty.
        Assert.Equal(("gpu.temp.0", "unavailable.PUMP FAN"), (home[1].Key, home[6].Key));
    }
}
