/*
 * Helpers of the engine-definition exporters (the Unity node): the header text, the map prepared
 * for a raw write, and the 16-bit raw write into the output folder.
 */
namespace DalsaTec.Gaea.Engine;

internal static class DefinitionHelper
{
    internal static class MeshProcessor
    {
        /// <summary>The header naming the terrain id, heightmap size, width, scaled height and terrain height, one "Name=value" line each.</summary>
        internal static string MeshSettingsTextTemplate(string id, int size, float width, float height, float terrainHeight) =>
            $"Id={id}\nSize={size}\nWidth={width}\nHeight={height}\nTerrainHeight={terrainHeight}\n";

        /// <summary>A NaN-free copy, detached from the cached map it came from (Node.ExportMap's preparation, on a copy).</summary>
        internal static Map RemovePrimaryMap(Map map) => MapFlip.RemoveNans(map.Copy());

        /// <summary>Writes 16-bit raw samples; a relative name goes into the output folder.</summary>
        internal static void SaveRaw(string filename, Map map) => ExportHelpers.SaveRawAlt(FileUtils.ResolveOutputPath(filename, null), map);
    }
}
