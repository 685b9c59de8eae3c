/*
 * Derives strip geometry from an image width, a strip count and a padding percentage, with integer
 * truncation; w 1000, t 4, p 10 give 100 padding pixels, tileSize 250, paddedSize 350 and half 50.
 */
namespace Gaea.Services.Renderer
{
	public struct TileSettings
	{
		public TileSettings(int w, int t, int p) : this()
		{
			originalWidth = w;
			tileCount = t;
			paddingPercentage = p;
			paddingPixels = (int)(w * (p / 100d));
			tileSize = w / t;
			paddedSize = tileSize + paddingPixels;
			half = paddingPixels / 2;
		}

		public int originalWidth { get; set; }
		public int tileCount { get; set; }
		public int paddingPercentage { get; set; }
		public int paddingPixels { get; set; }
		public int tileSize { get; set; }
		public int paddedSize { get; set; }
		public int half { get; set; }
	}
}
