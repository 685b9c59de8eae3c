/*
 * Declares the sealed class AEJ, holding a single protected internal static readonly field typed
 * as AEJ.
 */
namespace A
{
	internal sealed class AEJ
	{
		protected internal static readonly AEJ Instance;
	}
}
