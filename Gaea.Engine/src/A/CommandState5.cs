/*
 * Declares a sealed class exposing a single static readonly field typed as itself.
 */
namespace A;

internal sealed class CommandState5
{
	protected internal static readonly CommandState5 Instance;
}
