/*
 * Builds and classifies a square grid of Bucket tiles, packs a tile's (x, y) into one integer code
 * used in file names and unpacks it, pads Maps with mirrored borders, cuts tile-sized windows out
 * of them, and finds sibling tile files on disk. File discovery keeps its working data in static
 * properties: AreFilesSameSet calls ResetState and then FindSequenceFiles. FindSequenceFiles
 * either scans numbered files through FindNumberedFiles or runs ParseTileName and
 * UpdateOrderFlags, and these read and overwrite NameParts, the tokens and the Min/Max bounds.
 * ClassifyBucketPosition likewise shares remainder flags that ComputePosition clears. The Map
 * helpers read sizing from EngineSession.CurrentBuildDefinition, which must be set before they
 * run.
 */
using System.Text.RegularExpressions;
using DalsaTec.Gaea;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Utilities;
using EngineSession = global::ProjectSession;

internal static class TilingHelpers
{
   /// <summary>
   /// A tile code is CoordinateOffset + x + y * CoordinateFactor, so CoordinateOffset shifts every
   /// code and CoordinateFactor is the row stride used both to pack and to unpack.
   /// </summary>
   private static readonly int CoordinateOffset = NumericConstants.gnd(101);
   private static readonly int CoordinateFactor = NumericConstants.gnd(26);
   /// <summary>
   /// CoordinateRangeEnd is the exclusive upper bound checked by IsFileOutsideTileRange, while
   /// MaxSequenceCode is the inclusive upper bound checked by FindNumberedFiles.
   /// </summary>
   private static readonly int CoordinateRangeEnd = NumericConstants.gnd(102);
   private static readonly int MaxSequenceCode = NumericConstants.gnd(106);
   /// <summary>
   /// LargeIndex seeds MinColumn and MinRow so the first parsed value replaces them, and it is the
   /// row weight when FindNumberedFiles sorts its results.
   /// </summary>
   private static readonly int LargeIndex = NumericConstants.gnd(69);
   /// <summary>
   /// FindNumberedFiles seeds the bounds with these two values, so a found column or row only
   /// lowers a minimum below SequenceMinimumStart or raises a maximum above SequenceMaximumStart.
   /// </summary>
   private static readonly int SequenceMinimumStart = NumericConstants.gnd(90);
   private static readonly int SequenceMaximumStart = NumericConstants.gnd(105);
   /// <summary>
   /// ParseTileName splits the base name on TokenSeparator and splits a marked part on
   /// SegmentSeparator to keep its last segment.
   /// </summary>
   private static readonly char TokenSeparator = (char)NumericConstants.gnd(103);
   private static readonly char SegmentSeparator = (char)NumericConstants.gnd(104);

   private static readonly string PlaceholderXCoordMirrored = StringTable.Lookup(27923);
   private static readonly string MirroredPrefix = StringTable.Lookup(27939);
   private static readonly string PlaceholderX = StringTable.Lookup(28322);
   private static readonly string PlaceholderY = StringTable.Lookup(28326);

   /// <summary>
   /// When the pattern holds the mirrored placeholder, the tile is written as one encoded code and
   /// the X and Y placeholders are not touched; otherwise X and Y are formatted and substituted.
   /// </summary>
   public static string ExpandTilePattern(int x, int y, string pattern, bool isZeroBased, int padding, int countPerAxis, bool mirrorY = true)
   {
      // Mirrored placeholders are replaced by the encoded tile index.
      if(pattern.Contains(PlaceholderXCoordMirrored, StringComparison.OrdinalIgnoreCase))
      {
         // With countPerAxis 4, y 0 becomes 3 and y 3 becomes 0; this branch ignores isZeroBased
         // and padding.
         int flippedY = mirrorY ? (countPerAxis - 1) - y : y;
         int computedCoordinate = EncodeTileIndex(x, flippedY);
         return pattern.Replace(PlaceholderXCoordMirrored, $"{MirroredPrefix}{computedCoordinate}");
      }

      // If the position is zero based, make it one based.
      if(isZeroBased)
      {
         // With isZeroBased, tile (0, 0) is written as 1 and 1.
         x += 1;
         y += 1;
      }

      // A padding of 0 or 1 uses the default format, while padding 3 gives "D3", so 7 becomes
      // "007"; both axes use the same width.
      string xppd = padding <= 1 ? "" : $"D{padding}";

      string xString = x.ToString(xppd);
      string yString = y.ToString(xppd);

      return pattern.Replace(PlaceholderX, xString).Replace(PlaceholderY, yString);
   }

   public static int EncodeTileIndex(int x, int y)
   {
      // For example, (2, 1) gives CoordinateOffset + 2 + CoordinateFactor. The code only unpacks
      // back to the same pair when 0 <= x < CoordinateFactor, because a larger x spills into the
      // row.
      return CoordinateOffset + x + (y * CoordinateFactor);
   }

