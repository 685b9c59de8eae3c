/*
 * Declares the water-category Coast layer, which requires build 3, sets Multithread and returns
 * true from Layout; CalculateCoastErosion takes the height map, a step, the water level, strength,
 * depth, variation and a caller-allocated output array instead of returning a new one.
 */
namespace Gaea.Layers.Water {
    using System;
    using Gaea.Core;
    using Gaea.Core.Quality;
    using Gaea.Engine.Core.Cache;
    using Gaea.Engine.Core.Layer;
    using Gaea.Engine.Core.Node;
    using Gaea.Engine.Core.Parameters;
    using Gaea.Engine.Core.Types;
    using Gaea.Noises;
    using TinyExr;

    [Serializable]
    public class CoastErosion : LayerBase {
        public CoastErosion() {
            this.LayerName = "Coast";
            this.Category = NodeClass.Water;
            this.CollapseOutput = true;
            this.MinimumBuild = 3;
            this.Multithread = true;
        }

        public override void SetDefaults() {
        }

        public override bool Layout(Context context, ref Heightfield[] inputs, ref Heightfield output) {
            return true;
        }

        internal void CalculateCoastErosion(float[] map, float step, float water,
float strength,
   float depth,
float variation,
   float[] output) {
        }

    }
}
