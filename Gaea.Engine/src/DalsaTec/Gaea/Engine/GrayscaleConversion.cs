namespace DalsaTec.Gaea.Engine;

/// <summary>
/// BT601 and BT709 name the ITU luma weightings, and the values are pinned 0 to 3.
/// </summary>
public enum GrayscaleConversion
{
    Average = 0,
    BT601 = 1,
    BT709 = 2,
    RedChannel = 3,
    // Members the nodes name
    None = 4,
    Luminance = BT709
}
