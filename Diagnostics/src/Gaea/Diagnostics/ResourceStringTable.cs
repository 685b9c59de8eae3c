// Hidden string table of the obfuscated tool: its strings live in an embedded resource that is not shipped.
using System.Resources;

namespace Gaea.Diagnostics;

internal static class ResourceStringTable
{
    internal static string Lookup(int offset) => Read(nameof(ResourceStringTable), offset.ToString());

    /// <summary>
    /// Each table is this assembly's embedded resource; none is shipped (and no decoder for it
    /// exists), so every read stops here.
    /// </summary>
    internal static string Read(string table, string entry) =>
        throw new MissingManifestResourceException($"{table}: embedded resource 'Diagnostics.{table}' is not shipped (entry {entry}).");
}
