/*
 * Tile blend amounts whose values equal their percentages: 0, 25, 50, 75 and 100.
 */
namespace Gaea.Services.Renderer;

public enum TileBlending
{
    p0 = 0,
    p25 = 25,
    p50 = 50,
    p75 = 75,
    p100 = 100
}
