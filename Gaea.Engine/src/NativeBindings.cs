/*
 * Wraps the native engine library in managed helpers grouped by feature: erosion, blur, hydrology,
 * mesh import/export, math expressions, lakes, gradient fills and blob fills. Most wrappers copy
 * the caller's input map, allocate fresh output maps at the same resolution, pass the raw float
 * arrays to one native export, and return the maps in a tuple with a success flag. Mesh functions
 * instead return a native pointer, which is wrapped in a `MeshHandle` so the native mesh is
 * destroyed when the handle is released. Every call gets `InteropBridge.defaultInteropBridge` as
 * its last argument, and expression calls also pass the text that `BuildVariableDeclarations`
 * builds.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using DalsaTec.Gaea.Engine;
using Serilog;
using Microsoft.Win32.SafeHandles;

/// <summary>
///     The single P/Invoke surface for the native-engine calls. One static class per
///     native domain; each holds its own `[DllImport]` declarations, the structs they take
///     and the methods that call into them.
/// </summary>
internal static class NativeBindings
{
    /// <summary>
    /// Every `DllImport` below resolves against this one library name, so all exports must live in
    /// the same native binary.
    /// </summary>
    private const string DllName = "Gaea.Native.dll";

    internal static class ParallelErosion2
    {
        /// <summary>
        /// A `bool` return with no `MarshalAs` is marshalled as a 4-byte Win32 BOOL, so the native
        /// side must return a full int-sized value. The output arrays are pinned for the call, and
        /// the native side writes into them in place.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern bool ParallelErosion_Erode(
            DalsaTec.Gaea.Engine.SyclFunctions.ParallelErosion.Parameters parameters // copying by value so we avoid marshalling overhead
            , float[] inputMap
            , float[]? inputControl
            , float[] outputCarve
            , float[] outputTrap
            , float[] outputFlow
            , float[] outputHydroMap
            , InteropBridge interopBridge
        );

        /// <summary>
        ///     Executes the erosion process.
        /// </summary>
        /// <param name="parameters">
        ///     The erosion parameters.
        /// </param>
        /// <param name="inputs">
        ///     The input map and the optional control map.
        /// </param>
        /// <param name="outputs">
        ///     The eroded map with its carve, trap, flow and hydro maps.
        /// </param>
        /// <returns>
        ///     True if it succeeds, false if it fails.
        /// </returns>
        internal static bool Erode(
            DalsaTec.Gaea.Engine.SyclFunctions.ParallelErosion.Parameters parameters,
            in (Map, Map?) inputs,
            out (Map map, Map carve, Map trap, Map flow, Map hydroMap) outputs)
        {
            // Each call in this class takes the bridge by value as its last argument, after the
            // data buffers.
            InteropBridge interopBridge = InteropBridge.defaultInteropBridge;

            // The input is copied because native code writes the eroded heights back into this
            // buffer, and the caller's map must stay unchanged. The control map is not copied,
            // since it is only read.
            var inputMap = inputs.Item1.Copy();
            var inputControl = inputs.Item2;
            // The output maps are allocated here at the input's resolution with one channel each,
            // so native code can fill the arrays at the size it expects.
            var outputCarve = new Map(inputMap.Resolution, 1, new float[1]);
            var outputTrap = new Map(inputMap.Resolution, 1, new float[1]);
            var outputFlow = new Map(inputMap.Resolution, 1);
            var outputHydroMap = new Map(inputMap.Resolution, 1, new float[1]);

            // Arguments are passed in the exact order the native signature declares. Swapping two
            // same-typed float arrays would still compile but would fill the wrong maps.
            var success = ParallelErosion_Erode(
                parameters,
                inputMap.Data,
                inputControl?.Data,
                outputCarve.Data,
                outputTrap.Data,
                outputFlow.Data,
                outputHydroMap.Data,
                interopBridge);

            // The outputs are assigned whether or not the call succeeded, so on failure the caller
            // still gets maps holding whatever native code left in them. The first item is the
            // input copy, now eroded.
            outputs = (inputMap, outputCarve, outputTrap, outputFlow, outputHydroMap);
            return success;
        }
    }

    internal static class FastBlur
    {
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern bool FastBlur_Process(FastBlurParameters param, float[] inputMap);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern bool FastBlur4_Process(FastBlurParameters param, float[] input);

        /// <summary>
        /// The single-channel array blur is run `passes` times with radius `s`. `r` must describe
        /// the array's width and height, because native code indexes the buffer by that size.
        /// </summary>
        internal static float[] Blur(float[] inputMap, Resolution r, float s, int passes)
        {
            // `ToArray` makes a fresh copy, so the blur happens in place on that copy and the
            // caller's array is untouched. The native return value is not used, and the copy is
            // returned either way.
            var outputMap = inputMap.ToArray();
            FastBlur_Process(new FastBlurParameters { Size = r, Radius = s, Passes = passes }, outputMap);
            return outputMap;
        }

        /// <summary>
        /// `Passes` is not set here, so the struct carries its default of zero to
        /// `FastBlur4_Process`.
        /// </summary>
        internal static float[] Blur4(float[] inputMap, Resolution r, float s)
        {
            var outputMap = inputMap.ToArray();
            FastBlur4_Process(new FastBlurParameters { Size = r, Radius = s }, outputMap);
            return outputMap;
        }

        /// <summary>
        /// Each channel of a multi-channel map is blurred separately with the same parameters. All
        /// channels share the map's resolution, so one parameter set fits every channel.
        /// </summary>
        internal static Map BlurMap(Map inputMap, float s, int passes)
        {
            var numChannels = inputMap.NumberOfChannels;
            var outputMap = inputMap.Copy();
            // Each `outputMap[i].Data` is one channel's buffer of the copy, blurred in place. A
            // map with zero channels comes back as an unblurred copy.
            for (var i = 0; i < numChannels; i += 1)
            {
                FastBlur_Process(new FastBlurParameters { Size = inputMap.Resolution, Radius = s, Passes = passes }, outputMap[i].Data);
            }

            return outputMap;
        }

        /// <summary>
        /// Works like `BlurMap` but calls the `FastBlur4` export, with `Passes` left at zero.
        /// </summary>
        internal static Map BlurMap4(Map inputMap, float s)
        {
            var numChannels = inputMap.NumberOfChannels;
            var outputMap = inputMap.Copy();
            for (int i = 0; i < numChannels; i += 1)
            {
                FastBlur4_Process(new FastBlurParameters { Size = inputMap.Resolution, Radius = s }, outputMap[i].Data);
            }

            return outputMap;
        }

        /// <summary>
        /// There is no `StructLayout` attribute, but C# structs default to sequential layout. The
        /// field order therefore sets the by-value layout that native code reads and must match the
        /// native struct.
        /// </summary>
        internal struct FastBlurParameters
        {
            internal Resolution Size;
            internal float Radius;
            internal int Passes;
        }
    }

    internal static class Hydrology
    {
        /// <summary>
        /// `[Out]` on `flux` makes the marshaller copy the Vector3 elements back into the managed
        /// array after the call. The plain float arrays are pinned and written directly.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern NativeResult Rivers(
            RiversParameters param,
            float[] inputMap,
            float[]? inputControl,
            float[] outputRiver,
            float[] outputSources,
            float[] outputSlopeBlur,
            float[] outputErosionR,
            float[] outputErosionG,
            float[] outputErosionB,
            [Out] Vector3[] flux,
            InteropBridge interopBridge
        );

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern NativeResult HydrologicalCorrection(
            HydrologyParameters param,
            float[] outputMap,
            InteropBridge interopBridge
        );

        /// <summary>Calculates rivers generation.</summary>
        /// <param name="param">Parameters.</param>
        /// <param name="inputMaps">Input map and optional control map.</param>
        /// <param name="outputMaps">Resulting maps and flux.</param>
        /// <returns>Result.</returns>
        internal static bool ComputeRivers(
            RiversParameters param,
            in (Map main, Map? control) inputMaps,
            out (Map final, Map outputRiver, Map outputSource, Map outputSlopeBlur, Map outputErosion, PoolArray<Vector3> outputFlux) outputMaps)
        {
            InteropBridge interopBridge = InteropBridge.defaultInteropBridge;

            var main = inputMaps.main.Copy();
            var control = inputMaps.control;

            var river = new Map(main.Resolution, 1);
            var sources = new Map(main.Resolution, 1);
            var slopeBlur = new Map(main.Resolution, 1);
            var erosion = new Map(main.Resolution, 3);

            // The caller's `AspectRatio` is always overwritten with the project terrain's height
            // divided by its width. `param` is a value copy, so the caller's struct keeps its own
            // value.
            param.AspectRatio = ProjectSession.Terrain.Height / ProjectSession.Terrain.Width;

            // The flux buffer holds `CustomCount` elements only when `UseCustomCount` is true;
            // otherwise it is empty, with zero elements.
            PoolArray<Vector3> flux = new PoolArray<Vector3>(param.UseCustomCount ? param.CustomCount : 0);

            // The three-channel erosion map is passed as separate R, G and B arrays, matching the
            // three erosion outputs of the native signature.
            var ret = Rivers(
                param,
                main.Data,
                control?.Data,
                river.Data,
                sources.Data,
                slopeBlur.Data,
                erosion.R.Data, erosion.G.Data, erosion.B.Data,
                flux.Data,
                interopBridge
            );

            // As with erosion, the tuple is filled even when the native result is not `Success`.
            // The caller receives the pooled flux array, whose disposal the caller handles.
            outputMaps = (main, river, sources, slopeBlur, erosion, flux);
            return ret == NativeResult.Success;
        }

        /// <summary>
        ///     Apply a little bit of hydrological corrections to make rains shadows and sea depts more realistic.
        /// </summary>
        /// <param name="param">
        ///     Parameters.
        /// </param>
        /// <param name="height">
        ///     Height map.
        /// </param>
        /// <param name="output">
        ///     Corrected height map.
        /// </param>
        /// <returns>
        ///     Result.
        /// </returns>
        internal static bool CorrectHydrology(
            HydrologyParameters param,
            in Map height,
            out Map output)
        {
            InteropBridge interopBridge = InteropBridge.defaultInteropBridge;

            // The copy is assigned to `output` before the native call, which corrects it in place.
            // A failed call still leaves `output` set to the copy.
            output = height.Copy();

            var ret = HydrologicalCorrection(param, output.Data, interopBridge);

            return ret == NativeResult.Success;
        }

        /// <summary>
        /// The field order is the native by-value layout, so reordering or inserting fields breaks
        /// every field after the change.
        /// </summary>
        internal struct RiversParameters
        {
            internal Resolution Size;
            internal int Steps;
            internal float Depth;
            internal float Slope;
            internal int CustomCount;
            internal float Erosion;
            internal float Sediment;
            /// <summary>
            /// `I1` marshals this bool as a single byte. Without it the default 4-byte BOOL would
            /// shift `Seed` and every later field out of line with the native struct. The same
            /// holds for `UseCustomCount` and the other `I1` bools in this file.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            internal bool Smooth;
            internal int Seed;
            [MarshalAs(UnmanagedType.I1)]
            internal bool UseCustomCount;
            internal float AspectRatio;
        }

        internal struct HydrologyParameters
        {
            internal Resolution Size;
            internal float Strength;
        }
    }

    internal static class MeshPort
    {
        /// <summary>
        /// With no `CharSet` given, string arguments are marshalled as ANSI `char*`, so paths with
        /// characters outside the current code page may not reach native code intact.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr MeshPort_Load(string filePath, InteropBridge interopBridge);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern bool MeshPort_Save(string filePath, IntPtr meshHandle, SaveParameters settings, InteropBridge interopBridge);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr MeshPort_HeightmapToMesh(
            float[] heightmap,
            HeightmapMeshParameters settings,
            InteropBridge interopBridge
        );

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr MeshPort_HeightmapToMeshWithAdaptiveSubdivision(
            float[] heightmap,
            HeightmapMeshParameters settings,
            InteropBridge interopBridge
        );

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr MeshPort_TrianglesToMesh(
            Vector3[] vertices, uint vertexCount,
            MeshTriangle[] triangles, uint triangleCount,
            Vector2[]? texCoords,
            Resolution resolution, bool swapWindingOrder, InteropBridge interopBridge
        );

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr MeshPort_PointCloudToMesh(
            Vector3[] vertices,
            uint vertexCount, bool rectifyNormals, InteropBridge interopBridge
        );

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern bool MeshPort_SavePointCloud(
            string filePath,
            Vector3[] vertices,
            uint vertexCount,
            SaveParameters settings,
            InteropBridge interopBridge
        );

        /// <summary> Loads a mesh from a file. </summary>
        internal static MeshHandle Load(string filePath)
        {
            // A zero pointer means the load failed. The exception message comes from a localized
            // resource table, unlike the literal messages of the other mesh factories.
            var meshPtr = MeshPort_Load(filePath, InteropBridge.defaultInteropBridge);
            if (meshPtr == IntPtr.Zero)
                throw new InvalidOperationException(ResourceStrings.LookupString(9616));

            return new MeshHandle(meshPtr);
        }

        /// <summary> Saves a mesh to a file. </summary>
        internal static bool Save(string filePath, MeshHandle mesh, float scale = 1.0f,
                                  bool flipU = false, bool flipV = false, bool invert = false,
                                  bool mirror = false, UVOrigin uvOrigin = UVOrigin.TopLeft, Vector2 uvOffset = default, Vector2 uvScale = default)
        {
            // `IsInvalid` is true for a zero or -1 handle, including one already released.
            if (mesh.IsInvalid)
                throw new InvalidOperationException("Mesh handle is invalid");

            // When `uvOffset` and `uvScale` are equal, the scale becomes the offset plus (1, 1).
            // With both defaults at (0, 0), the scale becomes (1, 1). With both at (0.5, 0.5), it
            // becomes (1.5, 1.5). An offset of (0.25, 0) with the scale left at (0, 0) is not
            // equal, so a zero scale is kept.
            if (uvScale == uvOffset)
                uvScale = uvOffset + new Vector2(1, 1);

            var settings = new SaveParameters
            {
                UvOffset = uvOffset,
                UvScale = uvScale,
                Scale = scale,
                FlipU = flipU,
                FlipV = flipV,
                Mirror = mirror,
                Origin = uvOrigin,
                Invert = invert
            };

            // `DangerousGetHandle` passes the raw pointer without adding a reference to the
            // SafeHandle, so nothing in the marshalling keeps the mesh alive during the call.
            var saved = MeshPort_Save(filePath, mesh.DangerousGetHandle(), settings, InteropBridge.defaultInteropBridge);
            // This keeps `mesh` reachable until the native save returns. Otherwise the handle
            // could be finalized and the mesh destroyed while native code is still reading it.
            GC.KeepAlive(mesh);
            return saved;
        }

        /// <summary> Creates a heightmap mesh with simple triangularization. </summary>
        internal static MeshHandle HeightmapToMesh(Map heightmap, bool wrap = false, int subdivisions = 0)
        {
            // The mesh's world extent comes from the project terrain's width and height, while the
            // grid size comes from the heightmap's resolution.
            HeightmapMeshParameters settings = new HeightmapMeshParameters
            {
                Size = heightmap.Resolution,
                Width = ProjectSession.Terrain.Width,
                Height = ProjectSession.Terrain.Height,
                Wrap = wrap,
                Subdivisions = subdivisions
            };
            var meshPtr = MeshPort_HeightmapToMesh(heightmap.Data, settings, InteropBridge.defaultInteropBridge);
            if (meshPtr == IntPtr.Zero)
                throw new InvalidOperationException("Failed to create simple heightmap mesh");

            return new MeshHandle(meshPtr);
        }

        /// <summary> Creates a heightmap mesh with adaptive subdivision. </summary>
        internal static MeshHandle HeightmapToMeshAdaptive(Map heightmap, bool wrap = false, int subdivisions = 0)
        {
            HeightmapMeshParameters settings = new HeightmapMeshParameters
            {
                Size = heightmap.Resolution,
                Width = ProjectSession.Terrain.Width,
                Height = ProjectSession.Terrain.Height,
                Wrap = wrap,
                Subdivisions = subdivisions
            };
            var meshPtr = MeshPort_HeightmapToMeshWithAdaptiveSubdivision(heightmap.Data, settings, InteropBridge.defaultInteropBridge);
            if (meshPtr == IntPtr.Zero)
                throw new InvalidOperationException("Failed to create adaptive heightmap mesh");

            return new MeshHandle(meshPtr);
        }

        /// <summary> Create a mesh from vertices and triangles. </summary>
        internal static MeshHandle TrianglesToMesh(Vector3[] vertices, MeshTriangle[] triangles, Resolution resolution, bool swapWindingOrder)
        {
            // Counts are taken from the array lengths and cast to `uint`. `null` is passed for
            // texture coordinates, so this overload builds a mesh without UVs. The plain `bool
            // swapWindingOrder` is marshalled as a 4-byte BOOL.
            var meshPtr = MeshPort_TrianglesToMesh(vertices, (uint)vertices.Length, triangles, (uint)triangles.Length, null, resolution, swapWindingOrder, InteropBridge.defaultInteropBridge);

            if (meshPtr == IntPtr.Zero)
                throw new InvalidOperationException("Failed to create mesh");

            return new MeshHandle(meshPtr);
        }

        /// <summary> Creates a mesh from vertices, triangles and UVs. </summary>
        internal static MeshHandle TrianglesToMeshWithUvs(
            Vector3[] vertices,
            MeshTriangle[] triangles,
            Vector2[] uvs,
            Resolution resolution,
            bool swapWindingOrder
        )
        {
            var meshPtr = MeshPort_TrianglesToMesh(
                vertices,
                (uint)vertices.Length,
                triangles,
                (uint)triangles.Length,
                uvs,
                resolution,
                swapWindingOrder,
                InteropBridge.defaultInteropBridge
            );

            if (meshPtr == IntPtr.Zero)
                throw new InvalidOperationException("Failed to create Saved ReMesh mesh");

            return new MeshHandle(meshPtr);
        }

        /// <summary> Creates a mesh from a point cloud. </summary>
        internal static MeshHandle PointCloudToMesh(Vector3[] vertices, bool rectifyNormals)
        {
            // Works like the triangle factories: a zero pointer throws, and any other pointer is
            // owned by the returned handle.
            var meshPtr = MeshPort_PointCloudToMesh(vertices, (uint)vertices.Length, rectifyNormals, InteropBridge.defaultInteropBridge);
            if (meshPtr == IntPtr.Zero)
                throw new InvalidOperationException("Failed to create mesh from point cloud");

            return new MeshHandle(meshPtr);
        }

        /// <summary> Saves a point cloud to a file. </summary>
        internal static bool SavePointCloud(string filePath, Vector3[] vertices, float scale = 1.0f,
                                            bool flipU = false, bool smooth = false,
                                            Vector2 uvOffset = default, Vector2 uvScale = default)
        {
            if (uvScale == uvOffset)
                uvScale = uvOffset + new Vector2(1, 1);

            var settings = new SaveParameters
            {
                UvOffset = uvOffset,
                UvScale = uvScale,
                Scale = scale,
                FlipU = flipU,
                Smooth = smooth
            };

            // `Origin`, `FlipV`, `Mirror` and `Invert` are left at their defaults for point
            // clouds. The vertex array is copied before the call.
            return MeshPort_SavePointCloud(filePath, vertices.ToArray(), (uint)vertices.Length, settings, InteropBridge.defaultInteropBridge);
        }

        #region Structs

        /// <summary>
        /// The three `uint` vertex indices are laid out sequentially, which gives the 12-byte
        /// triangle record that the native triangle export reads from the array.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct MeshTriangle
        {
            internal uint VertexA, VertexB, VertexC;
            internal MeshTriangle(uint a, uint b, uint c)
            {
                this.VertexA = a;
                this.VertexB = b;
                this.VertexC = c;
            }
        }

        /// <summary>   Destroys a mesh and frees memory. </summary>
        internal sealed class MeshHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            /// <summary>
            /// Owns one native mesh pointer. The base class treats zero and -1 as invalid, so a
            /// released or empty handle is never passed to `MeshPort_Destroy`.
            /// </summary>
            [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
            static extern void MeshPort_Destroy(IntPtr meshHandle, InteropBridge interopBridge);

            /// <summary>
            /// `true` makes the handle own the pointer, so `ReleaseHandle` runs on `Dispose` or
            /// finalization.
            /// </summary>
            internal MeshHandle(IntPtr ptr) : base(true) { SetHandle(ptr); }

            /// <summary>
            /// Runs at most once per handle, from dispose or the finalizer. Native destroy errors
            /// are logged, and the method reports success in both paths.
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
                    // The catch returns true as well, so a failing native destroy is only logged
                    // and does not surface as a release failure.
                    Log.Error($"Failed to destroy SafeMeshHandle");
                    return true;
                }
            }
        }

        /// <summary>
        /// Parameters for heightmap meshing.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct HeightmapMeshParameters
        {
            /// <summary>
            /// The order and sizes of these fields must match the native struct. `Wrap` is last and
            /// marshalled as one byte.
            /// </summary>
            internal Resolution Size;
            internal float Width;
            internal float Height;
            internal int Subdivisions;
            [MarshalAs(UnmanagedType.I1)]
            internal bool Wrap;
        }

        /// <summary>
        /// Defines export settings including UV mapping parameters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct SaveParameters
        {
            /// <summary>
            /// The two `Vector2` fields come first, so the float fields, the enum and the five
            /// one-byte flags follow in exactly this sequence in the native struct.
            /// </summary>
            internal Vector2 UvOffset;
            internal Vector2 UvScale;

            internal float Scale;
            internal UVOrigin Origin;
            [MarshalAs(UnmanagedType.I1)] internal bool FlipU;
            [MarshalAs(UnmanagedType.I1)] internal bool FlipV;
            [MarshalAs(UnmanagedType.I1)] internal bool Mirror;
            [MarshalAs(UnmanagedType.I1)] internal bool Invert;
            [MarshalAs(UnmanagedType.I1)] internal bool Smooth;
        }

        #endregion
    }

    internal static class MathExpression
    {
        /// <summary>
        /// The returned pointer is an error message owned by the native library, or zero on
        /// success. It must go through `ConvertFromStringPtr` so the native buffer gets freed.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr MathX_Compute(
            string expression,
            string info,
            float[] output,
            float[]? inputR,
            float[]? inputG,
            float[]? inputB,
            MathParameters parameters,
            InteropBridge interopBridge);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr MathX_Function(out float result, string function, string variables);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern void MathX_FreeErrorMessage(IntPtr message);

        /// <summary>
        /// A native message pointer becomes a managed string. A zero pointer gives the empty
        /// string, and any other pointer is read once and then freed, so the same pointer must
        /// never be passed here twice.
        /// </summary>
        static string ConvertFromStringPtr(IntPtr inputMessage)
        {
            if (inputMessage == IntPtr.Zero)
            {
                return "";
            }

            // The text is copied into a managed string before the native buffer is freed on the
            // next line. Reversing these two steps would read freed memory.
            var message = Marshal.PtrToStringAnsi(inputMessage);
            MathX_FreeErrorMessage(inputMessage);

            // In a regular C# string this is the regex `\x1b\[[0-9;]*m`, which matches ANSI
            // terminal colour escape sequences such as ESC[31m. Only the readable message text is
            // kept.
            string mask = "\\x1b\\[[0-9;]*m";

            // Remove all occurrences of the mask
            return System.Text.RegularExpressions.Regex.Replace(message!, mask, string.Empty);
        }

        internal static string Evaluate(string mask, in (Map r, Map? g, Map? b) inputMaps, out Map output, MathParameters param)
        {
            // The output map is sized from `param.Size`, not from the input maps, so the caller
            // must set `Size` to match the inputs that native code reads.
            output = new Map(param.Size);
            // The declarations are rebuilt on every call, so they reflect the current build
            // context and variable store at evaluation time.
            string info = BuildVariableDeclarations();

            // The returned string is empty on success and otherwise holds the native error text.
            // `output` is filled in place by the native call.
            string result = ConvertFromStringPtr(MathX_Compute(mask, info, output.Data, inputMaps.r?.Data, inputMaps.g?.Data, inputMaps.b?.Data, param, InteropBridge.defaultInteropBridge));

            return result;
        }

        /// <summary>
        /// Builds one space-separated text of declarations: `param w`, `param h`, then a name and
        /// value for each supported variable. Every entry ends with a space, so callers can append
        /// more declarations directly.
        /// </summary>
        internal static string BuildVariableDeclarations()
        {
            string info = "";
            // With no current build context, the interpolation yields nothing and the text becomes
            // `param w  ` with no value.
            info += $"param w {BuildOrchestrator.CurrentContext?.Resolution.X} ";
            // `h` is the reciprocal of the resolution's X, written with the invariant culture so
            // the decimal point is always a period. For X = 1024 it is 0.0009765625. With no
            // context, the fallback of 1 gives 1.
            info += "param h " + (1f / (BuildOrchestrator.CurrentContext?.Resolution.X ?? 1)).ToString(CultureInfo.InvariantCulture) + " ";

            // Each variable is converted inside its own try block, so one bad value is logged and
            // skipped without losing the others. The concatenation finishes before the assignment,
            // so a failed entry adds no partial text.
            foreach (var item in VariableStore.Variables)
            {
                try
                {
                    var varType = item.Value.Type;

                    // Only the Boolean, Enum, Double and Integer types are written. Any other type
                    // is silently left out of the declarations.
                    switch (varType)
                    {
                        // Unboxing with `(bool)` requires the stored object to be a boxed bool.
                        // `bool` prints as `True` or `False`.
                        case VarType.Boolean:
                            info += item.Value.Name + " " + (bool)item.Value.Value + " ";
                            break;
                        case VarType.Enum:
                            // The value must format as a whole number. For example, "3" parses,
                            // while "3.5" or a name throws and the variable is skipped.
                            info += item.Value.Name + " " + int.Parse(item.Value.Value.ToString()) + " ";
                            break;
                        case VarType.Double:
                            // Unboxing with `(float)` succeeds only when the stored object is a
                            // boxed float; any other boxed type throws and lands in the catch. The
                            // invariant culture keeps the decimal point a period.
                            info += item.Value.Name + " " + ((float)item.Value.Value).ToString(CultureInfo.InvariantCulture) + " ";
                            break;
                        case VarType.Integer:
                            info += item.Value.Name + " " + int.Parse(item.Value.Value.ToString()) + " ";
                            break;
                        default:
                            break;
                    }
                }
                catch (Exception)
                {
                    // Only the variable key is logged; the exception itself is discarded.
                    Log.Error("Error getting fx variable " + item.Key);
                }
            }

            return info;
        }

        internal static float Evaluate(
            string function,
            string fx,
            out string error)
        {
            // The declarations already end with a space, so the interpolated space here yields two
            // spaces before `param fx`. `ToString(CultureInfo)` on a string returns the same text,
            // so `fx` is passed unchanged.
            var result = MathX_Function(out var output, function, $"{BuildVariableDeclarations()} param fx {fx.ToString(CultureInfo.InvariantCulture)}");
            // The error pointer is converted and freed right away. `output` is returned even when
            // `error` is not empty.
            error = ConvertFromStringPtr(result);
            return output;
        }

        internal static float Evaluate(
            string function,
            out string error,
            float fx = 0f)
        {
            var variables = BuildVariableDeclarations();
            // fx is appended under the name "fx" after the declarations' trailing space.
            variables += "param fx " + fx.ToString(CultureInfo.InvariantCulture);
            var result = MathX_Function(out var output, function, variables);
            error = ConvertFromStringPtr(result);
            return output;
        }

        /// <summary>
        /// Discards the error text, so a failed evaluation is visible only through whatever value
        /// native code left in `output`.
        /// </summary>
        internal static float Evaluate(string function, string fx)
        {
            return Evaluate(function, fx, out _);
        }

        /// <summary>
        /// Delegates to the float overload with the error discarded. `fx` defaults to 0.
        /// </summary>
        internal static float Evaluate(string function, float fx = 0f)
        {
            return Evaluate(function, out _, fx);
        }

        /// <summary>
        /// `Tiled` is marshalled as one byte after `Size`, matching the native parameter layout.
        /// </summary>
        internal struct MathParameters
        {
            internal Resolution Size;

            [MarshalAs(UnmanagedType.I1)]
            internal bool Tiled;
        }
    }

    internal static class Lake
    {
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern NativeResult Lake_Create(
            LakeParameters parameters, // copying by value so we avoid marshalling overhead
            float[] inputMap,
            float[] outputMap,
            float[] outputMask,
            float[] outputSeed,
            InteropBridge interopBridge
        );

        internal static bool Create(
            LakeParameters param,
            Map height,
            out (Map result, Map lakes, Map seed, Map mask) outputMap)
        {
            InteropBridge interopBridge = InteropBridge.defaultInteropBridge;

            // The height map is copied because native code writes the lake-adjusted heights into
            // this buffer in place. The three other buffers are new single-channel maps at the
            // same resolution.
            var heightCopy = height.Copy();
            var lakesOut = new Map(height.Resolution, 1);
            var seedOut = new Map(height.Resolution, 1);
            var maskOut = new Map(height.Resolution, 1);

            // The native result enum is compared to `Success` here, so only that value counts as
            // success.
            bool success = Lake_Create(
                param,
                heightCopy.Data,
                lakesOut.Data,
                seedOut.Data,
                maskOut.Data,
                interopBridge) == NativeResult.Success;

            // The tuple is assigned whether or not the call succeeded, and its first item is the
            // modified height copy.
            outputMap = (heightCopy, lakesOut, seedOut, maskOut);
            return success;
        }

        internal struct LakeParameters
        {
            internal Resolution Size;
            internal int Seed;
            internal int Octaves;
            internal float Level;
            [MarshalAs(UnmanagedType.I1)]
            internal bool Closed;
        }
    }

    internal static class GradientFill
    {
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern bool GradientFill_Fill(
            GradientFillParameters parameters, // copying by value so we avoid marshalling overhead
            float[] inputRed,
            float[]? inputAlpha,
            float[]? outputRed,
            float[]? outputAlpha,
            InteropBridge interopBridge
        );

        /// <summary>
        /// Processes a gradient fill with both R and Alpha input channels.
        /// </summary>
        internal static bool Fill(
            GradientFillParameters param,
            (Map red, Map? alpha) input,
            out (Map redOut, Map alphaOut) output)
        {
            // `Size` is always taken from the red input's resolution, overriding any caller value.
            // The alpha input must share this resolution, because native code indexes it by the
            // same size.
            param.Size = input.red.Resolution;
            output = (
                new Map(input.red.Resolution),
                new Map(input.red.Resolution)
            );
            // Both outputs are cleared before the call, so any cells native code does not write
            // keep the cleared value.
            output.redOut.Clear();
            output.alphaOut.Clear();

            // A missing alpha input is passed as null while an alpha output buffer is still
            // supplied, so native code always gets somewhere to write alpha.
            bool success = GradientFill_Fill(
                param,
                input.red.Data,
                input.alpha?.Data,
                output.redOut.Data,
                output.alphaOut.Data,
                InteropBridge.defaultInteropBridge
            );

            return success;
        }

        /// <summary>
        /// Processes a gradient fill with only R input channel (Alpha input is optional).
        /// </summary>
        internal static bool Fill(
            GradientFillParameters param,
            Map red,
            out Map redOut)
        {
            // The single-channel overload passes null for both the alpha input and the alpha
            // output, so native code must accept a fill with no alpha buffers at all.
            param.Size = red.Resolution;
            redOut = new Map(red.Resolution);
            redOut.Clear();

            bool success = GradientFill_Fill(
                param,
                red.Data,
                null,
                redOut.Data,
                null,
                InteropBridge.defaultInteropBridge
            );

            return success;
        }

        internal struct GradientFillParameters
        {
            internal Resolution Size;
            internal float StartValue;
            internal float EndValue;
            internal float Offset;
            internal float Softness;
            internal float Strength;
            internal int Mode;
        }
    }

    internal static class BlobFill
    {
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern NativeResult BlobFill_Fill(
            BlobFillParameters parameters, // copying by value so we avoid marshalling overhead
            float[] inputMask,
            float[]? inputR,
            float[]? inputG,
            float[]? inputB,
            float[] outputR,
            float[] outputG,
            float[] outputB,
            InteropBridge interopBridge
        );

        internal static bool Fill(
            BlobFillParameters param,
            (Map mask, Map? color) input,
            out Map output
            )
        {
            // `Size` always follows the mask's resolution, so the optional colour map must match
            // it.
            param.Size = input.mask.Resolution;

            // With a colour input, the result starts as a copy of it. Without one, it starts as a
            // new four-channel map built with a four-element array argument.
            output = input.color != null
                ? input.color.Copy()
                : new Map(input.mask.Resolution, 4, new float[4]);

            // Without colour, only `Custom` mode calls native code. For `Default`, `Inverted` and
            // `Random`, the freshly built map is returned as a success without any fill.
            if (param.Mode != BlobSource.Custom && input.color == null)
            {
                return true;
            }

            // Only the R, G and B channels of `output` are passed, so any fourth channel keeps the
            // value it started with. In `Custom` mode with no colour input, all three colour
            // inputs reach native code as null.
            var ret = BlobFill_Fill(param, input.mask.Data, input.color?.R.Data, input.color?.G.Data, input.color?.B.Data, output.R.Data, output.G.Data, output.B.Data, InteropBridge.defaultInteropBridge);

            return ret == NativeResult.Success;
        }

        /// <summary>
        /// The values 0 to 3 are the enum's default underlying int. They travel inside
        /// `BlobFillParameters` as that int, so the order must match the native values.
        /// </summary>
        internal enum BlobSource
        {
            Default,
            Inverted,
            Random,
            Custom
        }

        /// <summary>
        /// The field order is the native by-value layout. `Offset` is three consecutive floats and
        /// `Seed` is an unsigned 32-bit value.
        /// </summary>
        internal struct BlobFillParameters
        {
            internal Resolution Size;
            internal float Density;
            internal float Spread;
            internal float Threshold;
            internal BlobSource Mode;
            internal float Scale;
            internal float Roughness;
            internal float Falloff;
            internal Vector3 Offset;
            internal uint Seed;
        }
    }

    /// <summary>
    /// Cdecl callback type through which native code can report progress. A delegate turned into a
    /// function pointer must stay referenced for as long as native code may call it, or it can be
    /// garbage collected.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void ProgressReporter(double percentCompleted);

    /// <summary>
    /// With no `MarshalAs`, the bool return of this callback is marshalled as a 4-byte BOOL, so
    /// native code should read it as an int-sized value.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate bool CancellationCheck();
}
