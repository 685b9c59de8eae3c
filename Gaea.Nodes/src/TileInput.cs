/*
 * Loads a folder of height-map tiles found next to a chosen file, stitches them into one square
 * map, caches it and commits it at the build resolution. Build resolves the path, resets and fills
 * the static TileSet, refreshes the info text, then checks NodeCache. On a miss, LoadAllTiles
 * reads the tiles in row order and MergeTiles lays them out as a grid. GetFileName and
 * LoadAllTiles read the file list, name tokens and bounds held in TileSet, so Build must fill it
 * before either runs.
 */
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Utilities;
using Newtonsoft.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace DalsaTec.Gaea.Nodes;

[Name(nameof(TileInput))]
[Family("Assets")]
[ShortCode("til")]
[RequiresBaking]
[Icon("x-file")]
[Toolbox(NodeCategory.Input)]
[Classification(Classification.Internal)]
internal class TileInput : Node
{
    private string filename;
    private bool relativePath;
    private bool linear = false;
    private bool flipY = false;
    private bool purgeCache = false;
    private string tileInfo;
    /// <summary>
    /// Pixel width of the first tile, stored by MergeTiles; UpdateUI prints it only when it exceeds
    /// nv.ebp(0).
    /// </summary>
    private int tileWidth;
    
    public TileInput()
    {
        Name = ns.ebj(8457);
    }

    // this is shown in the Gaea UI under "File"
    // it has both get and set so externally the node can be give a new Filename 
    [Parameter]
    [Name("File")]
    public string Filename
    {
        get => filename;
        set => filename = value;
    }

    // this is a checkbox, enabling you to specify if the node should use a relative path or an absolute one
    [Parameter(false)]
    public bool RelativePath
    {
        get => relativePath;
        set => relativePath = value;
    }

    // if the image is not in linear colour space (as is usually the case), it will be made linear with this flag enabled
    [Parameter(false)]
    public bool EnforceLinearGamma
    {
        get => linear;
        set => linear = value;
    }

    // allows you to flip the image's y-axis (usually required when passing maps to some render engines)
    [Parameter(false)]
    public bool FlipY
    {
        get => flipY;
        set => flipY = value;
    }

    [Parameter(Parameters.Path, "file-shredder")]
    public bool PurgeCache
    {
        get => purgeCache;
        set => purgeCache = value;
    }

    [Parameter(Parameters.Info)]
    [TextFormat(false, true)]
    [JsonIgnore]
    public string TileInfo
    {
        get => tileInfo;
        set => tileInfo = value;
    }

    /// <summary>
    /// Should be called from Build() each time the node is built.
    /// This allows your parameter helper control to update each time by using an event handler
    /// that's hooked to the PropertyChanged event of the underlying 'Node' object.
    /// </summary>
    internal override void UpdateUI()
    {
        StringBuilder builder = new();

        // Details are written only when there are more files than nv.ebp(1); otherwise the text is
        // cleared so no old set's details linger.
        if (TileSet.Files is not null && TileSet.Files.Length > nv.ebp(1))
        {
            builder.AppendLine($"{ns.ebj(8409)}{TileSet.Files.Length}");
            // The grid side is shown as the square root of the file count, so 16 files print 4,
            // and a count that isn't a perfect square prints a fraction.
            builder.AppendLine($"{ns.ebj(8729)}{Math.Sqrt(TileSet.Files.Length)}");
            if (tileWidth > nv.ebp(0))
            {
                builder.AppendLine($"{ns.ebj(8744)}{tileWidth}");
            }
            builder.AppendLine(ns.ebj(11373));
            builder.AppendLine($"{TileSet.NameFormat}{ns.ebj(11275)}");
            builder.AppendLine($"{ns.ebj(11936)}{TileSet.Extension}{ns.ebj(11841)}");
            TileInfo = builder.ToString();
        }
        else
        {
            TileInfo = string.Empty;
        }
    }

