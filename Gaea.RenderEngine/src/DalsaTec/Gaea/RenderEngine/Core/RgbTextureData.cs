/*
 * Pairs a pooled RGB byte buffer with its resolution; the constructor stores both as given without
 * checks.
 */
using System.Numerics;
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.RenderEngine.Core
{
    public sealed class RgbTextureData
    {
        public Resolution Resolution;
        public PoolArray<byte> Rgb;

        public RgbTextureData(PoolArray<byte> rgb, Resolution resolution)
        {
            Rgb = rgb;
            Resolution = resolution;
        }
    }
}
