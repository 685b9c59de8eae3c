/*
 * Declares the sealed internal class AHQ, whose only member is a static readonly AHQ field.
 */
using System.Diagnostics.CodeAnalysis;

namespace A
{
	internal sealed class AHQ
	{
		internal static readonly AHQ Instance;
	}
}
