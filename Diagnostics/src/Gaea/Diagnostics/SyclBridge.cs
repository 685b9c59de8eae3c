/*
 * Keeps a process-wide registry of activated compute devices, each owning a native queue and
 * holding a reference on its loaded native library. Initialize must run once before anything else.
 * It activates a CPU fallback device through a list of backup libraries and records that device's
 * ID. Every later activation, lookup or benchmark goes through the shared list and two lookups,
 * which are rebuilt after each change. GetAvailableDevices lists devices from every configured
 * backend without activating them. Benchmarks go through RunOnAllActivatedDevices, which raises
 * the start and finish events around each native call and restarts devices after some errors.
 */
using System.Runtime.InteropServices;
using Gaea.Diagnostics.SYCL;
using Serilog;

namespace Gaea.Diagnostics;

public static partial class Sycl
{
    /// <summary>
    /// Maps a library nickname to the native library name or path loaded for it. The nickname is
    /// the part of a device ID before the first '/', and device IDs built in GetAvailableDevices
    /// start with it.
    /// </summary>
    private static readonly Dictionary<string, string> SyclBackends = new() { { "OpenCL", AdaptiveCpp } };

    #region Initialization

    private static bool isInitialized;
    /// <summary>
    /// While this is set, TryActivate accepts the fallback ID even though isInitialized is still
    /// false, and Initialize rejects a re-entrant call.
    /// </summary>
    private static bool isInitializing;

    private const string AdaptiveCpp = "AdaptiveCpp";

    /// <summary>
    /// Serves as device ID, library ID and backend ID for the fallback, and TryActivate treats this
    /// exact string specially.
    /// </summary>
    private const string FallbackCpuDeviceLibrary = "cpu-no-cache";

    /// <summary>
    /// Set only when Initialize activates the fallback. Null means no fallback exists; otherwise
    /// TryDeactivate refuses this ID and GetFirstActiveDevice falls back to it.
    /// </summary>
    private static string? fallbackDeviceId;

    /// <summary>
    /// Last resort versions of the library.
    /// </summary>
    private static readonly string[] LastResortBackups =
    {
        "Intel" + "SYCL",
        "Portable" + "CPP"
    };

    /// <summary>
    /// TryActivate sets this to true when the fallback was created from the second backup library
    /// and to false when it came from the first.
    /// </summary>
    public static bool IsUsingAotFallback = false;

    /// <summary>
    /// Source of truth for activated devices. The lookups below are snapshots of it, so changes
    /// must go through AddToGlobalDeviceLists or RemoveFromGlobalDeviceLists to keep them current.
    /// </summary>
    private static List<Device> allActivatedDevices = new();
    /// <summary>
    /// Null until the first device is added. TryActivate reads it with a null-conditional access,
    /// while other readers assume Initialize has already added the fallback.
    /// </summary>
    private static ILookup<string, Device> allActivatedDevicesByIdLookup;
    private static ILookup<DeviceType, Device> allActivatedDevicesByTypeLookup;
    public static bool HasFallbackDevice => fallbackDeviceId != null;

    /// <summary>
    /// Runs at most once. isInitialized is set even when the fallback fails, so calling again does
    /// not retry the fallback.
    /// </summary>
    public static void Initialize()
    {
        if (isInitialized)
        {
            return;
        }
        
        if (isInitializing)
        {
            throw new InvalidOperationException(
                "Recursively calling initializing is not allowed, this should only be a single time call.");
        }

        isInitializing = true;
        try
        {
            // The list is empty here because TryActivate refuses every other ID until
            // initialization finishes. A successful fallback activation is therefore the device at
            // index 0.
            if (Device.TryActivate(FallbackCpuDeviceLibrary))
            {
                fallbackDeviceId = allActivatedDevices[0].DeviceInfo.Id;
            }
            else
            {
                Log.Error("Could not activate a valid fallback device.");
            }

            isInitialized = true;

            if (IsUsingAotFallback)
            {
                Log.Warning("Try as you might, we could not find a native AdaptiveCpp library that would work, falling back to AOT build.");
            }
        }
        finally
        {
            // Reset in finally so that an exception during activation does not make a later call
            // throw the recursion error; such a call retries initialization.
            isInitializing = false;
        }
    }

