/*
 * Serializable brush stroke data: a list of 2D points plus hardness, radius, intensity and brush
 * mode.
 */
using System.Collections.Generic;
using System.Numerics;

namespace DalsaTec.Gaea.Nodes.Fx
{
    [System.Serializable]
    public class Stroke
    {
        public List<Vector2> Points;

        public float Hardness;
        public float Radius;
        public float Intensity;
        public BrushMode Mode;
    }
}