   internal static int EncodeTilePosition(Int2 pos)
   {
      return EncodeTileIndex(pos.X, pos.Y);
   }

   public static (int X, int Y) DecodeTileIndex(int value)
   {
      // Undoes EncodeTileIndex by taking the remainder after the offset modulo and divided by
      // CoordinateFactor. C# % and / truncate toward zero, so values below CoordinateOffset give
      // negative parts rather than an error.
      int remainder = value - CoordinateOffset;
      int x         = remainder % CoordinateFactor;
      int y         = remainder / CoordinateFactor;
      return (x, y);
   }

   /// <summary>
   /// Returns false only for the bounds detection tile, or for a name whose first three-digit run
   /// lies in [CoordinateOffset, CoordinateRangeEnd); a name with no such run returns true.
   /// FindSequenceFiles stores the result in IsTileSequence.
   /// </summary>
   public static bool IsFileOutsideTileRange(string fileName)
   {
      var base26CodeWithoutExtension = Path.GetFileNameWithoutExtension(fileName);

      // Check if the tile is the port bounds detection tile.
      if(base26CodeWithoutExtension.Contains(Bounds.PortBoundsDetectionName, StringComparison.OrdinalIgnoreCase))
      {
         return false;
      }

      // Only the first run is read, so a name containing "1234" is judged by "123".
      var regex = Regex.Match(base26CodeWithoutExtension, @"\d{3}");
      if(regex.Success)
      {
         int value = int.Parse(regex.Value);

         // Check if the tile is within the range of the supertile.
         if(value >= CoordinateOffset && value < CoordinateRangeEnd)
         {
            return false;
         }
      }

      return true;
   }

   /// <summary>
   /// Scales the region's bounds to world resolution, shrinks them by the blend width, and disables
   /// every bucket whose X and Y fall inside. Because Bucket members are assigned inside foreach,
   /// Bucket is a reference type and the array's own elements change.
   /// </summary>
   internal static void DisableTilesInRegion(Region region, ref Bucket[] tiles)
   {
      // Convert the bounds of the region to the global resolution
      var bounds = region.Bounds.ToInt4() * EngineSession.CurrentBuildDefinition.Tiles.WorldResolution;

      // Deflate by blend amount.
      bounds.Deflate((int)(region.Width * region.Blend));

      foreach(var b in tiles)
      {
         // The box is half-open: X from bounds.X up to but not including Z, and Y from bounds.Y up
         // to but not including W.
         if(b.X >= bounds.X && b.X < bounds.Z && b.Y >= bounds.Y && b.Y < bounds.W)
         {
            b.IsEnabled = false;
         }
      }
   }

   internal static Bucket[] CreateDefaultTiles()
   {
      // Uses the current build's tile count and bucket resolution, with every tile enabled.
      return CreateTileGrid(EngineSession.CurrentBuildDefinition.Tiles.CountPerAxis, EngineSession.CurrentBuildDefinition.Sizing.BucketResolution, null);
   }

   /// <summary>
   /// Builds the grid row by row, so index = y * countPerAxis + x; with count 4, tile (1, 2) has
   /// index 9. A countPerAxis of 0 gives an empty array.
   /// </summary>
   internal static Bucket[] CreateTileGrid(int countPerAxis, int delimitSize, List<int>? enabledIndices = null)
   {
      List<Bucket> tiles = [];
      for(int y = 0; y < countPerAxis; y++)
      {
         for(int x = 0; x < countPerAxis; x++)
         {
            int index = y * countPerAxis + x;
            var drt = new Bucket
                      {
                         Position = new Int2(x, y),
                         Type = ClassifyBucketPosition(x, y, countPerAxis - 1),
                         Width = delimitSize,
                      };

            // A null or empty list enables every tile, while a non-empty list enables only the
            // indices it contains; duplicates and out-of-range indices have no effect.
            if(enabledIndices != null && enabledIndices.Count >= 1)
            {
               drt.IsEnabled = enabledIndices.Contains(index);
            }
            else
            {
               drt.IsEnabled = true;
            }

            tiles.Add(drt);
         }
      }

      return tiles.ToArray();
   }

