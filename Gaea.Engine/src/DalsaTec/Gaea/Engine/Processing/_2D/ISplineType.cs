/*
 * Clonable spline type; its default CalculateCoefficients leaves segments unchanged.
 */
namespace DalsaTec.Gaea.Engine.Processing._2D;

public interface ISplineType
{
	ISplineType Clone();

	public void CalculateCoefficients( int                     segment,
	                                   ref List<_Spline2DSegment> segments )
	{
	}
}
