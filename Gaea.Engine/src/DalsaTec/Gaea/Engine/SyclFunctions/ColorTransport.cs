/*
 * Runs the native ColorTransportSimulation function on a height map, a colour map and optional
 * precipitation and length maps. The colour is reshaped to exactly three channels, each channel's
 * data goes in as its own buffer, and the three-channel map the kernel wrote becomes output; the
 * height copy is not returned.
 */
using System.Runtime.InteropServices;
using DalsaTec.Gaea.Engine.Services.Export;
using CountdownEvent = System.Threading.CountdownEvent;

namespace DalsaTec.Gaea.Engine.SyclFunctions;

public static class ColorTransport
{
    public struct Parameters
    {
        public Resolution Resolution;
        public float TransportDistance;
        public float SedimentDensity;
        public float Blend;
        public float FlowVolume;
        public float ColorHold;
        [MarshalAs(UnmanagedType.I1)]
        public bool LaminarFlow;
        public int Seed;
        [MarshalAs(UnmanagedType.I1)]
        public bool DraftQuality;
    }

    /// <summary>
    /// Runs the ColorTransportSimulation kernel: inputs are the height map, the colour map and the
    /// optional precipitation and length maps; output is the transported colour map.
    /// </summary>
    public static void Simulation(Parameters parameters, ref (Map, Map, Map, Map) inputs, ref Map output)
    {
        var height = inputs.Item1.Copy();
        // Channel indices clamp to the last channel: a one-channel input gives channels 0, 0, 0
        // and a two-channel input 0, 1, 1, so the kernel always gets three.
        var color = new Map(inputs.Item2[0], inputs.Item2[System.Math.Min(1, inputs.Item2.NumberOfChannels - 1)], inputs.Item2[System.Math.Min(2, inputs.Item2.NumberOfChannels - 1)]).Copy();
        var precipitation = inputs.Item3?.Copy() ?? new Map(height.Resolution);
        var length = inputs.Item4?.Copy() ?? new Map(height.Resolution);
        SyclResult.Check(Sycl.Functions.ColorTransportSimulation!.Invoke(Sycl.GetDeviceIdsByTypes(Sycl.DeviceType.Cpu, Sycl.DeviceType.GpuDiscrete, Sycl.DeviceType.GpuIntegrated), height.Data, color[0].Data, color[1].Data, color[2].Data, precipitation.Data, length.Data, parameters, InteropBridge.defaultInteropBridge), "ColorTransportSimulation");
        output = color;
    }
}
