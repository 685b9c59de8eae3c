/*
 * Declares a sealed class holding a single static readonly field typed as itself.
 */
namespace A;

internal sealed class TaskState1
{
	protected internal static readonly TaskState1 Instance;
}
