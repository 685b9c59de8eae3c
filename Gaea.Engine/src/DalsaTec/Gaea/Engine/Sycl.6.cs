/*
 * Keeps the process-wide registry of activated devices and answers queries about it. Initialize
 * activates the cpu fallback device once and records its id. AddDevice and RemoveDevice keep the
 * _devices list and rebuild both lookups after every change. Run, GetFirstActiveDevice,
 * GetDeviceIdsByTypes and the fallback properties read those lookups. GetAvailableDevices works
 * separately: it opens each library in LibraryDictionary and asks it for every device it can see,
 * activated or not. Run raises the events around each kernel attempt.
 */
using System.Runtime.InteropServices;
using DalsaTec.Gaea.Engine;
using Serilog;

namespace DalsaTec.Gaea.Engine;

public static partial class Sycl
{
    /// <summary>
    /// Each key becomes the library id in an enumerated device's DeviceInfo and the first part of
    /// its composite id; each value is the library path opened by GetAvailableDevices.
    /// </summary>
    private static readonly Dictionary<string, string> LibraryDictionary = new()
    {
        { "AdaptiveCpp", "_gaea/gaea.node.001.dll" },
    };

	private static bool _initialized;
	private static bool _initializing;
    
	private const string AotInteropLibrary = "AdaptiveCpp";
	private const string FallbackDevice = "cpu";
    /// <summary>
    /// Set by Initialize; until then it is null and HasFallbackDevice is false.
    /// </summary>
    private static string? FallbackDeviceId { get; set; }

	public static bool HasFallbackDevice => FallbackDeviceId is not null;

    private static readonly string[] Libraries = 
    { 
		"_gaea/gaea.node.001.dll",
        "AdaptiveCpp", 
	};

	public static bool IsUsingAotFallback = false;

	/// <summary>
	/// A re-entrant call throws, and a repeated call after success does nothing. _initializing is
	/// reset in finally while _initialized is set only on success, so a call that throws can be
	/// retried.
	/// </summary>
	public static void Initialize()
	{
        // If we're already initialized, just return.
        if (_initialized)
            return;

        // If we're currently in the process of initializing, don't allow re-entrant Initialize() call.
        if (_initializing)
            throw new InvalidOperationException("Re-entrancy, this should not be happening.");

        _initializing = true;
		try
		{
            // The fallback id is read from _devices[0], so this depends on the fallback being at
            // index 0 of the device list when activation succeeds.
            var activeDeviceId = Device.TryActivate(FallbackDevice) ? _devices[0].DeviceInfo.Id : throw new ExternalException("Failed to initialize fallback exception.");

            FallbackDeviceId = activeDeviceId;

			_initialized = true;

			if (IsUsingAotFallback)
				Log.Warning("Gaea hybrid CPU-library couldn't be loaded, using fallback. You will not be able to render with latest architectures and compilers.");
		}
		finally
		{
			_initializing = false;
		}        
    }
    
    private static List<Device> _devices = new();
    /// <summary>
    /// Snapshots of _devices that stay null until the first device is added. Readers index them
    /// directly, so at least one AddDevice must have run first.
    /// </summary>
    private static ILookup<string, Device>? _devicesById;
    private static ILookup<DeviceType, Device>? _devicesByType;

    private static void AddDevice(Device d)
    {
        _devices.Add(d);
        
        RefreshDevices();
    }

    private static bool RemoveDevice(string id)
    {
        // Only the first device registered under this id is removed.
        var b = _devicesById![id].FirstOrDefault();

        if (b != null)
        {
            _devices.Remove(b);

            RefreshDevices();

            return true;
        }

        return false;
    }

