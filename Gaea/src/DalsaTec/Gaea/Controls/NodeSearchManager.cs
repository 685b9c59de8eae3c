/*
 * Searches installed nodes and presets for a search box and ranks the results. RebuildIndex, run
 * by the constructor, caches the visible node metadata, a second copy without deprecated toolbox
 * entries for the community edition, and a short suggestion list. Search reads the active token,
 * picks the cached list for the edition, and either returns suggestions for empty text or filters
 * and ranks nodes and presets. In multi-select mode, Confirm turns the comma-separated text back
 * into found items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Controls
{
	public sealed class NodeSearchManager : SearchManager
	{
		public override SearchItemType Mode => SearchItemType.Nodes;

		/// <summary>
		/// These caches are read by Search and SearchEmpty and only refreshed by RebuildIndex, so
		/// registry changes show up only after a rebuild.
		/// </summary>
		private NodeMetadata[] metadata = Array.Empty<NodeMetadata>();
		private NodeMetadata[] metadataCommunity = Array.Empty<NodeMetadata>();
		private NodeMetadata[] topUsedNodes = Array.Empty<NodeMetadata>();

		public NodeSearchManager()
		{
			RebuildIndex();
		}

		internal void RebuildIndex()
		{
			metadata = PluginRegistry.Metadata.Values.Where(x => !x.IsHidden).ToArray();
			metadataCommunity = metadata
				.Where(x => x.Toolbox != NodeCategory.Deprecated)
				.ToArray();

			try
			{
				// A null statistics object or usage map makes the comparison false, so favorites
				// are used unless more than 10 usage entries exist. Take(10) runs before the
				// registry and hidden filters, so fewer than 10 nodes can remain.
				topUsedNodes = UsageStatistics.Statistics?.NodeUsage?.Count > 10
				  ? [.. UsageStatistics.Statistics.NodeUsage
						.OrderByDescending(x => x.Value)
						.Take(10)
						.Where(x => PluginRegistry.Metadata.ContainsKey(x.Key))
						.Select(x => PluginRegistry.Metadata[x.Key])
						.Where(x => !x.IsHidden)
						.Distinct()]
				  : [.. User.Options.Toolbox.Favorites
						.Where(PluginRegistry.Metadata.ContainsKey)
						.Select(favorite => PluginRegistry.Metadata[favorite])
						.Where(x => !x.IsHidden)
						.Distinct()];
			}
			catch (Exception)
			{
				// If reading usage or favorites throws, this fixed set of common nodes is used.
				// Names missing from PluginRegistry.Metadata are skipped.
				topUsedNodes = [..new[] { "Mountain", "Ridge", "Perlin", "Erosion2", "Adjust", "Combine" }
					.Where(PluginRegistry.Metadata.ContainsKey)
					.Select(favorite => PluginRegistry.Metadata[favorite])
					.Distinct()];
			}
		}

		public override FoundItem[] Search(string criteria, SearchContext context)
		{
			var searchText = GetActiveSearchText(criteria);
			var prioritizePreset = false;
			// A leading underscore asks for presets to rank first. TrimStart removes every leading
			// underscore, so "__ero" searches for "ero".
			if (searchText.StartsWith("_", StringComparison.Ordinal))
			{
				prioritizePreset = true;
				searchText = searchText.TrimStart('_');
			}

			var source = Edition.IsCommunity() ? metadataCommunity : metadata;
			if (string.IsNullOrWhiteSpace(searchText))
			{
				return SearchEmpty(context, source);
			}

			var foundItems = source.Where(x => IsNodeMatch(x, searchText)).Select(x => new FoundItem(x)).ToList();
			// If preset lookup throws, the error is logged and the node matches are still
			// returned.
			try
			{
				foundItems.AddRange(PresetService.Presets.Where(x => x.Name.IsSameAs(searchText)
					|| x.ShortCode.IsSameAs(searchText)
					|| x.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase)
					|| x.Name.StartsWith(searchText, StringComparison.OrdinalIgnoreCase)
				).Select(x => new FoundItem(x)));
			}
			catch (Exception e)
			{
				Serilog.Log.Error("Search PRESETS failed!");
				Serilog.Log.Error(e.ToString().RemoveHyperlinks());
			}

			// Order the items
			IOrderedEnumerable<FoundItem> sortedFoundItems;
			if (Features.SearchScoredRanking)
			{
				// Presets come first only when the underscore prefix was given. Then each item
				// gets a tier score: exact name or shortcode 100, name prefix 80, exact search
				// word 70, shortcode prefix 60, anything else 20. For example, "per" scores 80 on
				// an item named "Perlin". Ties fall to usage (when enabled), then shorter names,
				// then alphabetical order.
				sortedFoundItems = foundItems
					.OrderByDescending(x => prioritizePreset && x.Type == SearchItemType.Presets)
					.ThenByDescending(x =>
					{
						if (x.Name.IsSameAs(searchText) || x.Shortcode.IsSameAs(searchText))
						{
							return 100;
						}
						if (x.Name.StartsWith(searchText, StringComparison.OrdinalIgnoreCase))
						{
							return 80;
						}
						if (x.SearchWords.Any(y => y.Equals(searchText, StringComparison.OrdinalIgnoreCase)))
						{
							return 70;
						}
						if (x.Shortcode.StartsWith(searchText, StringComparison.OrdinalIgnoreCase))
						{
							return 60;
						}
						return 20;
					})
					.ThenByDescending(x => Features.SearchPrioritizeUsage ? x.Usage : 0)
					.ThenBy(x => x.Name.Length)
					.ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase);
			}
			else
			{
				// Sort by:
				// 1. Exact matches by name or shortcode (highest priority)
				// 2. Search words (exact matches)
				// 3. Starts with name
				// Then by other criteria (usage, length, etc.)
				sortedFoundItems = foundItems
					.OrderByDescending(x => x.Name.IsSameAs(searchText) || x.Shortcode.IsSameAs(searchText))
					.ThenByDescending(x => x.SearchWords.Any(y => y == searchText))
					.ThenByDescending(x => x.Name.StartsWith(searchText, StringComparison.OrdinalIgnoreCase))
					.ThenByDescending(x => x.Usage);
			}

			// Final ordering by name length and alphabetically
			return [.. sortedFoundItems
				.ThenBy(x => x.Name.Length)
				.ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
			];
		}

		private FoundItem[] SearchEmpty(SearchContext context, NodeMetadata[] nodeSource)
		{
			// When text is empty and a connection is being dragged from a node, up to 5 frequent
			// targets for that node and port are offered.
			if (context.SearchType == SearchType.DraggedConnection && context.Graph.FromNode != null)
			{
				try
				{
					var toList = UsageStatistics.GetTopConnectionTargets(context.Graph.FromNode.Node.Name, ((FrameworkElement)context.Graph.FromPort).Name, 5);
					var items = toList
						.Where(PluginRegistry.Metadata.ContainsKey)
						.Select(x => PluginRegistry.Metadata[x])
						.Where(x => !x.IsHidden)
						.Where(x => !Edition.IsCommunity() || x.Toolbox != NodeCategory.Deprecated)
						.Select(x => new FoundItem(x)).ToArray();
					// An empty target list falls through to the general usage-ordered suggestions
					// below.
					if (items.Length >= 1)
					{
						return items;
					}
				}
				catch (Exception)
				{
					// Any failure here returns every node of the edition's source list, most used
					// first.
					return [..nodeSource.Select(x => new FoundItem(x)).OrderByDescending(x => x.Usage)];
				}
			}
			// Order by usage
			return [..(topUsedNodes.Length > 0 ? topUsedNodes : nodeSource)
				.Where(x => !Edition.IsCommunity() || x.Toolbox != NodeCategory.Deprecated)
				.Select(x => new FoundItem(x))
				.OrderByDescending(x => x.Usage)];
		}

		private string GetActiveSearchText(string criteria)
		{
			criteria ??= string.Empty;
			// Only the last comma-separated token is searched. "Mountain, Ero" gives "Ero", and
			// "Mountain, " gives an empty string, which leads to the suggestion list.
			if (IsMultiSelect && criteria.Contains(','))
			{
				return criteria.Split(',', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Trim() ?? string.Empty;
			}
			return criteria.Trim();
		}

		private static bool IsNodeMatch(NodeMetadata x, string searchText)
		{
			// A node matches on an exact name or shortcode, a shortcode prefix, or its text
			// appearing anywhere in the name or in any search word.
			return x.Name.IsSameAs(searchText)
				|| x.ShortCode.StartsWith(searchText)
				|| x.ShortCode.IsSameAs(searchText)
				|| x.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase)
				|| x.SearchWords.Any(y => y.Contains(searchText, StringComparison.OrdinalIgnoreCase))
				|| x.Name.StartsWith(searchText, StringComparison.OrdinalIgnoreCase);
		}

		public override FoundItem[] Confirm(string text, FoundItem item)
		{
			if (!IsMultiSelect)
			{
				return base.Confirm(text, item);
			}

			// If user selected from list, append it.
			if (!text.EndsWith(','))
			{
				text = AddSelection(text, item);
			}

			var parts = text.Split(',', StringSplitOptions.RemoveEmptyEntries);
			var foundItems = new List<FoundItem>(parts.Length);

			foreach (var part in parts)
			{
				var token = part.Trim();
				// lookup node or preset & rebuild FoundItem
				if (PluginRegistry.Metadata.ContainsKey(token))
				{
					foundItems.Add(new FoundItem(PluginRegistry.Metadata[token]));
				}
				else {
					var metadata = PresetService.GetPresetByName(token);
					if (metadata != null)
					{
						foundItems.Add(new FoundItem(metadata));
					}
				}
			}

			return foundItems.ToArray();
		}
	}
}
