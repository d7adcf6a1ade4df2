using Xunit;
using LibreHardwareMonitor.Hardware;

namespace NortaTia.Tests;

/// <summary>Tests that point the sensor stand-in at a made-up tree set a process-wide
/// environment variable, so they run one at a time.</summary>
[CollectionDefinition("hwmon", DisableParallelization = true)]
public class HwmonCollection;

/// <summary>A made-up /sys/class/hwmon in a temp folder, set as the sensor root while alive.</summary>
public sealed class HwmonTree : IDisposable
{
    private readonly string? previousRoot = Environment.GetEnvironmentVariable(Computer.HwmonRootVariable);
    public string Root { get; } = Directory.CreateTempSubdirectory("hwmon").FullName;

    public HwmonTree() => Environment.SetEnvironmentVariable(Computer.HwmonRootVariable, Root);

    /// <summary>Writes hwmonN/name and the given files (name -> content) of one chip.</summary>
    public HwmonTree Chip(int n, string name, params (string File, string Value)[] files)
    {
        string dir = Path.Combine(Root, "hwmon" + n);
        Directory.CreateDirectory(Path.Combine(dir, "device"));
        File.WriteAllText(Path.Combine(dir, "name"), name + "\n");
        foreach (var (file, value) in files) Write(n, file, value);
        return this;
    }

    public void Write(int n, string file, string value) => File.WriteAllText(Path.Combine(Root, "hwmon" + n, file), value + "\n");

    public string Read(int n, string file) => File.ReadAllText(Path.Combine(Root, "hwmon" + n, file)).Trim();

    /// <summary>A desktop: Intel CPU, a Nuvoton board chip, an AMD GPU and an NVMe drive.</summary>
    public static HwmonTree Desktop() => new HwmonTree()
        .Chip(0, "coretemp", ("temp1_input", "45000"), ("temp1_label", "Package id 0"),
            ("temp2_input", "43000"), ("temp2_label", "Core 0"),
            ("temp3_input", "200000"), ("temp3_label", "Core 1"))
        .Chip(1, "nct6798", ("temp1_input", "30000"), ("temp1_label", "SYSTIN"),
            ("temp2_input", "35000"), ("temp2_label", "System"),
            ("temp3_input", "52000"), ("temp3_label", "PCH Chip Temperature"),
            ("fan1_input", "1200"), ("fan1_label", "CPU Fan"),
            ("fan2_input", "900"), ("fan3_input", "20000"), ("fan4_input", "700"),
            ("in1_input", "1200"),
            ("pwm1", "128"), ("pwm1_enable", "2"),
            ("pwm2", "100"), ("pwm2_enable", "5"))
        .Chip(2, "amdgpu", ("temp1_input", "55000"), ("temp1_label", "edge"),
            ("temp2_input", "70000"), ("temp2_label", "junction"),
            ("temp3_input", "60000"), ("temp3_label", "mem"),
            ("fan1_input", "1500"), ("pwm1", "80"), ("pwm1_enable", "2"))
        .Chip(3, "nvme", ("temp1_input", "40000"), ("temp1_label", "Composite"))
        .Chip(4, "BAT0", ("in0_input", "12000"));

    /// <summary>The tree's hardware; memory is left off, its load is this machine's own (/proc/meminfo).</summary>
    public static Computer Open()
    {
        var computer = new Computer { IsCpuEnabled = true, IsMotherboardEnabled = true, IsGpuEnabled = true, IsStorageEnabled = true };
        computer.Open();
        return computer;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(Computer.HwmonRootVariable, previousRoot);
        Directory.Delete(Root, true);
    }
}
