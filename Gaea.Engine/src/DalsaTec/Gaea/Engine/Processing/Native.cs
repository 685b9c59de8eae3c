/*
 * Managed wrappers over cdecl entry points in Gaea.Native.dll for erosion, blur, river simulation,
 * mesh conversion and export, and expression evaluation. Most wrappers copy or allocate Map
 * buffers, hand their float arrays to native code that writes into them in place, pass
 * InteropBridge.defaultInteropBridge, and turn the native return into a bool, an exception or an
 * error string. Native meshes come back as raw pointers wrapped in MeshHandle, whose release
 * destroys the mesh, so later Save calls need a still-live handle. MathX assembles a text block of
 * variable declarations from the current build context and VariableStore and sends it alongside
 * each expression.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using System.Linq.Expressions;
using ErosionParameters = DalsaTec.Gaea.Engine.SyclFunctions.ParallelErosion.Parameters;
using Session = global::ProjectSession;
using Build = global::BuildOrchestrator;

namespace DalsaTec.Gaea.Engine.Processing;

internal static class Native
{
    private const string NativeLibrary = "Gaea.Native.dll";

    #region Nested Types

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate bool CancelDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void ProgressDelegate(double delta);

    internal static class ParallelErosion
    {
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool ParallelErosion_Erode(ErosionParameters p, float[]? elevation, float[]? rainMap, float[] outputA, float[] outputB, float[] outputC, float[] outputD, InteropBridge interopBridge);

        /// <summary>
        /// Elevation is copied so the caller's map is untouched; rain may be null and is then
        /// passed as a null array. The five output slots are filled from the copy and the four new
        /// single-channel maps in that order, and the native bool is returned as is.
        /// </summary>
        internal static bool Erode(ErosionParameters p, in (Map Elevation, Map Rain) input, out (Map Elevation, Map OutFlow, Map BurdenSediment, Map AproxWater, Map FlowSediment) output)
        {
            InteropBridge idkMan = InteropBridge.defaultInteropBridge;

            Map outMap = input.Elevation.Copy();
            Map? rainMap = input.Rain;
            Map outputB = new(outMap.Resolution, 1);
            // Each extra buffer is cleared before native code receives it, so cells the native
            // side does not write keep the cleared value.
            outputB.Clear();
            Map outputC = new(outMap.Resolution, 1);
            outputC.Clear();
            Map outputD = new(outMap.Resolution, 1);
            outputD.Clear();
            Map outputE = new(outMap.Resolution, 1);
            outputE.Clear();

            // Blittable float arrays are pinned for the call and passed as pointers to their data,
            // which is how native writes land in these Map buffers.
            bool success = ParallelErosion_Erode(p, outMap.Data, rainMap?.Data, outputB.Data, outputC.Data, outputD.Data, outputE.Data, idkMan);

            // Order matters: outputB becomes OutFlow, outputC BurdenSediment, outputD AproxWater
            // and outputE FlowSediment.
            output = new(outMap, outputB, outputC, outputD, outputE);
            return success;
        }
    }

    internal static class FastBlur
    {
        /// <summary>
        /// Structs default to sequential layout, so this field order is the layout native code
        /// reads.
        /// </summary>
        private struct Parameters
        {
            internal Resolution Resolution;

            internal float Radius;

            internal int Iterations;
        }

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool FastBlur_Process(Native.FastBlur.Parameters p, float[] map0);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool FastBlur4_Process(Native.FastBlur.Parameters p, float[] map0);

        /// <summary>
        /// Blurs a copy so map0 is left as it was; the copy is returned whatever the native bool
        /// says.
        /// </summary>
        internal static float[] Process(float[] map0, Resolution resolution, float radius, int iterations)
        {
            var outMap0 = map0.Copy();
            Native.FastBlur.Parameters parameters = new()
            {
                Resolution = resolution,
                Radius = radius,
                Iterations = iterations
            };
            Native.FastBlur.FastBlur_Process(parameters, outMap0);
            return outMap0;
        }

        /// <summary>
        /// Uses the FastBlur4 entry point; Iterations is not set and so stays at its default of
        /// zero.
        /// </summary>
        internal static float[] Process4(float[] map0, Resolution resolution, float radius)
        {
            var outMap0 = map0.Copy();
            Native.FastBlur.Parameters parameters = new()
            {
                Resolution = resolution,
                Radius = radius
            };
            Native.FastBlur.FastBlur4_Process(parameters, outMap0);
            return outMap0;
        }

        /// <summary>
        /// Copies the whole map once, then blurs each channel of the copy in place with identical
        /// parameters per channel.
        /// </summary>
        internal static Map Process(Map input, float radius, int iterations)
        {
            int channelCount = input.NumberOfChannels;
            var intermediaryBlur = input.Copy();
            for (int x = 0; x < channelCount; x += 1)
            {
                Native.FastBlur.Parameters parameters = new()
                {
                    Resolution = input.Resolution,
                    Radius = radius,
                    Iterations = iterations
                };
                Native.FastBlur.FastBlur_Process(parameters, intermediaryBlur[x].Data);
            }
            return intermediaryBlur;
        }

        /// <summary>
        /// Same per-channel loop as Process, but through FastBlur4 with Iterations left at zero.
        /// </summary>
        internal static Map Process4(Map input, float radius)
        {
            int channelCount = input.NumberOfChannels;
            var intermediaryBlur = input.Copy();
            for (int x = 0; x < channelCount; x += 1)
            {
                Native.FastBlur.Parameters parameters = new()
                {
                    Resolution = input.Resolution,
                    Radius = radius
                };
                Native.FastBlur.FastBlur4_Process(parameters, intermediaryBlur[x].Data);
            }
            return intermediaryBlur;
        }
    }

    internal static class Hydrologic
    {
        internal struct RiversParameters
        {
            internal Resolution Resolution;

            internal int Seed;

            internal float Width;

            internal float Depth;

            internal int HeadwatersQuantity;

            internal float WaterAmount;

            internal float VerticalErosion;

            /// <summary>
            /// I1 marshals this bool as a single byte; without it the default bool marshalling is
            /// four bytes and would shift the fields after it.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            internal bool RenderWaterSurface;

            internal int OctaveCorrection;
        }

        internal struct HydroFixParameters
        {
            internal Resolution Resolution;

            internal float VerticalErosion;
        }

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern NativeResult Rivers(Native.Hydrologic.RiversParameters p, float[] elevation, float[]? bounds, float[] A_Map0_, float[] A_Map1_, float[] A_Map2_, float[] A_Map3_, float[] A_Map4_, float[] A_Map5_, InteropBridge interopBridge);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern NativeResult HydrologicalCorrection(Native.Hydrologic.HydroFixParameters p, float[] map, InteropBridge interopBridge);

        /// <summary>
        /// Elevation is copied and edited in place; the three single-channel outputs and the
        /// three-channel mask map are passed without Clear. The mask map's R, G and B channels go
        /// as three separate arrays, so native code sees six plain float buffers. Returns true only
        /// for NativeResult.Success.
        /// </summary>
        internal static bool Rivers(Native.Hydrologic.RiversParameters p, in (Map Elevation, Map? Bounds) input, out (Map Elevation, Map OutFlow, Map BurdenSediment, Map AproxWater, Map Masks) output)
        {
            InteropBridge idkMan = InteropBridge.defaultInteropBridge;

            Map outMap = input.Elevation.Copy();
            Map? boundsMap = input.Bounds;

            Map outputA = new(outMap.Resolution, 1);
            Map outputB = new(outMap.Resolution, 1);
            Map outputC = new(outMap.Resolution, 1);
            Map outputD = new(outMap.Resolution, 3);

            NativeResult result = Native.Hydrologic.Rivers(p, outMap.Data, boundsMap?.Data, outputA.Data, outputB.Data, outputC.Data, outputD.R.Data, outputD.G.Data, outputD.B.Data, idkMan);

            output = new(outMap, outputA, outputB, outputC, outputD);
            return result == NativeResult.Success;
        }

        /// <summary>
        /// output is assigned the copy before the call, so it holds whatever native code left in it
        /// even when false is returned.
        /// </summary>
        internal static bool HydrologicalCorrection(Native.Hydrologic.HydroFixParameters p, in Map input, out Map output)
        {
            InteropBridge idkMan = InteropBridge.defaultInteropBridge;

            output = input.Copy();

            NativeResult result = Native.Hydrologic.HydrologicalCorrection(p, output.Data, idkMan);
            return result == NativeResult.Success;
        }
    }

    internal static class MeshPort
    {
        /// <summary>
        /// Sequential layout of three uint fields, matching a native struct of three 32-bit
        /// unsigned values in the same order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct Triangle
        {
            internal uint A;
            internal uint B;
            internal uint C;

            internal Triangle(uint a, uint b, uint c)
            {
                A = a;
                B = b;
                C = c;
            }
        }

        /// <summary>
        /// Passing true to the base makes the handle owned, so the runtime calls ReleaseHandle when
        /// it is disposed or finalized; zero and -1 count as invalid and are not released.
        /// </summary>
        internal sealed class MeshHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
            private static extern void MeshPort_Destroy(IntPtr mesh, InteropBridge interopBridge);

            internal MeshHandle(IntPtr handle) : base(true)
            {
                SetHandle(handle);
            }

            /// <summary>
            /// Exceptions from the native destroy call are caught and logged, and false is reported
            /// to the SafeHandle machinery instead of propagating.
            /// </summary>
            protected override bool ReleaseHandle()
            {
                try
                {
                    MeshPort_Destroy(handle, InteropBridge.defaultInteropBridge);
                    return true;
                }
                catch
                {
                    Serilog.Log.Error("Failed to release mesh");
                    return false;
                }
            }
        }

        /// <summary>
        /// Field order and the five one-byte bools define the layout native export code reads;
        /// unset flags stay false.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ExportParameters
        {
            internal Vector2 TopLeft;
            internal Vector2 BottomRight;
            internal float Scale;
            internal UVOrigin UVOrigin;
            [MarshalAs(UnmanagedType.I1)] internal bool Centered;
            [MarshalAs(UnmanagedType.I1)] internal bool ExportNormals;
            [MarshalAs(UnmanagedType.I1)] internal bool ExportUVs;
            [MarshalAs(UnmanagedType.I1)] internal bool ExportAsQuads;
            [MarshalAs(UnmanagedType.I1)] internal bool BinaryFormat;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Parameters
        {
            internal Resolution Resolution;
            internal float HeightmapWidth;
            internal float HeightmapHeight;
            internal int NormalSmoothingIterations;
            [MarshalAs(UnmanagedType.I1)] internal bool GenerateNormals;
        }

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr MeshPort_Load(string path, InteropBridge interopBridge);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool MeshPort_Save(string? path, IntPtr mesh, MeshPort.ExportParameters p, InteropBridge interopBridge);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr MeshPort_HeightmapToMesh(float[]? heightmap, MeshPort.Parameters p, InteropBridge interopBridge);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr MeshPort_HeightmapToMeshWithAdaptiveSubdivision(float[]? heightmap, MeshPort.Parameters p, InteropBridge interopBridge);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr MeshPort_TrianglesToMesh(Vector3[] vertices, uint vertexCount, MeshPort.Triangle[] triangles, uint triangleCount, Resolution resolution, bool retopology, InteropBridge interopBridge);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr MeshPort_PointCloudToMesh(Vector3[] points, uint pointCount, bool generateNormals, InteropBridge interopBridge);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool MeshPort_SavePointCloud(string? path, Vector3[] masks, uint pointCount, MeshPort.ExportParameters p, InteropBridge interopBridge);

        /// <summary>
        /// A zero pointer means the native load failed and becomes an exception; otherwise
        /// ownership passes to the returned MeshHandle.
        /// </summary>
        internal static MeshPort.MeshHandle Load(string path)
        {
            IntPtr mesh = MeshPort_Load(path, InteropBridge.defaultInteropBridge);
            if (mesh == IntPtr.Zero)
            {
                throw new InvalidOperationException("Failed to load mesh");
            }
            return new(mesh);
        }

        /// <summary>
        /// Throws for an invalid handle. Equal corners, including both left at default, are widened
        /// to a unit square: (0,0) and (0,0) become (0,0) and (1,1). BinaryFormat is not set and
        /// stays false.
        /// </summary>
        internal static bool Save(string path, MeshPort.MeshHandle mesh, float scale = 1f, bool centered = false, bool exportNormals = false, bool asQuads = false, bool exportUvs = false, UVOrigin uVOrigin = UVOrigin.TopLeft, Vector2 topLeft = default, Vector2 bottomRight = default)
        {
            if (mesh.IsInvalid)
            {
                throw new InvalidOperationException("Cannot save invalid mesh");
            }
            if (bottomRight == topLeft)
            {
                bottomRight = topLeft + new Vector2(1, 1);
            }
            MeshPort.ExportParameters p = new()
            {
                TopLeft = topLeft,
                BottomRight = bottomRight,
                Scale = scale,
                Centered = centered,
                ExportNormals = exportNormals,
                ExportUVs = exportUvs,
                UVOrigin = uVOrigin,
                ExportAsQuads = asQuads
            };
            bool success = MeshPort_Save(path, mesh.DangerousGetHandle(), p, InteropBridge.defaultInteropBridge);
            return success;
        }

        internal static MeshPort.MeshHandle HeightmapToMesh(Map input, bool generateNormals = false, int normalSmoothingIterations = 0)
        {
            // Physical width and height come from the session terrain, not from the map; only the
            // grid resolution comes from input.
            MeshPort.Parameters p = new()
            {
                Resolution = input.Resolution,
                HeightmapWidth = Session.Terrain.Width,
                HeightmapHeight = Session.Terrain.Height,
                GenerateNormals = generateNormals,
                NormalSmoothingIterations = normalSmoothingIterations
            };
            IntPtr intPtr = MeshPort_HeightmapToMesh(input.Data, p, InteropBridge.defaultInteropBridge);
            if (intPtr == IntPtr.Zero)
            {
                throw new InvalidOperationException("Error converting heightmap to mesh");
            }
            return new MeshPort.MeshHandle(intPtr);
        }

        /// <summary>
        /// Same parameters as HeightmapToMesh, sent to the adaptive-subdivision entry point; a zero
        /// pointer becomes an exception.
        /// </summary>
        internal static MeshPort.MeshHandle HeightmapToMeshWithAdaptiveResolution(Map input, bool generateNormals = false, int normalSmoothingIterations = 0)
        {
            MeshPort.Parameters p = new()
            {
                Resolution = input.Resolution,
                HeightmapWidth = Session.Terrain.Width,
                HeightmapHeight = Session.Terrain.Height,
                GenerateNormals = generateNormals,
                NormalSmoothingIterations = normalSmoothingIterations
            };
            IntPtr intPtr = MeshPort_HeightmapToMeshWithAdaptiveSubdivision(input.Data, p, InteropBridge.defaultInteropBridge);
            if (intPtr == IntPtr.Zero)
            {
                throw new InvalidOperationException("Error converting heightmap to mesh with adaptive subdivision");
            }
            return new MeshPort.MeshHandle(intPtr);
        }

        internal static MeshPort.MeshHandle TrianglesToMesh(Vector3[] vertices, MeshPort.Triangle[] triangles, Resolution resolution, bool retopology)
        {
            // Array lengths are cast to uint for the native counts.
            IntPtr intPtr = MeshPort_TrianglesToMesh(vertices, (uint)vertices.Length, triangles, (uint)triangles.Length, resolution, retopology, InteropBridge.defaultInteropBridge);
            if (intPtr == IntPtr.Zero)
            {
                throw new InvalidOperationException("Error converting triangles to mesh");
            }
            return new MeshPort.MeshHandle(intPtr);
        }

        internal static MeshPort.MeshHandle PointCloudToMesh(Vector3[] points, bool generateNormals)
        {
            IntPtr intPtr = MeshPort_PointCloudToMesh(points, (uint)points.Length, generateNormals, InteropBridge.defaultInteropBridge);
            if (intPtr == IntPtr.Zero)
            {
                throw new InvalidOperationException("Error converting point cloud to mesh");
            }
            return new MeshPort.MeshHandle(intPtr);
        }

        /// <summary>
        /// Applies the same unit-square widening as Save when the corners are equal. Normal, UV and
        /// quad flags stay false, so only scale, centering, bounds and binary format reach native
        /// code.
        /// </summary>
        internal static bool SavePointCloud(string path, Vector3[] coordinates, float scale = 1f, bool centered = false, bool binary = false, Vector2 topLeft = default, Vector2 bottomRight = default)
        {
            if (bottomRight == topLeft)
            {
                bottomRight = topLeft + new Vector2(1, 1);
            }
            MeshPort.ExportParameters p = new()
            {
                TopLeft = topLeft,
                BottomRight = bottomRight,
                Scale = scale,
                Centered = centered,
                BinaryFormat = binary
            };
            // ToArray sends a new array holding the same points rather than the caller's.
            return MeshPort_SavePointCloud(path, coordinates.ToArray(), (uint)coordinates.Length, p, InteropBridge.defaultInteropBridge);
        }
    }

    internal static class MathX
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        internal struct Parameters
        {
            internal Resolution Resolution;
            [MarshalAs(UnmanagedType.I1)] internal bool NormalizedCoordinates;
        }

        /// <summary>
        /// Returns a pointer to a native error message, or zero when there is none.
        /// </summary>
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr MathX_Compute(string expression, string varDecl, float[]? A_Map0_, float[]? A_Map1_, float[]? A_Map2_, float[]? A_Map3_, Native.MathX.Parameters p, InteropBridge interopBridge);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr MathX_Function(out float fn, string expression, string varDecl);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MathX_FreeErrorMessage(IntPtr errorMsg);

        /// <summary>
        /// Zero maps to an empty string, which callers take as no error. The ANSI text is copied
        /// into a managed string before the native buffer is freed, so the order of these two steps
        /// matters. The regex then strips a prefix such as ErrorException(3;" from the message.
        /// </summary>
        private static string ExtractErrorMessage(IntPtr errorMsgPtr)
        {
            if (errorMsgPtr == IntPtr.Zero)
            {
                return "";
            }
            string? errorMsg = Marshal.PtrToStringAnsi(errorMsgPtr);
            Native.MathX.MathX_FreeErrorMessage(errorMsgPtr);
            string pattern = "ErrorException\\(\\d;\"";
            return Regex.Replace(errorMsg!, pattern, string.Empty);
        }

        /// <summary>
        /// Allocates a single-channel output at p.Resolution and returns the cleaned error text,
        /// empty when native code reports none. The four array slots receive output.Data followed
        /// by the three input maps in that order, with absent inputs passed as null.
        /// </summary>
        internal static string Compute(string expression, in (Map? A_Map0_, Map? A_Map1_, Map? A_Map2_) input, out Map output, Native.MathX.Parameters p)
        {
            output = new Map(p.Resolution, 1);
            string variables = BuildVariables();

#pragma warning disable format
            return ExtractErrorMessage(Native.MathX.MathX_Compute(expression, variables, output.Data, input.A_Map0_?.Data, input.A_Map1_?.Data, input.A_Map2_?.Data, p, InteropBridge.defaultInteropBridge));
#pragma warning restore format
        }

        /// <summary>
        /// Produces one declaration per line, each ending in a semicolon and newline, for the
        /// native expression compiler.
        /// </summary>
        internal static string BuildVariables()
        {
            string variables = "";
            variables += "int MAPRESOLUTION = " + $"{Build.CurrentContext.Resolution.X};\n";
            // Invariant culture keeps a dot as decimal separator; a resolution X of 1024 gives
            // float MAPEDGESCALE = 0.0009765625;
            variables = variables + "float MAPEDGESCALE = " + (1f / Build.CurrentContext.Resolution.X).ToString(CultureInfo.InvariantCulture) + ";\n";
            foreach (KeyValuePair<string, Variable> v in VariableStore.Variables)
            {
                try
                {
                    // Store entries are written as name = value with no type prefix; bool.ToString
                    // yields True or False, and Int and Slider values go through int.Parse of
                    // their text. Types not listed produce no line.
                    switch (v.Value.Type)
                    {
                        case VarType.Bool:
                            variables = variables + v.Value.Name + " = " + ((bool)v.Value.Value).ToString() + ";\n";
                            break;
                        case VarType.Int:
                            variables = variables + v.Value.Name + " = " + int.Parse(v.Value.Value.ToString()) + ";\n";
                            break;
                        case VarType.Decimal:
                            variables = variables + v.Value.Name + " = " + ((float)v.Value.Value).ToString(CultureInfo.InvariantCulture) + ";\n";
                            break;
                        case VarType.Slider:
                            variables = variables + v.Value.Name + " = " + int.Parse(v.Value.Value.ToString()) + ";\n";
                            break;
                    }
                }
                catch (System.Exception)
                {
                    Serilog.Log.Error("Failed to parse variable " + v.Key);
                }
            }
            return variables;
        }

        /// <summary>
        /// The native call writes the value through the out float and returns an error pointer,
        /// which is turned into text and freed.
        /// </summary>
        internal static float Function(string expression, string varDecl, out string error)
        {
            float result;
            IntPtr errorMsgPtr = Native.MathX.MathX_Function(out result, expression, varDecl);
            error = Native.MathX.ExtractErrorMessage(errorMsgPtr);
            return result;
        }

        /// <summary>
        /// Same evaluation with the error text discarded, so a failure is seen only through the
        /// returned value.
        /// </summary>
        internal static float Function(string expression, string varDecl)
        {
            return Native.MathX.Function(expression, varDecl, out string _);
        }

        /// <summary>
        /// Appends x to the declarations as a float variable named x.
        /// </summary>
        internal static float Function(string expression, out string error, float x = 0f)
        {
            float result;
            // Starts from the full variable block so expressions can use MAPRESOLUTION,
            // MAPEDGESCALE and store variables; x=0.5 adds float x = 0.5;
            string variables = Native.MathX.BuildVariables();
            variables += "float x = " + x.ToString(CultureInfo.InvariantCulture) + ";\n";
            IntPtr errorMsgPtr = Native.MathX.MathX_Function(out result, expression, variables);
            error = Native.MathX.ExtractErrorMessage(errorMsgPtr);
            return result;
        }

        /// <summary>
        /// Convenience overload that evaluates with the built variables and x but drops the error
        /// text.
        /// </summary>
        internal static float Function(string expression, float x = 0f)
        {
            return Native.MathX.Function(expression, out string _, x);
        }
    }

    #endregion
}
