/*
 * Spline kinds, with CatmullRom (0) and Constrained (1).
 */
using System;

namespace DalsaTec.Gaea.Engine.Processing
{
    public enum SplineType : Int32
    {
        CatmullRom = 0,
        Constrained = 1,
    }
}
