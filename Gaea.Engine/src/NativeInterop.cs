/*
 * Runs the native parallel particle-erosion simulation on a copy of a heightmap and returns the
 * eroded height along with water, sediment, flow and deflection maps. Erode allocates every output
 * buffer on the managed side and passes them, with the shared default interop bridge, to the
 * native entry point. It then packages the filled maps into a tuple whether or not the native call
 * reports success.
 */
using System.Runtime.InteropServices;

using DalsaTec.Gaea.Engine;

using Parameters = DalsaTec.Gaea.Engine.SyclFunctions.ParallelErosion.Parameters;

/// <summary>
/// C++/native library bridges (wrappers).
/// </summary>
internal static partial class NativeInterop
{
    /// <summary>
    /// Every DllImport in the partial NativeInterop class resolves against this one library name,
    /// so changing it redirects every native bridge at once.
    /// </summary>
    private const string NativeLibraryName = "Gaea.Native.dll";

    /// <summary>
    /// Native progress report callback.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void ProgressCallback(double progress);

    /// <summary>
    /// Native cancellation query callback.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate bool CancelCallback();

    /// <summary>
    /// Parallel erosion simulation bridge.
    /// </summary>
    internal static class ErosionInterop
    {
        /// <summary>
        /// Arrays are matched by position, so the managed arguments must follow this exact order;
        /// hardness is nullable and may be sent as a null array.
        /// </summary>
        [DllImport(NativeLibraryName, EntryPoint = "ParallelErosion_Erode",
            CallingConvention = CallingConvention.Cdecl)]
        private static extern bool ParallelErosion_Erode(Parameters p, float[] height,
            float[]? hardness, float[] water, float[] sediment,
            float[] deflectionX, float[] deflectionY,
            InteropBridge bridge);

        /// <summary>
        /// Simulate erosion by particles in parallel.
        /// </summary>
        /// <param name="p">The parameters.</param>
        /// <param name="heightmap">The input heightmap.</param>
        /// <param name="outputMap">The output heightmap with the erosion simulation applied.</param>
        /// <returns>True on success, false otherwise.</returns>
        internal static bool Erode(Parameters p, in (Map Height, Map? Hardness) heightmap, out (Map Height, Map Water, Map Sediment, Map Flow, Map Deflection) outputMap)
        {
            var b = InteropBridge.defaultInteropBridge;
            // The height is copied because the native call writes the eroded result into the array
            // it receives, which keeps the caller's map unchanged.
            var r = heightmap.Height.Copy();
            var h = heightmap.Hardness;
            var w = new Map(r.Resolution, 1, new float[1]);
            var s = new Map(r.Resolution, 1, new float[1]);
            var f = new Map(r.Resolution, 1);
            var df = new Map(r.Resolution, 1, new float[1]);
            // Buffers are passed in the native parameter order, with f in the deflectionX slot and
            // df in the deflectionY slot.
            var ok = ParallelErosion_Erode(p, r.Data, h?.Data, w.Data, s.Data, f.Data, df.Data, b);
            // The outputs are assigned even when ok is false, so callers must check the return
            // value before trusting the maps.
            outputMap = (r, w, s, f, df);
            return ok;
        }
    }
}
