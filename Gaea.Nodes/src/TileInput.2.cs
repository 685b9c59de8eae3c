/*
 * Loads a set of heightmap tiles from disk, stitches them into one square map and commits it as
 * the node's output. Build resolves the file path, reads the tile metadata into _info, refreshes
 * the TileInfo text and then uses a cached map if one exists. Otherwise it calls LoadAllTiles and
 * joins the result with MergeTiles. Tiles are found either by a number parsed from each file name,
 * or by walking an inclusive row and column range and building each name with GetFileName. The
 * merged map is resized to the context resolution when the sizes differ.
 */
namespace DalsaTec.Gaea.Nodes;

[Name("TileInput")]
[ShortCode("til")]
[Family("Assets")]
[Toolbox(NodeCategory.Assets)]
[Classification(Classification.Noise)]
[Icon("x-file")]
[RequiresBaking]
internal class TileInput : Node
{
  private string _file;
  private bool _relativePath = false;
  private bool _enforceLinearGamma = false;
  private bool _flipY = false;
  private bool _purgeCache = false;
  private string _tileInfo;

  /// <summary>
  /// Set by MergeTiles from the first tile's width and read by UpdateUI, so the tile size line
  /// stays hidden until a merge has run.
  /// </summary>
  private int tileWidth = 0;

  public TileInput() : base()
  {
    Name = "TileInput";
  }

  [Parameter][Name("File")] public string Filename { get => _file; set => _file = value; }

  [Parameter(false, 0f, 1f)] public bool RelativePath { get => _relativePath; set => _relativePath = value; }
  [Parameter(false, 0f, 1f)] public bool EnforceLinearGamma { get => _enforceLinearGamma; set => _enforceLinearGamma = value; }
  [Parameter(false, 0f, 1f)] public bool FlipY { get => _flipY; set => _flipY = value; }

  [Parameter(Parameters.FileShredder, "file-shredder")]
  public bool PurgeCache { get => _purgeCache; set => _purgeCache = value; }

  [Parameter(Parameters.Uv)]
  [TextFormat(false, true, "")]
  [JsonIgnore]
  public string TileInfo { get => _tileInfo; set => _tileInfo = value; }

  /// <summary>
  /// Fills TileInfo only when _info holds at least two entries, and clears it otherwise. The grid
  /// size shown is the square root of the count: 16 tiles show 4, and 12 tiles show a fraction.
  /// </summary>
  internal override void UpdateUI()
  {
    StringBuilder sb = new();
    if (_info != null && _info.Length > 1)
    {
      sb.AppendLine($"Found {_info.Length} Tiles");
      sb.AppendLine($"Grid Size {Math.Sqrt(_info.Length)}");
      if (tileWidth > 0 )
      {
        sb.AppendLine($"Tile Size {tileWidth}");
      }
      sb.AppendLine($"");
      sb.AppendLine($"Row {FirstY} to {LastY}");
      sb.AppendLine($"Col {FirstX} to {LastX}");
      TileInfo = sb.ToString();
    }
    else
    {
      TileInfo = string.Empty;
    }
  }

  internal override void Build()
  {
    Map map = null;

    // With RelativePath on and a fully qualified name entered, the stored Filename itself is
    // rewritten by StripApplicationPath, so the parameter keeps that form afterwards;
    // GetApplicationPath then turns it back into the path that is opened.
    if (Path.IsPathFullyQualified(Filename) && RelativePath)
    {
      Filename = StripApplicationPath(Filename);
    }

    string file = Filename;
    if (RelativePath)
    {
      file = GetApplicationPath(Filename, true);
    }

    if (!File.Exists(file))
    {
      throw ExHelper.NodeFailed("file not found");
    }
    _info = ReadMetaData(file);

    // A lone entry is rejected like a null result, because the node needs at least two tiles.
    if (_info == null || _info.Length <= 1)
    {
      throw ExHelper.NodeFailed("can't load meta data of tiles");
    }

    Log.Debug($"tiles found {_info.Length}");
    UpdateUI();

    // The cached data goes through Copy before it is used, and the tile loading below runs only
    // when no cache entry was found.
    Cache cache = context.Persistence.Cache.Get(Id, "tile.cache");
    if (cache != null)
    {
      map = cache.Data.Copy();
    }
    if (map == null)
    {
      List<Map> maps = LoadAllTiles();
      if (maps != null && maps.Count == 0)
      {
        throw ExHelper.NodeFailed("no tiles found");
      }
      if (maps != null)
      {
        Log.Debug($"load from xyz files");
        map = MergeTiles(maps);
        context.Persistence.Cache.Add(Id, "tile.previous", map, CacheClusters.Node);
      }
    }

    // Resizing uses linear filtering, e.g. four 512-wide tiles merge to 1024 and are scaled up to
    // a 2048 context.
    if (map != null && map.Resolution != context.Resolution)
    {
      map = Transformer.Resize(map, context.Resolution, Transformer.ResizeMethod.Linear);
    }

    Commit(map, true, true);
  }

