using System.Numerics;
using System.Runtime.InteropServices;
using Map = DalsaTec.Gaea.Engine.Map;

namespace DalsaTec.Gaea.Engine.SyclFunctions;

/// <summary>
/// SYCL-accelerated mesh rasterization operations.
/// </summary>
public static class MeshRasterizer
{
	/// <summary>
	/// Parameters for mesh rasterization operations.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct Parameters
	{
		/// <summary>
		/// Sequential layout means the native side reads these fields in this order, so fields must
		/// not be reordered, inserted or removed here alone.
		/// </summary>
		internal Resolution TargetResolution;
		internal int Seed;

		internal float Amplitude;
		internal float Frequency;
		internal float Lacunarity;
		internal float Gain;
		internal float Offset;
		internal float Scale;
		internal float Sharpness;
		internal float Bias;
		internal float Blend;
		internal float Contrast;
		internal float Tilt;
		internal float Falloff;
		internal float Strength;
		internal float Threshold;
		internal float Smoothing;
		internal float Rotation;
		internal float Spread;
		internal float Weight;

		/// <summary>
		/// Each bool is marshalled as a single byte to keep the native field size and offsets.
		/// </summary>
		[MarshalAs(UnmanagedType.I1)]
		internal bool UseSmoothNormals;
		[MarshalAs(UnmanagedType.I1)]
		internal bool forceLinebuffer;

		// Fields the nodes set.
		public Resolution Resolution;
		public float OffsetX, OffsetY, OffsetZ, Pitch, Yaw, Roll, HeightMultiplier, AspectRatio, ScaleY, Horizontal, SlopeCompensate;
		public float XOffset, YOffset, ZOffset, XStrength, YStrength, ZStrength;
		[MarshalAs(UnmanagedType.I1)] public bool DropToFloor, Antialiasing, InvertX;
	}

	/// <summary>
	/// Interpolates each channel of the input map at each mesh point's position.
	/// </summary>
	internal static Map Rasterize(Map map, Map<Vector2> meshTexture)
	{
		var result = new Map(map.Resolution, map.NumberOfChannels);
		for (var i = 0; i < map.NumberOfChannels; i++)
		{
			// Each row writes only its own cells, so rows run in parallel without locking;
			// channels still run one after another.
			System.Threading.Tasks.Parallel.For(0, map.Resolution.Y, y =>
			{
				for (var x = 0; x < map.Resolution.X; x++)
				{
					// meshTexture is indexed with the input map's resolution, so it must be at
					// least that large in both axes.
					result[i, x, y] = map[i].InterpolateBilinear(meshTexture[x, y]);
				}
			});
		}
		return result;
	}

	// Renders the mesh top-down at the map's resolution on the device; fills textureCoords (when unset) with the input-map pixel each rendered pixel hit, from the hit vertex index of the mesh's square grid.
	internal static Map Rasterize(Map map, ref Map<Vector2> textureCoords, NativeBindings.MeshPort.MeshHandle mesh)
	{
		var parameters = new Parameters { TargetResolution = map.Resolution, Resolution = map.Resolution };
		var output = new Map(map.Resolution, 1);
		var hits = new Map(map.Resolution, 1);
		var devices = Sycl.GetDeviceIdsByTypes(Sycl.DeviceType.GpuDiscrete, Sycl.DeviceType.GpuIntegrated, Sycl.DeviceType.Cpu);
		SyclResult.Check(Sycl.Functions.MeshRasterizer_RenderMesh.Invoke(devices, mesh.DangerousGetHandle(), output.Data, hits.Data, parameters, InteropBridge.defaultInteropBridge), "MeshRasterizer_RenderMesh");
		if (textureCoords == null)
		{
			int w = map.Resolution.X, h = map.Resolution.Y, n = Math.Max(1, (int)MathF.Sqrt(hits.Data.Max() + 1));
			textureCoords = new Map<Vector2>(map.Resolution);
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
				{
					int i = (int)hits[x, y];
					textureCoords[x, y] = new Vector2((i % n + 0.5f) / n * w, (i / n + 0.5f) / n * h);
				}
		}
		return output;
	}

	/// <summary>
	/// Render a mesh with triplanar displacement into a new output map.
	/// </summary>
	internal static NativeResult RenderDisplacedMesh(
		Parameters parameters,
		NativeBindings.MeshPort.MeshHandle meshHandle,
		in (Map indices, Map positions, Map textures) textures,
		out Map map)
	{
		// The output always has one channel, sized by TargetResolution rather than by the input
		// maps.
		map = new Map(parameters.TargetResolution, 1);
		// Cleared before the native call so any cells the mesh does not cover keep a defined
		// value.
		map.Clear();

		// Get devices, prioritizing GPUs then falling back to CPU
		var deviceTypes = new[] { Sycl.DeviceType.GpuDiscrete, Sycl.DeviceType.GpuIntegrated, Sycl.DeviceType.Cpu };
		// Array order sets the preference: GPU devices come before CPU.
		var devices = Sycl.GetDeviceIdsByTypes(deviceTypes);
		return Sycl.Functions.MeshRasterizer_RenderMeshWithTriplanarDisplacement.Invoke(
			devices,
			meshHandle.DangerousGetHandle(),
			map.Data,
			textures.indices?.Data,
			textures.positions?.Data,
			textures.textures?.Data,
			parameters,
			InteropBridge.defaultInteropBridge);
	}

	/// <summary>
	/// Renders the mesh displaced by the three maps at the node's resolution; a device failure
	/// fails the calling node.
	/// </summary>
	internal static void Rasterize(Parameters parameters, NativeBindings.MeshPort.MeshHandle meshHandle, in (Map, Map, Map) maps, out Map output)
	{
		if (parameters.TargetResolution.X == 0)
			parameters.TargetResolution = parameters.Resolution;
		SyclResult.Check(RenderDisplacedMesh(parameters, meshHandle, maps, out output), "MeshRasterizer_RenderMeshWithTriplanarDisplacement");
	}

	/// <summary>
	/// Renders the mesh without displacement maps.
	/// </summary>
	internal static void Rasterize(Parameters parameters, NativeBindings.MeshPort.MeshHandle meshHandle, out Map output) => Rasterize(parameters, meshHandle, default, out output);

	/// <summary>
	/// Renders a point cloud into a height map and a hash map, textured by the control map when
	/// one is given; a device failure fails the calling node.
	/// </summary>
	internal static void RasterizePointCloud(Parameters parameters, Vector3[] points, ref (Map Height, Map Normal) outputs, Map control)
	{
		var height = new Map(parameters.Resolution, 1);
		var hash = new Map(parameters.Resolution, 1);
		SyclResult.Check(Sycl.Functions.MeshRasterizer_RenderPointCloud!.Invoke(Sycl.GetDeviceIdsByTypes(Sycl.DeviceType.Cpu, Sycl.DeviceType.GpuDiscrete, Sycl.DeviceType.GpuIntegrated), points, height.Data, hash.Data,
			control?[0].Data, control?[1 % control.NumberOfChannels].Data, control?[2 % control.NumberOfChannels].Data, parameters, InteropBridge.defaultInteropBridge), "MeshRasterizer_RenderPointCloud");
		outputs = (height, hash);
	}
}
