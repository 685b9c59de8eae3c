/* The SoftClip node's curve: values past the threshold are eased towards it instead of cut. */
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.Nodes.Core;

internal static class SoftClipCore
{
    /// <summary>
    /// Past the threshold (above it, or below it when above is false) a value keeps rising by at
    /// most softness, through tanh; clipping blends from the input (0) to the clipped curve (1).
    /// </summary>
    internal static Map Apply(Map map, int resolution, bool above, float threshold, float softness, float clipping)
    {
        float s = MathF.Max(softness, 1e-4f);
        return map.Copy().Each(v =>
        {
            float over = above ? v - threshold : threshold - v;
            if (over <= 0f) return v;
            float eased = s * MathF.Tanh(over / s);
            float clipped = above ? threshold + eased : threshold - eased;
            return v + (clipped - v) * clipping;
        });
    }
}
