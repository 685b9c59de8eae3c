/*
 * Declares the sealed class ABQ, holding a single protected internal static readonly field typed
 * as ABQ.
 */
using System.Diagnostics.CodeAnalysis;

namespace A
{
	internal sealed class ABQ
	{
		protected internal static readonly ABQ Instance;
	}
}
