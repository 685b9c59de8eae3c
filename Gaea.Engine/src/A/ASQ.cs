/*
 * Declares the sealed class ASQ, holding a single protected internal static readonly field typed
 * as ASQ.
 */
using System.Diagnostics.CodeAnalysis;

namespace A
{
	internal sealed class ASQ
	{
		protected internal static readonly ASQ Instance;
	}
}
