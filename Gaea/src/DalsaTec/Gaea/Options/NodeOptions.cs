namespace DalsaTec.Gaea.Options {
    using System.ComponentModel;
    using DalsaTec.Gaea.Engine.Fx;

    /// <summary>
    /// Holds options that affect the display and behavior of nodes
    /// </summary>
    internal sealed class NodeOptions {
        /// <summary>
        /// Gets or sets the default size to use when a new node is added.  
        /// </summary>
        [DefaultValue(NodeSize.Normal)]
        public NodeSize DefaultSize { get; set; } = NodeSize.Normal;

        /// <summary>
        /// Gets or sets whether node values are edited precisely.
        /// </summary>
        [DefaultValue(false)]
        public bool PreciseValue { get; set; }

        /// <summary>
        /// Gets or sets the display mode of icons on the node's data view
        /// </summary>
        [DefaultValue(IconState.Color)]
        public IconState DataViewIcons { get; set; }

        /// <summary>
        /// Gets or sets the mask gradient setting
        /// </summary>
        [DefaultValue(0)]
        public int MaskGradient { get; set; }

        /// <summary>
        /// Gets or sets whether a bright color should be used for selected nodes.
        /// </summary>
        [DefaultValue(false)]
        public bool BrightSelection { get; set; }

        /// <summary>
        /// Gets or sets whether the node should show ticks
        /// </summary>
        [DefaultValue(true)]
        public bool ShowTicks { get; set; } = true;

        /// <summary>
        /// Gets or sets whether the node shows the build time of its most recent build.
        /// </summary>
        [DefaultValue(true)]
        public bool ShowBuildTime { get; set; } = true;

        /// <summary>
        /// Gets the sizing options for each of the node types.
        /// </summary>
        public NodeDisplay Display { get; set; } = new NodeDisplay();

        /// <summary>
        /// Gets or sets whether the node toolbar is shown. The initializer sets it to true on a new
        /// instance; the DefaultValue attribute only records that value for serializers and
        /// designers.
        /// </summary>
        [DefaultValue(true)]
        public bool ShowToolbar { get; set; } = true;

        /// <summary>
        /// Gets or sets whether the data view starts expanded
        /// </summary>
        [DefaultValue(true)]
        public bool ExpandDataView { get; set; } = true;
    }
}
