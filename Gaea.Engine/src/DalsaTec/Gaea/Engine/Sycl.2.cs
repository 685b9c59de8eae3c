/*
 * Declares two parallel sets of kernel signatures. The public delegates take a list of device ids
 * and are what callers invoke through SyclFunctions. The private native delegates take a raw queue
 * pointer in that position and are bound to the exports of the interop library. Run connects the
 * two: it tries each id in order and passes the selected device's queue to the native delegate,
 * forwarding every other argument unchanged. Each public delegate and its native twin must
 * therefore keep the remaining parameters in the same order and types. Each native delegate must
 * also match its exported function, since delegate marshalling cannot check the native signature.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.Engine;

public static partial class Sycl
{
	/// <summary>
	/// deviceIds is a priority list: earlier ids are tried first, and later ones only after a
	/// failure. Passing a single id therefore disables retrying on other devices.
	/// </summary>
	public delegate NativeResult MedianFilterDelegate(List<string> deviceIds, float[] data, DalsaTec.Gaea.Engine.SyclFunctions.MedianFilter.Parameters parameters, InteropBridge interopBridge);

	/// <summary>
	/// float arrays and other blittable arrays such as Vector2 and Vector3 arrays are pinned and
	/// passed as pointers for the duration of the call. Results written by the native kernel
	/// therefore land directly in the caller's arrays, with no copy back.
	/// </summary>
	public delegate NativeResult ShadeDelegate(List<string> deviceIds, float[] heightmap, float[] diffuse, float[] shadowmap, float[] aomap, float[] light_r, float[] light_g, float[] light_b, float[] texture_r, float[] texture_g, float[] texture_b,
		DalsaTec.Gaea.Engine.SyclFunctions.NativeLighting.Parameters parameters, InteropBridge interopBridge);

	public delegate NativeResult ShadeXDelegate(List<string> deviceIds, float[] heightmap, float[] diffuse, float[] shadowmap, float[] aomap, float[] light_r, float[] light_g, float[] light_b, float[] texture_r, float[] texture_g, float[] texture_b,
		DalsaTec.Gaea.Engine.SyclFunctions.NativeLightingX.Parameters parameters, InteropBridge interopBridge);

	public delegate NativeResult SunLightIntegralDelegate(List<string> deviceIds, float[] heightmap, float[] sunLightIntegral,
		DalsaTec.Gaea.Engine.SyclFunctions.NativeLighting.Parameters parameters, InteropBridge interopBridge);

	public delegate NativeResult ThermalSimulationDelegate(List<string> deviceIds, float[] heightmap, float[] deposition, float[] wear, float[] area, float[] sedimentRemoval, 
		DalsaTec.Gaea.Engine.SyclFunctions.Thermal2.Parameters parameters, InteropBridge interopBridge);

	/// <summary>
	/// Arrays cross as bare pointers with no length, so the native side cannot learn an array's
	/// size from the argument. Every array must be at least as long as the kernel reads.
	/// </summary>
	public delegate NativeResult ColorTransportSimulationDelegate(List<string> deviceIds, float[] heightmap, float[] color_r, float[] color_g, float[] color_b, float[] precipitation, float[] length,
		DalsaTec.Gaea.Engine.SyclFunctions.ColorTransport.Parameters parameters, InteropBridge bridge);

	public delegate NativeResult FlowSimulationDelegate(List<string> deviceIds, float[] heightmap, float[] flowmap, float[] precipitation,
		DalsaTec.Gaea.Engine.SyclFunctions.Flow.Parameters parameters, InteropBridge bridge);

	public delegate NativeResult ParallelErosionSimulationDelegate(List<string> deviceIds, float[] heightmap, float[] precipitationMask, float[] flowmap, float[] depositionmap, float[] deposition2map, float[] wearmap,
		DalsaTec.Gaea.Engine.SyclFunctions.ParallelErosion.Parameters parameters, InteropBridge bridge);

	/// <summary>
	/// The mesh variants that follow take the mesh as an IntPtr to unmanaged memory owned by the
	/// caller. That memory must stay allocated until the public call returns, including while Run
	/// retries on other devices.
	/// </summary>
	public delegate NativeResult MeshRasterizer_RenderPointCloudDelegate(List<string> deviceIds, Vector3[] points, float[] heightmap, float[] hashmap, float[] texture_r, float[] texture_g, float[] texture_b,
		DalsaTec.Gaea.Engine.SyclFunctions.MeshRasterizer.Parameters parameters, InteropBridge bridge);

	/// <param name="mesh">Should be of AoS type, position, texcoord, normal, tangent, color.</param>
	public delegate NativeResult MeshRasterizer_RenderMeshDelegate(List<string> deviceIds, IntPtr mesh, float[] heightmap, float[] hashmap,
		DalsaTec.Gaea.Engine.SyclFunctions.MeshRasterizer.Parameters parameters, InteropBridge bridge);

	/// <param name="mesh">Should be of AoS type, position, texcoord, normal, tangent, color.</param>
	public delegate NativeResult MeshRasterizer_RenderMeshWithTriplanarDisplacementDelegate(List<string> deviceIds, IntPtr mesh, float[] heightmap, float[] displacementYZ, float[] displacementXZ, float[] displacementXY, 
		DalsaTec.Gaea.Engine.SyclFunctions.MeshRasterizer.Parameters parameters, InteropBridge bridge);

	/// <param name="mesh">Should be of AoS type, position, texcoord, normal, tangent, color.</param>
	public delegate NativeResult MeshRasterizer_ComputeTangentSpaceNormalsDelegate(List<string> deviceIds, IntPtr mesh, float[] heightmap, float[] normalmap_r, float[] normalmap_g, float[] normalmap_b, [Out] Vector2[] warpmap, 
		DalsaTec.Gaea.Engine.SyclFunctions.MeshRasterizer.Parameters parameters, InteropBridge bridge);

	/// <summary>
	/// As in the other kernels, the heightmap is passed first after the device ids, and the native
	/// twin keeps the same argument order.
	/// </summary>
	public delegate NativeResult Cellular3D_RenderDelegate(List<string> deviceIds, float[] heightmap, float[] gapmap, float[] hashmap,
		DalsaTec.Gaea.Engine.SyclFunctions.Cellular3D.Parameters parameters, InteropBridge bridge);

	public delegate NativeResult ThermalShaper_ProcessDelegate(List<string> deviceIds, float[] heightmap, float[] intensity,
		DalsaTec.Gaea.Engine.SyclFunctions.ThermalShaper.Parameters parameters, InteropBridge bridge);

	/// <param name="roadmask">Extra output</param>
	public delegate NativeResult SplineTools_RenderRoadDelegate(List<string> deviceIds, float[] heightmap, float[] textureR, float[] textureG, float[] textureB, float[] roadTextureR, float[] roadTextureG, float[] roadTextureB, float[] displacement, float[] roadmask, Vector2[] nodes_data,
		DalsaTec.Gaea.Engine.SyclFunctions.Road.Parameters parameters, InteropBridge bridge);

	/// <summary>
	/// nodes_data is a packed array of Vector2 values, two floats each, passed as one pinned
	/// pointer in the same way as the float arrays.
	/// </summary>
	public delegate NativeResult SplineTools_Rivers_RenderDelegate(List<string> deviceIds, float[] heightmap, float[] heightmapReference, float[] depthmap, float[] depositionmap, float[] migrationmap, float[] channelmap, Vector2[] nodes_data,
		DalsaTec.Gaea.Engine.SyclFunctions.Rivers.Parameters parameters, InteropBridge bridge);

	/// <summary>
	/// This is the only kernel that takes a second, float-array form of its settings after the
	/// parameters struct; both reach the native call unchanged.
	/// </summary>
	public delegate NativeResult DuneSimulationDelegate(List<string> deviceIds, float[] heightmap, float[] emitter, float[] removal, float[] sand, float[] wear,
		DalsaTec.Gaea.Engine.SyclFunctions.Arrakis.Parameters parameters, float[] parametersArray, InteropBridge bridge);

	public delegate NativeResult Texture3D_GenerateDelegate(List<string> deviceIds, float[] heightmap, float[] texture,
		DalsaTec.Gaea.Engine.SyclFunctions.Texture3D.Parameters parameters, InteropBridge bridge);

	public delegate NativeResult SpectralEmbeddingDelegate(List<string> deviceIds, float[] heightmap, float[] target, float[] target_mask,
		DalsaTec.Gaea.Engine.SyclFunctions.SpectralEmbedding.Parameters parameters, InteropBridge bridge);

	public delegate NativeResult ThermalSimulation3Delegate(List<string> deviceIds, float[] heightmap, float[] loose, float[] wear, float[] debrisHash, float[] loose_in, float[] area, float[] sedimentRemoval,
		DalsaTec.Gaea.Engine.SyclFunctions.Thermal3.Parameters parameters, InteropBridge interopBridge);

	/// <summary>
	/// The native counterparts take, as their first argument, the queue pointer of the device
	/// chosen by Run, taken from its SyclQueueHandle. NativeBridge creates them from exports named
	/// after the kernels. Because they are private, only code inside Sycl can call a kernel on a
	/// specific queue without Run's device ordering and events.
	/// </summary>
	private delegate NativeResult MedianFilterNative(nint queue, float[] data, DalsaTec.Gaea.Engine.SyclFunctions.MedianFilter.Parameters parameters, InteropBridge bridge);

	/// <summary>
	/// Shade and ShadeX take identical arrays and differ only in their parameters type, so they are
	/// bound to different exports and cannot share a parameters value.
	/// </summary>
	private delegate NativeResult ShadeNative(nint queue, float[] heightmap, float[] diffuse, float[] shadowmap, float[] aomap, float[] light_r, float[] light_g, float[] light_b, float[] texture_r, float[] texture_g, float[] texture_b,
		DalsaTec.Gaea.Engine.SyclFunctions.NativeLighting.Parameters parameters, InteropBridge bridge);

	private delegate NativeResult ShadeXNative(nint queue, float[] heightmap, float[] diffuse, float[] shadowmap, float[] aomap, float[] light_r, float[] light_g, float[] light_b, float[] texture_r, float[] texture_g, float[] texture_b,
		DalsaTec.Gaea.Engine.SyclFunctions.NativeLightingX.Parameters parameters, InteropBridge bridge);

	private delegate NativeResult SunLightIntegralNative(nint queue, float[] heightmap, float[] sunLightIntegral,
		DalsaTec.Gaea.Engine.SyclFunctions.NativeLighting.Parameters parameters, InteropBridge bridge);

	private delegate NativeResult ThermalSimulationNative(nint queue, float[] heightmap, float[] deposition, float[] wear, float[] area, float[] sedimentRemoval,
		DalsaTec.Gaea.Engine.SyclFunctions.Thermal2.Parameters parameters, InteropBridge bridge);

	private delegate NativeResult ColorTransportSimulationNative(nint queue, float[] heightmap, float[] color_r, float[] color_g, float[] color_b, float[] precipitation, float[] length,
		DalsaTec.Gaea.Engine.SyclFunctions.ColorTransport.Parameters parameters, InteropBridge bridge);

	private delegate NativeResult FlowSimulationNative(nint queue, float[] heightmap, float[] flowmap, float[] precipitation,
		DalsaTec.Gaea.Engine.SyclFunctions.Flow.Parameters parameters, InteropBridge bridge);

	private delegate NativeResult ParallelErosionSimulationNative(nint queue, float[] heightmap, float[] precipitationMask, float[] flowmap, float[] depositionmap, float[] deposition2map, float[] wearmap,
		DalsaTec.Gaea.Engine.SyclFunctions.ParallelErosion.Parameters parameters, InteropBridge bridge);

	private delegate NativeResult MeshRasterizerPointCloudNative(nint queue, Vector3[] points, float[] heightmap, float[] hashmap, float[] texture_r, float[] texture_g, float[] texture_b,
		DalsaTec.Gaea.Engine.SyclFunctions.MeshRasterizer.Parameters parameters, InteropBridge bridge);

	private delegate NativeResult MeshRasterizerRenderMeshNative(nint queue, nint mesh, float[] heightmap, float[] hashmap,
		DalsaTec.Gaea.Engine.SyclFunctions.MeshRasterizer.Parameters parameters, InteropBridge bridge);

	private delegate NativeResult MeshRasterizerTriplanarNative(nint queue, nint mesh, float[] heightmap, float[] displacementYZ, float[] displacementXZ, float[] displacementXY,
		DalsaTec.Gaea.Engine.SyclFunctions.MeshRasterizer.Parameters parameters, InteropBridge bridge);

	/// <summary>
	/// [Out] marks warpmap as written by the native side. Because Vector2 is blittable, the array
	/// is pinned and filled in place.
	/// </summary>
	private delegate NativeResult MeshRasterizerTangentNormalsNative(nint queue, nint mesh, float[] heightmap, float[] normalmap_r, float[] normalmap_g, float[] normalmap_b, [Out] Vector2[] warpmap,
		DalsaTec.Gaea.Engine.SyclFunctions.MeshRasterizer.Parameters parameters, InteropBridge bridge);

	private delegate NativeResult Cellular3DRenderNative(nint queue, float[] heightmap, float[] gapmap, float[] hashmap,
		DalsaTec.Gaea.Engine.SyclFunctions.Cellular3D.Parameters parameters, InteropBridge bridge);

	private delegate NativeResult ThermalShaperProcessNative(nint queue, float[] heightmap, float[] intensity,
		DalsaTec.Gaea.Engine.SyclFunctions.ThermalShaper.Parameters parameters, InteropBridge bridge);

	private delegate NativeResult SplineToolsRoadNative(nint queue, float[] heightmap, float[] textureR, float[] textureG, float[] textureB, float[] roadTextureR, float[] roadTextureG, float[] roadTextureB, float[] displacement, float[] roadmask, Vector2[] nodes_data,
		DalsaTec.Gaea.Engine.SyclFunctions.Road.Parameters parameters, InteropBridge bridge);

	private delegate NativeResult SplineToolsRiversNative(nint queue, float[] heightmap, float[] heightmapReference, float[] depthmap, float[] depositionmap, float[] migrationmap, float[] channelmap, Vector2[] nodes_data,
		DalsaTec.Gaea.Engine.SyclFunctions.Rivers.Parameters parameters, InteropBridge bridge);

	private delegate NativeResult DuneSimulationNative(nint queue, float[] heightmap, float[] emitter, float[] removal, float[] sand, float[] wear,
		DalsaTec.Gaea.Engine.SyclFunctions.Arrakis.Parameters parameters, float[] parametersArray, InteropBridge bridge);

	private delegate NativeResult Texture3DGenerateNative(nint queue, float[] heightmap, float[] texture,
		DalsaTec.Gaea.Engine.SyclFunctions.Texture3D.Parameters parameters, InteropBridge bridge);

	private delegate NativeResult SpectralEmbeddingNative(nint queue, float[] heightmap, float[] target, float[] target_mask,
		DalsaTec.Gaea.Engine.SyclFunctions.SpectralEmbedding.Parameters parameters, InteropBridge bridge);

	/// <summary>
	/// The thermal variant with the most arrays; its seven arrays must stay in this order to line
	/// up with both the export and ThermalSimulation3Delegate.
	/// </summary>
	private delegate NativeResult ThermalSimulation3Native(nint queue, float[] heightmap, float[] loose, float[] wear, float[] debrisHash, float[] loose_in, float[] area, float[] sedimentRemoval,
		DalsaTec.Gaea.Engine.SyclFunctions.Thermal3.Parameters parameters, InteropBridge bridge);
}
