/*
 * Runs the native SplineTools_RenderRoad function along a Vector2 node array on a height map, a
 * texture, a road texture and a displacement map. Missing texture inputs become new three-channel
 * maps and a missing displacement a one-channel map; result receives the height copy, a new mask
 * and the texture.
 */
using MessagePack;

namespace DalsaTec.Gaea.Engine.SyclFunctions;

public static class Road
{
    public struct Parameters
    {
        internal Resolution RoadResolution;
        internal float Width;
        internal float Curvature;
        internal int Lanes;
        internal float Gradient;
        internal float Smoothing;
        internal float Elevation;
        internal int Segments;
        internal float Cutting;
        internal float Embankment;
        internal float Drainage;
        internal float Margin;
        internal float Falloff;

        // Fields the nodes set.
        public float roadWidth, transitionWidth, transitionShape, roadInfluence, displacement, textureFalloff, textureScaleU, textureScaleV;
        public int longitudinalSmoothness;
    }

    /// <summary>
    /// Runs the SplineTools_RenderRoad kernel on the height map, texture input, road texture and
    /// displacement map; result holds height, road mask and texture.
    /// </summary>
    public static void Render(Parameters parameters, ref (Map, Map, Map, Map) inputs, System.Numerics.Vector2[] nodes, ref (Map, Map, Map) result)
    {
        var height = inputs.Item1.Copy();
        var texture = inputs.Item2?.Copy() ?? new Map(height.Resolution, 3);
        // The road and displacement maps are passed without Copy(), unlike height and texture.
        var road = inputs.Item3 ?? new Map(height.Resolution, 3);
        var displacement = inputs.Item4 ?? new Map(height.Resolution);
        var mask = new Map(height.Resolution);
        // Index modulo channel count picks three channels: a one-channel map gives 0, 0, 0 and a
        // two-channel map 0, 1, 0.
        SyclResult.Check(Sycl.Functions.SplineTools_RenderRoad!.Invoke(Sycl.GetDeviceIdsByTypes(Sycl.DeviceType.Cpu, Sycl.DeviceType.GpuDiscrete, Sycl.DeviceType.GpuIntegrated), height.Data, texture[0].Data, texture[1 % texture.NumberOfChannels].Data, texture[2 % texture.NumberOfChannels].Data,
            road[0].Data, road[1 % road.NumberOfChannels].Data, road[2 % road.NumberOfChannels].Data, displacement.Data, mask.Data, nodes, parameters, InteropBridge.defaultInteropBridge), "SplineTools_RenderRoad");
        result = (height, mask, texture);
    }
}
