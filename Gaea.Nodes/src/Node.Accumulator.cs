/*
 * Builds a single-channel mask from data other nodes in the project have already produced. In
 * Custom mode, Build scans the project's enabled nodes for ones whose name and tagged port match
 * the two string parameters, and folds each match's display data into one map. Every other type is
 * delegated to Texturize.GetAccumulation. RestrictToGroup narrows both paths to this node's own
 * group. UpdateUI shows the custom fields only in Custom mode and sets a warning while the main
 * input is unconnected.
 */
using System.Linq;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes
{
    [Family("Utilities")]
    [Name("Accumulator")]
    [ShortCode("cc")]
    [Toolbox(NodeCategory.Utilities)]
    [Classification(Classification.None)]
    [UsesAccumulation]
    public class Accumulator : Node
    {
        /// <summary>
        /// Gets or sets the accumulator type.
        /// </summary>
        [Parameter(Parameters.Choice, AccumulatorType.SnowMask, 0, 1)]
        public AccumulatorType Type { get => _type; set => _type = value; }
        AccumulatorType _type;

        /// <summary>
        /// Gets or sets the node to target.
        /// </summary>
        [Parameter(Parameters.ConditionalString)]
        [Name("Node to Target")]
        public string CustomNode { get => _customNode; set => _customNode = value; }
        /// <summary>
        /// Compared for exact equality with each candidate node's Name in Build; the port field
        /// below defaults to the same text.
        /// </summary>
        string _customNode = "Node 1";

        /// <summary>
        /// Gets or sets the port to gather from.
        /// </summary>
        [Parameter(Parameters.ConditionalString)]
        [Name("Port to Gather")]
        public string CustomPort { get => _customPort; set => _customPort = value; }
        string _customPort = "Node 1";

        /// <summary>
        /// Gets or sets a value indicating whether to restrict the data gathering to the current group.
        /// </summary>
        [Parameter(false, 0, 1)]
        public bool RestrictToGroup { get => _restrictToGroup; set => _restrictToGroup = value; }
        /// <summary>
        /// When true, Build passes this node's Group as the filter, otherwise 0, which the query
        /// treats as no group filter.
        /// </summary>
        bool _restrictToGroup = false;

        /// <summary>
        /// Excluded from JSON, so the message is not stored with the node and is set again by
        /// UpdateUI.
        /// </summary>
        [JsonIgnore]
        [Parameter(Parameters.Message)]
        public string Warning { get => _warning; set => _warning = value; }
        string _warning;

        public Accumulator()
        {
            Name = "Accumulator";
        }

        internal override void UpdateUI()
        {
            VisibilityTable["CustomNode"] = Type == AccumulatorType.Custom;
            VisibilityTable["CustomPort"] = Type == AccumulatorType.Custom;

            // An unconnected input produces a warning, and UpdateUI returns before the warning is
            // cleared.
            if (!In.IsConnected)
            {
                Warning = "Connect input to prevent displaying results from node 1.\nAdditionally the default node and port to gather from is 'Node 1'";
                return;
            }
            Warning = "";
        }

        internal override void Build()
        {
            RenderAsMask(true);

            if (Type == AccumulatorType.Custom)
            {
                // Starts from a one-channel map at the build resolution, cleared with a
                // zero-filled value, so the committed result is all zeros when nothing matches.
                Map combined = new Map(context.Resolution, 1);
                combined.Clear(new float[1]);
                // A blank name, a blank port or no project node list commits the zero map without
                // scanning.
                if (string.IsNullOrWhiteSpace(CustomNode) || string.IsNullOrWhiteSpace(CustomPort) || Project.Nodes == null)
                {
                    Commit(combined, true, true);
                    return;
                }
                var node = CustomNode;
                var port = CustomPort;
                var restrictGroup = RestrictToGroup ? Group : 0;

                // In Normal or RemoteBake mode every enabled node qualifies; in any other mode a
                // node must also be EnabledForPreview.
                var allNodes = Project.Nodes.Where(n => n.Enabled && 
                (context.Mode == ApplicationMode.Normal || context.Mode == ApplicationMode.RemoteBake ? true : n.EnabledForPreview) &&              
                (restrictGroup == 0 ? true : n.Group == restrictGroup)).ToArray();
                
                for (int i = 0; i < allNodes.Length; i++)
                {
                    var targetNode = allNodes[i];
                    // A candidate must match the name exactly and expose a port tagged with the
                    // given name; every node sharing that name is gathered, not just the first.
                    if (targetNode.Name != node) continue;
                    if (targetNode.ContainsNameTaggedPort(port) is null) continue;

                    var data = Project.GetUserInterfaceData(targetNode.Id, port)?.Data;
                    // Data stored at a different resolution is skipped rather than resampled, so a
                    // node last built at another resolution contributes nothing.
                    if (data is null || data.Resolution != context.Resolution) continue;

                    // Each match is merged into the running map through Max.
                    combined = combined.Max(data);
                }
                
                Commit(combined, true, true);
                return;
            }
            // Non-custom types are resolved by Texturize with the same group filter value used in
            // the custom path.
            var portMap = Texturize.GetAccumulation(Type, context.Resolution, RestrictToGroup ? Group : 0);
            Commit(portMap, true, true);
        }
    }
}
