/*
 * Marks each tree item as matching or not matching one FilterCriteria value over the node graph.
 * Apply pulls a fresh item sequence from the delegate. It then either turns filtering off or
 * builds one shared context and tests every item against it. That context holds the mean build
 * time and the ids seen on input connections. The last criteria is stored so Refresh can rerun the
 * same filter after the graph or tree changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalsaTec.Gaea.Controls
{
    /// <summary>Filters TreeView items based on criteria</summary>
    internal sealed class NodeTreeFilter
    {
        #region Fields

        /// <summary>Items to apply filter to</summary>
        private Func<IEnumerable<TVINode>> Items;


        #endregion
        #region Constructor

        /// <summary>
        /// The delegate is invoked on every Apply, so items added later are picked up without
        /// creating a new filter.
        /// </summary>
        public NodeTreeFilter(Func<IEnumerable<TVINode>> items) => Items = items;

        #endregion
        #region Properties

        public FilterCriteria CurrentCriteria { get; private set; }

        public void Apply(FilterCriteria criteria)
        {
            CurrentCriteria = criteria;
            TVINode[] items = Items().ToArray();
            if (criteria == FilterCriteria.None)
            {
                // None reports every item as matching with filtering inactive, and no context is
                // built.
                foreach (TVINode item in items) item.SetFilterMatch(matches: true, filterActive: false);
                return;
            }
            // Built once per Apply rather than per item, since the average and the connection scan
            // both cover the whole graph.
            FilterContext context = CreateContext();
            foreach (TVINode item in items)
            {
                bool nodeMatches = Matches(item, criteria, context);
                item.SetFilterMatch(nodeMatches, filterActive: true);
            }
        }

        public void Refresh() => Apply(CurrentCriteria);

        private static FilterContext CreateContext()
        {
            DalsaTec.Gaea.Engine.Fx.Node[] items = [.. O.Nodes.Values];
            // An empty graph yields 0 instead of letting Average throw on an empty sequence.
            float averageBuildTime = items.Length > 0 ? items.Average(x => x.BuildTime) : 0;
            HashSet<int> connectedNodeIds = [];
            foreach (DalsaTec.Gaea.Engine.Fx.Node node in items)
            {
                foreach (DalsaTec.Gaea.Engine.Fx.Port port in node.Ins)
                {
                    // Both the target node id and the parent id of every input connection are
                    // recorded. A node whose id appears in neither is a candidate orphan.
                    int? target = port.Connection?.TargetNode()?.Id;
                    if (target is not null) connectedNodeIds.Add(target.Value);
                    int? parent = port.Connection?.ParentId();
                    if (parent is not null) connectedNodeIds.Add(parent.Value);
                }
            }
            return new FilterContext(averageBuildTime, connectedNodeIds);
        }

        /// <summary>Applies filter criteria to a Node</summary>
        private static bool Matches(TVINode item, FilterCriteria criteria, FilterContext context)
        {
            DalsaTec.Gaea.Engine.Fx.Node? node = item.Node?.Node;
            // Items without an underlying node fail every active criteria.
            if (node is null) return false;

            // Heavy compares strictly against the mean: build times 1, 2 and 6 average 3, so only
            // the 6 node matches. Orphans excludes nodes that MarkedForExport would accept.
            // Unlisted criteria match everything.
            return criteria switch
            {
                FilterCriteria.None => true,
                FilterCriteria.MarkedForExport => node.Metadata.Classification == DalsaTec.Gaea.Engine.Fx.Classification.Export || node.SaveDefinition?.IsEnabled == true,
                FilterCriteria.Generators => node.Metadata.Classification == DalsaTec.Gaea.Engine.Fx.Classification.Generator,
                FilterCriteria.Simulations => node.Metadata.Toolbox == DalsaTec.Gaea.Engine.Fx.NodeCategory.Simulate,
                FilterCriteria.Colorizors => node.Metadata.Classification == DalsaTec.Gaea.Engine.Fx.Classification.Colorizer,
                FilterCriteria.Exportable => node.Exportables.Length > 1,
                FilterCriteria.Logic => node.Metadata.Family == "Routing",
                FilterCriteria.Heavy => node.BuildTime > context.AverageBuildTime,
                FilterCriteria.Orphans => !context.ConnectedNodeIds.Contains(node.Id) && node.Metadata.Classification != DalsaTec.Gaea.Engine.Fx.Classification.Export && node.SaveDefinition?.IsEnabled != true,
                FilterCriteria.Errors => node.State == DalsaTec.Gaea.Engine.Fx.NodeState.Failed,
                FilterCriteria.RequiresBaking => node.Metadata.RequiresBaking,
                FilterCriteria.Bypassed => node.StateOverride == DalsaTec.Gaea.Engine.Fx.StateOverride.Bypassed,
                FilterCriteria.HasModifiers => node.Modifiers.Count > 0,
                _ => true
            };
        }

        /// <summary>
        /// Carries the graph-wide values computed once by CreateContext into every Matches call.
        /// </summary>
        private sealed record FilterContext(float AverageBuildTime, HashSet<int> ConnectedNodeIds);
    }

    #endregion
}
