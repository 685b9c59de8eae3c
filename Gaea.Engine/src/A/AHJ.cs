/*
 * Declares the sealed internal class AHJ, whose only member is a static readonly AHJ field.
 */
namespace A
{
	internal sealed class AHJ
	{
		internal static readonly AHJ Instance;
	}
}
