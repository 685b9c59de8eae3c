/*
 * Declares a sealed class whose only member is a static readonly field of its own type.
 */
namespace A;

internal sealed class CommandState1
{
	protected internal static readonly CommandState1 Instance;
}
