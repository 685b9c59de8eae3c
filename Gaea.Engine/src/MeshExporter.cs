/*
 * Holds the shared mesh-export logic. WriteMeshFiles resolves the scale, then for each level of
 * detail resizes a copy of the map, optionally pads it, converts it to a native mesh and saves it
 * beside the first file with an _LOD suffix. ToScaleFactor is also used by point-cloud export.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Services.Export;
using DalsaTec.Gaea.Engine.Utilities;

/// <summary>
/// Utility functionality for exporting meshes.
/// </summary>
internal static class MeshExporter
{
	/// <summary>
	/// Gets the scale of the specified scaling mode.
	/// </summary>
	public static float ToScaleFactor(MeshScale scale)
	{
		float xyScale;
		switch (scale)
		{
			case MeshScale.Normalized:
				xyScale = 1;
				break;
			case MeshScale.Meter:
				xyScale = EngineSession.Terrain.Width;
				break;
			case MeshScale.Kilometer:
				// A terrain width of 8192 gives 8192 for meters and 8.192 for kilometers.
				xyScale = EngineSession.Terrain.Width * 0.001f;
				break;
			default:
				xyScale = 1.0f;
				break;
		}
		return xyScale;
	}
	
	/// <summary>
	/// Gets the effective scale of the specified scaling mode and file extension.
	/// </summary>
	public static float GetScaleForFile(string filename, MeshScale meshScale)
	{
		var scale = ToScaleFactor(meshScale);
		// The extension check ignores case, so ".USDA" also gets the factor of 100.
		if (Path.GetExtension(filename).Equals(".usda", StringComparison.OrdinalIgnoreCase))
			scale *= 100;
		return scale;
	}
	
	/// <summary>
	/// Generates a LOD filename for the provided arguments.
	/// </summary>
	public static string BuildSiblingPath(string workingName, string addendum)
	{
		var dir = Path.GetDirectoryName(workingName) ?? "";
		var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(workingName);
		var fileExtension = Path.GetExtension(workingName);
		// "out/terrain.obj" with "_LOD1" gives "out/terrain_LOD1.obj"; a name with no directory
		// stays without one.
		return Path.Combine(dir, fileNameWithoutExtension + addendum + fileExtension);
	}

	/// <summary>
	/// Exports a mesh from a given map, topology, and options.
	/// </summary>
	public static void WriteMeshFiles(string filename, Map output, Topology topology, MeshExportOptions options)
	{
		var scale = GetScaleForFile(filename, options.Scale);
		// The options object is changed in place: TopLeft is scaled here and Vertices is halved on
		// every pass, so the caller's object no longer holds its original values afterward.
		options.TopLeft *= scale;
		var addendum = "";
		// The first pass writes the plain filename. With LODCount 3 and Vertices 1024, the passes
		// use 1024, 512 and 256 and write terrain.obj, terrain_LOD1.obj and terrain_LOD2.obj. A
		// LODCount of 0 writes nothing.
		for (var i = 0; i < options.LODCount; i++)
		{
			var map = output.Copy();
			var res = options.Vertices;
			map = Transformer.Resize(map, GeneralExtensions.ToResolution(res), Transformer.ResizeMethod.Stretch);
			
			if (options.PlusOne || options.CreateWalls)
			{
				var prev = map;
				map = PadForMesh(map, options.PlusOne, options.CreateWalls);
				// PadForMesh always returns a different map, so the resized one can be released
				// here.
				prev.Dispose();
			}
			
			var fn = BuildSiblingPath(filename, addendum);
			using var mf = NativeInterop.MeshPortInterop.HeightmapToMesh(map, false, 0);
			BuildOrchestrator.RaiseNodeMessage(BuildOrchestrator.CurrentNode, fn);
			NativeInterop.MeshPortInterop.SaveMesh(fn, mf, scale, options.Centered,
				options.CreateNormals, topology == Topology.Grid, 
				options.CreateTextureCoordinates, options.UVOrigin, 
				options.TopLeft, options.BottomRight);
			map.Dispose();
			options.Vertices /= 2;
			addendum = $"_LOD{i + 1}";
		}
	}

	/// <summary>
	/// Extends the provided source map by one pixel on its right and bottom edges. Walls, if specified, will produce vertical walls around the map.
	/// </summary>
	internal static Map PadForMesh(Map source, bool plusOne, bool createWalls = false)
	{
		var res = source.Resolution;
		var updated = source;
		
		if (plusOne)
		{
			// A.k.a. Extend +1
			updated = new Map(res + 1, 1);
			// The new map is one larger on each axis; rows are copied in parallel because each row
			// touches its own pixels.
			Parallel.For(0, res.Y, y =>
			{
				for (var x = 0; x < res.X; x++)
					updated[x, y] = source[x, y];
			});
			// These steps must follow the interior copy: a 4x4 map becomes 5x5, with column 4
			// equal to column 3, row 4 equal to row 3, and the corner copied from (3,3).
			Parallel.For(0, res.Y, y => { updated[res.X, y] = updated[res.X - 1, y]; });
			Parallel.For(0, res.X, x => { updated[x, res.Y] = updated[x, res.Y - 1]; } );
			updated[res.X, res.Y] = updated[res.X - 1, res.Y - 1];
		}
		else
		{
			updated = source.Copy();
		}
		
		if (createWalls)
		{
			var size = updated.Resolution;
			Parallel.For(0, size.X, i =>
			{
				updated[0, i] = 100000;
				updated[size.X - 1, i] = 100000;
				updated[i, 0] = 100000;
				updated[i, size.X - 1] = 100000;
			});
		}
		
		return updated;
	}
}