    private static void AddToGlobalDeviceLists(Device device)
    {
        allActivatedDevices.Add(device);
        UpdateLookups();
    }

    /// <summary>
    /// Returns false when no activated device has that ID, and removes only the first match.
    /// </summary>
    private static bool RemoveFromGlobalDeviceLists(string deviceId)
    {
        var device = allActivatedDevicesByIdLookup[deviceId].FirstOrDefault();
        if (device != null)
        {
            allActivatedDevices.Remove(device);
            UpdateLookups();
            return true;
        }
        return false;
    }

    private static void UpdateLookups()
    {
        // ToLookup builds snapshots, so both lookups go stale after any list change unless they
        // are rebuilt. A missing key yields an empty sequence rather than throwing, which is why
        // callers use FirstOrDefault.
        allActivatedDevicesByIdLookup = allActivatedDevices.ToLookup(device => device.DeviceInfo.Id, device => device);
        allActivatedDevicesByTypeLookup = allActivatedDevices.ToLookup(device => device.DeviceInfo.DeviceType, device => device);
    }

    /// <summary>
    /// Copies the DeviceInfo values into a new list, so callers cannot change the registry through
    /// the result.
    /// </summary>
    public static List<DeviceInfo> GetActiveDevices()
    {
        var deviceInfos = new List<DeviceInfo>(allActivatedDevices.Count);

        foreach (var device in allActivatedDevices)
        {
            deviceInfos.Add(device.DeviceInfo);
        }
        
        return deviceInfos;
    }

    /// <summary>
    /// Checks the types in the order given and returns the first activated device of the first type
    /// that has one. For example, (GpuDiscrete, GpuIntegrated) with only an integrated GPU active
    /// returns that GPU. With no match, or no types passed, the fallback device is returned.
    /// </summary>
    public static DeviceInfo GetFirstActiveDevice(params DeviceType[] deviceTypes)
    {
        Device? device = null;

        foreach (var deviceType in deviceTypes)
        {
            device = allActivatedDevicesByTypeLookup[deviceType].FirstOrDefault();
            
            if (device != null)
            {
                break;
            }
        }

        if (device == null)
        {
            device = allActivatedDevicesByIdLookup[fallbackDeviceId!].FirstOrDefault();
        }
        
        // If this fails, then it means that fallback has bugged or simply that SYCL initialized,
        // but the fallback device failed, which should not be further supported.
        // Realistically, the application should just immediately terminate.
        return device!.DeviceInfo;
    }

    public static List<DeviceInfo> GetAvailableDevices(bool verbose = false) =>
        GetAvailableDevices(out _, verbose);

