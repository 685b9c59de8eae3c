/*
 * Declares the sealed class AIQ, holding a single protected internal static readonly field typed
 * as AIQ.
 */
using System.Diagnostics.CodeAnalysis;

namespace A
{
	internal sealed class AIQ
	{
		protected internal static readonly AIQ Instance;
	}
}
