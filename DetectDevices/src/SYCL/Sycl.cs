/*
 * Discovers compute devices in native backend libraries, opens a SYCL queue for each activated
 * device and keeps a registry of them. GetAvailableDevices loads every library in libraryNames,
 * copies its native device array into DeviceInfo values and gives each a composite id: library
 * key/type/backend/vendor/name/native id. Device.TryActivate splits the library key off such an
 * id, creates a queue through that library and registers the Device. Invoke and
 * GetFirstActiveDevice search those devices, falling back to the CPU device. Deactivation destroys
 * the queue and drops the device's hold on its library, which is unloaded at zero.
 */
namespace DalsaTec.DetectDevices.SYCL;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Serilog;

/// <summary>
/// SYCL-based GPU processing interop layer that provides .NET-friendly wrappers around
/// native C++ SYCL library functionality.
///
/// KEY ARCHITECTURE:
/// - SYCL Queue Management: Creates SYCL queues for compute processing workloads
/// - Memory Interop: Handles P/Invoke for native library functions
/// </summary>
public static class Sycl
{
    /// <summary>
    /// Values are read straight from native records through DeviceInfo, so the numbers must match
    /// what the native side writes. The member name also becomes the second segment of every
    /// composite id.
    /// </summary>
    public enum DeviceType
    {
        Unknown = 0,
        Cpu = 1,
        CpuAccelerated = 2,
        GpuIntegrated = 3,
        GpuDiscrete = 4,
        Accelerator = 5
    }

    /// <summary>
    /// Maps the library key, the first segment of a composite id, to the file loaded for it.
    /// GetAvailableDevices probes the entries in this order, and TryActivate indexes it by key, so
    /// an unknown key throws KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<string, string> libraryNames = new Dictionary<string, string>()
    {
        { "oneAPI", "Gaea.oneAPI.dll" },
        { fallbackLibraryId, "Gaea.AdaptiveCpp.dll" },
        { "AdaptiveCpp.HIP", "Gaea.AdaptiveCpp.HIP.dll" },
    };

    private const string fallbackLibraryId = "AdaptiveCpp";
    /// <summary>
    /// Special id accepted by TryActivate: it selects the fallback library and is passed unchanged
    /// to the native queue constructor.
    /// </summary>
    private const string fallbackDeviceKey = "cpu";
    /// <summary>
    /// Composite id of the fallback device, known only after its queue exists. Invoke and
    /// GetFirstActiveDevice use it as their last resort, and GetAvailableDevices compares against
    /// it.
    /// </summary>
    private static string fallbackDeviceId { get; } // set in the static constructor !! DO NOT REMOVE !!

    /// <summary>
    /// The registry itself. The two lookups are views rebuilt from it after every change; they stay
    /// null until the first device is added. A missing key gives an empty sequence, so
    /// FirstOrDefault yields null rather than throwing.
    /// </summary>
    private static List<Device> deviceList = new();
    private static ILookup<string, Device> deviceLookupbyId;
    private static ILookup<DeviceType, Device> deviceLookupbyType;

    /// <summary>
    /// Runs on the first use of any Sycl static member, so every other method sees the fallback
    /// device already active.
    /// </summary>
    static Sycl()
    {
        //
        // Activate the Adaptive C++ CPU device which is the fallback catch all device
        // This creates a SYCL queue and if successful, creates a Device object which registers itself
        // into the device list and the lookups.
        // The .DeviceInfo property is then queried so that I can create a string that is the same that is
        // used by the GetDeviceInfo method in the library.
        // This string then can be used by the GetFirstActiveDevice and Invoke handlers
        //

        if (!Device.TryActivate(fallbackDeviceKey))
        {
            // An exception here fails type initialization, and every later use of Sycl then throws
            // TypeInitializationException.
            throw new ExternalException("Fallback CPU device was not activated");
        }

        // The list is empty before this activation, so the fallback is the first and only entry.
        fallbackDeviceId = deviceList[0].DeviceInfo.Id;
    }

    /// <summary>
    /// The device is filed under its DeviceInfo.Id, the composite id TryActivate rebuilt from the
    /// queue's own device info.
    /// </summary>
    private static void AddDevice(string deviceId, Device device)
    {
        deviceList.Add(device);
        UpdateLookups();
    }

