/*
 * Runs the native DuneSimulation function: the caller passes Parameters, an extra float array and
 * a terrain map with optional sand, emitter and removal maps. Each given map goes to the kernel as
 * the data of its Copy(), and a null optional map is replaced by a new map at the terrain's
 * resolution. result receives terrain, emitter and removal; the sand and wear buffers are not
 * returned.
 */
using System.Numerics;
using DalsaTec.Gaea.Engine.Processing;

namespace DalsaTec.Gaea.Engine.SyclFunctions;

public static class Arrakis
{
    /// <summary>
    /// Runs the DuneSimulation kernel: inputs are terrain, sand, emitter and removal (either may be
    /// null); result holds terrain, emitter and removal.
    /// </summary>
    public static void DuneSimulation(Parameters parameters, ref (Map, Map, Map, Map) inputs, ref (Map, Map, Map) result, float[] parametersArray)
    {
        // The terrain map has no null check, so a null Item1 throws NullReferenceException here.
        var height = inputs.Item1.Copy();
        var sand = inputs.Item2?.Copy() ?? new Map(height.Resolution);
        var emitter = inputs.Item3?.Copy() ?? new Map(height.Resolution);
        var removal = inputs.Item4?.Copy() ?? new Map(height.Resolution);
        // Scratch buffer the kernel needs, not part of the result.
        var wear = new Map(height.Resolution);
        SyclResult.Check(Sycl.Functions.DuneSimulation!.Invoke(Sycl.GetDeviceIdsByTypes(Sycl.DeviceType.Cpu, Sycl.DeviceType.GpuDiscrete, Sycl.DeviceType.GpuIntegrated), height.Data, emitter.Data, removal.Data, sand.Data, wear.Data, parameters, parametersArray, InteropBridge.defaultInteropBridge), "DuneSimulation");
        result = (height, emitter, removal);
    }

    public struct Parameters
    {
        public Resolution Resolution;
        public float Duration;
        public float FeatureScale;
        public float ProfileAsymmetry;
        public float WindAzimuth;
        public float ReposeAngle;
        public float HeightmapSize;
        public float HeightmapHeight;
        public float Emission;
        public float Removal;
        public Arrakis.SandInMode SandInMode;
    }

    public enum SandInMode
    {
        Added,
        Included
    }
}
