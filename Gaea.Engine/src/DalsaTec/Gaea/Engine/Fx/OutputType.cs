namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// SingleImage is 0, so it is the default.
/// </summary>
public enum OutputType
{
    SingleImage,
    CroppedTiles,
    Tiled,
    EXR,
    Single,
    Tiles,
    // The name the export nodes use for one whole-terrain image
    Landscape = SingleImage,
}
