/*
 * Declares a sealed class whose only member is a static readonly field of its own type.
 */
namespace A;

internal sealed class SharedState5
{
	protected internal static readonly SharedState5 Instance;
}
