/*
 * Computes the cubic for one segment of a curve whose nodes may sit at uneven X positions, using
 * Catmull-Rom slopes at both ends. SolveCoefficients turns the two values and two slopes into
 * coefficients over X measured from the segment start, and the result is written back into the
 * caller's list.
 */
using System;
using System.Collections.Generic;

namespace DalsaTec.Gaea.Engine.Processing.Spline; 
      
[Serializable] 
internal class Spline1dCatmullRom : ISplineType 
{   
	/// <summary>
	/// Solves the cubic through (x0,y0) and (x1,y1) with the given end slopes, highest power first.
	/// Example: 0, 1, 0, 1 with slopes 1 and 1 gives zero second derivatives at both ends, so
	/// (0,0,1,0), the line y = x.
	/// </summary>
	static (float, float, float, float) SolveCoefficients(float x0, float x1, float y0, float y1, float slope0, float slope1) 
	{
		float invWidth = 1 / (x1 - x0);  
		float invWidthSq = invWidth*invWidth;  
		float x1Sq = x1*x1;  
		float x0Sq = x0*x0;  
		float secondStart = -2 * (slope1 + 2*slope0) * invWidth + 6 * (y1 - y0) * invWidthSq;  
		float secondEnd = 2 * (2*slope1 + slope0) * invWidth - 6 * (y1 - y0) * invWidthSq;  
		float cubic = (secondEnd - secondStart) / 6 * invWidth;  
		float quadratic = (x1*secondStart - x0*secondEnd) / 2 * invWidth;  
		float linear = ((y1 - y0 - quadratic*(x1Sq - x0Sq) - cubic * (x1*x1Sq - x0*x0Sq)) * invWidth);  
		float constant = y0 - linear*x0 - quadratic*x0Sq - cubic * x0Sq * x0;
		return (cubic, quadratic, linear, constant);
	}  
	  
	/// <summary>Sets coefficients for a, b, c, and d
	/// <para>after calculating the tangents a_ and b_ using the CatmullRom equations.</para>
	/// </summary>
	public void CalculateCoefficients(int segment, ref List<_Spline1dIrregularSegment> segments)   
	{   
		int length = segments.Count;  
		  
		int prev = segment - 1;  
		int cur = segment;  
		int next = segment + 1;  
		int post = segment + 2;  
		  
		if (prev < 0) prev = 0;  
		if (next > length - 1) next = length - 1; // clamp if last or next to last segment  
		if (post > length - 1) post = length - 1; // same for post point  
		  
		System.Numerics.Vector2  
			pre = segments[prev].position,  
			cvp = segments[cur].position,  
			nex = segments[next].position,  
			fut = segments[post].position;  
		  
		_Spline1dIrregularSegment seg = segments[segment];   
		float a_, b_;  
		// At the ends, clamped neighbours share an X with the current node, so widths are floored
		// at float.Epsilon to keep the divisions finite.
		float w1 = Math.Max((cvp.X - pre.X), float.Epsilon);  
		float w2 = Math.Max((nex.X - cvp.X), float.Epsilon);  
		float w3 = Math.Max((fut.X - nex.X), float.Epsilon);  
		// Standard Catmull-Rom  
		a_ = 0.5f * ((cvp.Y - pre.Y) / w1 + (nex.Y - cvp.Y) / w2);  
		b_ = 0.5f * ((nex.Y - cvp.Y) / w2 + (fut.Y - nex.Y) / w3);  
		  
		// now set coefficients  
		var (newA, newB, newC, newD) = SolveCoefficients(0, nex.X - cvp.X, cvp.Y, nex.Y, a_, b_);
		seg.a = newA;
		seg.b = newB;
		seg.c = newC;
		seg.d = newD;

		segments[segment] = seg;
	}  
	  
	public ISplineType Clone() { return (ISplineType)this.MemberwiseClone(); }  
}
