/*
 * Allocates a ushort array of the given length, every element zero.
 */
namespace A
{
	internal sealed class UShortArrayFactory
	{
		internal static ushort[] Create(int length)
		{
			return new ushort[length];
		}
	}
}
