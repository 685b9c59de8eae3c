/*
 * Declares the sealed class AGW, holding a single protected internal static readonly field typed
 * as AGW.
 */
namespace A
{
	internal sealed class AGW
	{
		protected internal static readonly AGW Instance;
	}
}
