/*
 * Declares a sealed class holding one static readonly field of the same class.
 */
namespace A;

internal sealed class RuntimeState3
{
	protected internal static readonly RuntimeState3 Instance;
}
