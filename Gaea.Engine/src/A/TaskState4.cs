/*
 * Declares a sealed class with one static readonly self-typed field, visible only inside the
 * assembly.
 */
namespace A;

internal sealed class TaskState4
{
	internal static readonly TaskState4 Instance;
}
