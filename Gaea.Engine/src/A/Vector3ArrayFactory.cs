/*
 * Allocates a Vector3 array of the given length, every element Vector3.Zero.
 */
using System.Numerics;

namespace A
{
	internal sealed class Vector3ArrayFactory
	{
		internal static Vector3[] Create(int length)
		{
			return new Vector3[length];
		}
	}
}
