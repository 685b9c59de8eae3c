using Newtonsoft.Json;

namespace DalsaTec.Gaea.Engine.SyclFunctions;

public static class SpectralEmbedding
{
    /// <summary>
    /// The fields are internal, so only this assembly can set them.
    /// </summary>
    public struct Parameters
    {
        internal Resolution SampleResolution;
        internal float Spread;
        internal float Sharpness;
        internal float Weight;

        // Fields the node sets.
        public float transitionWidth, transitionShape, targetThreshold;
    }

    /// <summary>
    /// Runs the SpectralEmbedding kernel on the height map, the reference terrain and the selector;
    /// the kernel writes its result into the target, which becomes result.
    /// </summary>
    public static void Embed(Parameters parameters, ref (Map, Map, Map) inputs, ref Map result)
    {
        var target = inputs.Item2.Copy();
        var mask = inputs.Item3 ?? new Map(inputs.Item1.Resolution);
        SyclResult.Check(Sycl.Functions.SpectralEmbedding!.Invoke(Sycl.GetDeviceIdsByTypes(Sycl.DeviceType.Cpu, Sycl.DeviceType.GpuDiscrete, Sycl.DeviceType.GpuIntegrated), inputs.Item1.Copy().Data, target.Data, mask.Data, parameters, InteropBridge.defaultInteropBridge), "SpectralEmbedding");
        result = target;
    }
}