  /// <summary>
  /// When _xyzFile[0] is false, _fileX in _filename is replaced by one tile number from
  /// GetTileToFile. Otherwise _fileX and _fileY are replaced by "x" and "y" tokens zero-padded to
  /// the digit count of _fileX: three digits give format "000", so x = 7 becomes "x007".
  /// </summary>
  private static string GetFileName(int x, int y)
  {
    if (!_xyzFile[0])
    {
      //single file tile
      int first = GetTileToFile(x, y);

      return _filename.Replace(_fileX, first.ToString()) + _extension;
    }

    int length = _fileX.Count(char.IsDigit);
    string tempam = "".PadRight(length, '0');
    string nX = $"x{x.ToString(tempam)}";
    string nY = $"y{y.ToString(tempam)}";

    string file = _filename.Replace(_fileX, nX).Replace(_fileY, nY) + _extension;

    return file;
  }

  internal List<Map> LoadAllTiles()
  {
    List<Map> maps = [];

    if (_singleTile)
    {
      var tiles = new List<(Map map, int x, int y, int number)>();
      foreach (string file in _info)
      {
        // Takes the first run of 1 to 7 digits that is not part of a longer number, e.g. "tile_12"
        // gives 12. Files whose name has no such run are skipped.
        string pattern = @"(?<!\d)\d{1,7}(?!\d)";
        Match match = Regex.Match(Path.GetFileNameWithoutExtension(file), pattern);

        if (match.Success)
        {
          int number = int.Parse(match.Value);
          (int x, int y) = GetTileToFile(number);

          Map map = LoadTileData(file, FlipY);
          if (map != null)
          {
            tiles.Add((map, x, y, number));
          }
        }
      }
      if (tiles.Count == 0)
      {
        return maps;
      }

      int maxY = tiles.Max(t => t.y);

      // Orders tiles from the highest y down, and by x ascending within a row. Tiles
      // (0,0),(1,0),(0,1),(1,1) come out as (0,1),(1,1),(0,0),(1,0), which is the order in which
      // MergeTiles fills its rows.
      maps = tiles
          .OrderBy(t => maxY - t.y) // Sort y descending
          .ThenBy(t => t.x)         // Then x ascending
          .Select(t => t.map)       // Extract Map
          .ToList();

    }
    else
    {
      GetFromROW();
      // These are spans (Last minus First), not counts. Both must match so the grid is square; the
      // inclusive loops then load span+1 tiles per side, e.g. FirstX 0 to LastX 3 gives 4 columns.
      TileWidth = LastX - FirstX;
      TileHeight = LastY - FirstY;
      if (TileWidth != TileHeight)
      {
        throw ExHelper.NodeFailed("row or column only tiles");
      }

      Log.Debug("Enforcing Row/Column");
      for (int y = FirstY; y <= LastY; ++y)
      {
        for (int x = FirstX; x <= LastX; ++x)
        {
          string file = GetFileName(x, y);
          Map tile = LoadTileData(file, FlipY);
          if (tile != null)
          {
            maps.Add(tile);
            Log.Debug($"Added {file} to tiles");
          }
        }
      }
    }
    return maps;
  }

  /// <summary>
  /// A missing file fails the whole build instead of skipping the tile. EnforceLinearGamma is
  /// passed to OpenFile, and the optional vertical flip happens after loading.
  /// </summary>
  internal Map LoadTileData(string file, bool flipY)
  {
    if (!File.Exists(file))
    {
      throw ExHelper.NodeFailed($"Missing tile {file}");
    }

    Map map = OpenFile(file, false, EnforceLinearGamma);

    if (flipY)
    {
      map = map.FlipY();
    }
    return map;
  }

  /// <summary>
  /// Expects a non-empty list, since tilesList[0] is read first. Every tile is placed on a grid
  /// spaced by the first tile's width, and the grid side is the integer square root of the count: 9
  /// tiles of 256 give a 768-wide map.
  /// </summary>
  internal Map MergeTiles(List<Map> tilesList)
  {
    tileWidth = tilesList[0].Resolution.X;
    int gridSize = (int)Math.Sqrt(tilesList.Count);

    Map mergedMap = new(new Resolution(tileWidth * gridSize), 1);

    int col = 0;
    int row = 0;
    int mergedMapTrueWidth = tileWidth * gridSize;

    foreach (Map tile in tilesList)
    {
      int rX = (col * tileWidth);
      int rY = (row * tileWidth);
      // Offsets are fractions of the merged width: column 2 of a 768 map with 256 tiles gives
      // 512/768 ≈ 0.667. The Center anchor is passed to Insert along with them.
      Vector2 rel = new((float)rX / (float)mergedMapTrueWidth, (float)rY / (float)mergedMapTrueWidth);

      Transformer.Insert(tile, mergedMap, rel, Transformer.BlendMode.Copy, null, Transformer.AnchorPosition.Center);

      ++col;
      if (col == gridSize)
      {
        col = 0;
        ++row;
        // When the count is larger than gridSize squared, the row wraps to 0 and the extra tiles
        // are drawn over the first rows: with 5 tiles gridSize is 2, and the fifth lands at column
        // 0, row 0.
        if (row == gridSize)
        {
          row = 0;
        }
      }
    }

    return mergedMap;
  }
}
