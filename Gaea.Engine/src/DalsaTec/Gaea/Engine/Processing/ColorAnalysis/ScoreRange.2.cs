/*
 * An optional closed interval over scores in 0 to 1, used for range tests. A null bound means that
 * side is open. Any, with both bounds null, matches every value. Contains can widen the bounds by
 * a fuzziness amount, and the result is always clipped to 0 to 1.
 */
using System;
using System.Text;

namespace DalsaTec.Gaea.Engine.Processing.ColorAnalysis
{
    public readonly record struct ScoreRange(
	    double? Minimum,
	    double? Maximum)
    {
	    public static ScoreRange Any =>
		    new(null, null);

	    public static ScoreRange Low =>
		    new(0.0, 0.33);

	    public static ScoreRange Medium =>
		    new(0.33, 0.66);

	    public static ScoreRange High =>
		    new(0.66, 1.0);

	    public bool IsAny =>
		    Minimum is null &&
		    Maximum is null;

	    public bool Contains(double value) =>
		    Contains(value, 0.0);

	    public bool Contains(double value, double fuzziness)
	    {
		    if (IsAny)
		    {
			    return true;
		    }

		    // The widening is at most 0.12. For example, fuzziness 0.5 gives 0.06, so Medium
		    // accepts 0.27 to 0.72. Fuzziness values below 0 or above 1 are clamped first.
		    double spillover =
		    Math.Clamp(fuzziness, 0.0, 1.0) * 0.12;

		    double lower = Minimum is null
			    ? 0.0
			    : Math.Max(0.0, Minimum.Value - spillover);

		    double upper = Maximum is null
			    ? 1.0
			    : Math.Min(1.0, Maximum.Value + spillover);

		    return value >= lower && value <= upper;
	    }

	    public static ScoreRange AtLeast(double minimum) =>
		    new(minimum, null);

	    public static ScoreRange AtMost(double maximum) =>
		    new(null, maximum);

	    public override string ToString()
	    {
		    var builder = new StringBuilder();

		    builder.Append(nameof(ScoreRange));
		    builder.Append(" { ");

		    // Produces, for example, "ScoreRange { Minimum = 0.33, Maximum = 0.66, IsAny = False
		    // }". A null bound appends nothing after its "=".
		    if (AppendFields(builder))
		    {
			    builder.Append(' ');
		    }

		    builder.Append('}');

		    return builder.ToString();
	    }

	    private bool AppendFields(StringBuilder builder)
	    {
		    builder.Append("Minimum = ");
		    builder.Append(Minimum);
		    builder.Append(", Maximum = ");
		    builder.Append(Maximum);
		    builder.Append(", IsAny = ");
		    builder.Append(IsAny);

		    return true;
	    }
    }
}
