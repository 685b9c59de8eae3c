/*
 * Declares the sealed internal class AEQ, whose only member is a static readonly AEQ field.
 */
using System.Diagnostics.CodeAnalysis;

namespace A
{
	internal sealed class AEQ
	{
		internal static readonly AEQ Instance;
	}
}