   /// <summary>
   /// Expands the map on the chosen sides with mirrored copies of its edges.
   /// </summary>
   /// <param name="data">The base world map to expand</param>
   /// <param name="expansion">The amount of pixels added on each chosen side.</param>
   /// <param name="x1">Adds a chunk of data to the left.</param>
   /// <param name="y1">Adds a chunk of data to the top.</param>
   /// <param name="x2">Adds a chunk of data to the right.</param>
   /// <param name="y2">Adds a chunk of data to the bottom.</param>
   public static Map PadMapEdges(Map data, int expansion, bool x1 = true, bool y1 = true, bool x2 = true, bool y2 = true)
   {
      // Each chosen side grows by expansion, so a 100 x 80 map padded on all sides by 10 becomes
      // 120 x 100; the new size is passed height first.
      int xspan = data.Resolution.X, yspan = data.Resolution.Y, nspan = data.NumberOfChannels;
      int x = xspan + (x1 ? expansion : 0) + (x2 ? expansion : 0);
      int y = yspan + (y1 ? expansion : 0) + (y2 ? expansion : 0);

      // The result has the same channel count, and the original sits at row offset y1Y and column
      // offset x1X.
      var result = new Map(new Resolution(y, x), nspan);
      var x1X = x1 ? expansion : 0;
      var y1Y = y1 ? expansion : 0;

      // Centre
      for(int z = 0; z < nspan; z++)
      {
         // Each Parallel.For iteration writes a different row of the result, so iterations never
         // touch the same cell.
         Parallel.For(0,
                      yspan,
                      (opponentyIndex) =>
                      {
                         for(int opponentxIndex = 0; opponentxIndex < xspan; opponentxIndex++)
                         {
                            result[z][opponentyIndex + y1Y, opponentxIndex + x1X] = data[z][opponentyIndex, opponentxIndex];
                         }
                      });
      }

      // Left edge
      if(x1)
      {
         for(int z = 0; z < nspan; z++)
         {
            Parallel.For(0,
                         expansion,
                         (i) =>
                         {
                            for(int row = 0; row < yspan; row++)
                            {
                               // Destination column x1X - 1 - i takes source column i, which
                               // reflects the map including its edge pixel: with expansion 2,
                               // result columns 1 and 0 get source columns 0 and 1. Source indices
                               // reach expansion - 1, so expansion must not exceed the map's width
                               // or height.
                               result[z][row + y1Y, x1X - 1 - i] = data[z][row, i];
                            }
                         });
         }
      }

      // Top edge
      if(y1)
      {
         for(int z = 0; z < nspan; z++)
         {
            Parallel.For(0,
                         expansion,
                         (i) =>
                         {
                            for(int col = 0; col < xspan; col++)
                            {
                               // The top band reflects rows the same way: result row y1Y - 1 - i
                               // takes source row i.
                               result[z][y1Y - 1 - i, col + x1X] = data[z][i, col];
                            }
                         });
         }
      }

      // Right edge
      if(x2)
      {
         for(int z = 0; z < nspan; z++)
         {
            Parallel.For(0,
                         expansion,
                         (i) =>
                         {
                            for(int row = 0; row < yspan; row++)
                            {
                               // Result column x1X + xspan + i takes source column xspan - 1 - i,
                               // so the last source column sits next to itself.
                               result[z][row + y1Y, x1X + xspan + i] = data[z][row, xspan - 1 - i];
                            }
                         });
         }
      }

      // Bottom edge
      if(y2)
      {
         for(int z = 0; z < nspan; z++)
         {
            Parallel.For(0,
                         expansion,
                         (i) =>
                         {
                            for(int col = 0; col < xspan; col++)
                            {
                               // Result row y1Y + yspan + i takes source row yspan - 1 - i.
                               result[z][y1Y + yspan + i, col + x1X] = data[z][yspan - 1 - i, col];
                            }
                         });
         }
      }

      // Top left corner
      if(x1 & y1)
      {
         // Each corner is filled only when both of its sides are padded, reflecting both axes at
         // once so the corner joins the two edge bands.
         for(int z = 0; z < nspan; z++)
         {
            Parallel.For(0,
                         expansion,
                         (i) =>
                         {
                            for(int j = 0; j < expansion; j++)
                            {
                               // Result (y1Y - 1 - i, x1X - 1 - j) takes source (i, j), the same
                               // reflection as the left and top bands combined.
                               result[z][y1Y - 1 - i, x1X - 1 - j] = data[z][i, j];
                            }
                         });
         }
      }

      // Top right corner
      if(x2 & y1)
      {
         for(int z = 0; z < nspan; z++)
         {
            Parallel.For(0,
                         expansion,
                         (i) =>
                         {
                            for(int j = 0; j < expansion; j++)
                            {
                               result[z][y1Y - 1 - i, x1X + xspan + j] = data[z][i, xspan - 1 - j];
                            }
                         });
         }
      }

      // Bottom left corner
      if(x1 & y2)
      {
         for(int z = 0; z < nspan; z++)
         {
            Parallel.For(0,
                         expansion,
                         (i) =>
                         {
                            for(int j = 0; j < expansion; j++)
                            {
                               result[z][y1Y + yspan + i, x1X - 1 - j] = data[z][yspan - 1 - i, j];
                            }
                         });
         }
      }

      // Bottom right corner
      if(x2 & y2)
      {
         for(int z = 0; z < nspan; z++)
         {
            Parallel.For(0,
                         expansion,
                         (i) =>
                         {
                            for(int j = 0; j < expansion; j++)
                            {
                               result[z][y1Y + yspan + i, x1X + xspan + j] = data[z][yspan - 1 - i, xspan - 1 - j];
                            }
                         });
         }
      }

      return result;
   }

