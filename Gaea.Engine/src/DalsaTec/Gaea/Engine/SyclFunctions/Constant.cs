// Constant maps the nodes ask for; no SYCL kernel is loaded for them, so they are filled here.
namespace DalsaTec.Gaea.Engine.SyclFunctions;

public static class Constant
{
    /// <summary>
    /// A map at the active build resolution filled with 1 when value is set, else 0; three
    /// channels when rgb is set.
    /// </summary>
    public static Map Run(bool value, bool rgb = false) =>
        new Map(BuildOrchestrator.CurrentContext.Resolution, rgb ? 3 : 1, new[] { value ? 1f : 0f });
}
