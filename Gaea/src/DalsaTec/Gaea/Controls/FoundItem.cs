/*
 * A single result row for searches over four kinds of source: a node already in the graph, a node
 * type's metadata, a preset or a macro. Each constructor sets Type to name its source and fills
 * only the properties that source supplies, leaving the rest at their defaults.
 */
using System;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Controls;

public class FoundItem
{
    /// <summary>
    /// Leaves every property at its default, including Type, so a subclass or an object initializer
    /// must set them.
    /// </summary>
    public FoundItem() { }

    public FoundItem(Node node)
    {
        Type = SearchItemType.ExistingNodes;
        Name = node.Name;
        // Only this constructor sets NodeId. Every other kind of result keeps it at zero.
        NodeId = node.Id;
        Metadata = node.Metadata;
    }
    
    public FoundItem(NodeMetadata metadata)
    {
        Type = SearchItemType.Nodes;
        Name = metadata.Name;
        Metadata = metadata;
        SearchWords = metadata.SearchWords;
        Shortcode = metadata.ShortCode;
        Usage = metadata.Usage;
        
        // When the metadata has no short code, the lower-cased name stands in, so "Erosion" gives
        // "erosion".
        if (string.IsNullOrEmpty(Shortcode))
        {
            Shortcode = Name.ToLower();
        }
    }

    public FoundItem(Preset preset)
    {
        Type = SearchItemType.Presets;
        Name = preset.Name;
        Preset = preset;
        Shortcode = preset.ShortCode;
        if (string.IsNullOrEmpty(Shortcode))
        {
            Shortcode = Name.ToLower();
        }

        // A preset's Usage is the usage recorded in the registered metadata for the node type the
        // preset applies to.
        Usage = PluginRegistry.Metadata[Preset!.ApplicableType].Usage;
    }

    public FoundItem(MacroMetadata macroMetadata)
    {
        Type = SearchItemType.Macro;
        Name = macroMetadata.Name;
        // Every macro shares the metadata registered under "Macro", so the macro's own id is kept
        // in ExtraData.
        Metadata = PluginRegistry.Metadata["Macro"];
        ExtraData = macroMetadata.Id;
        SearchWords = [macroMetadata.Name, macroMetadata.Author];
    }

    public string[] SearchWords { get; set; } = [];
    public string Name { get; set; }
    public NodeMetadata Metadata { get; set; }
    public SearchItemType Type { get; set; }
    public Preset? Preset { get; set; }
    public int NodeId { get; set; }
    public string Shortcode { get; set; }
    public string? ExtraData { get; set; }
    public int Usage { get; set; }
}
