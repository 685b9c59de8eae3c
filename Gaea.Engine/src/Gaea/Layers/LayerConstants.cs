/*
 * Names of a layer's primary input, primary output and mask ports.
 */
namespace Gaea.Layers;

public static class LayerConstants
{
    /// <summary>
    /// These are static fields, not const or readonly, so an assignment anywhere changes the name
    /// every reader sees.
    /// </summary>
    public static string PrimaryInput = "Primary Input";

    public static string PrimaryOutput = "Primary Output";

    public static string Mask = "Mask";
}
