// Hidden string table of the obfuscated renderer: its strings live in an embedded resource that is not shipped.
using System.Resources;

internal static class StringTable
{
    private const string ResourceName = "Gaea.RenderEngine.StringTable";

    internal static string Get(int offset) => Read(offset);

    internal static string sgt(int offset) => Read(offset);

    internal static string a(int offset) => Read(offset);

    /// <summary>
    /// The table is this assembly's embedded resource; it is not shipped (and no decoder for it
    /// exists), so every read stops here.
    /// </summary>
    private static string Read(int offset) =>
        throw new MissingManifestResourceException(
            $"StringTable: embedded resource '{ResourceName}' is not shipped (offset {offset}).");
}
