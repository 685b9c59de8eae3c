/*
 * Orders for sorting colour gradients, with Original at 0 as the default and the other criteria
 * numbered 1 to 11 in declaration order.
 */
using System.Numerics;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Fx.IO;

namespace DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

public enum GradientSort
{
    Original,
    BestMatch,
    Warmest,
    Coolest,
    Darkest,
    Lightest,
    HighestContrast,
    MostSaturated,
    MostNeutral,
    MostVegetation,
    MostWater,
    MostComplex,
}
