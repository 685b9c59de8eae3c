/*
 * Blends up to fifteen colour layers over a colour base map, passing the running result from layer
 * to layer. Each layer takes its source from its "Layer n" port, or a flat colour, and its mask
 * from its "Mask n" port, or a constant 1. Build starts from a copy of the input, or a grey
 * placeholder when ShowSimplified is set, and sorts the fifteen BlendLayer objects by Order. It
 * then sends the result through ProcessLayer for each visible layer, which blends with
 * Blend.Process and then with MaskBlend.Process. AddNewPort grows the ports in Mask/Layer/Opacity
 * triples, CopyTo replays it so a copy gets matching ports, and the Reference port supplies the
 * fallback mask and the underlay node.
 */
using DalsaTec.Gaea.Nodes.Core;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;

namespace DalsaTec.Gaea.Nodes
{
    [Name("Mixer")]
    [Family("Routing")]
    [Toolbox(NodeCategory.RoutingGeneratorsProcessors)]
    [Classification(Classification.Predictable | Classification.CustomBlending)]
    // The port cap AddNewPort enforces; the format flags written here (Map.SingleChannel | Map.Color16 | Map.RGB) are no constants anywhere.
    [CanCreatePorts(32 * 3)]
    [CustomUnderlay]
    [OrderedPorts]
    [ShortCode("mx")]
    public class Mixer : Node
    {
        /// <summary>Blends b over a by mode at the given influence.</summary>
        internal static Map Mix(BlendMode mode, float influence, Map a, Map b) => MapMath.Fx(mode, influence, a, b);
        /// <summary>
        /// Weighted addition; Add below makes the same call with a weight of 1.
        /// </summary>
        internal static Map AddWeighted(Map a, Map b, float weight) => Blends.Add(a, b, weight);
        /// <summary>
        /// Element-wise product of map and mask, using Map's multiply operator.
        /// </summary>
        internal static Map Mask(Map map, Map mask) => map * mask;
        internal static Map Add(Map a, Map b) => Blends.Add(a, b, 1f);

        private const string ReferencePortName = "Reference";

        /// <summary>
        /// Counts Mask and Layer ports in pairs, starting at 2 for Mask 1 and Layer 1; Base Layer,
        /// Reference and Opacity ports are not counted. AddNewPort derives the next port number as
        /// PortCount / 2 + 1, and CopyTo compares this count between nodes.
        /// </summary>
        private int _portCount;

        public int PortCount
        {
            get { return _portCount; }
            set { _portCount = value; }
        }

        private string _layers;

        /// <summary>
        /// Stores layers as a JSON string.
        /// </summary>
        [Parameter(Parameters.Hidden)]
        [CustomEditor("DalsaTec.Gaea.Controls.LayerEditorPanel")]
        public string BlendLayers
        {
            get { return _layers; }
            set { _layers = value; }
        }

        /// <summary>
        /// The fifteen layers are separate fields rather than a collection, and the constructor,
        /// CopyTo and Build each list them one by one, so a change to the layers has to be made in
        /// all three.
        /// </summary>
        private BlendLayer _layer1;
        public BlendLayer Layer1 { get { return _layer1; } set { _layer1 = value; } }

        private BlendLayer _layer2;
        public BlendLayer Layer2 { get { return _layer2; } set { _layer2 = value; } }

        private BlendLayer _layer3;
        public BlendLayer Layer3 { get { return _layer3; } set { _layer3 = value; } }

        private BlendLayer _layer4;
        public BlendLayer Layer4 { get { return _layer4; } set { _layer4 = value; } }

        private BlendLayer _layer5;
        public BlendLayer Layer5 { get { return _layer5; } set { _layer5 = value; } }

        private BlendLayer _layer6;
        public BlendLayer Layer6 { get { return _layer6; } set { _layer6 = value; } }


        private BlendLayer _layer7;
        public BlendLayer Layer7 { get { return _layer7; } set { _layer7 = value; } }

        private BlendLayer _layer8;
        public BlendLayer Layer8 { get { return _layer8; } set { _layer8 = value; } }

