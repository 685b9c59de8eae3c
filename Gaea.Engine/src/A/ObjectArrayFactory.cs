/*
 * Allocates an object array of the given length, every element null.
 */
namespace A
{
	internal sealed class ObjectArrayFactory
	{
		internal static object[] Create(int length)
		{
			return new object[length];
		}
	}
}
