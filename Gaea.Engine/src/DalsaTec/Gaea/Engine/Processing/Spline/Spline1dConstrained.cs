/*
 * Computes the cubic for one segment of an unevenly spaced curve, with slopes constrained against
 * overshoot. Interior slopes come from neighbouring secants, end segments get a boundary slope,
 * and a two-node curve becomes a straight line. SolveCoefficients works in double precision over X
 * measured from the segment start and narrows the coefficients to float.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace DalsaTec.Gaea.Engine.Processing.Spline;

[Serializable]
internal class Spline1dConstrained : ISplineType
{
	static (float, float, float, float) SolveCoefficients(double x0, double x1, double y0, double y1, double slope0, double slope1)
	{
		var invWidth = 1 / (x1 - x0);
		var invWidthSq = invWidth * invWidth;
		var x1Sq = x1 * x1;
		var x0Sq = x0 * x0;
		var secondStart = -2 * (slope1 + 2 * slope0) * invWidth + 6 * (y1 - y0) * invWidthSq;
		var secondEnd = 2 * (2 * slope1 + slope0) * invWidth - 6 * (y1 - y0) * invWidthSq;
		var cubic = (secondEnd - secondStart) / 6 * invWidth;
		var quadratic = (x1 * secondStart - x0 * secondEnd) / 2 * invWidth;
		var linear = (y1 - y0 - quadratic * (x1Sq - x0Sq) - cubic * (x1 * x1Sq - x0 * x0Sq)) * invWidth;
		var constant = y0 - linear * x0 - quadratic * x0Sq - cubic * x0Sq * x0;
		return ((float)cubic, (float)quadratic, (float)linear, (float)constant);
	}
	/// <summary>
	/// Halves the sum of two scaled terms after capping the larger at three times the other.
	/// Example: k1=k2=1, k3=0, y=1, yp=5 gives t=1 and tp=4; tp is capped to 3, so the result is 2.
	/// </summary>
	static float LimitSlope(float k1, float k2, float k3, float y, float yp)
	{		
		float t = (y - k3) / k1;
		float tp = (yp - y) / k2;

		float dydx = 1.0f / 2.0f; // default is even weight

		float m = t <= 0.0f ? 1.0f / 3.0f : 1.0f;
		float mp = tp <= 0.0f ? 1.0f / 3.0f : 1.0f;

		float mt = t * m;
		float mtp = tp * mp;

		if (mt > mtp)
		{
			mt = Math.Min(mtp * 3.0f, mt);
			t = mt * m;
		}
		else
		{
			mtp = Math.Min(mt * 3.0f, mtp);
			tp = mtp * mp;
		}

		return dydx * (t + tp);
	}

	/// <summary>Sets coefficients for a, b, c, and d
	/// <para>after calculating the constrained slopes a_ and b_.</para>
	/// </summary>
	public void CalculateCoefficients(int segment, ref List<_Spline1dIrregularSegment> segments)   
	{
		int length = segments.Count;

		int prev = segment - 1;
		int cur = segment;
		int next = segment + 1;
		int post = segment + 2;
		
		if (prev < 0) prev = 0;
		if (next > length - 1) next = length - 1;	// clamp if last or next to last segment
		if (post > length - 1) post = length - 1;   	// same for post point
		
		Vector2
			pre = segments[prev].position,
			vp = segments[cur].position,
			fut = segments[post].position,
			nex = segments[next].position;
		
		_Spline1dIrregularSegment seg = segments[segment]; 
		double a_, b_;
		if (length > 2)
		{
			// A node strictly between its neighbours in Y gets the harmonic mean of the two secant
			// slopes, otherwise a flat slope; the strict tests also keep equal Y values out of the
			// divisions. Example: pre (0,0), vp (1,1), nex (2,3) gives 2/(1/2 + 1) ≈ 1.33.
			if ((vp.Y > pre.Y && vp.Y < nex.Y) || (vp.Y < pre.Y && vp.Y > nex.Y))
				a_ = 2.0 / ((nex.X - vp.X) / (nex.Y - vp.Y) + (vp.X - pre.X) / (vp.Y - pre.Y));
			else
				a_ = 0.0;

			if ((nex.Y > vp.Y && nex.Y < fut.Y) || (nex.Y < vp.Y && nex.Y > fut.Y))
				b_ = 2.0 / ((fut.X - nex.X) / (fut.Y - nex.Y) + (nex.X - vp.X) / (nex.Y - vp.Y));
			else
				b_ = 0.0;

			// The first segment's start slope is 1.5 times its secant minus half its end slope:
			// secant 3 with b_ = 2 gives 3.5.
			if (segment == 0)
				a_ = 1.5 * (nex.Y - vp.Y) / (nex.X - vp.X) - 0.5 * b_;

			// Likewise for the end slope of the last segment, whose index is length - 2.
			if (segment == length - 1 - 1)
				b_ = 1.5 * (nex.Y - vp.Y) / (nex.X - vp.X) - 0.5 * a_;
		}
		else
		{
			// With only two nodes, both slopes equal the secant, so the cubic terms vanish and the
			// segment is straight.
			a_ = ((nex.Y - vp.Y)/(nex.X - vp.X));
			b_ = a_;
		}
		
		// now set coefficients  
		var (newA, newB, newC, newD) = SolveCoefficients((vp.X - vp.X), (nex.X - vp.X), vp.Y, nex.Y, a_, b_);
		seg.a = newA;
		seg.b = newB;
		seg.c = newC;
		seg.d = newD;
		  
		segments[segment] = seg;
	}	
	public ISplineType Clone() { return (ISplineType)this.MemberwiseClone(); }  
}  
