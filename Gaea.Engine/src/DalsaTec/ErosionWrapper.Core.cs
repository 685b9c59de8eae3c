namespace DalsaTec
{
    public partial class ErosionWrapper
    {
        /// <summary>
        /// Runs the native erosion core on the height map (and mask); the core is C++ that is not
        /// shipped, so the call fails as on a machine without it.
        /// </summary>
        public float[] ErodeTerrain(ref float[] heightmap, ref float[] mask, ref float[] normalmap, bool @fixed) =>
            throw new DllNotFoundException("The native erosion core (Erosion) is not shipped with this build.");

        /// <summary>Settles soil over the height map within the radius (native erosion core, not shipped).</summary>
        public DalsaTec.Gaea.Engine.Map SedimentDeposition(float[] heightmap, float[] soil, int resolution, double radius, int iterations) =>
            throw new DllNotFoundException("The native erosion core (Erosion) is not shipped with this build.");
    }
}
