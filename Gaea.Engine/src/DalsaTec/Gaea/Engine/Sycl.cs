/*
 * Keeps a registry of compute devices opened through native parallel-computing libraries and sends
 * each terrain kernel call to the first usable device in a caller-supplied id list. LoadedLibrary
 * loads each native library once per path and resolves its kernel and device-management exports
 * into delegates. Each Device owns a native queue and holds a reference on its library. Initialize
 * must run first: most lookups dereference indexes that exist only after a device is registered.
 * Every SyclFunctions wrapper funnels into invokeDevice, which raises the computing events, reads
 * the native result, tries the next id on failure and re-creates CPU devices after serious errors.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.InteropServices;
using DalsaTec.Gaea.Engine.SyclFunctions;
using Serilog;

namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Provides functionality for managing and utilizing SYCL devices and functions.
/// </summary>
public static partial class Sycl {
  /// <summary>
  /// Maps a library id to the path of its native library file. Each key becomes the LibraryId and
  /// the first part of every composite id built in GetAvailableDevices. Each value is the path
  /// handed to LoadedLibrary.Acquire. Enumeration visits the entries in the dictionary's
  /// enumeration order, and devices and problem texts are appended in that same order.
  /// </summary>
  private static readonly Dictionary<string, string> _libraries = new() {
    { StringTable.Lookup(31812), StringTable.Lookup(31858) }
  };

  /// <summary>
  /// Set only after the fallback device has been activated, and from then on Initialize returns at
  /// once. It stays false when activation throws, so a later call can try again.
  /// </summary>
  private static bool _initialized;
  /// <summary>
  /// True only while Initialize is running. A nested call made during activation sees it and throws
  /// instead of starting a second activation. The finally block in Initialize clears it on both
  /// success and failure.
  /// </summary>
  private static bool _initializing;
  private const string AdaptiveCppLibraryId = "AdaptiveCpp";
  private const string CpuBackend = "cpu";
  /// <summary>
  /// Holds the composite id of the device chosen by Initialize, and stays null until Initialize
  /// succeeds. GetFirstActiveDevice returns this device when no requested type is active.
  /// TryDeactivate refuses to remove it. GetAvailableDevices and FallbackDeviceInfo look it up.
  /// </summary>
  private static string? _fallbackId;

  private static readonly string[] _libraryFiles = {
    StringTable.Lookup(31858),
    StringTable.Lookup(32158)
  };

  /// <summary>
  /// Indicates whether the ahead-of-time compiled fallback is in use.
  /// </summary>
  public static bool IsUsingAotFallback = false;

  /// <summary>
  /// Active devices in registration order. This list is the single source from which both lookups
  /// are rebuilt, and Initialize records its first entry as the fallback.
  /// </summary>
  private static List<Device> _activeDevices = new();
  /// <summary>
  /// Index from composite device id to device, rebuilt on every registration change. It is null
  /// until the first registration, so every member that dereferences it needs a device to have been
  /// registered, normally by Initialize. A missing key yields an empty sequence, which is why
  /// callers use FirstOrDefault and test the result for null.
  /// </summary>
  private static ILookup<string, Device>? _devicesById;
  /// <summary>
  /// Index from device type to devices in registration order, rebuilt together with the id index.
  /// GetFirstActiveDevice and GetDeviceIdsByTypes read it, and it has the same rule as the id
  /// index: it is null before the first registration.
  /// </summary>
  private static ILookup<DeviceType, Device>? _devicesByType;

  /// <summary>
  /// Wraps the fallback id field. HasFallbackDevice and every fallback lookup go through this
  /// property, so a non-null value is what counts as having a fallback.
  /// </summary>
  private static string? FallbackId { get { return _fallbackId; } set { _fallbackId = value; } }

  /// <summary>
  /// Gets a value indicating whether a fallback device has been activated.
  /// </summary>
  public static bool HasFallbackDevice { get { return FallbackId != null; } }

  /// <summary>
  /// Activates the fallback device. Subsequent calls do nothing once initialization has succeeded.
  /// </summary>
  public static void Initialize() {
    // Once a successful activation has happened, later calls do nothing, so callers may invoke
    // Initialize more than once.
    if (_initialized) return;

    // Guards against re-entry: if code run by the activation below calls Initialize again, the
    // call fails here rather than starting a second activation.
    if (_initializing) throw new InvalidOperationException(StringTable.Lookup(26212));

    _initializing = true;
    try {
      // After a successful activation, the first entry of the active list is taken as the
      // fallback, so whichever device was registered first becomes the fallback. A failed
      // activation throws an ExternalException and leaves the class uninitialized.
      if (Device.TryActivate(StringTable.Lookup(27077)))
        FallbackId = _activeDevices[0].DeviceInfo.Id;
      else
        throw new ExternalException(StringTable.Lookup(27129));

      // Marked initialized only after the fallback id is set, so a throw above leaves the class
      // uninitialized and a later call can try again.
      _initialized = true;

      // IsUsingAotFallback is read after activation, so a value set during activation is reported
      // here as a warning.
      if (IsUsingAotFallback) Log.Warning(StringTable.Lookup(26939));
    } finally {
      // Runs on both success and failure, so a failed attempt never leaves the re-entry guard set
      // and a later Initialize is not wrongly rejected.
      _initializing = false;
    }
  }

  /// <summary>
  /// Appends the device and rebuilds both lookups. TryRegister calls this once the device's queue
  /// and its information are ready.
  /// </summary>
  private static void RegisterDevice(Device device) {
    _activeDevices.Add(device);
    // The lookups are immutable snapshots, so they are rebuilt after every change to the list.
    // Without this, id and type queries would not see the new device.
    RebuildLookups();
  }

  /// <summary>
  /// Removes the first device registered under the id and returns true, or returns false when none
  /// is active. Device.Dispose calls this before destroying the queue, so the device stops being
  /// selectable before its handle goes away.
  /// </summary>
  private static bool UnregisterDevice(string id) {
    var device = _devicesById![id].FirstOrDefault();
    if (device != null) {
      // Removal is by reference, so only this instance leaves the list and the lookups are rebuilt
      // from what remains.
      _activeDevices.Remove(device);
      RebuildLookups();
      return true;
    }

    return false;
  }

  /// <summary>
  /// Both indexes are rebuilt from scratch in list order. Within any key the earliest registered
  /// device comes first, and that is the one FirstOrDefault picks everywhere in this class.
  /// </summary>
  private static void RebuildLookups() {
    _devicesById = _activeDevices.ToLookup(device => device.DeviceInfo.Id!, device => device);
    _devicesByType = _activeDevices.ToLookup(device => device.DeviceInfo.DeviceType, device => device);
  }

  /// <summary>
  /// Returns the information of all currently active devices.
  /// </summary>
  public static List<DeviceInfo> GetActiveDevices() {
    // Copies each DeviceInfo struct into a new list sized to the active count. Callers get a
    // snapshot they can keep or change without affecting the registry.
    var result = new List<DeviceInfo>(_activeDevices.Count);
    foreach (var device in _activeDevices) result.Add(device.DeviceInfo);

    return result;
  }

  /// <summary>
  /// Returns the first active device matching one of the given types, in order, or the fallback device.
  /// </summary>
  public static DeviceInfo GetFirstActiveDevice(params DeviceType[] deviceTypes) {
    // Tries the requested types in the order given and stops at the first type that has any active
    // device; within a type the earliest registered device wins. Example: for GpuDiscrete,
    // GpuIntegrated with only an integrated GPU active, the first pass finds nothing and the
    // second returns that GPU.
    Device? device = null;
    foreach (var deviceType in deviceTypes) {
      device = _devicesByType![deviceType].FirstOrDefault();
      if (device != null) break;
    }

    // When no requested type matched, including when no types were passed, the fallback device is
    // returned. This needs Initialize to have set the fallback id and the fallback still to be
    // registered.
    if (device == null) device = _devicesById![FallbackId!].FirstOrDefault();

    return device!.DeviceInfo;
  }

  /// <summary>
  /// Enumerates the devices offered by the native libraries.
  /// </summary>
  public static List<DeviceInfo> GetAvailableDevices(bool verbose = false) {
    // Same enumeration, with the collected problem text thrown away.
    return GetAvailableDevices(out _, verbose);
  }

  /// <summary>
  /// Enumerates the devices offered by the native libraries and collects the problems they report.
  /// </summary>
  public static List<DeviceInfo> GetAvailableDevices(out string problems, bool verbose = false) {
    // Tracks whether any enumerated device carries the fallback's composite id. If none does, the
    // registered fallback is appended at the end.
    var fallbackFound = false;
    problems = string.Empty;
    var devices = new List<DeviceInfo>();

    // Each configured library is loaded, or taken from the cache, and asked for its devices. A
    // library that fails to load is skipped without adding anything to the problem text.
    foreach (var library in _libraries) {
      var sycl = LoadedLibrary.Acquire(library.Value);
      if (sycl.LoadFailed) continue;

      // The native call returns a pointer to an array of count device records and an optional
      // problem string. Both stay owned by the native library and are released below with
      // FreeDevices and FreeString, after their contents have been copied.
      sycl.NativeApi.GetDevices!(out var devicesArray,
        out var count,
        out var problemsCStr,
        verbose,
        InteropBridge.defaultInteropBridge);

      // Records lie back to back, so the stride is the marshaled size of DeviceInfo. Record i
      // starts at the base pointer plus i times that stride; for example, record 2 starts two
      // strides past the base. PtrToStructure copies the native strings into managed ones.
      var size = Marshal.SizeOf<DeviceInfo>();
      for (var i = 0; i < count; i++) {
        var info = Marshal.PtrToStructure<DeviceInfo>(IntPtr.Add(devicesArray, i * size));
        // Builds a composite id from the library key and the native fields, joined by a table
        // separator in the order library, type, backend, vendor, name, native id. The enum type is
        // interpolated by its name, such as GpuDiscrete, not by its number.
        var libraryId = library.Key;
        var separator = StringTable.Lookup(30463);
        var id =
          $"{libraryId}{separator}{info.DeviceType}{separator}{info.BackendName}{separator}{info.VendorName}{separator}{info.DeviceName}{separator}{info.Id}";
        // A device is flagged as the fallback only when its composite id equals the stored
        // fallback id exactly, character for character.
        var isFallbackDevice = id == FallbackId;
        fallbackFound |= isFallbackDevice;

        // A new DeviceInfo is built so the returned record carries the library key and the
        // composite id instead of the native values. The driver-update flag is passed through from
        // the native record.
        devices.Add(new DeviceInfo(libraryId,
          info.DeviceType,
          info.BackendName,
          info.VendorName,
          info.DeviceName,
          id,
          isFallbackDevice,
          info.RequiresDriverUpdate));
      }

      // A null pointer means this library reported no problems. Otherwise the text is copied
      // before the native string is freed. A table separator is added only when both the text
      // collected so far and the new text are non-empty. Example: texts A, then empty, then B give
      // A, separator, B.
      if (problemsCStr != IntPtr.Zero) {
        var text = Marshal.PtrToStringAnsi(problemsCStr)!;
        sycl.NativeApi.FreeString!(problemsCStr);
        if (problems.Length > 0 && text.Length > 0) problems += StringTable.Lookup(31259);

        problems += text;
      }

      // Acquire returns the cached instance loaded above, because a library that loaded
      // successfully is kept in the cache. The array is freed only after every record has been
      // copied out of it.
      LoadedLibrary.Acquire(library.Value).NativeApi.FreeDevices!(devicesArray);
    }

    // When no enumerated device matched the fallback, its registered information is appended so
    // the returned list always contains the fallback. A table message naming the device is added
    // to the problems. This lookup needs Initialize to have succeeded.
    if (!fallbackFound) {
      if (problems.Length > 0) problems += StringTable.Lookup(31259);

      var fallback = _devicesById![FallbackId!].FirstOrDefault()!.DeviceInfo;
      devices.Add(fallback);
      problems = problems + fallback.DeviceName + StringTable.Lookup(31246);
    }

    return devices;
  }

  /// <summary>
  /// Gets the SYCL functions that dispatch work to the active devices.
  /// </summary>
  public static SyclFunctions Functions { get { return Device.SyclFunctions; } }

  /// <summary>
  /// Returns the ids of the active devices of the given types that do not require a driver update.
  /// </summary>
  public static List<string> GetDeviceIdsByTypes(params DeviceType[] deviceTypes) {
    // Collects ids type by type in the order the types were given, and within a type in
    // registration order; a type passed twice contributes its devices twice. Devices whose
    // information requires a driver update are left out. Devices built by TryRegister carry the
    // flag copied from the native device record.
    var ids = new List<string>();
    foreach (var deviceType in deviceTypes) {
      foreach (var device in _devicesByType![deviceType]) {
        if (!device.DeviceInfo.RequiresDriverUpdate && device != null) ids.Add(device.DeviceInfo.Id!);
      }
    }

    // Shrinks the list's capacity to its final count before returning it.
    ids.TrimExcess();
    return ids;
  }

  /// <summary>
  /// Gets the information of the fallback device.
  /// </summary>
  public static DeviceInfo FallbackDeviceInfo { get { return _devicesById![FallbackId!].FirstOrDefault()!.DeviceInfo; } }

  /// <summary>
  /// Raised before a device starts computing.
  /// </summary>
  public static event EventHandler<SyclComputingEventArgs>? ComputingStarted;

  /// <summary>
  /// Raised after a device finished computing.
  /// </summary>
  public static event EventHandler<SyclComputingEventArgs>? ComputingFinished;

  /// <summary>
  /// Raised with a null sender because the class is static. Handlers run synchronously on the
  /// computing thread before the native call starts.
  /// </summary>
  private static void NotifyComputingStarted(DeviceInfo deviceInfo) {
    ComputingStarted?.Invoke(null, new SyclComputingEventArgs(deviceInfo));
  }

  /// <summary>
  /// Raised right after the native call returns, whatever its result. Handlers run synchronously,
  /// so a slow handler delays the next device attempt.
  /// </summary>
  private static void NotifyComputingFinished(DeviceInfo deviceInfo) {
    ComputingFinished?.Invoke(null, new SyclComputingEventArgs(deviceInfo));
  }

  /// <summary>
  /// Represents a collection of SYCL function pointers.
  /// </summary>
  public class SyclFunctions {
    /// <summary>
    /// Represents a delegate for applying a median filter to an array of floating-point
    /// data.
    /// </summary>
    /// <param name="deviceIds">
    /// A list of device IDs on which the median filter should be applied. Each device ID represents a device
    /// capable of performing the operation.
    /// </param>
    /// <param name="data">
    /// A floating-point array representing the data to which the median filter should be
    /// applied.
    /// This array is modified in place by the operation.
    /// </param>
    /// <param name="parameters">The parameters (<see cref="MedianFilter.Parameters" />) required to configure the median filter.</param>
    /// <param name="interopBridge">
    /// An instance of <see cref="InteropBridge" /> which handles communication between the SYCL code
    /// and managed environment, particularly for log reporting.
    /// </param>
    /// <returns>
    /// A <see cref="NativeResult" /> indicating the outcome of the operation. Possible results include
    /// success, error, or cancellation.
    /// </returns>
    public MedianFilterDelegate? MedianFilter;

    /// <summary>
    /// Represents a delegate (<see cref="ShadeDelegate" />) for applying shading calculations to various input maps or
    /// data,
    /// utilizing high-performance computational techniques such as SYCL and native memory allocations.
    /// </summary>
    /// <remarks>
    /// The delegate encapsulates the ability to compute shading effects by interacting with multiple input and
    /// output map arrays.
    /// The method ensures compatibility with native memory (<see cref="InteropBridge" />) while incorporating
    /// cancellation and logging facilities.
    /// This supports operations like managing diffuse, specular, shadowing, and texture data transformations.
    /// </remarks>
    /// <param name="deviceIds">List of device identifiers to be used for native computation, corresponding to hardware devices available.</param>
    /// <param name="heightmap">A terrain or surface height map represented as a single-dimensional array of floating-point weights.</param>
    /// <param name="diffuse">A single-dimensional array representing the diffuse map, used for surface reflection properties.</param>
    /// <param name="shadowmap">A single-dimensional array representing the shadow map, containing shadowing effects information.</param>
    /// <param name="aomap">A single-dimensional array representing the ambient occlusion map, used to calculate occlusion effects.</param>
    /// <param name="light_r">Light intensity in the red channel, provided as a single-dimensional array.</param>
    /// <param name="light_g">Light intensity in the green channel, provided as a single-dimensional array.</param>
    /// <param name="light_b">Light intensity in the blue channel, provided as a single-dimensional array.</param>
    /// <param name="texture_r">Optional texture data for the red channel of the output.</param>
    /// <param name="texture_g">Optional texture data for the green channel of the output.</param>
    /// <param name="texture_b">Optional texture data for the blue channel of the output.</param>
    /// <param name="parameters">Configuration parameters for the shading operation (e.g., shading model and options).</param>
    /// <param name="interopBridge">Interoperability bridge for logging and progress tracking at runtime.</param>
    /// <returns>
    /// A <see cref="NativeResult" /> indicating the outcome of the shading operation: success, cancellation, or specific errors.
    /// </returns>
    public ShadeDelegate? Shade;

    /// <summary>
    /// Delegate for performing shading operations utilizing parameters and devices specified
    /// through the SYCL (Single source heterogeneous programming for OpenCL) framework and interop bridge.
    /// </summary>
    /// <remarks>
    /// This method orchestrates shading computations on specified hardware devices, combining inputs
    /// such as heightmaps, diffuse/specular maps, ambient occlusion maps, shadow maps, and light parameters.
    /// It supports cancellation and logging functionality to ensure robust execution and debugging.
    /// </remarks>
    /// <param name="deviceIds">
    /// List of device IDs indicating which devices are used for the computation. Must not be null.
    /// </param>
    /// <param name="heightmap">
    /// The heightmap data used as input for shading calculations.
    /// </param>
    /// <param name="diffuse">
    /// One-dimensional array representing the diffuse map data to use in shading calculations.
    /// </param>
    /// <param name="shadowmap">
    /// One-dimensional array representing the shadow map data to use in shading calculations.
    /// </param>
    /// <param name="aomap">
    /// One-dimensional array representing the ambient occlusion map data to use in shading calculations.
    /// </param>
    /// <param name="light_r">
    /// One-dimensional array containing the red component of the light color used in the shading model.
    /// </param>
    /// <param name="light_g">
    /// One-dimensional array containing the green component of the light color used in the shading model.
    /// </param>
    /// <param name="light_b">
    /// One-dimensional array containing the blue component of the light color used in the shading model.
    /// </param>
    /// <param name="texture_r">
    /// The optional red texture map data.
    /// </param>
    /// <param name="texture_g">
    /// The optional green texture map data.
    /// </param>
    /// <param name="texture_b">
    /// The optional blue texture map data.
    /// </param>
    /// <param name="parameters">
    /// Structure containing parameters defining the behavior and quality settings for the shading computation.
    /// </param>
    /// <param name="interopBridge">
    /// Interop bridge instance used for communication between the native code and the managed environment.
    /// Necessary for logging and managing interoperability during execution.
    /// </param>
    /// <returns>
    /// A <see cref="NativeResult" /> value indicating the success, failure, or cancellation of the operation.
    /// </returns>
    public ShadeXDelegate? ShadeX;

    /// Represents a step-based calculation of sun light integral using defined parameters and inputs.
    /// This delegate encapsulates the logic to compute the light integral across a terrain or region
    /// based on specific device capabilities and terrain characteristics.
    /// <param name="deviceIds">
    /// A list of identifiers for the devices available for computation.
    /// These typically are logical or hardware identifiers used to bind the computation to specific devices.
    /// </param>
    /// <param name="heightmap">
    /// An array representing the terrain height values for the computation.
    /// Each element corresponds to the vertical height of a terrain point at a specific position.
    /// </param>
    /// <param name="sunLightIntegral">
    /// An array to store the computed sun light integral values corresponding to each terrain position.
    /// </param>
    /// <param name="parameters">
    /// Defines the configuration parameters for the sun light calculation, including azimuth, cross height, quality,
    /// and image size.
    /// </param>
    /// <param name="interopBridge">
    /// The instance of <see cref="InteropBridge" /> that handles interoperability between
    /// the native computation layer and the managed environment.
    /// Provides cancellation support and logging mechanisms.
    /// </param>
    /// <returns>
    /// A <see cref="NativeResult" /> which specifies the outcome of the calculation operation,such as success, cancellation,
    /// or an error indicator.
    /// </returns>
    public SunLightIntegralDelegate? SunLightIntegral;

    /// <summary>
    /// Represents a thermal simulation function pointer.
    /// This delegate function perform thermal-based weathering and material transport simulation on a
    /// heightmap. The simulation calculates volumetric material deposition, wear, and total area given
    /// thermal wear, talus angle, and optional hardness maps. It supports cancellation and reports its
    /// results via the provided interop bridge.
    /// </summary>
    public ThermalSimulationDelegate? ThermalSimulation;

    /// <summary>
    /// Delegate used to perform color transport simulation on a heightmap, which propagates color information
    /// (using precipitation-based flow) through a discretized surface.
    /// </summary>
    /// <remarks>
    /// The color transport simulation calculates how color flows across a heightmap, taking into account terrain heights and
    /// precipitation patterns. The output includes transported color data, total area processed, and the mass of transported material.
    /// This is useful in simulating natural phenomena like erosion of colored sediment layers.
    /// </remarks>
    public ColorTransportSimulationDelegate? ColorTransportSimulation;

    /// Represents a method to perform flow simulation using a specified heightmap and precipitation data.
    /// This delegating allows for configurable flow processes across multiple devices and computing their flowmap from the input data.
    public FlowSimulationDelegate? FlowSimulation;

    /// <summary>
    /// Represents a method used for simulating hydraulic erosion processes in parallel using a specified set of parameters.
    /// This simulation computes erosion effects on a heightmap by calculating deposition or wear based on given constraints,
    /// and outputs various maps including deposition, wear, and flow information.
    /// </summary>
    /// <param name="deviceIds">
    ///   A list of device IDs specifying which devices are used to run the simulation.
    /// </param>
    /// <param name="heightmap">
    ///   The input height map representing the terrain's elevation data.
    /// </param>
    /// <param name="precipitationMask">
    ///   A mask that defines regions affected by precipitation for the erosion simulation.
    /// </param>
    /// <param name="flowmap">
    ///   An output map describing the flow of eroded material.
    /// </param>
    /// <param name="depositionmap">
    ///   An output map representing the deposited material from the erosion processes.
    /// </param>
    /// <param name="deposition2map">
    ///   An additional output map for secondary deposition layers computed during the simulation.
    /// </param>
    /// <param name="wearmap">
    ///   An output map indicating how much material has been worn away due to erosion.
    /// </param>
    /// <param name="parameters">
    ///   Configuration parameters specifying terrain properties, resolution constraints, and erosion settings.
    /// </param>
    /// <param name="bridge">
    ///   A bridging utility for interop operations, including logging and cancellation support.
    /// </param>
    /// <returns>
    ///   A <see cref="NativeResult" /> indicating whether the simulation completed successfully,
    ///   was canceled, or encountered an error.
    /// </returns>
    public ParallelErosionSimulationDelegate? ParallelErosionSimulation;

    /// <summary>
    /// Represents a pointer to a function that performs rendering of a 3D point cloud
    /// onto a map using hardware-accelerated computations.
    /// </summary>
    /// <remarks>
    /// This delegate is designed to take advantage of native interop functionality for high-performance rendering of
    /// a 3D point cloud. Various data sources, such as point positions, height definitions, and texture information,
    /// are required as parameters. It integrates with hardware devices to execute computations and provides
    /// detailed feedback through an <see cref="InteropBridge" />.
    /// </remarks>
    public MeshRasterizer_RenderPointCloudDelegate? MeshRasterizer_RenderPointCloud;

    /// <summary>
    /// Represents a method to render a 3D mesh onto a specified map using a high-performance rasterization process.
    /// </summary>
    /// <param name="deviceIds">
    /// A list of device identifiers indicating which hardware devices are to handle the computation.
    /// These identifiers are used to specify GPUs or other supported execution contexts.
    /// </param>
    /// <param name="mesh">
    /// A pointer to a native mesh structure that defines the 3D shape and topology to be rendered.
    /// The mesh is typically constructed using interop features or native mesh utilities.
    /// </param>
    /// <param name="heightmap">
    /// An input array representing the height responses reflecting the physical elevation of the terrain.
    /// </param>
    /// <param name="hashmap">
    /// An input array of floats representing hash data for the map, likely utilized for caching or computational optimizations.
    /// </param>
    /// <param name="parameters">
    /// Parameters containing rendering configuration options that dictate resolution, filtering, computation bounds, etc.
    /// </param>
    /// <param name="bridge">
    /// An interop bridge instance that facilitates data exchange and logging between native code and managed environments.
    /// Also manages cancellation and interop utilities for result extraction.
    /// </param>
    /// <returns>
    /// A <see cref="NativeResult" /> indicating the outcome of the rendering process, which may include success,
    /// cancellation, or failure status.
    /// </returns>
    public MeshRasterizer_RenderMeshDelegate? MeshRasterizer_RenderMesh;

    /// <summary>
    /// Represents a method pointer to a function that renders a mesh onto a map with triplanar displacement mapping using hardware-accelerated computation.
    /// </summary>
    /// <remarks>
    /// This function employs native computation and supports GPU acceleration, allowing efficient per-pixel operations over provided mesh geometry and input textures.
    /// The method processes partially displaced textures from triplanar projections along the YZ, XZ, and XY axes to generate the final displaced result.
    /// It utilizes interop features for cross-platform operation and provides hooks for logging progress and cancellation of long-running tasks.
    /// </remarks>
    /// <param name="deviceIds">A list of device IDs used to identify hardware devices that should process the mesh rendering operation.</param>
    /// <param name="mesh">A pointer to the mesh data to be processed, treated in a native format.</param>
    /// <param name="heightmap">The base heightmap used as the base elevation for the displaced output.</param>
    /// <param name="displacementYZ">The triplanar displacement map along the YZ axis.</param>
    /// <param name="displacementXZ">The triplanar displacement map along the XZ axis.</param>
    /// <param name="displacementXY">The triplanar displacement map along the XY axis.</param>
    /// <param name="parameters">The parameters defining operation details like bounding box, resolution, and sampling mode.</param>
    /// <param name="bridge">An interop bridge instance for managing cancellation tokens, native computations, and log reporting.</param>
    /// <returns>
    /// A <see cref="NativeResult" /> indicating the result of the method operation. This could be success, cancellation, or an error.
    /// </returns>
    public MeshRasterizer_RenderMeshWithTriplanarDisplacementDelegate?
      MeshRasterizer_RenderMeshWithTriplanarDisplacement;

    /// <summary>
    /// Represents a delegate to a native computation method that rasterizes a mesh
    /// to compute and populate tangent-space normal vectors and warp maps. This operation
    /// is performed using native resources and SYCL queues, supporting asynchronous cancellation.
    /// </summary>
    /// <param name="deviceIds">
    /// A list of device IDs used to specify the hardware devices (e.g., GPUs) for executing the operation.
    /// </param>
    /// <param name="mesh">
    /// A pointer to a native mesh structure containing the geometry data to be processed.
    /// </param>
    /// <param name="heightmap">
    /// An array of floating-point values representing the heightmap input for the operation.
    /// </param>
    /// <param name="normalmap_r">
    /// An array of floating-point values representing the normal map's red component output.
    /// This array is modified during the execution to store the computed normal values for the red channel.
    /// </param>
    /// <param name="normalmap_g">
    /// An array of floating-point values representing the normal map's green component output.
    /// This array is modified during the execution to store the computed normal values for the green channel.
    /// </param>
    /// <param name="normalmap_b">
    /// An array of floating-point values representing the normal map's blue component output.
    /// This array is modified during the execution to store the computed normal values for the blue channel.
    /// </param>
    /// <param name="warpmap">
    /// The output array representing computed 2D vectors (warp map) modified during execution. Used as an intermediary for tangent-space vector transformations.
    /// </param>
    /// <param name="parameters">
    /// Parameters defining the rasterization and computation settings, including output resolution and mesh scaling properties.
    /// </param>
    /// <param name="bridge">
    /// An instance of <see cref="InteropBridge" /> used for bridging cancellation and native operations between input and output buffers.
    /// </param>
    /// <returns>
    /// A <see cref="NativeResult" /> indicating the outcome of the method execution, such as success, cancellation, or encountered errors.
    /// </returns>
    public MeshRasterizer_ComputeTangentSpaceNormalsDelegate?
      MeshRasterizer_ComputeTangentSpaceNormals;

    /// <summary>
    /// Represents a method to perform 3D Cellular Render computations on specified
    /// devices using buffers for heightmap, hashmap, gapmap, and other configuration parameters.
    /// This delegate is generally used for rendering tasks that leverage SYCL-enabled hardware devices.
    /// </summary>
    public Cellular3D_RenderDelegate? Cellular3D_Render;

    /// Represents a thermal processing operation for shaping heightmaps using specific thermal parameters.
    /// The `ThermalShaper_Process` delegate takes an input heightmap, an intensity map, processing parameters,
    /// and interoperation services to compute a new heightmap.
    /// This delegate is utilized for simulating thermal processes on heightmaps under varying conditions such
    /// as temperature and stress.
    public ThermalShaper_ProcessDelegate? ThermalShaper_Process;

    /// <summary>
    /// Delegate used to render a road spline along with associated terrain modifications, using SYCL-based computations.
    /// </summary>
    /// <remarks>
    /// The <see cref="SplineTools_RenderRoadDelegate" /> defines the interface for a function that modifies textures, heightmaps, role masks,
    /// and road representation using a variety of inputs such as road node data and specific rendering parameters.
    /// This delegate handles native computations and error reporting, leveraging SYCL for GPU acceleration and requiring interop services for execution.
    /// </remarks>
    public SplineTools_RenderRoadDelegate? SplineTools_RenderRoad;

    /// <summary>
    /// Represents a method to process river spline data and related map information using SYCL-accelerated computation.
    /// </summary>
    /// <param name="deviceIds">A list of device identifiers where the computation will be executed.</param>
    /// <param name="heightmap">A single-dimensional array representing the height map data, which will be modified during rendering.</param>
    /// <param name="heightmapReference">A single-dimensional array representing the reference height map for comparison during computation.</param>
    /// <param name="depthmap">A single-dimensional array representing the depth map, used to refine rendering based on depth information.</param>
    /// <param name="depositionmap">A single-dimensional array representing deposition data, influencing the rendered output's deposition characteristics.</param>
    /// <param name="migrationmap">A single-dimensional array representing migration map data, affecting how the render path evolves over the terrain.</param>
    /// <param name="channelmap">A single-dimensional array defining channel characteristics for the rivers.</param>
    /// <param name="nodes_data">Nodes representing the control points of the river spline, encoded as 2D vectors.</param>
    /// <param name="parameters">Configuration parameters used to adjust rendering behavior, including terrain alterations and deposition factors.</param>
    /// <param name="bridge">An interop bridge object for handling cancellation, logging, and data transfers between the encapsulated environment and managed code.</param>
    /// <returns>A <see cref="NativeResult" /> indicating the outcome of the operation, such as success or failure. Returns success if the computation completes successfully.</returns>
    public SplineTools_Rivers_RenderDelegate? SplineTools_Rivers_Render;

    /// <summary>
    /// Delegate representing a method to perform a dune simulation.
    /// This simulation modifies terrain heightmaps and associated maps, such as emitter, removal, sand, and wear,
    /// to replicate dune-like dynamics and subsurface geological processes.
    /// </summary>
    public DuneSimulationDelegate? DuneSimulation;

    /// <summary>
    /// Generates a 3D texture based on the provided heightmap, using parameters and interop support for hardware acceleration.
    /// </summary>
    /// <param name="deviceIds">A list of device IDs used to identify compatible hardware devices that will perform the texture generation.</param>
    /// <param name="heightmap">An array of floating-point values representing the heightmap input data.</param>
    /// <param name="texture">An output array of floating-point values where the generated 3D texture will be stored. The buffer must be pre-allocated with the correct dimensions.</param>
    /// <param name="parameters">Parameters for controlling the 3D texture generation, including weighting distribution, resolution, and bounding box details.</param>
    /// <param name="bridge">An interop bridge object for managing native code execution, cancellation tokens, and logging progress.</param>
    /// <returns>A <see cref="NativeResult" /> indicating the success, cancellation, or error state of the operation.</returns>
    public Texture3D_GenerateDelegate? Texture3D_Generate;

    /// <summary>
    /// Performs spectral embedding computation using the specified parameters and devices.
    /// </summary>
    /// <param name="deviceIds">
    /// A list of strings representing device identifiers to be used for processing.
    /// </param>
    /// <param name="heightmap">
    /// The input array representing the height map data to be processed.
    /// </param>
    /// <param name="target">
    /// The output array to store the computed spectral embedding results.
    /// </param>
    /// <param name="target_mask">
    /// The mask array used to apply selective processing to specific areas of the heightmap.
    /// </param>
    /// <param name="parameters">
    /// An instance of <see cref="SpectralEmbedding.Parameters" /> containing configuration details for the embedding process.
    /// </param>
    /// <param name="bridge">
    /// An <see cref="InteropBridge" /> instance responsible for handling interoperability and cancellation mechanisms.
    /// </param>
    /// <returns>
    /// A <see cref="NativeResult" /> indicating the outcome of the operation, such as success or failure.
    /// </returns>
    public SpectralEmbeddingDelegate? SpectralEmbedding;

    /// <summary>
    /// Represents a delegate for executing thermal erosion simulation using parallel multi-device capabilities.
    /// </summary>
    /// <param name="deviceIds">
    /// A list of device identifiers indicating which hardware devices will be used for computation. This enables multi-device or multi-queue operation for higher performance.
    /// </param>
    /// <param name="heightmap">
    /// An array of single-precision floating-point values representing the terrain height mapping input for the simulation.
    /// </param>
    /// <param name="loose">
    /// An array of single-precision floating-points values representing the amount of material displaced on the terrain loose layer.
    /// </param>
    /// <param name="wear">
    /// An array of single-precision floating-point values to store the wear caused by erosion on the terrain.
    /// </param>
    /// <param name="debrisHash">
    /// An array of single-precision floating-point values representing the debris hash positions on the terrain.
    /// </param>
    /// <param name="loose_in">
    /// An array of single-precision floating-point values specifying loose attachments affecting the terrain.
    /// </param>
    /// <param name="area">
    /// An array of single-precision floating-point values where the simulation stores the accumulated affected area due to erosion.
    /// </param>
    /// <param name="sedimentRemoval">
    /// An array of single-precision floating-point values representing the sediment removal simulation applied to the terrain.
    /// </param>
    /// <param name="parameters">
    /// A structure containing parameters for the thermal erosion simulation, such as sediment removal, erosion rate, wear depth, muting factors, and other simulation configurations.
    /// </param>
    /// <param name="interopBridge">
    /// An instance of an InteropBridge object for facilitating the transfer and sharing of native memory, managing cancellation, and executing logging functions across the SYCL and host interface.
    /// </param>
    /// <returns>
    /// A <see cref="NativeResult" /> enumeration indicating the success, failure, or cancellation status of the thermal erosion simulation.
    /// </returns>
    public ThermalSimulation3Delegate? ThermalSimulation3;
  }

  /// <summary>
  /// Represents a collection of native function pointers resolved from the exports of a loaded native library.
  /// </summary>
  private class FunctionTable {
    /// <summary>
    /// Each field holds a delegate bound to one kernel export of the loaded library. All are
    /// resolved together in the LoadedLibrary constructor, which turns any missing export into a
    /// failed load, so a library reported as loaded has every field set. This one is bound to
    /// MedianFilter and is called by the MedianFilter wrapper with the selected queue pointer.
    /// </summary>
    public MedianFilterNative? MedianFilter2;

    /// <summary>
    /// Bound to the Shade export and called by the Shade wrapper with the selected device's queue
    /// pointer in place of the id list.
    /// </summary>
    public ShadeNative? Shade2;

    /// <summary>
    /// Bound to the ShadeX export. It differs from Shade only in taking the NativeLightingX
    /// parameter structure.
    /// </summary>
    public ShadeXNative? ShadeX2;

    /// <summary>
    /// Bound to the SunLightIntegral export and used by the SunLightIntegral wrapper.
    /// </summary>
    public SunLightIntegralNative? SunLightIntegral3;

    /// <summary>
    /// Bound to the ThermalSimulation export and used by the ThermalSimulation wrapper with
    /// Thermal2 parameters.
    /// </summary>
    public ThermalSimulationNative? ThermalSimulation2;

    /// <summary>
    /// Bound to the ColorTransportSimulation export. The wrapper forwards the three color channels,
    /// precipitation and length arrays unchanged.
    /// </summary>
    public ColorTransportNative? ColorTransportSimulation2;

    /// <summary>
    /// Bound to the FlowSimulation export and used by the FlowSimulation wrapper.
    /// </summary>
    public FlowNative? FlowSimulation2;

    /// <summary>
    /// Bound to the ParallelErosionSimulation export, which receives the flow, deposition and wear
    /// arrays together in one call.
    /// </summary>
    public ParallelErosionNative? ParallelErosionSimulation2;

    /// <summary>
    /// Bound to the MeshRasterizer_RenderPointCloud export, which takes the point array as Vector3
    /// values.
    /// </summary>
    public PointCloudNative? MeshRasterizerRenderPointCloud;

    /// <summary>
    /// Bound to the MeshRasterizer_RenderMesh export. The mesh arrives as a raw native pointer and
    /// is passed through untouched.
    /// </summary>
    public RenderMeshNative? MeshRasterizerRenderMesh;

    /// <summary>
    /// Bound to the MeshRasterizer_RenderMeshWithTriplanarDisplacement export, which takes one
    /// displacement array per projection plane.
    /// </summary>
    public TriplanarDisplacementNative? MeshRasterizerRenderMeshWithTriplanarDisplacement;

    /// <summary>
    /// Bound to the MeshRasterizer_ComputeTangentSpaceNormals export, which fills the normal
    /// channels and the warp vectors.
    /// </summary>
    public TangentNormalsNative? MeshRasterizerComputeTangentSpaceNormals;

    /// <summary>
    /// Bound to the Cellular3D_Render export and used by the Cellular3D_Render wrapper.
    /// </summary>
    public Cellular3DNative? Cellular3DRender;

    /// <summary>
    /// Bound to the ThermalShaper_Process export, which takes the heightmap and an intensity array.
    /// </summary>
    public ThermalShaperNative? ThermalShaperProcess;

    /// <summary>
    /// Bound to the SplineTools_RenderRoad export, which takes the road nodes as Vector2 values.
    /// </summary>
    public RoadNative? SplineToolsRenderRoad;

    /// <summary>
    /// Bound to the SplineTools_Rivers_Render export, which also takes its nodes as Vector2 values.
    /// </summary>
    public RiversNative? SplineToolsRiversRender;

    /// <summary>
    /// Bound to the DuneSimulation export. It is the only kernel that takes an extra float
    /// parameter array besides its parameter structure.
    /// </summary>
    public DuneNative? DuneSimulation2;

    /// <summary>
    /// Bound to the Texture3D_Generate export and used by the Texture3D_Generate wrapper.
    /// </summary>
    public Texture3DNative? Texture3DGenerate;

    /// <summary>
    /// Bound to the SpectralEmbedding export and used by the SpectralEmbedding wrapper.
    /// </summary>
    public SpectralEmbeddingNative? SpectralEmbedding2;

    /// <summary>
    /// Bound to the ThermalSimulation3 export, whose loose_in input may be null.
    /// </summary>
    public ThermalSimulation3Native? ThermalSimulation32;
  }

  private class NativeApi {
    /// <summary>
    /// Device-management exports, resolved together with the kernels. This one opens a queue for a
    /// device id and is called only by the QueueHandle constructor.
    /// </summary>
    public CreateSyclQueueDelegate? CreateQueue;

    /// <summary>
    /// Destroys a queue. It is called from QueueHandle.ReleaseHandle, so the library must still be
    /// loaded when a queue is released.
    /// </summary>
    public DestroySyclQueueDelegate? DestroyQueue;

    /// <summary>
    /// Enumerates devices into a native array; used only by GetAvailableDevices.
    /// </summary>
    public GetDevicesDelegate? GetDevices;

    /// <summary>
    /// Frees the array returned by GetDevices, once every record has been copied out of it.
    /// </summary>
    public FreeDevicesDelegate? FreeDevices;

    /// <summary>
    /// Returns a native device record for an open queue; TryRegister copies it and then frees it.
    /// </summary>
    public GetDeviceInfoDelegate? GetDeviceInfo;

    /// <summary>
    /// Frees the record returned by GetDeviceInfo. TryRegister calls it in a finally block, so it
    /// runs even if building the device throws.
    /// </summary>
    public FreeDeviceInfoDelegate? FreeDeviceInfo;

    /// <summary>
    /// Frees the problem string returned by GetDevices, right after its text has been copied.
    /// </summary>
    public FreeStringDelegate? FreeString;

    /// <summary>
    /// Memory query used by GetAvailableMemory when relaxed is false.
    /// </summary>
    public GetAvailableDeviceMemoryDelegate? GetAvailableDeviceMemory;

    /// <summary>
    /// Memory query used by GetAvailableMemory when relaxed is true.
    /// </summary>
    public GetAvailableDeviceMemoryRelaxedDelegate? GetAvailableDeviceMemoryRelaxed;
  }

  private class LoadedLibrary {
    /// <summary>
    /// Cache of loaded libraries keyed by path. Only successful loads are stored, and an entry is
    /// removed when its reference count drops back to zero.
    /// </summary>
    private static Dictionary<string, LoadedLibrary> _activeFallbacks = new(59);
    /// <summary>
    /// Kernel entry points. They are set only when the library loaded, so callers check LoadFailed
    /// before using them.
    /// </summary>
    private readonly FunctionTable _functions;
    private readonly NativeApi _nativeApi;

    /// <summary>
    /// Ensures Dispose(bool) releases the native library only once.
    /// </summary>
    private bool _disposed;
    private LibraryHandle? _library;
    /// <summary>
    /// Counts the devices that hold this library. It starts at zero, changes only through
    /// Interlocked, and reaching zero again unloads the library.
    /// </summary>
    private int _referenceCount;
    /// <summary>
    /// Cache key that Release uses to remove this instance. It is assigned only when construction
    /// gets past export resolution.
    /// </summary>
    private string _path;
    /// <summary>
    /// True when the native library could not be opened or any export could not be resolved.
    /// Instances with this set are never cached.
    /// </summary>
    private readonly bool _loadFailed;

    public FunctionTable Functions2 { get { return this._functions; } }

    public NativeApi NativeApi { get { return this._nativeApi; } }

    public bool LoadFailed { get { return this._loadFailed; } }

    private LoadedLibrary(string path) {
      try {
        // LibraryHandle logs load errors instead of throwing and leaves a zero handle. An
        // unopenable path is therefore detected through IsInvalid rather than by an exception
        // here.
        this._library = new LibraryHandle(path);
        this._loadFailed = this._library.IsInvalid;
        // Every kernel and device-management export is resolved up front. GetDelegate throws on a
        // missing name, and the catch turns that into a failed load, so a loaded library always
        // has all of its delegates.
        if (!this._library.IsInvalid) {
          this._functions = new FunctionTable {
            MedianFilter2 = LoadedLibrary.GetDelegate<MedianFilterNative>(this._library, "MedianFilter"),
            Shade2 = LoadedLibrary.GetDelegate<ShadeNative>(this._library, "Shade"),
            ShadeX2 = LoadedLibrary.GetDelegate<ShadeXNative>(this._library, "ShadeX"),
            SunLightIntegral3 =
              LoadedLibrary.GetDelegate<SunLightIntegralNative>(this._library, "SunLightIntegral"),
            ThermalSimulation2 =
              LoadedLibrary.GetDelegate<ThermalSimulationNative>(this._library, "ThermalSimulation"),
            ColorTransportSimulation2 = LoadedLibrary.GetDelegate<ColorTransportNative>(this._library,
              "ColorTransportSimulation"),
            FlowSimulation2 = LoadedLibrary.GetDelegate<FlowNative>(this._library, "FlowSimulation"),
            ParallelErosionSimulation2 = LoadedLibrary.GetDelegate<ParallelErosionNative>(this._library,
              "ParallelErosionSimulation"),
            MeshRasterizerRenderPointCloud =
              LoadedLibrary.GetDelegate<PointCloudNative>(this._library,
                "MeshRasterizer_RenderPointCloud"),
            MeshRasterizerRenderMesh =
              LoadedLibrary.GetDelegate<RenderMeshNative>(this._library, "MeshRasterizer_RenderMesh"),
            MeshRasterizerRenderMeshWithTriplanarDisplacement =
              LoadedLibrary.GetDelegate<TriplanarDisplacementNative>(this._library,
                "MeshRasterizer_RenderMeshWithTriplanarDisplacement"),
            MeshRasterizerComputeTangentSpaceNormals =
              LoadedLibrary.GetDelegate<TangentNormalsNative>(this._library,
                "MeshRasterizer_ComputeTangentSpaceNormals"),
            Cellular3DRender =
              LoadedLibrary.GetDelegate<Cellular3DNative>(this._library, "Cellular3D_Render"),
            ThermalShaperProcess =
              LoadedLibrary.GetDelegate<ThermalShaperNative>(this._library, "ThermalShaper_Process"),
            SplineToolsRenderRoad =
              LoadedLibrary.GetDelegate<RoadNative>(this._library, "SplineTools_RenderRoad"),
            SplineToolsRiversRender =
              LoadedLibrary.GetDelegate<RiversNative>(this._library, "SplineTools_Rivers_Render"),
            DuneSimulation2 =
              LoadedLibrary.GetDelegate<DuneNative>(this._library, "DuneSimulation"),
            Texture3DGenerate =
              LoadedLibrary.GetDelegate<Texture3DNative>(this._library, "Texture3D_Generate"),
            SpectralEmbedding2 =
              LoadedLibrary.GetDelegate<SpectralEmbeddingNative>(this._library, "SpectralEmbedding"),
            ThermalSimulation32 =
              LoadedLibrary.GetDelegate<ThermalSimulation3Native>(this._library, "ThermalSimulation3")
          };
          this._nativeApi = new NativeApi {
            CreateQueue =
              GetDelegate<CreateSyclQueueDelegate>(this._library, "CreateSyclQueue"),
            DestroyQueue =
              GetDelegate<DestroySyclQueueDelegate>(this._library,
                "DestroySyclQueue"),
            GetDevices = GetDelegate<GetDevicesDelegate>(this._library, "GetDevices"),
            FreeDevices = GetDelegate<FreeDevicesDelegate>(this._library, "FreeDevices"),
            GetDeviceInfo =
              GetDelegate<GetDeviceInfoDelegate>(this._library, "GetDeviceInfo"),
            FreeDeviceInfo =
              GetDelegate<FreeDeviceInfoDelegate>(this._library, "FreeDeviceInfo"),
            FreeString =
              GetDelegate<FreeStringDelegate>(this._library, "FreeString"),
            GetAvailableDeviceMemory =
              GetDelegate<GetAvailableDeviceMemoryDelegate>(this._library,
                "GetAvailableDeviceMemory"),
            GetAvailableDeviceMemoryRelaxed =
              GetDelegate<GetAvailableDeviceMemoryRelaxedDelegate>(this._library,
                "GetAvailableDeviceMemoryRelaxed")
          };
        }

        this._path = path;
      } catch (Exception ex) {
        // Any exception during resolution marks the load as failed and frees the native handle at
        // once, so a partly usable library is never returned as loaded.
        Log.Warning(ex, "Error attempting to load library {Path}. Skipping.", path);
        this._loadFailed = true;
        this._library?.Dispose();
      }
    }

    /// <summary>
    /// Returns the cached instance for the path, or loads a new one. A failed load is returned to
    /// the caller but not cached, so the next Acquire of the same path tries again. Acquire itself
    /// takes no reference; only the Device constructor does.
    /// </summary>
    public static LoadedLibrary Acquire(string path) {
      LoadedLibrary library;
      if (!LoadedLibrary._activeFallbacks.TryGetValue(path, out library)) {
        library = new LoadedLibrary(path);
        if (!library.LoadFailed)
          LoadedLibrary._activeFallbacks.Add(path, library);
      }

      return library;
    }

    /// <summary>
    /// Called by the Device constructor, so each active device holds exactly one reference.
    /// </summary>
    public void AddReference() {
      Interlocked.Add(ref this._referenceCount, 1);
    }

    public void Release() {
      // When the last reference goes, the native library is freed and the cache entry removed, so
      // a later Acquire loads the file afresh. Device.Dispose calls Release only after destroying
      // its queue, because destroying the queue still goes through this library's exports.
      if (Interlocked.Add(ref this._referenceCount, -1) == 0) {
        this.DeepDispose();
        LoadedLibrary._activeFallbacks.Remove(this._path);
      }
    }

    /// <summary>
    /// Looks up a named export in the opened library and wraps it in a delegate of type T. The
    /// delegate's signature must match the native function exactly, because the marshaler relies on
    /// it when passing arguments.
    /// </summary>
    private static T GetDelegate<T>(LibraryHandle h, string name)
      where T : Delegate {
      var export = NativeLibrary.GetExport(h.DangerousGetHandle(), name);
      // A zero address is turned into an exception, so the constructor's catch marks the library
      // as failed.
      if (export == IntPtr.Zero) throw new Exception("Function not found: " + name);

      return Marshal.GetDelegateForFunctionPointer<T>(export);
    }

    /// <summary>
    /// Disposes the handle and suppresses the finalizer, since nothing remains for it to release.
    /// </summary>
    private void DeepDispose() {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Frees the native library through its SafeHandle the first time only; later calls return at
    /// once.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
      if (this._disposed) return;

      this._library?.Dispose();

      this._disposed = true;
    }

    /// <summary>
    /// If an instance is collected before Release reaches zero, the finalizer still releases the
    /// library handle.
    /// </summary>
    ~LoadedLibrary() {
      this.Dispose(false);
    }
  }

  /// <summary>
  /// Provides detailed information about a device in the SYCL framework.
  /// </summary>
  /// <remarks>
  /// This structure includes details such as device type, backend, vendor, and identification.
  /// It is essential for understanding the capabilities and origin of a device as well as managing
  /// potential fallback scenarios.
  /// </remarks>
  public struct DeviceInfo {
    /// <summary>
    /// The identifier of the SYCL library associated with the device.
    /// </summary>
    [field: MarshalAs(UnmanagedType.LPStr)] public string? _libraryId;
    /// <summary>
    /// PtrToStructure reads these fields in declaration order from native memory. Their order,
    /// their string marshaling and the one-byte booleans must keep matching the native record. The
    /// type is read as the enum's underlying integer.
    /// </summary>
    private readonly DeviceType _deviceType;

    /// <summary>
    /// The API backend name used by the device (e.g., OpenCL, HIP, Level Zero).
    /// </summary>
    /// <remarks>
    /// This property retrieves the backend technology associated with the device.
    /// It is crucial for determining compatibility with specific workloads and frameworks.
    /// </remarks>
    [MarshalAs(UnmanagedType.LPStr)] private string? _backendName;

    /// <summary>
    /// Gets the name of the device as advertised by its manufacturer.
    /// </summary>
    /// <remarks>
    /// This property typically contains a human-readable identifier specific to the hardware vendor.
    /// </remarks>
    [MarshalAs(UnmanagedType.LPStr)] private string? _vendorName;

    /// <summary>
    /// Gets the name of the device as advertised by the SYCL environment.
    /// </summary>
    /// <remarks>
    /// Represents a human-readable name for the device provided by the SYCL framework.
    /// This value is typically static per device and can be used for configuration or display purposes.
    /// </remarks>
    [MarshalAs(UnmanagedType.LPStr)] private string? _deviceName;

    /// Represents a detailed unique identifier string encapsulating various
    /// properties of a SYCL-enabled device. This string is an ordered concatenation
    /// composed of the device's library, type, backend, vendor, and name.
    /// It ensures a stable identification mechanism for SYCL devices
    /// across different sessions, facilitating effective mapping persistence
    /// and compatibility determination across systems and application restarts.
    [MarshalAs(UnmanagedType.LPStr)] private string? _id;
    /// <summary>
    /// Marshaled as a single byte to match a one-byte native boolean. Registry code sets it when a
    /// composite id equals the fallback id.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)] private bool _isFallbackDevice;
    /// <summary>
    /// Taken from the native enumeration record. GetDeviceIdsByTypes skips any device with this
    /// set.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)] private bool _requiresDriverUpdate;

    /// <summary>
    /// Represents the type of hardware device supported by the SYCL framework.
    /// This determines the functional capabilities of the device such as CPU, GPU, accelerator, etc.
    /// </summary>
    public readonly DeviceType DeviceType { get { return this._deviceType; } }

    /// <summary>
    /// Gets the identifier of the SYCL library associated with the device.
    /// </summary>
    /// <remarks>
    /// This identifier represents the backend library used (e.g., "AdaptiveCpp") for device operations.
    /// </remarks>
    public string? LibraryId { get { return this._libraryId; } }

    /// <summary>
    /// Gets the name of the backend associated with the device.
    /// </summary>
    /// <remarks>
    /// The backend represents the API implementation used by the device, which might include
    /// technologies such as OpenCL, Level Zero, or HIP.
    /// </remarks>
    public string? BackendName { get { return this._backendName; } }

    /// <summary>
    /// Gets the vendor name associated with the device.
    /// </summary>
    /// <remarks>
    /// This property identifies the manufacturer of the device.
    /// </remarks>
    public string? VendorName { get { return this._vendorName; } }

    /// <summary>
    /// Gets the name of the device as defined by the SYCL library.
    /// </summary>
    /// <remarks>
    /// This property provides a string representation of the device's name,
    /// which is typically used for identification and display purposes.
    /// </remarks>
    public string? DeviceName { get { return this._deviceName; } }

    /// <summary>
    /// Gets the unique identifier of the SYCL device.
    /// </summary>
    /// <remarks>
    /// The identifier is a string representation that combines details such as the device type, backend, vendor, and name to ensure stability across sessions.
    /// </remarks>
    public string? Id { get { return this._id; } }

    /// <summary>
    /// Gets a value indicating whether the device is the fallback device.
    /// </summary>
    /// <remarks>
    /// The fallback device is selected when a more specific device configuration is unavailable or fails.
    /// </remarks>
    public bool IsFallbackDevice { get { return this._isFallbackDevice; } }

    /// <summary>
    /// Gets a value indicating whether the device requires a driver update to function correctly.
    /// </summary>
    /// <remarks>
    /// If this property is true, it signifies that the device's current driver may be outdated or incompatible and needs to be updated for optimal performance and stability.
    /// </remarks>
    public bool RequiresDriverUpdate { get { return this._requiresDriverUpdate; } }

    /// <summary>
    /// Initializes a new instance of the <see cref="DeviceInfo" /> structure with the specified device information.
    /// </summary>
    /// <param name="libraryId">The identifier for the SYCL implementation library.</param>
    /// <param name="deviceType">The type of the device (e.g., CPU, GPU).</param>
    /// <param name="backendName">The API backend name associated with the device.</param>
    /// <param name="vendorName">The name of the device vendor as identified by the SYCL library.</param>
    /// <param name="deviceName">The name of the SYCL-recognized device.</param>
    /// <param name="id">The unique identifier of the device.</param>
    /// <param name="isFallbackDevice">Indicates whether the device is identified as a fallback device.</param>
    /// <param name="requiresDriverUpdate">Indicates whether the device requires a driver update.</param>
    public DeviceInfo(string? libraryId,
      DeviceType deviceType,
      string? backendName,
      string? vendorName,
      string? deviceName,
      string? id,
      bool isFallbackDevice,
      bool requiresDriverUpdate = false) {
      // Assigns every field, as a struct constructor must. Registry code uses this constructor to
      // replace native ids with composite ids and to attach the library key.
      this._libraryId = libraryId;
      this._deviceType = deviceType;
      this._backendName = backendName;
      this._vendorName = vendorName;
      this._deviceName = deviceName;
      this._id = id;
      this._isFallbackDevice = isFallbackDevice;
      this._requiresDriverUpdate = requiresDriverUpdate;
    }
  }

  /// <summary>
  /// Represents a hardware device capable of performing computations using the SYCL framework.
  /// This class ensures proper management of device-related native resources and facilitates
  /// interaction with SYCL-based functionalities.
  /// </summary>
  public partial class Device : IDisposable {
    /// <summary>
    /// Defines a set of SYCL function pointers used to invoke SYCL-based
    /// computations on devices within the application. Each property corresponds
    /// to a specific SYCL operation or utility, such as medianFilter processing, rendering,
    /// shading, 3D computations, and more. Each function runs on the first active device
    /// of the given ids that completes it.
    /// </summary>
    public static SyclFunctions SyclFunctions { get; }

    /// <summary>
    /// Takes ownership of the queue handle and adds a reference to the library, so the library
    /// stays loaded as long as this device exists. Dispose gives both up in the reverse order.
    /// </summary>
    private Device(DeviceInfo info, QueueHandle handle, LoadedLibrary sycl) {
      this._sycl = sycl;
      this._syclQueue = handle;
      this.DeviceInfo = info;
      this._sycl.AddReference();
    }

    /// <summary>
    /// Builds the shared SyclFunctions table once. Every wrapper has the same shape: it forwards
    /// the caller's id list to invokeDevice with a lambda that calls the matching export of the
    /// selected device's library, plus the export name for logging. Because the library is supplied
    /// per device, one id list may mix devices from different libraries.
    /// </summary>
    static Device() {
      SyclFunctions = new SyclFunctions {
        MedianFilter =
          (deviceIds, image, param, bridge) =>
            invokeDevice(deviceIds,
              (processHandle,
                sycl) => sycl.Functions2.MedianFilter2!(processHandle,
                image,
                param,
                bridge),
              "MedianFilter"),
        Shade = (deviceIds,
          heightmap,
          diffuse,
          shadowmap,
          aomap,
          light_r,
          light_g,
          light_b,
          texture_r,
          texture_g,
          texture_b,
          parameters,
          bridge) => invokeDevice(deviceIds,
          (processHandle,
            sycl) => sycl.Functions2.Shade2!(processHandle,
            heightmap,
            diffuse,
            shadowmap,
            aomap,
            light_r,
            light_g,
            light_b,
            texture_r,
            texture_g,
            texture_b,
            parameters,
            bridge),
          "Shade"),
        ShadeX = (deviceIds,
          heightmap,
          diffuse,
          shadowmap,
          aomap,
          light_r,
          light_g,
          light_b,
          texture_r,
          texture_g,
          texture_b,
          parameters,
          bridge) => invokeDevice(deviceIds,
          (processHandle,
            sycl) => sycl.Functions2.ShadeX2!(processHandle,
            heightmap,
            diffuse,
            shadowmap,
            aomap,
            light_r,
            light_g,
            light_b,
            texture_r,
            texture_g,
            texture_b,
            parameters,
            bridge),
          "ShadeX"),
        SunLightIntegral = (deviceIds,
          heightmap,
          sunLightIntegral,
          parameters,
          bridge) => invokeDevice(deviceIds,
          (processHandle,
            sycl) => sycl.Functions2.SunLightIntegral3!(processHandle,
            heightmap,
            sunLightIntegral,
            parameters,
            bridge),
          "SunLightIntegral"),
        ThermalSimulation = (deviceIds,
          heightmap,
          deposition,
          wear,
          area,
          sedimentRemoval,
          parameters,
          interopBridge) => invokeDevice(deviceIds,
          (processHandle,
            sycl) => sycl.Functions2.ThermalSimulation2!(processHandle,
            heightmap,
            deposition,
            wear,
            area,
            sedimentRemoval,
            parameters,
            interopBridge),
          "ThermalSimulation"),
        ColorTransportSimulation = (deviceIds,
          heightmap,
          color_r,
          color_g,
          color_b,
          precipitation,
          length,
          parameters,
          bridge) => invokeDevice(deviceIds,
          (processHandle,
            sycl) => sycl.Functions2.ColorTransportSimulation2!(
            processHandle,
            heightmap,
            color_r,
            color_g,
            color_b,
            precipitation,
            length,
            parameters,
            bridge),
          "ColorTransportSimulation"),
        FlowSimulation = (deviceIds,
          heightmap,
          flowmap,
          precipitation,
          parameters,
          bridge) => invokeDevice(deviceIds,
          (processHandle,
            sycl) => sycl.Functions2.FlowSimulation2!(processHandle,
            heightmap,
            flowmap,
            precipitation,
            parameters,
            bridge),
          "FlowSimulation"),
        ParallelErosionSimulation = (deviceIds,
          heightmap,
          precipitationMask,
          flowmap,
          depositionmap,
          deposition2map,
          wearmap,
          parameters,
          bridge) => invokeDevice(deviceIds,
          (processHandle,
            sycl) => sycl.Functions2.ParallelErosionSimulation2!(processHandle,
            heightmap,
            precipitationMask,
            flowmap,
            depositionmap,
            deposition2map,
            wearmap,
            parameters,
            bridge),
          "ParallelErosionSimulation"),
        MeshRasterizer_RenderPointCloud = (deviceIds,
          points,
          heightmap,
          hashmap,
          texture_r,
          texture_g,
          texture_b,
          parameters,
          bridge) => invokeDevice(deviceIds,
          (processHandle,
            sycl) => sycl.Functions2.MeshRasterizerRenderPointCloud!(
            processHandle,
            points,
            heightmap,
            hashmap,
            texture_r,
            texture_g,
            texture_b,
            parameters,
            bridge),
          "MeshRasterizer_RenderPointCloud"),
        MeshRasterizer_RenderMesh = (deviceIds,
          mesh,
          heightmap,
          hashmap,
          parameters,
          bridge) => invokeDevice(deviceIds,
          (processHandle,
            sycl) => sycl.Functions2.MeshRasterizerRenderMesh!(processHandle,
            mesh,
            heightmap,
            hashmap,
            parameters,
            bridge),
          "MeshRasterizer_RenderMesh"),
        MeshRasterizer_RenderMeshWithTriplanarDisplacement = (deviceIds,
          mesh,
          heightmap,
          displacementYZ,
          displacementXZ,
          displacementXY,
          parameters,
          bridge) => invokeDevice(deviceIds,
          (processHandle,
            sycl) => sycl.Functions2
              .MeshRasterizerRenderMeshWithTriplanarDisplacement!(processHandle,
                mesh,
                heightmap,
                displacementYZ,
                displacementXZ,
                displacementXY,
                parameters,
                bridge),
          "MeshRasterizer_RenderMeshWithTriplanarDisplacement"),
        MeshRasterizer_ComputeTangentSpaceNormals = (deviceIds,
          mesh,
          heightmap,
          normalmap_r,
          normalmap_g,
          normalmap_b,
          warpmap,
          parameters,
          bridge) => invokeDevice(deviceIds,
          (processHandle,
            sycl) => sycl.Functions2
              .MeshRasterizerComputeTangentSpaceNormals!(processHandle,
                mesh,
                heightmap,
                normalmap_r,
                normalmap_g,
                normalmap_b,
                warpmap,
                parameters,
                bridge),
          "MeshRasterizer_ComputeTangentSpaceNormals"),
        Cellular3D_Render = (deviceIds,
          heightmap,
          gapmap,
          hashmap,
          parameters,
          bridge) => invokeDevice(deviceIds,
          (processHandle,
            sycl) => sycl.Functions2.Cellular3DRender!(processHandle,
            heightmap,
            gapmap,
            hashmap,
            parameters,
            bridge),
          "Cellular3D_Render"),
        ThermalShaper_Process = (deviceIds, heightmap, intensity, parameters, bridge) =>
          invokeDevice(deviceIds,
            (processHandle,
              sycl) => sycl.Functions2.ThermalShaperProcess!(processHandle,
              heightmap,
              intensity,
              parameters,
              bridge),
            "ThermalShaper_Process"),
        SplineTools_RenderRoad = (deviceIds,
          heightmap,
          textureR,
          textureG,
          textureB,
          roadTextureR,
          roadTextureG,
          roadTextureB,
          displacement,
          roadmask,
          nodes_data,
          parameters,
          bridge) => invokeDevice(deviceIds,
          (processHandle,
            sycl) => sycl.Functions2.SplineToolsRenderRoad!(processHandle,
            heightmap,
            textureR,
            textureG,
            textureB,
            roadTextureR,
            roadTextureG,
            roadTextureB,
            displacement,
            roadmask,
            nodes_data,
            parameters,
            bridge),
          "SplineTools_RenderRoad"),
        SplineTools_Rivers_Render = (deviceIds,
          heightmap,
          heightmapReference,
          depthmap,
          depositionmap,
          migrationmap,
          channelmap,
          nodes_data,
          parameters,
          bridge) => invokeDevice(deviceIds,
          (processHandle,
            sycl) => sycl.Functions2.SplineToolsRiversRender!(processHandle,
            heightmap,
            heightmapReference,
            depthmap,
            depositionmap,
            migrationmap,
            channelmap,
            nodes_data,
            parameters,
            bridge),
          "SplineTools_Rivers_Render"),
        DuneSimulation = (deviceIds,
          heightmap,
          emitter,
          removal,
          sand,
          wear,
          parameters,
          parametersArray,
          bridge) => invokeDevice(deviceIds,
          (processHandle,
            sycl) => sycl.Functions2.DuneSimulation2!(processHandle,
            heightmap,
            emitter,
            removal,
            sand,
            wear,
            parameters,
            parametersArray,
            bridge),
          "DuneSimulation"),
        Texture3D_Generate = (deviceIds,
          heightmap,
          texture,
          parameters,
          bridge) => invokeDevice(deviceIds,
          (processHandle,
            sycl) => sycl.Functions2.Texture3DGenerate!(processHandle,
            heightmap,
            texture,
            parameters,
            bridge),
          "Texture3D_Generate"),
        SpectralEmbedding = (deviceIds,
          heightmap,
          target,
          target_mask,
          parameters,
          bridge) => invokeDevice(deviceIds,
          (processHandle,
            sycl) => sycl.Functions2.SpectralEmbedding2!(processHandle,
            heightmap,
            target,
            target_mask,
            parameters,
            bridge),
          "SpectralEmbedding"),
        ThermalSimulation3 = (deviceIds,
          heightmap,
          loose,
          wear,
          debrisHash,
          loose_in,
          area,
          sedimentRemoval,
          parameters,
          bridge) => invokeDevice(deviceIds,
          (processHandle,
            sycl) => sycl.Functions2.ThermalSimulation32!(processHandle,
            heightmap,
            loose,
            wear,
            debrisHash,
            loose_in,
            area,
            sedimentRemoval,
            parameters,
            bridge),
          "ThermalSimulation3")
      };
    }

    /// <summary>
    /// Disposes the active device with this id, which unregisters it and destroys its queue, and
    /// returns true. It also returns true when no device has the id. The fallback device is never
    /// deactivated, and asking for it returns false.
    /// </summary>
    public static bool TryDeactivate(string deviceId) {
      if (deviceId != FallbackId) {
        var device = _devicesById![deviceId].FirstOrDefault();
        device?.Dispose();
        return true;
      }

      return false;
    }

    /// <summary>
    /// Retrieves the available memory for the specified device by its unique identifier.
    /// </summary>
    /// <param name="deviceId">The unique identifier of the device whose memory is to be queried.</param>
    /// <param name="relaxed">
    /// A value indicating whether to use the relaxed memory calculation method.
    /// If true, the method uses the relaxed memory (missing in some OpenCL versions) calculation; otherwise, it uses the maximum 1D allocation
    /// calculation.
    /// </param>
    /// <returns>
    /// The amount of available memory, in bytes, for the specified device.
    /// </returns>
    /// <exception cref="Exception">Thrown if the device with the specified identifier is not found.</exception>
    public static long GetAvailableMemory(string deviceId, bool relaxed = false) {
      // Throws when the id is not active. The relaxed flag picks which native memory query runs;
      // both take the raw queue pointer and return a byte count.
      var activeDevice = _devicesById![deviceId].FirstOrDefault();

      if (activeDevice == null) throw new Exception("Device '" + deviceId + "' not found.");

      return relaxed
        ? activeDevice._sycl.NativeApi.GetAvailableDeviceMemoryRelaxed!(activeDevice
          ._syclQueue.DangerousGetHandle())
        : activeDevice._sycl.NativeApi.GetAvailableDeviceMemory!(activeDevice._syclQueue
          .DangerousGetHandle());
    }

    /// <summary>
    /// Represents information about a device, including its type, backend, vendor, name, and fallback status.
    /// </summary>
    /// <remarks>
    /// The <see cref="DeviceInfo" /> property provides detailed metadata about the device
    /// used by the SYCL framework.
    /// It assists in identifying the device's capabilities, characteristics, and
    /// method of operation.
    /// The property is typically used to retrieve information for validation,
    /// logging, or decision-making purposes.
    /// </remarks>
    public DeviceInfo DeviceInfo { get; private set; }

    /// <summary>
    /// Releases the resources used by the Device instance and suppresses finalization.
    /// </summary>
    /// <remarks>
    /// This method unregisters the device, disposes its queue handle,
    /// decrements the reference count for the native library, and ensures proper cleanup when the device is no longer needed.
    /// </remarks>
    public void Dispose() {
      // Unregistering comes first so the device can no longer be selected. Then the queue is
      // destroyed. The library reference is released last, because releasing the queue still calls
      // into that library.
      UnregisterDevice(this.DeviceInfo.Id!);
      Dispose(true);
      GC.SuppressFinalize(this);
      this._sycl.Release();
    }

    /// <summary>
    /// Destroys the native queue only once; the DestroySyclQueue export runs inside the
    /// SafeHandle's release.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
      if (this._disposed) return;

      this._syclQueue?.Dispose();

      this._disposed = true;
    }

    /// <summary>
    /// Releases the queue if a device is collected without Dispose. Only Dispose handles the
    /// library reference and the registry entry.
    /// </summary>
    ~Device() {
      Dispose(false);
    }

    /// <summary>
    /// An internal static method responsible for managing the loading, initialization, and setup of a SYCL device
    /// within the SYCL framework. This method activates a device, queries its capabilities, and registers it
    /// internally for use in computations.
    /// </summary>
    /// <param name="libraryId">The identifier of the SYCL implementation library.</param>
    /// <param name="libraryPath">The path of the native SYCL implementation library to be loaded.</param>
    /// <param name="deviceId">The unique identifier of the specific device to be activated, usually representing a combination of device metadata.</param>
    /// <param name="key">
    /// A key whose value decides whether the activated device is marked as the fallback device.
    /// </param>
    /// <returns>
    /// Returns true if the device is successfully activated and registered; otherwise, false if the library
    /// cannot be loaded or the device queue cannot be created.
    /// </returns>
    internal static bool TryRegister(string libraryId,
      string libraryPath,
      string deviceId,
      ref DeviceKey key) {
      // Loads or reuses the library. A failed load returns false before any queue is created.
      var sycl = LoadedLibrary.Acquire(libraryPath);
      if (sycl.LoadFailed) {
        return false;
      }

      // Opens a native queue for the device id; a zero handle means the library could not open the
      // device. The invalid handle is disposed without calling the native destroy, because
      // SafeHandle skips release for invalid handles.
      var handle = new QueueHandle(sycl, deviceId);
      if (handle.IsInvalid) {
        handle.Dispose();
        return false;
      }

      // Asks the library for the queue's device record. The pointer is freed in the finally block
      // after the record has been copied, even if building the device throws.
      var deviceValuePtr = sycl.NativeApi.GetDeviceInfo!(handle.DangerousGetHandle());
      try {
        var deviceInfo = Marshal.PtrToStructure<DeviceInfo>(deviceValuePtr);
        // Composite id joined with underscores in the order library, type, backend, vendor, name,
        // native id. Example: library AdaptiveCpp, type Cpu, backend cpu, vendor V, name N and
        // native id 0 give AdaptiveCpp_Cpu_cpu_V_N_0.
        var id =
          $"{libraryId}_{deviceInfo.DeviceType}_{deviceInfo.BackendName}_{deviceInfo.VendorName}_{deviceInfo.DeviceName}_{deviceInfo.Id}";
        // The fallback flag depends only on the key the caller passed, compared with a table
        // string, and not on the device that was opened.
        var isFallbackDevice = key.Id2 == StringTable.Lookup(22605);

        // The constructor adds a library reference, so from here on the library stays loaded until
        // this device is disposed.
        Device device = new(new DeviceInfo(libraryId,
            deviceInfo.DeviceType,
            deviceInfo.BackendName,
            deviceInfo.VendorName,
            deviceInfo.DeviceName,
            id,
            isFallbackDevice,
            deviceInfo.RequiresDriverUpdate),
          handle,
          sycl);

        RegisterDevice(device);

        return true;
      }
      finally {
        sycl.NativeApi.FreeDeviceInfo!(deviceValuePtr);
      }
    }

    /// <summary>
    /// Tries each id in the caller's order, skipping ids that are not active, and runs the function
    /// on that device's queue with that device's library. Success or Cancelled is returned at once;
    /// any other result is logged and the next id is tried. An empty list, no active id, or only
    /// failed attempts give UndefinedError.
    /// </summary>
    private static NativeResult invokeDevice(List<string> deviceIds,
      Func<IntPtr, LoadedLibrary, NativeResult> function,
      string name) {
      // Records that a device has already been attempted. It decides whether an attempt is logged
      // as a first try or as a fallback.
      var success = false;

      foreach (var id in deviceIds) {
        var activeDevice = _devicesById![id].FirstOrDefault();
        if (activeDevice != null) {
          if (!success) {
            // The first attempted device is logged at verbose level. Every later one is logged as
            // a warning, because reaching it means an earlier device failed. Both messages include
            // the current build resolution read from BuildOrchestrator's context.
            Log.Verbose("Attempting {Task} with {Resolution}Âp on {Device} ({Backend})",
              name,
              BuildOrchestrator.CurrentContext.Resolution,
              activeDevice.DeviceInfo.DeviceName,
              activeDevice.DeviceInfo.BackendName);
          } else {
            Log.Warning("Falling back to {Task} with {Resolution}Âp on {Device} ({Backend})",
              name,
              BuildOrchestrator.CurrentContext.Resolution,
              activeDevice.DeviceInfo.DeviceName,
              activeDevice.DeviceInfo.BackendName);
          }

          success = true;

          // The raw queue pointer and the device's own library go to the function, so the call
          // runs on the export of the library that created this queue.
          var device = activeDevice._syclQueue.DangerousGetHandle();
          var sycl = activeDevice._sycl;

          // The events surround the native call. If the call throws, the exception leaves this
          // method and ComputingFinished is not raised.
          Sycl.NotifyComputingStarted(activeDevice.DeviceInfo);
          var r = function(device, sycl);
          Sycl.NotifyComputingFinished(activeDevice.DeviceInfo);

          // Results reference:
          // UndefinedError:          infrastructure error, or something wrong happened within the implementation
          // Success:                 self explaining
          // InsufficientDeviceMemory: not enough memory to executed the operation, in device memory
          // Cancelled:               function execution aborted due to user cancellation
          // DeviceMemoryAllocationFailed: memory allocation failed, something is wrong within the implementation
          // BackendError:            error produced by the underlying API implementation
          switch (r) {
            // Undefined errors are logged as errors. On a CPU backend the device is deactivated
            // and activated again under the same id, so later calls get a fresh queue. The loop
            // then moves on to the next id.
            case NativeResult.UndefinedError: {
              Log.Error(
                "Attempt to {Task} has failed with Undefined error on {Device} ({Backend}).",
                name,
                activeDevice.DeviceInfo.DeviceName,
                activeDevice.DeviceInfo.BackendName);

              // The backend name is compared case-sensitively with the literal cpu. Devices on
              // other backends are left as they are after an error.
              if (activeDevice.DeviceInfo.BackendName == "cpu") {
                TryDeactivate(id);
                TryActivate(id);
              }

              break;
            }
            // Running out of device memory is only a warning. The device is kept unchanged and the
            // next id in the list gets the job.
            case NativeResult.InsufficientDeviceMemory: {
              Log.Warning(
                "Attempt to {Task} has failed with Insufficient Memory on {Device} ({Backend}).",
                name,
                activeDevice.DeviceInfo.DeviceName,
                activeDevice.DeviceInfo.BackendName);

              break;
            }
            // An allocation failure is handled like an undefined error: it is logged as an error
            // and, on a CPU backend, the device is re-created before moving on.
            case NativeResult.DeviceMemoryAllocationFailed: {
              Log.Error(
                "Attempt to {Task} has failed with Device Memory allocation on {Device} ({Backend}).",
                name,
                activeDevice.DeviceInfo.DeviceName,
                activeDevice.DeviceInfo.BackendName);

              if (activeDevice.DeviceInfo.BackendName == "cpu") {
                TryDeactivate(id);
                TryActivate(id);
              }

              break;
            }
            // Backend errors get the same handling: an error log, re-creation on a CPU backend,
            // then the next id.
            case NativeResult.BackendError: {
              Log.Error(
                "Attempt to {Task} has failed with Backend error on {Device} ({Backend}).",
                name,
                activeDevice.DeviceInfo.DeviceName,
                activeDevice.DeviceInfo.BackendName);

              if (activeDevice.DeviceInfo.BackendName == "cpu") {
                TryDeactivate(id);
                TryActivate(id);
              }

              break;
            }
            // Cancellation is returned at once, just as success is, so a cancelled job is never
            // retried on another device.
            case NativeResult.Success:
            case NativeResult.Cancelled:
              return r;
          }
        }
      }

      // Reached when no device returned Success or Cancelled, including when the id list is empty
      // or holds no active id.
      return NativeResult.UndefinedError;
    }

    /// <summary>
    /// The library that created the queue; its exports run every kernel on this device, and it is
    /// released in Dispose.
    /// </summary>
    private readonly LoadedLibrary _sycl;
    /// <summary>
    /// Native queue owned by this device and destroyed in Dispose before the library reference is
    /// released.
    /// </summary>
    private readonly QueueHandle _syclQueue;
    private bool _disposed;

    /// <summary>
    /// Passed by reference to TryRegister, which compares Id2 with a table string to set the
    /// fallback flag of the new device.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    internal struct DeviceKey {
      public string? Id2;
    }
  }

  /// <summary>
  /// Owns a native queue pointer and keeps the library that created it, so release runs that
  /// library's DestroySyclQueue export.
  /// </summary>
  private class QueueHandle : SafeHandle {
    private readonly LoadedLibrary _sycl;

    public QueueHandle(LoadedLibrary sycl, string deviceId)
      : base(IntPtr.Zero, true) {
      this._sycl = sycl;
      // The native call returns zero when it cannot open a queue for the id, and IsInvalid then
      // reports true.
      this.handle = sycl.NativeApi.CreateQueue!(deviceId, InteropBridge.defaultInteropBridge);
    }

    public override bool IsInvalid { get { return this.handle == IntPtr.Zero; } }

    protected override bool ReleaseHandle() {
      // Always reports success to the SafeHandle, whatever the native destroy did.
      this._sycl.NativeApi.DestroyQueue!(this.handle);
      return true;
    }
  }

  /// <summary>
  /// Owns the handle returned by NativeLibrary.Load. Load failures are logged rather than thrown,
  /// which leaves a zero handle that IsInvalid reports.
  /// </summary>
  private class LibraryHandle : SafeHandle {
    public LibraryHandle(string path)
      : base(IntPtr.Zero, true) {
      try {
        Log.Verbose("Loading library from " + path + "...");
        this.handle = NativeLibrary.Load(path);
        Log.Verbose("Library loaded.");
      } catch (Exception ex) {
        Log.Warning(ex, "Error while trying to load library {Path}.", path);
      }
    }

    public override bool IsInvalid { get { return this.handle == IntPtr.Zero; } }

    protected override bool ReleaseHandle() {
      // Frees the library; SafeHandle calls this only for a valid handle.
      NativeLibrary.Free(this.handle);
      return true;
    }
  }

  /// <summary>
  /// Provides the device involved in a computation.
  /// </summary>
  public class SyclComputingEventArgs : EventArgs {
    /// <summary>
    /// Holds a copy of the DeviceInfo struct, so later registry changes do not alter what event
    /// handlers see.
    /// </summary>
    private readonly DeviceInfo _deviceInfo;

    /// <summary>
    /// Gets the device that computes.
    /// </summary>
    public DeviceInfo DeviceInfo { get { return this._deviceInfo; } }

    public SyclComputingEventArgs(DeviceInfo deviceInfo) {
      this._deviceInfo = deviceInfo;
    }
  }

  /// <summary>
  /// Delegate used to perform arbitrary 3D cellular render calculation.
  /// </summary>
  public delegate NativeResult Cellular3D_RenderDelegate(List<string> deviceIds,
    float[] heightmap,
    float[] gapmap,
    float[] hashmap,
    Cellular3D.Parameters parameters,
    InteropBridge bridge);

  /// <summary>
  /// Represents a delegate used to compute the color transport simulation on a set of terrain data.
  /// This delegate specifies how to simulate the transportation of color material due to
  /// precipitation and flow across a heightmap, accounting for erosion and deposition effects.
  /// </summary>
  public delegate NativeResult ColorTransportSimulationDelegate(List<string> deviceIds,
    float[] heightmap,
    float[] color_r,
    float[] color_g,
    float[] color_b,
    float[] precipitation,
    float[] length,
    ColorTransport.Parameters parameters,
    InteropBridge bridge);

  /// <summary>
  /// Creates a SYCL queue based on the specified device ID.
  /// </summary>
  /// <param name="deviceId">A string that specifies the identifier of the SYCL device to be used.</param>
  /// <param name="interopBridge">The interop bridge used by the native code.</param>
  /// <returns>An IntPtr representing the handle to the created SYCL queue.</returns>
  public delegate IntPtr
    CreateSyclQueueDelegate(string deviceId, InteropBridge interopBridge);

  /// <summary>
  /// Destroys the specified SYCL queue and releases its associated resources.
  /// </summary>
  /// <param name="syclQueue">The handle to the SYCL queue to be destroyed.</param>
  /// <remarks>
  /// Ensure the provided syclQueue handle is valid before invoking this method.
  /// Failure to appropriately manage the lifecycle of a SYCL queue may result in resource leaks.
  /// </remarks>
  public delegate void DestroySyclQueueDelegate(IntPtr syclQueue);

  /// <summary>
  /// Represents the type of the device supported in the SYCL framework. This determines
  /// the hardware capabilities and role of the device in executing computations.
  /// </summary>
  /// <remarks>
  /// The <see cref="DeviceType" /> enumeration defines the types of hardware devices
  /// available for running computations in the SYCL framework. These include CPU,
  /// GPU, and other specialized accelerators. Selecting the appropriate device type
  /// is essential to optimizing performance and achieving the intended functionality.
  /// </remarks>
  public enum DeviceType {
    /// <summary>
    /// Represents an unidentified or unspecified device type within the SYCL framework.
    /// This value is used when the device type cannot be determined or is not applicable.
    /// </summary>
    /// <remarks>
    /// The "Unknown" value is typically a fallback option in scenarios where a device's type
    /// is unrecognized or cannot be classified within the predefined enumeration values.
    /// </remarks>
    Unknown = 0,

    /// <summary>
    /// Represents the CPU device type, typically used for general-purpose computations.
    /// This device is ideal for CPU-bound tasks or compatibility on systems without GPUs.
    /// </summary>
    Cpu = 1,

    /// <summary>
    /// Represents an accelerated CPU device type used for specific hardware-enhanced computational tasks.
    /// This type combines CPU functionality with acceleration features to improve performance for advanced
    /// workloads.
    /// </summary>
    CpuAccelerated = 2,

    /// <summary>
    /// The numeric values are read straight from native device records, so they must keep matching
    /// the native numbering. GetFirstActiveDevice and GetDeviceIdsByTypes select devices by these
    /// values.
    /// </summary>
    GpuIntegrated = 3,

    /// <summary>
    /// Represents a discrete graphics processing unit (GPU) device type within the SYCL framework.
    /// Discrete GPUs are dedicated graphics cards with their own memory and are typically used
    /// for high-performance computing tasks that require significant parallel processing capabilities.
    /// </summary>
    GpuDiscrete = 4,

    /// <summary>
    /// A native value outside the defined range still lands in the enum field unchanged, but it
    /// matches none of the named types requested by callers.
    /// </summary>
    Accelerator = 5,
    // Members the nodes name
    Nvidia = 6,
    AMD = 7
  }

  /// <summary>
  /// Represents a delegate for performing dune simulation on a heightmap and associated maps.
  /// </summary>
  /// <remarks>
  /// This delegate is used to perform terrain deformation simulations based on parameters specified and SYCL interoperability.
  /// It is designed to account for heightmap adjustments, emitter, removal, sand, and wear maps as part of the simulation.
  /// </remarks>
  public delegate NativeResult DuneSimulationDelegate(List<string> deviceIds,
    float[] heightmap,
    float[] emitter,
    float[] removal,
    float[] sand,
    float[] wear,
    Arrakis.Parameters parameters,
    float[] parametersArray,
    InteropBridge bridge);

  /// <summary>
  /// Represents a method used to perform flow simulation on a terrain or environment map using a set of input data.
  /// This delegate abstracts the computation process for terrain flow simulation, taking into account terrain elevation (`heightmap`),
  /// flow data (`flowmap`), precipitation data, and simulation parameters. Additionally, it allows for interoperation between
  /// synchronous and asynchronous execution states through the `InteropBridge`.
  /// </summary>
  /// <param name="deviceIds">A collection of device identifiers to perform the simulation.</param>
  /// <param name="heightmap">A 1D array representing the terrain heightmap, stored as a 2D grid in a flattened format.</param>
  /// <param name="flowmap">An output array representing computed flow values, stored as a 2D grid in a flattened format.</param>
  /// <param name="precipitation">An array representing precipitation data. Can be null if not used.</param>
  /// <param name="parameters">Parameters controlling the flow simulation such as resolution, bounds, power values, filtering, and smoothing iterations.</param>
  /// <param name="bridge">An interop bridge for handling cancellation tokens and logging during simulation.</param>
  /// <returns>A <see cref="NativeResult" /> representing the result of the flow simulation process.</returns>
  public delegate NativeResult FlowSimulationDelegate(List<string> deviceIds,
    float[] heightmap,
    float[] flowmap,
    float[] precipitation,
    Flow.Parameters parameters,
    InteropBridge bridge);

  /// <summary>
  /// Frees the memory allocated for the specified device info (<see cref="DeviceInfo" />) object.
  /// </summary>
  /// <param name="deviceInfo">A pointer to the device info (<see cref="DeviceInfo" />) object to be freed.</param>
  public delegate void FreeDeviceInfoDelegate(IntPtr deviceInfo);

  /// <summary>
  /// Frees the memory allocated for a devices array.
  /// </summary>
  /// <param name="devicesArray">A pointer to the devices array to be freed.</param>
  public delegate void FreeDevicesDelegate(IntPtr devicesArray);

  /// <summary>
  /// Frees the memory allocated for the specified C-style string.
  /// </summary>
  /// <param name="cStr">A pointer to the C-style string to be freed.</param>
  public delegate void FreeStringDelegate(IntPtr cStr);

  /// <summary>
  /// Retrieves the amount of available device memory associated with the specified SYCL queue.
  /// </summary>
  /// <param name="syclQueue">A pointer to the SYCL queue for which the available device memory is queried.</param>
  /// <returns>The amount of available device memory in bytes.</returns>
  public delegate long GetAvailableDeviceMemoryDelegate(IntPtr syclQueue);

  /// <summary>
  /// Retrieves the relaxed amount of available device memory associated with the specified SYCL queue.
  /// </summary>
  /// <param name="syclQueue">A pointer to the SYCL queue for which the available device memory is queried.</param>
  /// <returns>The available device memory, in bytes, on the specified SYCL queue.</returns>
  public delegate long GetAvailableDeviceMemoryRelaxedDelegate(IntPtr syclQueue);

  /// <summary>
  /// Retrieves detailed information about the specified SYCL device.
  /// </summary>
  /// <param name="syclQueue">An intptr representing the SYCL device for which information is to be retrieved.</param>
  /// <returns>An intptr containing detailed information about the specified SYCL device.</returns>
  public delegate IntPtr GetDeviceInfoDelegate(IntPtr syclQueue);

  /// <summary>
  /// Retrieves available devices.
  /// </summary>
  /// <remarks>
  /// This method is used to enumerate all available devices that can perform computations, providing
  /// information in the form of an array pointer. It also includes problem reporting and verbosity
  /// settings for deeper debugging insights.
  /// </remarks>
  /// <param name="devicesArray">A pointer to the array of device handles. This array is populated by the method.</param>
  /// <param name="count">Outputs the total number of devices found.</param>
  /// <param name="problemsCStr">Returns any problem messages encountered while detecting devices, formatted as a C-style string.</param>
  /// <param name="verbose">Indicates whether detailed diagnostic messages should be included.</param>
  /// <param name="interopBridge">
  /// The interop bridge (<see cref="InteropBridge" />) handling native operations and cancellation
  /// checks.
  /// </param>
  public delegate void
    GetDevicesDelegate(out IntPtr devicesArray,
      out int count,
      out IntPtr problemsCStr,
      bool verbose,
      InteropBridge interopBridge);

  /// <summary>
  /// Defines a delegate that applies a median filter to an array of floating-point numbers using specified parameters and interop bridge utilities.
  /// </summary>
  /// <param name="deviceIds">A list of string identifiers representing the devices on which the median filter operation should be executed.</param>
  /// <param name="data">An array of floating-point values to be processed; this array is modified in place to contain the result.</param>
  /// <param name="parameters">A structure containing the parameters for the median filter operation, including dimensions, radius, bounds, etc.</param>
  /// <param name="interopBridge">An instance of the <see cref="InteropBridge" /> class that facilitates cancellation, reporting, and interop operations.</param>
  /// <returns>A <see cref="NativeResult" /> enumeration indicating the result of the operation: undefined error, successful completion, or cancellation.</returns>
  public delegate NativeResult MedianFilterDelegate(List<string> deviceIds,
    float[] data,
    MedianFilter.Parameters parameters,
    InteropBridge interopBridge);

  /// <summary>
  /// Represents a delegate for the Mesh Rasterizer's tangent space computation logic.
  /// </summary>
  /// <remarks>
  /// This delegate is utilized to perform tangent-space normal calculations for a 3D mesh against a heightmap.
  /// It takes a list of device IDs to determine on which hardware devices the operation should run, and it includes
  /// mechanisms for process control, logging, and parameterized rendering. The goal of this process is to compute
  /// 2D warp and 3D normal map values that represent the alignment and direction of the mesh relative to the heightmap.
  /// </remarks>
  public delegate NativeResult MeshRasterizer_ComputeTangentSpaceNormalsDelegate(List<string> deviceIds,
    IntPtr mesh,
    float[] heightmap,
    float[] normalmap_r,
    float[] normalmap_g,
    float[] normalmap_b,
    [Out]
    Vector2[] warpmap,
    MeshRasterizer.Parameters parameters,
    InteropBridge bridge);

  /// <summary>
  /// Represents a delegate for the mesh rasterization function that renders a heightmap and
  /// a corresponding hashmap using a mesh. This function is typically used for operations involving
  /// terrain generation or other tasks requiring high-performance SYCL-based computations.
  /// </summary>
  /// <remarks>
  /// This delegate operates in conjunction with the MeshRasterizer_RenderMesh function,
  /// allowing callers to attach custom utilities and interop bridge implementations.
  /// Depending on the NativeResult returned, it communicates the success or failure of the operation,
  /// including specific code indicating errors at various levels.
  /// </remarks>
  public delegate NativeResult MeshRasterizer_RenderMeshDelegate(List<string> deviceIds,
    IntPtr mesh,
    float[] heightmap,
    float[] hashmap,
    MeshRasterizer.Parameters parameters,
    InteropBridge bridge);

  /// <summary>
  /// Represents a delegate for rendering a 3D mesh onto a map using triplanar displacement and native interop support.
  /// </summary>
  /// <remarks>
  /// This delegate is utilized to integrate native libraries and GPU-based processing to perform high-performance
  /// mesh rendering with triplanar displacement. It supports cancellation mechanisms and provides feedback via logging
  /// and native result encoding. This can be applied across a variety of computations that require mesh rasterization,
  /// including heightmap generation and advanced graphical effects.
  /// </remarks>
  public delegate NativeResult
    MeshRasterizer_RenderMeshWithTriplanarDisplacementDelegate(List<string> deviceIds,
      IntPtr mesh,
      float[] heightmap,
      float[] displacementYZ,
      float[] displacementXZ,
      float[] displacementXY,
      MeshRasterizer.Parameters parameters,
      InteropBridge bridge);

  /// Represents a method for rendering a point cloud using a graphical processing unit (GPU).
  /// The delegate includes parameters for point data, depth, height, and texture information,
  /// as well as a list of device identifiers for the rendering operation.
  /// <remarks>
  /// This method leverages native interop for high-performance computations. The bridge parameter
  /// provides support for cancellation and logging, essential for long-running or managed operations.
  /// </remarks>
  public delegate NativeResult MeshRasterizer_RenderPointCloudDelegate(List<string> deviceIds,
    Vector3[] points,
    float[] heightmap,
    float[] hashmap,
    float[] texture_r,
    float[] texture_g,
    float[] texture_b,
    MeshRasterizer.Parameters parameters,
    InteropBridge bridge);

  /// <summary>
  /// Represents a delegate method for simulating parallel erosion using a set of terrain maps and parameters.
  /// </summary>
  /// <remarks>
  /// This delegate corresponds to the ParallelErosionSimulation function in the native library.
  /// It simulates the flow and erosion of terrain height, deposition, and wear over multiple devices with controllable parameters (<see cref="ParallelErosion.Parameters" />) and using optional interop (<see cref="InteropBridge" />) for logging
  /// and cancellation.
  /// </remarks>
  public delegate NativeResult ParallelErosionSimulationDelegate(List<string> deviceIds,
    float[] heightmap,
    float[] precipitationMask,
    float[] flowmap,
    float[] depositionmap,
    float[] deposition2map,
    float[] wearmap,
    ParallelErosion.Parameters parameters,
    InteropBridge bridge);

  /// <summary>
  /// Represents a method for performing shading computations on a terrain's heightmap by
  /// leveraging multiple devices and specific shading parameters.
  /// </summary>
  /// <param name="deviceIds">
  /// A list of device IDs indicating the target devices for performing native computations.
  /// </param>
  /// <param name="heightmap">
  /// The terrain's heightmap represented as an array of floating-point values.
  /// </param>
  /// <param name="diffuse">
  /// An array representing the diffuse map of the terrain, which determines light scattering intensity.
  /// </param>
  /// <param name="shadowmap">
  /// An array representing the shadow map of the terrain, which describes shadow intensity.
  /// </param>
  /// <param name="aomap">
  /// An array representing the ambient occlusion map of the terrain.
  /// </param>
  /// <param name="light_r">
  /// An array representing the red component of light color applied in the shading.
  /// </param>
  /// <param name="light_g">
  /// An array representing the green component of light color applied in the shading.
  /// </param>
  /// <param name="light_b">
  /// An array representing the blue component of light color applied in the shading.
  /// </param>
  /// <param name="texture_r">
  /// The red channel of the texture data to overlay on the terrain.
  /// </param>
  /// <param name="texture_g">
  /// The green channel of the texture data to overlay on the terrain.
  /// </param>
  /// <param name="texture_b">
  /// The blue channel of the texture data to overlay on the terrain.
  /// </param>
  /// <param name="parameters">
  /// Parameters governing the shading computation, including azimuth, cross height,
  /// compute quality, and image size.
  /// </param>
  /// <param name="interopBridge">
  /// An instance of the <see cref="InteropBridge" /> for handling cancellation and logging
  /// during the computation.
  /// </param>
  /// <returns>
  /// A <see cref="NativeResult" /> indicating the outcome of the computation, such as success or failure.
  /// </returns>
  public delegate NativeResult ShadeDelegate(List<string> deviceIds,
    float[] heightmap,
    float[] diffuse,
    float[] shadowmap,
    float[] aomap,
    float[] light_r,
    float[] light_g,
    float[] light_b,
    float[] texture_r,
    float[] texture_g,
    float[] texture_b,
    NativeLighting.Parameters parameters,
    InteropBridge interopBridge);

  /// <summary>
  /// Represents a method for performing "ShadeX" calculations, combining shading,
  /// lighting, and texture information within a heightmap.
  /// </summary>
  /// <param name="deviceIds">
  /// A list of device identifiers used for executing the computation.
  /// </param>
  /// <param name="heightmap">
  /// A one-dimensional array representing heightmap data in grid order.
  /// </param>
  /// <param name="diffuse">
  /// A one-dimensional array representing diffuse maps in grid order.
  /// </param>
  /// <param name="shadowmap">
  /// A one-dimensional array representing shadow maps in grid order.
  /// </param>
  /// <param name="aomap">
  /// A one-dimensional array representing ambient occlusion maps in grid order.
  /// </param>
  /// <param name="light_r">
  /// A one-dimensional array representing red channel light data in grid order.
  /// </param>
  /// <param name="light_g">
  /// A one-dimensional array representing green channel light data in grid order.
  /// </param>
  /// <param name="light_b">
  /// A one-dimensional array representing blue channel light data in grid order.
  /// </param>
  /// <param name="texture_r">
  /// A one-dimensional array representing the red texture channel data in grid order.
  /// </param>
  /// <param name="texture_g">
  /// A one-dimensional array representing the green texture channel data in grid order.
  /// </param>
  /// <param name="texture_b">
  /// A one-dimensional array representing the blue texture channel data in grid order.
  /// </param>
  /// <param name="parameters">
  /// An instance of <see cref="NativeLightingX.Parameters" />, defining configurational
  /// details for lighting calculations.
  /// </param>
  /// <param name="interopBridge">
  /// An instance of <see cref="InteropBridge" />, used for managing interop operations,
  /// logging, and cancellation functionality.
  /// </param>
  /// <returns>
  /// Returns a <see cref="NativeResult" /> indicating the status of the computation
  /// (e.g., success, failure, or cancelled).
  /// </returns>
  public delegate NativeResult ShadeXDelegate(List<string> deviceIds,
    float[] heightmap,
    float[] diffuse,
    float[] shadowmap,
    float[] aomap,
    float[] light_r,
    float[] light_g,
    float[] light_b,
    float[] texture_r,
    float[] texture_g,
    float[] texture_b,
    NativeLightingX.Parameters parameters,
    InteropBridge interopBridge);

  /// <summary>
  /// Represents a method for performing spectral embedding calculations on a heightmap using SYCL (Single-source
  /// heterogeneous programming language) and native interop support.
  /// </summary>
  /// <param name="deviceIds">A list of device identifiers for selecting the SYCL-enabled devices to be used in the calculation.</param>
  /// <param name="heightmap">A single-dimensional array containing the input heightmap data.</param>
  /// <param name="target">A single-dimensional array to store the output spectral embedding results.</param>
  /// <param name="target_mask">A single-dimensional mask array that specifies masked locations for the spectral embedding operation.</param>
  /// <param name="parameters">The configuration parameters to guide the spectral embedding computation.</param>
  /// <param name="bridge">An interop bridge used to interface with and execute computations on the native or SYCL device.</param>
  /// <returns>A <see cref="NativeResult" /> indicating the success, failure, or cancellation status of the operation.</returns>
  public delegate NativeResult SpectralEmbeddingDelegate(List<string> deviceIds,
    float[] heightmap,
    float[] target,
    float[] target_mask,
    SpectralEmbedding.Parameters parameters,
    InteropBridge bridge);

  /// <summary>
  /// Represents a delegate for rendering a terrain texture overlay, including optional displacement and road textures,
  /// using parameters and data arrays such as heightmaps, texture channels, constraint values, 
  /// and vector nodes defining the road layout. This function supports cancellation and logging through the <see cref="InteropBridge" />.
  /// </summary>
  /// <param name="deviceIds">List of device IDs used to execute this function in parallel.</param>
  /// <param name="heightmap">Height data of the terrain as a one-dimensional array of floats representing heights at grid points.</param>
  /// <param name="textureR">Red channel data for the terrain texture.</param>
  /// <param name="textureG">Green channel data for the terrain texture.</param>
  /// <param name="textureB">Blue channel data for the terrain texture.</param>
  /// <param name="roadTextureR">Red channel data for optional road texture.</param>
  /// <param name="roadTextureG">Green channel data for optional road texture.</param>
  /// <param name="roadTextureB">Blue channel data for optional road texture.</param>
  /// <param name="displacement">Optional displacement data array for prominence of elevated features.</param>
  /// <param name="roadmask">Optional data representing a predefined road mask.</param>
  /// <param name="nodes_data">Vector2 data defining the path of a road or related nodes across which textures will be rendered.</param>
  /// <param name="parameters">Parameters for road rendering, including resolution, prominence, width, height, smoothness, and texture usage options.</param>
  /// <param name="bridge">The interop bridge for managing cancellation and logging operations.</param>
  /// <returns>A <see cref="NativeResult" /> that indicates the success, failure, or cancellation of the operation, or that an error occurred.</returns>
  public delegate NativeResult SplineTools_RenderRoadDelegate(List<string> deviceIds,
    float[] heightmap,
    float[] textureR,
    float[] textureG,
    float[] textureB,
    float[] roadTextureR,
    float[] roadTextureG,
    float[] roadTextureB,
    float[] displacement,
    float[] roadmask,
    Vector2[] nodes_data,
    Road.Parameters parameters,
    InteropBridge bridge);

  /// <summary>
  /// Represents a method used for rendering river splines on a heightmap using SYCL technology.
  /// This includes data representations for the terrain, depth, deposition,
  /// migration, and channel maps, along with parameters and data used for computing
  /// the splines effectively on designated compute units.
  /// </summary>
  public delegate NativeResult SplineTools_Rivers_RenderDelegate(List<string> deviceIds,
    float[] heightmap,
    float[] heightmapReference,
    float[] depthmap,
    float[] depositionmap,
    float[] migrationmap,
    float[] channelmap,
    Vector2[] nodes_data,
    Rivers.Parameters parameters,
    InteropBridge bridge);

  /// <summary>
  /// Represents a method that computes the sunlight integral for a given heightmap across one or more devices.
  /// This delegate facilitates interop bridging for native/SYCL computations and handles parameters such as terrain elevation,
  /// lighting intensity, and quality settings.
  /// </summary>
  /// <remarks>
  /// The sun light integral computation is primarily used in scenarios involving terrain rendering, shading or
  /// environment layout adjustment where directional light intensity lighting values need high precision.
  /// It is essential to pass valid device identifiers available for computation.
  /// The interop bridge ensures device-specific operations like memory transfers are properly allocated.
  /// Expected operation success is represented by a specific execution outcome.
  /// </remarks>
  /// <param name="deviceIds">
  /// A list containing identifiers for devices, such as GPUs or accelerators,
  /// compliant for processing the computation task.
  /// </param>
  /// <param name="heightmap">
  /// An array representing the terrain height values. These are typically distributed uniformly across the terrain grid.
  /// </param>
  /// <param name="sunLightIntegral">
  /// An array for holding the output values representing the computed sunlight integral across the terrain.
  /// </param>
  /// <param name="parameters">
  /// Contains configuration details for the computation, such as opening azimuth and cross-height values,
  /// quality settings, and image resolution size.
  /// </param>
  /// <param name="interopBridge">
  /// Provides the interop bridge responsible for handling cross-platform computation between managed environments
  /// and native SYCL implementations, including cancel support and logging mechanism.
  /// </param>
  /// <returns>
  /// A <see cref="NativeResult" /> indicating the computation outcome, including success, cancellation,
  /// or undefined errors.
  /// </returns>
  public delegate NativeResult SunLightIntegralDelegate(List<string> deviceIds,
    float[] heightmap,
    float[] sunLightIntegral,
    NativeLighting.Parameters parameters,
    InteropBridge interopBridge);

  /// <summary>
  /// Defines a method which generates a 3D texture from the heightmap data using specified parameters and interop settings.
  /// </summary>
  /// <remarks>
  /// This delegate is used in conjunction with native computation frameworks that enable hardware-accelerated
  /// texture generation. It involves communication between managed and unmanaged code using the provided InteropBridge.
  /// This method is part of the SYCL-based runtime framework for GPU processing.
  /// </remarks>
  public delegate NativeResult Texture3D_GenerateDelegate(List<string> deviceIds,
    float[] heightmap,
    float[] texture,
    Texture3D.Parameters parameters,
    InteropBridge bridge);

  /// <summary>
  /// Represents a function pointer delegate for processing heightmaps using a thermal shaping technique.
  /// This is primarily used to manage thermal processing operations on native device memory within the
  /// SYCL computing ecosystem.
  /// </summary>
  public delegate NativeResult ThermalShaper_ProcessDelegate(List<string> deviceIds,
    float[] heightmap,
    float[] intensity,
    ThermalShaper.Parameters parameters,
    InteropBridge bridge);

  /// Represents a delegate method for simulating thermal erosion over a Heightmap.
  /// This method is used to compute material deposition, wear, hash, and surface area
  /// resulting from thermal erosion. It accounts for talus angle constraints and optional
  /// sediment removal maps.
  public delegate NativeResult ThermalSimulation3Delegate(List<string> deviceIds,
    float[] heightmap,
    float[] loose,
    float[] wear,
    float[] debrisHash,
    float[]? loose_in,
    float[] area,
    float[] sedimentRemoval,
    Thermal3.Parameters parameters,
    InteropBridge interopBridge);

  /// Represents a delegate function type used for executing thermal erosion simulations
  /// on a terrain heightmap under thermal simulation conditions, factoring in material
  /// deposition, wear, and surface area calculations.
  /// This delegate allows customizable simulation behavior through provided parameters,
  /// including thresholds for thermal erosion, wear, and noise distribution.
  public delegate NativeResult ThermalSimulationDelegate(List<string> deviceIds,
    float[] heightmap,
    float[] deposition,
    float[] wear,
    float[] area,
    float[] sedimentRemoval,
    Thermal2.Parameters parameters,
    InteropBridge interopBridge);

  /// <summary>
  /// Native form of MedianFilterDelegate: the device id list is replaced by the selected queue
  /// pointer. Blittable float arrays are pinned and passed by address, so values written by native
  /// code appear in the managed array.
  /// </summary>
  private delegate NativeResult MedianFilterNative(
    IntPtr syclQueue,
    float[] data,
    MedianFilter.Parameters parameters,
    InteropBridge interopBridge);

  /// <summary>
  /// Native form of ShadeDelegate. All ten float arrays are passed by address, so the native code
  /// reads and writes the caller's arrays directly.
  /// </summary>
  private delegate NativeResult ShadeNative(
    IntPtr syclQueue,
    float[] heightmap,
    float[] diffuse,
    float[] shadowmap,
    float[] aomap,
    float[] light_r,
    float[] light_g,
    float[] light_b,
    float[] texture_r,
    float[] texture_g,
    float[] texture_b,
    NativeLighting.Parameters parameters,
    InteropBridge interopBridge);

  /// <summary>
  /// Native form of ShadeXDelegate, identical to the Shade form except for the NativeLightingX
  /// parameter structure.
  /// </summary>
  private delegate NativeResult ShadeXNative(
    IntPtr syclQueue,
    float[] heightmap,
    float[] diffuse,
    float[] shadowmap,
    float[] aomap,
    float[] light_r,
    float[] light_g,
    float[] light_b,
    float[] texture_r,
    float[] texture_g,
    float[] texture_b,
    NativeLightingX.Parameters parameters,
    InteropBridge interopBridge);

  /// <summary>
  /// Native form of SunLightIntegralDelegate; the output array is written in place through its
  /// pinned address.
  /// </summary>
  private delegate NativeResult SunLightIntegralNative(
    IntPtr syclQueue,
    float[] heightmap,
    float[] sunLightIntegral,
    NativeLighting.Parameters parameters,
    InteropBridge interopBridge);

  /// <summary>
  /// Native form of ThermalSimulationDelegate, taking the queue pointer first and Thermal2
  /// parameters by value.
  /// </summary>
  private delegate NativeResult ThermalSimulationNative(
    IntPtr syclQueue,
    float[] heightmap,
    float[] deposition,
    float[] wear,
    float[] area,
    float[] sedimentRemoval,
    Thermal2.Parameters parameters,
    InteropBridge interopBridge);

  /// <summary>
  /// Native form of ColorTransportSimulationDelegate; its argument order must match the wrapper's
  /// forwarding order exactly.
  /// </summary>
  private delegate NativeResult ColorTransportNative(
    IntPtr syclQueue,
    float[] heightmap,
    float[] color_r,
    float[] color_g,
    float[] color_b,
    float[] precipitation,
    float[] length,
    ColorTransport.Parameters parameters,
    InteropBridge bridge);

  /// <summary>
  /// Native form of FlowSimulationDelegate; the flow map is filled in place.
  /// </summary>
  private delegate NativeResult FlowNative(
    IntPtr syclQueue,
    float[] heightmap,
    float[] flowmap,
    float[] precipitation,
    Flow.Parameters parameters,
    InteropBridge bridge);

  /// <summary>
  /// Native form of ParallelErosionSimulationDelegate; its flow, deposition and wear arrays are
  /// written in place.
  /// </summary>
  private delegate NativeResult ParallelErosionNative(
    IntPtr syclQueue,
    float[] heightmap,
    float[] precipitationMask,
    float[] flowmap,
    float[] depositionmap,
    float[] deposition2map,
    float[] wearmap,
    ParallelErosion.Parameters parameters,
    InteropBridge bridge);

  /// <summary>
  /// Native form of MeshRasterizer_RenderPointCloudDelegate. Vector3 is blittable, so the point
  /// array is passed by address like the float arrays.
  /// </summary>
  private delegate NativeResult PointCloudNative(
    IntPtr syclQueue,
    Vector3[] points,
    float[] heightmap,
    float[] hashmap,
    float[] texture_r,
    float[] texture_g,
    float[] texture_b,
    MeshRasterizer.Parameters parameters,
    InteropBridge bridge);

  /// <summary>
  /// Native form of MeshRasterizer_RenderMeshDelegate. The mesh pointer is passed through without
  /// marshaling.
  /// </summary>
  private delegate NativeResult RenderMeshNative(
    IntPtr syclQueue,
    IntPtr mesh,
    float[] heightmap,
    float[] hashmap,
    MeshRasterizer.Parameters parameters,
    InteropBridge bridge);

  /// <summary>
  /// Native form of MeshRasterizer_RenderMeshWithTriplanarDisplacementDelegate; its argument order
  /// matches the wrapper's.
  /// </summary>
  private delegate NativeResult TriplanarDisplacementNative(
    IntPtr syclQueue,
    IntPtr mesh,
    float[] heightmap,
    float[] displacementYZ,
    float[] displacementXZ,
    float[] displacementXY,
    MeshRasterizer.Parameters parameters,
    InteropBridge bridge);

  /// <summary>
  /// Native form of MeshRasterizer_ComputeTangentSpaceNormalsDelegate. Out marks the Vector2 warp
  /// map as written by native code.
  /// </summary>
  private delegate NativeResult TangentNormalsNative(
    IntPtr syclQueue,
    IntPtr mesh,
    float[] heightmap,
    float[] normalmap_r,
    float[] normalmap_g,
    float[] normalmap_b,
    [Out] Vector2[] warpmap,
    MeshRasterizer.Parameters parameters,
    InteropBridge bridge);

  /// <summary>
  /// Native form of Cellular3D_RenderDelegate; its argument order matches the wrapper's.
  /// </summary>
  private delegate NativeResult Cellular3DNative(
    IntPtr syclQueue,
    float[] heightmap,
    float[] gapmap,
    float[] hashmap,
    Cellular3D.Parameters parameters,
    InteropBridge bridge);

  /// <summary>
  /// Native form of ThermalShaper_ProcessDelegate; the heightmap is changed in place.
  /// </summary>
  private delegate NativeResult ThermalShaperNative(
    IntPtr syclQueue,
    float[] heightmap,
    float[] intensity,
    ThermalShaper.Parameters parameters,
    InteropBridge bridge);

  /// <summary>
  /// Native form of SplineTools_RenderRoadDelegate. The Vector2 node array is passed by address.
  /// </summary>
  private delegate NativeResult RoadNative(
    IntPtr syclQueue,
    float[] heightmap,
    float[] textureR,
    float[] textureG,
    float[] textureB,
    float[] roadTextureR,
    float[] roadTextureG,
    float[] roadTextureB,
    float[] displacement,
    float[] roadmask,
    Vector2[] nodes_data,
    Road.Parameters parameters,
    InteropBridge bridge);

  /// <summary>
  /// Native form of SplineTools_Rivers_RenderDelegate; the reference heightmap is passed alongside
  /// the heightmap being changed.
  /// </summary>
  private delegate NativeResult RiversNative(
    IntPtr syclQueue,
    float[] heightmap,
    float[] heightmapReference,
    float[] depthmap,
    float[] depositionmap,
    float[] migrationmap,
    float[] channelmap,
    Vector2[] nodes_data,
    Rivers.Parameters parameters,
    InteropBridge bridge);

  /// <summary>
  /// Native form of DuneSimulationDelegate. The extra float array, which may be null, follows the
  /// parameter structure in the same position as in the public delegate.
  /// </summary>
  private delegate NativeResult DuneNative(
    IntPtr syclQueue,
    float[] heightmap,
    float[] emitter,
    float[] removal,
    float[] sand,
    float[] wear,
    Arrakis.Parameters parameters,
    float[]? sourceDataArray,
    InteropBridge bridge);

  /// <summary>
  /// Native form of Texture3D_GenerateDelegate; the texture array is filled in place.
  /// </summary>
  private delegate NativeResult Texture3DNative(
    IntPtr syclQueue,
    float[] heightmap,
    float[] texture,
    Texture3D.Parameters parameters,
    InteropBridge bridge);

  /// <summary>
  /// Native form of SpectralEmbeddingDelegate; its argument order matches the wrapper's.
  /// </summary>
  private delegate NativeResult SpectralEmbeddingNative(
    IntPtr syclQueue,
    float[] heightmap,
    float[] target,
    float[] target_mask,
    SpectralEmbedding.Parameters parameters,
    InteropBridge bridge);

  /// <summary>
  /// Native form of ThermalSimulation3Delegate; loose_in may be null, as in the public delegate.
  /// </summary>
  private delegate NativeResult ThermalSimulation3Native(
    IntPtr syclQueue,
    float[] heightmap,
    float[] loose,
    float[] wear,
    float[] debrisHash,
    float[]? loose_in,
    float[] area,
    float[] sedimentRemoval,
    Thermal3.Parameters parameters,
    InteropBridge bridge);
}
