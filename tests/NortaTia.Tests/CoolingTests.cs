/*
 * Checks how FenrovioHardwareProvider pairs hwmon pwm controls with fan readings and how it writes
 * fan duty. Each test first builds a made-up hwmon tree, then opens the hardware over it and hands
 * that to the provider, so the provider sees only the tree's chips. Fans lists channels with ids
 * such as /hwmon/hwmonN/fan/i, where i is the fan file's number minus one. SetManual and
 * RestoreDefault take a control id and change pwmN and pwmN_enable in place, and the tests read
 * those files back from the tree.
 */
using Xunit;
using NortaTia.Core;

namespace NortaTia.Tests;

/// <summary>
/// Joins the collection whose classes run one at a time, because each tree swaps the process-wide
/// sensor root.
/// </summary>
[Collection("hwmon")]
public class CoolingTests
{
    [Fact]
    public void Fans_PairsEachControlWithItsFan()
    {
        using var tree = HwmonTree.Desktop();
        // The tree must exist before Open, since the hardware is found under whatever root the
        // variable names at that moment.
        using var provider = new FenrovioHardwareProvider(HwmonTree.Open());

        var fans = provider.Fans();

        Assert.Equal(
        [
            // pwm1 takes fan1's label and pairs with it by name; pwm2 has none and pairs by index.
            new("/hwmon/hwmon1/fan/0", "CPU Fan", 1200, true, "/hwmon/hwmon1/control/0"),
            new("/hwmon/hwmon1/fan/1", "Fan Control #2", 900, true, "/hwmon/hwmon1/control/1"),
            // Unclaimed fans are read-only, whatever their reading.
            new("/hwmon/hwmon1/fan/2", "Fan #3", 20000, false, null),
            new("/hwmon/hwmon1/fan/3", "Fan #4", 700, false, null),
            new FenrovioHardwareProvider.FanChannel("/hwmon/hwmon2/fan/0", "GPU Fan #1", 1500, true, "/hwmon/hwmon2/control/0"),
        ], fans);
    }

    [Fact]
    public void Fans_PairsPwmNWithFanNAcrossAGap()
    {
        using var tree = new HwmonTree().Chip(0, "it8686",
            ("fan1_input", "1000"), ("fan2_input", "2000"), ("fan3_input", "3000"), ("fan4_input", "4000"),
            ("pwm1", "100"), ("pwm1_enable", "2"), ("pwm3", "100"), ("pwm3_enable", "2"), ("pwm4", "100"), ("pwm4_enable", "2"));
        using var provider = new FenrovioHardwareProvider(HwmonTree.Open());

        var fans = provider.Fans().Select(f => (f.Name, f.Rpm, f.CanControl));

        // Without a pwm2, fan2 stays unclaimed and comes after the three claimed channels, which
        // keep pwm order and are named after their control number.
        Assert.Equal([("Fan Control #1", 1000, true), ("Fan Control #3", 3000, true), ("Fan Control #4", 4000, true), ("Fan #2", 2000, false)], fans);
    }

    [Fact]
    public void Fans_ControlsClaimFansCpuFirstAndPumpByKind()
    {
        using var tree = new HwmonTree().Chip(0, "nct6687",
            ("fan1_input", "1000"), ("fan1_label", "System Fan 1"),
            ("fan2_input", "2500"), ("fan2_label", "Pump Fan"),
            ("fan3_input", "1100"), ("fan3_label", "CPU Fan"),
            ("pwm3", "100"), ("pwm3_enable", "2"), ("pwm4", "100"), ("pwm4_enable", "2"));
        // Only a label is written for fan4, so pwm4 gets the name "AIO Pump" but no reading of its
        // own.
        tree.Write(0, "fan4_label", "AIO Pump");
        using var provider = new FenrovioHardwareProvider(HwmonTree.Open());

        // pwm3 takes the CPU Fan reading, and fan2's Pump Fan reading goes to pwm4, so it is not
        // listed a second time.
        var fans = provider.Fans().Select(f => (f.Name, f.Rpm, f.CanControl)).ToList();

        // "AIO Pump" has no reading of its own; the only other pump reading is taken by kind.
        Assert.Equal([("CPU Fan", 1100, true), ("AIO Pump", 2500, true), ("System Fan 1", 1000, false)], fans);
    }