    private static void RefreshDevices()
    {
        // ToLookup copies into a new immutable structure, which is why both lookups are rebuilt
        // after every change. Duplicate ids are kept, and the readers' FirstOrDefault picks the
        // earliest added.
        _devicesById = _devices.ToLookup(d => d.DeviceInfo.Id, d=> d);
        _devicesByType = _devices.ToLookup(d => d.DeviceInfo.DeviceType, d => d);
    }

    
    /// <summary>
    /// Lists the devices that have already been activated.
    /// Use <see cref="GetAvailableDevices(bool)"/> for discovery of new devices.
    /// </summary>
    public static List<DeviceInfo> GetActiveDevices()
    {
        // DeviceInfo is a struct, so the list holds copies that are unaffected by later changes to
        // the registry.
        List<DeviceInfo> a = new(_devices.Count);

        foreach (var device in _devices)
        {
            a.Add(device.DeviceInfo);
        }

        return a;
    }
    
    /// <summary>
    /// Types are tried in argument order, and the first active device of the first type that has
    /// one wins. If none match, or no types are given, the fallback device is returned. For
    /// example, (GpuDiscrete, GpuIntegrated) with only an integrated GPU active returns that GPU.
    /// </summary>
    public static DeviceInfo GetFirstActiveDevice(params DeviceType[] deviceTypes)
    {
        Device? device = null;
        foreach (var deviceType in deviceTypes)
        {
            device = _devicesByType![deviceType].FirstOrDefault();
            if (device != null)
                break;
        }

        if (device == null)
            device = _devicesById![FallbackDeviceId].FirstOrDefault();

        return device!.DeviceInfo;
    }

    /// <summary>
    /// Queries the interop libraries for all devices.
    /// Use <see cref="GetActiveDevices"/> to list pre-discovered devices instead, for faster results.
    /// </summary>
    public static List<DeviceInfo> GetAvailableDevices(bool verbose = false)
    {
        return GetAvailableDevices(out _, verbose);
    }

    /// <summary>
    /// Queries the interop libraries for all devices.
    /// Use <see cref="GetActiveDevices"/> to list pre-discovered devices instead, for faster results.
    /// </summary>
    public static List<DeviceInfo> GetAvailableDevices(out string problems, bool verbose = false)
    {
        bool containsFallbackDevice = false;

        problems = string.Empty;

        List<DeviceInfo> a = new(70);                

        foreach (KeyValuePair<string, string> kvp in LibraryDictionary)
        {
            var iwrapper = NativeBridge.Open(kvp.Value);
            if(!iwrapper.LoadFailed)
            {
                // The library allocates the device array and the problems string. Both are freed
                // through the same library's exports once copied, and problemsCStr is zero when
                // there is nothing to report.
                iwrapper.Exports.GetDevices!(out nint devices, out int count, out nint problemsCStr, verbose, InteropBridge.defaultInteropBridge);

                int structSize = Marshal.SizeOf<DeviceInfo>();
                for (int i = 0; i < count; i++)
                {
                    // Entries lie back to back, each Marshal.SizeOf<DeviceInfo>() bytes long, so
                    // entry i starts i times that size past devices. With a 40-byte struct, entry
                    // 2 would start at offset 80.
                    var device = Marshal.PtrToStructure<DeviceInfo>(nint.Add(devices, i * structSize))!;

                    string libId = kvp.Key;
                    string id = $"{libId}-{device.DeviceType}-{device.BackendName}-{device.VendorName}-{device.DeviceName}-{device.Id}";
                    // The id is built the same way as in TryAddDevice, so the device currently
                    // used as fallback is recognised and flagged.
                    var isFallbackDevice = id == FallbackDeviceId;
                    containsFallbackDevice |= isFallbackDevice;
                    var requiresDriverUpdate = device.RequiresDriverUpdate;

                    var deviceInfo = new DeviceInfo(libId, device.DeviceType, device.BackendName, device.VendorName, device.DeviceName, id, isFallbackDevice, requiresDriverUpdate);
                    a.Add(deviceInfo);
                }

                if (problemsCStr != IntPtr.Zero)
                {
                    string problem = Marshal.PtrToStringAnsi(problemsCStr)!;
                    iwrapper.Exports.FreeString!(problemsCStr);
                    // Messages from several libraries are joined with a newline only when both
                    // sides are non-empty. For example, A followed by B becomes A, newline, B,
                    // while A followed by an empty message stays A.
                    if (problems.Length > 0 && problem.Length > 0)
                        problems += "\n";
                    problems += problem;
                }

                NativeBridge.Open(kvp.Value).Exports.FreeDevices!(devices);
            }
        }

        // When no library reports the active fallback device, its registered DeviceInfo is
        // appended anyway, so the result contains it in every case, and a note is added to
        // problems.
        if (!containsFallbackDevice)
        {
            if (problems.Length > 0)
                problems += "\n";

            var device = _devicesById![FallbackDeviceId!].FirstOrDefault()!;
            a.Add(device.DeviceInfo);

            problems += device.DeviceInfo.DeviceName + " has been forced to be the active and result device, because it was persisted saved and can't be found.";
        }

        return a;
    }

