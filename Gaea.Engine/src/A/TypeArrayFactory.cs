/*
 * Allocates a System.Type array of the given length, every element null.
 */
using System;

namespace A
{
	internal sealed class TypeArrayFactory
	{
		internal static Type[] Create(int length)
		{
			return new Type[length];
		}
	}
}
