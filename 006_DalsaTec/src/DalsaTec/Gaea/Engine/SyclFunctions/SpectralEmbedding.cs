using Newtonsoft.Json;

namespace DalsaTec.Gaea.Engine.SyclFunctions;

public static class SpectralEmbedding
{
    /// <summary>
    /// The fields are internal, so only this assembly can set them.
    /// </summary>
    public struct Parameters
    {
        internal Resolution SampleResolution;
        internal float Spread;
        internal float Sharpness;
        internal float Weight;
    }
}
