/*
 * Six parameter display types, with Default at 0 and Metric at 5.
 */
namespace Gaea.Core.Parameters
{
	public enum ParameterDisplayType
	{
		Default,
		Percentage,
		Integer,
		Angle,
		Alternative,
		Metric
	}
}
