/*
 * Three output-category layers are declared: TiledMesh (shown as TileMesher), MeshOutput (Mesher)
 * and SaveOutput (Output). Each constructor sets inherited LayerBase flags and each Layout returns
 * true. MeshOutput and SaveOutput name a UI editor by type-name string, SaveOutput also requires
 * build 2, and TiledMesh carries an OBJ file name whose setter flags the node for rerouting.
 */
namespace Gaea.Layers.Output {
    using Gaea.Core;

    using Gaea.Engine.Core.Layer;
    using Gaea.Engine.Core.Node;
    using System;
    using Gaea.Engine.Core.Cache;
    using Gaea.Engine.Core.DataIO;
    using Gaea.Engine.Core.Parameters;
    using TinyExr;

    [Serializable]
    public class TiledMesh : LayerBase {
        public TiledMesh() {
            this.LayerName = "TileMesher";
            this.Category = NodeClass.Output;
            this.VatChannel = false;
            this.AllowState = false;
        }

        public string OBJFilename {
            get {
                return this.objFilename;
            }
            // ResetReroute is set on every assignment, including one that stores the same name
            // again, so any write to OBJFilename raises the flag.
            set {
                this.objFilename = value;
                this.ResetReroute = true;
            }
        }

        public override void SetDefaults() {
        }

        internal Heightfield toSave;
        private string objFilename;

        public override bool Layout(Context context, ref Heightfield[] inputs, ref Heightfield output) {

            return true;
        }

        internal override void FinalizeLayer() {
        }

        private void ProcessNonTerrainData(float[] data, int size, bool preserve, int padding)
        {
        }
    }

    [Serializable]
    public class MeshOutput : LayerBase {
        private Heightfield toSave;
        public MeshOutput() {
            this.LayerName = "Mesher";
            this.Category = NodeClass.Output;
            this.VatChannel = false;
            // The editor is named by a fully qualified type-name string, so renaming or moving
            // that editor class is not caught at compile time.
            this.CustomCallLayerEditor = "Gaea.UI.Editors.MesherEditor";
            this.AllowState = false;
        }

        public override void SetDefaults() {
        }

        public override void OnPaint()
        {
        }

        public override void ResetChanged() {

        }

        public override bool Layout(Context context, ref Heightfield[] inputs, ref Heightfield output) {
            return true;
        }

        internal override void FinalizeLayer() {

        }

        private void ProcessTerrainData(int size, float[] data, int resolution, int maximumChunks, bool overSize, string filename, bool includeRiver, int padding, bool smoothing, bool high)
        {
        }

        private void ProcessNonTerrainData(float[] data, int size, int resolution, bool preserve, string filename, int padding)
        {
        }
    }

    [Serializable]
    public class SaveOutput : LayerBase {
        public SaveOutput() {
            this.LayerName = "Output";
            this.Category = NodeClass.Output;
            this.VatChannel = false;
            this.AllowState = false;
            this.CustomCallLayerEditor = "Gaea.UI.Editors.OutputEditor";
            // MinimumBuild 2 is paired with a help text saying an upgrade is needed to use this
            // layer.
            this.MinimumBuild = 2;
            this.HelpText = "Must upgrade to use";
        }

        public override void SetDefaults() {
        }

        public override void OnPaint()
        {
        }

        public override bool Layout(Context context, ref Heightfield[] inputs, ref Heightfield output) {
            return true;
        }

        internal override void FinalizeLayer() {
        }

    }
}
