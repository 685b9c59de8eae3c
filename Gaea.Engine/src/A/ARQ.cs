/*
 * Declares the sealed class ARQ, holding a single protected internal static readonly field typed
 * as ARQ.
 */
using System.Diagnostics.CodeAnalysis;

namespace A
{
	internal sealed class ARQ
	{
		protected internal static readonly ARQ Instance;
	}
}
