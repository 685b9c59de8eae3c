/*
 * Keeps a process-wide, lazily filled cache of seven lookup-table images read from Resources\CLUT
 * and indexed 0 to 6. It also keeps each image cut into one-pixel-high rows converted to WPF
 * bitmaps. Load fills the missing images for one index or for all of them. GetImage and GetRows
 * call Load first and fall back to the rocky image for any other index. Row lists are filled on
 * first request and reused afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ImageMagick;

namespace Gaea.Layers.Common;

public static class ClutImageLibrary
{
    /// <summary>
    /// Null until Load reads it; once set, Load never reads it again.
    /// </summary>
    internal static MagickImage Rocky;
    
    internal static MagickImage Sandy;
    
    internal static MagickImage Green;
    
    internal static MagickImage Blue;

    internal static MagickImage Colorful;
    
    internal static MagickImage Clut2D;

    internal static MagickImage Masks;
    
    /// <summary>
    /// An empty list means the image has not been split yet; GetRows fills it on first use.
    /// </summary>
    public static List<BitmapSource> RockyRows = new List<BitmapSource>();

    public static List<BitmapSource> SandyRows = new List<BitmapSource>();

    public static List<BitmapSource> GreenRows = new List<BitmapSource>();

    public static List<BitmapSource> BlueRows = new List<BitmapSource>();

    public static List<BitmapSource> ColorfulRows = new List<BitmapSource>();

    public static List<BitmapSource> Clut2DRows = new List<BitmapSource>();

    public static List<BitmapSource> MaskRows = new List<BitmapSource>();

    /// <summary>
    /// An index of -1 loads all images. Images that are already present are skipped.
    /// </summary>
    public static void Load(int index = -1)
    {
        // Each block runs only for its own index or -1 and only while its field is null, so
        // repeated calls read no file twice.
        if (index == 0 || index == -1)
        {
            if (Rocky == null)
            {
                Rocky = new MagickImage("Resources\\CLUT\\clutRocky.png");
                // The alpha channel is dropped once, at load.
                Rocky.Alpha(AlphaOption.Off);
            }
        }
        if (index == 1 || index == -1)
        {
            if (Sandy == null)
            {
                Sandy = new MagickImage("Resources\\CLUT\\clutSandy.png");
                Sandy.Alpha(AlphaOption.Off);
            }
        }
        if (index == 2 || index == -1)
        {
            if (Green == null)
            {
                Green = new MagickImage("Resources\\CLUT\\clutGreen.png");
                Green.Alpha(AlphaOption.Off);
            }
        }
        if (index == 3 || index == -1)
        {
            if (Blue == null)
            {
                Blue = new MagickImage("Resources\\CLUT\\clutBlue.png");
                Blue.Alpha(AlphaOption.Off);
            }
        }
        if (index == 4 || index == -1)
        {
            if (Colorful == null)
            {
                Colorful = new MagickImage("Resources\\CLUT\\clutColorful.png");
                Colorful.Alpha(AlphaOption.Off);
            }
        }
        if (index == 5 || index == -1)
        {
            if (Clut2D == null)
            {
                Clut2D = new MagickImage("Resources\\CLUT\\clut2D.png");
                Clut2D.Alpha(AlphaOption.Off);
            }
        }
        // The last image is handled by an early return: any index other than 6 or -1, or masks
        // already loaded, ends here.
        if ((index != 6 && index != -1) || Masks != null)
        {
            return;
        }
        Masks = new MagickImage("Resources\\CLUT\\clutMasks.png");
        Masks.Alpha(AlphaOption.Off);
    }

    /// <summary>
    /// Unknown indexes load and return the rocky image.
    /// </summary>
    public static MagickImage GetImage(int index)
    {
        Load(index);
        switch (index)
        {
            case 0:
                return Rocky;
            case 1:
                return Sandy;
            case 2:
                return Green;
            case 3:
                return Blue;
            case 4:
                return Colorful;
            case 5:
                return Clut2D;
            case 6:
                return Masks;
            default:
                // Load(index) read nothing for an unknown index such as 9, so the rocky image is
                // loaded here before it is returned.
                Load(0);
                return Rocky;
        }
    }

    public static List<BitmapSource> GetRows(int index)
    {
        Load(index);
        switch (index)
        {
            case 0:
                // Count is the split marker: if an image yields no rows, it is split again on the
                // next call.
                if (RockyRows.Count == 0)
                {
                    SplitRows(Rocky, RockyRows);
                }
                return RockyRows;
            case 1:
                if (SandyRows.Count == 0)
                {
                    SplitRows(Sandy, SandyRows);
                }
                return SandyRows;
            case 2:
                if (GreenRows.Count == 0)
                {
                    SplitRows(Green, GreenRows);
                }
                return GreenRows;
            case 3:
                if (BlueRows.Count == 0)
                {
                    SplitRows(Blue, BlueRows);
                }
                return BlueRows;
            case 4:
                if (ColorfulRows.Count == 0)
                {
                    SplitRows(Colorful, ColorfulRows);
                }
                return ColorfulRows;
            case 5:
                if (Clut2DRows.Count == 0)
                {
                    SplitRows(Clut2D, Clut2DRows);
                }
                return Clut2DRows;
            case 6:
                if (MaskRows.Count == 0)
                {
                    SplitRows(Masks, MaskRows);
                }
                return MaskRows;
            default:
                // As in GetImage, unknown indexes fall back to the rocky rows, and the rocky image
                // is loaded first.
                Load(0);
                if (RockyRows.Count == 0)
                {
                    SplitRows(Rocky, RockyRows);
                }
                return RockyRows;
        }
    }

    internal static void SplitRows(MagickImage image, List<BitmapSource> rows)
    {
        // Tiles of full width and height 1 give one tile per pixel row: a 256 by 8 image yields
        // eight 256 by 1 tiles, added in order. Each tile is disposed once it has been converted.
        foreach (IMagickImage<float> row in image.CropToTiles(image.Width, 1).ToArray<IMagickImage<float>>())
        {
            rows.Add(ToBitmapSource(row));
            row.Dispose();
        }
    }

    /// <summary>
    /// Extension method. Rgb24 uses 24 bits, so there are 3 bytes per pixel and the stride is 3 ×
    /// width, 768 for a 256-wide row. Pixels are exported in R, G, B order to match that format, at
    /// 96 dpi.
    /// </summary>
    public static BitmapSource ToBitmapSource(this IMagickImage<float> image)
    {
        var format = PixelFormats.Rgb24;
        int bytesPerPixel = format.BitsPerPixel / 8;
        int stride = image.Width * bytesPerPixel;
        using (IUnsafePixelCollection<float> pixels = image.GetPixelsUnsafe())
        {
            byte[] data = pixels.ToByteArray("RGB");
            return BitmapSource.Create(image.Width, image.Height, 96d, 96d, format, null, data, stride);
        }
    }
}
