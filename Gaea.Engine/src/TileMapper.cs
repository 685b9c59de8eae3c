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
	/// Copies a square region without extra edge handling. The inflated bounds must stay inside a,
	/// since nothing clamps them.
	/// </summary>
	public static Map CopyRegionParallel(Map a, WorldPortion region, float b = 0f)
	{
		Float4 i = region.Bounds * (float)ProjectSession.CurrentBuildDefinition.Sizing.BakeResolution;
		if (b > ResourceArrays.GetSingle(7))
		{
			i.Inflate(b);
		}
		int num = (int)i.X;
		int num2 = (int)i.Y;
		int num3 = (int)(i.Z - i.X);
		Map map = new Map(GeneralExtensions.ToResolution(num3), 1);
		Parallel.For(0, num3, delegate(int j)
		{
			for (int k = 0; k < num3; k++)
			{
				for (int l = 0; l < a.NumberOfChannels; l++)
				{
					int num4 = num + k;
					int num5 = num2 + j;
					map[l][k, j] = a[l][num4, num5];
				}
			}
		});
		return map;
	}

	public static Int4 GetBucketInflatedBounds(Bucket b, float a = 0.25f)
	{
		Float4 i = b.Bounds * (float)b.WorldWidth;
		Int4 j = i.ToInt4();
		j.Inflate((int)((float)b.Width * a));
		return j;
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
	/// c is the last row and column index. The four corners are tested first, so the edge flags
	/// below only decide the cases that are not corners. Any cell that fits no case falls back to
	/// TopLeft.
	/// </summary>
	internal static BucketPosition ClassifyBucketPosition(int a, int b, int c)
	{
		ResetEdgeFlags();
		if (b == 0 && a == 0)
		{
			return BucketPosition.TopLeft;
		}
		if (b == 0 && a == c)
		{
			return BucketPosition.TopRight;
		}
		if (b == c && a == c)
		{
			return BucketPosition.BottomRight;
		}
		if (b == c && a == 0)
		{
			return BucketPosition.BottomLeft;
		}
		// The strict "< c" tests keep the far corner out of the top and left flags. The corners
		// have already returned at this point anyway.
		if (b >= 0 && b < c && b == 0)
		{
			IsTopRow = true;
		}
		if (a >= 0 && a < c && a == 0)
		{
			IsLeftColumn = true;
		}
		if (b >= 0 && b < c && a == c)
		{
			IsRightColumn = true;
		}
		if (a >= 0 && a < c && b == c)
		{
			IsBottomRow = true;
		}
		if (a > 0 && a < c && b > 0 && b < c)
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
	/// tiles first mirror-pad the whole map by the margin; that padding offsets the crop by num3,
	/// so the crop origin needs no "- num3".
	/// </summary>
	public static Map TransformBucketMap(Map a, Bucket bucket)
	{
		float edgeBlending = ProjectSession.CurrentBuildDefinition.Sizing.EdgeBlending;
		float num = (float)ResolutionSettings.BucketSize / (float)ResolutionSettings.ThumbnailWidth;
		int num2 = (int)((float)a.Resolution.X * num);
		int num3 = (int)((float)num2 * edgeBlending);
		int x = num2 + num3 * 2;
		if (bucket.Type == BucketPosition.Center)
		{
			int x2 = bucket.Position.X * num2 - num3;
			int num4 = bucket.Position.Y * num2 - num3;
			a = Transformer.ExtractRegion(a, x2, num4, GeneralExtensions.ToResolution(x));
		}
		else
		{
			int x3 = bucket.Position.X * num2;
			int num5 = bucket.Position.Y * num2;
			Map map = ExpandMapWithBorders(a, num3, true, true, true, true);
			// The source map is disposed once the padded copy exists; after this the caller must
			// not use the Map it passed in.
			a.Dispose();
			a = map;
			a = Transformer.ExtractRegion(a, x3, num5, GeneralExtensions.ToResolution(x));
		}
		return Transformer.Resize(a, ResolutionSettings.BucketMarginResolution, Transformer.ResizeMethod.HighQuality);
	}

	public static Map CropRegionMap(Map a, Region region)
	{
		int x = a.Resolution.X;
		a = Transformer.ExtractRegion(a, (int)(region.ProportionatePosition.X * (float)x), (int)(region.ProportionatePosition.Y * (float)x), GeneralExtensions.ToResolution((int)((float)x * region.ProportionateWidth)));
		return a;
	}

	/// <summary>
	/// True only when there are at least two files and every one appears in the set found from the
	/// first file. This resets all shared state first.
	/// </summary>
	internal static bool IsSameTileSet(string[] a)
	{
		ResetState();
		if (a == null || a.Length <= 1)
		{
			return false;
		}
		string[] array = FindTileFiles(a[0]);
		if (array == null || array.Length == 0)
		{
			return false;
		}
		string[] array2 = a;
		for (int i = 0; i < array2.Length; i++)
		{
			string item = array2[i];
			if (!array.Contains(item))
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
	internal static string[] FindTileFiles(string a)
	{
		IsNumberedFile = IsNumberedTileFile(a);
		string[] array = Array.Empty<string>();
		Directory = Path.GetDirectoryName(a);
		if (IsNumberedFile)
		{
			array = FindNumberedTileFiles(a);
		}
		else
		{
			ParseTileName(a);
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
				string text = (NameFollowsBoth ? "" : "\\d{3}");
				string text2 = (NamePrecedesBoth ? "" : "\\d{3}");
				// The search only counts as a set when more than one file matches. A single file
				// gives back an empty array.
				if (System.IO.Directory.GetFiles(Directory, "*" + text2 + pattern + text + "*").Length > 1)
				{
					array = System.IO.Directory.GetFiles(Directory, "*" + text2 + pattern + text + "*");
				}
			}
			string[] array2 = array;
			// Parsing each found name widens MinX/MaxX/MinY/MaxY to cover the whole set.
			foreach (string a2 in array2)
			{
				ParseTileName(a2);
			}
		}
		return array;
	}

	/// <summary>
	/// Looks for parts starting with "x" or "y" and reads the digits that follow. A token with
	/// anything other than digits after the letter makes Convert.ToInt32 throw.
	/// </summary>
	internal static void ParseTileName(string a)
	{
		Extension = Path.GetExtension(a);
		BaseName = a.Replace(Extension, "");
		NameParts = BaseName.Split((char)ResourceArrays.GetInt32(17), StringSplitOptions.None);
		string text = NameParts.FirstOrDefault((string part) => part.Contains(";"));
		if (text != null)
		{
			string text2 = text.Split((char)ResourceArrays.GetInt32(108), StringSplitOptions.None).Last();
			NameParts[Array.IndexOf(NameParts, text)] = text2;
			XToken = "";
			YToken = "";
			if (text2.ToLower().StartsWith("x") && Regex.Match(text2, "&x;").Success)
			{
				XToken = text2;
			}
			if (text2.ToLower().StartsWith("y") && Regex.Match(text2, "&x;").Success)
			{
				YToken = text2;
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
			int num = Convert.ToInt32(XToken.Replace("x", "", StringComparison.OrdinalIgnoreCase));
			if (num < MinX)
			{
				MinX = num;
			}
			if (num > MaxX)
			{
				MaxX = num;
			}
		}
		if (YToken != null)
		{
			int num2 = Convert.ToInt32(YToken.Replace("y", "", StringComparison.OrdinalIgnoreCase));
			if (num2 < MinY)
			{
				MinY = num2;
			}
			if (num2 > MaxY)
			{
				MaxY = num2;
			}
		}
	}

	private static string[] FindNumberedTileFiles(string a)
	{
		if (string.IsNullOrEmpty(a))
		{
			return Array.Empty<string>();
		}
		string directoryName = Path.GetDirectoryName(a);
		if (directoryName == null)
		{
			return Array.Empty<string>();
		}
		string extension = Path.GetExtension(a);
		string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(a);
		Match match = Regex.Match(fileNameWithoutExtension, "\\d+(?=[^\\d]*$)");
		if (!match.Success)
		{
			return Array.Empty<string>();
		}
		string value = fileNameWithoutExtension.Substring(0, match.Index);
		string s = fileNameWithoutExtension.Substring(match.Index + match.Length);
		Regex regex = new Regex("^\\d{1,3}" + Regex.Escape(value) + "\\d{3}" + Regex.Escape(s) + "$", RegexOptions.None);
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
			string fileNameWithoutExtension2 = Path.GetFileNameWithoutExtension(item);
			Match match2 = regex.Match(fileNameWithoutExtension2);
			int result;
			if (!match2.Success || !int.TryParse(match2.Groups[1].Value, out result) || result < ResourceArrays.GetInt32(106) || result > ResourceArrays.GetInt32(110))
			{
				continue;
			}
			int num = (result - ResourceArrays.GetInt32(106)) % ResourceArrays.GetInt32(27);
			int num2 = (result - ResourceArrays.GetInt32(106)) / ResourceArrays.GetInt32(27);
			if (num < MinX)
			{
				MinX = num;
			}
			if (num > MaxX)
			{
				MaxX = num;
			}
			if (num2 < MinY)
			{
				MinY = num2;
			}
			if (num2 > MaxY)
			{
				MaxY = num2;
			}
			list.Add((item, result, num, num2));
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
		int num = Array.IndexOf(NameParts, XToken);
		int num2 = Array.IndexOf(NameParts, YToken);
		string text = BaseName.Replace(XToken, "").Replace(YToken, "").Replace("&y;", "")
			.Replace(Directory, "")
			.Replace("&x;", "");
		int num3 = Array.IndexOf(NameParts, text);
		if (num3 > num && num3 > num2)
		{
			NameFollowsBoth = false;
		}
		else
		{
			NameFollowsBoth = true;
		}
		if (num3 < num && num3 < num2)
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
