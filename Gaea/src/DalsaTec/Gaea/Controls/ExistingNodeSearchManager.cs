/*
 * Finds nodes already in the graph for the search box. Blank criteria list every node from left to
 * right. Otherwise a node is kept when its name is a search match for the text, contains it
 * ignoring case, or its id equals the text. The kept nodes are wrapped as FoundItem values and
 * ranked.
 */
using System.Linq;
using System.Collections.Generic;
using System;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Controls;

public sealed class ExistingNodeSearchManager : SearchManager
{
    public override SearchItemType Mode => SearchItemType.ExistingNodes;

    public override FoundItem[] Search(string criteria, SearchContext context)
    {
        // A null criteria string becomes empty, and trimming lets an input such as " 12 " still
        // equal the id "12".
        var searchText = (criteria ?? string.Empty).Trim();
        var nodes = context.AllNodes;

        // Blank input returns every node sorted by Position.X rather than an empty result.
        if (string.IsNullOrWhiteSpace(searchText))
        {
            return nodes
                .OrderBy(x => x.Position.X)
                .Select(x => new FoundItem(x))
                .ToArray();
        }

        var results = new List<FoundItem>();
        // The later sort reads each hit's position again through context.Graph.Source by NodeId,
        // because FoundItem keeps no position of its own.
        results.AddRange(
            nodes
                .Where(x =>
                    x.Name.IsSearchMatch(searchText) ||
                    x.Id.ToString() == searchText ||
                    x.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                    x.Name.StartsWith(searchText, StringComparison.OrdinalIgnoreCase))
                .Select(x => new FoundItem(x)));
        
        // Ranking: name match first, then id match, then name prefix, with ties broken by
        // horizontal position.
        return results
            .OrderByDescending(x => x.Name.IsSearchMatch(searchText))
            .ThenByDescending(x => x.NodeId.ToString().IsSearchMatch(searchText))
            .ThenByDescending(x => x.Name.StartsWith(searchText, StringComparison.OrdinalIgnoreCase))
            .ThenBy(x => context.Graph.Source[x.NodeId].Node.Position.X)
            .ToArray();
    }
}
