/*
 * Checks the metrics FenrovioHardwareProvider.ReadMetrics builds from a made-up hwmon tree and a
 * SensorSnapshot. Tree sensors are keyed by hardware kind, sensor type and index. Raw hwmon values
 * are scaled, so 45000 millidegrees reads as 45 °C and 1200 mV as 1.2 V. Readings outside a type's
 * range are dropped, and snapshot fields that are set are added under their own keys. The tree
 * files are read again on each call, so a test can rewrite them between reads.
 */
using Xunit;
using HFO.Hardware;
using NortaTia.Core;

namespace NortaTia.Tests;

[Collection("hwmon")]
public class MonitoringTests
{
    /// <summary>
    /// Grouping by key and taking the first keeps ToDictionary from throwing on a repeated key;
    /// when no snapshot is given, an empty one is passed.
    /// </summary>
    private static Dictionary<string, Metric> Read(FenrovioHardwareProvider provider, SensorSnapshot? snapshot = null) =>
        provider.ReadMetrics(snapshot ?? new SensorSnapshot()).GroupBy(m => m.Key).ToDictionary(g => g.Key, g => g.First());

    [Fact]
    public void ReadMetrics_KeysEachSensorByKindTypeAndIndex()
    {
        // A second drive whose temperature has the same index as the first one's.
        using var tree = HwmonTree.Desktop().Chip(5, "nvme", ("temp1_input", "50000"), ("temp1_label", "Composite"));
        using var provider = new FenrovioHardwareProvider(HwmonTree.Open());

        var metrics = Read(provider);

        // Both drives' readings start with disk.temp.0 yet both survive the grouping, so the
        // second drive gets a key of its own.
        Assert.Equal([40.0, 50.0], metrics.Values.Where(m => m.Key.StartsWith("disk.temp.0")).Select(m => m.Value!.Value).Order());
        Assert.Equal(("Package id 0", 45.0, "°C"), (metrics["cpu.temp.0"].Label, metrics["cpu.temp.0"].Value, metrics["cpu.temp.0"].Unit));
        Assert.Equal(("CPU Fan", 1200.0, "RPM"), (metrics["mb.rpm.0"].Label, metrics["mb.rpm.0"].Value, metrics["mb.rpm.0"].Unit));
        // in files count from 0, so in1 keeps index 1, while temp1 and fan1 become index 0.
        Assert.Equal((1.2, "V"), (Math.Round(metrics["mb.voltage.1"].Value!.Value, 3), metrics["mb.voltage.1"].Unit));
        Assert.Equal(("junction", 70.0), (metrics["gpu.temp.1"].Label, metrics["gpu.temp.1"].Value));
        Assert.Equal(("gpu.rpm.0", 1500.0), ("gpu.rpm.0", metrics["gpu.rpm.0"].Value));
        Assert.Equal(("Composite", 40.0), (metrics["disk.temp.0"].Label, metrics["disk.temp.0"].Value));
        // The control's duty cycle is listed too, as a percent without a unit.
        Assert.Equal(50.2, Math.Round(metrics["mb.sensor.0"].Value!.Value, 1));
        // Chips of no known kind (a battery) are not hardware.
        Assert.DoesNotContain(metrics.Keys, k => k.StartsWith("other."));
    }

    [Fact]
    public void ReadMetrics_LeavesOutValuesOutsideTheirRange()
    {
        using var tree = HwmonTree.Desktop();
        using var provider = new FenrovioHardwareProvider(HwmonTree.Open());

        var metrics = Read(provider);

        Assert.False(metrics.ContainsKey("cpu.temp.2"));   // 200 °C
        Assert.False(metrics.ContainsKey("mb.rpm.2"));     // 20000 RPM
        // fan3 at 20000 RPM is dropped and fan4 at 700 is kept, though both come from the same
        // chip.
        Assert.Equal(700.0, metrics["mb.rpm.3"].Value);
    }

    /// <summary>
    /// A CPU temperature of 120 or 0, a load of 101, or a case fan at 12001 RPM or NaN drops only
    /// that key; 50 °C, 10 % and 800 RPM pass.
    /// </summary>
    [Theory]
    [InlineData(50f, 10f, 800f, "case.rpm,cpu.load.hfo,cpu.temp.hfo")]
    [InlineData(120f, 10f, 800f, "case.rpm,cpu.load.hfo")]
    [InlineData(0f, 10f, 800f, "case.rpm,cpu.load.hfo")]
    [InlineData(50f, 101f, 800f, "case.rpm,cpu.temp.hfo")]
    [InlineData(50f, 10f, 12001f, "cpu.load.hfo,cpu.temp.hfo")]
    [InlineData(50f, 10f, float.NaN, "cpu.load.hfo,cpu.temp.hfo")]
    public void ReadMetrics_SkipsSnapshotValuesOutOfRange(float cpuTemperature, float cpuLoad, float caseRpm, string expected)
    {
        // The tree has no chips, so every key comes from the snapshot.
        using var tree = new HwmonTree();
        using var provider = new FenrovioHardwareProvider(HwmonTree.Open());

        var keys = Read(provider, new SensorSnapshot { CpuTemperature = cpuTemperature, CpuLoad = cpuLoad, CaseFanRpm = caseRpm }).Keys;

        Assert.Equal(expected, string.Join(",", keys.Order()));
    }

