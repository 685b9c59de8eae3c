/*
 * Builds cubic Hermite coefficients whose end tangents are half the chord between neighbors, like
 * Catmull-Rom. When a point's two neighbors lie at very different distances, the farther one is
 * first pulled in, which shortens that tangent.
 */
using System.Collections.Generic;
using System.Numerics;
using DalsaTec.Gaea.Engine.Processing._2D;

internal class Bezier : ISplineType
{
	/// <summary>
	/// Shrinks src to the length of tgt when src is longer and otherwise returns it unchanged:
	/// lengths 10 and 2 scale src by sqrt(4/100) = 0.2.
	/// </summary>
	Vector2 SetXToClose(Vector2 src, Vector2 tgt)
	{
		float d1 = Vector2.Dot(src, src);
		float d2 = Vector2.Dot(tgt, tgt);

		if (d1 > d2) src *= (float)System.Math.Sqrt(d2 / d1);

		return src;
	}

	/// <summary>
	/// Only prev or next changes, never midl: the farther neighbor moves along its own direction to
	/// 0.237 times the nearer distance, so distances 10 and 2 leave it 0.474 from midl.
	/// </summary>
	void AdjustToClose(ref Vector2 prev, ref Vector2 midl, ref Vector2 next)
	{
		float d1 = Vector2.Dot(midl - prev, midl - prev);
		float d2 = Vector2.Dot(midl - next, midl - next);

		//is short line to the next point shorter than to the previous one?
		if (d1 > d2)
			prev = midl + SetXToClose(prev - midl, 0.237f * (next - midl));
		else
			next = midl + SetXToClose(next - midl, 0.237f * (prev - midl));
	}

	public void CalculateCoefficients(int index, ref List<_Spline2DSegment> spline_points)
	{
		int spline_points_count = spline_points.Count;

		//compute borders
		int index_minus_one = index - 1;
		int index_curr = index;
		int index_plus_one = index + 1;
		int index_plus_two = index + 2;
		if (index_minus_one < 0) index_minus_one = 0;
		if (index_plus_one > spline_points_count - 1) index_plus_one = spline_points_count - 1;
		if (index_plus_two > spline_points_count - 1) index_plus_two = spline_points_count - 1;

		//extract points
		Vector2 pre = spline_points[index_minus_one].position;
		Vector2 curr = spline_points[index_curr].position;
		Vector2 post = spline_points[index_plus_one].position;
		Vector2 post2 = spline_points[index_plus_two].position;

		//coefficients computation with Bezier interpolation
		_Spline2DSegment spline_segment = spline_points[index];

		Vector2 _1 = pre;
		Vector2 _2 = curr;
		Vector2 _3 = post;

		// Skipped when a neighbor coincides with the middle point, as at clamped ends, where the
		// zero length would shrink the other neighbor onto the middle point.
		if(_1 != _2 && _2 != _3)
		{
			AdjustToClose(ref _1, ref _2, ref _3);
		}

		Vector2 k0 = 0.5f * (_3 - _1);
		_1 = pre;
		_3 = post;

		if(_2 != _3 && _3 != post2)
		{
			AdjustToClose(ref _2, ref _3, ref post2);
		}

		Vector2 k1 = 0.5f * (post2 - _2);

		_2 = curr;

		// Cubic Hermite basis with start curr, end post and tangents k0 and k1.
		spline_segment.CoefficientA = -2 * _3 + 2 * _2 + k1 + k0;
		spline_segment.CoefficientB = 3 * _3 - 3 * _2 - k1 - k0 * 2;
		spline_segment.CoefficientC = k0;
		spline_segment.CoefficientD = _2;
	}

	public ISplineType Clone()
	{
		return (Bezier)System.Activator.CreateInstance(GetType());
	}
}
