/*
 * Bridges two native hydrology routines: a river simulation that carves a drainage network and
 * reports water, sediment, flow and deposition points, and a hydrological correction that adjusts
 * a heightmap in place. ComputeRivers copies the input height and allocates the single-channel
 * outputs. It also allocates a three-channel flow map whose R, G and B channels carry the X, Y and
 * Z flow components, sets the terrain aspect ratio from the session, and gathers deposition points
 * into a pooled array. Both wrappers turn the native status code into a bool by comparing it with
 * Success.
 */
using System.Numerics;
using System.Runtime.InteropServices;

using DalsaTec.Gaea.Engine;
using EngineSession = global::ProjectSession;

internal static partial class NativeInterop
{
    /// <summary>
    /// River simulation bridge.
    /// </summary>
    internal static class RiversInterop
    {
        /// <summary>
        /// Arrays are matched by position; deposition is marked Out so that values the native side
        /// writes into it are copied back into the managed array after the call.
        /// </summary>
        [DllImport(NativeLibraryName, EntryPoint = "Rivers",
            CallingConvention = CallingConvention.Cdecl)]
        private static extern NativeResult RiversSimulate(
            RiversParameters parameters,
            float[] heightmap,
            float[]? hardness,
            float[] river,
            float[] water,
            float[] dirt,
            float[] flowX,
            float[] flowY,
            float[] flowZ,
            [Out] Vector3[] deposition,
            InteropBridge bridge);

        /// <summary>
        /// Corrects the height array in place; only the resolution and strength travel in the
        /// parameter struct.
        /// </summary>
        [DllImport(NativeLibraryName, EntryPoint = "HydrologicalCorrection",
            CallingConvention = CallingConvention.Cdecl)]
        private static extern NativeResult HydrologicalCorrection(
            HydroCorrectionParameters parameters, float[] heightmap,
            InteropBridge bridge);

        /// <summary>
        /// Simulates a drainage network based on the passed heightmap.
        /// </summary>
        /// <param name="simulateRiver">River parameters.</param>
        /// <param name="heightmap">Original heightmap.</param>
        /// <param name="riverMap">Updated heightmap with simulated river.</param>
        /// <returns>True on success; false otherwise.</returns>
        internal static bool ComputeRivers(RiversParameters simulateRiver,
            in (Map height, Map? hardness) heightmap, out (Map height,
                Map river, Map water, Map dirt, Map flow, PoolArray<Vector3> deposition)
            riverMap)
        {
            var interopBridge = InteropBridge.defaultInteropBridge;

            // Copied because the native simulation writes the new height straight into this array.
            var resultHeight = heightmap.height.Copy();
            // Hardness is passed through as given and may be null; the flow map gets three
            // channels, one per flow axis, while the other outputs get one.
            var (resultHardness, outputRiver, outputWater, outputDirt, outputFlow) = (
                heightmap.hardness, new Map(resultHeight.Resolution, 1),
                new Map(resultHeight.Resolution, 1),
                new Map(resultHeight.Resolution, 1), new Map(resultHeight.Resolution, 3));

            // RiversParameters is a struct passed by value, so this sets the ratio only on the
            // local copy sent to the native call and the caller's value is left unchanged.
            simulateRiver.AspectRatio = EngineSession.Terrain.Height / EngineSession.Terrain.Width;

            // With UsePointLimit off the pooled array is created with length zero; with it on, its
            // length is MaxPoints, the same limit the native side receives in the parameters.
            var deposition = new PoolArray<Vector3>(simulateRiver.UsePointLimit ? simulateRiver.MaxPoints : 0);

            var result = RiversSimulate(
                simulateRiver, resultHeight.Data, resultHardness?.Data,
                outputRiver.Data, outputWater.Data, outputDirt.Data, outputFlow.R.Data,
                outputFlow.G.Data, outputFlow.B.Data, deposition.Data, interopBridge);

            // The tuple is filled regardless of the result, so on failure the caller still
            // receives the allocated maps and the pooled deposition array.
            riverMap = (
                resultHeight, outputRiver, outputWater, outputDirt, outputFlow,
                deposition);
            return result == NativeResult.Success;
        }

        /// <summary>
        /// Applies a hydrological correction to the passed heightmap.
        /// </summary>
        /// <param name="parameters">The params.</param>
        /// <param name="inputHeightmap">Input heightmap.</param>
        /// <param name="outputId">Corrected heightmap.</param>
        /// <returns>True on success; false otherwise.</returns>
        internal static bool CorrectHydrology(HydroCorrectionParameters parameters, in Map inputHeightmap, out Map outputId)
        {
            var bridge = InteropBridge.defaultInteropBridge;
            outputId = inputHeightmap.Copy();
            // outputId starts as a copy so the input map is left unchanged, and it is returned
            // even when the correction fails.
            return HydrologicalCorrection(parameters, outputId.Data, bridge) == NativeResult.Success;
        }

        /// <summary>
        /// River simulation parameters.
        /// </summary>
        internal struct RiversParameters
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
            /// Erosion amount.
            /// </summary>
            internal float Erosion;

            /// <summary>
            /// Sediment amount.
            /// </summary>
            internal float Sediment;

            /// <summary>
            /// Maximum number of deposition points.
            /// </summary>
            internal int MaxPoints;

            /// <summary>
            /// Flow amount.
            /// </summary>
            internal float Flow;

            /// <summary>
            /// Smoothing amount.
            /// </summary>
            internal float Smoothing;

            /// <summary>
            /// Use a flow map.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            internal bool UseFlowMap;

            /// <summary>
            /// Random seed.
            /// </summary>
            internal int Seed;

            /// <summary>
            /// Collect up to <see cref="MaxPoints"/> deposition points.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            internal bool UsePointLimit;

            /// <summary>
            /// Terrain height to width ratio.
            /// </summary>
            internal float AspectRatio;
        }

        /// <summary>
        /// Hydrological correction parameters.
        /// </summary>
        internal struct HydroCorrectionParameters
        {
            /// <summary>
            /// Map resolution.
            /// </summary>
            internal Resolution Resolution;

            /// <summary>
            /// Correction strength.
            /// </summary>
            internal float Strength;
        }
    }
}
