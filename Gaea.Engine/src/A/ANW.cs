/*
 * Declares the sealed class ANW, holding a single protected internal static readonly field typed
 * as ANW.
 */
namespace A
{
	internal sealed class ANW
	{
		protected internal static readonly ANW Instance;
	}
}
