/*
 * Declares a sealed class holding a single static readonly field typed as itself.
 */
namespace A;

internal sealed class RuntimeState1
{
	protected internal static readonly RuntimeState1 Instance;
}
