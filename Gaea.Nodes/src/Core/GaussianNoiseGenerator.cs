using System;
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.Nodes.Core;

public class GaussianNoiseGenerator
{
    private float mean;

    private float stdDev;

    private XorShift64Star random;

    public GaussianNoiseGenerator(float mean = 0f, float stdDev = 1f, int seed = 0)
    {
        this.mean = mean;
        this.stdDev = stdDev;
        random = new XorShift64Star(seed);
    }

    private float NextGaussian()
    {
        // Next gives k / 255 for k from 0 to 255, so 1 is included. u1 must be positive, or Log
        // would give infinity: scaled by 255 / 256, u1 runs from 1 / 256 to 1.
        var u1 = 1.0f - random.Next() * (byte.MaxValue / 256f);
        var u2 = 1.0f - random.Next();
        // Box–Muller transform: a standard-normal sample is built from two uniforms and then
        // scaled by stdDev and shifted by mean.
        var standard = MathF.Sqrt((float)(-2.0 * Math.Log(u1)))
                  * MathF.Sin(2.0f * MathF.PI * u2);
        return mean + (stdDev * standard);
    }

    /// <summary>
    /// Fills the map in row-major order, so the same seed and resolution give the same map.
    /// </summary>
    public void Generate(Map map)
    {
        for (var y = 0; y < map.Resolution.Y; y++)
        {
            for (var x = 0; x < map.Resolution.X; x++)
            {
                map[x, y] = NextGaussian();
            }
        }
    }
}
