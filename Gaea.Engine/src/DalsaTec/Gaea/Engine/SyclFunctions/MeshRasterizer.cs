/*
 * Offers two independent operations with no shared state. Rasterize resamples a map through a
 * per-pixel coordinate map. RenderWithDisplacement fills a new single-channel map by passing a
 * mesh handle, three input maps and a Parameters value to a native Sycl routine. That routine may
 * run on CPU or GPU devices.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace DalsaTec.Gaea.Engine.SyclFunctions
{
    public static class MeshRasterizer
    {
        /// <summary>
        /// This struct is passed by value to native code, so its field order, field types and
        /// one-byte bool marshalling fix the layout that code reads. Reordering or retyping fields
        /// breaks that contract.
        /// </summary>
        public struct Parameters
        {
            internal Resolution OutputResolution;
            internal int Seed;

            internal float Setting01;
            internal float Setting02;
            internal float Setting03;
            internal float Setting04;
            internal float Setting05;
            internal float Setting06;

            internal float Setting07;
            internal float Setting08;

            internal float Setting09;
            internal float Setting10;
            internal float Setting11;
            internal float Setting12;

            internal float Setting13;
            internal float Setting14;
            internal float Setting15;
            internal float Setting16;

            internal float Setting17;
            internal float Setting18;

            [MarshalAs(UnmanagedType.I1)] internal bool Flag01;
            [MarshalAs(UnmanagedType.I1)] internal bool Flag02;
        }

        internal static Map Rasterize(Map source, Map<Vector2> coordinates)
        {
            var origMap = source;
            var origMapCoords = coordinates;
            var outputMap = new Map(origMap.Resolution, origMap.NumberOfChannels);
            // Each row is written by exactly one parallel task, so no locking is needed.
            // Coordinates must cover every source x and y. For example, pixel (2,0) takes its
            // value by sampling at coordinates[2,0].
            for (var channel = 0; channel < origMap.NumberOfChannels; channel++)
                Parallel.For(0, origMap.Resolution.Y, y =>
                {
                    for (var x = 0; x < origMap.Resolution.X; x++)
                    {
                        var o = origMapCoords[x, y];
                        outputMap[channel, x, y] = origMap[channel].InterpolateBilinear(o);
                    }
                });
            return outputMap;
        }

        internal static NativeResult RenderWithDisplacement(MeshRasterizer.Parameters parameters, NativeInterop.MeshPortInterop.MeshHandle meshHandle, in System.ValueTuple<Map, Map, Map> maps,
            out Map output)
        {
            // The output is created before the call, so the out parameter is set even when the
            // returned result reports a failure.
            output = new Map(parameters.OutputResolution, 1);
            output.Clear();

            var zz = Sycl.Functions.MeshRasterizer_RenderMeshWithTriplanarDisplacement.Invoke(Sycl.GetDeviceIdsByTypes(Sycl.DeviceType.Cpu, Sycl.DeviceType.Gpu), meshHandle.DangerousGetHandle(), output.Data, maps.Item1.Data, maps.Item2.Data, maps.Item3.Data, parameters,
                InteropBridge.defaultInteropBridge);

            return zz;
        }
    }
}
