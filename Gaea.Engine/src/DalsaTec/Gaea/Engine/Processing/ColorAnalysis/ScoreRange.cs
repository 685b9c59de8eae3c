/*
 * Describes a band of normalized scores used to select gradients, open on any side whose bound is
 * null, with preset thirds for low, medium and high.
 */
using System;
using System.Linq;

namespace DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

/// <summary>
/// Optional range over normalized 0..1 scores; a missing bound is open.
/// </summary>
public readonly record struct ScoreRange(double? Minimum, double? Maximum)
{
    public static ScoreRange Any => new();

    /// <summary>
    /// Bounds are inclusive and the presets share edges, so 1/3 falls in both Low and Medium.
    /// </summary>
    public static ScoreRange Low => new(0.0, 1.0 / 3.0);

    public static ScoreRange Medium => new(1.0 / 3.0, 2.0 / 3.0);

    public static ScoreRange High => new(2.0 / 3.0, 1.0);

    public bool IsAny => Minimum is null && Maximum is null;

    public bool Contains(double value) => Contains(value, 0.0);

    public bool Contains(double value, double fuzziness)
    {
        if (IsAny)
        {
            return true;
        }

        // Fuzziness widens each boundary, staying within the normalized 0..1 scores.
        double softness = Math.Clamp(fuzziness, 0.0, 1.0) * 0.12;
        // An open bound becomes 0 or 1 first; Medium with fuzziness 0.5 gives softness 0.06 and
        // accepts about 0.273 to 0.727.
        double lower = Math.Max(0.0, (Minimum ?? 0.0) - softness);
        double upper = Math.Min(1.0, (Maximum ?? 1.0) + softness);
        return value >= lower && value <= upper;
    }

    public static ScoreRange AtLeast(double minimum)
    {
        return new ScoreRange
        {
            Minimum = minimum
        };
    }

    public static ScoreRange AtMost(double maximum)
    {
        return new ScoreRange
        {
            Maximum = maximum
        };
    }
}
