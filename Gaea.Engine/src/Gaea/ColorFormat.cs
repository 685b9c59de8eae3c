/*
 * Serializable color format choice: RGB at 0, sRGB at 1, scRGB at 2.
 */
using System;

namespace Gaea
{
	[Serializable]
	public enum ColorFormat
	{
		RGB,
		sRGB,
		scRGB
	}
}
