/*
 * Curvature kinds for a selector, numbered explicitly from 0 to 13 in declared order.
 */
namespace Gaea.Layers.Selectors;

public enum CURVATURE_TYPE
{
    PLAN = 0,
    HORIZONTAL = 1,
    VERTICAL = 2,
    MEAN = 3,
    GAUSSIAN = 4,
    MINIMAL = 5,
    MAXIMAL = 6,
    UNSPHERICITY = 7,
    ROTOR = 8,
    DIFFERENCE = 9,
    HORIZONTAL_EXCESS = 10,
    VERTICAL_EXCESS = 11,
    RING = 12,
    ACCUMULATION = 13
}
