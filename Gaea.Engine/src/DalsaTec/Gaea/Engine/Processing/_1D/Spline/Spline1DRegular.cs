/*
 * Holds a curve through values at the evenly spaced positions 0, 1, 2 and so on, so a node's index
 * is its X and no sorting is needed. Each entry stores its node value and the cubic for the span
 * to the next node in a local t from 0 to 1. CalculateCoefficients fills these with Catmull-Rom or
 * gradient-constrained tangents, chosen by SplineType. Interpolate picks the span from the integer
 * part of p and evaluates its cubic at the remaining fraction.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace DalsaTec.Gaea.Engine.Processing._1D.Spline;

[Serializable]
public class Spline1DRegular(SplineType splineType = SplineType.Constrained)
{
    private int segmentCount;
    private List<_Spline1dRegularSegment> segments = new(0b1010_0011_1000);

    public SplineType SplineType = splineType;

    /// <summary>
    /// Add a control point to the spline.
    /// </summary>
    /// <param name="p">Control point.</param>
    public void AddNode(float p)
    {
        // Only appends; call CalculateCoefficients afterward, as Rebuild does.
        segments.Add(new(p));
        segmentCount += 1;
    }

    public void AddNodes(ICollection<float> nodes)
    {
        foreach (float node in nodes)
            AddNode(node);
    }

    /// <summary>
    /// Clear all nodes, deleting the curve.
    /// </summary>
    public void Clear()
    {
        segmentCount = 0;
        segments.Clear();
    }

    public void Rebuild(ICollection<float> data)
    {
        Clear();
        AddNodes(data);
        CalculateCoefficients();
    }

    [OnDeserialized]
    internal void RestoreCoefficients(StreamingContext context)
    {
        CalculateCoefficients();
    }

    /// <summary>
    /// Interpolate a normalized T value.
    /// </summary>
    /// <param name="p">Normalized T.</param>
    /// <returns>Interpolated value.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float Interpolate(float p)
    {
        // The span index is the integer part of p clamped to 0 through NodeCount−2, but t is not
        // clamped, so a p outside that range extrapolates the end span's cubic. Example: with 5
        // nodes, p = 2.5 gives span 2 at t = 0.5, and p = 5 gives span 3 at t = 2.
        int seg = (int)Math.Max(Math.Min(p, segmentCount - 2), 0f);
        float t = p - seg;
        return segments[seg].Evaluate(t);
    }

    private float DoGetSplineDerivative(float p)
    {
        int seg = (int)p;
        return segments[seg].EvaluateDerivative(p - seg);
    }

    private float DoGetSplineDerivative2(float p)
    {
        int seg = (int)p;
        return segments[seg].EvaluateSecondDerivative(p - seg);
    }

    /// <summary>
    /// Get the value(control point) at an index.
    /// </summary>
    /// <param name="index">Index.</param>
    /// <returns>Control point.</returns>
    public float GetNode(int index)
    {
        return segments[index].value;
    }

    /// <summary>
    /// Get this curves derivative at a control point.
    /// </summary>
    /// <param name="index">Index.</param>
    /// <returns>Derivative.</returns>
    public float GetDerivative(int index)
    {
        // Because each cubic is built with t starting at 0, C is the tangent at the span's start
        // node. CalculateCoefficients() never fills the last node's entry, which keeps the zeros
        // set by its constructor.
        return segments[index].CoefficientC;
    }

    public void SetNode(int index, float value)
    {
        // The new entry starts with zero coefficients, and spans index−2 through index+1 read this
        // node, so all of them need recomputing.
        segments[index] = new(value);
    }

    public void CalculateCoefficients(int segment)
    {
        if (SplineType == SplineType.Constrained)
            CalculateCoefficientsConstrained(segment);
        else
            CalculateCoefficientsCatmullRom(segment);
    }

    public void CalculateCoefficients()
    {
        if (SplineType == SplineType.Constrained)
        {
            for (int i = 0; i < segmentCount - 1; i++)
                CalculateCoefficientsConstrained(i);
        }
        else
        {
            for (int i = 0; i < segmentCount - 1; i++)
                CalculateCoefficientsCatmullRom(i);
        }
    }

    public int SegmentCount => segmentCount - 1;

    public int NodeCount => segmentCount;

    private static (float, float, float, float) FindCoefficients(float x0, float x1, float y0, float y1, float d0,
        float d1)
    {
        float temp1 = 1.0F / (x1 - x0);
        float temp2 = temp1 * temp1;
        float x0Squared = x1 * x1;
        float x1Squared = x0 * x0;
        float b1 = -2.0F * (d1 + 2.0F * d0) * temp1 + 6.0F * (y1 - y0) * temp2;
        float b2 = 2.0F * (2.0F * d1 + d0) * temp1 - 6.0F * (y1 - y0) * temp2;
        float a1 = (b2 - b1) / 6.0F * temp1;
        float a2 = (x1 * b1 - x0 * b2) / 2.0F * temp1;
        float a3 = (y1 - y0 - a2 * (x0Squared - x1Squared) - a1 * (x1 * x0Squared - x0 * x1Squared)) * temp1;
        float a4 = y0 - a3 * x0 - a2 * x1Squared - a1 * x1Squared * x0;
        return (a1, a2, a3, a4);
    }

    public void CalculateCoefficientsCatmullRom(int segment)
    {
        int nv = segments.Count;
        int s0 = segment - 1;
        int s1 = segment;
        int s2 = segment + 1;
        int s3 = segment + 2;
        if (s0 < 0) s0 = 0;
        if (s2 > nv - 1) s2 = nv - 1;
        if (s3 > nv - 1) s3 = nv - 1;
        var p0 = segments[s0].value;
        var p1 = segments[s1].value;
        var p2 = segments[s2].value;
        var p3 = segments[s3].value;
        var seg = segments[segment];
        float a1, b1;
        // With unit spacing each tangent is half the difference between the nodes on either side;
        // values 0, 1 and 3 give 1.5 at the middle node. At the ends the repeated node halves the
        // one real difference.
        a1 = 0.5f * (p1 - p0 + (p2 - p1));
        b1 = 0.5f * (p2 - p1 + (p3 - p2));
        (seg.CoefficientA, seg.CoefficientB, seg.CoefficientC, seg.CoefficientD) = FindCoefficients(0, 1, p1, p2, a1, b1);
        // The entry is a struct, so the indexer returned a copy, and the write-back is what stores
        // the new coefficients.
        segments[segment] = seg;
    }

    public void CalculateCoefficientsConstrained(int segment)
    {
        int nv = segments.Count;
        int s0 = segment - 1;
        int s1 = segment;
        int s2 = segment + 1;
        int s3 = segment + 2;
        if (s0 < 0) s0 = 0;
        if (s2 > nv - 1) s2 = nv - 1;
        if (s3 > nv - 1) s3 = nv - 1;
        var p0 = segments[s0].value;
        var p1 = segments[s1].value;
        var p2 = segments[s2].value;
        var p3 = segments[s3].value;
        var seg = segments[segment];
        float a1, b1;
        if (nv > 2)
        {
            // A zero tangent at a local peak, trough or flat step keeps the curve from
            // overshooting. Otherwise the tangent is the harmonic mean of the two adjacent
            // differences; 1 and 2 give 1.33.
            bool slope1 = p1 > p0 && p1 < p2 || p1 < p0 && p1 > p2;
            bool slope2 = p2 > p1 && p2 < p3 || p2 < p1 && p2 > p3;
            a1 = slope1 ? 2f / (1f / (p2 - p1) + 1f / (p1 - p0)) : 0f;
            b1 = slope2 ? 2f / (1f / (p3 - p2) + 1f / (p2 - p1)) : 0f;
            // End spans set the outer tangent to 1.5·difference − 0.5·inner tangent; a difference
            // of 2 and an inner tangent of 1 give 2.5.
            if (segment == 0)
                a1 = 3f / 2 * (p2 - p1) - 1f / 2 * b1;
            if (segment == nv - 2)
                b1 = 3f / 2 * (p2 - p1) - 1f / 2 * a1;
        }
        else
        {
            // With two nodes both tangents equal the difference, which gives a straight line.
            a1 = p2 - p1;
            b1 = a1;
        }

        (seg.CoefficientA, seg.CoefficientB, seg.CoefficientC, seg.CoefficientD) = FindCoefficients(0, 1, p1, p2, a1, b1);
        segments[segment] = seg;
    }

    [Serializable]
    private struct _Spline1dRegularSegment
    {
        // This is a simpler version of the segment.
        public float value;

        // Note JsonIgnore means do not serialize these fields
        [JsonIgnore] public float CoefficientA, CoefficientB, CoefficientC, CoefficientD;

        public _Spline1dRegularSegment(float v)
        {
            CoefficientA = 0;
            CoefficientB = 0;
            CoefficientC = 0;
            CoefficientD = 0;
            value = v;
        }

        /// <summary>
        /// Horner form of A·t³ + B·t² + C·t + D.
        /// </summary>
        public float Evaluate(float t)
        {
            return ((CoefficientA * t + CoefficientB) * t + CoefficientC) * t + CoefficientD;
        }

        /// <summary>
        /// This is the derivative with respect to t, which equals the slope per node step because
        /// nodes are one unit apart.
        /// </summary>
        public float EvaluateDerivative(float t)
        {
            return (3 * CoefficientA * t + 2 * CoefficientB) * t + CoefficientC;
        }

        public float EvaluateSecondDerivative(float t)
        {
            return 6 * CoefficientA * t + 2 * CoefficientB;
        }
    }
}
