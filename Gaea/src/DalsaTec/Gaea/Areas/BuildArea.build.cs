// BuildArea: the preset lists its location and tile-pattern menus offer.
namespace DalsaTec.Gaea.Areas;

public partial class BuildArea
{
    /// <summary>Output locations in the tokens the location box names (builds folder, file name, next free number).</summary>
    internal static readonly string[] PathPresets = ["<Builds>\\[Filename]\\[+++]", "<Builds>\\[Filename]"];

    /// <summary>Tile suffixes in the %X% and %Y% placeholders; the first is the default pattern.</summary>
    internal static readonly string[] NamingPresets = ["_y%Y%_x%X%", "_x%X%_y%Y%"];
}