   public static Map ExtractPortionWithMargin(Map data, WorldPortion region, float extraBoundsInTiles = 0)
   {
      // The margin is given in tiles and becomes pixels only when multiplied by region.Width.
      float extraPixelsPerSide = extraBoundsInTiles;

      var bounds = region.Bounds * (float)EngineSession.CurrentBuildDefinition.Sizing.Resolution;

      // This is integer division. The result decides whether a margin is applied and which
      // positions count as the last row or column.
      int spanProduedByEachTile = data.Resolution.X / region.Width;
      int expansion = 0;
      // For example, extraBoundsInTiles 0.25 and region.Width 512 give an expansion of 128,
      // inflating the bounds by that much.
      if(extraPixelsPerSide > 0 && spanProduedByEachTile > 1)
      {
         expansion = (int)(extraPixelsPerSide * region.Width);
         bounds.Inflate(expansion);
      }

      // Both values are the tile's pixel origin less the margin, clamped at 0. The copy start then
      // takes the smaller of this and the clamped bounds origin.
      float size = Math.Max((region.Position.X * region.Width) - expansion, 0);
      float fss = Math.Max((region.Position.Y * region.Width) - expansion, 0);

      int x = (int)Math.Min((float)Math.Max((int)bounds.X, 0), size);
      int y = (int)Math.Min((float)Math.Max((int)bounds.Y, 0), fss);

      // The Width corresponds to the actual pixel dimensions when combined (at global resolution), of the region desired by the user.
      int xspan = (int)(bounds.Z - bounds.X);
      // The output is square with side hss, the full inflated width, and bss counts the rows
      // actually copied.
      int hss   = xspan;
      int bss   = xspan;

      // Need to use coordinates to determine if this region that is being rendered will have support tiles surrounding it
      // This is because the combined resulting image, for each region, needs to be cropped differently.

      bool crop = false;
      bool cropTop = false;
      bool cropBottom = false;
      bool cropLeft = false;
      int startX = 0;
      int startY = 0;

      // Tiles in the first column or row get their leading band filled later; tiles at or past
      // spanProduedByEachTile - 1 copy expansion fewer columns or rows.
      if(region.Position.X == 0)
      {
         cropLeft = true;
      }

      if(region.Position.Y == 0)
      {
         cropTop = true;
      }

      if(region.Position.Y >= spanProduedByEachTile - 1)
      {
         bss -= expansion;
         cropBottom = true;
      }

      if(region.Position.X >= spanProduedByEachTile - 1)
      {
         xspan -= expansion;
         crop   = true;
      }

      // The output is a single-channel square of side hss.
      var croppedResult = new Map(GeneralExtensions.ToResolution(hss), 1);

      for(int yIndex = startY; yIndex < (y == 0 ? bss - expansion : bss); yIndex++)
      {
         for(int xIndex = startX; xIndex < (x == 0 ? xspan - expansion : xspan); xIndex++)
         {
            for(int nIndex = 0; nIndex < data.NumberOfChannels; nIndex++)
            {
               int globalX = x + xIndex;
               int globalY = y + yIndex;
               // When the copy starts at 0 there is no source for the leading margin, so the data
               // shifts by expansion and leaves that band for the later fill.
               int croppedX = x == 0 ? xIndex + expansion : xIndex;
               int croppedY = y == 0 ? yIndex + expansion : yIndex;

               croppedResult[nIndex][croppedX, croppedY] = data[nIndex][globalX, globalY];
            }
         }
      }

      // The fills run after the copy because they read pixels it wrote. Each fill repeats the
      // adjacent band of width expansion instead of reflecting it.
      if(crop)
      {
         int width = hss;
         int height = croppedResult.Resolution.X;

         for(int i = 0; i < expansion; i++)
         {
            for(int j = 0; j < width; j++)
            {
               // The last expansion lines along the first index take the band just before them.
               croppedResult[height - expansion + i, j] = croppedResult[height - 2 * expansion + i, j];
            }
         }
      }

      if(cropBottom)
      {
         int width = croppedResult.Resolution.X;
         int height = hss;

         for(int i = 0; i < expansion; i++)
         {
            for(int j = 0; j < width; j++)
            {
               // The last expansion lines along the second index take the band just before them.
               croppedResult[j, height - expansion + i] = croppedResult[j, height - 2 * expansion + i];
            }
         }
      }

      if(cropTop)
      {
         int width = croppedResult.Resolution.X;

         for(int i = 0; i < expansion; i++)
         {
            for(int j = 0; j < width; j++)
            {
               // The first expansion lines along the second index take the band that follows them.
               croppedResult[j, i] = croppedResult[j, expansion + i];
            }
         }
      }

      if(cropLeft)
      {
         int width = hss;
         int height = expansion;
         int toffset = expansion;

         for(int x1 = 0; x1 < height; x1++)
         {
            for(int y1 = 0; y1 < width; y1++)
            {
               // The first expansion lines along the first index take the band that follows them.
               croppedResult[x1, y1] = croppedResult[toffset + x1, y1];
            }
         }
      }

      return croppedResult;
   }

