using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine.Fx;
using Session = global::ProjectSession;

namespace DalsaTec.Gaea.Engine.Utilities;

/// <summary>
/// Helper for working with UDIMs, PathTiles and WorldTiles as well as Tile Buckets
/// </summary>
internal static class TileHelper
{
    /// <summary>
    /// For use when parsing a UDIM tile pattern from a path
    /// </summary>
    internal static readonly string[] TilePattern = { "_u##_v##", "_U##_V##", "_x#_y#" };

    private static bool top;
    private static bool left;
    private static bool bottom;
    private static bool right;
    private static bool middle;

    internal static string[] files = [];
    internal static string inPath = null!;
    internal static string ext = null!;
    internal static string rawFileName = null!;
    internal static string[] fParts = null!;
    internal static string xPart = null!;
    internal static string yPart = null!;
    internal static bool nameLast;
    internal static bool nameFirst;
    internal static int iX = int.MaxValue;
    internal static int iY = int.MaxValue;
    internal static int xMax;
    internal static int yMax;
    internal static int xCount;
    internal static int yCount;
    internal static bool isUDIM;

    /// <summary>
    /// Parses a path with embedded UDIM or PathTile tile information and
    /// substitutes in a different one
    /// </summary>
    /// <param name="x">Tile given</param>
    /// <param name="y">Tile given</param>
    /// <param name="path">Original file name and path</param>
    /// <param name="startAtZero">True if starting X and Y is 0, otherwise starts at 1</param>
    /// <param name="pathTileCounterLength">Length of the Path Tile counter to use, eg: path_x01_y01.tif = 2</param>
    /// <returns>New path with tile labelling</returns>
    public static string GetNewPath(int x, int y, string path, bool startAtZero, int pathTileCounterLength)
    {
        string sX, sY;

        if (path.Contains(Constants.WorldFileExtension, StringComparison.OrdinalIgnoreCase))
        {
            var tempInt = GetUdim(x, y);
            const string replaceStr = Constants.WorldFileExtension;

            // The world-file extension text is replaced with "0" plus the UDIM number. For
            // example, x=1 and y=0 gives "01002". startAtZero and the counter length are not used
            // on this branch.
            var newName = path.Replace(replaceStr, $"0{tempInt}");
            return newName;
        }

        // Path tile counters start at 1, so zero-based indices are shifted up by one first.
        if (startAtZero)
        {
            x += 1;
            y += 1;
        }

        // A counter length of 2 pads to two digits, so 7 is written as "07".
        var xFormat = pathTileCounterLength <= 1 ? "D" : $"D{pathTileCounterLength}";

        sX = x.ToString(xFormat);
        sY = y.ToString(xFormat);

        var mapped = path.Replace(Constants.PathTileXIdentifier, sX).Replace(Constants.PathTileYIdentifier, sY);
        return mapped;
    }

    /// <summary>
    /// Gets the UDIM number of a given X and Y index of a tile
    /// </summary>
    /// <param name="x">Index</param>
    /// <param name="y">Index</param>
    /// <returns>UDIM number for given X and Y index</returns>
    public static int GetUdim(int x, int y)
    {
        // Tiles are numbered in rows of ten, so x must stay in 0 to 9. For example, x=2 and y=3
        // gives 1001 + 2 + 30 = 1033.
        return 1001 + x + (y * 10);
    }

    /// <summary>
    /// Gets the UDIM number for given tile location
    /// </summary>
    /// <param name="position">Tile location</param>
    /// <returns>UDIM number</returns>
    internal static int GetUdim(Int2 position)
    {
        return GetUdim(position.X, position.Y);
    }

    /// <summary>
    /// Given a UDIM number, will return the X and Y tile location
    /// </summary>
    /// <param name="udim">UDIM number</param>
    /// <returns>X and Y tile location indexes</returns>
    public static (int x, int y) SplitUdim(int udim)
    {
        // This reverses GetUdim for x in 0 to 9. For example, 1033 gives an offset of 32, so x=2
        // and y=3.
        var offset = udim - 1001;
        var x = offset % 10;
        var y = (offset / 10);
        return (x, y);
    }

