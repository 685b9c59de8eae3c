/*
 * Declares a sealed class whose one member is a static readonly self-typed field.
 */
namespace A;

internal sealed class RuntimeState2
{
	protected internal static readonly RuntimeState2 Instance;
}
