/*
 * Cuts an image into full-width horizontal strips that overlap by paddingPixels, then pastes them
 * back with each strip's bottom padding faded out. Split and Recombine need the same TileSettings,
 * and the strips must stay in top-to-bottom order.
 */
using System.Collections.Generic;

using ImageMagick;

using GaeaEngine = Gaea.Engine;

namespace Gaea.Services.Renderer
{
	public class StripProcessing
	{
		public StripProcessing() { }

		public int GetBlendFactor(float f, int defaultBlend = 5, int maximumBlend = 10)
		{
			// Below 0.35 the default is returned; otherwise the product is truncated, so with the
			// defaults f 0.5 gives 5 and f 0.35 gives 3.
			if (f < 0.35f)
			{
				return defaultBlend;
			}
			else
			{
				return (int)(maximumBlend * f);
			}
		}

		public List<MagickImage> Split(MagickImage im, TileSettings settings)
		{
			List<MagickImage> res = new List<MagickImage>();
			int y = 0;
			// With TileSettings(1000, 4, 10), strips start at 0, 250, 500 and 750, each 350 tall,
			// so neighbouring strips share 100 rows.
			for (int i = 0; i < settings.tileCount; i++)
			{
				if (y != 0)
				{
					y -= settings.paddingPixels;
				}
				MagickImage tile = im.Clone() as MagickImage;
				tile.Crop(new MagickGeometry(0, y, settings.originalWidth, settings.paddedSize));
				res.Add(tile);
				y += settings.paddedSize;
			}
			return res;
		}

		public MagickImage Recombine(MagickImage source, List<MagickImage> tiles, TileSettings settings)
		{
			MagickImage finalImage = source.Clone() as MagickImage;
			// After Negate the mask is white with its last paddingPixels rows fading to black, and
			// Alpha Copy turns that brightness into opacity.
			MagickImage virtualClone = new MagickImage(MagickColors.Black, settings.originalWidth, settings.paddedSize);
			virtualClone.ColorType = ColorType.Grayscale;
			MagickImage gradient = new MagickImage("gradient:black-white", settings.originalWidth, settings.paddingPixels);
			virtualClone.Composite(gradient, 0, settings.paddedSize - settings.paddingPixels);
			gradient.Dispose();
			virtualClone.Negate();
			finalImage.VirtualPixelMethod = virtualClone.VirtualPixelMethod = VirtualPixelMethod.Transparent;
			virtualClone.Alpha(AlphaOption.Copy);

			int i = 0;
			foreach (MagickImage tile in tiles)
			{
				tile.Alpha(AlphaOption.Set);
				tile.VirtualPixelMethod = VirtualPixelMethod.Transparent;
				// The bottom strip stays opaque because no strip lies below it.
				if (i != tiles.Count - 1)
				{
					tile.Composite(virtualClone, CompositeOperator.CopyAlpha);
				}
				i++;
			}
			virtualClone.Dispose();
			int offsetY = finalImage.Height;
			// Strips are pasted bottom-up at tileSize spacing, so each strip's faded padding lands
			// on top of the strip already drawn beneath it.
			for (int i2 = tiles.Count - 1; i2 > -1; i2--)
			{
				int height = tiles[i2].Height < settings.tileSize ? tiles[i2].Height : settings.tileSize;
				finalImage.Composite(tiles[i2], 0, offsetY - height, CompositeOperator.Atop);
				offsetY -= height;
			}
			return finalImage;
		}
	}
}
