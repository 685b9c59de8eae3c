/*
 * Declares a sealed class whose one member is a static readonly self-typed field.
 */
namespace A;

internal sealed class SharedState2
{
	protected internal static readonly SharedState2 Instance;
}
