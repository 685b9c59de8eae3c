/*
 * Enumerates three noise styles; Default has value zero, so an unset field takes it.
 */
namespace Gaea.Engine.Engine.Makers
{
public enum NoiseType { Default, Ridged, Billowy };
}
