/*
 * Declares a sealed class whose only member is a static readonly field of its own type.
 */
namespace A;

internal sealed class RuntimeState5
{
	protected internal static readonly RuntimeState5 Instance;
}
