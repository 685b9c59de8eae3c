/*
 * Allocates a zero-filled float array; a negative length throws OverflowException.
 */
namespace A
{
	internal sealed class FloatArrayFactory
	{
		internal static float[] Create(int length)
		{
			return new float[length];
		}
	}
}
