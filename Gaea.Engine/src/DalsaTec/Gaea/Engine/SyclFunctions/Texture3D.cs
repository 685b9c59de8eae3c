/*
 * Runs the native Texture3D_Generate function on a copy of the height map and returns a new
 * texture map at the same resolution through output.
 */
namespace DalsaTec.Gaea.Engine.SyclFunctions;

public static class Texture3D
{
    /// <summary>
    /// Default equals Texture (0) and Volume equals GeologicalSlice (1).
    /// </summary>
    public enum DisplayMode
    {
        Texture,
        GeologicalSlice,
        // Names the nodes use
        Default = Texture,
        Volume = GeologicalSlice
    }

    public struct Parameters
    {
        public Resolution _resolution;
        public float _terrainWidth;
        public float _terrainHeight;
        public float Size;
        public int LayerCount;
        public float Deformation;
        public float Correlation;
        public float Dispersion;
        public float Warp;
        public float OffsetZ;
        public int Seed;
        public Texture3D.DisplayMode DisplayMode;
        public float SliceY;
    }

    /// <summary>
    /// Runs the Texture3D_Generate kernel on the height map; output receives the texture.
    /// </summary>
    public static void Generate(Parameters parameters, ref Map input, ref Map output)
    {
        var height = input.Copy();
        // Overwrites any caller value with the height's resolution; parameters is a by-value copy,
        // so the caller's struct keeps its own value.
        parameters._resolution = height.Resolution;
        var texture = new Map(height.Resolution);
        SyclResult.Check(Sycl.Functions.Texture3D_Generate!.Invoke(Sycl.GetDeviceIdsByTypes(Sycl.DeviceType.Cpu, Sycl.DeviceType.GpuDiscrete, Sycl.DeviceType.GpuIntegrated), height.Data, texture.Data, parameters, InteropBridge.defaultInteropBridge), "Texture3D_Generate");
        output = texture;
    }
}
