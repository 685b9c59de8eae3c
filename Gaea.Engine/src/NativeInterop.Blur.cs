/*
 * Wraps two native blur routines: one takes a pass count and the other is a four-neighbour variant
 * without one. Each wrapper copies its input first, because the native functions overwrite the
 * array they are given, and then passes a BlurParameters value holding the resolution, radius and
 * passes. The channel overloads repeat the same call once per channel on a copied map, so a
 * three-channel map costs three native calls.
 */
using System.Runtime.InteropServices;

using DalsaTec.Gaea.Engine;

internal static partial class NativeInterop
{
    /// <summary>
    /// Container for blur bridges.
    /// </summary>
    internal static class BlurInterop
    {
        /// <summary>
        /// Both entry points blur the passed array in place and report success as a bool;
        /// BlurParameters is marshalled by value in its declared field order, which must stay in
        /// step with the native struct.
        /// </summary>
        [DllImport(NativeLibraryName, EntryPoint = "FastBlur_Process", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool FastBlur_Process(BlurParameters p, float[] map);

        [DllImport(NativeLibraryName, EntryPoint = "FastBlur4_Process",
            CallingConvention = CallingConvention.Cdecl)]
        private static extern bool FastBlur4_Process(BlurParameters p, float[] data);

        /// <summary>
        /// Fast/Chebyshev blur.
        /// </summary>
        /// <param name="mapToprocess">Data buffer.</param>
        /// <param name="res">Map resolution.</param>
        /// <param name="radius">Radius.</param>
        /// <param name="borderSize">Number of passes.</param>
        /// <returns>Blurred map data.</returns>
        internal static float[] Blur(float[] mapToprocess, Resolution res, float radius, int borderSize)
        {
            // Copying keeps mapToprocess unchanged; the blurred copy is returned even if
            // FastBlur_Process reports failure, since its return value is not checked.
            var data = GeneralExtensions.CopyFloats(mapToprocess);
            // borderSize is used as the pass count here.
            var param = new BlurParameters { Resolution = res, Amount = radius, Passes = borderSize };
            FastBlur_Process(param, data);
            return data;
        }

        /// <summary>
        /// Fast/Chebyshev blur in neighborhood of four.
        /// </summary>
        /// <param name="data">Data buffer.</param>
        /// <param name="resolution">Resolution.</param>
        /// <param name="radius">Blur radius.</param>
        /// <returns>Blurred output.</returns>
        internal static float[] Blur4(float[] data, Resolution resolution, float radius)
        {
            var processed = GeneralExtensions.CopyFloats(data);
            // Passes is left at its default of zero for the four-neighbour variant.
            var param = new BlurParameters { Resolution = resolution, Amount = radius };
            FastBlur4_Process(param, processed);
            return processed;
        }

        /// <summary>
        /// Fast/Chebyshev blur of every channel.
        /// </summary>
        /// <param name="mapToBlur">Map to blur.</param>
        /// <param name="radius">Blur radius.</param>
        /// <param name="borderSize">Number of passes.</param>
        /// <returns>Blurred output map.</returns>
        internal static Map BlurChannels(Map mapToBlur, float radius, int borderSize)
        {
            var channels = mapToBlur.NumberOfChannels;
            // Blurring happens on this copy only; each channel's Data array is handed to the
            // native call and changed in place.
            var copyMap  = mapToBlur.Copy();

            for (var i = 0; i < channels; i++)
            {
                // All channels share the map's resolution, so the parameters are identical on
                // every iteration.
                var param = new BlurParameters
                    { Resolution = mapToBlur.Resolution, Amount = radius, Passes = borderSize };
                // The native success flag is discarded, so a channel that fails still comes back
                // as part of the returned copy.
                _ = FastBlur_Process(param, copyMap[i].Data);
            }

            return copyMap;
        }

        /// <summary>
        /// Fast/Chebyshev blur in neighborhood of four, of every channel.
        /// </summary>
        /// <param name="mapToBlur">Map to blur.</param>
        /// <param name="radius">Blur radius.</param>
        /// <returns>Blurred output.</returns>
        internal static Map BlurChannels(Map mapToBlur, float radius)
        {
            var channels = mapToBlur.NumberOfChannels;
            var copyMap  = mapToBlur.Copy();
            for (var i = 0; i < channels; i++)
            {
                var param = new BlurParameters { Resolution = mapToBlur.Resolution, Amount = radius };
                // As in the pass-count overload, failures are ignored and Passes stays zero.
                _ = FastBlur4_Process(param, copyMap[i].Data);
            }

            return copyMap;
        }

        /// <summary>
        /// Blur parameters.
        /// </summary>
        internal struct BlurParameters
        {
            /// <summary>
            /// Map resolution.
            /// </summary>
            internal Resolution Resolution;

            /// <summary>
            /// Blur amount.
            /// </summary>
            internal float Amount;

            /// <summary>
            /// Number of passes.
            /// </summary>
            internal int Passes;
        }
    }
}
