/*
 * Four logic-category layers are declared here, each configuring inherited LayerBase flags in its
 * constructor and returning true from Layout without reading inputs or assigning output. LooperA
 * and LooperB are named LoopBegin and LoopEnd. LooperB's PreProcess searches the layer list
 * returned by GetLayers() and keeps the first LooperA it finds in counterpart, so that field is
 * null until PreProcess has run.
 */
namespace Gaea.Layers.Logic {
    using Gaea.Core;
    using Gaea.Engine.Core.Cache;
    using Gaea.Engine.Core.Layer;
    using Gaea.Engine.Core.Node;
    using Gaea.Engine.Core.Parameters;
    using System;

    [Serializable]
    public class TileGate : LayerBase {
        public TileGate() {
            // nameof keeps LayerName equal to the class name, so renaming the class also renames
            // the layer.
            this.LayerName = nameof(TileGate);
            this.Category = NodeClass.Logic;
            this.VatChannel = false;
            this.AllowState = false;
            this.Version = 1;
            this.GatePortIcon = "▨";
            this.ShowDefaultGate = true;
            this.AOV = "tg";
        }

        public override void SetDefaults() {
        }

        /// <summary>
        /// Returns true and leaves both the inputs array and the output reference exactly as they
        /// were passed in.
        /// </summary>
        public override bool Layout(Context context, ref Heightfield[] inputs, ref Heightfield output) {
            return true;
        }
    }

    [Serializable]
    public class Chokepoint : LayerBase {
        public Chokepoint() {
            this.LayerName = nameof(Chokepoint);
            this.Category = NodeClass.Logic;
            this.VatChannel = false;
            this.AllowState = false;
            this.Version = 1;
            this.ShowDefaultGate = true;
        }

        public override void SetDefaults() {
        }

        public override void OnPaint()
        {
        }

        private void InverseHeightMap() {

        }

        public override bool Layout(Context context, ref Heightfield[] inputs, ref Heightfield output) {
            return true;
        }
    }

    [Serializable]
    public class LooperA : LayerBase
    {
        public LooperA() {
            this.LayerName = "LoopBegin";
            this.Category = NodeClass.Logic;
            this.CollapseOutput = false;
            this.AllowState = false;
            this.VatChannel = false;
            this.ShowDefaultGate = true;
            this.AOV = "lb";
        }

        public override void SetDefaults() {
        }

        public override bool Layout(Context context, ref Heightfield[] inputs, ref Heightfield output) {
            return true;
        }
    }

    [Serializable]
    public class LooperB : LayerBase
    {
        internal int Loops = 5;
        internal int Completed = 0;
        /// <summary>
        /// Assigned only by PreProcess; if that scan finds no LooperA, the field keeps whatever it
        /// held before instead of being reset to null.
        /// </summary>
        internal LooperA counterpart;

        public LooperB() {
            this.LayerName = "LoopEnd";
            this.Category = NodeClass.Logic;
            this.CollapseOutput = false;
            this.AllowState = false;
            this.VatChannel = false;
            this.ShowDefaultGate = true;
            this.AOV = "le";
        }

        public override void SetDefaults() {
        }

        public override void OnPaint()
        {
        }

        /// <summary>
        /// Linear scan in list order; the break makes the first LooperA win when several are
        /// present, e.g. with LoopBegin nodes at positions 2 and 5, position 2 is kept.
        /// </summary>
        public override void PreProcess() {
            for (int i = 0; i < this.GetLayers().Count; ++i) {
                if (this.GetLayers()[i] is LooperA) {
                    this.counterpart = (LooperA)this.GetLayers()[i];
                    break;
                }
            }
        }

        private bool FoundIt(LayerBase a) {
            return a is LooperA;
        }

        public override bool Layout(Context context, ref Heightfield[] inputs, ref Heightfield output) {
            return true;
        }
    }
}