   public static Map CopyPortionParallel(Map data, WorldPortion region, float extraBoundsInTiles = 0)
   {
      // Bounds are in BakeResolution pixels, and the inflate amount is used as given, with no
      // scaling by width.
      var bounds = region.Bounds * (float)EngineSession.CurrentBuildDefinition.Sizing.BakeResolution;
      
      // Regions that are are stitched include an extra border of support tiles, but we need to account for them here
      // because they need to be omitted from the result for the bordering regions to share the same border with each other.

      if(extraBoundsInTiles > 0)
      {
         bounds.Inflate(extraBoundsInTiles);
      }

      int xStart = (int)bounds.X;
      int yStart = (int)bounds.Y;

      // Only the width is measured, so the output is a square of side xRange, and the same count
      // of rows is read starting at yStart.
      int xRange = (int)(bounds.Z - bounds.X);

      var croppedResult = new Map(GeneralExtensions.ToResolution(xRange), 1);

      // Each iteration copies one output row, so parallel iterations write disjoint cells.
      Parallel.For(0,
                   xRange,
                   (y) =>
                   {
                      for(int xIndex = 0; xIndex < xRange; xIndex++)
                      {
                         for(int nIndex = 0; nIndex < data.NumberOfChannels; nIndex++)
                         {
                            int globalX = xStart + xIndex;
                            int globalY = yStart + y;
                            int croppedX = xIndex;
                            int croppedY = y;

                            croppedResult[nIndex][croppedX, croppedY] = data[nIndex][globalX, globalY];
                         }
                      }
                   });

      return croppedResult;
   }

   public static Int4 GetBucketBoundsWithMargin(Bucket bucket, float extraBoundsInTiles = 0.25f)
   {
      // Scales the bucket's bounds by its world width, truncates them to integers, then inflates
      // by Width * extraBoundsInTiles; Width 512 with the default 0.25 inflates by 128.
      Float4 cupBounds = bucket.Bounds * bucket.WorldWidth;
      var    bounds    = cupBounds.ToInt4();
      bounds.Inflate((int)(bucket.Width * extraBoundsInTiles));

      return bounds;
   }

   private static void ComputePosition()
   {
      // The flags are static and shared, so clearing them before each classification stops one
      // call's result from leaking into the next.
      TopRemainder       = false;
      BottomRemainder    = false;
      LeftRemainder      = false;
      RightRemainder     = false;
      SideAxisRemainders = false;
   }

   /// <summary>
   /// Corners are checked first, then flags are set for each side the tile touches, and the border
   /// checks run in a fixed order. With sideOffset 3, (1, 0) is TopBorder, (0, 1) is BottomBorder,
   /// (3, 1) is RightBorder, (1, 3) is LeftBorder and (1, 1) is Interior.
   /// </summary>
   internal static BucketPosition ClassifyBucketPosition(int x, int y, int sideOffset)
   {
      ComputePosition();

      // Corners

      // Corners are always at the sided offset minus one because we end at count - 1 due to 0 indexing
      if(y == 0 && x == 0)
      {
         return BucketPosition.TopLeft;
      }

      if(y == 0 && x == sideOffset)
      {
         return BucketPosition.BottomLeft;
      }

      if(y == sideOffset && x == sideOffset)
      {
         return BucketPosition.BottomRight;
      }

      if(y == sideOffset && x == 0)
      {
         return BucketPosition.TopRight;
      }

      // SIDE REMAINDERS 

      if(y >= 0 && y < sideOffset && y == 0)
      {
         TopRemainder = true;
      }

      if(x >= 0 && x < sideOffset && x == 0)
      {
         BottomRemainder = true;
      }

      if(y >= 0 && y < sideOffset && x == sideOffset)
      {
         RightRemainder = true;
      }

      if(x >= 0 && x < sideOffset && y == sideOffset)
      {
         LeftRemainder = true;
      }

      // Interior - are tiles that have nothing fancy going on. 

      if(x > 0 && x < sideOffset && y > 0 && y < sideOffset)
      {
         SideAxisRemainders = true;
      }

      // At this stage, the corners are detected and side remainders are determined. If there is a side remainder present, that means this tile is some form of edge tile.

      if(BottomRemainder && !TopRemainder && !LeftRemainder)
      {
         return BucketPosition.BottomBorder;
      }

      if(RightRemainder && !TopRemainder && !LeftRemainder)
      {
         return BucketPosition.RightBorder;
      }

      if(TopRemainder && !BottomRemainder && !RightRemainder)
      {
         return BucketPosition.TopBorder;
      }

      if(LeftRemainder && !BottomRemainder && !RightRemainder)
      {
         return BucketPosition.LeftBorder;
      }

      if(SideAxisRemainders)
      {
         return BucketPosition.Interior;
      }

      // Only positions outside 0..sideOffset reach this fallback.
      return BucketPosition.TopLeft;
   }

