/*
 * Declares the sealed internal class AMJ, whose only member is a static readonly AMJ field.
 */
namespace A
{
	internal sealed class AMJ
	{
		internal static readonly AMJ Instance;
	}
}
