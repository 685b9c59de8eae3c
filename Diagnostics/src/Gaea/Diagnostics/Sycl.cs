/*
 * Loads SYCL native libraries, lists and activates their devices, and runs a thermal benchmark on
 * the first listed active device that completes it. Initialize must run first. It activates the
 * fallback CPU library path through Device.TryActivate and records that device's composite id,
 * which later lookups fall back to. Each activated Device owns a native queue and holds a counted
 * reference on a cached SyclLibrary, whose loaded module is freed when the last reference is
 * released. Active devices live in one shared list, and lookups by composite id and by device type
 * are rebuilt after each add or remove. Benchmark calls go through runOnDevices, which raises
 * ComputingStarted and ComputingFinished around each attempt.
 */
using Gaea.Diagnostics.SYCL;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Gaea.Diagnostics
{
	/// <summary>
	/// Platform-independent API for safely using SYCL-native functions, including thermal benchmark.
	/// </summary>
	public static class Sycl
	{
		#region Safety features
		/// <summary>
		/// Set once Initialize reaches the end of its try block, even if fallback activation
		/// failed, so later Initialize calls return without retrying.
		/// </summary>
		private static bool isInitialized;
		/// <summary>
		/// True only while Initialize runs; it lets TryActivate accept the fallback path before
		/// isInitialized is set.
		/// </summary>
		private static bool isInitializing;

		/// <summary>
		/// Initializes SYCL and safety features. This method must be called before anything else SYCL-related.
		/// </summary>
		public static void Initialize()
		{
			if (isInitialized) { return; }

			// A second Initialize call made while the first is still running throws.
			if (isInitializing) { throw new InvalidOperationException("Already initializing Sycl!"); }
			isInitializing = true;

			try
			{
				// TryActivate tries each entry of AotLibraryPaths in order; true means a device
				// was added to activeDevices.
				bool success = Device.TryActivate("dll/AdaptiveCpp/cpu-no-cache");
				// TryActivate rejects every other id before initialization, so the only active
				// device here is the one just added. Its composite id is stored, not the requested
				// library path.
				if (success) { fallbackDeviceId = activeDevices[0].DeviceInfo.Id; } else { Log.Error("Failed to activate fallback device."); }
				isInitialized = true;

				if (IsUsingAotFallback) Log.Warning("Initialized SYCL using AdaptiveCpp AOT fallback. JIT compilation is widely preferred.");
			}
			finally
			{
				// Clears the flag even when activation throws, so Initialize can be called again;
				// isInitialized stays false in that case.
				isInitializing = false;
			}
		}

		/// <summary>
		/// Public mutable field; TryActivate sets it to true only when the fallback device came
		/// from the second entry of AotLibraryPaths.
		/// </summary>
		public static bool IsUsingAotFallback = false;

		/// <summary>
		/// Composite id of the fallback device; null until Initialize activates it.
		/// </summary>
		private static string? fallbackDeviceId { get; set; }

		public static bool HasFallbackDevice => fallbackDeviceId is not null;

		/// <summary>
		/// Derived indexes over activeDevices; they are replaced wholesale by updateLookups, never
		/// edited in place.
		/// </summary>
		private static ILookup<string, Device>? devicesById;
		private static ILookup<DeviceType, Device>? devicesByDeviceType;

		/// <summary>
		/// The lookups are snapshots, so every change to activeDevices must be followed by
		/// updateLookups.
		/// </summary>
		private static void adddAsActive(Device device)
		{
			activeDevices.Add(device);
			updateLookups();
		}

		/// <summary>
		/// Returns false when no active device has this composite id.
		/// </summary>
		private static bool tryRemoveFromActive(string deviceId)
		{
			Device? device = devicesById[deviceId].FirstOrDefault();
			if (device is not null)
			{
				activeDevices.Remove(device);
				updateLookups();
				return true;
			}
			else { return false; }
		}

		/// <summary>
		/// Rebuilds both lookups from scratch. An ILookup indexed with a missing key yields an
		/// empty sequence rather than throwing, which the FirstOrDefault callers rely on.
		/// </summary>
		private static void updateLookups()
		{
			devicesById = activeDevices.ToLookup(d => d.DeviceInfo.Id, d => d);
			devicesByDeviceType = activeDevices.ToLookup(d => d.DeviceInfo.DeviceType, d => d);
		}

		/// <summary>
		/// Copies the DeviceInfo values into a new list in activation order, so callers cannot
		/// change the active set through it.
		/// </summary>
		public static List<DeviceInfo> GetActiveDevices()
		{
			List<DeviceInfo> list = new(activeDevices.Count);
			foreach (Device device in activeDevices)
			{
				list.Add(device.DeviceInfo);
			}
			return list;
		}

		/// <summary>
		/// Checks the types in the order given and returns the first active device of the earliest
		/// type that has one. With (GpuDiscrete, Cpu) and only a CPU active, the CPU is returned.
		/// If nothing matches, or no types are passed, the fallback device is used.
		/// </summary>
		public static DeviceInfo GetFirstActiveDevice(params DeviceType[] deviceTypes)
		{
			Device? device = null;
			foreach (DeviceType dt in deviceTypes)
			{
				device = devicesByDeviceType[dt].FirstOrDefault();
				if (device is not null) { break; }
			}
			// This path needs the fallback device to be active.
			if (device == null) { device = devicesById[fallbackDeviceId].FirstOrDefault(); }

			return device.DeviceInfo;
		}

		/// <summary>
		/// The single list of active devices, in activation order; both lookups are derived from
		/// it.
		/// </summary>
		private static readonly List<Device> activeDevices = new List<Device>();

		#endregion Safety features

		#region Static API

		#region Discovery
		/// <summary>
		/// Same listing with the collected problem text discarded.
		/// </summary>
		public static List<DeviceInfo> GetAvailableDevices(bool verbose = false)
		{
			string problems;
			return GetAvailableDevices(out problems, verbose);
		}
		/// <summary>
		/// Lists devices from every configured library without activating any. Each library is
		/// opened from the cache, asked for a native device array, read element by element, and the
		/// array is then handed back to it to free.
		/// </summary>
		public static List<DeviceInfo> GetAvailableDevices(out string problems, bool verbose = false)
		{

			bool hasFallback = false;
			problems = string.Empty;
			// The capacity only preallocates; more devices still fit.
			List<DeviceInfo> dInfos = new(100);
			foreach (var item in syclLibraryPaths)
			{
				SyclLibrary libraryToUse = SyclLibrary.Open(item.Value);
				// Libraries that failed to load are skipped here; the constructor already logged
				// why.
				if (libraryToUse.isInvalid) { continue; }
				libraryToUse.SyclUtilityFunctions.GetDevices(out IntPtr ptr, out int count, out IntPtr problemsCStr, verbose, InteropBridge.defaultInteropBridge);

				// Elements are read as a contiguous array laid out like the marshalled DeviceInfo,
				// so element i starts at ptr + i * size. With a size of 48, element 2 would start
				// at ptr + 96.
				int infoSize = Marshal.SizeOf<DeviceInfo>();
				for (int i = 0; i < count; i++)
				{
					IntPtr currentPtr = IntPtr.Add(ptr, i * infoSize);
					DeviceInfo thisInfo = Marshal.PtrToStructure<DeviceInfo>(currentPtr);
					string libraryId = item.Key;
					// Joins library key, type, backend, vendor, name and native id with
					// apostrophes, e.g. "dll'Cpu'<backend>'<vendor>'<name>'<id>". TryActivate
					// builds the same format, so this can be compared with fallbackDeviceId.
					string deviceId = $"{libraryId}'{thisInfo.DeviceType.ToString()}'{thisInfo.BackendName}'{thisInfo.VendorName}'{thisInfo.DeviceName}'{thisInfo.Id}";
					bool isFallbackDevice = deviceId == fallbackDeviceId;
					hasFallback |= isFallbackDevice;
					bool requiresDriverUpdate = thisInfo.RequiresDriverUpdate;
					// Rebuilt so the managed copy carries the composite id, the library key and
					// the fallback flag instead of the native values.
					DeviceInfo adjustedInfo = new DeviceInfo(
						libraryId: libraryId,
						deviceType: thisInfo.DeviceType,
						backendName: thisInfo.BackendName,
						vendorName: thisInfo.VendorName,
						deviceName: thisInfo.DeviceName,
						id: deviceId,
						isFallbackDevice: isFallbackDevice,
						requiresDriverUpdate: requiresDriverUpdate);
					dInfos.Add(adjustedInfo);
				}

				// The text is copied into a managed string before the same library that allocated
				// the buffer frees it.
				if (problemsCStr != IntPtr.Zero)
				{
					string problemsManaged = Marshal.PtrToStringAnsi(problemsCStr);
					libraryToUse.SyclUtilityFunctions.FreeString(problemsCStr);
					// A newline is added only when both sides are non-empty, so the joined text
					// has no leading or doubled separators.
					if (problems.Length > 0 && problemsManaged.Length > 0)
					{
						problems += "\n";
					}
					problems += problemsManaged;
				}

				// Open returns the cached instance for a valid library, so the array is freed by
				// the library that produced it.
				SyclLibrary.Open(item.Value).SyclUtilityFunctions.FreeDevices(ptr);
			}
			return dInfos;
		}
		#endregion

		#region Functions

		/// <summary>
		/// A delegate type to manage the creation of SYCL queues.
		/// </summary>
		/// <remarks>Lifetime of a queue should be managed by SyclQueueHandle.</remarks>
		/// <param name="deviceId"></param>
		/// <returns></returns>
		public delegate IntPtr CreateSyclQueueDelegate(string deviceId, InteropBridge interopBridge);

		/// <summary>
		/// A delegate type to manage the destruction of SYCL queues.
		/// </summary>
		/// <remarks>Lifetime of a queue should be managed by SyclQueueHandle.</remarks>
		/// <param name="syclQueue"></param>
		/// <returns></returns>
		public delegate void DestroySyclQueueDelegate(IntPtr syclQueue);

		/// <summary>
		/// A delegate type to represent a function that retrieves an array of available SYCL devices along with the number of devices retrieved
		/// and a potential C string that contains collected problems.
		/// </summary>
		/// <param name="devicesArray"></param>
		/// <param name="count"></param>
		/// <param name="problemsCStr"></param>
		/// <returns></returns>
		public delegate void GetDevicesDelegate(out IntPtr devicesArray, out int count, out IntPtr problemsCStr, bool verbose, InteropBridge interopBridge);

		/// <summary>
		/// A delegate type to manage the freeing of the device array obtained by native code.
		/// </summary>
		/// <param name="devicesArray"></param>
		/// <returns></returns>
		public delegate void FreeDevicesDelegate(IntPtr devicesArray);

		/// <summary>
		/// A delegate type to manage the freeing of C strings obtained by native code.
		/// </summary>
		/// <param name="cStr"></param>
		/// <returns></returns>
		public delegate void FreeStringDelegate(IntPtr cStr);

		/// <summary>
		/// A delegate for retrieving information about the SYCL device which is associated with the SYCL queue provided as input.
		/// </summary>
		/// <param name="queue"></param>
		/// <remarks>Lifetime of a queue should be managed by SyclQueueHandle.</remarks>
		/// <returns></returns>
		public delegate IntPtr GetDeviceInfoDelegate(IntPtr syclQueue);

		/// <summary>
		/// A delegate for freeing device information obtained from native code.
		/// </summary>
		/// <param name="cStr"></param>
		/// <returns></returns>
		public delegate void FreeDeviceInfoDelegate(IntPtr deviceInfo);

		/// <summary>
		/// A delegate for retrieving the available device memory associated with the SYCL queue provided as input.
		/// </summary>
		/// <param name="syclQueue"></param>
		/// <returns></returns>
		public delegate long GetAvailableDeviceMemoryDelegate(IntPtr syclQueue);

		/// <summary>
		/// A delegate for retrieving the relaxed available device memory associated with the SYCL queue provided as input.
		/// </summary>
		/// <param name="syclQueue"></param>
		/// <returns></returns>
		public delegate long GetAvailableDeviceMemoryRelaxedDelegate(IntPtr syclQueue);

		/// <summary>
		/// Public form takes composite device ids and lets the wrapper choose the device.
		/// </summary>
		public delegate NativeResult ThermalBenchmarkWithTransferDelegate(List<string> deviceIds, float[] input, float[] output, int resolution, int blurIterations, int benchmarkIterations, out double result, InteropBridge bridge);

		/// <summary>
		/// Table of device-selecting wrappers, exposed through Sycl.Functions.
		/// </summary>
		public class SyclFunctions
		{
			public ThermalBenchmarkWithTransferDelegate ThermalBenchmarkWithTransfer;
		}

		/// <summary>
		/// Raw native form that takes a queue pointer directly.
		/// </summary>
		public delegate NativeResult ThermalBenchmarkWithTransferInternalDelegate(IntPtr syclQueue, float[] input, float[] output, int resolution, int blurIterations, int benchmarkIterations, out double result, InteropBridge bridge);

		/// <summary>
		/// Reachable only through a SyclLibrary instance.
		/// </summary>
		private class SyclFunctionsInternal
		{
			public ThermalBenchmarkWithTransferInternalDelegate ThermalBenchmarkWithTransferInternal;
		}

		/// <summary>
		/// One delegate per native export, bound in the SyclLibrary constructor.
		/// GetAvailableMemory2 is bound to the export named GetAvailableDeviceMemory.
		/// </summary>
		private class SyclUtilityFunctions
		{
			public CreateSyclQueueDelegate CreateQueue;
			public DestroySyclQueueDelegate DestroyQueue;
			public GetDevicesDelegate GetDevices;
			public FreeDevicesDelegate FreeDevices;
			public GetDeviceInfoDelegate GetDeviceInfo;
			public FreeDeviceInfoDelegate FreeDeviceInfo;
			public FreeStringDelegate FreeString;
			public GetAvailableDeviceMemoryDelegate GetAvailableMemory2;
			public GetAvailableDeviceMemoryRelaxedDelegate GetAvailableMemoryRelaxed;
		}

		#endregion
		#region Nested classes
		/// <summary>
		/// One loaded native library with its bound delegate tables, cached per path and
		/// reference-counted by Devices. A library that fails to load or bind becomes a mock whose
		/// isInvalid is true.
		/// </summary>
		private class SyclLibrary
		{
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			private readonly SyclFunctionsInternal syclFunctionsInternal;
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			private readonly SyclUtilityFunctions syclUtilityFunctions;

			/// <summary>
			/// Static cache keyed by load path. Only valid libraries are stored, so an invalid path
			/// is constructed again on every Open.
			/// </summary>
			private static Dictionary<string, SyclLibrary> syclLibraries = new Dictionary<string, SyclLibrary>(20);

			public SyclFunctionsInternal SyclFunctionsInternal => syclFunctionsInternal;
			public SyclUtilityFunctions SyclUtilityFunctions => syclUtilityFunctions;

			private LibraryHandle libraryHandle;

			private string libraryPath;

			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			private readonly bool isMock;

			public bool isInvalid => isMock;
			private bool disposed = false;
			/// <summary>
			/// Number of Devices using this library; the Device constructor raises it and
			/// Device.Dispose lowers it.
			/// </summary>
			private int isContextRequiredCounter = 0;
			private SyclLibrary(string path)
			{
				try
				{
					// LibraryHandle catches load failures itself, so a missing file gives an
					// invalid handle here rather than an exception.
					libraryHandle = new LibraryHandle(path);
					isMock = libraryHandle.IsInvalid;
					if (!libraryHandle.IsInvalid)
					{

						// GetNativeFunction throws for a missing export, which lands in the catch
						// below and turns the whole library into a mock.
						syclFunctionsInternal = new SyclFunctionsInternal
						{
							ThermalBenchmarkWithTransferInternal = GetNativeFunction<ThermalBenchmarkWithTransferInternalDelegate>(libraryHandle, "ThermalBenchmarkWithTransfer"),
						};
						syclUtilityFunctions = new SyclUtilityFunctions
						{
							CreateQueue = GetNativeFunction<CreateSyclQueueDelegate>(libraryHandle, "CreateSyclQueue"),
							DestroyQueue = GetNativeFunction<DestroySyclQueueDelegate>(libraryHandle, "DestroySyclQueue"),
							GetDevices = GetNativeFunction<GetDevicesDelegate>(libraryHandle, "GetDevices"),
							FreeDevices = GetNativeFunction<FreeDevicesDelegate>(libraryHandle, "FreeDevices"),
							GetDeviceInfo = GetNativeFunction<GetDeviceInfoDelegate>(libraryHandle, "GetDeviceInfo"),
							FreeDeviceInfo = GetNativeFunction<FreeDeviceInfoDelegate>(libraryHandle, "FreeDeviceInfo"),
							FreeString = GetNativeFunction<FreeStringDelegate>(libraryHandle, "FreeString"),
							GetAvailableMemory2 = GetNativeFunction<GetAvailableDeviceMemoryDelegate>(libraryHandle, "GetAvailableDeviceMemory"),
							GetAvailableMemoryRelaxed = GetNativeFunction<GetAvailableDeviceMemoryRelaxedDelegate>(libraryHandle, "GetAvailableDeviceMemoryRelaxed")
						};
					}
					// Assigned only on success; Release uses it to remove the cache entry.
					libraryPath = path;
				}
				catch (Exception e)
				{
					Log.Warning(e, "Exception while trying to load SYCL library: \"{path}\".This is normal behavior if the library is not present on this computer.", path);
					isMock = true;
					// Frees the module if it loaded before an export lookup failed.
					libraryHandle?.Dispose();
				}
			}

			/// <summary>
			/// Returns the cached instance when there is one, otherwise constructs one and caches
			/// it only if valid. Invalid instances are returned too, so callers must check
			/// isInvalid.
			/// </summary>
			public static SyclLibrary Open(string libraryPath)
			{
				if (!syclLibraries.TryGetValue(libraryPath, out SyclLibrary? syclLibrary))
				{
					syclLibrary = new SyclLibrary(libraryPath);
					if (!syclLibrary.isInvalid)
					{
						syclLibraries.Add(libraryPath, syclLibrary);
					}
				}
				return syclLibrary;
			}

			/// <summary>
			/// Registers usage of the underlying library, preventing (safe) disposal until that usage ceases.
			/// </summary>
			public void AddReference()
			{
				// Interlocked keeps the count correct when devices are created or disposed on
				// different threads.
				Interlocked.Add(ref isContextRequiredCounter, 1);
			}

			/// <summary>
			/// Unregisters a usage of the underlying library and applies (safe) disposal immediately if there are no outstanding usages.
			/// </summary>
			public void Release()
			{
				// Interlocked.Add returns the new value, so only the call that brings it to 0
				// disposes. With two devices on one library, the first Release leaves 1 and the
				// second unloads it.
				int left = Interlocked.Add(ref isContextRequiredCounter, -1);
				if (left == 0)
				{
					Dispose();
					// Dropping the cache entry makes the next Open load the library afresh instead
					// of returning a disposed instance.
					syclLibraries.Remove(libraryPath);
				}
			}

			private static TDelegate GetNativeFunction<TDelegate>(LibraryHandle library, string functionName) where TDelegate : Delegate
			{
				// NativeLibrary.GetExport throws EntryPointNotFoundException for an unknown name,
				// so the zero check is a second guard.
				IntPtr functionPtr = NativeLibrary.GetExport(library.DangerousGetHandle(), functionName);
				if (functionPtr == IntPtr.Zero)
					throw new Exception("Function not found in the library: " + functionName);

				// The delegate wraps a raw pointer into the module and must not be called after
				// the LibraryHandle is freed.
				return Marshal.GetDelegateForFunctionPointer<TDelegate>(functionPtr);
			}

			/// <summary>
			/// Reached through Release when the count hits zero; the finalizer takes the other
			/// path.
			/// </summary>
			private void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}

			protected virtual void Dispose(bool disposing)
			{
				// The disposed flag makes repeated calls harmless.
				if (!disposed)
				{
					if (disposing)
					{

					}
					// Runs on both paths; disposing the SafeHandle unloads the module.
					libraryHandle?.Dispose();
					disposed = true;
				}
			}

			~SyclLibrary()
			{
				Dispose(false);
			}
		}

		/// <summary>
		/// Filled by native code through PtrToStructure and rebuilt in managed code with composite
		/// ids. Field order and MarshalAs attributes fix the layout native arrays are read with, so
		/// reordering or adding fields changes how they are read.
		/// </summary>
		public struct DeviceInfo
		{
#pragma warning disable CS0414
			/// <summary>
			/// LPStr reads each string field as a pointer to a null-terminated ANSI string.
			/// </summary>
			[MarshalAs(UnmanagedType.LPStr)]
			public string _libraryId;
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			private readonly DeviceType deviceType;
			[MarshalAs(UnmanagedType.LPStr)]
			private string backendName;
			[MarshalAs(UnmanagedType.LPStr)]
			private string? vendorName;
			[MarshalAs(UnmanagedType.LPStr)]
			private string? deviceName;
			[MarshalAs(UnmanagedType.LPStr)]
			private string? id;
			/// <summary>
			/// I1 maps each bool to one byte instead of the default four-byte Win32 BOOL.
			/// </summary>
			[MarshalAs(UnmanagedType.I1)]
			private bool isFallbackDevice;

			[MarshalAs(UnmanagedType.I1)]
			private bool requiresDriverUpdate;
#pragma warning restore
			public readonly DeviceType DeviceType => deviceType;
			public string? LibraryId => _libraryId;
			public string? BackendName => backendName;
			public string? VendorName => vendorName;
			public string? DeviceName => deviceName;
			public string? Id => id;
			public bool IsFallbackDevice => isFallbackDevice;
			public bool RequiresDriverUpdate => requiresDriverUpdate;
			/// <summary>
			/// requiresDriverUpdate defaults to false for callers that omit it.
			/// </summary>
			public DeviceInfo(string? libraryId, DeviceType deviceType, string? backendName, string? vendorName, string? deviceName, string? id, bool isFallbackDevice, bool requiresDriverUpdate = false)
			{
				_libraryId = libraryId;
				this.deviceType = deviceType;
				this.backendName = backendName;
				this.vendorName = vendorName;
				this.deviceName = deviceName;
				this.id = id;
				this.isFallbackDevice = isFallbackDevice;
				this.requiresDriverUpdate = requiresDriverUpdate;
			}
		}
		#endregion

		#region Wrappers for native functions
		/// <summary>
		/// Shortcut to Device's static wrapper table.
		/// </summary>
		public static SyclFunctions Functions => Device.SyclFunctions;

		/// <summary>
		/// Native code supplies the underlying integer, so order matters: Unknown is 0, Cpu is 1,
		/// and so on.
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

		private const string AdaptiveCppBackend = "AdaptiveCpp";
		private const string CpuNoCacheTarget = "cpu-no-cache";

		/// <summary>
		/// Maps a library key to its load path. Discovery walks every entry, and TryActivate
		/// resolves the prefix of a non-fallback id through it.
		/// </summary>
		internal static readonly Dictionary<string, string> syclLibraryPaths = new Dictionary<string, string>() { { "dll", "dll/AdaptiveCpp/cpu-no-cache" } };

		/// <summary>
		/// Tried in order for the fallback; success with the second entry marks AOT fallback.
		/// </summary>
		private static readonly string[] AotLibraryPaths = ["dll/AdaptiveCpp/cpu-no-cache", "AotDevice"];

		/// <summary>
		/// Collects ids of active devices of the given types, in argument order and then activation
		/// order, skipping devices that need a driver update. A type passed twice yields its ids
		/// twice.
		/// </summary>
		public static List<string> GetDeviceIdsByTypes(params DeviceType[] deviceTypes)
		{
			List<string> deviceIds = new(30);
			foreach (var dt in deviceTypes)
			{
				foreach (var d in devicesByDeviceType[dt])
				{
					if (d.DeviceInfo.RequiresDriverUpdate)
					{
						continue;
					}
					else if (d is not null) deviceIds.Add(d.DeviceInfo.Id);
				}
			}
			deviceIds.TrimExcess();
			return deviceIds;
		}

		/// <summary>
		/// Resolved through the active lookup, so the fallback device must be active.
		/// </summary>
		public static DeviceInfo FallbackDeviceInfo => devicesById[fallbackDeviceId].FirstOrDefault().DeviceInfo;
		#endregion
		#endregion Static API

		#region Events
		public class SyclComputingEventArgs : EventArgs
		{
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			private readonly DeviceInfo deviceInfo;
			public DeviceInfo DeviceInfo => deviceInfo;
			public SyclComputingEventArgs(DeviceInfo deviceInfo)
			{
				this.deviceInfo = deviceInfo;
			}
		}
		/// <summary>
		/// Raised with a null sender around each attempt in runOnDevices; handlers run
		/// synchronously on the calling thread and delay the next attempt.
		/// </summary>
		public static event EventHandler<SyclComputingEventArgs>? ComputingStarted;
		public static event EventHandler<SyclComputingEventArgs>? ComputingFinished;

		private static void onComputingStarted(DeviceInfo deviceInfo)
		{
			ComputingStarted?.Invoke(null, new SyclComputingEventArgs(deviceInfo));
		}
		private static void onComputingFinished(DeviceInfo deviceInfo)
		{
			ComputingFinished?.Invoke(null, new SyclComputingEventArgs(deviceInfo));
		}
		#endregion

		#region Device class
		/// <summary>
		/// Pairs a native queue with the SyclLibrary that created it and keeps that library
		/// referenced while alive. Only TryActivate creates instances and registers them in
		/// activeDevices; Dispose removes them.
		/// </summary>
		public class Device : IDisposable
		{
			public static SyclFunctions SyclFunctions => syclFunctions;

			/// <summary>
			/// The method group binds the private static wrapper below.
			/// </summary>
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			private static readonly SyclFunctions syclFunctions = new SyclFunctions
			{
				ThermalBenchmarkWithTransfer = ThermalBenchmarkWithTransfer
			};
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			private DeviceInfo deviceInfo;

			SyclQueueHandle syclQueue = null;
			private SyclLibrary syclLibrary = null;

			/// <summary>
			/// The id string passed to TryActivate; re-activation after a backend failure uses it,
			/// and TryActivate matches repeated requests against it.
			/// </summary>
			private string? requestedId;

			private bool disposed = false;

			private Device(DeviceInfo deviceInfo, SyclQueueHandle queue, SyclLibrary library)
			{
				syclLibrary = library;
				syclQueue = queue;
				this.DeviceInfo = deviceInfo;
				// Keeps the module loaded while this queue exists; Dispose balances it with
				// Release.
				syclLibrary.AddReference();
			}

			/// <summary>
			/// Wrapper for the native ThermalBenchmarkWithTransfer function. Runs the benchmark on the first of the given devices that completes it.
			/// </summary>
			/// <param name="deviceIds"></param>
			/// <param name="input"></param>
			/// <param name="output"></param>
			/// <param name="resolution"></param>
			/// <param name="blurIterations"></param>
			/// <param name="benchmarkIterations"></param>
			/// <param name="result"></param>
			/// <param name="bridge"></param>
			/// <returns>The native result of the last attempted device.</returns>
			private static NativeResult ThermalBenchmarkWithTransfer(List<string> deviceIds, float[] input, float[] output, int resolution, int blurIterations, int benchmarkIterations, out double result, InteropBridge bridge)
			{
				// Initial value left in result if no device runs the native call.
				double benchmarkResult = 9.9999999999999e12;
				// The lambda captures benchmarkResult, so each attempt overwrites it and the
				// caller gets the value from the last device that ran.
				NativeResult success = runOnDevices(deviceIds, (queue, library) => library.SyclFunctionsInternal.ThermalBenchmarkWithTransferInternal(queue, input, output, resolution, blurIterations, benchmarkIterations, out benchmarkResult, bridge), "ThermalBenchmarkWithTransfer");
				result = benchmarkResult;
				return success;
			}

			/// <summary>
			/// Tries the ids in order and returns at the first Success or Cancelled; unknown or
			/// inactive ids are skipped. An empty list, no active ids, or failures on every device
			/// all return UndefinedError.
			/// </summary>
			private static NativeResult runOnDevices(List<string> deviceIds, Func<IntPtr, SyclLibrary, NativeResult> operation, string operationName)
			{
				bool noSupportedDevices = true;
				foreach (var id in deviceIds)
				{
					Device device = devicesById[id].FirstOrDefault();
					if (device is null) { continue; }

					noSupportedDevices = false;

					// The raw queue handle is used without extra referencing, so the device must
					// not be disposed during the call.
					var assignedContainer = device.syclQueue.DangerousGetHandle();
					var assignedLibrary = device.syclLibrary;
					// The events bracket failed attempts as well as successful ones.
					onComputingStarted(device.DeviceInfo);
					NativeResult success = operation(assignedContainer, assignedLibrary);
					onComputingFinished(device.DeviceInfo);

					switch (success)
					{
						case NativeResult.UndefinedError:
							Log.Error($"Undefined error occurred with {device.DeviceInfo.DeviceName}+{device.DeviceInfo.BackendName}. Trying again.");
							// For the cuda backend the device is disposed and re-created from its
							// requested id, or its composite id, to get a fresh queue. This
							// attempt is not repeated; the loop moves to the next id.
							if (device.DeviceInfo.BackendName == "cuda") { TryDeactivate(id); TryActivate(device.requestedId ?? id); }
							break;
						case NativeResult.InsufficientDeviceMemory:
							// Insufficient memory alone does not re-create the device.
							Log.Warning($"SYCL kernel launch failed with {device.DeviceInfo.DeviceName}+{device.DeviceInfo.BackendName}, insufficient device memory. Trying the next device.");
							break;
						case NativeResult.DeviceMemoryAllocationFailed:
							Log.Error($"Failed to allocate device memory for {device.DeviceInfo.DeviceName}+{device.DeviceInfo.BackendName}. Trying the next device.");
							if (device.DeviceInfo.BackendName == "cuda") { TryDeactivate(id); TryActivate(device.requestedId ?? id); }
							break;
						case NativeResult.BackendError:
							Log.Error($"Backend error occurred with {device.DeviceInfo.DeviceName}+{device.DeviceInfo.BackendName}. Trying again.");
							if (device.DeviceInfo.BackendName == "cuda") { TryDeactivate(id); TryActivate(device.requestedId ?? id); }
							break;
						// Cancelled ends the loop like Success, so no other device is tried.
						case NativeResult.Success:
						case NativeResult.Cancelled:
							return success;
						default:
							break;
					}
				}
				return NativeResult.UndefinedError;
			}

			#region Factory
			/// <summary>
			/// Returns true if the device is active afterwards. It accepts the fallback library
			/// path, an already active composite or requested id, or "key/device", where key names
			/// a syclLibraryPaths entry and the rest goes to native queue creation.
			/// </summary>
			public static bool TryActivate(string deviceId)
			{
				// Before initialization only the fallback path is accepted, and only while
				// Initialize is running.
				if (!isInitialized && (!isInitializing || deviceId != "dll/AdaptiveCpp/cpu-no-cache"))
					throw new InvalidOperationException($"Cannot validate SYCL device before SYCL initialization (for non-AOT fallback device). Call Sycl.Initialize() first.");

				// Once any active device carries the fallback flag, another fallback request is a
				// no-op.
				if (deviceId == "dll/AdaptiveCpp/cpu-no-cache" && activeDevices.Any(device => device.DeviceInfo.IsFallbackDevice)) { return true; }

				// An already active id, in its composite or its requested form, succeeds without
				// creating a second queue. The lookups are null until the first device is added.
				if (((devicesById is not null) && devicesById[deviceId].Any()) || activeDevices.Any(device => device.requestedId == deviceId)) { return true; }

				string libraryPath;
				if (deviceId == "dll/AdaptiveCpp/cpu-no-cache")
				{
					foreach (string candidate in AotLibraryPaths)
					{
						if (TryCreateDevice("dll", candidate, "dll/AdaptiveCpp/cpu-no-cache"))
						{
							// True only when the second candidate worked; success with the first
							// sets it to false.
							IsUsingAotFallback = candidate == AotLibraryPaths[1];
							return true;
						}
						// Logged after every failed candidate, the last one included.
						Log.Warning("Failed to activate fallback device using library path \"{candidate}\". Trying next library path.", candidate);
					}
					return false;
				}
				else
				{
					// Splits at the first '/'; an id without one is rejected.
					int firstUnderscore = deviceId.IndexOf('/');
					if (firstUnderscore < 0) { return false; }

					// "dll/a/b" gives key "dll" and device section "a/b".
					libraryPath = deviceId.Substring(0, firstUnderscore);
					string sectionToValidate = deviceId.Substring(firstUnderscore + 1);
					// An unknown key returns false without loading anything.
					return syclLibraryPaths.TryGetValue(libraryPath, out string? syclLibraryPath) && TryCreateDevice(libraryPath, syclLibraryPath, sectionToValidate);
				}

				// Opens the library, creates a queue for syclDevice, reads the native info and
				// registers a Device. A failure at the library or queue step returns false and
				// keeps nothing. The invalid queue is disposed here because no Device owns it yet.
				bool TryCreateDevice(string libraryId, string syclLibraryPath, string syclDevice)
				{
					SyclLibrary lib = SyclLibrary.Open(syclLibraryPath);
					if (lib.isInvalid) return false;

					SyclQueueHandle queueHandle = new SyclQueueHandle(lib, syclDevice);
					if (queueHandle.IsInvalid)
					{
						queueHandle.Dispose();
						return false;
					}

					// The native info must be freed by the same library; the finally does this
					// even if marshalling or Device construction throws.
					IntPtr infoPtr = lib.SyclUtilityFunctions.GetDeviceInfo(queueHandle.DangerousGetHandle());
					try
					{
						var tempInfo = Marshal.PtrToStructure<DeviceInfo>(infoPtr);
						// Same composite format as discovery, so discovered ids can be compared
						// with active ones.
						string compositeId = $"{libraryId}'{tempInfo.DeviceType}'{tempInfo.BackendName}'{tempInfo.VendorName}'{tempInfo.DeviceName}'{tempInfo.Id}";
						// Compares the outer requested id, so only fallback-path activations are
						// flagged.
						bool isFallback = deviceId == "dll/AdaptiveCpp/cpu-no-cache";
						var adjustedInfo = new DeviceInfo(
							libraryId: libraryId,
							deviceType: tempInfo.DeviceType,
							backendName: tempInfo.BackendName,
							vendorName: tempInfo.VendorName,
							deviceName: tempInfo.DeviceName,
							id: compositeId,
							isFallbackDevice: isFallback,
							requiresDriverUpdate: tempInfo.RequiresDriverUpdate
						);

						Device device = new Device(adjustedInfo, queueHandle, lib);
						// Stored so later TryActivate calls with the same requested form return
						// early.
						device.requestedId = deviceId;
						adddAsActive(device);
						return true;
					}
					finally
					{
						// We can always free device info because the pointer was allocated in native code.
						// native code is responsible for handling memory management details.
						lib.SyclUtilityFunctions.FreeDeviceInfo(infoPtr);
					}
				}
			}

			/// <summary>
			/// Disposes the active device with this composite id and returns true even if none was
			/// found. The fallback id is refused, so that device stays active.
			/// </summary>
			public static bool TryDeactivate(string deviceId)
			{
				if (deviceId != fallbackDeviceId)
				{
					Device? device = devicesById[deviceId].FirstOrDefault();
					device?.Dispose();
					return true;
				}
				else { return false; }
			}

			/// <summary>
			/// Queries memory through the device's own library and queue, and throws for an id that
			/// is not active.
			/// </summary>
			public static long GetAvailableMemory(string deviceId, bool relaxed = false)
			{
				Device? device = devicesById[deviceId].FirstOrDefault();
				if (device == null) throw new Exception("Device with ID " + deviceId + " not found or is not active.");
				if (relaxed)
				{
					return device.syclLibrary.SyclUtilityFunctions.GetAvailableMemoryRelaxed(device.syclQueue.DangerousGetHandle());
				}
				else
				{
					return device.syclLibrary.SyclUtilityFunctions.GetAvailableMemory2(device.syclQueue.DangerousGetHandle());
				}
			}
			#endregion

			#region Disposal
			public DeviceInfo DeviceInfo { get => deviceInfo; private set => deviceInfo = value; }

			/// <summary>
			/// The device is removed from the active set first so lookups stop returning it. The
			/// queue is destroyed next while the library is still loaded. Release comes last
			/// because it may unload the library the queue's destroy call needs.
			/// </summary>
			public void Dispose()
			{
				tryRemoveFromActive(DeviceInfo.Id);

				Dispose(true);
				GC.SuppressFinalize(this);
				syclLibrary.Release();
			}

			protected virtual void Dispose(bool disposing)
			{
				if (!disposed)
				{
					if (disposing)
					{

					}
					// Destroyed through the SafeHandle; the disposed flag prevents a second
					// destroy.
					syclQueue?.Dispose();
					disposed = true;
				}
			}

			~Device()
			{
				Dispose(false);
			}
			#endregion
		}

		/// <summary>
		/// SafeHandle over a native queue. It keeps the creating SyclLibrary so ReleaseHandle can
		/// call that library's destroy function.
		/// </summary>
		private class SyclQueueHandle : SafeHandle
		{
			private SyclLibrary syclLibrary;
			/// <summary>
			/// Starts at zero and owns the handle. A zero result from CreateQueue leaves it
			/// invalid, which TryCreateDevice checks.
			/// </summary>
			public SyclQueueHandle(SyclLibrary library, string deviceId) : base(IntPtr.Zero, true)
			{
				this.syclLibrary = library;
				this.handle = library.SyclUtilityFunctions.CreateQueue(deviceId, InteropBridge.defaultInteropBridge);
			}

			public override bool IsInvalid => handle == IntPtr.Zero;

			protected override bool ReleaseHandle()
			{
				// SafeHandle calls this once, and only for a valid handle.
				syclLibrary.SyclUtilityFunctions.DestroyQueue(this.handle);
				return true;
			}
		}

		/// <summary>
		/// A safety wrapper for stateful management of native library handles.
		/// </summary>
		private class LibraryHandle : SafeHandle
		{
			/// <summary>
			/// A load failure is logged, not thrown, and the handle stays zero so IsInvalid reports
			/// it.
			/// </summary>
			public LibraryHandle(string libraryPath) : base(IntPtr.Zero, true)
			{
				try
				{
					Log.Verbose("Loading native library: " + libraryPath);
					base.handle = NativeLibrary.Load(libraryPath);
					Log.Verbose("Native library loaded successfully.");
				}
				catch (Exception e)
				{
					Log.Warning(e, "Exception while trying to load SYCL library: \"{path}\". This is normal behavior if the library is not present on this computer.", libraryPath);

				}
			}


			public override bool IsInvalid => handle == IntPtr.Zero;

			protected override bool ReleaseHandle()
			{
				// Unloads the module; no delegate bound from it may be called afterwards.
				NativeLibrary.Free(this.handle);
				return true;
			}
		} 
		#endregion
	}
}
