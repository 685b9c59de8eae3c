// Inversion the nodes ask for; no SYCL kernel is loaded for it, so the engine's Invert runs.
namespace DalsaTec.Gaea.Engine.SyclFunctions;

public static class Invert
{
    /// <summary>
    /// The map inverted in place (1 - value) and returned.
    /// </summary>
    public static Map Run(Map map) => MapFlip.Invert(map);
}
