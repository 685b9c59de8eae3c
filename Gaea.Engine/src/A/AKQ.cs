/*
 * Declares the sealed internal class AKQ, whose only member is a static readonly AKQ field.
 */
using System.Diagnostics.CodeAnalysis;

namespace A
{
	internal sealed class AKQ
	{
		internal static readonly AKQ Instance;
	}
}
