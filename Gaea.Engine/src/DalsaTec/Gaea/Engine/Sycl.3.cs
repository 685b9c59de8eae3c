/*
 * Loads one native interop library per path and binds its exported kernels and device functions to
 * typed delegates. NativeBridge.Open returns the cached bridge for a path that loaded
 * successfully; otherwise it builds a new one, whose LoadFailed may be set. Each Device holds a
 * counted reference through AddRef and Release, and the last Release frees the library and drops
 * it from the cache. KernelTable and InteropExports are plain holders filled once in the bridge
 * constructor and read by Run and the device helpers.
 */
using System.Runtime.InteropServices;
using DalsaTec.Gaea.Engine;
using Serilog;

namespace DalsaTec.Gaea.Engine;

public static partial class Sycl
{
	/// <summary>
	/// Some fields carry a 2 suffix but are bound to the export without it; for example,
	/// MedianFilter2 is bound to the export MedianFilter.
	/// </summary>
	private class KernelTable
	{
		public MedianFilterNative? MedianFilter2;
		public ShadeNative? Shade2;
		public ShadeXNative? ShadeX2;
		public SunLightIntegralNative? SunLightIntegral2;
		public ThermalSimulationNative? ThermalSimulation2;
		public ColorTransportSimulationNative? ColorTransportSimulation2;
		public FlowSimulationNative? FlowSimulation2;
		public ParallelErosionSimulationNative? ParallelErosionSimulation2;
		public MeshRasterizerPointCloudNative? MeshRasterizerRenderPointCloud;
		public MeshRasterizerRenderMeshNative? MeshRasterizerRenderMesh;
		public MeshRasterizerTriplanarNative? MeshRasterizerRenderMeshWithTriplanarDisplacement;
		public MeshRasterizerTangentNormalsNative? MeshRasterizerComputeTangentSpaceNormals;
		public Cellular3DRenderNative? Cellular3DRender;
		public ThermalShaperProcessNative? ThermalShaperProcess;
		public SplineToolsRoadNative? SplineToolsRenderRoad;
		public SplineToolsRiversNative? SplineToolsRiversRender;
		public DuneSimulationNative? DuneSimulation2;
		public Texture3DGenerateNative? Texture3DGenerate;
		public SpectralEmbeddingNative? SpectralEmbedding2;
		public ThermalSimulation3Native? ThermalSimulation32;
	}

	/// <summary>
	/// Device-management functions used for queue creation, device enumeration, freeing native
	/// allocations and memory queries.
	/// </summary>
	private class InteropExports
	{
		public CreateSyclQueueDelegate? CreateSyclQueue;
		public DestroySyclQueueDelegate? DestroySyclQueue;
		public GetDevicesDelegate? GetDevices;
		public FreeDevicesDelegate? FreeDevices;
		public GetDeviceInfoDelegate? GetDeviceInfo;
		public FreeDeviceInfoDelegate? FreeDeviceInfo;
		public FreeStringDelegate? FreeString;
		public GetAvailableDeviceMemoryDelegate? GetAvailableDeviceMemory;
		public GetAvailableDeviceMemoryRelaxedDelegate? GetAvailableDeviceMemoryRelaxed;
	}

	private class NativeBridge
	{
		private readonly KernelTable _kernels;
		private readonly InteropExports _exports;
		private bool _disposed;
		private readonly NativeLibraryHandle _interopWrapperHandle;
		private int _referenceCount;
		private string _path;
		private readonly bool _loadFailed;

		public KernelTable Kernels => _kernels;
		public InteropExports Exports => _exports;
		public bool LoadFailed => _loadFailed;

