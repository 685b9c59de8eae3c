/*
 * Declares the sealed internal class ATQ, whose only member is a static readonly ATQ field.
 */
using System.Diagnostics.CodeAnalysis;

namespace A
{
	internal sealed class ATQ
	{
		internal static readonly ATQ Instance;
	}
}