        private BlendLayer _layer9;
        public BlendLayer Layer9 { get { return _layer9; } set { _layer9 = value; } }

        private BlendLayer _layer10;
        public BlendLayer Layer10 { get { return _layer10; } set { _layer10 = value; } }

        private BlendLayer _layer11;
        public BlendLayer Layer11 { get { return _layer11; } set { _layer11 = value; } }

        private BlendLayer _layer12;
        public BlendLayer Layer12 { get { return _layer12; } set { _layer12 = value; } }

        private BlendLayer _layer13;
        public BlendLayer Layer13 { get { return _layer13; } set { _layer13 = value; } }

        private BlendLayer _layer14;
        public BlendLayer Layer14 { get { return _layer14; } set { _layer14 = value; } }

        private BlendLayer _layer15;
        public BlendLayer Layer15 { get { return _layer15; } set { _layer15 = value; } }

        [Parameter(Parameters.PortConnect | Parameters.Port, "port-connect")]
        [Name("Add Input")]
        public bool AddInput { get; set; }

        [Separator]
        [Parameter(false)]
        public bool ShowSimplified { get; set; }

        [Parameter(false)]
        public bool PreserveMasks { get; set; } // keeps the mask used for a layer as an ancillary

        /// <summary>
        /// Number of layers that ProcessLayer applied in the last Build; it is reset to 0 at the
        /// start of each Build.
        /// </summary>
        [JsonIgnore]
        internal int LayerCount;

        /// <summary>
        /// Never serialized; it starts null and is looked up by name on first use in Build or
        /// GetCustomUnderlay.
        /// </summary>
        [JsonIgnore]
        private Port Reference;

        public Mixer()
        {
            _portCount = 2;

            // Layers are looked up by port name "Layer {Index + 1}", so Index picks the ports a
            // layer reads: Layer1 reads "Layer 1" and Layer15 reads "Layer 15".
            _layer1 = new BlendLayer { Index = 0, Order = 0, Range = new(107, 5) };
            _layer2 = new BlendLayer { Index = 1, Order = 1, Range = new(83, 5) };
            _layer3 = new BlendLayer { Index = 2, Order = 2, Range = new(106, 5) };
            _layer4 = new BlendLayer { Index = 3, Order = 3, Range = new(72, 5) };
            // Order skips 4 here, so the values run 0 to 3 and then 5 to 15; Build only sorts by
            // relative order, so the gap has no effect.
            _layer5 = new BlendLayer { Index = 4, Order = 5, Range = new(69, 5) };
            _layer6 = new BlendLayer { Index = 5, Order = 6, Range = new(114, 5) };
            _layer7 = new BlendLayer { Index = 6, Order = 7, Range = new(114, 5) };
            _layer8 = new BlendLayer { Index = 7, Order = 8, Range = new(114, 5) };
            _layer9 = new BlendLayer { Index = 8, Order = 9, Range = new(114, 5) };
            _layer10 = new BlendLayer { Index = 9, Order = 10, Range = new(114, 5) };
            _layer11 = new BlendLayer { Index = 10, Order = 11, Range = new(114, 5) };
            _layer12 = new BlendLayer { Index = 11, Order = 12, Range = new(114, 5) };
            _layer13 = new BlendLayer { Index = 12, Order = 13, Range = new(114, 5) };
            _layer14 = new BlendLayer { Index = 13, Order = 14, Range = new(114, 5) };
            _layer15 = new BlendLayer { Index = 14, Order = 15, Range = new(114, 5) };

            Name = "Mixer";

            // The node-level mask is off; masking comes only from the per-layer Mask ports.
            CanMask = false;
            // These ports make up the first layer pair, and AddNewPort numbers further pairs from
            // 2. No "Opacity 1" port is created here, unlike the later triples.
            Ports.Add(new Port("Base Layer", PortType.Fixed));
            Ports.Add(new Port("Mask 1", PortType.Fixed));
            Ports.Add(new Port("Layer 1", PortType.Fixed));

            // reference support is used for masks
            // this port is hidden by the Mixer design
            Ports.Add(new Port(ReferencePortName, PortType.Required));

            Version = 2;
        }

