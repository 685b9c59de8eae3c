/*
 * Declares a sealed class holding one static readonly field of the same class.
 */
namespace A;

internal sealed class CommandState4
{
	protected internal static readonly CommandState4 Instance;
}
