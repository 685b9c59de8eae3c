/*
 * Declares the sealed internal class ALQ, whose only member is a static readonly ALQ field.
 */
using System.Diagnostics.CodeAnalysis;

namespace A
{
	internal sealed class ALQ
	{
		internal static readonly ALQ Instance;
	}
}
