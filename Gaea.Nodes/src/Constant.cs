/*
 * Fills a map with one value: either a single height in one channel or an RGB colour in three
 * channels, as chosen by Output. A connected input multiplies the fill, and the result is
 * committed as the preview. UpdateUI shows only the parameter that matches the current Output.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes {
    [Family("Basic")]
    [Name("Constant")]
    [Keywords("color")]
    [ShortCode("k")]
    [Toolbox(NodeCategory.Basic)]
    [Classification(Classification.Macrotopography)]
    [Icon("x-constant")]
    [RequiresBaking]
    public class Constant : Node {
        private ConstantType output;
        private float height = 0.5f;
        private Color color = new Color(0f);
        public Constant() {
            base.Name = "Constant";
        }

        [Parameter(Parameters.Dropdown, ConstantType.Height, 0f, 1f)]
        [Group("Constant")]
        public ConstantType Output {
            get => output;
            set => output = value;
        }

        [Parameter(0.5f, 0f, 1f)]
        public float Height {
            get => height;
            set => height = value;
        }

        [Parameter(0.5f, 0f, 1f)]
        public Color Color {
            get => color;
            set => color = value;
        }

        /// <summary>
        /// The table keys must match the property names "Height" and "Color" so that the editor
        /// hides the right control.
        /// </summary>
        internal override void UpdateUI() {
            base.VisibilityTable["Height"] = Output == ConstantType.Height;
            base.VisibilityTable["Color"] = Output == ConstantType.Color;
        }

        internal override void Build() {
            Map map;
            switch (Output) {
                // Every Output value other than Color falls here, so Height is also the fallback
                // for any unknown value.
                default:
                    base.RenderAsHeightfield(true);
                    map = new Map(base.context.Resolution, 1);
                    map.Clear(Height);
                    break;
                case ConstantType.Color: {
                    base.RenderAsColor(true);
                    map = new Map(base.context.Resolution, 3);
                    map.R.Clear(Color.R);
                    map.G.Clear(Color.G);
                    map.B.Clear(Color.B);
                    break;
                }
            }
            if (base.In.IsConnected) {
                Map map2 = base.In;
                if (Output != ConstantType.Color) {
                    map *= map2;
                } else {
                    // The single-channel input is repeated into three channels so that each colour
                    // component is scaled by the same mask. For example, an input of 0.5 turns
                    // colour (1, 0.4, 0) into (0.5, 0.2, 0). The temporary map is disposed when
                    // this block ends, after the multiply.
                    using var map3 = new Map(map2, map2, map2);
                    map *= map3;
                }
            }
            base.Commit(map, true, true);
        }
    }
}
