/*
 * Holds a single switch for contour display, off by default.
 */
using System.Numerics;

namespace DalsaTec.Gaea.RenderEngine.Core
{
    public class ContourSettings
    {
        public bool EnableContours = false;
    }
}
