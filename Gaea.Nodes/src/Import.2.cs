/*
 * Turns a file on disk into this node's output. An empty filename commits a default output.
 * Otherwise the path is resolved, relative if the user asks, and checked for existence. A `.obj`
 * file is rasterized from a mesh into a heightfield. Any other file is read as an image,
 * center-cropped if asked, resized to the context resolution, optionally multiplied by the
 * connected input, and committed. `Type` and `Filename` are linked so that a `.obj` extension
 * always means Object mode. Image reads can be served from a global cache keyed on the file's
 * identity and read flags, and `UpdateUI` shows only the controls that fit the current mode.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.SyclFunctions;
using DalsaTec.Gaea.Engine.Utilities;
using Serilog;
using VarBinding = DalsaTec.Gaea.Engine.Fx.VarBinding;

namespace DalsaTec.Gaea.Nodes;

[Family("Assets")]
[Name("Import")]
[Keywords("file image object mesh obj")]
[ShortCode("im")]
[Toolbox(NodeCategory.Template)]
[Classification(Classification.Source)]
[Icon("x-object")]
[RequiresBaking]
public class Import : Node
{
	/// <summary>
	/// Slot name under which this node's decoded image is stored in the global cache, together with
	/// the node Id, so each node keeps a single cached image.
	/// </summary>
	private const string ImageCacheKey = "File";
	private ImportMode _type;
	private string _filename;
	/// <summary>
	/// Identity of the image last written to the cache: full path, last write time, byte length and
	/// the two read flags. It stays null until the first cached read, and a match means the cache
	/// entry still fits the file and options.
	/// </summary>
	private (string path, DateTime writeUtc, long size, bool isRgb, bool linear)? _cachedImage;

	public Import()
	{
		_filename = string.Empty;
		// Caching is off by default, so every build rereads the image until the user clears
		// NeverCache.
		NeverCache = true;
		Scale = 1.0f;
		Name = "Import";
	}

	[IsPrime]
	[Parameter(Parameters.ImportMode, ImportMode.Image)]
	public ImportMode Type
	{
		// A `.obj` filename overrides the stored mode, so the getter reports Object whatever
		// `_type` holds.
		get => IsObjPath(_filename) ? ImportMode.Object : _type;
		set => _type = IsObjPath(_filename) ? ImportMode.Object : value;
	}

	[Parameter]
	[Name("File")]
	public string Filename
	{
		get => _filename;
		set
		{
			// Switching to a `.obj` name forces Object mode, and leaving a `.obj` name resets the
			// mode to Image. For example, "a.obj" to "b.png" sets Image, while "a.png" to "b.tif"
			// leaves `_type` as it was.
			if (IsObjPath(value))
				_type = ImportMode.Object;
			else if (IsObjPath(_filename))
				_type = ImportMode.Image;
			_filename = value;
		}
	}

	[Parameter(false)]
	public bool RelativePath { get; set; }

	[Group("Image")]
	[Parameter(false)]
	public bool IsRGB { get; set; }

	[Parameter(false)]
	public bool EnforceLinearGamma { get; set; }

	[Parameter(false)]
	public bool AllowUnclamped { get; set; }

	[Parameter(false)]
	public bool CropToSquare { get; set; }

	[Parameter(Parameters.Command, "transfer-in")]
	[Name("Prepare for Bridge")]
	[JsonIgnore]
	public bool HoudiniIn { get; set; }

	[Parameter]
	[Description("To use with a bridge like Gaea2Houdini, bind the path to a variable or click 'Prepare for Bridge' and Gaea will do it for you.")]
	public byte InformationHoudini { get; set; }

	[Group("Caching", GroupType.Advanced, true)]
	[Parameter(Parameters.Command, "file-shredder")]
	public bool PurgeCache { get; set; }

	[Parameter(false)]
	public bool NeverCache { get; set; }

	[Group("Position")]
	[Parameter(false)]
	[Name("Drop to Floor")]
	public bool DropToFloor { get; set; }

	[Parameter(0f, -1f, 1f)]
	public float OffsetX { get; set; }

	[Parameter(0f, -1f, 1f)]
	public float OffsetY { get; set; }

	[Parameter(0f, -1f, 1f)]
	public float OffsetZ { get; set; }

	[Group("Scale")]
	[Parameter(1f, 0.001f, 2.0f)]
	[Curve(3)]
	public float Scale { get; set; }

	[Group("Rotation")]
	[Parameter(0f, -180f, 180f)]
	public float Pitch { get; set; }

	[Parameter(0f, -180f, 180f)]
	public float Yaw { get; set; }

	[Parameter(0f, -180f, 180f)]
	public float Roll { get; set; }

	[Group("Quality")]
	[Parameter(false)]
	[Name("Antialiasing")]
	public bool Antialiasing { get; set; }

	internal override void UpdateUI()
	{
		bool isUiImage = Type == ImportMode.Image;

		VisibilityTable[nameof(IsRGB)] = isUiImage;
		VisibilityTable[nameof(EnforceLinearGamma)] = isUiImage;
		VisibilityTable[nameof(AllowUnclamped)] = isUiImage;
		VisibilityTable[nameof(CropToSquare)] = isUiImage;

		// The bridge controls are hidden when SendsVariables holds an entry for this node's Type
		// property.
		bool canUseHoudini = isUiImage && !SendsVariables.Any(x => x.Node == Id && x.Property == nameof(Type));
		VisibilityTable[nameof(HoudiniIn)] = canUseHoudini;
		VisibilityTable[nameof(InformationHoudini)] = canUseHoudini;

		VisibilityTable[nameof(NeverCache)] = isUiImage;
		// Purge is offered only when caching is actually in use.
		VisibilityTable[nameof(PurgeCache)] = isUiImage && !NeverCache;

		VisibilityTable[nameof(Antialiasing)] = !isUiImage;
		VisibilityTable[nameof(DropToFloor)] = !isUiImage;
		VisibilityTable[nameof(OffsetX)] = !isUiImage;
		VisibilityTable[nameof(OffsetY)] = !isUiImage;
		VisibilityTable[nameof(OffsetZ)] = !isUiImage;
		VisibilityTable[nameof(Scale)] = !isUiImage;
		VisibilityTable[nameof(Pitch)] = !isUiImage;
		VisibilityTable[nameof(Yaw)] = !isUiImage;
		VisibilityTable[nameof(Roll)] = !isUiImage;
	}

	internal override void Build()
	{
		// With no file, a default context output is committed, so the node still yields a map
		// instead of failing.
		if (string.IsNullOrWhiteSpace(Filename))
		{
			RenderAsHeightfield();
			Commit(SyclFunctions.Internal.DefaultContext.SelectOutput(true));
			return;
		}

		// An absolute path is rewritten into relative form and stored back into Filename, so the
		// saved parameter stays relative. It is then resolved back to an absolute path for file
		// access.
		if (RelativePath && Path.IsPathFullyQualified(Filename))
			Filename = IO.GetRelativePath(Filename);

		var resolvedPath = RelativePath
			? IO.GetAbsolutePath(Filename, true)
			: Filename;

		if (!File.Exists(resolvedPath))
			throw ExHelper.NodeFailed("File not found");

		// Both the mode and the resolved path's extension are checked.
		if (Type == ImportMode.Object || IsObjPath(resolvedPath))
		{
			BuildObject(resolvedPath);
			return;
		}

		BuildImage(resolvedPath);
	}

	private static bool IsObjPath(string path) =>
		string.Equals(Path.GetExtension(path), ".obj", StringComparison.OrdinalIgnoreCase);

	private void BuildImage(string path)
	{
		var map = ReadImage(path);

		// Center crop example: a 1024x768 image gives size 768, x = (1024-768)/2 = 128 and y = 0.
		if (CropToSquare && map.Resolution.X != map.Resolution.Y)
		{
			var size = Math.Min(map.Resolution.X, map.Resolution.Y);
			var x = (map.Resolution.X - size) / 2;
			var y = (map.Resolution.Y - size) / 2;
			map = Transformer.Crop(map, x, y, new Resolution(size));
		}

		if (map.Resolution != context.Resolution)
			map = Transformer.Resize(map, context.Resolution, Transformer.ResizeMethod.BestFit);

		if (IsRGB)
			RenderAsColor();
		else
			RenderAsHeightfield();

		// A connected input scales the image, so the input acts as a multiplier mask.
		if (In.IsConnected)
			map *= In.AsMap();

		Commit(map, true, !AllowUnclamped);
	}

	private Map ReadImage(string path)
	{
		try
		{
			// No cache
			if (NeverCache)
				return IO.Read(path, IsRGB, EnforceLinearGamma);

			var fi = new FileInfo(path);
			// A change to any field of this key, such as an edited file or a toggled read flag,
			// misses the cache and forces a reread.
			var key = (fi.FullName, fi.LastWriteTimeUtc, fi.Length, IsRGB, EnforceLinearGamma);
			if (_cachedImage == key)
			{
				// Even with a matching key, the entry may be gone, so a null result falls through
				// to a fresh read.
				var cached = Global.GetCache(Id, ImageCacheKey);
				if (cached != null)
					return cached.Data.Copy();
			}

			var map = IO.Read(path, IsRGB, EnforceLinearGamma);
			Global.AddCache(Id, ImageCacheKey, map.Copy(), CacheClusters.Files);

			// The key is updated only after a successful read and cache add, so a failed read
			// leaves the old key in place.
			_cachedImage = key;
			return map;
		}
		catch (Exception ex)
		{
			Log.Error(ex, "Error loading the image");
			throw ExHelper.NodeFailed($"Error loading the image. {ex.Message}");
		}
	}

	private void BuildObject(string path)
	{
		// YScale ties the mesh's vertical scale to the terrain's height-to-width ratio. The other
		// fields pass the node's transform parameters straight through.
		var rasterParams = new MeshRasterizer.Parameters
		{
			Resolution = context.Resolution,
			YScale = (Global.Terrain.Height / Global.Terrain.Width),
			Pitch = Pitch,
			Yaw = Yaw,
			Roll = Roll,
			Scale = Scale,
			OffsetX = OffsetX,
			OffsetY = OffsetY,
			OffsetZ = OffsetZ,
			DropToFloor = DropToFloor,
			Antialiasing = Antialiasing,
		};

		Map map;
		try
		{
			// The `using` declaration disposes the mesh handle when the try block exits, including
			// when Rasterize throws.
			using var meshHandle = MeshRasterizer.LoadMesh(path);
			MeshRasterizer.Rasterize(rasterParams, meshHandle, out map);
		}
		catch (Exception ex)
		{
			Log.Error(ex, "Failed to rasterize object file");
			throw ExHelper.NodeFailed($"Failed to rasterize the object file. {ex.Message}");
		}

		// A rasterize call that returns without error but leaves map null is still reported as a
		// failure.
		if (map == null)
			throw ExHelper.NodeFailed("Mesh rasterization produced no data");

		RenderAsHeightfield();
		Commit(map);
	}
}
