/*
 * Tracks viewport size and bumps Revision only on real size changes, so readers can detect
 * resizes.
 */
using System.Numerics;

namespace DalsaTec.Gaea.RenderEngine.Core
{
    public sealed class ViewportState
    {
        public int Width { get; private set; }
        public int Height { get; private set; }

        public int Revision { get; private set; }

        public void SetSize(int w, int h)
        {
            // Repeating the same size returns early and leaves Revision unchanged.
            if (w == Width && h == Height) return;
            Width = w;
            Height = h;
            Revision++;
        }

        /// <summary>
        /// Assigning this field does not bump Revision.
        /// </summary>
        public ViewportType ViewportType;
    }
}
