/*
 * Declares the sealed internal class AGQ, whose only member is a static readonly AGQ field.
 */
using System.Diagnostics.CodeAnalysis;

namespace A
{
	internal sealed class AGQ
	{
		internal static readonly AGQ Instance;
	}
}
