/*
 * Allocates a MagickColor array whose elements all start null, since MagickColor is a class.
 */
using ImageMagick;

namespace A
{
	internal sealed class MagickColorArrayFactory
	{
		internal static MagickColor[] Create(int length)
		{
			return new MagickColor[length];
		}
	}
}
