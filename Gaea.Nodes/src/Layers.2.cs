/*
 * Builds one map by layering extra inputs over the map on In. Inputs come in port pairs, a layer
 * and its mask, which AddNewPort creates two at a time while counting them in PortCount. UpdateUI
 * reveals each of the seven Blend sliders only once enough inputs exist. Build walks the numbered
 * pairs by name. It blends each connected layer through its mask scaled by the matching Blend
 * weight, or adds it outright when no mask is connected, then normalizes and commits the result.
 */
using System;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes
{
    [Name("Layers")]
    [Family("Routing")]
    [Toolbox(NodeCategory.Utility)]
    [Classification((Classification.ShowInLibrary - 1))]
    [CanCreatePorts(15)]
    public class Layers : Node
    {
        /// <summary>
        /// Counts ports added through AddNewPort, rising by two per call; it caps further ports and
        /// supplies the number in each new port's name.
        /// </summary>
        private int _portCount;
        private float blend2;
        private float blend3;
        private float blend4;
        private float blend5;
        private float blend6;
        private float blend7;
        private float blend8;

        public Layers()
        {
            _portCount = global::oa.edr(2);
            this.blend2 = global::oa.edt(5);
            this.blend3 = global::oa.edt(5);
            this.blend4 = global::oa.edt(5);
            this.blend5 = global::oa.edt(5);
            this.blend6 = global::oa.edt(5);
            this.blend7 = global::oa.edt(5);
            this.blend8 = global::oa.edt(5);
            Name = global::nv.edl(12654);
            CanMask = (global::oa.edr(0) != 0);
            Ports.Add(new Port(global::nv.edl(12558), (PortType)global::oa.edr(1)));
            Ports.Add(new Port(global::nv.edl(13050), (PortType)global::oa.edr(1)));
        }

        public int PortCount
        {
            get
            {
                return this._portCount;
            }
            set
            {
                this._portCount = value;
            }
        }

        [Name("Blend Layer 1")]
        [Parameter(1f, 0f, 1f)]
        public float Blend2
        {
            get
            {
                return this.blend2;
            }
            set
            {
                this.blend2 = value;
            }
        }

        [Name("Blend Layer 2")]
        [Parameter(1f, 0f, 1f)]
        public float Blend3
        {
            get
            {
                return this.blend3;
            }
            set
            {
                this.blend3 = value;
            }
        }

        [Name("Blend Layer 3")]
        [Parameter(1f, 0f, 1f)]
        public float Blend4
        {
            get
            {
                return this.blend4;
            }
            set
            {
                this.blend4 = value;
            }
        }

        [Name("Blend Layer 4")]
        [Parameter(1f, 0f, 1f)]
        public float Blend5
        {
            get
            {
                return this.blend5;
            }
            set
            {
                this.blend5 = value;
            }
        }

        [Name("Blend Layer 5")]
        [Parameter(1f, 0f, 1f)]
        public float Blend6
        {
            get
            {
                return this.blend6;
            }
            set
            {
                this.blend6 = value;
            }
        }

        [Name("Blend Layer 6")]
        [Parameter(1f, 0f, 1f)]
        public float Blend7
        {
            get
            {
                return this.blend7;
            }
            set
            {
                this.blend7 = value;
            }
        }

        [Name("Blend Layer 7")]
        [Parameter(1f, 0f, 1f)]
        public float Blend8
        {
            get
            {
                return this.blend8;
            }
            set
            {
                this.blend8 = value;
            }
        }

        internal override void UpdateUI()
        {
            // The layer count is derived from the input count, and each Blend slider is visible
            // only once that count reaches its own threshold, so sliders appear as ports are
            // added.
            int layerCount = base.Ins.Length / global::oa.edr(3) + global::oa.edr(1);
            this.VisibilityTable[global::nv.edl(12866)] = (layerCount < global::oa.edr(3) ? 1 : 0) == global::oa.edr(0);
            this.VisibilityTable[global::nv.edl(12910)] = (layerCount < global::oa.edr(2) ? 1 : 0) == global::oa.edr(0);
            this.VisibilityTable[global::nv.edl(12926)] = (layerCount < global::oa.edr(5) ? 1 : 0) == global::oa.edr(0);
            this.VisibilityTable[global::nv.edl(12809)] = (layerCount < global::oa.edr(6) ? 1 : 0) == global::oa.edr(0);
            this.VisibilityTable[global::nv.edl(12818)] = (layerCount < global::oa.edr(7) ? 1 : 0) == global::oa.edr(0);
            this.VisibilityTable[global::nv.edl(12827)] = (layerCount < global::oa.edr(8) ? 1 : 0) == global::oa.edr(0);
            this.VisibilityTable[global::nv.edl(12828)] = (layerCount < global::oa.edr(9) ? 1 : 0) == global::oa.edr(0);
        }

        internal override Port AddNewPort()
        {
            // Once PortCount reaches the cap nothing is added and null is returned, so callers
            // must handle a null port.
            if (this.PortCount < global::oa.edr(15))
            {
                // layerNumber is computed before either increment, so the layer port and its mask
                // port carry the same number in their names.
                int layerNumber = this.PortCount / global::oa.edr(3) + global::oa.edr(1);
                Port port = new Port(this, $"{(global::nv.edl(12837))}{layerNumber}")
                {
                    Type = (PortType)global::oa.edr(1)
                };
                base.Ports.Add(port);
                this.PortCount += global::oa.edr(1);
                base.Ports.Add(new Port(this, $"{(global::nv.edl(12861))}{layerNumber}")
                {
                    Type = (PortType)global::oa.edr(1)
                });
                this.PortCount += global::oa.edr(1);
                // The change event fires once, after both ports exist, and the first port of the
                // pair is returned.
                this.RaisePortCountChanged();
                return port;
            }
            return null;
        }

        internal override void Build()
        {
            // Blending works on a copy of the base map; with nothing feeding In the node returns
            // without committing anything.
            Map map = this.In.GetSourceMap()?.Copy();
            if (map == null)
            {
                return;
            }
            // The layer at loop index i reads ints[i - 1], so these indices decide which Blend
            // property weights which layer; reorder them with care.
            float[] ints = new float[global::oa.edr(8)];
            ints[global::oa.edr(0)] = this.Blend2;
            ints[global::oa.edr(1)] = this.Blend3;
            ints[global::oa.edr(3)] = this.Blend4;
            ints[global::oa.edr(2)] = this.Blend5;
            ints[global::oa.edr(5)] = this.Blend6;
            ints[global::oa.edr(6)] = this.Blend7;
            ints[global::oa.edr(7)] = this.Blend8;
            for (int i = global::oa.edr(1); i < global::oa.edr(9); i += global::oa.edr(1))
            {
                // A layer port with no source is skipped, whatever its mask port holds.
                Map ins = this.GetPort(global::nv.edl(15836) + i.ToString())?.GetSourceMap();
                if (ins != null)
                {
                    Map srcMap = this.GetPort(global::nv.edl(15865) + i.ToString())?.GetSourceMap();
                    if (srcMap != null)
                    {
                        // Scaling the mask by the weight weakens the layer everywhere; a weight of
                        // 0.5 halves every mask value before blending, and 0 passes an all-zero
                        // mask.
                        map = Blends.Blend(map, ins, srcMap * ints[i - global::oa.edr(1)]);
                        continue;
                    }
                    // With no mask the layer is added to the running map, so values can leave
                    // their range until the normalization below rescales them.
                    map += ins;
                }
            }
            map = map.Normalize(global::oa.edt(0), global::oa.edt(5));
            // Multi-channel results switch the node to color rendering before the commit.
            if (map.NumberOfChannels > global::oa.edr(1))
            {
                base.RenderAsColor(global::oa.edr(1) != 0);
            }
            Commit(map, global::oa.edr(1) != 0, global::oa.edr(1) != 0);
        }
    }
}
