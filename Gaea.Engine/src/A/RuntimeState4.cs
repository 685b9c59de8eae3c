/*
 * Declares a sealed class exposing a single static readonly field typed as itself.
 */
namespace A;

internal sealed class RuntimeState4
{
	protected internal static readonly RuntimeState4 Instance;
}
