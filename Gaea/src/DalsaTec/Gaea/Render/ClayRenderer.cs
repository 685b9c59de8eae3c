/*
 * Renders a heightfield as a shaded image using horizon ambient occlusion alone, with direct
 * light, ambient light and shadows turned off. The occlusion becomes a grayscale map, which
 * multiplies the color map when one is given or is returned as RGB otherwise. One static Lighting2
 * is shared by all instances and rebuilt only when the heightfield resolution changes.
 */
#region Using Directives

using System;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Processing;

#endregion

namespace DalsaTec.Gaea.Render
{
    public class ClayRenderer : RendererBase
    {
        internal static Guid aoThumbprint = Guid.Empty;

        /// <summary>
        /// Shared across instances and reused while the resolution matches.
        /// </summary>
        private static Lighting2 aol;
        public ClayRenderer() => Mode = RenderMode.Heightfield;

        public override Map Render(ref Map heightfield, Map colorfield)
        {
            if (heightfield == null) return null;

            if (aol == null || aol.Resolution != heightfield?.Resolution)
            {
                aol = new Lighting2(heightfield.Resolution)
                {
                    AOModel = LightingAmbientOcclusionModel.Horizon,
                    useAmbientOcclusion = true,
                    useDirectLighting = false,
                    useAmbientLighting = false,
                    useShadows = false
                };
            }

            aol.Render(heightfield, null);
            // Works on a copy of the cached occlusion map: shifts it by -0.75, applies the ~
            // operator, then converts it to grayscale.
            var ao = MapExtensions.ToGrayscale(~(aol.AmbientOcclusion.Copy() + -0.75f));

            // With a color map the occlusion darkens those colors; without one the gray result is
            // expanded to RGB.
            if (colorfield != null)
            {
                return colorfield * ao;
            }

            return ao.ToRgb();
        }
    }
}
