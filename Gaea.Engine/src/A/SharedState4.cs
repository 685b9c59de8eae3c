/*
 * Declares a sealed class exposing a single static readonly field typed as itself.
 */
namespace A;

internal sealed class SharedState4
{
	protected internal static readonly SharedState4 Instance;
}
