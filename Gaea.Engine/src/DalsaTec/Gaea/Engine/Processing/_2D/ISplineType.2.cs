using System.Collections.Generic;

namespace DalsaTec.Gaea.Engine.Processing._2D;

/// <summary>
/// Represents a spline interpolation type (possibly spline driver - catmull-rom, bezier, etc.)
/// </summary>
public interface ISplineType
{
	/// <summary>
	/// Calculates and stores spline pivot coefficients internally (expected to mutate "spline_points" argument)
	/// </summary>
	/// <param name="index">Segment to calculate coefficients for</param>
	/// <param name="spline_points">Point source of the spline</param>
	public void CalculateCoefficients(int index, ref List<_Spline2DSegment> spline_points);

	/// <summary>
	/// Returns copy of itself
	/// </summary>
	/// <returns>Copy of this object with all parameters kept</returns>
	public ISplineType Clone();
}
