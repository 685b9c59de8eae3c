using ImageMagick;

namespace DalsaTec.Gaea.Engine.Services.Export.Formats;

public sealed class PNG : FileFormat
{
    #region FILE INFO
    public override string Extension { get { return ".png"; } }
    public override string Name { get { return "Portable Network Graphics"; } }
    #endregion

    /// <summary>
    /// If active, the file can be written.
    /// </summary>
    public override bool CanWriteMap
    {
        get { return true; }
    }

    int bitDepth = 16;

    /// <summary>
    /// Bit depth to save the file (16 or 8 bit)
    /// </summary>
    public int BitDepth
    {
        get { return bitDepth; }
        set { bitDepth = value; }
    }

    bool ignoreColorSpace;

    /// <summary>
    /// If set to true, will ignore map's color space and save always linear.
    /// </summary>
    public bool IgnoreColorSpace
    {
        get { return ignoreColorSpace; }
        set { ignoreColorSpace = value; }
    }

    /// <summary>
    /// Write a png file.
    /// </summary>
    /// <param name="filename">The file to write.</param>
    /// <param name="map">The map data to write.</param>
    public override void WriteMap(string filename, Map map)
    {
        using (MagickImage image = MapConversions.ToMagickImage(map))
        {
            // Any other bit depth keeps the format the converted image already has.
            image.Format = BitDepth switch
            {
                8 => MagickFormat.Png24,
                16 => MagickFormat.Png48,
                32 => MagickFormat.Png64,
                _ => image.Format
            };

            ImageMagickHelpers.ApplyAlphaAction(image, map);

            // Color space is applied only to multi-channel maps below 32 bits, so 32-bit output
            // and single-channel maps stay linear.
            if (!IgnoreColorSpace && map.NumberOfChannels > 1 && BitDepth < 32)
                ImageMagickHelpers.ApplyColorSpace(image, map);

            // At 8 bits the fuzz is set to zero, so only exactly equal colors count as matching.
            if (BitDepth == 8)
                image.ColorFuzz = new Percentage(0);

            image.Write(filename);
        }
    }
}
