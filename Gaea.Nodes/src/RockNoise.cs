/*
 * Builds a rocky noise heightfield at the context's X resolution, optionally reshapes it according
 * to Style, and adds it onto any connected input. Build keeps the PrecomputeRockNoiseKernels
 * result in a private field between builds. The field is keyed by a thumbprint string, and the
 * noise call takes the cached maps as its last argument.
 */
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes
{
    [Name("RockNoise")]
    [Family("Rocky")]
    [Toolbox(NodeCategory.Noise)]
    [Classification(Classification.Primary)]
    [ShortCode("rn")]
    [RequiresBaking]
    [Icon("x-rocky")]
    public class RockNoise : Node
    {
        /// <summary>
        /// The maps returned by PrecomputeRockNoiseKernels, reused by later builds until the
        /// thumbprint changes.
        /// </summary>
        [JsonIgnore] private Map[] Cached;

        [Parameter(0.2f, 0.6f, 0f, 1)] public Float2 Size { get; set; } = new(0.2f, 0.6f);

        [Parameter(1f, 1f, 10f)] public int Variety { get; set; } = 1;
        [Parameter(50f, 2f, 500f)] public int Octaves { get; set; } = 50;
        [Parameter(Parameters.Seed)] public int Seed { get; set; } = Global.GetRandomSeed();

        [Parameter(Parameters.Selector)] public ABC Style { get; set; }

        /// <summary>
        /// The thumbprint that produced Cached. Its start value never equals a built thumbprint,
        /// which always holds digits, so the first Build fills Cached.
        /// </summary>
        [JsonIgnore] private string CacheThumbprint = "";

        public RockNoise()
        {
            Name = "RockNoise";
        }


        internal override void Build()
        {
            // Only resolution, seed and variety form the key, so changing Octaves, Size or Style
            // reuses Cached.
            string thumbprint = $"{context.Resolution.X}{Seed}{Variety}";
            if (CacheThumbprint != thumbprint)
            {
                Cached = Ks.PrecomputeRockNoiseKernels(context.Resolution.X, Variety, Seed);
                CacheThumbprint = thumbprint;
            }

            Map map = Ks.RockNoise(
                context.Resolution.X,
                Variety,
                Octaves,
                Size,
                Seed,
                Cached);

            // Style A keeps the raw noise. B blurs it and C warps it, and each passes a copy of
            // the noise as the second map.
            switch (Style)
            {
                case ABC.B:
                    map = SlopeBlurCore.Blur(map, map.Copy(), 0.25f, 1, 0f, 1f, false, SlopeWindow.Balanced,
                        SlopeQuality.Standard, SlopeAntialiasing.Low);
                    break;
                case ABC.C:
                    map = SlopeBlurCore.Warp(map, map.Copy(), 0.25f, 1, 0f, false, SlopeQuality.Standard,
                        SlopeAntialiasing.Low);
                    break;
            }

            // With an input, the noise is combined through Map's + operator rather than LcrBlend
            // as in the other nodes.
            Map source = In.Connected();
            if (source != null)
            {
                Commit(source + map);
                return;
            }


            Commit(map);
        }
    }
}