   public static Map PrepareBucketMap(Map data, Bucket bucket)
   {
      // For example, a 4096-wide map with a resolution ratio of 0.25 gives a standardSpan of 1024.
      // An EdgeBlending of 0.125 gives 128 overlap pixels and a 1280-pixel window.
      float blendOverlap = EngineSession.CurrentBuildDefinition.Sizing.EdgeBlending;

      float fixedRatio = (float)ResolutionPresets.BucketResolution / (float)ResolutionPresets.PrimaryWidth;

      int standardSpan    = (int)(data.Resolution.X * fixedRatio);
      int overlapPixels   = (int)(standardSpan * blendOverlap);
      int expandedRegion  = standardSpan + (overlapPixels * 2);
      if(bucket.Type == BucketPosition.Interior)
      {
         // Interior tiles start the window one overlap before their span, so the overlap comes
         // from real neighbouring data.
         int xStart          = (bucket.Position.X * standardSpan) - overlapPixels;
         int yStart          = (bucket.Position.Y * standardSpan) - overlapPixels;
         data = Transformer.ExtractRegion(data, xStart, yStart, GeneralExtensions.ToResolution(expandedRegion));
      }
      else
      {
         // Edge and corner tiles read from a map padded by overlapPixels on every side, so an
         // unshifted start here lines up with the shifted start used for Interior tiles. Near the
         // map border, mirrored pixels stand in for missing neighbours.
         int xStart          = bucket.Position.X * standardSpan;
         int yStart          = bucket.Position.Y * standardSpan;
         var expandeddata = PadMapEdges(data, overlapPixels, true, true, true, true);
         // The caller's map is disposed on this branch only, so the caller must not use it
         // afterwards when the bucket is not Interior.
         data.Dispose();
         data = expandeddata;

         data = Transformer.ExtractRegion(data, xStart, yStart, GeneralExtensions.ToResolution(expandedRegion));
         expandeddata.Dispose();
      }

      // Every window, whatever its size, is resampled to the fixed bucket-with-margin resolution.
      return Transformer.Resize(data, ResolutionPresets.BucketSizeWithMarginResolution, Transformer.ResizeMethod.HighQuality);
   }

   public static Map CropRegionMap(Map data, Region region)
   {
      int span = data.Resolution.X;
      // The region's proportional position and width are scaled by the map width. With a span of
      // 2048, position (0.25, 0.5) and width 0.25, a 512-pixel square is cut starting at (512,
      // 1024).
      var result = Transformer.ExtractRegion(data, (int)(region.ProportionatePosition.X * span), (int)(region.ProportionatePosition.Y * span), GeneralExtensions.ToResolution((int)(region.ProportionateWidth * span)));

      return result;
   }

   internal static bool AreFilesSameSet(string[]? files)
   {
      // Clears the shared discovery state so bounds and tokens from an earlier call are not
      // reused.
      ResetState();

      if(files == null || files.Length <= 1)
      {
         return false;
      }

      // The set is found from the first file only. Each file must then appear in it by exact,
      // case-sensitive string match, while extra files in the set do not matter.
      string[]? matched = FindSequenceFiles(files[0]);
      if(matched == null || matched.Length == 0)
      {
         return false;
      }

      foreach(string file in files)
      {
         if(!matched.Contains(file))
         {
            return false;
         }
      }

      return true;
   }

   internal static string[]? FindSequenceFiles(string path)
   {
      // A true result, meaning no in-range three-digit code was found, selects the numbered-file
      // scan.
      IsTileSequence = IsFileOutsideTileRange(path);
      string[] files = [];
      SourceDirectory = Path.GetDirectoryName(path);

      if(IsTileSequence)
      {
         files = FindNumberedFiles(path);
      }
      else
      {
         ParseTileName(path);
         // Without both a column and a row token there is nothing to match, so the result is null
         // rather than an empty array.
         if(ColumnToken == null || RowToken == null)
         {
            return null;
         }

         if(SourceDirectory != null)
         {
            // The stem is the base name with the tokens, the directory and two fixed strings
            // removed. Its position relative to the tokens decides whether the search pattern gets
            // extra text before or after it.
            string stem = BaseFileName.Replace(ColumnToken, "").Replace(RowToken, "").Replace(SourceDirectory, "").Replace(StringTable.Lookup(29063), "").Replace(StringTable.Lookup(29927), "");
            UpdateOrderFlags();
            MaxColumn = 0;
            MaxRow    = 0;

            string trailing = IsAfterBothTokens ? "" : StringTable.Lookup(30244);
            string leading  = IsBeforeBothTokens ? "" : StringTable.Lookup(30244);

            string searchPattern = $"{StringTable.Lookup(31261)}{leading}{stem}{trailing}{StringTable.Lookup(31261)}";
            // A match is accepted only when more than one file is found, so a lone file leaves the
            // result empty.
            if(Directory.GetFiles(SourceDirectory, searchPattern).Length > 1)
            {
               files = Directory.GetFiles(SourceDirectory, searchPattern);
            }
         }

         foreach(string file in files)
         {
            // Parsing each found file widens MinColumn, MaxColumn, MinRow and MaxRow over the
            // whole set; the maxima were reset to 0 above.
            ParseTileName(file);
         }
      }

      return files;
   }

