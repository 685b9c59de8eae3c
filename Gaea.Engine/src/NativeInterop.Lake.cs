/*
 * Runs the native lake and island creation on a copy of a heightmap. CreateLakes allocates three
 * single-channel maps for the water map, water and land outputs and passes them, with the copied
 * height, to the native call, which writes into all four arrays. It returns the four maps as a
 * tuple together with a success flag.
 */
using System.Runtime.InteropServices;

using DalsaTec.Gaea.Engine;

internal static partial class NativeInterop
{
    /// <summary>
    /// Island and pools bridge.
    /// </summary>
    internal static class LakeInterop
    {
        /// <summary>
        /// The status comes back as a NativeResult, and the wrapper compares it with Success to
        /// produce its bool.
        /// </summary>
        [DllImport(NativeLibraryName, EntryPoint = "Lake_Create",
            CallingConvention = CallingConvention.Cdecl)]
        private static extern NativeResult Lake_Create(LakeParameters p,
            float[] heightmap, float[] waterMap, float[] water, float[] land, InteropBridge bridge);

        /// <summary>
        /// Create islands and water bodies.
        /// </summary>
        /// <param name="p">Parameters</param>
        /// <param name="heightmap">Heightmap to transform.</param>
        /// <param name="resultMap">Created result heightmap with lakes/pools.</param>
        /// <returns>True on success; false otherwise.</returns>
        internal static bool CreateLakes(LakeParameters p, Map heightmap,
            out (Map height, Map waterMap, Map water, Map land) resultMap)
        {
            var interopBridge = InteropBridge.defaultInteropBridge;

            // Only this copy is passed for in-place modification, so the caller's heightmap stays
            // unchanged.
            var resultHeightmap = heightmap.Copy();
            // All three outputs share the input's resolution and have a single channel.
            var (resultWaterMap, resultWater, resultLand) = (new Map(heightmap.Resolution, 1), new Map(heightmap.Resolution, 1), new Map(heightmap.Resolution, 1));
            var result = Lake_Create(p, resultHeightmap.Data, resultWaterMap.Data, resultWater.Data, resultLand.Data, interopBridge);

            // The result tuple is set whether or not the native call succeeded.
            resultMap = (resultHeightmap, resultWaterMap, resultWater, resultLand);
            return result == NativeResult.Success;
        }

        /// <summary>
        /// Lake creation parameters.
        /// </summary>
        internal struct LakeParameters
        {
            /// <summary>
            /// Map resolution.
            /// </summary>
            internal Resolution Resolution;

            /// <summary>
            /// Number of iterations.
            /// </summary>
            internal int Iterations;

            /// <summary>
            /// Radius.
            /// </summary>
            internal int Radius;

            /// <summary>
            /// Water level.
            /// </summary>
            internal float Level;

            /// <summary>
            /// Closed flag.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            internal bool Closed;
        }
    }
}
