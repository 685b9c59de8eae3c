/*
 * Declares a sealed class holding one static readonly field of the same class.
 */
namespace A;

internal sealed class SharedState3
{
	protected internal static readonly SharedState3 Instance;
}
