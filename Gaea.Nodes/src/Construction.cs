/*
 * Composites several source terrains onto a base input according to a list of placements, one per
 * source port. The constructor creates one Source port and its placement, and AddNewPort adds
 * further ports up to sixteen, keeping PortCount, Ports and Placements in step. Before building,
 * each uncolored placement copies a color from the node connected to its port. The compositor then
 * pulls source maps through GetSourceMap, which maps a placement's SourceIndex to an input port.
 */
using Newtonsoft.Json;
using DalsaTec.Engine.IntelliSense;
using DalsaTec.Gaea;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;
using DalsaTec.Gaea.Nodes.Fx.GodMode;
using System.Collections.Generic;

namespace DalsaTec.Gaea.Nodes
{
    [Name("Construction")]
    [Family("Routing")]
    [Toolbox(NodeCategory.Misc)]
    [Classification(Engine.Fx.Classification.Terrain)]
    [CanCreatePorts(18)]
    public class Construction : Node
    {
        /// <summary>
        /// Holds sixteen colors, the same as the source-port limit in AddNewPort.
        /// </summary>
        internal static readonly Color[] PlacementColors = [
          new("#FF8C00"), // orange
          new("#00AAFF"), // blue
          new("#00FF00"), // green
          new("#FF0000"), // red
          new("#FFFF00"), // yellow
          new("#FF00FF"), // magenta
          new("#00FFFF"), // cyan
          new("#9400D3"), // darkviolet
          new("#4B0082"), // indigo
          new("#191970"), // midnightblue
          new("#8B0000"), // darkred
          new("#FF1493"), // deeppink
          new("#800000"), // maroon
          new("#3D3D3D"), // charcoal
          new("#A9A9A9"), // darkgray
          new("#DCDCDC")  // gainsboro
       ];

        /// <summary>
        /// Counts source ports, starting at 1 for the Source port the constructor adds;
        /// GetSourceMap treats it as the highest valid input index.
        /// </summary>
        private int portCount = 1;
        private byte constructionLayers = 0;
        private List<ConstructionPlacement> placements = new List<ConstructionPlacement>();
        private ResizeQuality quality = ResizeQuality.Medium;
        private bool addInput = false;

        public Construction()
        {
            Name = "Construction";
            CanMask = false;
            In.DisplayName = "Input";
            Ports.Add(new Port("Source", PortType.Fixed));
            // The first placement uses SourceIndex 0, which GetSourceMap resolves to Ins[1]; Color
            // 0 means no color yet, to be filled by RefreshCustomColors.
            Placements.Add(new ConstructionPlacement { SourceIndex = 0, Color = 0 });
        }

        public int PortCount
        {
            get { return portCount; }
            set { portCount = value; }
        }

        [Parameter(Parameters.Const)]
        [CustomEditor("DalsaTec.Gaea.Editors.GodMode.ConstructionEditor")]
        public byte ConstructionLayers
        {
            get { return constructionLayers; }
            set { constructionLayers = value; }
        }

        public List<ConstructionPlacement> Placements
        {
            get { return placements; }
            set { placements = value; }
        }

        [Parameter(Parameters.SetResize, ResizeQuality.Medium)]
        public ResizeQuality Quality
        {
            get { return quality; }
            set { quality = value; }
        }

        /// <summary>
        /// Excluded from JSON, so this flag is not saved with the node.
        /// </summary>
        [Parameter(Parameters.EntityMenu, "port-connect")]
        [Name("Add Input")]
        [JsonIgnore]
        public bool AddInput
        {
            get { return addInput; }
            set { addInput = value; }
        }

        internal override Port AddNewPort()
        {
            // Stops at 16 sources and returns null instead of a port. With PortCount 1, the new
            // port is named Source2, its placement gets SourceIndex 1, and PortCount becomes 2.
            if (PortCount >= 16) return null;
            int num = PortCount;
            var port = new Port(this, $"Source{num + 1}") { Type = PortType.Fixed };
            Ports.Add(port);
            int portCount = PortCount;
            PortCount = portCount + 1;
            Placements.Add(new ConstructionPlacement { SourceIndex = num, Color = 0 });
            RaisePortCountChanged();
            return port;
        }

        internal override void UpdateUI()
        {
            RefreshCustomColors();
        }

        private void RefreshCustomColors()
        {
            // Only placements still at Color 0 are filled. An unconnected port leaves the
            // placement at 0, so it is tried again on the next refresh. A connected node without a
            // custom color is given a random one first, which changes that upstream node as well.
            foreach (var constructionPlacement in Placements)
            {
                if (constructionPlacement.Color == 0)
                {
                    var port = Ins[constructionPlacement.SourceIndex + 1];
                    if (port?.GetConnectedNode() is Node node)
                    {
                        if (node.CustomColor == 0)
                            node.CustomColor = MarkColors.RandomSet().Item1;
                        constructionPlacement.Color = node.CustomColor;
                    }
                }
            }
        }

        internal override void Build()
        {
            // Colors are refreshed before compositing so the placements carry their colors into
            // the build.
            RefreshCustomColors();
            var @base = GetInMap(In);
            if (@base == null)
                throw ExHelper.NodeFailed("Input is not defined.");
            using (var constructionCompositor = new ConstructionCompositor(GetSourceMap))
            {
                // The compositor receives GetSourceMap as a callback and is disposed when the
                // using block ends, including on the early return below.
                Map map = constructionCompositor.BuildFinal(@base, Placements, new ConstructionBuildOptions
                {
                    Quality = Quality
                });
                // Because && binds tighter than ||, IsTesting alone enters this branch, while a
                // positive TargetTimeMs also needs a non-editor mode. Outside precompute the node
                // then commits a performance map built from TargetTimeMs instead of the composed
                // map.
                if (IsTesting || TargetTimeMs > 0.0 && Application.Mode != ApplicationMode.Editor)
                {
                    if (!context.IsPreCompute)
                    {
                        Commit(PerformanceMap.From(Global.MillisecondsToHitIsa(TargetTimeMs)));
                        return;
                    }
                }
                Commit(map);
            }
        }

        internal Map GetSourceMap(int sourceIndex)
        {
            // Offset by one so SourceIndex 0 reads Ins[1]. Indexes below 1 or above PortCount
            // return null; for example, SourceIndex 2 with PortCount 2 gives index 3 and null.
            int index = sourceIndex + 1;
            if (index < 1 || index > PortCount)
                return null;
            var port = Ins[index];
            return port == null ? null : GetInMap(port);
        }
    }
}