    /// <summary>
    /// Removes only the first device registered under this id and reports whether one was found.
    /// </summary>
    private static bool RemoveDevice(string deviceId)
    {
        var device = deviceLookupbyId[deviceId].FirstOrDefault();
        if (device != null)
        {
            deviceList.Remove(device);
            UpdateLookups();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Rebuilds both views from scratch, so each add or remove costs a full pass. Duplicate ids or
    /// types are kept, and FirstOrDefault returns the earliest added.
    /// </summary>
    private static void UpdateLookups()
    {
        deviceLookupbyId = deviceList.ToLookup(device => device.DeviceInfo.Id, device => device);
        deviceLookupbyType = deviceList.ToLookup(device => device.DeviceInfo.DeviceType, device => device);
    }

    /// <summary>
    /// DeviceInfo is a struct, so the list holds copies taken at call time.
    /// </summary>
    public static List<DeviceInfo> GetActiveDevices()
    {
        var list = new List<DeviceInfo>(deviceList.Count);

        foreach (var device in deviceList)
        {
            list.Add(device.DeviceInfo);
        }

        return list;
    }

    /// <summary>
    /// Types are tried in the order given, and the first active device of the first type that has
    /// one wins. For example, with only an integrated GPU active, (GpuDiscrete, GpuIntegrated)
    /// returns it. With no match or no arguments, the fallback CPU device is returned.
    /// </summary>
    public static DeviceInfo GetFirstActiveDevice(params DeviceType[] deviceTypes)
    {
        Device device = null;

        foreach (var deviceType in deviceTypes)
        {
            device = deviceLookupbyType[deviceType].FirstOrDefault();
            if (device != null) break;
        }

        if (device == null) device = deviceLookupbyId[fallbackDeviceId].FirstOrDefault();

        return device.DeviceInfo;
    }

    //
    // Begin static methods to get devices or individual device
    //

    public static List<DeviceInfo> GetAvailableDevices()
    {
        var list = new List<DeviceInfo>(100);

        foreach (var item in libraryNames)
        {
            // A library that fails to load is not cached, so each call tries to load it again.
            var library = SyclLibrary.GetLibrary(item.Value);
            if (library.isInvalid) continue;

            // The native side allocates an array of count DeviceInfo records and returns its
            // address; FreeDevices from the same library releases it below.
            library.SyclUtilityFunctions.GetDevicesVerbose(out var devicesArrayPtr, out var count, InteropBridge.defaultInteropBridge);

            // Record i starts at the base address plus i times the marshaled record size.
            int size = Marshal.SizeOf(typeof(DeviceInfo));

            for (int i = 0; i < count; i++)
            {
                IntPtr currentPtr = IntPtr.Add(devicesArrayPtr, i * size);
                // Marshaling copies the C strings into managed strings, so they stay valid after
                // the native array is freed.
                var device = Marshal.PtrToStructure<DeviceInfo>(currentPtr);

                // For example, key oneAPI, type GpuDiscrete, backend B, vendor V, name N and
                // native id 0 give oneAPI/GpuDiscrete/B/V/N/0, the form TryActivate splits.
                var deviceId = $"{item.Key}/{device.DeviceType.ToString()}/{device.BackendName}/{device.VendorName}/{device.DeviceName}/{device.Id}";
                var requiresDriverUpdate = device.RequiresDriverUpdate;

                var originalKey = item.Key;
                var originalDeviceId = deviceId;
                // True only when this composite id equals the one the static constructor recorded
                // for the active CPU device.
                var originalIsFallbackDevice = deviceId == fallbackDeviceId;

                var newDeviceInfo = new DeviceInfo(originalKey, device.DeviceType, device.BackendName, device.VendorName, device.DeviceName, originalDeviceId, originalIsFallbackDevice, requiresDriverUpdate);

                list.Add(newDeviceInfo);
            }

            // The library was valid above, so this returns the same cached instance whose function
            // allocated the array.
            SyclLibrary.GetLibrary(item.Value).SyclUtilityFunctions.FreeDevices(devicesArrayPtr);
        }

        return list;
    }

    /// <summary>
    /// Looks the composite id up among active devices and falls back to the CPU device when it is
    /// not active. The returned functions run on that device's queue.
    /// </summary>
    public static SyclFunctions Invoke(string deviceId)
    {
        Device device = null;

        // look for the device
        device = deviceLookupbyId[deviceId].FirstOrDefault();

        if (device == null) device = deviceLookupbyId[fallbackDeviceId].FirstOrDefault();

        return device.SyclFunctions;
    }

    /// <summary>
    /// Same search order as GetFirstActiveDevice, but returns the chosen device's functions instead
    /// of its description.
    /// </summary>
    public static SyclFunctions Invoke(params DeviceType[] deviceTypes)
    {
        Device device = null;

        // look for the first device of the requested types
        foreach (var deviceType in deviceTypes)
        {
            device = deviceLookupbyType[deviceType].FirstOrDefault();
            if (device != null) break;
        }

        if (device == null) device = deviceLookupbyId[fallbackDeviceId].FirstOrDefault();

        return device.SyclFunctions;
    }

    /// <summary>
    /// Per-device function table: the queue argument is already bound, so callers pass only the
    /// workload arguments.
    /// </summary>
    public class SyclFunctions
    {
        public ThermalBenchmarkWithTransferDelegate ThermalBenchmarkWithTransfer;
    }

    private class SyclFunctionsInternal
    {
        public ThermalBenchmarkWithTransferInternalDelegate ThermalBenchmarkWithTransfer;
    }

    private class SyclUtilityFunctions
    {
        public CreateSyclQueueDelegate CreateSyclQueue;
        public DestroySyclQueueDelegate DestroySyclQueue;
        public GetDevicesVerboseDelegate GetDevicesVerbose;
        public FreeDevicesDelegate FreeDevices;
        public GetDeviceInfoDelegate GetDeviceInfo;
        public FreeDeviceInfoDelegate FreeDeviceInfo;
    }

    /// <summary>
    /// Wraps one loaded native library, its resolved exports and the number of active devices using
    /// it. Instances are shared through the static cache below.
    /// </summary>
    private class SyclLibrary
    {
        SafeHandle? libraryHandle;
        bool isDisposed = false;
        string libraryName;
        int activeDeviceCount = 0;

        public SyclFunctionsInternal SyclFunctionsInternal { get; }
        public SyclUtilityFunctions SyclUtilityFunctions { get; }
        public bool isInvalid { get; }

        /// <summary>
        /// Loads the file and resolves every export. A file that fails to load, or an export that
        /// cannot be resolved, ends with isInvalid set.
        /// </summary>
        private SyclLibrary(string libraryName)
        {
            try
            {
                libraryHandle = new LibraryHandle(libraryName);
                isInvalid = libraryHandle.IsInvalid;

                if (!libraryHandle.IsInvalid)
                {
                    SyclFunctionsInternal = new SyclFunctionsInternal()
                    {
                        ThermalBenchmarkWithTransfer = LoadFunction<ThermalBenchmarkWithTransferInternalDelegate>(libraryHandle, "ThermalBenchmarkWithTransfer"),
                    };

                    SyclUtilityFunctions = new SyclUtilityFunctions()
                    {
                        CreateSyclQueue = LoadFunction<CreateSyclQueueDelegate>(libraryHandle, "CreateSyclQueue"),
                        DestroySyclQueue = LoadFunction<DestroySyclQueueDelegate>(libraryHandle, "DestroySyclQueue"),
                        GetDevicesVerbose = LoadFunction<GetDevicesVerboseDelegate>(libraryHandle, "GetDevicesVerbose"),
                        FreeDevices = LoadFunction<FreeDevicesDelegate>(libraryHandle, "FreeDevices"),
                        GetDeviceInfo = LoadFunction<GetDeviceInfoDelegate>(libraryHandle, "GetDeviceInfo"),
                        FreeDeviceInfo = LoadFunction<FreeDeviceInfoDelegate>(libraryHandle, "FreeDeviceInfo"),
                    };
                }

                this.libraryName = libraryName;
            }
            catch
            {
                isInvalid = true;
            }
        }

        /// <summary>
        /// Cache of loaded libraries keyed by file name. Only valid libraries are added, and
        /// ReleaseLibrary removes them.
        /// </summary>
        static Dictionary<string, SyclLibrary> libraries = new(20);

        /// <summary>
        /// Returns the cached instance when present, otherwise loads a new one. An invalid result
        /// is returned to the caller but not cached.
        /// </summary>
        public static SyclLibrary GetLibrary(string libraryName)
        {
            if (!libraries.TryGetValue(libraryName, out var syclLibrary))
            {
                syclLibrary = new SyclLibrary(libraryName);
                if (!syclLibrary.isInvalid)
                {
                    libraries.Add(libraryName, syclLibrary);
                    // The count is raised by AddActiveDevice once per activated device, not on
                    // GetLibrary calls.
                }
            }

            return syclLibrary;
        }

        /// <summary>
        /// Called once for each device activated on this library; the increment is atomic.
        /// </summary>
        public void AddActiveDevice()
        {
            Interlocked.Add(ref activeDeviceCount, 1);
        }

        /// <summary>
        /// When the last device releases the library, its handle is freed and the cache entry is
        /// dropped, so the next GetLibrary loads it afresh. For example, two active oneAPI devices
        /// give a count of 2, and deactivating both brings it to 0 and unloads the library.
        /// </summary>
        public void ReleaseLibrary()
        {
            var count = Interlocked.Add(ref activeDeviceCount, -1);
            if (count == 0)
            {
                Dispose();
                libraries.Remove(libraryName);
            }
        }

        /// <summary>
        /// Resolves a named export and wraps it in a managed delegate of type T. A missing export
        /// ends in an exception, which the constructor catches.
        /// </summary>
        private static T LoadFunction<T>(SafeHandle libraryHandle, string functionName) where T : Delegate
        {
            var handle = NativeLibrary.GetExport(libraryHandle.DangerousGetHandle(), functionName);
            if (handle == IntPtr.Zero) throw new Exception("Failed to get function pointer for " + functionName);
            return Marshal.GetDelegateForFunctionPointer<T>(handle);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The isDisposed flag makes repeated calls free the handle only once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                if (disposing)
                {
                }

                libraryHandle?.Dispose();
                isDisposed = true;
            }
        }

        ~SyclLibrary()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: false);
        }
    }

    /// <summary>
    /// Device information structure (panel result)
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DeviceInfo
    {
        /// <summary>
        /// Sequential layout: field order and sizes must match the native record, with strings as
        /// pointers to single-byte C strings.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        private string _libraryId;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly DeviceType _deviceType;
        [MarshalAs(UnmanagedType.LPStr)]
        private string _backendName;
        [MarshalAs(UnmanagedType.LPStr)]
        private string _vendorName;
        [MarshalAs(UnmanagedType.LPStr)]
        private string _deviceName;
        [MarshalAs(UnmanagedType.LPStr)]
        private string _id;
        /// <summary>
        /// Bools are marshaled as one byte each.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        private bool _isFallbackDevice;
        [MarshalAs(UnmanagedType.I1)]
        private bool _requiresDriverUpdate;

        public readonly DeviceType DeviceType => _deviceType;
        public string LibraryId => _libraryId;
        public string BackendName => _backendName;
        public string VendorName => _vendorName;
        public string DeviceName => _deviceName;
        public string Id => _id;
        public bool IsFallbackDevice => _isFallbackDevice;
        public bool RequiresDriverUpdate => _requiresDriverUpdate;

        /// <summary>
        /// requiresDriverUpdate defaults to false. TryActivate does not pass it, so registered
        /// devices always report false.
        /// </summary>
        public DeviceInfo(string libraryId,
            DeviceType deviceType,
            string backendName,
            string vendorName,
            string deviceName,
            string id,
            bool isFallbackDevice,
            bool requiresDriverUpdate = false)
        {
            _libraryId = libraryId;
            _deviceType = deviceType;
            _backendName = backendName;
            _vendorName = vendorName;
            _deviceName = deviceName;
            _id = id;
            _isFallbackDevice = isFallbackDevice;
            _requiresDriverUpdate = requiresDriverUpdate;
        }
    }

    /// <summary>
    /// An activated device: it owns its SYCL queue and holds one count on the library that created
    /// it.
    /// </summary>
    public class Device : IDisposable
    {
        public SyclFunctions SyclFunctions { get; }

        private SyclQueueHandle? syclQueueHandle = null;
        private SyclLibrary syclLibrary = null;
        private bool isDisposed = false;

        /// <summary>
        /// Creates a new Gaea Sycl Device
        /// </summary>
        private Device(DeviceInfo deviceInfo, SyclQueueHandle safeHandle, SyclLibrary syclLibrary)
        {
            this.syclLibrary = syclLibrary;
            this.syclQueueHandle = safeHandle;

            // The lambda captures the queue handle and passes its raw pointer first on every call.
            SyclFunctions = new SyclFunctions()
            {
                ThermalBenchmarkWithTransfer = new((input, output, resolution, blurIterations, benchmarkIterations, bridge) =>
                    syclLibrary.SyclFunctionsInternal.ThermalBenchmarkWithTransfer(safeHandle.DangerousGetHandle(), input, output, resolution, blurIterations, benchmarkIterations, bridge))
            };

            DeviceInfo = deviceInfo;
        }

        /// <summary>
        /// Returns true at once when a device is already registered under this exact id. The lookup
        /// is still null during the static constructor's call.
        /// </summary>
        public static bool TryActivate(string deviceId)
        {
            if (deviceLookupbyId != null)
            {
                var existingDevice = deviceLookupbyId[deviceId].FirstOrDefault();
                if (existingDevice != null) return true;
            }

            // split the libraryId out
            var index = deviceId.IndexOf('/');
            // Everything before the first slash is the library key, and the rest is the id passed
            // to native code. So oneAPI/GpuDiscrete/B/V/N/0 becomes oneAPI and
            // GpuDiscrete/B/V/N/0, while cpu maps to AdaptiveCpp and cpu. Any other id without a
            // slash makes Substring throw ArgumentOutOfRangeException.
            var libraryId = deviceId == fallbackDeviceKey ? fallbackLibraryId : deviceId.Substring(0, index);
            var libDeviceId = deviceId == fallbackDeviceKey ? fallbackDeviceKey : deviceId.Substring(index + 1);

            // An unknown library key throws KeyNotFoundException here.
            var library = SyclLibrary.GetLibrary(libraryNames[libraryId]);
            if (library.isInvalid)
            {
                return false;
            }

            // this should not throw an exception... but just in case
            var syclQueueHandle = new SyclQueueHandle(library, libDeviceId);

            // A zero pointer from native CreateSyclQueue means no queue was created.
            if (syclQueueHandle.IsInvalid)
            {
                return false;
            }

            bool ManagedQueueNativeSuccess = true;


            // Create a pointer to the return result structure and marshal it into the managed struct
            var deviceInfoPtr = SyclLibrary.GetLibrary(libraryNames[libraryId]).SyclUtilityFunctions.GetDeviceInfo(syclQueueHandle.DangerousGetHandle());
            // The info is read from the queue itself and copied into managed memory before the
            // native record is freed below.
            var deviceInfo = Marshal.PtrToStructure<DeviceInfo>(deviceInfoPtr);

            // free the result ptr to release/free memory
            SyclLibrary.GetLibrary(libraryNames[libraryId]).SyclUtilityFunctions.FreeDeviceInfo(deviceInfoPtr);

            var originalKey = libraryId;
            // The registry id is rebuilt from the queue's info in the same format
            // GetAvailableDevices uses.
            var originalDeviceId = $"{originalKey}/{deviceInfo.DeviceType.ToString()}/{deviceInfo.BackendName}/{deviceInfo.VendorName}/{deviceInfo.DeviceName}/{deviceInfo.Id}";
            // Only an activation through the special cpu id is flagged as the fallback.
            var originalIsFallbackDevice = deviceId == fallbackDeviceKey;

            var newDeviceInfo = new DeviceInfo(originalKey, deviceInfo.DeviceType, deviceInfo.BackendName, deviceInfo.VendorName, deviceInfo.DeviceName, originalDeviceId, originalIsFallbackDevice);
            var device = new Device(newDeviceInfo, syclQueueHandle, library);
            // Dispose releases this count after the queue is destroyed.
            library.AddActiveDevice();

            AddDevice(deviceId, device);

            return ManagedQueueNativeSuccess;
        }

        /// <summary>
        /// Returns true whether or not an active device matched; an unregistered id does nothing.
        /// </summary>
        public static bool TryDeactivate(string deviceId)
        {
            var device = deviceLookupbyId[deviceId].FirstOrDefault();
            if (device != null) device.Dispose();
            return true;
        }

        public DeviceInfo DeviceInfo { get; private set; }

        /// <summary>
        /// The order matters: the queue is destroyed through an export of the library, so the
        /// library count is released only after that call.
        /// </summary>
        public void Dispose()
        {
            // Remove the device from the lookup dictionaries
            Sycl.RemoveDevice(DeviceInfo.Id);

            Dispose(disposing: true);
            GC.SuppressFinalize(this);

            syclLibrary.ReleaseLibrary();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                if (disposing)
                {
                }

                // Disposing the SafeHandle runs ReleaseHandle, which calls the native
                // DestroySyclQueue.
                syclQueueHandle?.Dispose();

                isDisposed = true;
            }
        }

        /// <summary>
        /// The finalizer releases only the queue; the registry entry and the library count are left
        /// to Dispose.
        /// </summary>
        ~Device()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: false);
        }
    }

    /// <summary>
    /// Owns a native queue pointer and keeps its library, so the destroy call goes to the module
    /// that created the queue.
    /// </summary>
    private class SyclQueueHandle : SafeHandle
    {
        SyclLibrary syclLibrary;

        public SyclQueueHandle(SyclLibrary syclLibrary, string deviceId) : base(IntPtr.Zero, ownsHandle: true)
        {
            this.syclLibrary = syclLibrary;
            // The id is the library-local part, or cpu for the fallback; zero marks failure.
            handle = syclLibrary.SyclUtilityFunctions.CreateSyclQueue(deviceId, InteropBridge.defaultInteropBridge);
        }

        /// <summary>
        /// SafeHandle does not call ReleaseHandle for an invalid handle, so a failed creation is
        /// never destroyed.
        /// </summary>
        public override bool IsInvalid => handle == IntPtr.Zero;

        protected override bool ReleaseHandle()
        {
            syclLibrary.SyclUtilityFunctions.DestroySyclQueue(handle);
            return true;
        }
    }

    // Native SYCL queue management functions
    public delegate IntPtr CreateSyclQueueDelegate(string deviceId, InteropBridge bridge);

    public delegate void DestroySyclQueueDelegate(IntPtr syclQueue);

    // Native SYCL device management functions
    public delegate void GetDevicesVerboseDelegate(out IntPtr devicesArray, out int count, InteropBridge bridge);

    public delegate void FreeDevicesDelegate(IntPtr devicesArray);

    /// <summary>
    /// Returns a native DeviceInfo record that must be freed with FreeDeviceInfo.
    /// </summary>
    public delegate IntPtr GetDeviceInfoDelegate(IntPtr syclQueue);

    public delegate void FreeDeviceInfoDelegate(IntPtr deviceInfo);

    // Native SYCL compute functions
    public delegate double ThermalBenchmarkWithTransferDelegate(float[] input, float[] output, int resolution, int blurIterations, int benchmarkIterations, InteropBridge bridge);

    public delegate double ThermalBenchmarkWithTransferInternalDelegate(IntPtr syclQueue, float[] input, float[] output, int resolution, int blurIterations, int benchmarkIterations, InteropBridge bridge);

    /// <summary>
    /// Handle to a loaded native library; a failed load leaves it zero, which IsInvalid reports.
    /// </summary>
    private class LibraryHandle : SafeHandle
    {
        public LibraryHandle(string library) : base(IntPtr.Zero, ownsHandle: true)
        {
            try
            {
                Log.Information("Loading library: " + library + "...");
                // NativeLibrary.Load throws on failure; catching it leaves the handle zero, so the
                // caller sees an invalid library instead of an exception. The application folder is
                // searched first, as the Windows loader does for a bare file name.
                handle = NativeLibrary.Load(library, typeof(LibraryHandle).Assembly, null);
                Log.Information("Library loaded successfully");
            }
            catch
            {
                Log.Warning("Skipped library: " + library);
            }
        }

        public override bool IsInvalid => handle == IntPtr.Zero;

        protected override bool ReleaseHandle()
        {
            // Unloads the module when the handle is disposed or finalized.
            NativeLibrary.Free(handle);
            return true;
        }
    }
}
