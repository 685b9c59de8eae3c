/*
 * Holds one static ParamList reference shared program-wide, null until some code assigns it.
 */
using Gaea.Engine.Core.Parameters;

namespace A;

internal sealed class ParameterHolder
{
	internal static ParamList Parameters;
}
