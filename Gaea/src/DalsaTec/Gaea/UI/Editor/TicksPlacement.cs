/*
 * Chooses tick positions for a value range: a curve below 30 goes to TicksRegular and any other
 * curve to TicksIrregular. LogValue maps a value to its fraction of the range.
 */
#nullable enable
using System;
using System.Collections.Generic;

namespace DalsaTec.Gaea.UI.Editor;

public static partial class TicksPlacement
{
    public static (List<double> rangers, List<double> rangers2) Ticks(float minValue, float maxValue,
        float curve, int maxTicksAmount = 15)
    {
        if (curve < 30)
        {
            return TicksRegular(minValue, maxValue, curve, maxTicksAmount);
        }
        return TicksIrregular(minValue, maxValue, curve, maxTicksAmount);
    }

    private static double LogValue(double value, float minValue, float maxValue, float curve)
    {
        value -= minValue;
        value /= maxValue - minValue;
        if (curve == 1) return value;
        // Any curve other than 1 bends the fraction logarithmically; with curve 10 the maximum
        // maps to log10(1 + 9) / 10 = 0.1.
        return Math.Log10(value * (curve - 9) + 9) / curve;
    }
}