   internal static void ParseTileName(string path)
   {
      FileExtension = Path.GetExtension(path);
      // Every occurrence of the extension text is removed, not only the trailing one.
      BaseFileName  = path.Replace(FileExtension, "");
      NameParts     = BaseFileName.Split(TokenSeparator, StringSplitOptions.None);

      // A part holding the marker string is reduced to its last SegmentSeparator segment and
      // written back into NameParts. Both tokens are then cleared and set only if that segment
      // starts with the column or row prefix and matches the pattern.
      string? marked = NameParts.FirstOrDefault(part => part.Contains(StringTable.Lookup(19439)));
      if(marked != null)
      {
         string last = marked.Split(SegmentSeparator, StringSplitOptions.None).Last();
         NameParts[Array.IndexOf(NameParts, marked)] = last;
         ColumnToken = "";
         RowToken    = "";

         if(last.ToLower().StartsWith(StringTable.Lookup(32135)) && Regex.Match(last, StringTable.Lookup(32525)).Success)
         {
            ColumnToken = last;
         }

         if(last.ToLower().StartsWith(StringTable.Lookup(32565)) && Regex.Match(last, StringTable.Lookup(32525)).Success)
         {
            RowToken = last;
         }
      }

      // The prefix search runs only when the token is null or empty, so a token left from an
      // earlier call is kept unless the marked branch cleared it.
      if(string.IsNullOrEmpty(ColumnToken))
      {
         ColumnToken = NameParts.FirstOrDefault(part => part.ToLower().StartsWith(StringTable.Lookup(19269)));
      }

      if(string.IsNullOrEmpty(RowToken))
      {
         RowToken = NameParts.FirstOrDefault(part => part.ToLower().StartsWith(StringTable.Lookup(19306)));
      }

      if(ColumnToken != null)
      {
         // The prefix is stripped and the rest parsed; Convert.ToInt32 throws FormatException if
         // what remains is not a number.
         int column = Convert.ToInt32(ColumnToken.Replace(StringTable.Lookup(32135), ""));
         if(column < MinColumn)
         {
            MinColumn = column;
         }

         if(column > MaxColumn)
         {
            MaxColumn = column;
         }
      }

      if(RowToken != null)
      {
         int row = Convert.ToInt32(RowToken.Replace(StringTable.Lookup(32565), ""));
         if(row < MinRow)
         {
            MinRow = row;
         }

         if(row > MaxRow)
         {
            MaxRow = row;
         }
      }
   }

   /// <summary>
   /// Returns an empty array for an empty path, a path with no directory, or a name without a
   /// number match.
   /// </summary>
   private static string[] FindNumberedFiles(string path)
   {
      if(string.IsNullOrEmpty(path))
      {
         return [];
      }

      string? directory = Path.GetDirectoryName(path);
      if(directory == null)
      {
         return [];
      }

      string extension = Path.GetExtension(path);
      string name      = Path.GetFileNameWithoutExtension(path);

      Match number = Regex.Match(name, StringTable.Lookup(18155));
      if(!number.Success)
      {
         return [];
      }

      // The text before and after the first number is escaped and wrapped into a case-insensitive
      // pattern, and its first group captures the code.
      string prefix = name.Substring(0, number.Index);
      string suffix = name.Substring(number.Index + number.Length);

      var pattern = new Regex(string.Concat(StringTable.Lookup(17943),
                                            Regex.Escape(prefix),
                                            StringTable.Lookup(17934),
                                            Regex.Escape(suffix),
                                            StringTable.Lookup(19112)),
                              RegexOptions.IgnoreCase);

      var found = new List<(string Path, int Code, int Column, int Row)>();

      MinColumn = SequenceMinimumStart;
      MinRow    = SequenceMinimumStart;
      MaxColumn = SequenceMaximumStart;
      MaxRow    = SequenceMaximumStart;

      // Only files whose extension matches, ignoring case, are tested.
      foreach(string file in Directory.EnumerateFiles(directory).Where(file => string.Equals(Path.GetExtension(file), extension, StringComparison.OrdinalIgnoreCase)))
      {
         string fileName = Path.GetFileNameWithoutExtension(file);
         Match match = pattern.Match(fileName);
         // Codes outside [CoordinateOffset, MaxSequenceCode] or that fail to parse are skipped,
         // and column and row are unpacked the same way as in DecodeTileIndex.
         if(match.Success && int.TryParse(match.Groups[1].Value, out int code) && code >= CoordinateOffset && code <= MaxSequenceCode)
         {
            int column = (code - CoordinateOffset) % CoordinateFactor;
            int row    = (code - CoordinateOffset) / CoordinateFactor;

            if(column < MinColumn)
            {
               MinColumn = column;
            }

            if(column > MaxColumn)
            {
               MaxColumn = column;
            }

            if(row < MinRow)
            {
               MinRow = row;
            }

            if(row > MaxRow)
            {
               MaxRow = row;
            }

            found.Add((file, code, column, row));
         }
      }

      // Sorting by row * LargeIndex + column orders the files row by row, as long as every column
      // is below LargeIndex.
      return found.OrderBy(entry => entry.Row * LargeIndex + entry.Column).Select(entry => entry.Path).ToArray();
   }