    /// <summary>
    /// Lists the devices of every configured backend without activating them, and silently skips
    /// libraries that fail to load. Problem text from each backend is appended, with a newline
    /// inserted only when both the text so far and the new text are non-empty.
    /// </summary>
    public static List<DeviceInfo> GetAvailableDevices(out string problems, bool verbose = false)
    {
        var problemsAdd = false;
        
        problems = string.Empty;
        var devices = new List<DeviceInfo>(100);

        foreach (var (id, pathOrLibraryName) in SyclBackends)
        {
            var syclLibrary = SyclLibrary.Load(pathOrLibraryName);
            
            if(syclLibrary.isInvalid)
            {
                continue;
            }
            
            // The native side allocates the device array and the problems string. Both are copied
            // into managed memory below, and only then freed through the same library.
            syclLibrary.SyclUtilityFunctions.GetDevices(out var devicesPtr, out var count, out var problemsCStrPtr,
                verbose, InteropBridge.defaultInteropBridge);

            var devicesInfoSize = Marshal.SizeOf<DeviceInfo>();

            // The array holds contiguous native DeviceInfo structs, so element i sits at
            // devicesPtr plus i times the marshalled struct size. If that size were 48, element 2
            // would start 96 bytes in.
            for (var i = 0; i < count; ++i)
            {
                var devicePtr = IntPtr.Add(devicesPtr, i * devicesInfoSize);
                var deviceInfo = Marshal.PtrToStructure<DeviceInfo>(devicePtr);
                
                var libraryId = id;
                // Uses the format TryActivate splits at the first '/': the nickname, a '/', then
                // type, backend, vendor, name and native ID joined by '-'. For example, nickname
                // OpenCL with parts Cpu, B, V, N and 0 gives "OpenCL/Cpu-B-V-N-0".
                var syclDeviceId = $"{libraryId}/{deviceInfo.DeviceType.ToString()}-{deviceInfo.BackendName}-{deviceInfo.VendorName}-{deviceInfo.DeviceName}-{deviceInfo.Id}";
                // A listed device is marked as the fallback only when its built ID equals the
                // recorded fallback ID.
                var isFallbackDevice = syclDeviceId == fallbackDeviceId;

                problemsAdd |= isFallbackDevice;

                var requiresDriverUpdate = deviceInfo.RequiresDriverUpdate;

                var deviceInfo_managed = new DeviceInfo(libraryId, deviceInfo.DeviceType, deviceInfo.BackendName, deviceInfo.VendorName, deviceInfo.DeviceName, syclDeviceId, isFallbackDevice, requiresDriverUpdate);

                devices.Add(deviceInfo_managed);
            }

            if (problemsCStrPtr != IntPtr.Zero) {
                // PtrToStringAnsi copies the C string into a managed string, so the native buffer
                // can be freed right after.
                var problemsCStr = Marshal.PtrToStringAnsi(problemsCStrPtr);
                
                syclLibrary.SyclUtilityFunctions.FreeString(problemsCStrPtr);

                if (problems.Length > 0 && problemsCStr.Length > 0)
                {
                    problems += "\n";
                }
                
                problems += problemsCStr;
            }

            // Load returns the cached instance for a valid library, so the array is freed through
            // the library that allocated it.
            SyclLibrary.Load(pathOrLibraryName).SyclUtilityFunctions.FreeDevices(devicesPtr);
        }

        return devices;
    }

    public static SyclFunctions Functions => Device.SyclFunctions;

    /// <returns>List of IDs.</returns>
    public static List<string> GetDeviceIdsByTypes(params DeviceType[] deviceTypes)
    {
        // Collects the IDs of activated devices of all given types, grouped in the order of the
        // types, and skips devices flagged as needing a driver update. A type with no device adds
        // nothing.
        var ids = new List<string>(30);

        foreach(var type in deviceTypes)
        {
            foreach (var device in allActivatedDevicesByTypeLookup[type])
            {
                if (device.DeviceInfo.RequiresDriverUpdate)
                {
                    continue;
                }

                if (device != null)
                {
                    ids.Add(device.DeviceInfo.Id);
                }
            }
        }
        
        // Shrinks the initial capacity of 30 down to the number of IDs found.
        ids.TrimExcess();

        return ids;
    }

    /// <summary>
    /// Callers should check HasFallbackDevice first; otherwise the lookup finds no device and
    /// dereferencing it throws.
    /// </summary>
    public static DeviceInfo FallbackDeviceInfo => allActivatedDevicesByIdLookup[fallbackDeviceId!].FirstOrDefault()!.DeviceInfo;

    /// <summary>
    /// Both events are static, so they are raised with a null sender and the device passed in the
    /// event args. They fire on the thread that runs the native call.
    /// </summary>
    public static event EventHandler<SyclComputingEventArgs>? ComputingStarted;

    public static event EventHandler<SyclComputingEventArgs>? ComputingFinished;

    private static void EnteredComputing(DeviceInfo deviceInfo)
    {
        ComputingStarted?.Invoke(null, new SyclComputingEventArgs(deviceInfo));
    }

    private static void ExitedComputing(DeviceInfo deviceInfo)
    {
        ComputingFinished?.Invoke(null, new SyclComputingEventArgs(deviceInfo));
    }

    #endregion
    
    /// <summary>
    /// Public table of managed entry points that take device IDs, filled once by the Device static
    /// constructor.
    /// </summary>
    public class SyclFunctions
    {
        public ThermalBenchmarkWithTransferDelegate ThermalBenchmarkWithTransfer;
    }

    /// <summary>
    /// Per-library table of native entry points that take a raw queue pointer, filled by
    /// SyclLibrary when the library loads.
    /// </summary>
    private class SyclFunctionsInternal
    {
        public ThermalBenchmarkWithTransferInternalDelegate ThermalBenchmarkWithTransferNative;
    }

