using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using ImageMagick;
using A;
using Gaea.Engine.Core.Types;
using Gaea.Services.Renderer;

namespace Gaea.Layers.Primitives;

/// <summary>
/// Provides access to prepared color gradient tables.
/// </summary>
public static class ColorTables
{
    /// <summary>
    /// Prepared "Rocky" colors
    /// </summary>
    public static List<BitmapSource> Rocky = new List<BitmapSource>();

    /// <summary>
    /// Prepared "Sandy" colors
    /// </summary>
    public static List<BitmapSource> Sandy = new List<BitmapSource>();

    /// <summary>
    /// Prepared "Green" colors
    /// </summary>
    public static List<BitmapSource> Green = new List<BitmapSource>();

    /// <summary>
    /// Prepared "Blue" colors
    /// </summary>
    public static List<BitmapSource> Blue = new List<BitmapSource>();

    /// <summary>
    /// Prepared "Colorful" colors
    /// </summary>
    public static List<BitmapSource> Colorful = new List<BitmapSource>();

    /// <summary>
    /// Prepared viewport and export colors
    /// </summary>
    public static List<BitmapSource> Viewport = new List<BitmapSource>();

    /// <summary>
    /// Prepared mask colors
    /// </summary>
    public static List<BitmapSource> Masks = new List<BitmapSource>();

    /// <summary>
    /// Base color table image
    /// </summary>
    internal static MagickImage RockyCLUT;

    /// <summary>
    /// Base color table image
    /// </summary>
    internal static MagickImage SandyCLUT;

    /// <summary>
    /// Base color table image
    /// </summary>
    internal static MagickImage GreenCLUT;

    /// <summary>
    /// Base color table image
    /// </summary>
    internal static MagickImage BlueCLUT;

    /// <summary>
    /// Base color table image
    /// </summary>
    internal static MagickImage ColorfulCLUT;

    /// <summary>
    /// Base color table image
    /// </summary>
    internal static MagickImage _2DCLUT;

    /// <summary>
    /// Base color table image
    /// </summary>
    internal static MagickImage MasksCLUT;

    /// <summary>
    /// Generates one or all color table gradients
    /// </summary>
    /// <param name="i">Color table index (or -1 for all).</param>
    public static void GenerateGradients(int i = -1)
    {
        // Index -1 loads every table in order; any single index loads just that one.
        if(i == -1 || i == 0)
        {
            // An already loaded table is kept as is, and loading moves on to the next table.
            if(RockyCLUT == null)
            {
                RockyCLUT = new MagickImage("Resources\\CLUT\\clutRocky.png");
                // Alpha is turned off so later pixel reads carry only colour channels.
                RockyCLUT.Alpha(AlphaOption.Off);
            }
        }

        if(i == -1 || i == 1)
        {
            if(SandyCLUT == null)
            {
                SandyCLUT = new MagickImage("Resources\\CLUT\\clutSandy.png");
                SandyCLUT.Alpha(AlphaOption.Off);
            }
        }

        if(i == -1 || i == 2)
        {
            if(GreenCLUT == null)
            {
                GreenCLUT = new MagickImage("Resources\\CLUT\\clutGreen.png");
                GreenCLUT.Alpha(AlphaOption.Off);
            }
        }

        if(i == -1 || i == 3)
        {
            if(BlueCLUT == null)
            {
                BlueCLUT = new MagickImage("Resources\\CLUT\\clutBlue.png");
                BlueCLUT.Alpha(AlphaOption.Off);
            }
        }

        if(i == -1 || i == 4)
        {
            if(ColorfulCLUT == null)
            {
                ColorfulCLUT = new MagickImage("Resources\\CLUT\\clutColorful.png");
                ColorfulCLUT.Alpha(AlphaOption.Off);
            }
        }

        if(i == -1 || i == 5)
        {
            if(_2DCLUT == null)
            {
                _2DCLUT = new MagickImage("Resources\\CLUT\\clut2D.png");
                _2DCLUT.Alpha(AlphaOption.Off);
            }
        }
        if(i == -1 || i == 6)
        {
            if(MasksCLUT == null)
            {
                MasksCLUT = new MagickImage("Resources\\CLUT\\clutMasks.png");
                MasksCLUT.Alpha(AlphaOption.Off);
            }
        }
    }

