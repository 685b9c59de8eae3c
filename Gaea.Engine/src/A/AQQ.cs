/*
 * Declares the sealed internal class AQQ, whose only member is a static readonly AQQ field.
 */
using System.Diagnostics.CodeAnalysis;

namespace A
{
	internal sealed class AQQ
	{
		internal static readonly AQQ Instance;
	}
}
