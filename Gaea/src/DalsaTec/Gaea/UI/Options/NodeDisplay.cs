/*
 * Maps node type names to a display size, and the constructor fills a fixed set of node types with
 * NodeSize.New.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Gaea.Defaults;
using Gaea.UI.Controls;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Other;
using DalsaTec.Gaea.Nodes.Terrain;
using DalsaTec.Gaea.UI.Controls;
using Serilog;

namespace DalsaTec.Gaea.UI.Options
{
    class NodeDisplay : Dictionary<string, NodeSize>
    {
        public NodeDisplay()
        {
            // nameof gives only the simple name, so keys look like "Path" rather than a
            // namespace-qualified name. Setting through the indexer overwrites a repeated key
            // instead of throwing.
            this[nameof(Path)] = NodeSize.New;
            this[nameof(Blend)] = NodeSize.New;
            this[nameof(Combine)] = NodeSize.New;
            this[nameof(Combiner)] = NodeSize.New;
            this[nameof(Island)] = NodeSize.New;
            this[nameof(Draw)] = NodeSize.New;
            this[nameof(Deflate)] = NodeSize.New;
            this[nameof(Rock)] = NodeSize.New;
            this[nameof(Abrade)] = NodeSize.New;
        }
    }

}