		/// <summary>
		/// All exports are resolved eagerly. If any single one is missing, GetDelegate throws, the
		/// exception is logged, the library handle is freed and LoadFailed is set, so a library
		/// lacking one export is rejected as a whole. When the handle itself is invalid, Kernels
		/// and Exports stay null, which is why callers check LoadFailed before touching them.
		/// </summary>
		private NativeBridge(string path)
		{
			try
			{
				_interopWrapperHandle = new NativeLibraryHandle(path);

				_loadFailed = _interopWrapperHandle.IsInvalid;

				if (!_interopWrapperHandle.IsInvalid)
				{
					_kernels = new KernelTable()
					{
						MedianFilter2 = GetDelegate<MedianFilterNative>(_interopWrapperHandle, "MedianFilter"),
						Shade2 = GetDelegate<ShadeNative>(_interopWrapperHandle, "Shade"),
						ShadeX2 = GetDelegate<ShadeXNative>(_interopWrapperHandle, "ShadeX"),
						SunLightIntegral2 = GetDelegate<SunLightIntegralNative>(_interopWrapperHandle, "SunLightIntegral"),
						ThermalSimulation2 = GetDelegate<ThermalSimulationNative>(_interopWrapperHandle, "ThermalSimulation"),
						ColorTransportSimulation2 = GetDelegate<ColorTransportSimulationNative>(_interopWrapperHandle, "ColorTransportSimulation"),
						FlowSimulation2 = GetDelegate<FlowSimulationNative>(_interopWrapperHandle, "FlowSimulation"),
						ParallelErosionSimulation2 = GetDelegate<ParallelErosionSimulationNative>(_interopWrapperHandle, "ParallelErosionSimulation"),
						MeshRasterizerRenderPointCloud = GetDelegate<MeshRasterizerPointCloudNative>(_interopWrapperHandle, "MeshRasterizer_RenderPointCloud"),
						MeshRasterizerRenderMesh = GetDelegate<MeshRasterizerRenderMeshNative>(_interopWrapperHandle, "MeshRasterizer_RenderMesh"),
						MeshRasterizerRenderMeshWithTriplanarDisplacement = GetDelegate<MeshRasterizerTriplanarNative>(_interopWrapperHandle, "MeshRasterizer_RenderMeshWithTriplanarDisplacement"),
						MeshRasterizerComputeTangentSpaceNormals = GetDelegate<MeshRasterizerTangentNormalsNative>(_interopWrapperHandle, "MeshRasterizer_ComputeTangentSpaceNormals"),
						Cellular3DRender = GetDelegate<Cellular3DRenderNative>(_interopWrapperHandle, "Cellular3D_Render"),
						ThermalShaperProcess = GetDelegate<ThermalShaperProcessNative>(_interopWrapperHandle, "ThermalShaper_Process"),
						SplineToolsRenderRoad = GetDelegate<SplineToolsRoadNative>(_interopWrapperHandle, "SplineTools_RenderRoad"),
						SplineToolsRiversRender = GetDelegate<SplineToolsRiversNative>(_interopWrapperHandle, "SplineTools_Rivers_Render"),
						DuneSimulation2 = GetDelegate<DuneSimulationNative>(_interopWrapperHandle, "DuneSimulation"),
						Texture3DGenerate = GetDelegate<Texture3DGenerateNative>(_interopWrapperHandle, "Texture3D_Generate"),
						SpectralEmbedding2 = GetDelegate<SpectralEmbeddingNative>(_interopWrapperHandle, "SpectralEmbedding"),
						ThermalSimulation32 = GetDelegate<ThermalSimulation3Native>(_interopWrapperHandle, "ThermalSimulation3"),
					};

					_exports = new InteropExports()
					{
						CreateSyclQueue = GetDelegate<CreateSyclQueueDelegate>(_interopWrapperHandle, "CreateSyclQueue"),
						DestroySyclQueue = GetDelegate<DestroySyclQueueDelegate>(_interopWrapperHandle, "DestroySyclQueue"),
						GetDevices = GetDelegate<GetDevicesDelegate>(_interopWrapperHandle, "GetDevices"),
						FreeDevices = GetDelegate<FreeDevicesDelegate>(_interopWrapperHandle, "FreeDevices"),
						GetDeviceInfo = GetDelegate<GetDeviceInfoDelegate>(_interopWrapperHandle, "GetDeviceInfo"),
						FreeDeviceInfo = GetDelegate<FreeDeviceInfoDelegate>(_interopWrapperHandle, "FreeDeviceInfo"),
						FreeString = GetDelegate<FreeStringDelegate>(_interopWrapperHandle, "FreeString"),
						GetAvailableDeviceMemory = GetDelegate<GetAvailableDeviceMemoryDelegate>(_interopWrapperHandle, "GetAvailableDeviceMemory"),
						GetAvailableDeviceMemoryRelaxed = GetDelegate<GetAvailableDeviceMemoryRelaxedDelegate>(_interopWrapperHandle, "GetAvailableDeviceMemoryRelaxed"),
					};
				}

				_path = path;
			}
			catch (Exception exception)
			{
				Log.Warning(exception, "Failed to load or locate exports on {InteropLibrary}", path);
				_loadFailed = true;
				_interopWrapperHandle?.Dispose();
			}
		}

		public static NativeBridge Open(string path)
		{
			// Failed loads are not cached, so each Open on a failing path tries to load it again
			// and logs again.
			if (!_cachedInstances.TryGetValue(path, out var instance))
			{
				instance = new NativeBridge(path);
				if (!instance._loadFailed)
					_cachedInstances.Add(path, instance);
			}

			return instance;
		}

		public void AddRef()
		{
			// A new bridge starts with a count of zero; the Device constructor adds the first
			// reference.
			Interlocked.Add(ref _referenceCount, 1);
		}

		public void Release()
		{
			// When the count reaches zero, the library is freed and its cache entry removed. A
			// later Open on the same path then loads a new instance instead of returning the
			// disposed one.
			var v = Interlocked.Add(ref _referenceCount, -1);
			if (v == 0)
			{
				Dispose();
				_cachedInstances.Remove(_path);
			}
		}

		private static Dictionary<string, NativeBridge> _cachedInstances = new(51);
		
		private static T GetDelegate<T>(NativeLibraryHandle handle, string name) where T : Delegate
		{
			var handlePtr = handle.DangerousGetHandle();
			// A missing name raises an exception either from NativeLibrary.GetExport or from the
			// zero check below. The constructor handles both cases the same way.
			var procAddress = NativeLibrary.GetExport(handlePtr, name);
			if (procAddress == IntPtr.Zero)
				throw new Exception("Failed to load function " + name);

			return (T)Marshal.GetDelegateForFunctionPointer(procAddress, typeof(T));
		}
		
		#region Dispose Pattern
		private void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// Frees the library handle at most once; NativeLibraryHandle.ReleaseHandle calls
		/// NativeLibrary.Free.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				_interopWrapperHandle?.Dispose();
				_disposed = true;
			}
		}

		~NativeBridge()
		{
			Dispose(false);
		}
		#endregion Dispose Pattern
	}
}
