/* The slider curves and the static Clamp and Normalize the Pond node calls on Map and the tree held nowhere. */
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.Nodes;

internal static partial class MapTools
{
    extension(Map)
    {
        // Un-lerps a 0..2 size slider (Pond's Scale) onto 0..1 and squares it: 1 gives a quarter, 2 the whole.
        internal static float UnLerpPow(float value) => ValueMapping.MapAmount(value * 0.5f);

        // A tight (quadratic) curve of a 0..1 slider: finer control near zero, 0 and 1 stay.
        internal static float TightPow(float value) => ValueMapping.MapAmount(value);
    }
}

// Map.Clamp(map) and Map.Normalize(map): the map extensions in static form (apart from MapTools, whose
// instance forms lower to the same signatures).
internal static class MapStatics
{
    extension(Map)
    {
        internal static Map Clamp(Map map) => map.Clamp();

        internal static Map Normalize(Map map) => map.Normalize();
    }
}
