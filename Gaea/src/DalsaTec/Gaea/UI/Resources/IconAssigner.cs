/*
 * For every plugin in the registry, builds the key "Node" plus the last dot-separated part of its
 * registry key ("A.B.Erosion" gives "NodeErosion") and stores that key string as FamilyIcon, only
 * when a resource with that key can be found.
 */
using System;
using System.Linq;
using System.Windows;

namespace DalsaTec.Gaea.UI.Resources;

internal static class IconAssigner
{
    public static void Assign()
    {
        foreach (var metadatum in PluginRegistry.Metadata)
        {
            var text = "Node" + metadatum.Key.Split('.').Last();
            if (Application.Current.TryFindResource(text) != null)
            {
                metadatum.Value.FamilyIcon = text;
            }
        }
    }
}
