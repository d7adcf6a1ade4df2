// Stand-ins for CpuTool.Hardware.IntelLegacy / AmdLegacy from the maker's CpuTool library (not
// available), written from their caller FenrovioHardwareProvider. The real engines read CPU
// temperatures from model-specific registers through a kernel driver; this build has none, so
// Start() fails and the provider goes without the fallback.
namespace CpuTool.Hardware.IntelLegacy
{
    /// <summary>The real engine reads one MSR per logical processor; with no driver it never starts.</summary>
#pragma warning disable CS9113 // the processor count sizes the MSR reads this stand-in cannot make
    public sealed class IntelLegacySensorEngine(int logicalProcessorCount) : IDisposable
#pragma warning restore CS9113
    {
        public bool Start() => false;

        public bool TryGetLatestSnapshot(out IntelLegacySnapshot snapshot)
        {
            snapshot = new IntelLegacySnapshot();
            return false;
        }

        public void Dispose() => GC.SuppressFinalize(this);
    }

    public sealed class IntelLegacySnapshot
    {
        public double? PackageTemperatureC { get; init; }
        public double? CoreMaxTemperatureC { get; init; }
    }
}

namespace CpuTool.Hardware.AmdLegacy
{
    /// <summary>The real engine reads the SMN/MSR temperatures; with no driver it never starts.</summary>
    public sealed class AmdLegacySensorEngine : IDisposable
    {
        public bool Start() => false;

        public bool TryGetSnapshot(out AmdLegacySnapshot snapshot)
        {
            snapshot = new AmdLegacySnapshot();
            return false;
        }

        public void Dispose() => GC.SuppressFinalize(this);
    }

    public sealed class AmdLegacySnapshot
    {
        public float? PackageTemperatureC { get; init; }
        public float? TdieTemperatureC { get; init; }
        public float? TctlTemperatureC { get; init; }
    }
}