        internal override void UpdateUI()
        {
        }

        internal override void CopyTo(Node node)
        {
            // Only another Mixer receives the settings; any other node type is left unchanged.
            if (node is Mixer mixer)
            {
                mixer.Layer1 = Layer1.Copy<BlendLayer>(); ;
                mixer.Layer2 = Layer2.Copy<BlendLayer>();
                mixer.Layer3 = Layer3.Copy<BlendLayer>();
                mixer.Layer4 = Layer4.Copy<BlendLayer>();
                mixer.Layer5 = Layer5.Copy<BlendLayer>();
                mixer.Layer6 = Layer6.Copy<BlendLayer>();
                mixer.Layer7 = Layer7.Copy<BlendLayer>();
                mixer.Layer8 = Layer8.Copy<BlendLayer>();
                mixer.Layer9 = Layer9.Copy<BlendLayer>();
                mixer.Layer10 = Layer10.Copy<BlendLayer>();
                mixer.Layer11 = Layer11.Copy<BlendLayer>();
                mixer.Layer12 = Layer12.Copy<BlendLayer>();
                mixer.Layer13 = Layer13.Copy<BlendLayer>();
                mixer.Layer14 = Layer14.Copy<BlendLayer>();
                mixer.Layer15 = Layer15.Copy<BlendLayer>();

                // Ports are added until the target's PortCount reaches this one's, and a target
                // that already has more keeps them. Example: source at 6 and target at 2 gives two
                // AddNewPort calls, which add pairs 2 and 3.
                while (mixer.PortCount < this.PortCount)
                {
                    mixer.AddNewPort();
                }
            }
        }

        internal override Port AddNewPort()
        {
            // Cap of 96 counted ports. Since PortCount rises by 2 per call from 2, the last
            // accepted call runs at 94 and creates pair 48; at the cap nothing is added and null
            // is returned.
            if (PortCount < 32 * 3)
            {
                // Example: PortCount 4 gives num 3, so this call adds Mask 3, Layer 3 and Opacity
                // 3 and leaves PortCount at 6.
                int num = PortCount / 2 + 1;

                Port port1 = new Port(this, $"Mask {num}") { Type = PortType.Fixed };
                Ports.Add(port1);
                // PortCount goes up once for the Mask port and once for the Layer port, while the
                // Opacity port is added uncounted, which keeps the num arithmetic on pairs.
                PortCount++;

                Port port2 = new Port(this, $"Layer {num}") { Type = PortType.Fixed };
                Ports.Add(port2);

                Ports.Add(new Port(this, $"Opacity {num}") { Type = PortType.Required });

                PortCount++;
                RaisePortCountChanged();

                // The caller gets the new triple's Mask port.
                return port1;
            }

            return null;
        }

        internal override int GetCustomUnderlay()
        {
            // An underlay node set for the whole session takes precedence over the Reference
            // connection.
            if (ProjectSession.CurrentTerrainState.UnderlayNode > 0)
            {
                return ProjectSession.CurrentTerrainState.UnderlayNode;
            }

            if (Reference == null)
            {
                Reference = this.GetPort("Reference");
            }

            // Otherwise the node connected to Reference is used when its id is positive; -1 means
            // no underlay.
            if (Reference != null && Reference.IsConnected)
            {
                if (Reference?.Connection?.TargetNodeId() > 0)
                {
                    return Reference.Connection.TargetNodeId();
                }
            }

            return -1;
        }

