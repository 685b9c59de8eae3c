/*
 * Declares a sealed class holding one static readonly field of the same class.
 */
namespace A;

internal sealed class TaskState3
{
	protected internal static readonly TaskState3 Instance;
}
