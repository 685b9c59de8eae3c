/*
 * Serializable bit depths with explicit values: B8 is 0, B16 is 1 and B32 is 2.
 */
using System;

namespace Gaea
{
	[Serializable]
	public enum FileBitness
	{
		B8 = 0,
		B16 = 1,
		B32 = 2,
	}
}