        internal override void Build()
        {
            Map baseline;

            // We allow the user to build a simplified version of the incoming map
            if (ShowSimplified)
            {
                // Placeholder base: a three-channel map at the context resolution, cleared to a
                // constant 0.35 so the layers can be viewed without the real input.
                baseline = new Map(context.Resolution, 3);
                baseline.Clear(0.35f);
            }
            else
            {
                baseline = In.Input?.Copy(); // Otherwise, we'll build this up from a "copy" of the incoming map...
            }

            // A null base is let through here; only a single-channel base is rejected.
            if (baseline != null && baseline.NumberOfChannels == 1)
            {
                throw ExHelper.NodeFailed($"Mixer requires the source to be 16 bits per channel (color)");
            }

            // Obtain/Update our reference thing
            if (Reference == null)
            {
                Reference = this.GetPort(ReferencePortName);
            }

            LayerCount = 0;

            var arr = new BlendLayer[] { Layer1, Layer2, Layer3, Layer4, Layer5, Layer6, Layer7, Layer8, Layer9, Layer10, Layer11, Layer12, Layer13, Layer14, Layer15 };
            // OrderBy is a stable sort, so layers with equal Order keep their Layer1 to Layer15
            // position; Index, not Order, still decides which ports a layer reads.
            var otArr = arr.OrderBy(x => x.Order).ToArray(); // we support "Order" because we can

            // Loop through our layers, processing them one at a time
            for (int i = 0; i < otArr.Length; i++)
            {
                var layer = otArr[i];
                // Invisible layers are skipped and do not count toward LayerCount.
                if (layer.IsVisible)
                {
                    baseline = ProcessLayer(layer, baseline);
                }
            }

            // The result is clamped to 0..1 once, after all the layers, not after each one.
            baseline = baseline.Clamp(0, 1);

            RenderAsColor(true);
            Commit(baseline, true, true);
        }

        private Map ProcessLayer(BlendLayer layer,  Map basemap)
        {
            // Index + 1 gives the layer's port number. A layer whose pair has not been created is
            // skipped and the base is returned unchanged, e.g. Layer5 on a node with only pairs 1
            // to 3.
            var port = this.GetPort($"Layer {layer.Index + 1}");

            if (port == null)
            {
                return basemap;
            }

            Map source;

            // A flat colour from layer.Color replaces the port input when the port is unplugged or
            // either simplified flag is set.
            if (!port.IsConnected || ShowSimplified || layer.IsSimplified)
            {
                source = new Map(context.Resolution, 3);
                var v = layer.Color;
                source.Clear(v.R, v.G, v.B);
            }
            else
            {
                source = port.Input;
            }

            if (source != null && source.NumberOfChannels == 1)
            {
                throw ExHelper.NodeFailed($"On a per layer basis, Mixer requires the source layers to be 16 bits per channel (color)");
            }

            var mask = GetMask(layer).Copy();

            if (PreserveMasks)
            {
                // The ancillary is named after the mask port, e.g. a layer with Index 2 commits
                // "Mask 3".
                Commit($"Mask {layer.Index + 1}", mask, RenderIntent.Ancillary);
            }

            // Two stages: the source is first blended with the current base by the layer's mode
            // and Blending amount, then MaskBlend combines the old base with that result through
            // the mask.
            source = Blend.Process(layer.BlendMode, layer.Blending, basemap, source);

            basemap = MaskBlend.Process(basemap, source, mask);
            LayerCount++;

            return basemap;
        }

        internal Map GetMask(BlendLayer layer)
        {
            // We raise the exception if the "reference" port is unplugged
            if (Reference.Input == null && In == null)
            {
                throw ExHelper.RequiredNotConnected(Reference.Name);
            }

            var port = this.GetPort($"Mask {layer.Index + 1}");
            // A connected mask port is used first; a multi-channel mask contributes only its R
            // channel, and a single-channel one is copied whole.
            if (port != null && port.IsConnected)
            {
                var map = port.Input;
                Debug.Assert(map != null, "We assert if a Port says it is connected, but a Map is not returned.");
                // Copy here so we can't lose "mask data" when mixer is updated
                return map.NumberOfChannels > 1 ? map.ChannelCopy(RGBAChannels.R) : map.ChannelCopy();
            }

            // With no mask plugged in, a mask of constant 1 is built with ToMap from
            // Reference.Input.
            return 1.ToMap(Reference.Input);
        }
    }
}