    /// <summary>
    /// This is where you do the actual work of your node.
    /// </summary>
    internal override void Build()
    {
        Map covered = null;
        if (Path.IsPathFullyQualified(Filename) && RelativePath)
        {
            // This makes sure that if node will use full path and someone removes the Relative Path, the node won't break
            Filename = IoHelpers.ToRelativePath(Filename);
        }
        // Filename keeps its relative form, while path holds the absolute form that every later
        // file check and search uses.
        var path = Filename;
        if (RelativePath)
        {
            path = IoHelpers.ResolveProjectPath(Filename, true);
        }
        if (!File.Exists(path))
        {
            throw ExHelper.NodeFailed(ns.ebj(11826));
        }

        // Everything after this line (UpdateUI, GetFileName, LoadAllTiles) reads TileSet, so the
        // reset and the new file list must come first.
        TileSet.Reset();
        TileSet.Files = TileSet.FindFiles(path);
        // One file or none counts as a failure; this is the same threshold UpdateUI uses.
        if (TileSet.Files is null || TileSet.Files.Length <= nv.ebp(1))
        {
            throw ExHelper.NodeFailed(ns.ebj(10708));
        }
        Serilog.Log.Debug($"{ns.ebj(11115)}{TileSet.Files.Length}{ns.ebj(11014)}");

        // This runs before any merge in this build, so the width it prints is whatever MergeTiles
        // stored last.
        UpdateUI();

        // Check if Map has been cached since last time we built a tile input
        // Check cache
        Cache imgCache = NodeCache.Get(base.Id, ns.ebj(11023));

        // Load data
        if (imgCache != null)
        {
            // On a cache hit no tile files are read at all.
            covered = imgCache.Data.Copy();
        }

        // Go grab tiles and combine
        if (covered is null)
        {
            var list = LoadAllTiles();
            if (list is not null && list.Count > 0)
            {
                Serilog.Log.Debug(ns.ebj(13738));
                covered = MergeTiles(list);

                // Cache result
                NodeCache.Set(base.Id, ns.ebj(13586), covered, CacheClusters.Internal);
            }
        }

        // ALL DONE
        if (covered != null && covered.Resolution != context.Resolution)
        {
            covered = Transformer.Resize(covered, context.Resolution, Transformer.ResizeMethod.Internal);
        }

        // Commit
        Commit(covered, true, true);
    }

    /// <summary>
    /// Builds the file name for grid cell (x, y) from TileSet.BaseName. Indexed sets replace a
    /// marker with the cell index from GetIndex. Other sets replace XToken and YToken with the
    /// coordinates, each formatted with a pattern whose length equals the number of digits in
    /// XToken, so both axes get the same width.
    /// </summary>
    private static string GetFileName(int x, int y)
    {
        // Only the first file is checked, so the whole set is treated as indexed or as
        // coordinate-named.
        if (TileSet.IsIndexed(TileSet.Files[0]))
        {
            var posInCentMap = TileSet.GetIndex(x, y);
            return TileSet.BaseName.Replace(ns.ebj(14288), $"{ns.ebj(14298)}{posInCentMap}") + TileSet.Extension;
        }

        var count = TileSet.XToken.Count(char.IsDigit);
        var format = "".PadRight(count, (char)nv.ebp(76));
        var xFileName = $"{ns.ebj(14306)}{x.ToString(format)}";
        var yFileName = $"{ns.ebj(14313)}{y.ToString(format)}";
        return TileSet.BaseName.Replace(TileSet.XToken, xFileName).Replace(TileSet.YToken, yFileName) + TileSet.Extension;
    }

