/*
 * Declares the sealed internal class AUQ, whose only member is a static readonly AUQ field.
 */
using System.Diagnostics.CodeAnalysis;

namespace A
{
	internal sealed class AUQ
	{
		internal static readonly AUQ Instance;
	}
}
