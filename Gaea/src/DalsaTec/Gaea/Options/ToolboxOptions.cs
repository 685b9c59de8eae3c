namespace DalsaTec.Gaea.Options {
    using System.Collections.Generic;
    using System.ComponentModel;
    using DalsaTec.Gaea.Engine.Fx;

    /// <summary>
    /// Holds options that affect searching behavior
    /// </summary>
    internal sealed class ToolboxOptions {

        /// <summary>
        /// Gets or sets whether the search should restrict the available nodes to those that are a part of the open graph.
        /// </summary>
        [DefaultValue(true)]
        public bool InGraph { get; set; }

        /// <summary>
        /// Gets or sets whether to use a ranked search
        /// </summary>
        [DefaultValue(false)]
        public bool RankedSearch { get; set; }

        /// <summary>
        /// Gets or sets whether the most frequently used nodes should be pinned at the top of the toolbox.
        /// </summary>
        [DefaultValue(false)]
        public bool PinHighUse { get; set; }

        /// <summary>
        /// Gets or sets whether the entries that are the most frequently used should be highlighted
        /// </summary>
        [DefaultValue(false)]
        public bool HighlightHighUse { get; set; }

        /// <summary>
        /// Gets or sets whether weighting should be given to nodes with higher usage
        /// </summary>
        [DefaultValue(true)]
        public bool PrioritizeUsage { get; set; }

        /// <summary>
        /// Gets or sets whether weighting should be given to newer nodes
        /// </summary>
        [DefaultValue(true)]
        public bool Newness { get; set; }

        /// <summary>
        /// Gets or sets whether labels should be left aligned in the toolbox
        /// </summary>
        [DefaultValue(true)]
        public bool LeftAlignLabels { get; set; }

        /// <summary>
        /// Gets or sets whether the toolbox should be compact
        /// </summary>
        [DefaultValue(true)]
        public bool Compact { get; set; }

        /// <summary>
        /// Gets or sets whether node search results should be displayed categorized or as a flat list
        /// </summary>
        [DefaultValue(true)]
        public bool Categorized { get; set; }

        /// <summary>
        /// Gets or sets whether icons should be shown in the toolbox
        /// </summary>
        [DefaultValue(true)]
        public bool ShowIcons { get; set; }

        /// <summary>
        /// Gets or sets the display mode of the toolbox
        /// </summary>
        [DefaultValue(ToolboxMode.Expanded)]
        public ToolboxMode Mode { get; set; }

        /// <summary>
        /// Gets or sets the set of node names that should appear in the favorites of the toolbox
        /// </summary>
        public List<string> Favorites { get; set; }
    }
}
