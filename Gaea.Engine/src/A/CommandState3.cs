/*
 * Declares a sealed class whose one member is a static readonly self-typed field.
 */
namespace A;

internal sealed class CommandState3
{
	protected internal static readonly CommandState3 Instance;
}