    public static SyclFunctions Functions => Device.SyclFunctions;

    /// <summary>
    /// Ids come out grouped by type in argument order, which is the order Run then tries them in.
    /// Devices flagged RequiresDriverUpdate are left out.
    /// </summary>
    public static List<string> GetDeviceIdsByTypes(params DeviceType[] deviceTypes)
    {
        List<string> b = new(53);

        foreach (var type in deviceTypes)
        {
            foreach (var device in _devicesByType![type])
            {
                if (!device.DeviceInfo.RequiresDriverUpdate)
                {
                    if (device != null)
                        b.Add(device.DeviceInfo.Id);
                }
            }
        }

        b.TrimExcess();
        return b;
    }

    /// <summary>
    /// Info about the CPU device used for recovery.
    /// </summary>
    public static DeviceInfo FallbackDeviceInfo => _devicesById![FallbackDeviceId!].FirstOrDefault()!.DeviceInfo;





    #region EVENTS
    /// <summary>
    /// Occurs immediately before the GPU begins heavy computation.
    /// </summary>
    public static event EventHandler<SyclComputingEventArgs>? ComputingStarted;

    /// <summary>
    /// Raised synchronously on the thread running the kernel, with a null sender. A handler that
    /// throws ends Run before the native call is made.
    /// </summary>
    private static void OnComputingStarted(DeviceInfo deviceInfo)
    {
        ComputingStarted?.Invoke(null!, new SyclComputingEventArgs(deviceInfo));
    }


    /// <summary>
    /// Occurs immediately after the GPU computation has been completed and the data is ready to be read.
    /// </summary>
    public static event EventHandler<SyclComputingEventArgs>? ComputingFinished;

    private static void OnComputingFinished(DeviceInfo deviceInfo)
    {
        ComputingFinished?.Invoke(null!, new SyclComputingEventArgs(deviceInfo));
    }

    #endregion EVENTS

    /// <summary>
    /// Every field starts null; Device fills all of them in its static instance, which is the
    /// object Functions returns.
    /// </summary>
    public class SyclFunctions
    {
        public Sycl.MedianFilterDelegate? MedianFilter = null;
        public Sycl.ShadeDelegate? Shade = null;
        public Sycl.ShadeXDelegate? ShadeX = null;
        public Sycl.SunLightIntegralDelegate? SunLightIntegral = null;
        public Sycl.ThermalSimulationDelegate? ThermalSimulation = null;
        public Sycl.ColorTransportSimulationDelegate? ColorTransportSimulation = null;
        public Sycl.FlowSimulationDelegate? FlowSimulation = null;
        public Sycl.ParallelErosionSimulationDelegate? ParallelErosionSimulation = null;
        public Sycl.MeshRasterizer_RenderPointCloudDelegate? MeshRasterizer_RenderPointCloud = null;
        public Sycl.MeshRasterizer_RenderMeshDelegate? MeshRasterizer_RenderMesh = null;
        public Sycl.MeshRasterizer_RenderMeshWithTriplanarDisplacementDelegate? MeshRasterizer_RenderMeshWithTriplanarDisplacement = null;
        public Sycl.MeshRasterizer_ComputeTangentSpaceNormalsDelegate? MeshRasterizer_ComputeTangentSpaceNormals = null;
        public Sycl.Cellular3D_RenderDelegate? Cellular3D_Render = null;
        public Sycl.ThermalShaper_ProcessDelegate? ThermalShaper_Process = null;
        public Sycl.SplineTools_RenderRoadDelegate? SplineTools_RenderRoad = null;
        public Sycl.SplineTools_Rivers_RenderDelegate? SplineTools_Rivers_Render = null;
        public Sycl.DuneSimulationDelegate? DuneSimulation = null;
        public Sycl.Texture3D_GenerateDelegate? Texture3D_Generate = null;
        public Sycl.SpectralEmbeddingDelegate? SpectralEmbedding = null;
        public Sycl.ThermalSimulation3Delegate? ThermalSimulation3 = null;
    }



