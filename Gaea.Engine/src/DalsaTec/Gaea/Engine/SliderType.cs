/*
 * Slider kinds with Percentage at 0 as the default; each name has its own number.
 */
namespace DalsaTec.Gaea.Engine;

public enum SliderType
{
    Percentage,
    Float,
    Integer,
    Degrees,
    Altitude,
    Normal,
    Angle,
    Int,
    IntRange,
    Percent,
    Range,
    ScaledDecay,
    float2,
}
