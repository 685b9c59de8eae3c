using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DalsaTec.Gaea;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Utilities;

/// <summary>
/// Shared static state: FindTileFiles, ParseTileName and ComputeNameOrder write these fields and
/// later calls read them, so calls must not overlap across threads and each new tile set should
/// start with ResetState.
/// </summary>
internal static class TileMapper
{
	internal static string[] SupportedExtensions = new string[3]
	{
		ResourceStrings.LookupString(20621),
		ResourceStrings.LookupString(20652),
		ResourceStrings.LookupString(21542)
	};

	private static bool IsTopRow;

	private static bool IsLeftColumn;

	private static bool IsBottomRow;

	private static bool IsRightColumn;

	private static bool IsInterior;

	internal static string[] CandidateFiles = new string[0];

	internal static string Directory;

	internal static string Extension;

	internal static string BaseName;

	internal static string[] NameParts;

	internal static string XToken;

	internal static string YToken;

	internal static bool NameFollowsBoth;

	internal static bool NamePrecedesBoth;

	internal static int MinX = ResourceArrays.GetInt32(69);

	internal static int MinY = ResourceArrays.GetInt32(69);

	internal static int MaxX;

	internal static int MaxY;

	internal static int Reserved;

	internal static int Unused;

	internal static bool IsNumberedFile;

	/// <summary>
	/// Fills a name template with a tile's coordinates. When the template holds "&amp;z;", the
	/// whole column/row pair is folded into one tile id and the other placeholders are left
	/// untouched.
	/// </summary>
	public static string ReplaceTileTokens(int column, int row, string template, bool oneBased, int digits, int rowCount, bool flipRows = true)
	{
		if (template.Contains("&z;", StringComparison.OrdinalIgnoreCase))
		{
			// With flipRows set, the row index is flipped against rowCount, so row 0 becomes
			// rowCount - 1; for example rowCount = 4 and row = 0 gives 3.
			int flippedRow = (flipRows ? (rowCount - 1 - row) : row);
			int tileId = EncodeTileId(column, flippedRow);
			return template.Replace("&z;", $"{ResourceStrings.LookupString(30742)}{tileId}");
		}
		// Only the "&x;" and "&y;" path shifts to 1-based indices; the "&z;" path above has
		// already returned with the 0-based values.
		if (oneBased)
		{
			column++;
			row++;
		}
		string columnFormat;
		// A zero or negative digit count falls back to the "000" custom format, which pads to
		// three digits; otherwise a standard "D" format with that many digits is used.
		if (digits <= 0)
		{
			columnFormat = "000";
		}
		else
		{
			columnFormat = "D" + digits;
		}
		string columnText = column.ToString(columnFormat);
		string rowFormat = ((digits <= 0) ? "000" : ("D" + digits));
		string rowText = row.ToString(rowFormat);
		return template.Replace("&x;", columnText).Replace("&y;", rowText);
	}

	/// <summary>
	/// Row-major id: a base offset plus column plus row times a fixed row stride. DecodeTileId
	/// undoes it only while column stays inside 0 to stride - 1.
	/// </summary>
	public static int EncodeTileId(int column, int row)
	{
		return ResourceArrays.GetInt32(106) + column + row * ResourceArrays.GetInt32(27);
	}

	internal static int EncodeTileIdFromPoint(Int2 p)
	{
		return EncodeTileId(p.X, p.Y);
	}

	public static (int X, int Y) DecodeTileId(int tileId)
	{
		// The subtraction must come before the modulo and the division; an id below the base
		// offset gives negative components.
		int offset = tileId - ResourceArrays.GetInt32(106);
		int column = offset % ResourceArrays.GetInt32(27);
		int row = offset / ResourceArrays.GetInt32(27);
		return (X: column, Y: row);
	}

