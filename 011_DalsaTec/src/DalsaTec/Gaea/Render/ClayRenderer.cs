#region Using Directives

using System;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Processing;

#endregion

namespace DalsaTec.Gaea.Render
{
    public class ClayRenderer : RendererBase
    {
        /// <summary>
        /// Never read or written in this class.
        /// </summary>
        internal static Guid aoThumbprint = Guid.Empty;
        public ClayRenderer() => Mode = RenderMode.Heightfield;

        public override Map Render(ref Map heightfield, Map colorfield)
        {
            if (heightfield == null) return null;

            // The occlusion node is shared by the renderer and rebuilt only when missing or when
            // the heightfield resolution changes; the fixed setup below runs only on rebuild.
            if (aol == null || aol.Resolution != heightfield?.Resolution)
            {
                aol = new LightingAmbientOcclusion(heightfield?.Resolution ?? CompareValue.Resolution) { AllowPrecompute = true };
                aol.Iterations = 1;
                aol.Samples = 1;
                aol.MinAmbient = 0.2f;
                aol.BiasMapping = false;
                aol.Directional = false;
                aol.Inverted = true;
                aol.Normalize = true;
                aol.Concave = false;
                aol.HighQuality = false;
                aol.Model = LightingAmbientOcclusionModel.Horizon;
            }

            // Quality and Sensitivity are set again on every call, so a change made elsewhere to
            // the shared node is overwritten before each run.
            aol.Quality = 33;
            aol.Sensitivity = 90;
            aol.Execute(heightfield, null);
            // Shifts the occlusion result by -0.75 and inverts it. The result is copied first so
            // the node's own Result is not changed.
            var ao = (~(aol.Result.Copy() + -0.75f)).ToGrayscale();

            if (colorfield != null)
            {
                // With a colour map the shading multiplies the colours; otherwise the grey clay
                // shading is returned as RGB.
                return colorfield * ao;
            }

            return ao.ToRgb();
        }
    }
}
