/*
 * Declares a sealed class whose only member is a static readonly field of its own type.
 */
namespace A;

internal sealed class LoggingState
{
	protected internal static readonly LoggingState Instance;
}
