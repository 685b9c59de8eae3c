/*
 * Routes each named compute kernel to native code on one of several registered devices, and owns
 * the lifetime of a single device's queue. Every entry of the shared SyclFunctions table forwards
 * to Run, which walks a caller-supplied list of device ids in order, invokes the kernel through
 * that device's NativeBridge with the raw queue pointer, and returns on the first Success or
 * Cancelled. Devices are created by TryAddDevice, which opens a bridge, builds a queue and
 * registers the device in the static lookups. Dispose removes the device from those lookups, frees
 * its queue and drops its reference on the shared bridge. Run, TryDeactivate and
 * GetAvailableMemory index _devicesById, so a device must have been added before any of them is
 * called.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using DalsaTec.Gaea.Engine;
using Serilog;

namespace DalsaTec.Gaea.Engine;

public static partial class Sycl
{
	public partial class Device : IDisposable
	{
		#region SyclFunctions
		/// <summary>
		/// Each entry binds a public kernel delegate to Run. The lambda receives the chosen
		/// device's queue pointer and bridge and calls the export of the same kernel on that
		/// bridge, so the caller's arrays reach the native side unchanged and the retry over
		/// devices stays in one place. The nameof string is used only in log messages.
		/// </summary>
		private static readonly SyclFunctions _syclFunctions = new()
		{
			MedianFilter = (List<string> deviceIds, float[] data, DalsaTec.Gaea.Engine.SyclFunctions.MedianFilter.Parameters parameters, InteropBridge interopBridge) =>
				Run(deviceIds, (ptr, iwrapper) => iwrapper.Kernels.MedianFilter2!(ptr, data, parameters, interopBridge), nameof(SyclFunctions.MedianFilter)),
			
			Shade = (List<string> deviceIds, float[] heightmap, float[] diffuse, float[] shadowmap, float[] aomap, float[] light_r, float[] light_g, float[] light_b, float[] texture_r, float[] texture_g, float[] texture_b,
					DalsaTec.Gaea.Engine.SyclFunctions.NativeLighting.Parameters parameters, InteropBridge interopBridge) =>
				Run(deviceIds, (ptr, iwrapper) => iwrapper.Kernels.Shade2!(ptr, heightmap, diffuse, shadowmap, aomap, light_r, light_g, light_b, texture_r, texture_g, texture_b, parameters, interopBridge), nameof(SyclFunctions.Shade)),
				
			ShadeX = (List<string> deviceIds, float[] heightmap, float[] diffuse, float[] shadowmap, float[] aomap, float[] light_r, float[] light_g, float[] light_b, float[] texture_r, float[] texture_g, float[] texture_b,
					DalsaTec.Gaea.Engine.SyclFunctions.NativeLightingX.Parameters parameters, InteropBridge interopBridge) =>
				Run(deviceIds, (ptr, iwrapper) => iwrapper.Kernels.ShadeX2!(ptr, heightmap, diffuse, shadowmap, aomap, light_r, light_g, light_b, texture_r, texture_g, texture_b, parameters, interopBridge), nameof(SyclFunctions.ShadeX)),
			
			SunLightIntegral = (List<string> deviceIds, float[] heightmap, float[] sunLightIntegral,
					DalsaTec.Gaea.Engine.SyclFunctions.NativeLighting.Parameters parameters, InteropBridge interopBridge) =>
				Run(deviceIds, (ptr, iwrapper) => iwrapper.Kernels.SunLightIntegral2!(ptr, heightmap, sunLightIntegral, parameters, interopBridge), nameof(SyclFunctions.SunLightIntegral)), 
			
			ThermalSimulation = (List<string> deviceIds, float[] heightmap, float[] deposition, float[] wear, float[] area, float[] sedimentRemoval,
					DalsaTec.Gaea.Engine.SyclFunctions.Thermal2.Parameters parameters, InteropBridge interopBridge) =>
				Run(deviceIds, (ptr, iwrapper) => iwrapper.Kernels.ThermalSimulation2!(ptr, heightmap, deposition, wear, area, sedimentRemoval, parameters, interopBridge), nameof(SyclFunctions.ThermalSimulation)), 
			
			ColorTransportSimulation = (List<string> deviceIds, float[] heightmap, float[] color_r, float[] color_g, float[] color_b, float[] precipitation, float[] length,
					DalsaTec.Gaea.Engine.SyclFunctions.ColorTransport.Parameters parameters, InteropBridge interopBridge) =>
				Run(deviceIds, (ptr, iwrapper) => iwrapper.Kernels.ColorTransportSimulation2!(ptr, heightmap, color_r, color_g, color_b, precipitation, length, parameters, interopBridge), nameof(SyclFunctions.ColorTransportSimulation)), 
			
			FlowSimulation = (List<string> deviceIds, float[] heightmap, float[] flowmap, float[] precipitation,
					DalsaTec.Gaea.Engine.SyclFunctions.Flow.Parameters parameters, InteropBridge interopBridge) =>
				Run(deviceIds, (ptr, iwrapper) => iwrapper.Kernels.FlowSimulation2!(ptr, heightmap, flowmap, precipitation, parameters, interopBridge), nameof(SyclFunctions.FlowSimulation)), 
			
			ParallelErosionSimulation = (List<string> deviceIds, float[] heightmap, float[] precipitationMask, float[] flowmap, float[] depositionmap, float[] deposition2map, float[] wearmap, 
					DalsaTec.Gaea.Engine.SyclFunctions.ParallelErosion.Parameters parameters, InteropBridge interopBridge) =>
				Run(deviceIds, (ptr, iwrapper) => iwrapper.Kernels.ParallelErosionSimulation2!(ptr, heightmap, precipitationMask, flowmap, depositionmap, deposition2map, wearmap, parameters, interopBridge), nameof(SyclFunctions.ParallelErosionSimulation)), 
			
			MeshRasterizer_RenderPointCloud = (List<string> deviceIds, Vector3[] points, float[] heightmap, float[] hashmap, float[] texture_r, float[] texture_g, float[] texture_b,
					DalsaTec.Gaea.Engine.SyclFunctions.MeshRasterizer.Parameters parameters, InteropBridge interopBridge) =>
				Run(deviceIds, (ptr, iwrapper) => iwrapper.Kernels.MeshRasterizerRenderPointCloud!(ptr, points, heightmap, hashmap, texture_r, texture_g, texture_b, parameters, interopBridge), nameof(SyclFunctions.MeshRasterizer_RenderPointCloud)), 
			
			MeshRasterizer_RenderMesh = (List<string> deviceIds, nint mesh, float[] heightmap, float[] hashmap,
					DalsaTec.Gaea.Engine.SyclFunctions.MeshRasterizer.Parameters parameters, InteropBridge interopBridge) =>
				Run(deviceIds, (ptr, iwrapper) => iwrapper.Kernels.MeshRasterizerRenderMesh!(ptr, mesh, heightmap, hashmap, parameters, interopBridge), nameof(SyclFunctions.MeshRasterizer_RenderMesh)), 
			
			MeshRasterizer_RenderMeshWithTriplanarDisplacement = (List<string> deviceIds, nint mesh, float[] heightmap, float[] displacementYZ, float[] displacementXZ, float[] displacementXY,
					DalsaTec.Gaea.Engine.SyclFunctions.MeshRasterizer.Parameters parameters, InteropBridge interopBridge) =>
				Run(deviceIds, (ptr, iwrapper) => iwrapper.Kernels.MeshRasterizerRenderMeshWithTriplanarDisplacement!(ptr, mesh, heightmap, displacementYZ, displacementXZ, displacementXY, parameters, interopBridge), nameof(SyclFunctions.MeshRasterizer_RenderMeshWithTriplanarDisplacement)), 
			
			MeshRasterizer_ComputeTangentSpaceNormals = (List<string> deviceIds, nint mesh, float[] heightmap, float[] normalmap_r, float[] normalmap_g, float[] normalmap_b, [Out] Vector2[] warpmap,
					DalsaTec.Gaea.Engine.SyclFunctions.MeshRasterizer.Parameters parameters, InteropBridge interopBridge) =>
				Run(deviceIds, (ptr, iwrapper) => iwrapper.Kernels.MeshRasterizerComputeTangentSpaceNormals!(ptr, mesh, heightmap, normalmap_r, normalmap_g, normalmap_b, warpmap, parameters, interopBridge), nameof(SyclFunctions.MeshRasterizer_ComputeTangentSpaceNormals)), 
			
			Cellular3D_Render = (List<string> deviceIds, float[] heightmap, float[] gapmap, float[] hashmap,
					DalsaTec.Gaea.Engine.SyclFunctions.Cellular3D.Parameters parameters, InteropBridge interopBridge) =>
				Run(deviceIds, (ptr, iwrapper) => iwrapper.Kernels.Cellular3DRender!(ptr, heightmap, gapmap, hashmap, parameters, interopBridge), nameof(SyclFunctions.Cellular3D_Render)), 
			
			ThermalShaper_Process = (List<string> deviceIds, float[] heightmap, float[] intensity,
					DalsaTec.Gaea.Engine.SyclFunctions.ThermalShaper.Parameters parameters, InteropBridge interopBridge) =>
				Run(deviceIds, (ptr, iwrapper) => iwrapper.Kernels.ThermalShaperProcess!(ptr, heightmap, intensity, parameters, interopBridge), nameof(SyclFunctions.ThermalShaper_Process)), 
			
			SplineTools_RenderRoad = (List<string> deviceIds, float[] heightmap, float[] textureR, float[] textureG, float[] textureB, float[] roadTextureR, float[] roadTextureG, float[] roadTextureB, float[] displacement, float[] roadmask, Vector2[] nodes_data,
					DalsaTec.Gaea.Engine.SyclFunctions.Road.Parameters parameters, InteropBridge interopBridge) =>
				Run(deviceIds, (ptr, iwrapper) => iwrapper.Kernels.SplineToolsRenderRoad!(ptr, heightmap, textureR, textureG, textureB, roadTextureR, roadTextureG, roadTextureB, displacement, roadmask, nodes_data, parameters, interopBridge), nameof(SyclFunctions.SplineTools_RenderRoad)), 
			
			SplineTools_Rivers_Render = (List<string> deviceIds, float[] heightmap, float[] heightmapReference, float[] depthmap, float[] depositionmap, float[] migrationmap, float[] channelmap, Vector2[] nodes_data,
					DalsaTec.Gaea.Engine.SyclFunctions.Rivers.Parameters parameters, InteropBridge interopBridge) =>
				Run(deviceIds, (ptr, iwrapper) => iwrapper.Kernels.SplineToolsRiversRender!(ptr, heightmap, heightmapReference, depthmap, depositionmap, migrationmap, channelmap, nodes_data, parameters, interopBridge), nameof(SyclFunctions.SplineTools_Rivers_Render)), 
			
			DuneSimulation = (List<string> deviceIds, float[] heightmap, float[] emitter, float[] removal, float[] sand, float[] wear,
					DalsaTec.Gaea.Engine.SyclFunctions.Arrakis.Parameters parameters, float[] parametersArray, InteropBridge interopBridge) =>
				Run(deviceIds, (ptr, iwrapper) => iwrapper.Kernels.DuneSimulation2!(ptr, heightmap, emitter, removal, sand, wear, parameters, parametersArray, interopBridge), nameof(SyclFunctions.DuneSimulation)), 
			
			Texture3D_Generate = (List<string> deviceIds, float[] heightmap, float[] texture,
					DalsaTec.Gaea.Engine.SyclFunctions.Texture3D.Parameters parameters, InteropBridge interopBridge) =>
				Run(deviceIds, (ptr, iwrapper) => iwrapper.Kernels.Texture3DGenerate!(ptr, heightmap, texture, parameters, interopBridge), nameof(SyclFunctions.Texture3D_Generate)), 
			
			SpectralEmbedding = (List<string> deviceIds, float[] heightmap, float[] target, float[] target_mask,
					DalsaTec.Gaea.Engine.SyclFunctions.SpectralEmbedding.Parameters parameters, InteropBridge interopBridge) =>
				Run(deviceIds, (ptr, iwrapper) => iwrapper.Kernels.SpectralEmbedding2!(ptr, heightmap, target, target_mask, parameters, interopBridge), nameof(SyclFunctions.SpectralEmbedding)), 
			
			ThermalSimulation3 = (List<string> deviceIds, float[] heightmap, float[] loose, float[] wear, float[] debrisHash, float[] loose_in, float[] area, float[] sedimentRemoval,
					DalsaTec.Gaea.Engine.SyclFunctions.Thermal3.Parameters parameters, InteropBridge interopBridge) =>
				Run(deviceIds, (ptr, iwrapper) => iwrapper.Kernels.ThermalSimulation32!(ptr, heightmap, loose, wear, debrisHash, loose_in, area, sedimentRemoval, parameters, interopBridge), nameof(SyclFunctions.ThermalSimulation3)),                      
		};
		#endregion
		

		/// <summary>
		/// The same instance on every read; Sycl.Functions returns it as well.
		/// </summary>
		public static SyclFunctions SyclFunctions => _syclFunctions;
		
		
		
		private DeviceInfo _deviceInfo;
		/// <summary>
		/// The native queue of this device. Its raw pointer is the first argument of every kernel
		/// call and of both memory queries, and Dispose(bool) releases it.
		/// </summary>
		private SyclQueueHandle _interopDeviceQueueHandle;
		/// <summary>
		/// A bridge shared by every device opened from the same library path; this device holds one
		/// reference from the constructor until Dispose.
		/// </summary>
		private NativeBridge _wrapper;
		private bool _disposed;

		/// <summary>
		/// Only TryAddDevice constructs devices. The AddRef here is matched by the Release in
		/// Dispose, so the shared library stays loaded while any device created from it exists.
		/// </summary>
		private Device(DeviceInfo deviceInfo, SyclQueueHandle interopDeviceQueueHandle, NativeBridge wrapper)
		{
			_wrapper = wrapper;
			_interopDeviceQueueHandle = interopDeviceQueueHandle;
			DeviceInfo = deviceInfo;
			_wrapper.AddRef();
		}
		

		/// <summary>
		/// Returns the result of the first device that reports Success or Cancelled. Any other
		/// result, or an id with no registered device, moves on to the next id, and running out of
		/// ids yields NoCompatibleDeviceFound. For example, with ids [gpu, cpu] where the gpu call
		/// returns InsufficientDeviceMemory, a warning is logged, the cpu is tried, and its Success
		/// is returned. An empty list returns NoCompatibleDeviceFound without calling anything.
		/// </summary>
		static NativeResult Run(List<string> deviceIds, Func<IntPtr, NativeBridge, NativeResult> call, string methodName)
		{
			bool isFirstAttempt = true;
			foreach (var deviceId in deviceIds)
			{
				// An ILookup indexer yields an empty sequence for an unknown key, so ids of
				// removed or never-added devices give null here and are skipped rather than
				// throwing.
				var device = _devicesById![deviceId].FirstOrDefault();
				if (device != null)
				{
					// Only the first device actually tried logs at Verbose; every later one is a
					// retry after a failure and logs at Warning.
					if (isFirstAttempt)
					{
						Log.Verbose("Deactivating {MethodName} device {DeviceName}, using {BackendName} for {Resolution}.", methodName, device!.DeviceInfo.DeviceName, device!.DeviceInfo.BackendName, BuildOrchestrator.ActiveBuildContext.Resolution);
					}
					else
					{
						Log.Warning("Deactivating {MethodName} device {DeviceName}, using {BackendName} for {Resolution}.", methodName, device!.DeviceInfo.DeviceName, device!.DeviceInfo.BackendName, BuildOrchestrator.ActiveBuildContext.Resolution);
					}
					isFirstAttempt = false;
					// DangerousGetHandle does not add a reference to the SafeHandle, so the device
					// must not be disposed while the call below is running.
					var handle = device!._interopDeviceQueueHandle.DangerousGetHandle();
					var wrapper = device!._wrapper;

					// Listeners see ComputingStarted and ComputingFinished around every attempt,
					// including attempts that fail. If the call throws, ComputingFinished is not
					// raised and the exception leaves Run.
					OnComputingStarted(device.DeviceInfo);


					var result = call.Invoke(handle, wrapper);


					OnComputingFinished(device.DeviceInfo);


					// For the CUDA backend, undefined, allocation and backend errors pass the same
					// id to TryDeactivate and then TryActivate before the loop moves on;
					// insufficient memory only logs. The loop has already passed this id, so the
					// device is not retried within this call.
					switch (result)
					{
						case NativeResult.UndefinedError:
						{
							Log.Error("{DeviceName} using {BackendName} has failed to process workload due to unidentified exception.", device!.DeviceInfo.DeviceName, device!.DeviceInfo.BackendName);
							if (device!.DeviceInfo.BackendName == "CUDA")
							{
								TryDeactivate(deviceId);
								TryActivate(deviceId);
							}
							break;
						}
						case NativeResult.InsufficientDeviceMemory:
						{
							Log.Warning("{DeviceName} using {BackendName} has failed to process workload due to insufficient memory.", device!.DeviceInfo.DeviceName, device!.DeviceInfo.BackendName);
							break;
						}
						case NativeResult.DeviceMemoryAllocationFailed:
						{
							Log.Error("{DeviceName} using {BackendName} has failed to process workload due to failed memory allocation.", device!.DeviceInfo.DeviceName, device!.DeviceInfo.BackendName);
							if (device!.DeviceInfo.BackendName == "CUDA")
							{
								TryDeactivate(deviceId);
								TryActivate(deviceId);
							}
							break;
						}
						case NativeResult.BackendError:
						{
							Log.Error("{DeviceName} using {BackendName} has failed to process workload due to backend issues.", device!.DeviceInfo.DeviceName, device!.DeviceInfo.BackendName);
							if (device!.DeviceInfo.BackendName == "CUDA")
							{
								TryDeactivate(deviceId);
								TryActivate(deviceId);
							}
							break;
						}
						// Cancelled is returned as it is, instead of trying another device.
						case NativeResult.Success:
						case NativeResult.Cancelled:
						{
							return result;
						}
					}
				}
			}
			return NativeResult.NoCompatibleDeviceFound;
		}
		
		/// <summary>
		/// The fallback device is never deactivated, and asking for it returns false. Any other id
		/// returns true whether or not a device was registered under it. Disposing removes the
		/// device from the lookups, so later Run calls skip its id.
		/// </summary>
		public static bool TryDeactivate(string deviceId)
		{
			if (deviceId != FallbackDeviceId)
			{
				var importantDevice = _devicesById![deviceId].FirstOrDefault();
				if (importantDevice != null)
					importantDevice!.Dispose();
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// The relaxed flag only chooses between the two native memory queries on the device's
		/// queue. An id with no registered device throws instead of returning a value.
		/// </summary>
		public static long GetAvailableMemory(string deviceId, bool relaxed = false)
		{
			var iwrapper = _devicesById![deviceId].FirstOrDefault();
			if (iwrapper == null)
				throw new Exception($"Couldn't find device {deviceId}");

			return relaxed
				? iwrapper._wrapper.Exports.GetAvailableDeviceMemoryRelaxed!(iwrapper._interopDeviceQueueHandle.DangerousGetHandle())
				: iwrapper._wrapper.Exports.GetAvailableDeviceMemory!(iwrapper._interopDeviceQueueHandle.DangerousGetHandle());
		}


		public DeviceInfo DeviceInfo
		{
			get => _deviceInfo;
			private set => _deviceInfo = value;
		}

		#region Dispose Pattern
		/// <summary>
		/// The device is removed from the lookups first, so no later lookup hands out a device
		/// whose queue is being freed. The bridge reference is released last because the queue is
		/// destroyed through that bridge's DestroySyclQueue export, so the library must still be
		/// loaded at that point.
		/// </summary>
		public void Dispose()
		{
			RemoveDevice(DeviceInfo.Id);

			Dispose(true);
			GC.SuppressFinalize(this);

			_wrapper.Release();
		}
		/// <summary>
		/// Disposing the queue handle runs SyclQueueHandle.ReleaseHandle, which destroys the native
		/// queue; the flag makes repeated calls do nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (_interopDeviceQueueHandle != null)
					_interopDeviceQueueHandle.Dispose();
				_disposed = true;
			}
		}

		~Device()
		{
			Dispose(false);
		}
		#endregion Dispose Pattern

		/// <summary>
		/// Returns false without registering anything when the library fails to load or the queue
		/// for libraryId cannot be created. On success it adds the device to the shared lookups and
		/// returns true. deviceInfoId becomes the library id stored in DeviceInfo and the first
		/// part of the composite id.
		/// </summary>
		internal static bool TryAddDevice(string deviceInfoId, string interopLibraryId, string libraryId, ref DeviceSelector deviceInfo)
		{
			var iwrapper = NativeBridge.Open(interopLibraryId);
			// Open does not cache a bridge that failed to load, so nothing needs releasing here.
			if (iwrapper.LoadFailed)
			{
				return false;
			}

			// The queue is created through the bridge's CreateSyclQueue export, and a zero native
			// pointer marks it invalid.
			var deviceQueueHandle = new SyclQueueHandle(iwrapper, libraryId);
			if (deviceQueueHandle.IsInvalid)
			{
				deviceQueueHandle.Dispose();
				return false;
			}

			// The native info block is owned by the library. It is freed in the finally block even
			// if marshalling throws.
			var deviceInfoHandler = iwrapper.Exports.GetDeviceInfo!(deviceQueueHandle.DangerousGetHandle());

			try
			{
				DeviceInfo d = Marshal.PtrToStructure<DeviceInfo>(deviceInfoHandler)!;

				// The composite id joins the library id, type name, backend, vendor, device name
				// and native id with dashes. For example, AdaptiveCpp, Cpu, backend B, vendor V,
				// name N and native id 0 give AdaptiveCpp-Cpu-B-V-N-0. GetAvailableDevices builds
				// ids in the same format.
				string id = $"{deviceInfoId}-{d.DeviceType}-{d.BackendName}-{d.VendorName}-{d.DeviceName}-{d.Id}";
				// Only a selector whose key equals the cpu fallback constant marks the device as
				// the forced fallback.
				var isForcedFallbackDevice = deviceInfo.key == FallbackDevice;

				AddDevice(new Sycl.Device(new DeviceInfo(deviceInfoId, d.DeviceType, d.BackendName, d.VendorName, d.DeviceName, id, isForcedFallbackDevice), deviceQueueHandle, iwrapper));
			}
			finally
			{
				iwrapper.Exports.FreeDeviceInfo!(deviceInfoHandler);
			}

			return true;
		}



		/// <summary>
		/// Carries the key of the requested device, which TryAddDevice compares with the fallback
		/// key.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		internal struct DeviceSelector
		{
			public string key;
		}
	}
}
