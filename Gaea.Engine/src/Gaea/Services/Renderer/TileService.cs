/*
 * Cuts a float grid into a count-by-count set of overlapping tiles, blends such tiles back into
 * one grid, and builds a grayscale fade mask. Split gives each A.QAJ a TileType, a Point offset
 * and a float array through A.WZQ.J, A.JZQ.J and A.ZZQ.J. Recombine passes A.QZQ.J(tile) as the
 * TileType and A.RZQ.J(tile) as the offset, and sizes and fades each window from PaddingSize and
 * the flags that SetBools sets. All of this state is static, so Recombine needs the PaddingSize
 * left by the Split that made its tiles, with no GenerateMask call in between.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using ImageMagick;

using Gaea.Engine.Core.Types;

using GaeaEngine = Gaea.Engine;

namespace Gaea.Services.Renderer
{
	public class TileService
	{
		/// <summary>
		/// Cleared by ResetState for each tile. In Split and GetTileLocation, TopLeft marks row 0,
		/// BottomLeft column 0, TopRight the last column above the last row, BottomRight the last
		/// row left of the last column, and Middle the interior tiles.
		/// </summary>
		static bool TopLeft;
		static bool TopRight;
		static bool BottomLeft;
		static bool BottomRight;
		static bool Middle;

		/// <summary>
		/// Overwritten by both Split and GenerateMask, and read by GetWindow and Recombine.
		/// </summary>
		static int PaddingSize;

		/// <summary>
		/// Set by SetBools. In the blend loops, vl fades the bottom rows, vlp the top rows, hl the
		/// right columns and hlp the left columns.
		/// </summary>
		static bool hl;
		static bool vl;
		static bool hlp;
		static bool vlp;

		public TileService()
		{

		}
		/// <summary>
		/// Builds one line per path: the path, its length, its local creation time and its UTC
		/// last-write time, joined with no separator. FileInfo.Length throws for a missing file.
		/// </summary>
		internal static string GetFileDetails(string[] paths)
		{
			StringBuilder ret = new StringBuilder();
			foreach (string path in paths)
			{
				FileInfo ff = new FileInfo(path);
				ret.AppendLine(String.Format("{0}{1}{2}{3}", path, ff.Length, ff.CreationTime, ff.LastWriteTimeUtc));
			}
			return ret.ToString();
		}
		/// <summary>
		/// Tiles come back in row-major order, and that list order decides which tile blends over
		/// which in Recombine.
		/// </summary>
		internal static List<A.QAJ> Split(float[,] source, int count, float paddingMult = 0.12f)
		{
			List<A.QAJ> tiles = new List<A.QAJ>();
			int h = source.GetLength(0);
			int w = source.GetLength(1);
			Point size = new Point(w / count, h / count);
			// If A.EHJ.J yields 1000 for size, the default paddingMult of 0.12 gives a PaddingSize
			// of 120, truncated by the cast.
			PaddingSize = (int)(A.EHJ.J(ref size) * paddingMult);
			int max = count - 1;
			for (int row = 0; row < count; row++)
			{
				for (int column = 0; column < count; column++)
				{
					ResetState();
					A.QAJ tile = new A.QAJ();
					// When count is 2 or more, exactly one A.WZQ.J call runs per tile: one corner
					// check, one flag-based edge check, or Middle.
					if (row == 0 && column == 0) { A.WZQ.J(tile, TileType.TopLeft); }
					if (row == 0 && column == max) { A.WZQ.J(tile, TileType.TopRight); }
					if (row == max && column == max) { A.WZQ.J(tile, TileType.BottomRight); }
					if (row == max && column == 0) { A.WZQ.J(tile, TileType.BottomLeft); }
					if (row >= 0 && row < max && row == 0) { TileService.TopLeft = true; }
					if (column >= 0 && column < max && column == 0) { TileService.BottomLeft = true; }
					if (row >= 0 && row < max && column == max) { TileService.TopRight = true; }
					if (column >= 0 && column < max && row == max) { TileService.BottomRight = true; }
					if (column > 0 && column < max && row > 0 && row < max) { TileService.Middle = true; }
					if (TileService.BottomLeft && !TileService.TopLeft && !TileService.BottomRight) { A.WZQ.J(tile, TileType.MiddleLeft); }
					if (TileService.TopRight && !TileService.TopLeft && !TileService.BottomRight) { A.WZQ.J(tile, TileType.MiddleRight); }
					if (TileService.TopLeft && !TileService.BottomLeft && !TileService.TopRight) { A.WZQ.J(tile, TileType.TopMiddle); }
					if (TileService.BottomRight && !TileService.BottomLeft && !TileService.TopRight) { A.WZQ.J(tile, TileType.BottomMiddle); }
					if (TileService.Middle) { A.WZQ.J(tile, TileType.Middle); }
					Point win = GetWindow(A.QZQ.J(tile), size);
					float[,] tull = new float[A.HHJ.J(ref win), A.EHJ.J(ref win)];
					int b = 0;
					int a = 0;
					// A window starts PaddingSize before its cell, clamped at 0. With a cell value
					// of 1000 and PaddingSize 120, column 1 starts at 880, and a 1240-wide Middle
					// window reaches 2119, 120 past the cell on each side.
					int x = Math.Max((column * A.EHJ.J(ref size)) - PaddingSize, 0);
					int y = Math.Max((row * A.HHJ.J(ref size)) - PaddingSize, 0);
					A.JZQ.J(tile, new Point(x, y));
					// Copying stops at the source bounds, so window cells past the edge keep their
					// default 0.
					int maxX = Math.Min(x + A.EHJ.J(ref win), w);
					int maxY = Math.Min(y + A.HHJ.J(ref win), h);
					for (int i = y; i < maxY; i++)
					{
						for (int j = x; j < maxX; j++)
						{
							tull[a, b] = source[i, j];
							b++;
						}
						b = 0;
						a++;
					}
					A.ZZQ.J(tile, tull);
					tiles.Add(tile);
				}
			}
			return tiles;
		}
		internal static float[,] Recombine(List<A.QAJ> tiles, int count, Point dims)
		{
			float[,] output = new float[A.EHJ.J(ref dims), A.HHJ.J(ref dims)];
			Point size = new Point(A.EHJ.J(ref dims) / count, A.HHJ.J(ref dims) / count);
			// The row and column counters only step through the list; where a tile lands comes
			// from A.RZQ.J(tile).
			int iter = 0;
			for (int h = 0; h < count; h++)
			{
				for (int w = 0; w < count; w++)
				{
					A.QAJ tile = tiles[iter];
					Point win = GetWindow(A.QZQ.J(tile), size);
					Point position = A.RZQ.J(tile);
					int win_win_X = A.EHJ.J(ref position);
					int win_win_Y = A.HHJ.J(ref position);
					int x = 0;
					int y = 0;
					int max_X = Math.Min(win_win_X + A.EHJ.J(ref win), A.EHJ.J(ref dims));
					int max_Y = Math.Min(win_win_Y + A.HHJ.J(ref win), A.HHJ.J(ref dims));
					// slicex and slicey always equal PaddingSize, while paddedx and paddedy are
					// absolute coordinates PaddingSize past the window start.
					int paddedx = win_win_X + PaddingSize;
					int rightx = max_X - PaddingSize;
					int slicex = max_X - rightx;
					int paddedy = win_win_Y + PaddingSize;
					int bottomy = max_Y - PaddingSize;
					int slicey = max_Y - bottomy;
					SetBools(A.QZQ.J(tile));
					for (int i = win_win_Y; i < max_Y; i++)
					{
						for (int j = win_win_X; j < max_X; j++)
						{
							float multy = 1.0f;
							// With win_win_Y 880 and PaddingSize 120, paddedy is 1000, so row 880
							// keeps 0.88 of the tile and row 1000 keeps all of it.
							if (i <= paddedy && TileService.vlp) { multy -= 1.0f - ((float)i / (float)paddedy); }
							// With PaddingSize 120, a row 60 past bottomy loses 0.5, so the tile
							// and the earlier output weigh equally.
							if (i >= bottomy && TileService.vl) { multy -= (float)(i - bottomy) / slicey; }
							if (j <= paddedx && TileService.hlp) { multy -= 1.0f - ((float)j / (float)paddedx); }
							if (j >= rightx && TileService.hl) { multy -= (float)(j - rightx) / slicex; }
							// output starts at 0, so where no earlier tile has written, a fade
							// blends the tile toward 0.
							output[i, j] = A.GZQ.J(tile)[y, x] * multy + output[i, j] * (1.0f - multy);
							x++;
						}
						x = 0;
						y++;
					}
					iter++;
				}
			}
			return output;
		}
		internal static ImageMagick.MagickImage GenerateMask(Point sizedBy, float paddingMult = 0.12f)
		{
			// This overwrites the shared PaddingSize, so it must not run between a Split and the
			// Recombine that uses that Split's tiles.
			PaddingSize = (int)(A.EHJ.J(ref sizedBy) * paddingMult);
			float[,] r = new float[A.EHJ.J(ref sizedBy) + PaddingSize, A.HHJ.J(ref sizedBy) + PaddingSize];
			int rcX = A.EHJ.J(ref sizedBy) + PaddingSize;
			int rcY = A.HHJ.J(ref sizedBy) + PaddingSize;

			// Here each fade spans half the padding: with PaddingSize 120 the left fade covers
			// columns 0 to 60, and column 30 ends at 0.5, stored as 32500.
			int paddedx = PaddingSize / 2;
			int rightx = rcX - PaddingSize / 2;
			int slicex = rcX - rightx;
			int paddedy = PaddingSize / 2;
			int bottomy = rcY - PaddingSize / 2;
			int slicey = rcY - bottomy;
			SetBools(TileType.Middle);
			for (int i = 0; i < rcY; i++)
			{
				for (int j = 0; j < rcX; j++)
				{
					float multy = 1.0f;
					if (i <= paddedy && TileService.vlp) { multy -= 1.0f - ((float)i / (float)paddedy); }
					if (i >= bottomy && TileService.vl) { multy -= (float)(i - bottomy) / slicey; }
					if (j <= paddedx && TileService.hlp) { multy -= 1.0f - ((float)j / (float)paddedx); }
					if (j >= rightx && TileService.hl) { multy -= (float)(j - rightx) / slicex; }
					r[i, j] = multy * 65000.0f;
				}
			}
			MagickImage rim = A.XCZ.NZ(r);
			rim.Alpha(AlphaOption.Off);
			rim.ColorType = ColorType.Grayscale;
			return rim;
		}
		static void ResetState()
		{
			TileService.TopLeft = false;
			TileService.BottomLeft = false;
			TileService.TopRight = false;
			TileService.BottomRight = false;
			TileService.Middle = false;
		}
		/// <summary>
		/// Turns on a fade for each side that borders another tile: TopLeft fades right and bottom,
		/// BottomRight fades left and top, and Middle fades all four. Values outside the nine cases
		/// leave every fade off.
		/// </summary>
		static void SetBools(TileType tile)
		{
			vl = false;
			hl = false;
			vlp = false;
			hlp = false;

			switch (tile)
			{
				case (TileType.TopLeft):
					hl = true;
					vl = true;
					break;
				case (TileType.TopMiddle):
					vl = true;
					hl = true;
					hlp = true;
					break;
				case (TileType.TopRight):
					vl = true;
					hlp = true;
					break;
				case (TileType.MiddleLeft):
					vl = true;
					hl = true;
					vlp = true;
					break;
				case (TileType.Middle):
					vlp = true;
					hl = true;
					hlp = true;
					vl = true;
					break;
				case (TileType.MiddleRight):
					vl = true;
					hlp = true;
					vlp = true;
					break;
				case (TileType.BottomLeft):
					hl = true;
					vlp = true;
					break;
				case (TileType.BottomMiddle):
					vlp = true;
					hl = true;
					hlp = true;
					break;
				case (TileType.BottomRight):
					hlp = true;
					vlp = true;
					break;
			}
		}
		/// <summary>
		/// Grows the cell by PaddingSize on each side that has a neighbour. With a 1000 cell and
		/// padding 120, corners get 1120 both ways, TopMiddle 1240 by 1120 and Middle 1240 both
		/// ways; unlisted values get the Middle size.
		/// </summary>
		static Point GetWindow(TileType which, Point sizedBy)
		{
			switch (which)
			{
				case (TileType.TopLeft): return new Point(A.EHJ.J(ref sizedBy) + PaddingSize, A.HHJ.J(ref sizedBy) + PaddingSize);
				case (TileType.TopMiddle): return new Point(A.EHJ.J(ref sizedBy) + PaddingSize * 2, A.HHJ.J(ref sizedBy) + PaddingSize);
				case (TileType.TopRight): return new Point(A.EHJ.J(ref sizedBy) + PaddingSize, A.HHJ.J(ref sizedBy) + PaddingSize);
				case (TileType.MiddleLeft): return new Point(A.EHJ.J(ref sizedBy) + PaddingSize, A.HHJ.J(ref sizedBy) + PaddingSize * 2);
				case (TileType.MiddleRight): return new Point(A.EHJ.J(ref sizedBy) + PaddingSize, A.HHJ.J(ref sizedBy) + PaddingSize * 2);
				case (TileType.BottomLeft): return new Point(A.EHJ.J(ref sizedBy) + PaddingSize, A.HHJ.J(ref sizedBy) + PaddingSize);
				case (TileType.BottomMiddle): return new Point(A.EHJ.J(ref sizedBy) + PaddingSize * 2, A.HHJ.J(ref sizedBy) + PaddingSize);
				case (TileType.BottomRight): return new Point(A.EHJ.J(ref sizedBy) + PaddingSize, A.HHJ.J(ref sizedBy) + PaddingSize);
				case (TileType.Middle): return new Point(A.EHJ.J(ref sizedBy) + PaddingSize * 2, A.HHJ.J(ref sizedBy) + PaddingSize * 2);
			}
			return new Point(A.EHJ.J(ref sizedBy) + PaddingSize * 2, A.HHJ.J(ref sizedBy) + PaddingSize * 2);
		}
		/// <summary>
		/// Uses the same classification as Split but returns the first match. Corners return before
		/// any flag is set, a tileMaximum of 0 yields TopLeft, and a position that matches no check
		/// also falls back to TopLeft.
		/// </summary>
		internal static TileType GetTileLocation(int tileColumn, int tileRow, int tileMaximum)
		{
			ResetState();
			if (tileRow == 0 && tileColumn == 0) { return TileType.TopLeft; }
			if (tileRow == 0 && tileColumn == tileMaximum) { return TileType.TopRight; }
			if (tileRow == tileMaximum && tileColumn == tileMaximum) { return TileType.BottomRight; }
			if (tileRow == tileMaximum && tileColumn == 0) { return TileType.BottomLeft; }
			if (tileRow >= 0 && tileRow < tileMaximum && tileRow == 0) { TileService.TopLeft = true; }
			if (tileColumn >= 0 && tileColumn < tileMaximum && tileColumn == 0) { TileService.BottomLeft = true; }
			if (tileRow >= 0 && tileRow < tileMaximum && tileColumn == tileMaximum) { TopRight = true; }
			if (tileColumn >= 0 && tileColumn < tileMaximum && tileRow == tileMaximum) { TileService.BottomRight = true; }
			if (tileColumn > 0 && tileColumn < tileMaximum && tileRow > 0 && tileRow < tileMaximum) { TileService.Middle = true; }
			if (TileService.BottomLeft && !TileService.TopLeft && !TileService.BottomRight) { return TileType.MiddleLeft; }
			if (TopRight && !TileService.TopLeft && !TileService.BottomRight) { return TileType.MiddleRight; }
			if (TileService.TopLeft && !TileService.BottomLeft && !TopRight) { return TileType.TopMiddle; }
			if (TileService.BottomRight && !TileService.BottomLeft && !TopRight) { return TileType.BottomMiddle; }
			if (TileService.Middle) { return TileType.Middle; }
			return TileType.TopLeft;
		}
	}
}