   internal static void UpdateOrderFlags()
   {
      // Array.IndexOf returns -1 for a token that is not an exact entry of NameParts.
      int columnIndex = Array.IndexOf(NameParts, ColumnToken);
      int rowIndex    = Array.IndexOf(NameParts, RowToken);

      string stem = BaseFileName.Replace(ColumnToken, "").Replace(RowToken, "").Replace(StringTable.Lookup(19013), "").Replace(SourceDirectory, "").Replace(StringTable.Lookup(19069), "");
      int stemIndex = Array.IndexOf(NameParts, stem);

      // If the stem is not an exact entry, stemIndex is -1, so IsBeforeBothTokens becomes true
      // whenever both tokens are found.
      IsAfterBothTokens  = stemIndex > columnIndex && stemIndex > rowIndex;
      IsBeforeBothTokens = stemIndex < columnIndex && stemIndex < rowIndex;
   }

   internal static void ResetState()
   {
      // Minima restart at LargeIndex and maxima at 0, so the first parsed value sets both.
      MatchedFiles       = [];
      SourceDirectory    = "";
      FileExtension      = "";
      BaseFileName       = "";
      NameParts          = [];
      ColumnToken        = "";
      RowToken           = "";
      IsAfterBothTokens  = false;
      IsBeforeBothTokens = false;
      MinColumn          = LargeIndex;
      MinRow             = LargeIndex;
      MaxColumn          = 0;
      MaxRow             = 0;
      UnusedCounterA     = 0;
      UnusedCounterB     = 0;
      IsTileSequence     = false;
   }

   #region Props

   /// <summary>
   /// Written by ComputePosition and ClassifyBucketPosition, and valid only during one
   /// classification.
   /// </summary>
   private static bool TopRemainder { get; set; }
   private static bool BottomRemainder { get; set; }
   private static bool LeftRemainder { get; set; }
   private static bool RightRemainder { get; set; }
   private static bool SideAxisRemainders { get; set; }

   internal static string[] SupportedExtensions { get; } =
   [
      new DalsaTec.Gaea.Engine.Services.Export.Formats.PNG().Extension,
      new DalsaTec.Gaea.Engine.Services.Export.Formats.TIF().Extension,
      new DalsaTec.Gaea.Engine.Services.Export.Formats.EXR().Extension
   ];

   internal static string[] MatchedFiles { get; private set; } = [];
   internal static string? SourceDirectory { get; set; }
   internal static string FileExtension { get; set; }

   /// <summary>
   /// The full path of the file without its extension.
   /// </summary>
   internal static string BaseFileName { get; private set; }
   /// <summary>
   /// Parts of BaseFileName split on TokenSeparator, where a marked part is replaced by its last
   /// segment.
   /// </summary>
   internal static string[] NameParts { get; private set; }
   /// <summary>
   /// The name part holding the column or row number, or null when FirstOrDefault finds none.
   /// </summary>
   internal static string? ColumnToken { get; set; }
   internal static string? RowToken { get; set; }
   /// <summary>
   /// Set by UpdateOrderFlags and read by FindSequenceFiles when it builds the search pattern.
   /// </summary>
   internal static bool IsAfterBothTokens { get; set; }
   internal static bool IsBeforeBothTokens { get; set; }
   internal static int MinColumn { get; set; } = LargeIndex;
   internal static int MinRow { get; set; } = LargeIndex;
   /// <summary>
   /// The maximum X index represented in file names. Not necessarily the same as DelineatedSize - 1;
   /// </summary>
   internal static int MaxColumn { get; set; }
   /// <summary>
   /// The maximum Y index represented in file names. Not necessarily the same as DelineatedSize - 1;
   /// </summary>
   internal static int MaxRow { get; set; }
   internal static int UnusedCounterA { get; set; }
   internal static int UnusedCounterB { get; set; }
   /// <summary>
   /// Records which discovery path the last FindSequenceFiles call took.
   /// </summary>
   internal static bool IsTileSequence { get; set; }

   #endregion
}
