/*
 * Wraps the native mesh library: it loads mesh files, builds meshes from heightmaps, triangle
 * lists or point clouds, and saves meshes or raw point clouds to disk. Every constructor-style
 * call returns a native pointer, which is checked for zero and wrapped in a MeshHandle. MeshHandle
 * is a SafeHandle subclass that calls the native destroy function when disposed or finalized, so
 * callers hold the native mesh through that handle. SaveMesh and SavePointCloud build a
 * MeshExportOptions2 value from their arguments and widen an empty UV range to a unit square
 * before calling the native writer. All calls pass the shared default interop bridge.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;

using Microsoft.Win32.SafeHandles;

using DalsaTec.Gaea.Engine;

using Serilog;
using EngineSession = global::ProjectSession;

internal static partial class NativeInterop
{
    /// <summary>
    /// C++/native MeshPort library bridge (wrapper).
    /// </summary>
    internal static class MeshPortInterop
    {
        /// <summary>
        /// Native handle type for a MeshPort instance.
        /// </summary>
        internal sealed class MeshHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            /// <summary>
            /// Declared inside the handle class because only ReleaseHandle calls it; it receives
            /// the raw pointer the handle wraps.
            /// </summary>
            [DllImport(NativeLibraryName, EntryPoint = "MeshPort_Destroy", CallingConvention = CallingConvention.Cdecl)]
            private static extern void MeshPort_Destroy(nint handle, InteropBridge bridge);

            /// <summary>
            /// Initializes a new instance of the <see cref="MeshHandle"/> class.
            /// </summary>
            /// <param name="holdHandle">Loaded data instance.</param>
            internal MeshHandle(nint holdHandle) : base(true) => SetHandle(holdHandle);

            /// <summary>
            /// Releases the resources.
            /// </summary>
            /// <returns>True if successful; false otherwise.</returns>
            protected override bool ReleaseHandle()
            {
                // Exceptions are caught so that a failing native destroy is logged and reported
                // through the false return instead of propagating out of disposal or finalization.
                try
                {
                    // The runtime calls ReleaseHandle at most once per handle, and only when the
                    // handle is not zero or minus one, so each native mesh is destroyed once.
                    MeshPort_Destroy(handle, InteropBridge.defaultInteropBridge);
                    return true;
                }
                catch
                {
                    Log.Error(StringTable.Lookup(21461));
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns a native mesh pointer, or zero on failure; the filename is marshalled as UTF-8
        /// so that non-ASCII paths reach the native side intact.
        /// </summary>
        [DllImport(NativeLibraryName, EntryPoint = "MeshPort_Load",
            CallingConvention = CallingConvention.Cdecl)]
        private static extern nint MeshPort_Load([MarshalAs(UnmanagedType.LPUTF8Str)] string filename, InteropBridge bridge);

        /// <summary>
        /// Takes the raw mesh pointer rather than the SafeHandle, so SaveMesh extracts the pointer
        /// itself and must keep the handle alive across the call.
        /// </summary>
        [DllImport(NativeLibraryName, EntryPoint = "MeshPort_Save",
            CallingConvention = CallingConvention.Cdecl)]
        private static extern bool MeshPort_Save([MarshalAs(UnmanagedType.LPUTF8Str)] string filename, nint h, MeshExportOptions2 p, InteropBridge bridge);

        /// <summary>
        /// Both heightmap entry points read the flat height array and return a new mesh pointer, or
        /// zero on failure.
        /// </summary>
        [DllImport(NativeLibraryName, EntryPoint = "MeshPort_HeightmapToMesh",
            CallingConvention = CallingConvention.Cdecl)]
        private static extern nint MeshPort_HeightmapToMesh(float[] data, HeightmapMeshParameters p, InteropBridge bridge);

        /// <summary>
        /// Same signature as the plain conversion; only the native routine differs.
        /// </summary>
        [DllImport(NativeLibraryName, EntryPoint = "MeshPort_HeightmapToMeshWithAdaptiveSubdivision",
            CallingConvention = CallingConvention.Cdecl)]
        private static extern nint MeshPort_HeightmapToMeshWithAdaptiveSubdivision(float[] data,
            HeightmapMeshParameters p, InteropBridge bridge);

        /// <summary>
        /// Vertex and triangle counts are passed separately as uint; the UV array is nullable, and
        /// the overload without UVs passes null.
        /// </summary>
        [DllImport(NativeLibraryName, EntryPoint = "MeshPort_TrianglesToMesh",
            CallingConvention = CallingConvention.Cdecl)]
        private static extern nint MeshPort_TrianglesToMesh(Vector3[] vf, uint vfc, TriangleIndices[] vt, uint vtc,
            Vector2[]? vu, Resolution res,
            bool invert, InteropBridge bridge);

        /// <summary>
        /// The point count travels beside the array and is taken from its length by the wrapper.
        /// </summary>
        [DllImport(NativeLibraryName, EntryPoint = "MeshPort_PointCloudToMesh",
            CallingConvention = CallingConvention.Cdecl)]
        private static extern nint MeshPort_PointCloudToMesh(Vector3[] points, uint pointCount,
            bool reconstructAsMesh, InteropBridge bridge);

        /// <summary>
        /// Writes points straight to a file without creating a mesh handle; the filename is
        /// marshalled as UTF-8.
        /// </summary>
        [DllImport(NativeLibraryName, EntryPoint = "MeshPort_SavePointCloud",
            CallingConvention = CallingConvention.Cdecl)]
        private static extern bool MeshPort_SavePointCloud([MarshalAs(UnmanagedType.LPUTF8Str)] string filename, Vector3[] points,
            uint pointCount, MeshExportOptions2 p, InteropBridge bridge);

        /// <summary>
        /// Loads an asset file via MeshPort.
        /// </summary>
        /// <param name="filename">File to load.</param>
        /// <returns>MeshPort instance.</returns>
        /// <exception cref="InvalidOperationException">The asset could not be loaded.</exception>
        internal static MeshHandle LoadMesh(string filename)
        {
            // The native loader returns zero when the file cannot be loaded.
            var handle = MeshPort_Load(filename, InteropBridge.defaultInteropBridge);

            // A zero pointer is the native failure signal; it is turned into an exception so that
            // this method never returns an invalid handle.
            if (handle == IntPtr.Zero)
                throw new InvalidOperationException(StringTable.Lookup(21174));

            // From here the handle owns the native mesh and releases it when disposed or
            // finalized.
            return new MeshHandle(handle);
        }

        /// <summary>
        /// Saves an asset loaded by MeshPort to a file.
        /// </summary>
        /// <param name="filename">File to save.</param>
        /// <param name="h">The handle to the asset, loaded with MeshPort.</param>
        /// <param name="scale">Scale to apply.</param>
        /// <param name="flipv">Flip the U coordinates.</param>
        /// <param name="fliph">Flip the V coordinates.</param>
        /// <param name="swyz">Mirror the mesh.</param>
        /// <param name="scene">Generate normals.</param>
        /// <param name="origin">The UV origin to use when mapping.</param>
        /// <param name="uvMin">Minimum UVs (bottom-left)</param>
        /// <param name="uvMax">Maximum UVs (top-right)</param>
        /// <returns>True if successful; false otherwise.</returns>
        internal static bool SaveMesh(string filename, MeshHandle h,
            float scale = 1.0f, bool flipv = false, bool fliph = false, bool swyz = false,
            bool scene = false, UVOrigin origin = UVOrigin.TopLeft,
            Vector2 uvMin = default, Vector2 uvMax = default)
        {
            // A handle holding zero or minus one is rejected with an exception before any native
            // call.
            if (h.IsInvalid)
                throw new InvalidOperationException(StringTable.Lookup(21216));
            // Equal bounds, including the default where both are zero, would give an empty UV
            // range, so the maximum is moved one unit past the minimum on each axis: uvMin (0,0)
            // with uvMax (0,0) becomes (0,0) to (1,1), and uvMin (2,3) with an equal uvMax becomes
            // (2,3) to (3,4).
            if (uvMin == uvMax)
                uvMax = uvMin + new Vector2(1, 1);

            // uvMin travels as Offset, uvMax as Scale and scale as Tiling; flipv, fliph, swyz and
            // scene fill FlipU, FlipV, Mirror and GenerateNormals, and Weld stays false.
            var parameters = new MeshExportOptions2{
                Offset = uvMin, Scale = uvMax, Tiling = scale, FlipU = flipv, FlipV = fliph, GenerateNormals = scene,
                UvOrigin = origin, Mirror = swyz,
            };

            // DangerousGetHandle does not add a reference to the SafeHandle, so h must not be
            // disposed while this call runs.
            var saved = MeshPort_Save(filename, h.DangerousGetHandle(), parameters, InteropBridge.defaultInteropBridge);
            GC.KeepAlive(h);
            return saved;
        }

        /// <summary>
        /// Converts a heightmap to a mesh and loads the data into MeshPort.
        /// </summary>
        /// <param name="heightmap">The heightmap to convert.</param>
        /// <param name="invert">Adaptive flag passed to the conversion.</param>
        /// <param name="offset">Number of subdivisions.</param>
        /// <returns>MeshPort instance.</returns>
        internal static MeshHandle HeightmapToMesh(Map heightmap, bool invert = false, int offset = 0)
        {
            // The mesh is sized from the session terrain's width and height rather than from the
            // map; invert is sent as the Adaptive flag and offset as the subdivision count.
            var p = new HeightmapMeshParameters { Resolution = heightmap.Resolution, Width = EngineSession.Terrain.Width, Height = EngineSession.Terrain.Height, Adaptive = invert, Subdivisions = offset };
            var result = MeshPort_HeightmapToMesh(heightmap.Data, p, InteropBridge.defaultInteropBridge);

            // A zero pointer means the conversion failed and becomes an exception, as in the other
            // constructors.
            if (result == IntPtr.Zero)
                throw new InvalidOperationException(StringTable.Lookup(21071));

            return new MeshHandle(result);
        }

        /// <summary>
        /// Converts a heightmap to a mesh with adaptive subdivision and loads the data into MeshPort.
        /// </summary>
        /// <param name="heightmap">The heightmap to convert.</param>
        /// <param name="invert">Adaptive flag passed to the conversion.</param>
        /// <param name="offset">Number of subdivisions.</param>
        /// <returns>MeshPort instance.</returns>
        internal static MeshHandle HeightmapToMeshAdaptive(Map heightmap, bool invert = false,
            int offset = 0)
        {
            // Built the same way as in HeightmapToMesh, but sent to the adaptive-subdivision entry
            // point, with its own failure message.
            var p = new HeightmapMeshParameters { Resolution = heightmap.Resolution, Width = EngineSession.Terrain.Width, Height = EngineSession.Terrain.Height, Adaptive = invert, Subdivisions = offset };
            var result = MeshPort_HeightmapToMeshWithAdaptiveSubdivision(heightmap.Data, p, InteropBridge.defaultInteropBridge);

            if (result == IntPtr.Zero)
                throw new InvalidOperationException(StringTable.Lookup(21433));

            return new MeshHandle(result);
        }

        /// <summary>
        /// Converts a triangle mesh to a MeshPort instance.
        /// </summary>
        /// <param name="vertices">The mesh vertices.</param>
        /// <param name="triangles">The mesh triangles.</param>
        /// <param name="resolution">The resolution of the mesh to create.</param>
        /// <param name="invert">Invert Z-axis.</param>
        /// <returns>MeshPort instance.</returns>
        internal static MeshHandle TrianglesToMesh(
            Vector3[] vertices, TriangleIndices[] triangles, Resolution resolution, bool invert)
        {
            // No UVs are supplied in this overload, so the native side receives a null UV array;
            // the counts come from the array lengths.
            var result = MeshPort_TrianglesToMesh(
                vertices, (uint)vertices.Length, triangles, (uint)triangles.Length, null, resolution,
                invert, InteropBridge.defaultInteropBridge);

            if (result == IntPtr.Zero)
                throw new InvalidOperationException(StringTable.Lookup(21373));

            return new MeshHandle(result);
        }

        /// <summary>
        /// Converts a triangle mesh to a MeshPort instance.
        /// </summary>
        /// <param name="vertices">The mesh vertices.</param>
        /// <param name="triangles">The mesh triangles.</param>
        /// <param name="uvs">The mesh UVs.</param>
        /// <param name="resolution">The resolution of the mesh to create.</param>
        /// <param name="invert">Invert Z-axis.</param>
        /// <returns>MeshPort instance.</returns>
        internal static MeshHandle TrianglesToMesh(
            Vector3[] vertices, TriangleIndices[] triangles, Vector2[] uvs, Resolution resolution, bool invert)
        {
            // The uvs array is passed without a separate count, alongside the vertex and triangle
            // counts taken from their array lengths.
            var result = MeshPort_TrianglesToMesh(
                vertices, (uint)vertices.Length, triangles, (uint)triangles.Length, uvs, resolution,
                invert, InteropBridge.defaultInteropBridge);

            if (result == IntPtr.Zero)
                throw new InvalidOperationException(StringTable.Lookup(21689));

            return new MeshHandle(result);
        }

        /// <summary>
        /// Converts a point cloud to a MeshPort instance.
        /// </summary>
        /// <param name="points">Point cloud to convert.</param>
        /// <param name="reconstructAsMesh">Reconstruct the points as a mesh.</param>
        /// <returns>MeshPort instance.</returns>
        internal static MeshHandle PointCloudToMesh(Vector3[] points, bool reconstructAsMesh)
        {
            // reconstructAsMesh is forwarded unchanged; a zero result throws like the other
            // constructors.
            var result = MeshPort_PointCloudToMesh(points, (uint)points.Length, reconstructAsMesh, InteropBridge.defaultInteropBridge);

            if (result == IntPtr.Zero)
                throw new InvalidOperationException(StringTable.Lookup(21571));

            return new MeshHandle(result);
        }

        /// <summary>
        /// Saves a point cloud to a file.
        /// </summary>
        /// <param name="filename">File to save.</param>
        /// <param name="points">Point cloud.</param>
        /// <param name="scale">Scale to apply.</param>
        /// <param name="invert">Flip the U coordinates.</param>
        /// <param name="yIsUp">Weld flag passed to the export.</param>
        /// <param name="uvMin">Minimum UVs (bottom-left)</param>
        /// <param name="uvMax">Maximum UVs (top-right)</param>
        /// <returns>True if successful; false otherwise.</returns>
        internal static bool SavePointCloud(string filename, Vector3[] points, float scale = 1.0f, bool invert = false, bool yIsUp = false,
            Vector2 uvMin = default, Vector2 uvMax = default)
        {
            // Same widening as in SaveMesh: equal UV bounds become a unit range starting at uvMin.
            if (uvMin == uvMax)
                uvMax = uvMin + new Vector2(1, 1);

            // Only Offset, Scale, Tiling, FlipU and Weld are set; invert becomes FlipU and yIsUp
            // becomes Weld, while UvOrigin, FlipV, GenerateNormals and Mirror keep their defaults.
            var parameters = new MeshExportOptions2 { Offset = uvMin, Scale = uvMax, Tiling = scale, FlipU = invert, Weld = yIsUp };

            // ToArray hands the native writer a fresh copy of points, with the count taken from
            // the original array's length.
            return MeshPort_SavePointCloud(filename, points.ToArray(), (uint)points.Length, parameters, InteropBridge.defaultInteropBridge);
        }

        /// <summary>
        /// Indices of a single triangle.
        /// </summary>
        internal struct TriangleIndices
        {
            /// <summary>
            /// First vertex index.
            /// </summary>
            internal uint FirstIndex;

            /// <summary>
            /// Second vertex index.
            /// </summary>
            internal uint SecondIndex;

            /// <summary>
            /// Third vertex index.
            /// </summary>
            internal uint ThirdIndex;

            /// <summary>
            /// Initializes a new instance of the <see cref="TriangleIndices"/> struct.
            /// </summary>
            internal TriangleIndices(uint first, uint second, uint third)
            {
                // Stores the three vertex indices in order; because the struct is sequential, an
                // array of it reaches native code as consecutive uint triples.
                FirstIndex = first;
                SecondIndex = second;
                ThirdIndex = third;
            }
        }

        /// <summary>
        /// Heightmap to mesh conversion parameters.
        /// </summary>
        internal struct HeightmapMeshParameters
        {
            /// <summary>
            /// Map resolution.
            /// </summary>
            internal Resolution Resolution;

            /// <summary>
            /// Terrain width.
            /// </summary>
            internal float Width;

            /// <summary>
            /// Terrain height.
            /// </summary>
            internal float Height;

            /// <summary>
            /// Number of subdivisions.
            /// </summary>
            internal int Subdivisions;

            /// <summary>
            /// Adaptive flag.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            internal bool Adaptive;
        }

        /// <summary>
        /// Mesh export options.
        /// </summary>
        internal struct MeshExportOptions2
        {
            /// <summary>
            /// Minimum UVs.
            /// </summary>
            internal Vector2 Offset;

            /// <summary>
            /// Maximum UVs.
            /// </summary>
            internal Vector2 Scale;

            /// <summary>
            /// Scale applied to the mesh.
            /// </summary>
            internal float Tiling;

            /// <summary>
            /// UV origin.
            /// </summary>
            internal UVOrigin UvOrigin;

            /// <summary>
            /// Flip the U coordinates.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            internal bool FlipU;

            /// <summary>
            /// Flip the V coordinates.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            internal bool FlipV;

            /// <summary>
            /// Generate normals.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            internal bool GenerateNormals;

            /// <summary>
            /// Mirror the mesh.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            internal bool Mirror;

            /// <summary>
            /// Weld vertices.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            internal bool Weld;
        }
    }
}
