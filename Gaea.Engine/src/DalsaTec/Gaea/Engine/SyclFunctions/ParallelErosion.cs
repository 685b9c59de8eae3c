using System.Runtime.InteropServices;

namespace DalsaTec.Gaea.Engine.SyclFunctions;

public static class ParallelErosion
{
    /// <summary>
    /// Passed by value to the native ParallelErosion kernels; field names as the erosion nodes set them.
    /// </summary>
    public struct Parameters
    {
        public Resolution resolution;
        public float heightmapSize;
        public float heightmapHeight;
        public float duration;
        public float downcutting;
        public float downcuttingType;
        public float erosionScale;
        public float suspendedLoadDischargeAmount;
        public float suspendedLoadDischargeAngle;
        public float bedLoadDischargeAmount;
        public float bedLoadDischargeAngle;
        public float coarseSedimentsDischargeAmount;
        public float coarseSedimentsDischargeAngle;
        public float shape;
        public float shapeSharpness;
        public float shapeDetailScale;
        public int seed;
        public float depositionBoost;
        public float extraDepositionBoost;
        [MarshalAs(UnmanagedType.I1)]
        public bool noErosion;
    }

    /// <summary>
    /// Runs the ParallelErosionSimulation kernel on a copy of the first map; the optional second
    /// map is the precipitation mask. result holds height, flow, deposition, second deposition
    /// and wear, in the kernel's order.
    /// </summary>
    public static NativeResult Simulation(Parameters parameters, ref (Map, Map) maps, ref (Map, Map, Map, Map, Map) result)
    {
        var height = maps.Item1.Copy();
        Map flow = new(height.Resolution), deposition = new(height.Resolution), deposition2 = new(height.Resolution), wear = new(height.Resolution);
        var r = Sycl.Functions.ParallelErosionSimulation!.Invoke(Sycl.GetDeviceIdsByTypes(Sycl.DeviceType.Cpu, Sycl.DeviceType.GpuDiscrete, Sycl.DeviceType.GpuIntegrated), height.Data, maps.Item2?.Data, flow.Data, deposition.Data, deposition2.Data, wear.Data, parameters, InteropBridge.defaultInteropBridge);
        result = (height, flow, deposition, deposition2, wear);
        return r;
    }
}
