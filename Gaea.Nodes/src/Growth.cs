/*
 * Defines a vegetation node, tagged with toolbox, family and naming attributes, that exposes one
 * byte parameter whose property reads and writes its backing field directly.
 */
using System.ComponentModel;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes
{
    /// <summary>
    /// Growth Node
    /// </summary>
    [Toolbox(NodeCategory.Plants)]
    [Family("Vegetation")]
    [Name("Growth")]
    [Keywords(new string[] { "arboreal trees" })]
    [ShortCode("vg")]
    [Classification(Classification.Beautify)]
    public class Growth : Node
    {
        // Backing field for Information1; as a byte it holds only 0 to 255.
        private byte information1;

        /// <summary>
        /// Parameter
        /// </summary>
        [Parameter]
        [Description("This node is under construction and will be available in a near-future build.")]
        public byte Information1
        {
            get => information1;
            set => information1 = value;
        }

        /// <summary>
        /// initializer
        /// </summary>
        public Growth() : base()
        {
            // Runs after the base constructor, so this Name value is the one the node keeps.
            this.Name = "Growth";
        }
    }
}