    internal List<Map> LoadAllTiles()
    {
        List<Map> list = new();

        // Indexed sets take each tile's position from the number matched in its file name. Names
        // with no match are skipped, and tiles that load as null are dropped.
        if (TileSet.UsesIndex)
        {
            var entries = new List<(Map map, int x, int y, int index)>();
            foreach (var path in TileSet.Files)
            {
                var match = Regex.Match(Path.GetFileNameWithoutExtension(path), ns.ebj(12713));
                if (match.Success)
                {
                    int index = int.Parse(match.Value);
                    (int x, int y) = TileSet.GetCoordinates(index);
                    var tile = LoadTileData(path, flipY);
                    if (tile != null)
                        entries.Add((tile, x, y, index));
                }
            }
            
            if (entries.Count == 0)
                return list;

            // Ordering by maxY - y puts the highest y first. With y from 0 to 2, the y = 2 tiles
            // come first, then y = 1, then y = 0, each row left to right.
            int maxY = entries.Max(t => t.y);
            // Sort by screen row (top to bottom), then by X
            list = entries.OrderBy(t => maxY - t.y).ThenBy(t => t.x).Select(t => t.map).ToList();
        }
        else
        {
            // Coordinate-named sets must span equal ranges on both axes because MergeTiles builds
            // a square grid; a range of 2 means three cells per side.
            TileSet.FindBounds();
            TileSet.XRange = TileSet.MaxX - TileSet.MinX;
            TileSet.YRange = TileSet.MaxY - TileSet.MinY;
            if (TileSet.XRange != TileSet.YRange)
            {
                throw ExHelper.NodeFailed(ns.ebj(12724));
            }
            
            Serilog.Log.Debug(ns.ebj(12650));
            // Cells are visited from MinY upward and left to right, the order MergeTiles places
            // them in. A missing file throws in LoadTileData instead of leaving a gap.
            for (var y = TileSet.MinY; y <= TileSet.MaxY; y++)
            {
                for (var x = TileSet.MinX; x <= TileSet.MaxX; x++)
                {
                    var file = GetFileName(x, y);
                    var tile = LoadTileData(file, flipY);
                    if (tile != null)
                    {
                        list.Add(tile);
                        Serilog.Log.Debug($"{ns.ebj(12928)}{file}{ns.ebj(12942)}");
                    }
                }
            }
        }
        return list;
    }

    internal Map LoadTileData(string file, bool flipY)
    {
        if (!File.Exists(file)) throw ExHelper.NodeFailed(ns.ebj(12877) + file);
        // enforceLinear is always false here; only the EnforceLinearGamma setting is passed
        // through.
        var map = FileHelper.LoadMap(file, enforceLinear: false, enforceLinearGamma: EnforceLinearGamma);
        if (flipY) map = MapExtensions.FlipVertical(map);
        return map;
    }

    internal Map MergeTiles(List<Map> tilesList)
    {
        // Every tile is placed as if it were square and as wide as the first one. The side count
        // is the square root of the tile count, rounded down: 9 tiles give a 3x3 grid of 3 *
        // tileWidth pixels, and with 10 tiles the wrap below sends the tenth back to cell (0, 0).
        tileWidth = tilesList[0].Resolution.X;
        var newSize = (int)Math.Sqrt(tilesList.Count);
        var baseMap = new Map(new Resolution(tileWidth * newSize), 1);

        var x = 0;
        var y = 0;
        var outResolution = tileWidth * newSize;
        foreach (var map in tilesList)
        {
            var pixelX = x * tileWidth;
            var pixelY = y * tileWidth;
            // Insert takes a position as a fraction of the output size. For tile (1, 2) in a 3x3
            // grid of 512-pixel tiles, that is (512/1536, 1024/1536), about (0.333, 0.667).
            var pos = new System.Numerics.Vector2((float)pixelX / (float)outResolution, (float)pixelY / (float)outResolution);
            Transformer.Insert(map, baseMap, pos, Transformer.BlendMode.Add);

            x += nv.ebp(1);
            if (x == newSize)
            {
                x = nv.ebp(0);
                y += nv.ebp(1);
                if (y == newSize)
                {
                    y = nv.ebp(0);
                }
            }
        }
        return baseMap;
    }
}
