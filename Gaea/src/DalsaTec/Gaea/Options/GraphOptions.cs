namespace DalsaTec.Gaea.Options {
    using System.ComponentModel;

    /// <summary>
    /// Holds options that affect the UI Graph
    /// </summary>
    internal sealed class GraphOptions {

        /// <summary>
        /// Gets or sets whether the graph keyboard shortcuts should be confined to the graph
        /// </summary>
        [DefaultValue(false)]
        public bool ConfineShortcuts { get; set; }

        /// <summary>
        /// Gets or sets whether the graph area should use the new auto layout
        /// </summary>
        [DefaultValue(false)]
        public bool NewAutolayout { get; set; }

        /// <summary>
        /// Gets or sets how a graph item will snap to other items
        /// </summary>
        [DefaultValue(DalsaTec.Gaea.SnapToItemMode.EdgeAndCenter)]
        public SnapToItemMode SnapToItemMode { get; set; }

        /// <summary>
        /// Gets or sets the selection mode when clicking and dragging a selection box
        /// </summary>
        [DefaultValue(GraphControl.SelectionMode.Partial)]
        public GraphControl.SelectionMode DragSelectionMode { get; set; }

        /// <summary>
        /// Gets or sets whether double-clicking on a port connects it
        /// </summary>
        [DefaultValue(true)]
        public bool DoubleClickConnect { get; set; } = true;

        /// <summary>
        /// Gets or sets whether the snap to grid mode is enabled
        /// </summary>
        [DefaultValue(false)]
        public bool SnapToGrid { get; set; }

        /// <summary>
        /// Gets or sets whether the snap to item mode is enabled
        /// </summary>
        [DefaultValue(true)]
        public bool SnapToItems { get; set; } = true;

        /// <summary>
        /// Gets or sets whether graph items snap to ports
        /// </summary>
        [DefaultValue(true)]
        public bool SnapToPorts { get; set; } = true;

        /// <summary>
        /// Gets or sets whether movement of nodes from a user dragging them should record undo actions
        /// </summary>
        [DefaultValue(true)]
        public bool RecordMovementUndos { get; set; } = true;

        /// <summary>
        /// Gets or sets whether a background grid should be visible in the graph editor
        /// </summary>
        [DefaultValue(false)]
        public bool ShowGrid { get; set; }

        /// <summary>
        /// Gets or sets the size of the background grid in the graph editor
        /// </summary>
        [DefaultValue(25)]
        public int GridSize { get; set; } = 25;
    }
}
