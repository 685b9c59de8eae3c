/*
 * Plain container for one cubic Bezier segment: P0 and P3 are its end points and P1 and P2 its
 * inner handles, as filled by Spline2D.GetBezierSegment, which returns four equal points for the
 * last control point.
 */
using System.Numerics;

namespace DalsaTec.Gaea.Engine.Processing._2D;

/// <summary>
/// Represents bezier segment points, converted from spline coordinates. 
/// Contains the segment part (four points) of the converted so called "tangent-based bezier curve" 
/// (like J.Kochanek and R.Bartels spline definition), not the original "Bernstein" algorithm.
/// </summary>
public struct BezierSegmentPoints
{
	public Vector2 P0;

	public Vector2 P1;

	public Vector2 P2;

	public Vector2 P3;

	/// <summary>
	/// Instantiates an object
	/// </summary>
	/// <param name="P0">Bezier point 0</param>
	/// <param name="P1">Bezier point 1</param>
	/// <param name="P2">Bezier point 2</param>
	/// <param name="P3">Bezier point 3</param>
	public BezierSegmentPoints(Vector2 P0, Vector2 P1, Vector2 P2, Vector2 P3)
	{
		this.P0 = P0;
		this.P1 = P1;
		this.P2 = P2;
		this.P3 = P3;
	}
}