    /// <summary>
    /// Utility exports of one loaded library. Queues, device arrays, device info and strings must
    /// be freed through the functions of the same library that produced them.
    /// </summary>
    private class SyclUtilityFunctions
    {
        //these need to match the types in the C++ library in order for program to not crash
        
        public CreateSyclQueueDelegate CreateQueue;
        public DestroySyclQueueDelegate DestroyQueue;
        public GetDevicesDelegate GetDevices;
        public FreeDevicesDelegate FreeDevices;
        public GetDeviceInfoDelegate GetDeviceInfo;
        public FreeDeviceInfoDelegate FreeDeviceInfo;
        public FreeStringDelegate FreeString;
        public GetAvailableDeviceMemoryDelegate GetAvailableMemory;
        public GetAvailableDeviceMemoryRelaxedDelegate GetAvailableMemoryRelaxed;
    }
    
    /// <summary>
    /// Read from native memory by PtrToStructure, so field order and the MarshalAs attributes
    /// define the native layout: strings as ANSI C string pointers, bools as one byte. Adding,
    /// removing or reordering fields changes that layout.
    /// </summary>
    public struct DeviceInfo
    {
        /// <summary>
        /// The managed copies built in this file fill this with the backend nickname, not the value
        /// read from native data.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)] public string _libraryId;
        private readonly DeviceType _deviceType;
        [MarshalAs(UnmanagedType.LPStr)] private string? _backendName;
        [MarshalAs(UnmanagedType.LPStr)] private string? _vendorName;
        [MarshalAs(UnmanagedType.LPStr)] private string? _deviceName;
        [MarshalAs(UnmanagedType.LPStr)] private string? _id;
        [MarshalAs(UnmanagedType.I1)] private bool _isFallbackDevice;
        [MarshalAs(UnmanagedType.I1)] private bool _requiresDriverUpdate;

        public DeviceType DeviceType => _deviceType;
        public string LibraryId => _libraryId;
        public string? BackendName => _backendName;
        public string? VendorName => _vendorName;
        public string? DeviceName => _deviceName;
        public string? Id => _id;
        public bool IsFallbackDevice => _isFallbackDevice;
        public bool RequiresDriverUpdate => _requiresDriverUpdate;

        public DeviceInfo(string libraryId, DeviceType deviceType, string? backendName, string? vendorName,
            string? deviceName, string? id, bool isFallbackDevice, bool requiresDriverUpdate = false)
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
    /// An activated device. It owns one native queue and holds one reference on its library, which
    /// Dispose releases.
    /// </summary>
    public class Device : IDisposable
    {
        #region Static Fields

        private static readonly SyclFunctions syclFunctions;
        
        #endregion

        #region Fields and Properties
        
        public static SyclFunctions SyclFunctions => syclFunctions;
        //Expected format: syclLibraryNickName/<privateInformation>
        //nickname SHOULD NOT include "/"
        //privateInformation is not checked
        private SyclQueueHandle? syclQueue = null;
        private SyclLibrary? syclLibrary = null;
        /// <summary>
        /// Nullable so the getter throws if the value is read before being assigned; the
        /// constructor always assigns it.
        /// </summary>
        DeviceInfo? deviceInfo;    
        public DeviceInfo DeviceInfo { get => deviceInfo.Value; private set => deviceInfo = value; }

        private bool disposed = false;
        
        #endregion

        /// <summary>
        /// Binds the public table to the static wrapper once, before any Device member is used.
        /// </summary>
        static Device()
        {
            syclFunctions = new SyclFunctions
            {
                ThermalBenchmarkWithTransfer = ThermalBenchmarkWithTransfer
            };
        }

        private Device(DeviceInfo deviceInfo, SyclQueueHandle syclQueue, SyclLibrary syclLibrary)
        {
            this.syclLibrary = syclLibrary;
            this.syclQueue = syclQueue;
            this.DeviceInfo = deviceInfo;
            
            // The reference keeps the library loaded while this device exists; Dispose releases
            // it.
            this.syclLibrary.AddReference();
        }

