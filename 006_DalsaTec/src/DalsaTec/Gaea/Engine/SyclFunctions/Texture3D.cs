namespace DalsaTec.Gaea.Engine.SyclFunctions;

public static class Texture3D
{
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
        /// <summary>
        /// DisplayMode is a 4-byte int placed between Seed and SliceY, with Texture as 0 and
        /// GeologicalSlice as 1.
        /// </summary>
        public Texture3D.DisplayMode DisplayMode;
        public float SliceY;
    }
}
