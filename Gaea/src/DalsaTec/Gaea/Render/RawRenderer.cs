/*
 * Returns the color map unchanged when there is one, otherwise the heightfield converted to RGB,
 * and null when both are missing.
 */
#region Using Directives

using DalsaTec.Gaea.Engine;

#endregion

namespace DalsaTec.Gaea.Render
{
    public class RawRenderer : RendererBase
    {
        public RawRenderer() => Mode = RenderMode.Raw;

        public override Map Render(ref Map heightfield, Map colorfield)
        {
            if (heightfield == null && colorfield == null) return null;
            return colorfield ?? heightfield.ToRgb();
        }
    }
}