    /// <summary>
    /// Signatures of the device-management exports bound in InteropExports. The pointers returned
    /// by GetDevices, GetDeviceInfo and the problems string must be freed with FreeDevices,
    /// FreeDeviceInfo and FreeString of the same library.
    /// </summary>
    public delegate nint CreateSyclQueueDelegate(string deviceId, InteropBridge interopBridge);
    public delegate void DestroySyclQueueDelegate(nint syclQueue);

    public delegate void GetDevicesDelegate(out nint devicesArray, out int count, out nint problemsCStr, bool verbose, InteropBridge interopBridge);
    public delegate void FreeDevicesDelegate(nint devicesArray);
    public delegate nint GetDeviceInfoDelegate(nint syclQueue);
    public delegate void FreeDeviceInfoDelegate(nint deviceInfo);
    public delegate void FreeStringDelegate(nint cStr);
    public delegate long GetAvailableDeviceMemoryDelegate(nint syclQueue);
    public delegate long GetAvailableDeviceMemoryRelaxedDelegate(nint syclQueue);


    /// <summary>
    /// Marshalled straight from native memory, so the field declaration order, the LPStr strings
    /// and the one-byte bools together form the layout the native library must match. Structs
    /// default to sequential layout, which is what makes declaration order the layout, so
    /// reordering or adding fields breaks PtrToStructure.
    /// </summary>
    public struct DeviceInfo
    {
        public readonly DeviceType DeviceType => _deviceType;
        public string LibraryId => _libraryId;
        public string BackendName => _backendName;
        public string VendorName => _vendorName;
        public string DeviceName => _deviceName;
        public string Id => _id;
    
        [MarshalAs(UnmanagedType.LPStr)]
        public string _libraryId; // Injected later.
        
        private readonly DeviceType _deviceType;

        [MarshalAs(UnmanagedType.LPStr)]
        private string _backendName;
        
        [MarshalAs(UnmanagedType.LPStr)]
        private string _vendorName;
        
        [MarshalAs(UnmanagedType.LPStr)]
        private string _deviceName;

        [MarshalAs(UnmanagedType.LPStr)]
        private string _id;

        [MarshalAs(UnmanagedType.I1)]
        private bool _isFallbackDevice;

        [MarshalAs(UnmanagedType.I1)]
        private bool _requiresDriverUpdate;
        
        public bool IsFallbackDevice => _isFallbackDevice;
        public bool RequiresDriverUpdate => _requiresDriverUpdate;

        /// <summary>
        /// Used after marshalling to build a registry copy in which the supplied library id and
        /// composite id replace the native values.
        /// </summary>
        public DeviceInfo(string libraryId, DeviceType deviceType, string backendName, string vendorName, string deviceName, string id, bool isFallbackDevice, bool requiresDriverUpdate = false)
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
    /// Read as an integer from native memory, so member order fixes the values, Unknown 0 through
    /// Accelerator 5, that the library must use. The names also appear in composite ids.
    /// </summary>
    public enum DeviceType
    {
        Unknown,
        Cpu,
        CpuAccelerated,
        GpuIntegrated,
        GpuDiscrete,
        Accelerator
    }

    public class SyclComputingEventArgs : EventArgs
    {
        private readonly DeviceInfo _deviceInfo;
        public DeviceInfo DeviceInfo => _deviceInfo;

        public SyclComputingEventArgs(DeviceInfo deviceInfo)
        {
            _deviceInfo = deviceInfo;
        }
    }
}
