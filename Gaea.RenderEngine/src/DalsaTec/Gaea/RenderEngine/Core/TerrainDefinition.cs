namespace DalsaTec.Gaea.RenderEngine.Core
{
    /// <summary>
    /// A terrain representation that exists in 3D space with width, length, and height dimensions.
    /// Supports rectangular and square terrain definitions.
    /// </summary>
    public sealed class TerrainDefinition
    {
        /// <summary>
        /// Width, length and height are stored as given with no range check; zero or negative
        /// values pass through.
        /// </summary>
        public float WidthMeters;
        public float LengthMeters;
        public float HeightMeters;

        /// <summary>
        /// Create a simple square terrain
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public TerrainDefinition(float width, float height)
        {
            WidthMeters = width;
            // The two-argument form always makes a square: length equals width.
            LengthMeters = width; // Assuming square terrain for simplicity
            HeightMeters = height;
        }

        /// <summary>
        /// Create a rectangular terrain
        /// </summary>
        /// <param name="width"></param>
        /// <param name="length"></param>
        /// <param name="height"></param>
        public TerrainDefinition(float width, float length, float height)
        {
            WidthMeters = width;
            LengthMeters = length;
            HeightMeters = height;
        }

    }
}
