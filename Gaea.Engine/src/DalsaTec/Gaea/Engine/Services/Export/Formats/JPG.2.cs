/*
 * Saves a map as a JPEG through ImageMagick. The map becomes a MagickImage, and the map's color
 * space is applied unless IgnoreColorSpace is set. The alpha channel is switched off before
 * writing, since JPEG cannot store alpha, and the image is disposed afterwards.
 */
#region Using Directives

using ImageMagick;

#endregion

namespace DalsaTec.Gaea.Engine.Services.Export.Formats;

public sealed class JPG : FileFormat
{
    #region Fields

    private bool _ignoreColorSpace;

    #endregion

    #region Methods

    public override string Extension => ".jpg";

    public override string Name => "JPEG";

    public override bool CanWriteMap => true;

    public bool IgnoreColorSpace
    {
        get => _ignoreColorSpace;
        set => _ignoreColorSpace = value;
    }

    public override void WriteMap(string filename, Map map)
    {
        using var image = MapConversions.ToMagickImage(map);
        image.Format = MagickFormat.Jpeg;

        if (!IgnoreColorSpace)
            ImageMagickHelpers.ApplyColorSpace(image, map);
        image.Alpha(AlphaAction.Off);
        image.Write(filename);
    }

    #endregion
}
