// Stand-in for CpuTool.Overclock.OC.NvidiaFanNvml from the maker's CpuTool library (not available),
// written from its caller FenrovioMultiVendorGpuFan. It calls NVML for real, loaded at run time:
// nvml.dll on Windows, libnvidia-ml.so.1 elsewhere. Without NVML it stays unavailable and says why.
using System.Runtime.InteropServices;

namespace CpuTool.Overclock.OC
{
    public sealed unsafe class NvidiaFanNvml : IDisposable
    {
        private static readonly string LibraryName = OperatingSystem.IsWindows() ? "nvml.dll" : "libnvidia-ml.so.1";

        private nint library;
        private bool initialized;
        private nint device;
        private uint fanCount;
        // nvmlReturn_t is an int enum, 0 = NVML_SUCCESS; nvmlDevice_t is a handle.
        private delegate* unmanaged[Cdecl]<int> shutdown;
        private delegate* unmanaged[Cdecl]<nint, uint, uint, int> setFanSpeed;
        private delegate* unmanaged[Cdecl]<nint, uint, int> setDefaultFanSpeed;

        public bool IsAvailable { get; private set; }
        public string LastError { get; private set; } = "";

        /// <summary>Loads NVML, takes the first GPU and counts its fans.</summary>
        public void Detect()
        {
            IsAvailable = false;
            if (library == 0 && !NativeLibrary.TryLoad(LibraryName, typeof(NvidiaFanNvml).Assembly, null, out library))
            {
                LastError = "NVML not found (" + LibraryName + "): no NVIDIA driver";
                return;
            }
            try
            {
                if (!initialized)
                {
                    var init = (delegate* unmanaged[Cdecl]<int>)NativeLibrary.GetExport(library, "nvmlInit_v2");
                    shutdown = (delegate* unmanaged[Cdecl]<int>)NativeLibrary.GetExport(library, "nvmlShutdown");
                    setFanSpeed = (delegate* unmanaged[Cdecl]<nint, uint, uint, int>)NativeLibrary.GetExport(library, "nvmlDeviceSetFanSpeed_v2");
                    setDefaultFanSpeed = (delegate* unmanaged[Cdecl]<nint, uint, int>)NativeLibrary.GetExport(library, "nvmlDeviceSetDefaultFanSpeed_v2");
                    if (Failed(init(), "nvmlInit_v2")) return;
                    initialized = true;
                }
                var getHandle = (delegate* unmanaged[Cdecl]<uint, nint*, int>)NativeLibrary.GetExport(library, "nvmlDeviceGetHandleByIndex_v2");
                var getNumFans = (delegate* unmanaged[Cdecl]<nint, uint*, int>)NativeLibrary.GetExport(library, "nvmlDeviceGetNumFans");
                nint handle;
                uint fans;
                if (Failed(getHandle(0, &handle), "nvmlDeviceGetHandleByIndex_v2") || Failed(getNumFans(handle, &fans), "nvmlDeviceGetNumFans")) return;
                if (fans == 0)
                {
                    LastError = "NVML: the first GPU has no fans";
                    return;
                }
                (device, fanCount) = (handle, fans);
                IsAvailable = true;
                LastError = "";
            }
            catch (EntryPointNotFoundException ex)
            {
                LastError = "NVML too old: " + ex.Message;
            }
        }

        public bool SetManual(int percent, out string error) =>
            ForEachFan(fan => setFanSpeed(device, fan, (uint)percent), "nvmlDeviceSetFanSpeed_v2", out error);

        public bool RestoreAuto(out string error) =>
            ForEachFan(fan => setDefaultFanSpeed(device, fan), "nvmlDeviceSetDefaultFanSpeed_v2", out error);

        private bool ForEachFan(Func<uint, int> call, string function, out string error)
        {
            if (!IsAvailable)
            {
                error = LastError.Length > 0 ? LastError : "NVML: no GPU detected";
                return false;
            }
            for (uint fan = 0; fan < fanCount; fan++)
            {
                if (Failed(call(fan), function))
                {
                    error = LastError;
                    return false;
                }
            }
            error = "";
            return true;
        }

        private bool Failed(int result, string function)
        {
            if (result == 0) return false;
            LastError = $"NVML: {function} returned {result}";
            return true;
        }

        public void Dispose()
        {
            if (initialized) shutdown();
            initialized = IsAvailable = false;
            if (library != 0) NativeLibrary.Free(library);
            library = 0;
        }
    }
}