        /// <summary>
        /// Tries the IDs in order, skipping inactive ones, and returns the first Success or
        /// Cancelled result. On a failure result it logs, restarts the device when its backend name
        /// equals AdaptiveCpp, and moves on to the next ID. When no ID gives Success or Cancelled,
        /// including for an empty list, the result is UndefinedError.
        /// </summary>
        private static NativeResult RunOnAllActivatedDevices(
            List<string> deviceIds, 
            Func<IntPtr, SyclLibrary, NativeResult> func,
            string description)
        {
            var noDevicesRan = true;

            foreach (var id in deviceIds)
            {
                var device = allActivatedDevicesByIdLookup[id].FirstOrDefault();

                if (device == null)
                {
                    continue;
                }

                noDevicesRan = false;

                // The raw queue pointer is taken without adding a SafeHandle reference, so the
                // device must stay undisposed while func runs.
                var devicePtr = device.syclQueue!.DangerousGetHandle();
                var lib = device.syclLibrary!;

                Sycl.EnteredComputing(device.DeviceInfo);
                var result = func(devicePtr, lib);
                Sycl.ExitedComputing(device.DeviceInfo);

                switch (result)
                {
                    case NativeResult.Success:
                    case NativeResult.Cancelled:
                        return result;
                    case NativeResult.UndefinedError:
                        Log.Error($"Using \"{device.DeviceInfo.DeviceName}\" on backend \"{device.DeviceInfo.BackendName}\" resulted in an undefined error.");

                        if (device.DeviceInfo.BackendName == AdaptiveCpp)
                        {
                            // The restart disposes the device and releases its library reference,
                            // then activates the same ID again to create a new queue. The loop
                            // then moves to the next ID without retrying this one.
                            TryDeactivate(id);
                            TryActivate(id);
                        }
                        break;
                    // Running out of memory is only logged. The device stays as it is and the next
                    // ID is tried.
                    case NativeResult.InsufficientDeviceMemory:
                        Log.Warning($"Using \"{device.DeviceInfo.DeviceName}\" on backend \"{device.DeviceInfo.BackendName}\" ran out of memory.");
                        break;
                    case NativeResult.DeviceMemoryAllocationFailed:
                        Log.Error($"Using \"{device.DeviceInfo.DeviceName}\" on backend \"{device.DeviceInfo.BackendName}\" failed to allocate device memory somewhere in the computing.");

                        if (device.DeviceInfo.BackendName == AdaptiveCpp)
                        {
                            TryDeactivate(id);
                            TryActivate(id);
                        }
                        break;
                    case NativeResult.BackendError:
                        Log.Error($"Using \"{device.DeviceInfo.DeviceName}\" on backend \"{device.DeviceInfo.BackendName}\" encountered a backend error.");

                        if (device.DeviceInfo.BackendName == AdaptiveCpp)
                        {
                            TryDeactivate(id);
                            TryActivate(id);
                        }
                        break;
                }
            }
            
            return NativeResult.UndefinedError;
        }
        
