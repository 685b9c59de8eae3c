/*
 * Declares the static Preprocess class, whose internal Run method takes an engine parameter and a
 * string value.
 */
using Gaea.Engine.Core.Parameters;

namespace Gaea.Automation
{
	public static class Preprocess
	{
		internal static void Run(Gaea.Engine.Core.Parameters.Parameter parameter, string value)
		{
		}
	}
}