    /// <summary>
    /// Gets specific CLUT image
    /// </summary>
    /// <param name="choice">Level value from various dropdowns</param>
    /// <returns>MagickImage</returns>
    public static MagickImage GetClut(int choice)
    {
        // Indexes outside 1..6 load nothing here yet fall back to Rocky below, so RockyCLUT can
        // still be null.
        GenerateGradients(choice);
        switch(choice)
        {
            case 1:  return SandyCLUT;
            case 2:  return GreenCLUT;
            case 3:  return BlueCLUT;
            case 4:  return ColorfulCLUT;
            case 5:  return _2DCLUT;
            case 6:  return MasksCLUT;
            default: return RockyCLUT;
        }
    }

    /// <summary>
    /// Return BitmapSource representation of specific CLUT.
    /// </summary>
    /// <param name="choice">Level value from various dropdowns/</param>
    /// <returns>List of BitmapSource</returns>
    public static List<BitmapSource> GetLibrary(int choice)
    {
        GenerateGradients(choice);
        switch(choice)
        {
            case 1:
            {
                // Slices are built once per table and cached; later calls return the same list
                // instance.
                if(Sandy.Count == 0) ProcessMagickImage(SandyCLUT, Sandy);
                return Sandy;
            }
            case 2:
            {
                if(Green.Count == 0) ProcessMagickImage(GreenCLUT, Green);
                return Green;
            }
            case 3:
            {
                if(Blue.Count == 0) ProcessMagickImage(BlueCLUT, Blue);
                return Blue;
            }
            case 4:
            {
                if(Colorful.Count == 0) ProcessMagickImage(ColorfulCLUT, Colorful);
                return Colorful;
            }
            case 5:
            {
                if(Viewport.Count == 0) ProcessMagickImage(_2DCLUT, Viewport);
                return Viewport;
            }
            case 6:
            {
                if(Masks.Count == 0) ProcessMagickImage(MasksCLUT, Masks);
                return Masks;
            }
            // An index outside 1..6 may not have loaded RockyCLUT, so slicing it here can see a
            // null image.
            default:
            {
                if(Rocky.Count == 0) {
                    ProcessMagickImage(RockyCLUT, Rocky);
                }
                return Rocky;
            }
        }
    }
       
        internal static void ProcessMagickImage(MagickImage image, List<BitmapSource> list)
        {
            // Each tile is one full-width, one-pixel-high row, so a table H pixels tall yields H
            // preview strips in top-to-bottom order.
            var images = image.CropToTiles(image.Width,1).ToArray();
            foreach(var tile in images)
            {
                list.Add(ToBitmapSource(tile));
                // The tile is disposed right after copying, since the BitmapSource holds its own
                // byte copy.
                tile.Dispose();
            }
        }
    
        /// <summary>
        /// Feeds a MagickImage into a BitmapSource.
        /// </summary>
        /// <param name="image">MagickImage source.</param>
        /// <returns>BitmapSource output.</returns>
        public static BitmapSource ToBitmapSource(this IMagickImage<float> image)
        {
            System.Windows.Media.PixelFormat pixelFormat = System.Windows.Media.PixelFormats.Rgb24;
            int bytesPerPixel = pixelFormat.BitsPerPixel / 8;
            // Stride is width times 3 bytes for Rgb24, with no row padding, matching the packed
            // RGB byte export.
            int stride = image.Width * bytesPerPixel;

            // Map the MagickImage to a byte array
            using(IUnsafePixelCollection<float> pixels = image.GetPixelsUnsafe())
            {
                // Requesting "RGB" drops any alpha so the byte layout matches the Rgb24 format.
                byte[] bytes = pixels.ToByteArray("RGB");
                // Copy the bytes to a BitmapSource
                return BitmapSource.Create(image.Width, image.Height, 96, 96, pixelFormat, null, bytes, stride);
            }
        }
}

