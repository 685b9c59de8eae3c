/*
 * Declares a sealed class whose one member is a static readonly self-typed field.
 */
namespace A;

internal sealed class TaskState2
{
	protected internal static readonly TaskState2 Instance;
}