    /// <summary>
    /// Quickly determines if a given file path indicates a UDIM tile file name or not
    /// </summary>
    /// <param name="path">File path and name</param>
    /// <returns>True if UDIM, false if not</returns>
    public static bool GetIsUdim(string path)
    {
        // sb_16k__1025.png
        var rawFileName = Path.GetFileNameWithoutExtension(path);

        if (rawFileName.Contains(ExportHelper.UdimTile, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Only the first four-digit run that starts with "10" is checked. The range test accepts
        // 1001 up to 1100, with 1100 excluded.
        var m = Regex.Match(rawFileName, @"10[0-9]{2}");
        if (m.Success)
        {
            var udim = int.Parse(m.Value);
            if (udim is >= 1001 and < 1101)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Given regions and buckets, will enable region parts that apply to processing
    /// </summary>
    /// <param name="withRegion">Region</param>
    /// <param name="buckets">Buckets to affect based on region</param>
    internal static void SetEnabledByRegion(Region withRegion, ref Bucket[] buckets)
    {
        // The region is scaled to world pixels, then shrunk by its blend width. Buckets that lie
        // only in the blend margin keep their current state.
        var paddedRegion = withRegion.Bounds.ToInt4() * Session.Config.WorldResolution;
        paddedRegion.Deflate((int)(withRegion.Width * withRegion.Blend));

        // Only buckets whose position falls inside the shrunk region are changed, and they are
        // always set to enabled. All other buckets are left as they were.
        foreach (var b in buckets)
        {
            // does region overlap this bucket?
            if (b.X < paddedRegion.X || b.X >= paddedRegion.Z ||
                b.Y < paddedRegion.Y || b.Y >= paddedRegion.W) continue;

            b.IsEnabled = true;
        }
    }

    /// <summary>
    /// Calculates all the buckets to be used for a Project
    /// </summary>
    /// <returns>All the buckets necessary for use</returns>
    internal static Bucket[] GetAllBuckets()
    {
        return GetAllBuckets(Session.Config.NumberOfTiles, Session.Config.BucketResolution);
    }

    /// <summary>
    /// Calculates all the buckets to be used for a Project
    /// </summary>
    /// <param name="numberOfTiles">Number of tiles for the project (eg: 4 for 4x4) (usually Session.Config.NumberOfTiles)</param>
    /// <param name="width">Width (blends included) of bucket (usually Session.Config.BucketResolution)</param>
    /// <param name="bucketsToEnable">Manually list of buckets to enable (all others will be disabled)</param>
    /// <returns>All the buckets necessary for use</returns>
    internal static Bucket[] GetAllBuckets(int numberOfTiles, int width, List<int>? bucketsToEnable = null)
    {
        var allBuckets = new List<Bucket>();
        for (var y = 0; y < numberOfTiles; y++)
        {
            for (var x = 0; x < numberOfTiles; x++)
            {
                // This is a row-major index. With 4 tiles, x=1 and y=2 gives 9, and this value is
                // matched against bucketsToEnable.
                var tIndex = (y * numberOfTiles) + x;

                var b = new Bucket
                {
                    Position = new Int2(x, y),
                    Type = GetBucketPosition(x, y, numberOfTiles - 1),
                    Width = width
                };

                // A null or empty list enables every bucket. A non-empty list enables only the
                // indices it contains.
                if (bucketsToEnable is { Count: > 0 })
                {
                    if (bucketsToEnable is { Count: > 0 } &&
                        bucketsToEnable.Contains(tIndex))
                    {
                        b.IsEnabled = true;
                    }
                    else
                    {
                        b.IsEnabled = false;
                    }
                }
                else
                {
                    b.IsEnabled = true;
                }

                allBuckets.Add(b);
            }
        }
        return allBuckets.ToArray();
    }

    /// <summary>
    /// Will extend the buffer of a map by a given amount in each direction and optionally mirror it as well
    /// </summary>
    /// <param name="map">Original map</param>
    /// <param name="extendBy">Number of pixels to extend by</param>
    /// <param name="left">Mirror left</param>
    /// <param name="top">Mirror Top</param>
    /// <param name="right">Mirror Right</param>
    /// <param name="bottom">Mirror Bottom</param>
    /// <returns>New map one has extended results</returns>
    public static Map Extend(Map map, int extendBy, bool left = true, bool top = true, bool right = true, bool bottom = true)
    {
        var originalWidth = map.Resolution.X;
        var originalHeight = map.Resolution.Y;

        // create new map with extended size
        var numberOfChannels = map.NumberOfChannels;

        var newWidth = originalWidth + (left ? extendBy : 0) + (right ? extendBy : 0);
        var newHeight = originalHeight + (top ? extendBy : 0) + (bottom ? extendBy : 0);

        // The size here is built with height first, then width.
        var xmap = new Map(new Resolution(newHeight, newWidth), numberOfChannels);

        // This is where the original map starts inside the larger map. It is 0 on any side that is
        // not extended.
        var offsetX = left == false ? 0 : extendBy;
        var offsetY = top == false ? 0 : extendBy;

        // copy original map to new map
        for (var i = 0; i < numberOfChannels; i++)
        {
            // Every strip and corner below reads from the source map, never from xmap, so the
            // order of these blocks does not matter. Rows run in parallel, and each iteration
            // writes its own cells.
            Parallel.For(0, originalHeight, (t) =>
            {
                for (var t2 = 0; t2 < originalWidth; t2++)
                {
                    xmap[i][t + offsetY, t2 + offsetX] = map[i][t, t2];
                }
            });
        }

        // extend the sides
        if (left)
        {
            for (var i = 0; i < numberOfChannels; i++)
            {
                Parallel.For(0, extendBy, (w) =>
                {
                    for (var h = 0; h < originalHeight; h++)
                    {
                        // The strip mirrors the source about its edge, and the edge pixel is
                        // repeated. With extendBy 3, columns 2, 1 and 0 receive source columns 0,
                        // 1 and 2. extendBy must not exceed the map width or height, or the source
                        // index goes out of range.
                        xmap[i][h + offsetY, offsetX - 1 - w] = map[i][h, w];
                    }
                });
            }
        }

        if (top)
        {
            for (var i = 0; i < numberOfChannels; i++)
            {
                Parallel.For(0, originalWidth, (w) =>
                {
                    for (var h = 0; h < extendBy; h++)
                    {
                        xmap[i][offsetY - 1 - h, w + offsetX] = map[i][h, w];
                    }
                });
            }
        }

        if (right)
        {
            for (var i = 0; i < numberOfChannels; i++)
            {
                Parallel.For(0, originalHeight, (w) =>
                {
                    for (var h = 0; h < extendBy; h++)
                    {
                        xmap[i][w + offsetY, offsetX + originalWidth + h] = map[i][w, originalWidth - 1 - h];
                    }
                });
            }
        }

        if (bottom)
        {
            for (var i = 0; i < numberOfChannels; i++)
            {
                Parallel.For(0, originalWidth, (w) =>
                {
                    for (var h = 0; h < extendBy; h++)
                    {
                        xmap[i][offsetY + originalHeight + h, w + offsetX] = map[i][originalHeight - 1 - h, w];
                    }
                });
            }
        }

        // extend the corners
        if (left & top)
        {
            for (var i = 0; i < numberOfChannels; i++)
            {
                Parallel.For(0, extendBy, (w) =>
                {
                    for (var h = 0; h < extendBy; h++)
                    {
                        // Each corner mirrors along both axes, so it matches the two strips next
                        // to it.
                        xmap[i][offsetY - 1 - w, offsetX - 1 - h] = map[i][w, h];
                    }
                });
            }
        }

        if (top & right)
        {
            for (var i = 0; i < numberOfChannels; i++)
            {
                Parallel.For(0, extendBy, (w) =>
                {
                    for (var h = 0; h < extendBy; h++)
                    {
                        xmap[i][offsetY - 1 - w, offsetX + originalWidth + h] = map[i][w, originalWidth - 1 - h];
                    }
                });
            }
        }

        if (left & bottom)
        {
            for (var i = 0; i < numberOfChannels; i++)
            {
                Parallel.For(0, extendBy, (w) =>
                {
                    for (var h = 0; h < extendBy; h++)
                    {
                        xmap[i][offsetY + originalHeight + w, offsetX - 1 - h] = map[i][originalHeight - 1 - w, h];
                    }
                });
            }
        }

        if (right & bottom)
        {
            for (var i = 0; i < numberOfChannels; i++)
            {
                Parallel.For(0, extendBy, (w) =>
                {
                    for (var h = 0; h < extendBy; h++)
                    {
                        xmap[i][offsetY + originalHeight + w, offsetX + originalWidth + h] = map[i][originalHeight - 1 - w, originalWidth - 1 - h];
                    }
                });
            }
        }

        return xmap;
    }

    /// <summary>
    /// Extracts a portion from a larger map based on a WorldPortion object and its surrounding cousins
    /// </summary>
    /// <param name="originalMap">Original map to extract from</param>
    /// <param name="worldPortion">Extraction info to use for extraction</param>
    /// <param name="proportionateBlend">Proportion of the portion width to expand by</param>
    /// <returns>Extracted portion and its surrounding cousins</returns>
    public static Map Extract(Map originalMap, WorldPortion worldPortion, float proportionateBlend = 0)
    {
        var boundaries = worldPortion.Bounds * Session.Config.Resolution;
        // This is how many portions fit across the source map. For example, 4096 / 1024 = 4.
        var highRes = originalMap.Resolution.X / worldPortion.Width;

        var inflateBy = 0;
        // Inflation only applies when the blend is positive and there is more than one portion
        // across.
        if (proportionateBlend > Constants.Epsilon && highRes > 1)
        {
            // For example, a width of 1024 with a blend of 0.25 inflates by 256 pixels on each
            // side.
            inflateBy = (int)(proportionateBlend * worldPortion.Width);
            boundaries.Inflate(inflateBy);
        }

        // This is the pixel origin of the portion minus the blend, clamped to 0 at the top and
        // left map edges.
        var pX = Math.Max((worldPortion.Position.X * worldPortion.Width) - inflateBy, 0);
        var pY = Math.Max((worldPortion.Position.Y * worldPortion.Width) - inflateBy, 0);

        var startX = (int)Math.Min(Math.Max((int)boundaries.X, 0), pX);
        var startY = (int)Math.Min(Math.Max((int)boundaries.Y, 0), pY);
        var w = (int)(boundaries.Z - boundaries.X);

        var size = w;
        var yS = w;

        var leftRight = false;
        var upDown = false;
        var bottomRight = false;
        var bottomLeft = false;

        var xOffsetStart = 0;
        var yOffsetStart = 0;

        if (worldPortion.Position.X == 0)
        {
            bottomLeft = true;
        }
        if (worldPortion.Position.Y == 0)
        {
            upDown = true;
        }
        // On the last row or column there are no pixels past the map edge, so the copy is
        // shortened by inflateBy.
        if (worldPortion.Position.Y >= highRes - 1)
        {
            yS -= inflateBy;
            bottomRight = true;
        }

        if (worldPortion.Position.X >= highRes - 1)
        {
            w -= inflateBy;
            leftRight = true;
        }

        var map = new Map(BasicFunctions.GetResolution(size), 1);

        for (var y = yOffsetStart; y < yS; y++)
        {
            for (var x = xOffsetStart; x < w; x++)
            {
                for (var c = 0; c < originalMap.NumberOfChannels; c++)
                {
                    var iX = startX + x;
                    var iY = startY + y;

                    // When the start is clamped to 0, the data is shifted in by inflateBy. This
                    // leaves an empty margin, which the blocks below fill.
                    var xx = startX == 0 ? x + inflateBy : x;
                    var yy = startY == 0 ? y + inflateBy : y;

                    map[c][xx, yy] = originalMap[c][iX, iY];
                }
            }
        }

        // The far margin is filled by repeating the band of inflateBy pixels just before it. This
        // is a copy, not a mirror.
        if (leftRight)
        {
            var s = size;
            var x = map.Resolution.X;
            for (int h = inflateBy, i = 0; i < h; i++)
            {
                for (var j = 0; j < s; j++)
                {
                    map[x - h + i, j] = map[x - (2 * h) + i, j];
                }
            }
        }

        if (bottomRight)
        {
            var s = size;
            {
                var y = map.Resolution.X;
                for (int h = inflateBy, i = 0; i < h; i++)
                {
                    for (var j = 0; j < y; j++)
                    {
                        map[j, s - h + i] = map[j, s - (2 * h) + i];
                    }
                }
            }
        }

        // The top margin copies the band of inflateBy rows directly after it.
        if (upDown)
        {
            var x = map.Resolution.X;
            for (var y = 0; y < inflateBy; y++)
            {
                for (var j = 0; j < x; j++)
                {
                    map[j, y] = map[j, inflateBy + y];
                }
            }
        }

        // The left margin copies the band of inflateBy columns directly after it.
        if (bottomLeft)
        {
            for (var w2 = 0; w2 < inflateBy + 0; w2++)
            {
                for (var h = 0; h < size; h++)
                {
                    map[w2, h] = map[inflateBy + w2, h];
                }
            }
        }

        return map;
    }

    /// <summary>
    /// Extracts a portion from a larger map based on a WorldPortion object and its surrounding cousins within bounds of BakeResolution
    /// </summary>
    /// <param name="originalMap">Original map to extract from</param>
    /// <param name="worldPortion">Extraction info to use for extraction</param>
    /// <param name="inflateBy">Number of pixels to expand region by (use Unseam is possible)</param>
    /// <returns>Extracted portion and its surrounding cousins</returns>
    public static Map ExtractForBake(Map originalMap, WorldPortion worldPortion, float inflateBy = 0)
    {
        // Nothing is clamped here, so the inflated bounds must lie inside the source map or the
        // read goes out of range.
        var boundaries = worldPortion.Bounds * Session.Config.BakeResolution;

        if (inflateBy > Constants.Epsilon)
        {
            boundaries.Inflate(inflateBy);
        }

        var x = (int)boundaries.X;
        var y = (int)boundaries.Y;
        var width = (int)(boundaries.Z - boundaries.X);

        // The output is square, width by width, with one channel slot allocated.
        var extractedMap = new Map(BasicFunctions.GetResolution(width), 1);

        Parallel.For(0, width, t =>
        {
            for (var t2 = 0; t2 < width; t2++)
            {
                for (var c = 0; c < originalMap.NumberOfChannels; c++)
                {
                    var xx = x + t2;
                    var yy = y + t;
                    extractedMap[c][t2, t] = originalMap[c][xx, yy];
                }
            }
        });

        return extractedMap;
    }

    /// <summary>
    /// Gets the boundaries within the given resolution of the given bucket
    /// </summary>
    /// <param name="bucket">Bucket being referenced</param>
    /// <param name="proportionateBlend">Integer portion from Config.BlendProportion</param>
    /// <returns>Boundaries</returns>
    public static Int4 GetBucketBoundaries(Bucket bucket, float proportionateBlend = 0.25f)
    {
        var boundaries = bucket.Bounds * bucket.WorldWidth;
        var i4B = boundaries.ToInt4();
        // The margin is the bucket width times the blend. For example, 1024 × 0.25 gives 256
        // pixels on each side.
        i4B.Inflate((int)(bucket.Width * proportionateBlend));
        return i4B;
    }

    /// <summary>
    /// These flags are shared static state, so they are cleared before each classification.
    /// </summary>
    private static void CalcBooleans()
    {
        top = false;
        left = false;
        bottom = false;
        right = false;
        middle = false;
    }

    /// <summary>
    /// index is the last tile index, numberOfTiles - 1. Corners are tested first, so the edge flags
    /// below only ever describe non-corner buckets. An index of 0 returns TopLeft.
    /// </summary>
    internal static BucketPosition GetBucketPosition(int x, int y, int index)
    {
        CalcBooleans();

        if (y == 0 && x == 0) return BucketPosition.TopLeft;
        if (y == 0 && x == index) return BucketPosition.TopRight;
        if (y == index && x == index) return BucketPosition.BottomRight;
        if (y == index && x == 0) return BucketPosition.BottomLeft;

        if (y >= 0 && y < index && y == 0)
        {
            top = true;
        }

        if (x >= 0 && x < index && x == 0)
        {
            left = true;
        }

        if (y >= 0 && y < index && x == index)
        {
            right = true;
        }

        if (x >= 0 && x < index && y == index)
        {
            bottom = true;
        }

        if (x > 0 && x < index && y > 0 && y < index)
        {
            middle = true;
        }

        if (left && !top && !bottom) return BucketPosition.Left;
        if (right && !top && !bottom) return BucketPosition.Right;
        if (top && !left && !right) return BucketPosition.Top;
        if (bottom && !left && !right) return BucketPosition.Bottom;
        if (middle) return BucketPosition.Middle;

        // Any position that matches none of the tests returns None.
        return BucketPosition.None;
    }

    /// <summary>
    /// Takes a processed map and cuts it down to the size needed for the tile, removing the edge blends
    /// </summary>
    /// <param name="map">Map to cut</param>
    /// <param name="bucket">Bucket to guide how to cut the map</param>
    /// <returns>Cut Map</returns>
    public static Map CutToTileSize(Map map, Bucket bucket)
    {
        var eb = Session.Config.EdgeBlending;
        // For example, a ratio of 2 on a 512 map gives an expectedSize of 1024. With EdgeBlending
        // 0.25, blend is 256 and the cut is 1536 wide.
        var tileRatio = (float)NoEchoOutput.HighMapResolution / NoEchoOutput.AltitudeResolution;
        var expectedSize = (int)((float)map.Resolution.X * tileRatio);

        var blend = (int)(expectedSize * eb);
        var twic = expectedSize + (blend * 2);

        if (bucket.Type == BucketPosition.Middle)
        {
            // Middle buckets have real neighbour data on every side, so the window starts one
            // blend before the tile.
            var blendOffset = (bucket.Position.X * expectedSize) - blend;
            var blendOffset2 = (bucket.Position.Y * expectedSize) - blend;

            map = Transformer.Extract(map, blendOffset, blendOffset2, BasicFunctions.GetResolution(twic));
        }
        else
        {
            var blendOffset = bucket.Position.X * expectedSize;
            var blendOffset2 = bucket.Position.Y * expectedSize;

            // fill in blend
            var okMap = Extend(map, blend);
            // The pre-extension map is disposed here. Callers must not use the map they passed in
            // after this point.
            map.Dispose();
            map = okMap;

            map = Transformer.Extract(map, blendOffset, blendOffset2, BasicFunctions.GetResolution(twic));
        }

        // resize so everything is consistent
        return Transformer.Resize(map, NoEchoOutput.TileResolution, Transformer.ResizeMethod.Smart);
    }

    /// <summary>
    /// Cuts out a region from a World Map - DOES NOT PROPORTIONATE!
    /// </summary>
    /// <param name="map">World Map</param>
    /// <param name="region">Region</param>
    /// <returns>Cut map</returns>
    public static Map CutToRegion(Map map, Region region)
    {
        // Only the X resolution is used for both axes, so a square world map is expected.
        var res = map.Resolution.X;

        map = Transformer.Extract(map, (int)(region.ProportionatePosition.X * res),
            (int)(region.ProportionatePosition.Y * res),
            BasicFunctions.GetResolution((int)(region.ProportionateWidth * res)));

        return map;
    }

    /// <summary>
    /// Determines whether the given files make up a complete tile sequence
    /// </summary>
    /// <param name="files">Tile files to check</param>
    /// <returns>True if all files belong to the sequence of the first file</returns>
    internal static bool IsInSequence(string[] files)
    {
        // Statics left over from an earlier scan are cleared first. At least two files are needed.
        Reset();
        if (files is not { Length: > 1 })
        {
            return false;
        }

        // The sequence is taken from the first file. Every given file must appear in it, but files
        // on disk that were not passed in are not required.
        var seq = GetTilesInSequence(files[0]);

        if (seq == null || seq.Length == 0) return false;

        // is our set complete?
        foreach (var f in files)
        {
            if (seq.Contains(f) == false) return false;
        }

        return true;
    }

    internal static string[] GetTilesInSequence(string selectedFile)
    {
        isUDIM = GetIsUdim(selectedFile);

        var inOrder = Array.Empty<string>();

        // This shared state is read later by the name and order helpers.
        inPath = Path.GetDirectoryName(selectedFile)!;

        if (isUDIM)
        {
            inOrder = GetTilesInSequenceUDIM(selectedFile);
            return inOrder;
        }

        GetNumerals(selectedFile);
        if (xPart == null || yPart == null)
        {
            // no tiles
            return null!;
        }

        // x and y both exist - figure out parameter work by finding the rest of the files
        if (inPath != null)
        {
            // The tile parts, directory and separators are removed to get the base name used in
            // the wildcard.
            var noNums = rawFileName.Replace(xPart, "").Replace(yPart, "").Replace(inPath, "").Replace("_", "").Replace("(#)", "");
            FindOutOrder();
            // The maxima are reset so that only the files found below count toward them.
            xMax = 0;
            yMax = 0;

            // A wildcard is placed on each side that may hold other name parts.
            var seq1 = nameLast ? "" : "*";
            var seq2 = nameFirst ? "" : "*";

            // The match is only accepted when more than one file is found. Otherwise the result
            // stays empty.
            if (Directory.GetFiles(inPath, $"{seq2}{noNums}{seq1}{ext}").Length > 1)
            {
                inOrder = Directory.GetFiles(inPath, $"{seq2}{noNums}{seq1}{ext}");
            }
        }
        // Each file is parsed so the shared minima and maxima cover the whole set.
        foreach (var f in inOrder)
        {
            GetNumerals(f);
        }

        return inOrder;
    }

    /// <summary>
    /// This fills the shared name fields. iX and iY keep the lowest number seen, and xMax and yMax
    /// keep the highest, across calls until Reset.
    /// </summary>
    internal static void GetNumerals(string path)
    {
        ext = Path.GetExtension(path);
        // rawFileName still contains the directory.
        rawFileName = path.Replace(ext, "");
        fParts = rawFileName.Split('_');

        // first we are going to see if we can extract number data the gaea way
        var xord = fParts.FirstOrDefault(f => f.Contains("8xpp0i3"));
        if (xord != null)
        {
            var newLast = xord.Split('-').Last();
            fParts[Array.IndexOf(fParts, xord)] = newLast;
            xPart = "";
            yPart = "";

            if (newLast.ToLower().StartsWith("xx3a") && Regex.Match(newLast, @"^\d+$").Success)
            {
                xPart = newLast;
            }

            if (newLast.ToLower().StartsWith("zzze0") && Regex.Match(newLast, @"^\d+$").Success)
            {
                yPart = newLast;
            }
        }

        if (string.IsNullOrEmpty(xPart))
        {
            xPart = fParts.FirstOrDefault(f => f.ToLower().StartsWith("x"));
        }

        if (string.IsNullOrEmpty(yPart))
        {
            yPart = fParts.FirstOrDefault(f => f.ToLower().StartsWith("y"));
        }

        if (xPart != null)
        {
            // The "x" is removed in either case. Convert.ToInt32 throws if what remains is not a
            // number.
            var number = Convert.ToInt32(xPart.Replace("x", "", StringComparison.OrdinalIgnoreCase));

            if (number < iX)
            {
                iX = number;
            }

            if (number > xMax)
            {
                xMax = number;
            }
        }

        if (yPart != null)
        {
            var number = Convert.ToInt32(yPart.Replace("y", "", StringComparison.OrdinalIgnoreCase));

            if (number < iY)
            {
                iY = number;
            }

            if (number > yMax)
            {
                yMax = number;
            }
        }
    }

    private static string[] GetTilesInSequenceUDIM(string path)
    {
        //_uXX_vYY.tif

        if (string.IsNullOrEmpty(path))
        {
            return Array.Empty<string>();
        }

        var dir = Path.GetDirectoryName(path);
        if (dir == null) return Array.Empty<string>();

        var ext = Path.GetExtension(path);
        var rawFileName = Path.GetFileNameWithoutExtension(path);
        var match = Regex.Match(rawFileName, "_u([1-9]|[1-9][0-9])_v([1-9]|[1-9][0-9])");

        if (!match.Success)
        {
            return Array.Empty<string>();
        }

        var beforeMatch = rawFileName.Substring(0, match.Index);
        var afterMatch = rawFileName.Substring(match.Index + match.Length);

        var pattern = @"_u(\d+)_v(\d+)";
        // Other tiles must share the same text before and after the tile part. The comparison
        // ignores case.
        var regex = new Regex(@"^" + Regex.Escape(beforeMatch) + pattern + Regex.Escape(afterMatch) + "$", RegexOptions.IgnoreCase);

        var udims = new List<(string File, int udim, int u, int v)>();
        // The bounds are restarted so they reflect only the files matched in this directory.
        iX = int.MaxValue;
        iY = int.MaxValue;
        xMax = int.MinValue;
        yMax = int.MinValue;
        foreach (var f in Directory.EnumerateFiles(dir).Where(f => string.Equals(Path.GetExtension(f), ext, StringComparison.OrdinalIgnoreCase)))
        {
            var fileName = Path.GetFileNameWithoutExtension(f);
            var fileMatch = regex.Match(fileName);
            // Only numbers from 1001 to 1099 are kept as tiles.
            if (fileMatch.Success && int.TryParse(fileMatch.Groups[1].Value, out var u) && int.TryParse(fileMatch.Groups[2].Value, out var v) &&
                u is >= 1 and <= 10 && v >= 1 && GetUdim(u - 1, v - 1) is var udim and >= 1001 and <= 1099)
            {
                var tu = (udim - 1001) % 10;
                var tv = (udim - 1001) / 10;

                if (tu < iX) iX = tu;
                if (tu > xMax) xMax = tu;

                if (tv < iY) iY = tv;
                if (tv > yMax) yMax = tv;

                udims.Add((f, udim, tu, tv));
            }
        }

        // Tiles are ordered row by row, then by column. For example, v=1 and u=2 sorts as 102.
        return udims.OrderBy(t => (t.v * 100) + t.u).Select(t => t.File).ToArray();
    }

    internal static void FindOutOrder()
    {
        // This finds where the base name sits relative to the x and y parts, which decides where
        // the search wildcards go.
        var xPosition = Array.IndexOf(fParts, xPart);
        var yPosition = Array.IndexOf(fParts, yPart);

        var noNums = rawFileName.Replace(xPart, "").Replace(yPart, "").Replace("_", "").Replace(inPath, "").Replace("(#)", "");
        var iFilename = Array.IndexOf(fParts, noNums);

        if (iFilename > xPosition && iFilename > yPosition)
        {
            nameLast = true;
        }
        else
        {
            nameLast = false;
        }

        if (iFilename < xPosition && iFilename < yPosition)
        {
            nameFirst = true;
        }
        else
        {
            nameFirst = false;
        }
    }

    /// <summary>
    /// xMax and yMax restart at 0 here, while the UDIM scan restarts them at int.MinValue.
    /// </summary>
    internal static void Reset()
    {
        files = Array.Empty<string>();
        inPath = "";
        ext = "";
        rawFileName = "";
        fParts = Array.Empty<string>();
        xPart = "";
        yPart = "";
        nameLast = false;
        nameFirst = false;
        iX = int.MaxValue;
        iY = int.MaxValue;
        xMax = 0;
        yMax = 0;
        xCount = 0;
        yCount = 0;
        isUDIM = false;
    }
}
