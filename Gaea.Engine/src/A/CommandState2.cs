/*
 * Declares a sealed class that holds a single static readonly field typed as itself.
 */
namespace A;

internal sealed class CommandState2
{
	protected internal static readonly CommandState2 Instance;
}
