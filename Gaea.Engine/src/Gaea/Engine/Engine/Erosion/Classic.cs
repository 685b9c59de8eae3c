/*
 * Produces a new heightmap with the same dimensions as src, every cell left at its default of
 * zero.
 */
namespace Gaea.Engine.Engine.Erosion
{
    public class Classic
    {
        public float[,] Erode(float[,] src, int iterations = 5, float terrainDurability = 0.9f, float erosionAmount = 1,
            float sedimentAmount = 0.75f, int fluidityIterations = 3, float ruffle = 0.4f, int safeBorders = 10,
            float cliffOpacity = 1.0f, float sedimentOpacity = 1.0f)
        {
            // GetUpperBound returns the last index, so adding one gives the length: a 512x256
            // source gives w = 512 and h = 256.
            var w = src.GetUpperBound(0) + 1;
            var h = src.GetUpperBound(1) + 1;
            return new float[w, h];
        }
    }
}
