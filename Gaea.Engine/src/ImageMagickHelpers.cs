using ImageMagick;
using DalsaTec.Gaea.Engine;

static class ImageMagickHelpers
{
    #region CHANNELS

    public static void ApplyAlphaAction(MagickImage image, Map map)
    {
        // Alpha is turned off for every map that does not have exactly four channels.
        if (map.NumberOfChannels != 4)
            image.Alpha(AlphaAction.Off);
    }
    #endregion

    #region COLORS
    /// <summary>
    /// Applies the current color space.
    /// </summary>
    /// <param name="image">Magick Image</param>
    /// <param name="map">Map</param>
    public static void ApplyColorSpace(MagickImage image, Map map)
    {
        // Single-channel maps keep the image's color space, and others take the build output's
        // color space.
        if (map.NumberOfChannels > 1)
            image.ColorSpace = DalsaTec.Gaea.Engine.Fx.ColorspaceExtensions.ToMagick(ProjectSession.CurrentBuildDefinition.Output.ColorSpace);
    }
    #endregion
}
