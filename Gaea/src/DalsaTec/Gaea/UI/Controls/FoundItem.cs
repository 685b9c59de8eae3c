/*
 * Holds one search result. Each constructor sets Type to its source kind (graph node, node
 * metadata, preset or macro) and fills only the fields that source provides. Metadata and presets
 * without a shortcode get one from the camel-cased name.
 */
using System.Runtime.CompilerServices;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI.Presets;

namespace DalsaTec.Gaea.UI.Controls
{
	public class FoundItem
	{
		public string Name { get; set; }

		public NodeMetadata Metadata { get; set; }

		public SearchItemType Type { get; set; }

		public Preset Preset { get; set; }

		public int NodeId { get; set; }

		public string Shortcode { get; set; }

		/// <summary>
		/// Starts as an empty array instead of null, so results built without search words can
		/// still be enumerated.
		/// </summary>
		public string[] SearchWords { get; set; } = System.Array.Empty<string>();

		public string ExtraData { get; set; }

		public int Usage { get; set; }

		public FoundItem()
		{
			Type = SearchItemType.Blank;
		}

		public FoundItem(Node node)
		{
			Type = SearchItemType.Node;
			Name = node.Name;
			Metadata = node.Metadata();
			// NodeId is what ranking later uses to look the node up again with GetNode.
			NodeId = node.Id;
		}

		public FoundItem(NodeMetadata metadata)
		{
			Type = SearchItemType.MetadataOnly;
			Shortcode = metadata.Shortcode();
			Name = metadata.FriendlyName();
			Metadata = metadata;
			// Only metadata that has a shortcode supplies search words and a usage count;
			// otherwise both keep their defaults.
			if (!string.IsNullOrEmpty(Shortcode))
			{
				SearchWords = metadata.SearchWords();
				Usage = metadata.Usage();
			}
			else
			{
				Shortcode = Name.ToCamelCase();
			}
		}

		public FoundItem(Preset preset)
		{
			Type = SearchItemType.Preset;
			Preset = preset;
			Shortcode = preset.ShortCode;
			Name = preset.Name;
			if (!string.IsNullOrEmpty(Shortcode))
			{
				return;
			}
			Shortcode = Name.ToCamelCase();
		}

		public FoundItem(MacroMetadata macroMetadata)
		{
			Type = SearchItemType.Macro;
			SearchWords = new string[2]
			{
				macroMetadata.FriendlyName(),
				macroMetadata.Shortcode()
			};
			Name = macroMetadata.FriendlyName();
			ExtraData = macroMetadata.Default();
			// Every macro shares the catalog's "Macro" metadata, so its icon and colour come from
			// that entry.
			Metadata = global::NodeCatalog.Metadata["Macro"];
		}
	}
}
