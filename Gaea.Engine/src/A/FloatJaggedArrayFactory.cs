/*
 * Allocates the outer float[][] only; every row starts null until assigned.
 */
namespace A
{
	internal sealed class FloatJaggedArrayFactory
	{
		internal static float[][] Create(int length)
		{
			return new float[length][];
		}
	}
}
