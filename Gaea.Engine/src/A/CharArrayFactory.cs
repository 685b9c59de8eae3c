/*
 * Allocates a char array of the given length, every element '\0'.
 */
namespace A
{
	internal sealed class CharArrayFactory
	{
		internal static char[] Create(int length)
		{
			return new char[length];
		}
	}
}
