/*
 * Fills a heightmap with procedural blobs through the native library. FillBlobs stamps the input's
 * resolution into the parameters and prepares a three-channel result map whose R, G and B channels
 * receive the three native outputs. It refuses to run any mode other than Flat without a mask. The
 * native status code decides the returned bool.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using DalsaTec.Gaea.Engine;

internal static partial class NativeInterop
{
    /// <summary>
    /// Blob fill bridge.
    /// </summary>
    internal static class BlobFillInterop
    {
        /// <summary>
        /// The three mask channels are passed separately and may be null; the three output arrays
        /// are required.
        /// </summary>
        [DllImport(NativeLibraryName, EntryPoint = "BlobFill_Fill",
            CallingConvention = CallingConvention.Cdecl)]
        private static extern NativeResult BlobFill_Fill(BlobFillParameters p, float[] data, float[]? maskR, float[]? maskG,
            float[]? maskB, float[] output, float[] outputMask, float[] outputOther, InteropBridge bridge);

        /// <summary>
        /// Fills a heightmap procedurally with blobs.
        /// </summary>
        /// <param name="params">The filter parameters.</param>
        /// <param name="input">The input heightmap and mask.</param>
        /// <param name="result">Generated heightmap result.</param>
        /// <returns>True on success; false otherwise.</returns>
        internal static bool FillBlobs(BlobFillParameters @params, (Map input, Map? mask) input,
            out Map result)
        {
            // The caller's resolution is overwritten with the input map's.
            @params.Resolution = input.input.Resolution;
            // With a mask, the result starts as a copy of it and the native outputs overwrite that
            // copy; without one, a new three-channel map is created.
            result = input.mask?.Copy() ?? new Map(input.input.Resolution, 3, new float[3]);

            // Standard, Inverted and Ridged need a mask: for these modes a missing mask returns
            // false without calling the native side, leaving result as the freshly created map,
            // while Flat without a mask proceeds.
            if (@params.Mode != BlobFillMode.Flat && input.mask == null)
                return (Task.FromResult(false).ConfigureAwait(false).GetAwaiter().GetResult());

            // A missing mask sends null for all three mask channels; the outputs are always the
            // result's R, G and B data.
            var result2 = BlobFill_Fill(@params, input.input.Data, input.mask?.R.Data, input.mask?.G.Data, input.mask?.B.Data, result.R.Data, result.G.Data, result.B.Data, InteropBridge.defaultInteropBridge);
            return result2 == NativeResult.Success;
        }

        /// <summary>
        /// Blob fill modes.
        /// </summary>
        internal enum BlobFillMode : int
        {
            /// <summary>
            /// Standard blobs.
            /// </summary>
            Standard = 0,
            /// <summary>
            /// Inverted blobs.
            /// </summary>
            Inverted = 1,
            /// <summary>
            /// Ridged blobs.
            /// </summary>
            Ridged = 2,
            /// <summary>
            /// Flat blobs; the only mode that works without a mask.
            /// </summary>
            Flat = 3,
        }

        /// <summary>
        /// Parameters for the blob filler.
        /// </summary>
        internal struct BlobFillParameters
        {
            /// <summary>
            /// Map resolution.
            /// </summary>
            internal Resolution Resolution;

            /// <summary>
            /// Minimum blob radius.
            /// </summary>
            internal float MinRadius;

            /// <summary>
            /// Maximum blob radius.
            /// </summary>
            internal float MaxRadius;

            /// <summary>
            /// Blob density.
            /// </summary>
            internal float Density;

            /// <summary>
            /// Blob fill mode.
            /// </summary>
            internal BlobFillMode Mode;

            /// <summary>
            /// Blob spread.
            /// </summary>
            internal float Spread;

            /// <summary>
            /// Position jitter.
            /// </summary>
            internal float Jitter;

            /// <summary>
            /// Threshold.
            /// </summary>
            internal float Threshold;

            /// <summary>
            /// Position offset.
            /// </summary>
            internal Vector3 Offset;

            /// <summary>
            /// Seed for the blob fill.
            /// </summary>
            internal uint Seed;
        }
    }
}
