/*
 * Builds shared images and float fields once, in the static constructor. A 512×512 radial gradient
 * is multiplied by a blurred, darkened copy of itself, and the result is kept in Gradient. DQE.SC
 * is given the copy's size and yields an image that is auto-levelled into a 2048 field and a 1024
 * field. The brush images load only in ErosionStudio mode.
 */
using System.Windows.Media;
using ImageMagick;
using ImageMagick.Formats;
using DalsaTec;
using Gaea.Engine.Core;
using Gaea.Engine.Core.Layer;

namespace A
{
	public static class CSA
	{
		static CSA()
		{
			Gradient = new MagickImage("radial-gradient:", 512, 512)
			{
				VirtualPixelMethod = VirtualPixelMethod.Black
			};
			IMagickImage<float> magickImage = CSA.Gradient.Clone();
			magickImage.GaussianBlur(33.0, 33.0);
			magickImage.BrightnessContrast(new Percentage(-20), new Percentage(-10));
			CSA.Gradient.Composite(magickImage, CompositeOperator.Multiply);
			using (MagickImage magickImage2 = DQE.SC(new RTA(magickImage.Height, magickImage.Width), 0.25f))
			{
				magickImage2.Alpha(AlphaOption.Off);
				magickImage2.Resize(2048, 2048);
				magickImage2.AutoLevel();
				CSA.LargeField = TVE.MS(magickImage2);
				// SmallField is taken from this same image after a second resize, so LargeField
				// has to be read first, while the image is still 2048 pixels.
				magickImage2.Resize(1024, 1024);
				CSA.SmallField = TVE.MS(magickImage2);
			}
			magickImage.Dispose();
			if (QPE.J == Gaea.ApplicationMode.ErosionStudio)
			{
				CSA.M = new MagickImage("Resources\\Brushes\\b1.png", new MagickReadSettings(new PngReadDefines()));
				CSA.I = new MagickImage("Resources\\Brushes\\b2.png", new MagickReadSettings(new PngReadDefines()));
				CSA.D = new MagickImage("Resources\\Brushes\\b3.png", new MagickReadSettings(new PngReadDefines()));
				CSA.U = new MagickImage("Resources\\Brushes\\b4.png", new MagickReadSettings(new PngReadDefines()));
				CSA.O = new MagickImage("Resources\\Brushes\\b5.png", new MagickReadSettings(new PngReadDefines()));
			}
		}

		/// <summary>
		/// Returns a clone, so callers can change or dispose it without touching the shared
		/// Gradient; the flag is ignored.
		/// </summary>
		public static MagickImage N(bool unused = false)
		{
			return CSA.Gradient.Clone() as MagickImage;
		}

		/// <summary>
		/// Returns the shared arrays themselves, not copies, so writing into the result changes it
		/// for every later caller.
		/// </summary>
		public static float[] W(bool large)
		{
			if (!large)
			{
				return CSA.SmallField;
			}
			return CSA.LargeField;
		}

		private static MagickImage Gradient;

		private static float[] SmallField;

		private static float[] LargeField;

		internal static MagickImage M;

		internal static MagickImage I;

		internal static MagickImage D;

		internal static MagickImage U;

		internal static MagickImage O;
	}
}
