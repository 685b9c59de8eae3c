/*
 * Declares the sealed class AFQ, holding a single protected internal static readonly field typed
 * as AFQ.
 */
using System.Diagnostics.CodeAnalysis;

namespace A
{
	internal sealed class AFQ
	{
		protected internal static readonly AFQ Instance;
	}
}
