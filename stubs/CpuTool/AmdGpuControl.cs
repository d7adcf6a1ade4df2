// Stand-in for CpuTool.Overclock.OC.AmdGpuControl from the maker's CpuTool library (not available),
// written from its caller FenrovioMultiVendorGpuFan. The real class drives AMD's ADLX, which needs
// the AMD display driver's runtime; this build has none, so every step reports it unavailable.
namespace CpuTool.Overclock.OC
{
    public sealed class AmdGpuControl : IDisposable
    {
        private const string Unavailable = "ADLX is not available: this build has no AMD display driver runtime";

        public bool SupportsFanTuning { get; private set; }
        public int MinimumFanSpeedPercent { get; private set; }
        public int MaximumFanSpeedPercent { get; private set; } = 100;

        public bool Initialize(out string error) => Fail(out error);
        public bool DetectFirstGpu(out object? gpu, out string error)
        {
            gpu = null;
            return Fail(out error);
        }
        public bool DetectTuningCapabilities(out string error) => Fail(out error);
        public bool TryGetFanTuningInfo(out string error) => Fail(out error);
        public bool TrySetFanSpeedPercent(int percent, out string error) => Fail(out error);
        public bool TryRestoreDefaultFanControl(out string error) => Fail(out error);

        private bool Fail(out string error)
        {
            error = Unavailable;
            SupportsFanTuning = false;
            return false;
        }

        public void Dispose() => SupportsFanTuning = false;
    }
}
