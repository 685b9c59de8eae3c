/*
 * Collects the publishing output ports of every node in the current project's terrain and returns
 * them as found items, visiting graph tabs in order. A port is kept when the trimmed criteria is
 * blank or appears in its node or port name, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Controls;

public sealed class PortalSearchManager : SearchManager
{
    #region Overridden Members

    public override SearchItemType Mode => SearchItemType.Portals;

    public override FoundItem[] Search(string criteria, SearchContext context)
    {
        var filter = (criteria ?? string.Empty).Trim();
        List<FoundItem> list = [];
        foreach (var graphTab in ProjectSession.Terrain.GraphTabs)
        {
            // Nodes are gathered per tab, so a node whose GraphIndex matches no tab is never
            // returned.
            foreach (var node in ProjectSession.Terrain.Nodes.Values.Where(x => x.GraphIndex == graphTab.Index))
            {
                if (!node.Outs.Any(x => x.IsPublishing))
                {
                    continue;
                }

                foreach (var port in node.Outs.Where(x => x.IsPublishing))
                {
                    // A node whose directives contain "HasNoPdviews" is skipped, whatever the
                    // filter.
                    if ((!string.IsNullOrWhiteSpace(filter) && !node.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) && !port.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)) || node.Metadata.Directives.Contains("HasNoPdviews"))
                    {
                        continue;
                    }

                    list.Add(new FoundItemPortal(port));
                }
            }
        }

        return list.ToArray();
    }

    #endregion
}