/// <summary>
/// Provides access to simple brush prefabs.
/// </summary>
public static class _Prefabs
{
    /// <summary>
    /// Radial gradient sphere image source.
    /// </summary>
    static MagickImage plan;

    /// <summary>
    /// Radial gradient floating array for edge masking.
    /// </summary>
    static float[] maskMap;
    /// <summary>
    /// Radial gradient floating array for edge masking.
    /// </summary>
    static float[] maskMap2;

    /// <summary>
    /// Filter brush 1
    /// </summary>
    internal static MagickImage b1;
    /// <summary>
    /// Filter brush 2
    /// </summary>
    internal static MagickImage b2;
    /// <summary>
    /// Filter brush 3
    /// </summary>
    internal static MagickImage b3;
    /// <summary>
    /// Filter brush 4
    /// </summary>
    internal static MagickImage b4;
    /// <summary>
    /// Filter brush 5
    /// </summary>
    internal static MagickImage b5;

    /// <summary>
    /// Radial gradient source.
    /// </summary>
    static _Prefabs()
    {
        // Built once in the static constructor, so the first use of this class pays for the
        // gradient, masks and brush loading.
        plan = new MagickImage("radial-gradient:", 512, 512);
        // Black virtual pixels make the blur fade to dark at the image border instead of repeating
        // edge colours.
        plan.VirtualPixelMethod = VirtualPixelMethod.Black;
        var mask = plan.Clone();
        mask.GaussianBlur(33, 33);
        // The darkened, blurred copy multiplied onto the original softens and lowers the gradient
        // toward its rim.
        mask.BrightnessContrast(new Percentage(-20), new Percentage(-10));

        plan.Composite(mask, CompositeOperator.Multiply);

        // The cached mask is sized from the 512 by 512 radial image before resizing.
        var cachemask = TileService.ZY(new Point(mask.Height, mask.Width), 0.25f);
        cachemask.Alpha(AlphaOption.Off);
        cachemask.Resize(2048, 2048);
        // AutoLevel stretches the mask to the full range after resizing so its values span black
        // to white.
        cachemask.AutoLevel();
        // The 2048 mask is taken before shrinking so it is not built from the smaller copy.
        maskMap2 = XCZ.RZ(cachemask);
        cachemask.Resize(1024, 1024);
        maskMap = XCZ.RZ(cachemask);
        cachemask.Dispose();

        // Brushes load only in this application mode; otherwise b1 to b5 stay null.
        if(PCZ.WY == ApplicationMode.ErosionStudio)
        {
            b1 = new MagickImage("Resources\\Brushes\\b1.png", new MagickReadSettings(new ImageMagick.Formats.PngReadDefines()));
            b2 = new MagickImage("Resources\\Brushes\\b2.png", new MagickReadSettings(new ImageMagick.Formats.PngReadDefines()));
            b3 = new MagickImage("Resources\\Brushes\\b3.png", new MagickReadSettings(new ImageMagick.Formats.PngReadDefines()));
            b4 = new MagickImage("Resources\\Brushes\\b4.png", new MagickReadSettings(new ImageMagick.Formats.PngReadDefines()));
            b5 = new MagickImage("Resources\\Brushes\\b5.png", new MagickReadSettings(new ImageMagick.Formats.PngReadDefines()));
        }
    }

    /// <summary>
    /// Returns a radial gradient MagickImage
    /// </summary>
    /// <param name="noEdge">Has no effect.</param>
    /// <returns>MagickImage</returns>
    public static MagickImage GetRadialGradient(bool noEdge = false)
    {
        // A clone is returned so callers can change or dispose it without touching the shared
        // source.
        return plan.Clone() as MagickImage;
    }

    /// <summary>
    /// Returns an Edge Mask array
    /// </summary>
    /// <param name="tookay">True for the 2048 pixel mask, false for the 1024 pixel mask.</param>
    /// <returns>float[]</returns>
    public static float[] GetEdgeMask(bool tookay)
    {
        // The shared arrays are returned directly, so a caller writing into them changes the mask
        // for everyone.
        return tookay ? maskMap2 : maskMap;
    }
}
