/*
 * Noise styles Default, Ridged and Billowy, valued 0, 1 and 2.
 */
namespace Gaea.Processors.Makers;

public enum NoiseType
{
    Default = 0,
    Ridged = 1,
    Billowy = 2
}
