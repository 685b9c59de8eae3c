/*
 * Helpers for jagged grids indexed [row][column]. Create allocates a zeroed grid and returns it.
 * Compare marks the cells where two ushort grids differ. Bounds then finds the rectangle around
 * the marked cells. The usual order is to create the mask, fill it with Compare, and pass it to
 * Bounds.
 */
using System;
using System.Threading.Tasks;
using Gaea.Engine.Core.Widget;

namespace Gaea.Engine.Core.Node.ExtensionMethods
{
    internal static class NTMatrixExtensions
    {
        /// <summary>
        /// Returns the new rows, since an extension cannot replace the caller's array.
        /// </summary>
        internal static ushort[][] Create(this ushort[][] data, int width, int height)
        {
            // Assigning the parameter only rebinds the local copy, so callers must use the return
            // value. For example, grid = grid.Create(4, 3) gives 3 rows of 4 zeros.
            data = new ushort[height][];

            // Each iteration writes only its own row slot, so the parallel allocations never touch
            // the same element. A MaxDegreeOfParallelism of -1 leaves the thread count unlimited.
            Parallel.For(0, height, new ParallelOptions { MaxDegreeOfParallelism = -1 }, y =>
            {
                data[y] = new ushort[width];
            });
            return data;
        }

        internal static bool[][] Create(this bool[][] data, int width, int height)
        {
            data = new bool[height][];

            Parallel.For(0, height, new ParallelOptions { MaxDegreeOfParallelism = -1 }, y =>
            {
                data[y] = new bool[width];
            });
            return data;
        }

        internal static void Compare(this bool[][] bits, ushort[][] A, ushort[][] B) {
            // The loops follow the mask's shape, so A and B need at least as many rows and columns
            // as bits, or indexing throws.
            for (int y = 0; y < bits.Length; y++) {
                for (int x = 0; x < bits[y].Length; x++) {
                    // If status is true, we need to update
                    bits[y][x] = !(A[y][x] == B[y][x]);
                }
            }
        }

        

        
        /// <summary>
        /// Stared Calculating Bounds rect around changed set.
        /// </summary>
        internal static Rect Bounds(this bool[][] bits) {
            // An empty outer array throws here on bits[0]. If no cell is true, the loop never
            // changes the rect built on this line, so it is returned as is.
            Rect bounds = new Rect(bits[0].Length, bits.Length, 0, 0);
            for (int i = 0; i < bits.Length; i++) {
                for (int j = 0; j < bits[i].Length; j++) {
                    if (bits[i][j]) {
                        // Column j updates X and row i updates Y, so the box is in (x, y) order
                        // even though the arrays are indexed [row][column].
                        bounds.Min.X = System.Math.Min(j, bounds.Min.X);
                        bounds.Min.Y = System.Math.Min(i, bounds.Min.Y);
                        bounds.Max.X = System.Math.Max(j, bounds.Max.X);
                        bounds.Max.Y = System.Math.Max(i, bounds.Max.Y);
                    }
                }
            }
            return bounds;
        }
    }
}
