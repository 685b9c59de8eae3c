/*
 * Declares a sealed class with one static readonly self-typed field, visible only inside the
 * assembly.
 */
namespace A;

internal sealed class SharedState6
{
	internal static readonly SharedState6 Instance;
}