	/// <summary>
	/// A file counts as numbered if its name holds "planet" (any case) or if its last run of digits
	/// falls in the accepted id range. A run too long for int makes int.Parse throw rather than
	/// return false.
	/// </summary>
	public static bool IsNumberedTileFile(string path)
	{
		string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(path);
		if (fileNameWithoutExtension.Contains("planet", StringComparison.OrdinalIgnoreCase))
		{
			return true;
		}
		Match match = Regex.Match(fileNameWithoutExtension, "\\d+(?=[^\\d]*$)");
		if (match.Success)
		{
			int number = int.Parse(match.Value);
			if (number >= ResourceArrays.GetInt32(106) && number < ResourceArrays.GetInt32(107))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// The region bounds are scaled to world tiles and then shrunk by the blend width, so tiles
	/// only inside the blend margin stay unchanged. The loop only ever sets IsEnabled and never
	/// clears it.
	/// </summary>
	internal static void MarkRegionTilesEnabled(Region region, ref Bucket[] tiles)
	{
		Int4 bounds = region.Bounds.ToInt4() * ProjectSession.CurrentBuildDefinition.Tiles.WorldResolution;
		bounds.Deflate((int)((float)region.Width * region.Blend));
		Bucket[] array = tiles;
		for (int j = 0; j < array.Length; j++)
		{
			Bucket bucket = array[j];
			if (bucket.X >= bounds.X && bucket.X < bounds.Z && bucket.Y >= bounds.Y && bucket.Y < bounds.W)
			{
				bucket.IsEnabled = true;
			}
		}
	}

	internal static Bucket[] CreateAllTiles()
	{
		return CreateTiles(ProjectSession.CurrentBuildDefinition.Tiles.CountPerAxis, ProjectSession.CurrentBuildDefinition.Sizing.BucketResolution, null);
	}

	/// <summary>
	/// Builds a count-by-count grid in row-major order, so the list index i * count + j equals the
	/// number tested against enabledTiles. A null or empty enabledTiles enables every tile; otherwise
	/// only the listed numbers are enabled, and duplicates in it have no effect.
	/// </summary>
	internal static Bucket[] CreateTiles(int count, int width, List<int> enabledTiles = null)
	{
		List<Bucket> list = new List<Bucket>();
		for (int i = 0; i < count; i++)
		{
			for (int j = 0; j < count; j++)
			{
				int tileNumber = i * count + j;
				Bucket bucket = new Bucket
				{
					Position = new Int2(j, i),
					Type = ClassifyBucketPosition(j, i, count - 1),
					Width = width
				};
				if (enabledTiles != null && enabledTiles.Count >= 1)
				{
					if (enabledTiles != null && enabledTiles.Count >= 1 && enabledTiles.Contains(tileNumber))
					{
						bucket.IsEnabled = true;
					}
					else
					{
						bucket.IsEnabled = false;
					}
				}
				else
				{
					bucket.IsEnabled = true;
				}
				list.Add(bucket);
			}
		}
		return list.ToArray();
	}

	/// <summary>
	/// Pads the map by border pixels on each chosen side, with left, top, right and bottom
	/// selecting the sides. The padding mirrors the source pixels, so the edge pixel is repeated
	/// once next to its copy. border must not exceed the source width or height, or the mirrored
	/// reads go out of range.
	/// </summary>
	public static Map ExpandMapWithBorders(Map source, int border, bool left = true, bool top = true, bool right = true, bool bottom = true)
	{
		int x = source.Resolution.X;
		Resolution resolution = source.Resolution;
		int numberOfChannels = source.NumberOfChannels;
		int paddedWidth = x + (left ? border : 0) + (right ? border : 0);
		int paddedHeight = resolution.Y + (top ? border : 0) + (bottom ? border : 0);
		// Resolution is given as (Y, X) here, so height comes first.
		Map map = new Map(new Resolution(paddedHeight, paddedWidth), numberOfChannels);
		int leftPad = (left ? border : 0);
		int topPad = (top ? border : 0);
		for (int i = 0; i < numberOfChannels; i++)
		{
			Parallel.For(0, resolution.Y, delegate(int k)
			{
				for (int l = 0; l < x; l++)
				{
					map[i][k + topPad, l + leftPad] = source[i][k, l];
				}
			});
		}
		if (left)
		{
			for (int j = 0; j < numberOfChannels; j++)
			{
				Parallel.For(0, border, delegate(int k)
				{
					for (int l = 0; l < resolution.Y; l++)
					{
						map[j][l + topPad, leftPad - 1 - k] = source[j][l, k];
					}
				});
			}
		}
		if (top)
		{
			for (int channel = 0; channel < numberOfChannels; channel++)
			{
				Parallel.For(0, border, delegate(int k)
				{
					for (int l = 0; l < x; l++)
					{
						map[channel][topPad - 1 - k, l + leftPad] = source[channel][k, l];
					}
				});
			}
		}
		if (right)
		{
			for (int channel = 0; channel < numberOfChannels; channel++)
			{
				Parallel.For(0, border, delegate(int k)
				{
					for (int l = 0; l < resolution.Y; l++)
					{
						map[channel][l + topPad, leftPad + x + k] = source[channel][l, x - 1 - k];
					}
				});
			}
		}
		if (bottom)
		{
			for (int channel = 0; channel < numberOfChannels; channel++)
			{
				Parallel.For(0, border, delegate(int k)
				{
					for (int l = 0; l < x; l++)
					{
						map[channel][topPad + resolution.Y + k, l + leftPad] = source[channel][resolution.Y - 1 - k, l];
					}
				});
			}
		}
		// Corners are filled only when both of their sides are padded, so each corner comes from
		// mirroring the source in both axes.
		if (left & top)
		{
			for (int channel = 0; channel < numberOfChannels; channel++)
			{
				Parallel.For(0, border, delegate(int k)
				{
					for (int l = 0; l < border; l++)
					{
						map[channel][topPad - 1 - k, leftPad - 1 - l] = source[channel][k, l];
					}
				});
			}
		}
		if (right & top)
		{
			for (int channel = 0; channel < numberOfChannels; channel++)
			{
				Parallel.For(0, border, delegate(int k)
				{
					for (int l = 0; l < border; l++)
					{
						map[channel][topPad - 1 - k, leftPad + x + l] = source[channel][k, x - 1 - l];
					}
				});
			}
		}
		if (left & bottom)
		{
			for (int channel = 0; channel < numberOfChannels; channel++)
			{
				Parallel.For(0, border, delegate(int k)
				{
					for (int l = 0; l < border; l++)
					{
						map[channel][topPad + resolution.Y + k, leftPad - 1 - l] = source[channel][resolution.Y - 1 - k, l];
					}
				});
			}
		}
		if (right & bottom)
		{
			for (int channel = 0; channel < numberOfChannels; channel++)
			{
				Parallel.For(0, border, delegate(int k)
				{
					for (int l = 0; l < border; l++)
					{
						map[channel][topPad + resolution.Y + k, leftPad + x + l] = source[channel][resolution.Y - 1 - k, x - 1 - l];
					}
				});
			}
		}
		return map;
	}

	/// <summary>
	/// Cuts a region from source and surrounds it with a blend margin of margin pixels, taken from
	/// neighbouring data where it exists. The margin applies only when blend is above the threshold
	/// and the map holds more than one region across.
	/// </summary>
	public static Map ExtractRegionWithBlend(Map source, WorldPortion region, float blend = 0f)
	{
		int x = source.Resolution.X;
		Float4 bounds = region.Bounds * (float)ProjectSession.CurrentBuildDefinition.Sizing.Resolution;
		int regionsAcross = x / region.Width;
		int margin = 0;
		if (blend > ResourceArrays.GetSingle(7) && regionsAcross > 1)
		{
			margin = (int)(blend * (float)region.Width);
			bounds.Inflate(margin);
		}
		float candidateStartX = (float)Math.Max(region.Position.X * region.Width - margin, 0);
		float candidateStartY = (float)Math.Max(region.Position.Y * region.Width - margin, 0);
		int startX = (int)Math.Min((float)Math.Max((int)bounds.X, 0), candidateStartX);
		int startY = (int)Math.Min((float)Math.Max((int)bounds.Y, 0), candidateStartY);
		int copyWidth = (int)(bounds.Z - bounds.X);
		int size = copyWidth;
		int copyHeight = copyWidth;
		bool copyRight = true;
		bool copyTop = true;
		bool copyBottom = true;
		bool copyLeft = true;
		int firstRow = 0;
		int firstColumn = 0;
		// On the outer edges of the grid there is no neighbouring data. There the margin keeps its
		// blank padding, or gets a copy of the nearest interior strip, instead of being read from
		// the source.
		if (region.Position.X == 0)
		{
			copyLeft = false;
		}
		if (region.Position.Y == 0)
		{
			copyTop = false;
		}
		if (region.Position.Y >= regionsAcross - 1)
		{
			copyHeight -= margin;
			copyBottom = false;
		}
		if (region.Position.X >= regionsAcross - 1)
		{
			copyWidth -= margin;
			copyRight = false;
		}
		Map map = new Map(GeneralExtensions.ToResolution(size), 1);
		for (int j = firstRow; j < ((startY == 0) ? (copyHeight - margin) : copyHeight); j++)
		{
			for (int k = firstColumn; k < ((startX == 0) ? (copyWidth - margin) : copyWidth); k++)
			{
				for (int l = 0; l < source.NumberOfChannels; l++)
				{
					int sourceX = startX + k;
					int sourceY = startY + j;
					// When the read starts at the map's first column or row, writes are shifted by
					// margin so the margin on that side stays free for the copies below.
					int targetX = ((startX == 0) ? (k + margin) : k);
					int targetY = ((startY == 0) ? (j + margin) : j);
					map[l][targetX, targetY] = source[l][sourceX, sourceY];
				}
			}
		}
		// These copy passes run after the main copy and read cells it has already written; moving
		// them earlier would copy empty cells.
		if (copyRight)
		{
			int height = size;
			int width = map.Resolution.X;
			for (int m = 0; m < margin; m++)
			{
				for (int n = 0; n < height; n++)
				{
					map[width - margin + m, n] = map[width - 2 * margin + m, n];
				}
			}
		}
		if (copyBottom)
		{
			int height = size;
			int width = map.Resolution.X;
			for (int row = 0; row < margin; row++)
			{
				for (int column = 0; column < width; column++)
				{
					map[column, height - margin + row] = map[column, height - 2 * margin + row];
				}
			}
		}
		if (copyTop)
		{
			int width = map.Resolution.X;
			for (int row = 0; row < margin; row++)
			{
				for (int column = 0; column < width; column++)
				{
					map[column, row] = map[column, margin + row];
				}
			}
		}
		if (copyLeft)
		{
			for (int column = 0; column < margin; column++)
			{
				for (int row = 0; row < size; row++)
				{
					map[column, row] = map[margin + column, row];
				}
			}
		}
		return map;
	}

	/// <summary>
	/// Copies a square region without extra edge handling. The inflated bounds must stay inside
	/// source, since nothing clamps them.
	/// </summary>
	public static Map CopyRegionParallel(Map source, WorldPortion region, float blend = 0f)
	{
		Float4 bounds = region.Bounds * (float)ProjectSession.CurrentBuildDefinition.Sizing.BakeResolution;
		if (blend > ResourceArrays.GetSingle(7))
		{
			bounds.Inflate(blend);
		}
		int startX = (int)bounds.X;
		int startY = (int)bounds.Y;
		int size = (int)(bounds.Z - bounds.X);
		Map map = new Map(GeneralExtensions.ToResolution(size), 1);
		Parallel.For(0, size, delegate(int j)
		{
			for (int k = 0; k < size; k++)
			{
				for (int l = 0; l < source.NumberOfChannels; l++)
				{
					int sourceX = startX + k;
					int sourceY = startY + j;
					map[l][k, j] = source[l][sourceX, sourceY];
				}
			}
		});
		return map;
	}

	public static Int4 GetBucketInflatedBounds(Bucket bucket, float blend = 0.25f)
	{
		Float4 bounds = bucket.Bounds * (float)bucket.WorldWidth;
		Int4 inflated = bounds.ToInt4();
		inflated.Inflate((int)((float)bucket.Width * blend));
		return inflated;
	}

	private static void ResetEdgeFlags()
	{
		IsTopRow = false;
		IsLeftColumn = false;
		IsBottomRow = false;
		IsRightColumn = false;
		IsInterior = false;
	}

	/// <summary>
	/// last is the last row and column index. The four corners are tested first, so the edge flags
	/// below only decide the cases that are not corners. Any cell that fits no case falls back to
	/// TopLeft.
	/// </summary>
	internal static BucketPosition ClassifyBucketPosition(int column, int row, int last)
	{
		ResetEdgeFlags();
		if (row == 0 && column == 0)
		{
			return BucketPosition.TopLeft;
		}
		if (row == 0 && column == last)
		{
			return BucketPosition.TopRight;
		}
		if (row == last && column == last)
		{
			return BucketPosition.BottomRight;
		}
		if (row == last && column == 0)
		{
			return BucketPosition.BottomLeft;
		}
		// The strict "< last" tests keep the far corner out of the top and left flags. The corners
		// have already returned at this point anyway.
		if (row >= 0 && row < last && row == 0)
		{
			IsTopRow = true;
		}
		if (column >= 0 && column < last && column == 0)
		{
			IsLeftColumn = true;
		}
		if (row >= 0 && row < last && column == last)
		{
			IsRightColumn = true;
		}
		if (column >= 0 && column < last && row == last)
		{
			IsBottomRow = true;
		}
		if (column > 0 && column < last && row > 0 && row < last)
		{
			IsInterior = true;
		}
		if (IsLeftColumn && !IsTopRow && !IsBottomRow)
		{
			return BucketPosition.Left;
		}
		if (IsRightColumn && !IsTopRow && !IsBottomRow)
		{
			return BucketPosition.Right;
		}
		if (IsTopRow && !IsLeftColumn && !IsRightColumn)
		{
			return BucketPosition.Top;
		}
		if (IsBottomRow && !IsLeftColumn && !IsRightColumn)
		{
			return BucketPosition.Bottom;
		}
		if (IsInterior)
		{
			return BucketPosition.Center;
		}
		return BucketPosition.TopLeft;
	}

	/// <summary>
	/// Interior tiles crop directly, margin included, because the neighbouring pixels exist. Edge
	/// tiles first mirror-pad the whole map by the margin; that padding offsets the crop by margin,
	/// so the crop origin needs no "- margin".
	/// </summary>
	public static Map TransformBucketMap(Map map, Bucket bucket)
	{
		float edgeBlending = ProjectSession.CurrentBuildDefinition.Sizing.EdgeBlending;
		float scale = (float)ResolutionSettings.BucketSize / (float)ResolutionSettings.ThumbnailWidth;
		int bucketPixels = (int)((float)map.Resolution.X * scale);
		int margin = (int)((float)bucketPixels * edgeBlending);
		int cropSize = bucketPixels + margin * 2;
		if (bucket.Type == BucketPosition.Center)
		{
			int cropX = bucket.Position.X * bucketPixels - margin;
			int cropY = bucket.Position.Y * bucketPixels - margin;
			map = Transformer.ExtractRegion(map, cropX, cropY, GeneralExtensions.ToResolution(cropSize));
		}
		else
		{
			int cropX = bucket.Position.X * bucketPixels;
			int cropY = bucket.Position.Y * bucketPixels;
			Map padded = ExpandMapWithBorders(map, margin, true, true, true, true);
			// The source map is disposed once the padded copy exists; after this the caller must
			// not use the Map it passed in.
			map.Dispose();
			map = padded;
			map = Transformer.ExtractRegion(map, cropX, cropY, GeneralExtensions.ToResolution(cropSize));
		}
		return Transformer.Resize(map, ResolutionSettings.BucketMarginResolution, Transformer.ResizeMethod.HighQuality);
	}

	public static Map CropRegionMap(Map map, Region region)
	{
		int width = map.Resolution.X;
		map = Transformer.ExtractRegion(map, (int)(region.ProportionatePosition.X * (float)width), (int)(region.ProportionatePosition.Y * (float)width), GeneralExtensions.ToResolution((int)((float)width * region.ProportionateWidth)));
		return map;
	}

	/// <summary>
	/// True only when there are at least two files and every one appears in the set found from the
	/// first file. This resets all shared state first.
	/// </summary>
	internal static bool IsSameTileSet(string[] files)
	{
		ResetState();
		if (files == null || files.Length <= 1)
		{
			return false;
		}
		string[] tileSet = FindTileFiles(files[0]);
		if (tileSet == null || tileSet.Length == 0)
		{
			return false;
		}
		string[] candidates = files;
		for (int i = 0; i < candidates.Length; i++)
		{
			string item = candidates[i];
			if (!tileSet.Contains(item))
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Returns null when a coded name lacks an x or a y token, and an empty array when no
	/// set is found, so callers must handle both.
	/// </summary>
	internal static string[] FindTileFiles(string path)
	{
		IsNumberedFile = IsNumberedTileFile(path);
		string[] files = Array.Empty<string>();
		Directory = Path.GetDirectoryName(path);
		if (IsNumberedFile)
		{
			files = FindNumberedTileFiles(path);
		}
		else
		{
			ParseTileName(path);
			if (XToken == null || YToken == null)
			{
				return null;
			}
			if (Directory != null)
			{
				string pattern = BaseName.Replace(XToken, "").Replace(YToken, "").Replace(Directory, "")
					.Replace("&y;", "")
					.Replace("&x;", "");
				ComputeNameOrder();
				MaxX = 0;
				MaxY = 0;
				string suffixPattern = (NameFollowsBoth ? "" : "\\d{3}");
				string prefixPattern = (NamePrecedesBoth ? "" : "\\d{3}");
				// The search only counts as a set when more than one file matches. A single file
				// gives back an empty array.
				if (System.IO.Directory.GetFiles(Directory, "*" + prefixPattern + pattern + suffixPattern + "*").Length > 1)
				{
					files = System.IO.Directory.GetFiles(Directory, "*" + prefixPattern + pattern + suffixPattern + "*");
				}
			}
			string[] found = files;
			// Parsing each found name widens MinX/MaxX/MinY/MaxY to cover the whole set.
			foreach (string file in found)
			{
				ParseTileName(file);
			}
		}
		return files;
	}

	/// <summary>
	/// Looks for parts starting with "x" or "y" and reads the digits that follow. A token with
	/// anything other than digits after the letter makes Convert.ToInt32 throw.
	/// </summary>
	internal static void ParseTileName(string fileName)
	{
		Extension = Path.GetExtension(fileName);
		BaseName = fileName.Replace(Extension, "");
		NameParts = BaseName.Split((char)ResourceArrays.GetInt32(17), StringSplitOptions.None);
		string codedPart = NameParts.FirstOrDefault((string part) => part.Contains(";"));
		if (codedPart != null)
		{
			string lastPiece = codedPart.Split((char)ResourceArrays.GetInt32(108), StringSplitOptions.None).Last();
			NameParts[Array.IndexOf(NameParts, codedPart)] = lastPiece;
			XToken = "";
			YToken = "";
			if (lastPiece.ToLower().StartsWith("x") && Regex.Match(lastPiece, "&x;").Success)
			{
				XToken = lastPiece;
			}
			if (lastPiece.ToLower().StartsWith("y") && Regex.Match(lastPiece, "&x;").Success)
			{
				YToken = lastPiece;
			}
		}
		if (string.IsNullOrEmpty(XToken))
		{
			XToken = NameParts.FirstOrDefault((string part) => part.ToLower().StartsWith("x"));
		}
		if (string.IsNullOrEmpty(YToken))
		{
			YToken = NameParts.FirstOrDefault((string part) => part.ToLower().StartsWith("y"));
		}
		if (XToken != null)
		{
			int x = Convert.ToInt32(XToken.Replace("x", "", StringComparison.OrdinalIgnoreCase));
			if (x < MinX)
			{
				MinX = x;
			}
			if (x > MaxX)
			{
				MaxX = x;
			}
		}
		if (YToken != null)
		{
			int y = Convert.ToInt32(YToken.Replace("y", "", StringComparison.OrdinalIgnoreCase));
			if (y < MinY)
			{
				MinY = y;
			}
			if (y > MaxY)
			{
				MaxY = y;
			}
		}
	}

	private static string[] FindNumberedTileFiles(string path)
	{
		if (string.IsNullOrEmpty(path))
		{
			return Array.Empty<string>();
		}
		string directoryName = Path.GetDirectoryName(path);
		if (directoryName == null)
		{
			return Array.Empty<string>();
		}
		string extension = Path.GetExtension(path);
		string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(path);
		Match match = Regex.Match(fileNameWithoutExtension, "\\d+(?=[^\\d]*$)");
		if (!match.Success)
		{
			return Array.Empty<string>();
		}
		string prefix = fileNameWithoutExtension.Substring(0, match.Index);
		string suffix = fileNameWithoutExtension.Substring(match.Index + match.Length);
		Regex regex = new Regex("^" + Regex.Escape(prefix) + "(\\d+)" + Regex.Escape(suffix) + "$", RegexOptions.None);
		List<(string file, int number, int x, int y)> list = new List<(string, int, int, int)>();
		// The bounds start from fixed extremes here and are then narrowed by the files that match.
		MinX = ResourceArrays.GetInt32(90);
		MinY = ResourceArrays.GetInt32(90);
		MaxX = ResourceArrays.GetInt32(109);
		MaxY = ResourceArrays.GetInt32(109);
		foreach (string item in from f in System.IO.Directory.EnumerateFiles(directoryName)
			where string.Equals(Path.GetExtension(f), extension, StringComparison.OrdinalIgnoreCase)
			select f)
		{
			string candidateName = Path.GetFileNameWithoutExtension(item);
			Match candidateMatch = regex.Match(candidateName);
			int number;
			if (!candidateMatch.Success || !int.TryParse(candidateMatch.Groups[1].Value, out number) || number < ResourceArrays.GetInt32(106) || number > ResourceArrays.GetInt32(110))
			{
				continue;
			}
			int column = (number - ResourceArrays.GetInt32(106)) % ResourceArrays.GetInt32(27);
			int row = (number - ResourceArrays.GetInt32(106)) / ResourceArrays.GetInt32(27);
			if (column < MinX)
			{
				MinX = column;
			}
			if (column > MaxX)
			{
				MaxX = column;
			}
			if (row < MinY)
			{
				MinY = row;
			}
			if (row > MaxY)
			{
				MaxY = row;
			}
			list.Add((item, number, column, row));
		}
		// Results are sorted by row and then by column, which holds as long as the column stays
		// below the row multiplier.
		return (from entry in list
			orderby entry.Item4 * ResourceArrays.GetInt32(69) + entry.Item3
			select entry.Item1).ToArray();
	}

	/// <summary>
	/// Works out whether the common part of the name comes before, after or between the x and y
	/// tokens. FindTileFiles uses this to decide where to expect a three-digit run in its search
	/// pattern.
	/// </summary>
	internal static void ComputeNameOrder()
	{
		int xIndex = Array.IndexOf(NameParts, XToken);
		int yIndex = Array.IndexOf(NameParts, YToken);
		string commonPart = BaseName.Replace(XToken, "").Replace(YToken, "").Replace("&y;", "")
			.Replace(Directory, "")
			.Replace("&x;", "");
		int commonIndex = Array.IndexOf(NameParts, commonPart);
		if (commonIndex > xIndex && commonIndex > yIndex)
		{
			NameFollowsBoth = false;
		}
		else
		{
			NameFollowsBoth = true;
		}
		if (commonIndex < xIndex && commonIndex < yIndex)
		{
			NamePrecedesBoth = false;
		}
		else
		{
			NamePrecedesBoth = true;
		}
	}

	internal static void ResetState()
	{
		CandidateFiles = Array.Empty<string>();
		Directory = "";
		Extension = "";
		BaseName = "";
		NameParts = Array.Empty<string>();
		XToken = "";
		YToken = "";
		NameFollowsBoth = false;
		NamePrecedesBoth = false;
		MinX = ResourceArrays.GetInt32(69);
		MinY = ResourceArrays.GetInt32(69);
		MaxX = 0;
		MaxY = 0;
		Reserved = 0;
		Unused = 0;
		IsNumberedFile = false;
	}
}
