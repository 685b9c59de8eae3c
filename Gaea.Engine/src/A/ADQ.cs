/*
 * Declares the sealed internal class ADQ, whose only member is a static readonly ADQ field.
 */
using System.Diagnostics.CodeAnalysis;

namespace A
{
	internal sealed class ADQ
	{
		internal static readonly ADQ Instance;
	}
}
