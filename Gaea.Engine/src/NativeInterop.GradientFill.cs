/*
 * Fills a map with a native gradient, optionally guided by a mask and producing a second mask
 * output. Both overloads force the parameter resolution to match the input, allocate cleared
 * single-channel outputs and let the native call write into them. The single-input overload passes
 * null for both mask arrays.
 */
using System.Runtime.InteropServices;

using DalsaTec.Gaea.Engine;

internal static partial class NativeInterop
{
    /// <summary>
    /// Gradient fill bridge.
    /// </summary>
    internal static class GradientFillInterop
    {
        /// <summary>
        /// Input is read from data and mask; output and outputMask receive the results and are
        /// nullable, since the single-input overload passes null for both masks.
        /// </summary>
        [DllImport(NativeLibraryName, EntryPoint = "GradientFill_Fill",
            CallingConvention = CallingConvention.Cdecl)]
        private static extern bool GradientFill_Fill(GradientFillParameters p, float[] data, float[]? mask, float[]? output, float[]? outputMask, InteropBridge bridge);

        /// <summary>
        /// Gradient fill map, plus optional mask.
        /// </summary>
        /// <param name="params">The parameters.</param>
        /// <param name="input">Input data/mask.</param>
        /// <param name="result">Resultant fill.</param>
        /// <returns>The native fill's result.</returns>
        internal static bool FillGradient(GradientFillParameters @params, (Map input, Map? mask) input, out (Map result, Map resultMask) result)
        {
            // Whatever resolution the caller set is overwritten, so the native call always sees
            // the input map's size.
            @params.Resolution = input.input.Resolution;
            result = (new Map(input.input.Resolution, 1), new Map(input.input.Resolution, 1));
            // Both outputs are cleared before the fill, so any cell the native fill does not write
            // keeps the cleared value.
            result.result.Clear();
            result.resultMask.Clear();
            return GradientFill_Fill(@params, input.input.Data, input.mask?.Data, result.result.Data, result.resultMask.Data, InteropBridge.defaultInteropBridge);
        }

        /// <summary>
        /// Gradient fill map.
        /// </summary>
        /// <param name="params">The parameters.</param>
        /// <param name="input">Input data.</param>
        /// <param name="result">Resultant fill.</param>
        /// <returns>The native fill's result.</returns>
        internal static bool FillGradient(GradientFillParameters @params, Map input, out Map result)
        {
            // As in the masked overload, the caller's resolution is replaced by the input's.
            @params.Resolution = input.Resolution;
            result = new Map(input.Resolution, 1);
            result.Clear();
            // With no mask and no mask output, the native call fills only result.
            return GradientFill_Fill(@params, input.Data, null, result.Data, null, InteropBridge.defaultInteropBridge);
        }

        /// <summary>
        /// Gradient fill parameters/controls.
        /// </summary>
        internal struct GradientFillParameters
        {
            /// <summary>
            /// Resulting resolution.
            /// </summary>
            internal Resolution Resolution;

            /// <summary>
            /// Gradient angle.
            /// </summary>
            internal float Angle;

            /// <summary>
            /// Gradient offset.
            /// </summary>
            internal float Offset;

            /// <summary>
            /// Gradient scale.
            /// </summary>
            internal float Scale;

            /// <summary>
            /// Gradient fall-off.
            /// </summary>
            internal float Falloff;

            /// <summary>
            /// Gradient strength.
            /// </summary>
            internal float Strength;

            /// <summary>
            /// Number of steps.
            /// </summary>
            internal int Steps;
        }
    }
}
