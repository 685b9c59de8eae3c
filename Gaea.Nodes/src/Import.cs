/*
 * Turns a file on disk into a committed map for the graph. Build resolves the path, then sends it
 * either to mesh rasterization or to image reading, based on Type and the extension test in
 * IsObjPath. The image path reads through ReadImage, which may reuse a session cache entry keyed
 * by file identity and read flags. It then optionally center-crops, resizes to the context
 * resolution, multiplies by a connected input and commits. The object path loads a native mesh
 * handle and rasterizes it with the position, scale and rotation parameters. Type and Filename
 * share state: while the filename passes IsObjPath, Type reads as Object whatever mode is stored.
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

namespace DalsaTec.Gaea.Nodes;

[Family("Assets")]
[Name("Import")]
[Keywords("file image object mesh obj")]
[ShortCode("im")]
[Toolbox(NodeCategory.Input)]
[Classification(Classification.Consumer)]
[Icon("x-object")]
[RequiresBaking]
public class Import : Node
{
    /// <summary>
    /// Sub-key, paired with this node's Id, for the session cache slot that holds the last image
    /// read.
    /// </summary>
    private const string ImageCacheKey = "File";

    private ImportMode _type;
    private string _filename = string.Empty;
    /// <summary>
    /// Identity of the image now in the cache: full path, last write time in UTC, length, and the
    /// IsRGB and EnforceLinearGamma flags it was read with. It is null until the first cached read,
    /// and a change to any element forces a fresh read.
    /// </summary>
    private (string, DateTime, long, bool, bool)? _cachedImage;
    private bool _relativePath;
    private bool _isRgb;
    private bool _enforceLinearGamma;
    private bool _allowUnclamped;
    private bool _cropToSquare;
    private bool _houdiniIn;
    private byte _informationHoudini;
    private bool _purgeCache;
    /// <summary>
    /// Defaults to true, so a new node rereads the file on every build until caching is enabled.
    /// </summary>
    private bool _neverCache = true;
    private bool _dropToFloor;
    private float _offsetX;
    private float _offsetY;
    private float _offsetZ;
    private float _scale = 1f;
    private float _pitch;
    private float _yaw;
    private float _roll;
    private bool _antialiasing;

    public Import()
    {
        Name = "";
    }

    [IsPrime]
    [Parameter(Parameters.Enum, ImportMode.Image, 0f, 1f)]
    public ImportMode Type
    {
        // Computed from the current filename, so changing Filename alone switches the reported
        // mode without touching _type.
        get
        {
            if (!IsObjPath(_filename))
            {
                return _type;
            }
            return ImportMode.Object;
        }
        set
        {
            // A value assigned while the filename passes IsObjPath is discarded and Object is
            // stored instead.
            _type = IsObjPath(_filename) ? ImportMode.Object : value;
        }
    }

    [Parameter]
    [Name("File")]
    public string Filename
    {
        get => _filename;
        // The test on the old _filename must run before it is overwritten, so leaving a matching
        // file resets the mode to Image. Moving between two non-matching files keeps whatever mode
        // was set.
        set
        {
            if (IsObjPath(value))
            {
                _type = ImportMode.Object;
            }
            else if (IsObjPath(_filename))
            {
                _type = ImportMode.Image;
            }
            _filename = value;
        }
    }

    [Parameter(false, 0f, 1f)]
    public bool RelativePath
    {
        get => _relativePath;
        set => _relativePath = value;
    }

    [Group("Image", GroupType.Normal, false)]
    [Parameter(false, 0f, 1f)]
    public bool IsRGB
    {
        get => _isRgb;
        set => _isRgb = value;
    }

    [Parameter(false, 0f, 1f)]
    public bool EnforceLinearGamma
    {
        get => _enforceLinearGamma;
        set => _enforceLinearGamma = value;
    }

    [Parameter(false, 0f, 1f)]
    public bool AllowUnclamped
    {
        get => _allowUnclamped;
        set => _allowUnclamped = value;
    }

    [Parameter(false, 0f, 1f)]
    public bool CropToSquare
    {
        get => _cropToSquare;
        set => _cropToSquare = value;
    }

    [Parameter(Parameters.Button, "transfer-in")]
    [Name("Prepare for Bridge")]
    [JsonIgnore]
    public bool HoudiniIn
    {
        get => _houdiniIn;
        set => _houdiniIn = value;
    }

    [Parameter]
    [Description("To use with a bridge like Gaea2Houdini, bind the path to a variable or click 'Prepare for Bridge' and Gaea will do it for you.")]
    public byte InformationHoudini
    {
        get => _informationHoudini;
        set => _informationHoudini = value;
    }

    [Group("Caching", GroupType.Collapsible, true)]
    [Parameter(Parameters.Button, "file-shredder")]
    public bool PurgeCache
    {
        get => _purgeCache;
        set => _purgeCache = value;
    }

    [Parameter(false, 0f, 1f)]
    public bool NeverCache
    {
        get => _neverCache;
        set => _neverCache = value;
    }

    [Group("Position", GroupType.Normal, false)]
    [Parameter(false, 0f, 1f)]
    [Name("Drop to Floor")]
    public bool DropToFloor
    {
        get => _dropToFloor;
        set => _dropToFloor = value;
    }

    [Parameter(0f, -1f, 1f)]
    public float OffsetX
    {
        get => _offsetX;
        set => _offsetX = value;
    }

    [Parameter(0f, -1f, 1f)]
    public float OffsetY
    {
        get => _offsetY;
        set => _offsetY = value;
    }

    [Parameter(0f, -1f, 1f)]
    public float OffsetZ
    {
        get => _offsetZ;
        set => _offsetZ = value;
    }

    [Group("Scale", GroupType.Normal, false)]
    [Parameter(1f, 0.001f, 2f)]
    [Curve(3f)]
    public float Scale
    {
        get => _scale;
        set => _scale = value;
    }

    [Group("Rotation", GroupType.Normal, false)]
    [Parameter(0f, -180f, 180f)]
    public float Pitch
    {
        get => _pitch;
        set => _pitch = value;
    }

    [Parameter(0f, -180f, 180f)]
    public float Yaw
    {
        get => _yaw;
        set => _yaw = value;
    }

    [Parameter(0f, -180f, 180f)]
    public float Roll
    {
        get => _roll;
        set => _roll = value;
    }

    [Group("Quality", GroupType.Normal, false)]
    [Parameter(false, 0f, 1f)]
    [Name("Antialiasing")]
    public bool Antialiasing
    {
        get => _antialiasing;
        set => _antialiasing = value;
    }

    internal override void UpdateUI()
    {
        // Each entry toggles one parameter's visibility. Image-only options follow isImage and
        // mesh options its inverse. The bridge pair hides once a binding for this node's own
        // property exists, and one entry also requires NeverCache to be off.
        bool isImage = Type == ImportMode.Image;
        bool showBridge = isImage && !AssetAutomation.Bindings.Any(IsOwnBinding);

        VisibilityTable[""] = isImage;
        VisibilityTable[""] = isImage;
        VisibilityTable[""] = isImage;
        VisibilityTable[""] = isImage;
        VisibilityTable[""] = showBridge;
        VisibilityTable[""] = showBridge;
        VisibilityTable[""] = isImage;
        VisibilityTable[""] = isImage && !NeverCache;
        VisibilityTable[""] = !isImage;
        VisibilityTable[""] = !isImage;
        VisibilityTable[""] = !isImage;
        VisibilityTable[""] = !isImage;
        VisibilityTable[""] = !isImage;
        VisibilityTable[""] = !isImage;
        VisibilityTable[""] = !isImage;
        VisibilityTable[""] = !isImage;
        VisibilityTable[""] = !isImage;
    }

    internal override void Build()
    {
        // A blank filename is not an error: an empty heightfield is committed so downstream nodes
        // still receive a map.
        if (string.IsNullOrWhiteSpace(Filename))
        {
            RenderAsHeightfield(true);
            Commit(Map.Empty(true), true, true);
            return;
        }

        // An absolute path is rewritten by FileIO.MakeRelative and stored back through the
        // Filename setter, so the saved value stays relative. It is then resolved again below for
        // the existence check.
        if (RelativePath && Path.IsPathFullyQualified(Filename))
        {
            Filename = FileIO.MakeRelative(Filename);
        }

        string path = RelativePath ? FileIO.ResolvePath(Filename, true) : Filename;
        if (!File.Exists(path))
        {
            throw ExHelper.NodeFailed("");
        }

        // Either the mode or the resolved path's extension selects the mesh builder.
        if (Type == ImportMode.Object || IsObjPath(path))
        {
            BuildObject(path);
            return;
        }

        BuildImage(path);
    }

    private static bool IsObjPath(string path)
    {
        return string.Equals(Path.GetExtension(path), "", StringComparison.OrdinalIgnoreCase);
    }

    private void BuildImage(string path)
    {
        Map map = ReadImage(path);

        if (CropToSquare && map.Resolution.X != map.Resolution.Y)
        {
            // For example, a 1024x768 image gives size 768, x = (1024-768)/2 = 128 and y = 0,
            // keeping columns 128 to 895. Odd differences round down, which leaves the extra pixel
            // on the right or bottom.
            int size = Math.Min(map.Resolution.X, map.Resolution.Y);
            int x = (map.Resolution.X - size) / 2;
            int y = (map.Resolution.Y - size) / 2;
            map = Transformer.Crop(map, x, y, new Resolution(size));
        }

        // Upscaled or downscaled bilinearly to the context resolution, so the multiply and commit
        // below work at the graph's size.
        if (map.Resolution != context.Resolution)
        {
            map = Transformer.Resize(map, context.Resolution, Transformer.ResizeMethod.Bilinear);
        }

        if (IsRGB)
        {
            RenderAsColor(true);
        }
        else
        {
            RenderAsHeightfield(true);
        }

        // A connected input multiplies the imported values.
        if (In.IsConnected)
        {
            map *= Ports.GetMap(In);
        }

        // Clamping is requested unless AllowUnclamped is set.
        Commit(map, true, !AllowUnclamped);
    }

    private Map ReadImage(string path)
    {
        try
        {
            // With NeverCache the file is read on every build, and neither the session cache nor
            // _cachedImage is touched.
            if (NeverCache)
            {
                return FileIO.ReadMap(path, IsRGB, EnforceLinearGamma);
            }

            FileInfo info = new FileInfo(path);
            (string, DateTime, long, bool, bool) key = (info.FullName, info.LastWriteTimeUtc, info.Length, IsRGB, EnforceLinearGamma);

            // A matching key is not enough on its own: if the session entry is gone, GetCache
            // gives null and the file is reread. A copy is returned so that later edits to the map
            // leave the cached data unchanged.
            if (_cachedImage == key)
            {
                Cache cache = Session.GetCache(Id, ImageCacheKey);
                if (cache != null)
                {
                    return cache.Data.Copy();
                }
            }

            Map map = FileIO.ReadMap(path, IsRGB, EnforceLinearGamma);
            // The cache keeps its own copy. _cachedImage is set only after a successful read and
            // store, so a failed read never records a key.
            Session.SetCache(Id, ImageCacheKey, map.Copy(), CacheClusters.Imports);
            _cachedImage = key;
            return map;
        }
        catch (Exception ex)
        {
            // Any failure here, including a file removed after the existence check, is logged and
            // rethrown as a node failure with the exception message appended.
            Log.Error(ex, "");
            throw ExHelper.NodeFailed("" + ex.Message);
        }
    }

    private void BuildObject(string path)
    {
        // Terrain height over width is passed as AspectRatio, alongside the transform settings
        // unchanged.
        MeshRasterizer.Parameters parameters = new MeshRasterizer.Parameters
        {
            Resolution = context.Resolution,
            AspectRatio = Session.Terrain.Height / Session.Terrain.Width,
            Pitch = Pitch,
            Yaw = Yaw,
            Roll = Roll,
            Scale = Scale,
            OffsetX = OffsetX,
            OffsetY = OffsetY,
            OffsetZ = OffsetZ,
            DropToFloor = DropToFloor,
            Antialiasing = Antialiasing
        };

        Map map;
        try
        {
            // The native mesh handle is disposed right after rasterization, including when
            // Rasterize throws.
            using (NativeBindings.MeshPort.MeshHandle mesh = NativeBindings.MeshPort.Load(path))
            {
                MeshRasterizer.Rasterize(parameters, mesh, out map);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "");
            throw ExHelper.NodeFailed("" + ex.Message);
        }

        // Rasterize can leave map null without throwing, and that case is also reported as a node
        // failure.
        if (map == null)
        {
            throw ExHelper.NodeFailed("");
        }

        RenderAsHeightfield(true);
        Commit(map, true, true);
    }

    private bool IsOwnBinding(VarBinding binding)
    {
        // Matches a binding that targets this node's Id and the given property name.
        return binding.Node == Id && binding.Property == "";
    }
}