    [Fact]
    public void Fans_AddsABoardReadingOnlyForAKindStillMissing()
    {
        using var tree = new HwmonTree().Chip(0, "it8689",
            ("fan1_input", "1300"), ("fan1_label", "CPU Fan"),
            ("fan2_input", "800"), ("fan2_label", "CHA_FAN1"));
        using var provider = new FenrovioHardwareProvider(HwmonTree.Open());

        // The ids are selected because the added entry has a fixed id rather than an hwmon path.
        var fans = provider.Fans().Select(f => (f.Id, f.Name, f.CanControl));

        // The board reader takes CHA_FAN1 for a case fan, which no channel's name says, so it is
        // added once more under its kind; the CPU fan reading is already listed.
        Assert.Equal([("/hwmon/hwmon0/fan/0", "CPU Fan", false), ("/hwmon/hwmon0/fan/1", "CHA_FAN1", false), ("hfo.readonly.CASE_FAN", "CASE FAN", false)], fans);
    }

    [Fact]
    public void SetManual_WritesThePwmFileInManualMode()
    {
        using var tree = HwmonTree.Desktop();
        using var provider = new FenrovioHardwareProvider(HwmonTree.Open());

        // 40 percent of the 0–255 duty range is 40 × 255 / 100 = 102, and an enable value of 1 is
        // manual mode.
        Assert.True(provider.SetManual("/hwmon/hwmon1/control/0", 40));

        Assert.Equal(("1", "102"), (tree.Read(1, "pwm1_enable"), tree.Read(1, "pwm1")));
        // The chip's other control keeps its mode.
        Assert.Equal("5", tree.Read(1, "pwm2_enable"));
    }

    [Theory]
    [InlineData("/hwmon/hwmon1/control/0", 19)]
    [InlineData("/hwmon/hwmon1/control/0", 0)]
    [InlineData("/hwmon/hwmon1/control/0", 101)]
    [InlineData("/hwmon/hwmon1/fan/0", 50)]
    [InlineData("/hwmon/hwmon9/control/0", 50)]
    public void SetManual_RefusesLowSpeedsAndUnknownControls(string controlId, int percent)
    {
        using var tree = HwmonTree.Desktop();
        using var provider = new FenrovioHardwareProvider(HwmonTree.Open());

        // 19 and 0 are below the accepted speeds and 101 is above 100; a fan id is not a control,
        // and hwmon9 is not a chip.
        Assert.False(provider.SetManual(controlId, percent));

        // A refused call leaves both the mode and the duty as the chip had them.
        Assert.Equal(("2", "128"), (tree.Read(1, "pwm1_enable"), tree.Read(1, "pwm1")));
    }

    [Fact]
    public void SetManual_RefusesAPwmWithNoMode()
    {
        using var tree = new HwmonTree().Chip(0, "nct6775", ("fan1_input", "900"), ("pwm1", "90"));
        using var provider = new FenrovioHardwareProvider(HwmonTree.Open());

        // Without pwm1_enable there is no mode to switch, so the control is refused, reported as
        // not controllable, and its duty left at 90.
        Assert.False(provider.SetManual("/hwmon/hwmon0/control/0", 60));
        Assert.False(provider.Fans().Single().CanControl);
        Assert.Equal("90", tree.Read(0, "pwm1"));
    }

    [Fact]
    public void RestoreDefault_PutsBackTheModeTheChipHad()
    {
        using var tree = HwmonTree.Desktop();
        using var provider = new FenrovioHardwareProvider(HwmonTree.Open());
        // The two controls start in different modes, 2 and 5, so each restore must put back that
        // control's own saved mode.
        provider.SetManual("/hwmon/hwmon1/control/0", 100);
        provider.SetManual("/hwmon/hwmon1/control/1", 30);

        Assert.True(provider.RestoreDefault("/hwmon/hwmon1/control/0"));
        Assert.True(provider.RestoreDefault("/hwmon/hwmon1/control/1"));

        Assert.Equal(("2", "5"), (tree.Read(1, "pwm1_enable"), tree.Read(1, "pwm2_enable")));
        Assert.False(provider.RestoreDefault("/hwmon/hwmon1/control/7"));
    }

    [Fact]
    public void SetManual_ReportsAFailedWrite()
    {
        using var tree = HwmonTree.Desktop();
        using var provider = new FenrovioHardwareProvider(HwmonTree.Open());
        // Deleting the chip's folder after opening makes the file write fail, and SetManual
        // reports false instead of throwing.
        Directory.Delete(Path.Combine(tree.Root, "hwmon1"), true);

        Assert.False(provider.SetManual("/hwmon/hwmon1/control/0", 50));
    }
}
