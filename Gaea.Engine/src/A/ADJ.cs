/*
 * Declares the sealed class ADJ, holding a single protected internal static readonly field typed
 * as ADJ.
 */
namespace A
{
	internal sealed class ADJ
	{
		protected internal static readonly ADJ Instance;
	}
}
