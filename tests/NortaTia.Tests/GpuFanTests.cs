/*
 * Checks that FenrovioMultiVendorGpuFan, on a machine without NVML or ADLX, reports both vendors'
 * reasons in one error and refuses to set or restore the fan.
 */
using Xunit;
using System.Runtime.InteropServices;

namespace NortaTia.Tests;

public class GpuFanTests
{
    [Fact]
    public void WithNoNvmlAndNoAdlx_ReportsBothReasonsAndRefuses()
    {
        // On a machine with the NVIDIA driver NVML is found, and this case does not arise.
        if (NativeLibrary.TryLoad(OperatingSystem.IsWindows() ? "nvml.dll" : "libnvidia-ml.so.1", out var nvml))
        {
            // The probe's handle is freed before returning, because only a machine without NVML
            // can reach the asserts.
            NativeLibrary.Free(nvml);
            return;
        }
        using var fan = new FenrovioMultiVendorGpuFan();

        fan.Detect();

        Assert.False(fan.IsAvailable);
        Assert.Equal("", fan.Backend);
        Assert.StartsWith("NVIDIA: NVML not found", fan.LastError);
        Assert.Contains("; AMD: ADLX is not available", fan.LastError);
        Assert.False(fan.SetManual(60, out string error));
        Assert.Equal(fan.LastError, error);
        Assert.False(fan.RestoreAuto(out error));
        Assert.Equal(fan.LastError, error);
    }
}
