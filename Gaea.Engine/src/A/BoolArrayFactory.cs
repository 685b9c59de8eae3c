/*
 * Allocates a bool array of the given length, every element false.
 */
namespace A
{
	internal sealed class BoolArrayFactory
	{
		internal static bool[] Create(int length)
		{
			return new bool[length];
		}
	}
}
