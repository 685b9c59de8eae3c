using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace DalsaTec.Gaea.Engine.Processing.Spline;
/// <summary>
/// 1D curve approximation.
/// </summary>
[Serializable]
public class Spline1DRegular
{
	/// <summary>
    /// Constructs a new Spline1D curve.
    /// </summary>
    /// <param name="splineType">Specifies how curve is built.</param>
    public Spline1DRegular(SplineType splineType = SplineType.Constrained)
    {       
        // Curve type decides the method CalculateCoefficients uses; changing it later needs a
        // fresh coefficient pass.
        this.SplineType = splineType;
    }
    /// <summary>Adds a new node to the end of the curve.</summary>
    /// <param name="p">Value of the node to add.</param>
    public void AddNode(float p)
    {
        // Coefficients are not updated here; call CalculateCoefficients or Rebuild before
        // Interpolate.
        segments.Add(new _Spline1dRegularSegment(p));
		segmentCount += 1;
    }
    /// <summary>Adds multiple nodes to the end of the curve.</summary>
    /// <param name="nodes">Collection of nodes to add.</param>
    public void AddNodes(ICollection<float> nodes)
    {
        foreach (var n in nodes)
        {
            AddNode(n);
        }
    }
    /// <summary>Clears the curve.</summary>
    public void Clear()
    {
        segmentCount = 0;
        segments.Clear();
    }
    /// <summary>Rebuilds the curve from the given node values.</summary>
    /// <param name="data">Values of the nodes.</param>
    public void Rebuild(ICollection<float> data)
    {
        Clear();
        AddNodes(data);
        CalculateCoefficients();
    }
    /// <summary>
    /// The coefficients are excluded from JSON, so they are rebuilt from node values after
    /// deserializing.
    /// </summary>
    [OnDeserialized]
    internal void DeserializedCoefficients(StreamingContext context)
    {
        CalculateCoefficients();
    }
    /// <summary>Calculates the value of the curve at a particular point.</summary>
    /// <param name="p">Parameter to evaluate the curve at, between 0 and NodeCount - 1.</param>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
	public float Interpolate(float p)
    {
        // p is clamped to [0, segmentCount - 2], so values past the ends extrapolate the first or
        // last segment. Example: with 5 nodes, p=3.5 uses segment 3 at 0.5, and p=7 uses segment 3
        // at 4. At least two nodes are required.
        int i = (int)(Math.Max(Math.Min(p, segmentCount - 2), 0));
        p -= (i);
        return (segments[i].Evaluate(p));
    }
    /// <summary>Evaluates the curve lane by lane, as the scalar Interpolate does.</summary>
    public Vector<float> Interpolate(Vector<float> p)
    {
        Span<float> lanes = stackalloc float[Vector<float>.Count];
        for (int k = 0; k < lanes.Length; k++) lanes[k] = Interpolate(p[k]);
        return new Vector<float>(lanes);
    }
    private float EvaluateDerivative(float p)
    {
        // Not clamped; p must lie inside a valid segment.
        int i = (int)p;
        return (segments[i].Derivative(p - i));
    }
    private float EvaluateSecond(float p)
    {
        int i = (int)p;
        return (segments[i].Double(p - i));
    }
    /// <summary>Gets the value of the specified node.</summary>
    /// <param name="index"></param>
    /// <returns></returns>
    public float GetNode(int index)
    {
        return (segments[index].value);
    }
    /// <summary>Gets the first derivative of the curve at the specified node.</summary>
    /// <param name="index"></param>
    /// <returns></returns>
    public float GetDerivative(int index)
    {
        // c is the linear coefficient, which is the slope at the segment's start.
        // The last node has no segment of its own, so use the end slope of the one before it.
        if (index == segmentCount - 1 && index > 0)
            return (segments[index - 1].Derivative(1));
        return (segments[index].c);
    }
    /// <summary>Sets the value of the given node.</summary>
    /// <param name="index">Index of node to set the value on.</param>
    /// <param name="value">Value to set.</param>
    public void SetNode(int index, float value)
    {
        // The coefficients are reset to zero until they are recalculated.
        segments[index] = new _Spline1dRegularSegment(value);
    }
    /// <summary>Calculates coefficients for a, b, c, and d.</summary>
    public void CalculateCoefficients(int segment)
    {
        if (this.SplineType == SplineType.Constrained)
        {
            CalculateCoefficientsConstrained(segment);
        }
        else
        {
            CalculateCoefficientsCatmullRom(segment);
        }
    }
    