        /// <summary>
        /// Checks run in this order: the initialization guard, the already-active shortcut,
        /// fallback creation through the backup libraries, then normal IDs split at the first '/'.
        /// An already active device returns true with no change.
        /// </summary>
        public static bool TryActivate(string deviceId)
        {
            // During Initialize only the fallback ID is accepted; any other call before
            // initialization finishes throws.
            if(!isInitialized && !(isInitializing && deviceId == FallbackCpuDeviceLibrary))
            {
                throw new InvalidOperationException("Sycl.Initialize is not done.");
            }
            
            if (deviceId == FallbackCpuDeviceLibrary)
            {
                // The registered fallback ID is built from native info and differs from this
                // string, so an active fallback is found by its flag instead.
                var containsCpuDevice = allActivatedDevices.Any(device => device.DeviceInfo.IsFallbackDevice);

                if (containsCpuDevice)
                {
                    return true;
                }
            }

            // The lookup is null before the first device is added, and the null-conditional access
            // turns that case into false.
            if (allActivatedDevicesByIdLookup?[deviceId].Any() == true)
            {
                return true;
            }

            if (deviceId == FallbackCpuDeviceLibrary)
            {
                var backend = FallbackCpuDeviceLibrary;
                // Tries each backup library in order and keeps the first one that creates a
                // working queue. The fallback uses the same string as library ID and backend ID.
                foreach (var lastResortBackup in LastResortBackups)
                {
                    if(TryCreateDevice(backend, lastResortBackup, FallbackCpuDeviceLibrary))
                    {
                        IsUsingAotFallback = lastResortBackup == LastResortBackups[1];

                        return true;
                    }

                    Log.Warning("Fallback CPU device does not work with provided library path: \"{pathOrLibraryName}\", trying next library...", lastResortBackup);
                }

                return false;
            }

            // For example, "OpenCL/Cpu-B-V-N-0" splits into the nickname "OpenCL", looked up in
            // SyclBackends, and the backend ID "Cpu-B-V-N-0", passed to CreateQueue. An ID with no
            // '/' or an unknown nickname returns false.
            var separatorIndex = deviceId.IndexOf('/');

            if (separatorIndex < 0)
            {
                return false;
            }

            var libraryNickname = deviceId.Substring(0, separatorIndex);
            var deviceBackendId = deviceId.Substring(separatorIndex + 1);

            return SyclBackends.TryGetValue(libraryNickname, out var libraryPath) && TryCreateDevice(libraryNickname, libraryPath, deviceBackendId);

            // Loads or reuses the library, creates a queue, reads back the native device info and
            // registers a new Device. An invalid library or queue returns false, and a failed
            // queue is disposed here because no Device takes ownership of it.
            bool TryCreateDevice(string libraryId, string pathOrLibraryName, string backendId)
            {
                var syclLibrary = SyclLibrary.Load(pathOrLibraryName, forDevice: true);
                
                if(syclLibrary.isInvalid)
                {
                    return false;
                }
                
                var syclQueue = new SyclQueueHandle(syclLibrary, backendId);
                
                if ( syclQueue.IsInvalid)
                {
                    syclQueue.Dispose();
                    // No Device follows, so the Load's pending count is taken back here.
                    syclLibrary.AddReference();
                    syclLibrary.ReleaseReference();
                    return false;
                }

                var deviceInfoPtr = syclLibrary.SyclUtilityFunctions.GetDeviceInfo(syclQueue.DangerousGetHandle());

                // The finally frees the native info struct even if marshalling or registration
                // throws; the managed copy already holds its own strings.
                try
                {
                    var deviceInfo = Marshal.PtrToStructure<DeviceInfo>(deviceInfoPtr);

                    // The registered ID is rebuilt from native info, so it differs from the
                    // deviceId argument. Later calls must use this rebuilt ID.
                    var id = $"{libraryId}/{deviceInfo.DeviceType.ToString()}-{deviceInfo.BackendName}-{deviceInfo.VendorName}-{deviceInfo.DeviceName}-{deviceInfo.Id}";

                    var isFallbackDevice = deviceId == FallbackCpuDeviceLibrary;

                    var deviceInfo_managed = new DeviceInfo(libraryId, deviceInfo.DeviceType, deviceInfo.BackendName, deviceInfo.VendorName, deviceInfo.DeviceName, id, isFallbackDevice, deviceInfo.RequiresDriverUpdate);
                    
                    var device = new Device(deviceInfo_managed, syclQueue, syclLibrary);

                    Sycl.AddToGlobalDeviceLists(device);

                    return true;
                }
                finally
                {
                    syclLibrary.SyclUtilityFunctions.FreeDeviceInfo(deviceInfoPtr);
                }
            }
        }
        
