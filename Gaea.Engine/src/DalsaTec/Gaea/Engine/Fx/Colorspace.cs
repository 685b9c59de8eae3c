namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// The colour space an export is tagged with.
/// </summary>
public enum Colorspace
{
    NoColorspaceTagging,
    Default,
}

internal static class ColorspaceExtensions
{
    /// <summary>The ImageMagick colour space an export is written in: sRGB when tagged, otherwise none.</summary>
    internal static ImageMagick.ColorSpace ToMagick(this Colorspace colorspace) =>
        colorspace == Colorspace.Default ? ImageMagick.ColorSpace.sRGB : ImageMagick.ColorSpace.Undefined;
}
