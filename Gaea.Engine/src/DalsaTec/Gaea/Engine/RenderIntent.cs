/*
 * What rendered data represents, with the fixed values Heightfield 0, Mask 1, Color 2 and Raw 3.
 */
namespace DalsaTec.Gaea.Engine;

public enum RenderIntent
{
    Heightfield = 0,
    Mask = 1,
    Color = 2,
    Raw = 3,
}
