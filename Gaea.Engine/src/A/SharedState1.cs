/*
 * Declares a sealed class holding a single static readonly field typed as itself.
 */
namespace A;

internal sealed class SharedState1
{
	protected internal static readonly SharedState1 Instance;
}
