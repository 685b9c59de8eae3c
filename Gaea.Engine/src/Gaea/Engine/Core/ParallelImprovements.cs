/*
 * Holds plain data holders for grid work and adds helpers for jagged arrays: one allocates a
 * single row, and one builds a boolean mask. CloneInto fills the mask in parallel, one row per
 * iteration, and marks each cell whose ushort differs from the matching cell of a second array.
 * GetExtents passes a mask on to GetBounds.
 */
using System.Threading.Tasks;
using Gaea.Engine.Core.Types;

namespace Gaea.Engine.Core
{
    /// <summary>
    /// Groups five jagged float grids that are passed around together; nothing here allocates them.
    /// </summary>
    public struct PowerParams
    {
        internal float[][] OutPrime { set; get; }
        internal float[][] Out2 { set; get; }
        internal float[][] Out3 { set; get; }
        internal float[][] Out4 { set; get; }
        internal float[][] Out5 { set; get; }
    }

    internal class ErnParams
    {
        private float[][] _heightfield;
        private float[][] _flow;
        private bool[][] _bitMask;

        public ErnParams() { }
        internal float[][] Heightfield { get { return _heightfield; } set { _heightfield = value; } }
        internal float[][] Flow { get { return _flow; } set { _flow = value; } }
        internal bool[][] BitMask { get { return _bitMask; } set { _bitMask = value; } }

        internal void Start(string type) { }
    }

    internal struct AreaBoundsParams
    {
        internal int X;
        internal int Y;
        internal float cOne;
        internal float cTwo;
        internal float cThree;
        internal float cFour;

        internal AreaBoundsParams(int x, int y, float c1, float c2, float c3, float c4)
        {
            X = x;
            Y = y;
            cOne = c1;
            cTwo = c2;
            cThree = c3;
            cFour = c4;
        }
    }

    internal static partial class ArrayExt
    {
        internal static void Set(this ushort[][] array, int x, int y)
        {
            // Replaces any row already at index x with a new zeroed row of length y; x must
            // already be within the outer array.
            array[x] = new ushort[y];
        }

        internal static void Set(this bool[][] array, int x, int y)
        {
            array[x] = new bool[y];
        }

        internal static void CloneInto(this bool[][] toArr, ushort[][] fromArr, ushort[][] gClear)
        {
            Parallel.For(0, fromArr.Length, c =>
            {
                // Every row takes the width of row 0, so both inputs must be rectangular and the
                // same shape, and toArr must already hold fromArr.Length rows; an empty fromArr
                // runs no iterations. For example, 7 against 7 gives false and 7 against 0 gives
                // true.
                toArr[c] = new bool[fromArr[0].Length];
                for (int i = 0; i < fromArr[0].Length; i++)
                {
                    if (fromArr[c][i] != gClear[c][i])
                        toArr[c][i] = true;
                    else
                        toArr[c][i] = false;
                }
            });
        }

        internal static ExtentsInt GetExtents(this bool[][] bArrays)
        {
            return GetBounds(bArrays);
        }
    }
}
