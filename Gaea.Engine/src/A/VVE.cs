using System;

namespace A
{
    /// <summary>
    /// Array extensions for heightmap functions
    /// </summary>
    public static class VVE
    {
        /// <summary>
        /// This extension fills an array with values from source array in the form of a grid.
        /// </summary>
        /// <param name="source">The source data.</param>
        /// <param name="sourceIndexX">The x coordinate from the source region.</param>
        /// <param name="sourceIndexY">The y coordinate from the source region.</param>
        /// <param name="gridSize">The grid width and height.</param>
        /// <param name="sourceResolution">The source width and height.</param>
        /// <returns>A new array with filled values.</returns>
        public static float[] C(this float[] source, int sourceIndexX, int sourceIndexY, int gridSize, int sourceResolution)
        {
            // Because this is an extension method, callers can write array.C(x, y, gridSize,
            // resolution). The result is whatever GUT.C returns.
            return GUT.C.Invoke(source, sourceIndexX, sourceIndexY, gridSize, sourceResolution);
        }

        /// <summary>
        /// Sets an region of values from source array into target array.
        /// </summary>
        /// <param name="destArray">The target array.</param>
        /// <param name="sourceArray">The source array.</param>
        /// <param name="targetIndex">Index in the target array.</param>
        /// <param name="sourceIndex">Index in the source array.</param>
        public static void S(ref float[] destArray, float[] sourceArray, int targetIndex, int sourceIndex)
        {
            // destArray is passed by ref, so if the delegate assigns a new array, the caller's
            // variable sees it.
            YUT.C.Invoke(ref destArray, sourceArray, targetIndex, sourceIndex);
        }

        /// <summary>
        /// Sets an region of values from source array into target array.
        /// </summary>
        /// <param name="destArray">The target array.</param>
        /// <param name="sourceArray">The source array.</param>
        /// <param name="secondArray">The second target array.</param>
        /// <param name="targetIndex">Index in the target array.</param>
        /// <param name="sourceIndex">Index in the source array.</param>
        public static void S(ref float[] destArray, float[] sourceArray, ref float[] secondArray, int targetIndex, int sourceIndex)
        {
            // Both destArray and secondArray are passed by ref, so reassignments of either reach
            // the caller. sourceArray is passed by value.
            XUT.C.Invoke(ref destArray, sourceArray, ref secondArray, targetIndex, sourceIndex);
        }

        /// <summary>
        /// This is not an extension method: source is a plain string parameter. The arguments are
        /// forwarded unchanged.
        /// </summary>
        public static float[] E(string source, int width, int height, int depth, int index)
        {
            return HUT.C.Invoke(source, width, height, depth, index);
        }
    }
}
