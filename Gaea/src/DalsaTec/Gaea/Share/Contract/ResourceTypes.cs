/*
 * Names the kinds of shared resource as string constants, each equal to its member name.
 */
namespace DalsaTec.Gaea.Share.Contract;

public static class ResourceTypes
{
    public const string Preset = "Preset";
    public const string ExampleFile = "ExampleFile";
    public const string Template = "Template";
    public const string Gradient = "Gradient";
}
