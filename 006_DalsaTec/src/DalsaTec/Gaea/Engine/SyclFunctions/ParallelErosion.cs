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
}