    [Fact]
    public void ReadMetrics_SnapshotValuesGetTheirOwnKeys()
    {
        using var tree = new HwmonTree();
        using var provider = new FenrovioHardwareProvider(HwmonTree.Open());

        var metrics = Read(provider, new SensorSnapshot { GpuTemperature = 60, PchTemperature = 48, PumpRpm = 2400, RamLoad = 35 });

        // Only the four fields that were set show up; unset fields add no metric.
        Assert.Equal(["gpu.temp.hfo", "mb.temp.pch", "pump.rpm", "ram.load.hfo"], metrics.Keys.Order());
        Assert.Equal(("PUMP FAN (HFO)", "RPM"), (metrics["pump.rpm"].Label, metrics["pump.rpm"].Unit));
    }

    [Fact]
    public void ReadMetrics_SelectsTheBestNamedBoardTemperature()
    {
        using var tree = HwmonTree.Desktop();
        using var provider = new FenrovioHardwareProvider(HwmonTree.Open());

        var selected = Read(provider)["mb.temp.selected"];

        // "System" outranks the chip-style SYSTIN name.
        Assert.Equal(("Motherboard", 35.0, "°C"), (selected.Label, selected.Value, selected.Unit));
    }

    [Fact]
    public void ReadMetrics_SkipsABoardTemperatureOver110()
    {
        using var tree = HwmonTree.Desktop();
        // A board reading labelled Motherboard at 120 °C is passed over, leaving System at 35.
        tree.Write(1, "temp4_input", "120000");
        tree.Write(1, "temp4_label", "Motherboard");
        using var provider = new FenrovioHardwareProvider(HwmonTree.Open());

        Assert.Equal(35.0, Read(provider)["mb.temp.selected"].Value);
    }

    [Fact]
    public void ReadMetrics_WithNoNamedBoardSensor_HasNoSelectedKey()
    {
        using var tree = new HwmonTree().Chip(0, "it8689", ("temp1_input", "30000"), ("temp1_label", "CPUTIN"));
        using var provider = new FenrovioHardwareProvider(HwmonTree.Open());

        var metrics = Read(provider);

        // CPUTIN is still listed by index, but it is not a name the selection takes.
        Assert.Equal(30.0, metrics["mb.temp.0"].Value);
        Assert.False(metrics.ContainsKey("mb.temp.selected"));
    }

    [Fact]
    public void ReadMetrics_ReadsTheHardwareAgainEachTime()
    {
        using var tree = HwmonTree.Desktop();
        using var provider = new FenrovioHardwareProvider(HwmonTree.Open());
        Assert.Equal(45.0, Read(provider)["cpu.temp.0"].Value);

        // Rewriting files after the provider is built changes the next read without reopening.
        tree.Write(0, "temp1_input", "61000");
        tree.Write(1, "temp2_input", "39000");
        tree.Write(1, "fan1_input", "1900");
        tree.Write(2, "temp1_input", "58000");

        var metrics = Read(provider);
        Assert.Equal(61.0, metrics["cpu.temp.0"].Value);
        Assert.Equal(39.0, metrics["mb.temp.selected"].Value);
        // The HFO board and GPU readings come from the same refresh, not the one before.
        Assert.Equal((1900.0, 1900.0), (metrics["cpu.fan"].Value, metrics["mb.rpm.0"].Value));
        Assert.Equal(58.0, metrics["gpu.temp.hfo"].Value);
    }

    [Fact]
    public void ReadMetrics_WithNoTree_HasOnlyTheSnapshot()
    {
        using var tree = new HwmonTree();
        // Points the root at a folder that does not exist before opening; disposing the tree still
        // restores the value it saved when it was created.
        Environment.SetEnvironmentVariable(LibreHardwareMonitor.Hardware.Computer.HwmonRootVariable, Path.Combine(tree.Root, "missing"));
        using var provider = new FenrovioHardwareProvider(HwmonTree.Open());

        Assert.Equal(["cpu.load.hfo"], Read(provider, new SensorSnapshot { CpuLoad = 5 }).Keys);
    }
}
