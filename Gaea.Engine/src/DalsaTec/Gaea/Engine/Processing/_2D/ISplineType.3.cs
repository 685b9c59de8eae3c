using System.Collections.Generic;
using System.Numerics;

namespace DalsaTec.Gaea.Engine.Processing._2D;

/// <summary>
/// Interface for a segment of the cubic Spline.
/// </summary>
public interface ISplineType
{
    /// <summary>
    /// Each spline clones its strategy so resampled splines do not share a strategy object.
    /// </summary>
    ISplineType Clone();

    /// <summary>
    /// Default interface body does nothing; implementations fill coefficients for the segment at
    /// this index.
    /// </summary>
    public void CalculateCoefficients(int segment, ref List<_Spline2DSegment> segments) { }
}
