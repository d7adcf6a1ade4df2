/*
 * Hides GPU fan control behind one interface that tries NVIDIA first in Detect and falls back to
 * AMD, recording the chosen backend as a string. IsAvailable, the percent range, SetManual and
 * RestoreAuto all switch on that string. SetManual and RestoreAuto forward to the selected vendor
 * object, update LastError, and track whether manual control is in effect. Dispose uses that state
 * to return the fan to automatic mode before releasing both vendor objects. Detect must run before
 * the control calls; until it picks a backend, they fail with the last detection error.
 */
using System;
using CpuTool.Overclock.OC;

namespace NortaTia
{
    /// <summary>GPU fan control that uses NVML on NVIDIA cards and falls back to ADLX on AMD cards.</summary>
    internal sealed class FenrovioMultiVendorGpuFan : IDisposable
    {
        private readonly NvidiaFanNvml nvidia = new NvidiaFanNvml();
        private AmdGpuControl amd;
        /// <summary>
        /// Empty, "NVIDIA" or "AMD"; empty means no usable backend.
        /// </summary>
        private string backend = "";
        /// <summary>
        /// Set only after a manual speed is applied and cleared only after a restore succeeds;
        /// Dispose reads it.
        /// </summary>
        private bool manualControlActive;

        public string LastError { get; private set; } = "";

        public string Backend => backend;

        public bool IsAvailable => backend switch
        {
            "NVIDIA" => nvidia.IsAvailable,
            "AMD" => amd?.SupportsFanTuning ?? false,
            _ => false
        };

        /// <summary>
        /// Without an AMD backend, the reported range is 0–100.
        /// </summary>
        public int MinimumPercent => backend == "AMD" && amd != null ? amd.MinimumFanSpeedPercent : 0;

        public int MaximumPercent => backend == "AMD" && amd != null ? amd.MaximumFanSpeedPercent : 100;

        public void Detect()
        {
            // Cleared first, so a repeated Detect that fails leaves no stale backend behind.
            backend = "";
            nvidia.Detect();
            if (nvidia.IsAvailable)
            {
                backend = "NVIDIA";
                LastError = "";
                return;
            }

            // Kept so that, if AMD fails at initialization or GPU detection, LastError reports
            // both vendors' reasons.
            string nvidiaError = nvidia.LastError;
            try
            {
                // The AMD object is created once and reused across later Detect calls.
                amd ??= new AmdGpuControl();
                if (!amd.Initialize(out string amdError) || !amd.DetectFirstGpu(out _, out amdError))
                {
                    LastError = "NVIDIA: " + nvidiaError + "; AMD: " + amdError;
                    return;
                }
                if (!amd.DetectTuningCapabilities(out amdError) || !amd.SupportsFanTuning)
                {
                    // The capability check can succeed yet report no fan tuning, which leaves
                    // amdError empty, so fixed text is used instead.
                    LastError = "AMD: " + (string.IsNullOrEmpty(amdError) ? "fan tuning unsupported" : amdError);
                    return;
                }
                if (!amd.TryGetFanTuningInfo(out amdError))
                {
                    LastError = "AMD: " + amdError;
                    return;
                }
                backend = "AMD";
                LastError = "";
            }
            catch (Exception ex)
            {
                // Exceptions from AMD setup are only recorded; the backend stays empty.
                LastError = "AMD ADLX: " + ex.Message;
            }
        }

        public bool SetManual(int percent, out string error)
        {
            if (backend == "NVIDIA")
            {
                bool applied = nvidia.SetManual(percent, out error);
                if (applied)
                    manualControlActive = true;
                LastError = error;
                return applied;
            }
            if (backend == "AMD" && amd != null)
            {
                // A percent outside the AMD range is rejected before the device is touched; for a
                // 20–100 range, 10 fails with that range in the message. The NVIDIA path does no
                // such check here.
                if (percent < amd.MinimumFanSpeedPercent || percent > amd.MaximumFanSpeedPercent)
                {
                    error = $"AMD ADLX: allowed fan speed is {amd.MinimumFanSpeedPercent}–{amd.MaximumFanSpeedPercent}%.";
                    LastError = error;
                    return false;
                }
                bool applied = amd.TrySetFanSpeedPercent(percent, out error);
                if (applied)
                    manualControlActive = true;
                LastError = error;
                return applied;
            }
            // With no backend, the detection error is returned, or a generic message when none was
            // recorded.
            error = LastError.Length > 0 ? LastError : "GPU fan control unavailable";
            return false;
        }

        public bool RestoreAuto(out string error)
        {
            if (backend == "NVIDIA")
            {
                bool restored = nvidia.RestoreAuto(out error);
                if (restored)
                    manualControlActive = false;
                LastError = error;
                return restored;
            }
            if (backend == "AMD" && amd != null)
            {
                bool restored = amd.TryRestoreDefaultFanControl(out error);
                if (restored)
                    manualControlActive = false;
                LastError = error;
                return restored;
            }
            error = LastError.Length > 0 ? LastError : "GPU fan control unavailable";
            return false;
        }

        public void Dispose()
        {
            // The nested finally blocks make each cleanup step run even if an earlier one throws:
            // restoring automatic control, then disposing the NVIDIA object, then the AMD object.
            try
            {
                if (manualControlActive)
                    RestoreAuto(out _);
            }
            finally
            {
                try
                {
                    nvidia.Dispose();
                }
                finally
                {
                    amd?.Dispose();
                }
            }
        }
    }
}
