/*
 * Runs the native FlowSimulation function on a height map and an optional precipitation map,
 * returning a new flow map at the height map's resolution.
 */
using MessagePack;

namespace DalsaTec.Gaea.Engine.SyclFunctions;

public static class Flow
{
    public struct Parameters
    {
        public Resolution Resolution;
        public float FlowLength;
        public float FlowVolume;
        public int Seed;
    }

    /// <summary>
    /// Runs the FlowSimulation kernel on the height and precipitation maps; result is the flow map.
    /// </summary>
    public static void Simulation(Parameters parameters, ref (Map, Map) inputs, ref Map result)
    {
        var flow = new Map(inputs.Item1.Resolution);
        // Unlike the height map, a given precipitation map is passed without Copy(); only a null
        // one is replaced.
        var precipitation = inputs.Item2 ?? new Map(inputs.Item1.Resolution);
        SyclResult.Check(Sycl.Functions.FlowSimulation!.Invoke(Sycl.GetDeviceIdsByTypes(Sycl.DeviceType.Cpu, Sycl.DeviceType.GpuDiscrete, Sycl.DeviceType.GpuIntegrated), inputs.Item1.Copy().Data, flow.Data, precipitation.Data, parameters, InteropBridge.defaultInteropBridge), "FlowSimulation");
        result = flow;
    }
}