	/// <summary>Calculates coefficients for a, b, c, and d.</summary>
    public void CalculateCoefficients()
    {
        if (this.SplineType == SplineType.Constrained)
        {
            // Segment count is node count − 1; the final node stores only its value.
            for (int i = 0; i < segmentCount - 1; i += 1)
            {
                CalculateCoefficientsConstrained(i);
            }
        }
        else
        {
            for (int i = 0; i < segmentCount - 1; i += 1)
            {
                CalculateCoefficientsCatmullRom(i);
            }
        }
    }  
    /// <summary>
    /// How may segments are in the curve; also to be used as the upper bound
    /// for Interpolate().
    /// </summary>
	public int SegmentCount => segmentCount - 1;

	/// <summary>
    /// How many nodes are in the spline.
    /// </summary>
    public int NodeCount => segmentCount;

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
    public void CalculateCoefficientsCatmullRom(int segment)   
    {   
	    int length = segments.Count;  
	  
	    int prev = segment - 1;  
	    int cur = segment;  
	    int next = segment + 1;  
	    int post = segment + 2;  
	  
	    if (prev < 0) prev = 0;  
	    if (next > length - 1) next = length - 1; // clamp if last or next to last segment  
	    if (post > length - 1) post = length - 1; // same for post point  
	  
	    float  
		    pre = segments[prev].value,  
		    cvp = segments[cur].value,  
		    nex = segments[next].value,  
		    fut = segments[post].value;  
	  
	    var seg = segments[segment];   
	    float a_, b_;  
  
	    // Standard Catmull-Rom  
	    a_ = 0.5f * (cvp - pre + (nex - cvp));
	    b_ = 0.5f * (nex - cvp + (fut - nex));
	  
	    // now set coefficients  
	    var (newA, newB, newC, newD) = SolveCoefficients(0, 1, cvp, nex, a_, b_);
	    seg.a = newA;
	    seg.b = newB;
	    seg.c = newC;
	    seg.d = newD;

	    segments[segment] = seg;
    }
      
    /// <summary>Sets coefficients for a, b, c, and d
    /// <para>after calculating the constrained tangents a_ and b_.</para>
    /// </summary>
    public void CalculateCoefficientsConstrained(int segment)
    {
	    int length = segments.Count;

	    int prev = segment - 1;
	    int cur = segment;
	    int next = segment + 1;
	    int post = segment + 2;
	
	    if (prev < 0) prev = 0;
	    if (next > length - 1) next = length - 1;	// clamp if last or next to last segment
	    if (post > length - 1) post = length - 1;   	// same for post point
	
	    float
		    pre = segments[prev].value,
		    vp = segments[cur].value,
		    fut = segments[post].value,
		    nex = segments[next].value;
	
	    var seg = segments[segment]; 
	    float a_, b_;

	    if (length > 2)
	    {
		    // Monotone rule: the harmonic mean of the two unit-step differences applies only when
		    // vp lies strictly between its neighbours, and it is zero at peaks and valleys.
		    // Example: pre=0, vp=1, nex=3 gives 2/(1/2+1/1)=1.33.
		    if ((vp > pre && vp < nex) || (vp < pre && vp > nex))
			    a_ = 2 / ((1) / (nex - vp) + (1) / (vp - pre));
		    else
			    a_ = 0;

		    if ((nex > vp && nex < fut) || (nex < vp && nex > fut))
			    b_ = 2 / ((1) / (fut - nex) + (1) / (nex - vp));
		    else 
			    b_ = 0;

		    // The first and last segments use 1.5 × difference − 0.5 × the other slope, which sets
		    // zero second derivative at the curve's ends.
		    if (segment == 0) a_ = 1.5f * (nex - vp) - 0.5f * b_;
		    if (segment == length - 1 - 1) b_ = 1.5f * (nex - vp) - 0.5f * a_;
	    }
	    else
	    {
		    a_ = nex - vp;
		    b_ = a_;
	    }
	
	    // now set coefficients  
	    var (a, B, c, d) = SolveCoefficients(0, 1, vp, nex, a_, b_);
	    seg.a = a;
	    seg.b = B;
	    seg.c = c;
	    seg.d = d;
	  
	    segments[segment] = seg;
    }
    
	/// <summary>One segment of a spline.</summary>
	[Serializable]
	private struct _Spline1dRegularSegment
	{
		public float value;
		[JsonIgnore]
		public float a, b, c, d;  // function coefficents for the segments

		public _Spline1dRegularSegment(float f)
		{
			a = 0;
			b = 0;
			c = 0;
			d = 0;
			value = f;
		}

		public float Evaluate(float p) 
		{
			// Horner form of ap³+bp²+cp+d over local p in [0,1].
			return (((a * p + b) * p + c) * p + d);
		}

		public float Derivative(float p)
		{
			return ((3 * a * p + 2 * b) * p + c);
		}
		public float Double(float p)
		{
			return (6 * a * p + 2 * b);
		}
	}

	private int segmentCount;
	public SplineType SplineType;
	private List<_Spline1dRegularSegment> segments = new(8);
}
