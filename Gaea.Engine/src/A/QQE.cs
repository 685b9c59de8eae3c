/*
 * Each method calls Invoke on another class's static C member with this instance and its
 * arguments, and returns that call's result.
 */
using System.Collections.Generic;
using ImageMagick;

namespace A
{
	public class QQE
	{
		public QQE()
		{
		}

		public int C(float value, int low = 5, int high = 10)
		{
			return PCZ.C.Invoke(this, value, low, high);
		}

		public List<MagickImage> S(MagickImage image, GQE layer)
		{
			return VCZ.C.Invoke(this, image, layer);
		}

		public MagickImage E(MagickImage image, List<MagickImage> layers, GQE layer)
		{
			return ICZ.C.Invoke(this, image, layers, layer);
		}
	}
}
