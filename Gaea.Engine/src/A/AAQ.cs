/*
 * Declares the sealed internal class AAQ, whose only member is a static readonly field of its own
 * type.
 */
namespace A
{
	internal sealed class AAQ
	{
		internal static readonly AAQ Instance;
	}
}
