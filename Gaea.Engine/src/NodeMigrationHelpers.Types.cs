using DalsaTec.Gaea.Engine.Services.IO;
using Newtonsoft.Json.Linq;

internal static partial class NodeMigrationHelpers
{
    /// <summary>Migrates one legacy node object in place (renamed settings, ports, removed fields).</summary>
    private static void MigrateNode(JObject node, Gaea2NodeMigration.Context context) => Gaea2NodeMigration.Migrate(node, context);

    /// <summary>A node type this program can load: its "$type" names a type that resolves.</summary>
    private static bool IsSupportedNodeType(string typeName) => Type.GetType(typeName, throwOnError: false) != null;
}
