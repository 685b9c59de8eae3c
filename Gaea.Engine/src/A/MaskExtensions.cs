using System;
using System.Threading.Tasks;

namespace A
{
	internal static class MaskExtensions
	{
		private sealed class UShortRowAllocator
		{
			public ushort[][] rows;

			public int width;
			
			internal void AllocateRow(int index)
			{
				rows[index] = AIB.D(width);
			}
		}

		private sealed class BoolRowAllocator
		{
			public bool[][] rows;

			public int width;
			
			internal void AllocateRow(int index)
			{
				rows[index] = IIB.D(width);
			}
		}
		
		internal static void AllocateRows(this ushort[][] rows, int width, int height)
		{
			MaskExtensions.UShortRowAllocator allocator = new MaskExtensions.UShortRowAllocator();
			// The allocator receives the caller's array but replaces it with a new one of height
			// rows; rows are then filled in parallel, one row per index, and copied back into the
			// caller's array.
			allocator.rows = rows;
			allocator.width = width;
			allocator.rows = QIB.D(height);
			// Parallel.For runs AllocateRow once per row index; each call writes a distinct slot,
			// so no locking is needed.
			Parallel.For(KYU.D(84164), height, MOU.D(KYU.D(84168)), new Action<int>(allocator.AllocateRow));
			Array.Copy(allocator.rows, rows, height);
		}

		internal static void AllocateRows(this bool[][] rows, int width, int height)
		{
			MaskExtensions.BoolRowAllocator allocator = new MaskExtensions.BoolRowAllocator();
			allocator.rows = rows;
			allocator.width = width;
			// Same pattern as the ushort overload: a fresh array of height rows replaces the one
			// passed in before the rows are filled, then the rows are copied back.
			allocator.rows = JIB.D(height);
			Parallel.For(KYU.D(84172), height, MOU.D(KYU.D(84176)), new Action<int>(allocator.AllocateRow));
			Array.Copy(allocator.rows, rows, height);
		}

		/// <summary>
		/// Writes per cell whether first and second hold the same value; mask, first and second
		/// must share row count and row lengths or indexing throws.
		/// </summary>
		internal static void MarkEqual(this bool[][] mask, ushort[][] first, ushort[][] second)
		{
			int row;
			int column;
			
			row = KYU.D(84180);
			while (row < mask.Length)
			{
				column = KYU.D(84184);
				while (column < mask[row].Length)
				{
					mask[row][column] = (first[row][column] == second[row][column] ? 1 : 0) == KYU.D(84188);
					column = column + KYU.D(84192);
				}
				row = row + KYU.D(84196);
			}
		}

		/// <summary>
		/// Starts from an inverted box (top-left at the grid's far corner) so the first set cell
		/// pulls both corners onto itself; an all-false mask returns that inverted box unchanged.
		/// </summary>
		internal static TileBounds GetBounds(this bool[][] mask)
		{
			TileBounds bounds = default;
			int row;
			int column;
			
			// Reads mask[0], so an empty mask throws here.
			bounds = new TileBounds(mask[KYU.D(84200)].Length, mask.Length, KYU.D(84204), KYU.D(84208));
			row = KYU.D(84212);
			while (row < mask.Length)
			{
				column = KYU.D(84216);
				while (column < mask[row].Length)
				{
					if (mask[row][column])
					{
						OFB.O(NFB.D(bounds), Math.Min(column, BFB.D(NFB.D(bounds))));
						DFB.O(NFB.D(bounds), Math.Min(row, FFB.D(NFB.D(bounds))));
						OFB.O(UFB.D(bounds), Math.Max(column, BFB.D(UFB.D(bounds))));
						DFB.O(UFB.D(bounds), Math.Max(row, FFB.D(UFB.D(bounds))));
					}
					column = column + KYU.D(84220);
				}
				row = row + KYU.D(84224);
			}
			return bounds;
		}
	}
}