        /// <summary>
        /// Only the fallback device is refused. Any other ID returns true, even when no device was
        /// active under it.
        /// </summary>
        public static bool TryDeactivate(string deviceId)
        {
            if(deviceId != fallbackDeviceId)
            {
                var device = allActivatedDevicesByIdLookup[deviceId].FirstOrDefault();

                if (device != null)
                {
                    device.Dispose();
                }

                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Throws when the ID is not active. The relaxed flag selects the library's
        /// relaxed-estimate export instead of the regular one.
        /// </summary>
        public static long GetAvailableMemory(string deviceId, bool relaxed = false)
        {
            var foundDevice = allActivatedDevicesByIdLookup[deviceId].FirstOrDefault();

            if (foundDevice == null)
            {
                throw new Exception($"Device with id \"{deviceId}\" was not found");
            }

            if (relaxed)
            {
                return foundDevice.syclLibrary!.SyclUtilityFunctions.GetAvailableMemoryRelaxed(foundDevice.syclQueue!.DangerousGetHandle());
            }

            return foundDevice.syclLibrary!.SyclUtilityFunctions.GetAvailableMemory(foundDevice.syclQueue!.DangerousGetHandle());
        }

        #region IDisposable

        /// <summary>
        /// The device is unregistered first so no lookup can return a device whose queue is
        /// closing. Then the queue is closed, and finally the library reference is dropped, which
        /// frees the library once the count reaches zero.
        /// </summary>
        public void Dispose()
        {
            Sycl.RemoveFromGlobalDeviceLists(DeviceInfo.Id!);
            Dispose(true);
            GC.SuppressFinalize(this);
            syclLibrary!.ReleaseReference();
        }

        /// <summary>
        /// Runs only once because of the disposed flag. The finalizer path only closes the queue
        /// and leaves the registry and the library count alone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            syclQueue?.Dispose();

            disposed = true;
        }

        ~Device()
        {
            Dispose(false);
        }

        #endregion
        
        #region Sycl Functions

        /// <summary>
        /// Wrapper exposed through SyclFunctions. It runs the native benchmark on the first device
        /// in deviceIds that returns Success or Cancelled.
        /// </summary>
        internal static NativeResult ThermalBenchmarkWithTransfer(
            List<string> deviceIds,
            float[] input,
            float[] output,
            int resolution,
            int blurIterations,
            int benchmarkIterations,
            out double result,
            SYCL.InteropBridge bridge)
        {
            // Reported as the result when no device call writes it. Each device call overwrites
            // this captured local through its out argument, so result holds the value from the
            // last device attempted.
            var currentResult = 9.9999999999999E12;
            var status = RunOnAllActivatedDevices(deviceIds, (devicePtr, lib) =>
                    lib.SyclFunctionsInternal.ThermalBenchmarkWithTransferNative(
                        devicePtr,
                        input,
                        output,
                        resolution,
                        blurIterations,
                        benchmarkIterations,
                        out currentResult,bridge),
                nameof(ThermalBenchmarkWithTransfer));

            result = currentResult;
            
            return status;
        }
        
        #endregion
    }

    /// <summary>
    /// Keeps its library so ReleaseHandle destroys the queue with that same library's function.
    /// CreateQueue returns zero on failure, which IsInvalid reports.
    /// </summary>
    private class SyclQueueHandle : SafeHandle
    {
        private SyclLibrary syclLibrary;

        // ReSharper disable once RedundantBaseConstructorCall
        public SyclQueueHandle(SyclLibrary syclLibrary, string backendId) : base(IntPtr.Zero, true)
        {
            this.syclLibrary = syclLibrary;
            handle = syclLibrary.SyclUtilityFunctions.CreateQueue(backendId, SYCL.InteropBridge.defaultInteropBridge);
        }

        public override bool IsInvalid => handle == IntPtr.Zero;

        protected override bool ReleaseHandle()
        {
            syclLibrary.SyclUtilityFunctions.DestroyQueue(handle);
            return true;
        }
    }

    /// <summary>
    /// SafeHandle for native library.
    /// </summary>
    private class LibraryHandle : SafeHandle
    {
        /// <summary>
        /// A load failure is logged and swallowed, leaving the handle zero; IsInvalid is then true
        /// and SyclLibrary marks itself invalid.
        /// </summary>
        public LibraryHandle(string libraryPath) : base(IntPtr.Zero, true)
        {
            try
            {
                Log.Verbose($"Trying to load '{libraryPath}' into process memory space.");

                //Attempt to fetch handle for the provided name
                handle = NativeLibrary.Load(libraryPath);

                Log.Verbose("Library loaded");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to load the native library: {libraryPath}", libraryPath);
            }
        }

        public override bool IsInvalid => handle == IntPtr.Zero;

        protected override bool ReleaseHandle()
        {
            NativeLibrary.Free(handle);
            return true;
        }
    }

    /// <summary>
    /// Carries the device that a native call is about to run on or has just finished on.
    /// </summary>
    public class SyclComputingEventArgs : EventArgs
    {
        public DeviceInfo DeviceInfo { get; }

        public SyclComputingEventArgs(DeviceInfo deviceInfo)
        {
            DeviceInfo = deviceInfo;
        }
    }
}
