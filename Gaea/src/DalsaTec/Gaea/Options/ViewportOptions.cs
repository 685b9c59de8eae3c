namespace DalsaTec.Gaea.Options {
    using System.ComponentModel;
    using DalsaTec.Gaea.Engine;
    using DalsaTec.Gaea.Toolbars;

    /// <summary>
    /// Holds options that affect viewport performance or visuals.
    /// </summary>
    internal sealed class ViewportOptions {
        /// <summary>
        /// Gets or sets the background color for the viewport
        /// </summary>
        public Color Background { get; set; }

        /// <summary>
        /// Gets or sets whether the ground is visible in the viewport
        /// </summary>
        [DefaultValue(true)]
        public bool ShowGround { get; set; }

        /// <summary>
        /// Gets or sets whether the grid should be visible in the viewport
        /// </summary>
        [DefaultValue(true)]
        public bool ShowGrid { get; set; }

        /// <summary>
        /// Gets or sets whether the compass should be visible in the viewport
        /// </summary>
        [DefaultValue(true)]
        public bool ShowCompass { get; set; }

        /// <summary>
        /// Gets or sets whether the ruler is visible in the viewport
        /// </summary>
        [DefaultValue(true)]
        public bool ShowRuler { get; set; }

        /// <summary>
        /// Gets or sets the quality of the viewport display
        /// </summary>
        [DefaultValue(5)]
        public int Quality { get; set; }

        /// <summary>
        /// Gets or sets the height color look up table index
        /// </summary>
        [DefaultValue(1)]
        public int HeightClut { get; set; }

        /// <summary>
        /// Gets or sets whether erosion is shown in color
        /// </summary>
        [DefaultValue(false)]
        public bool ColorErosion { get; set; }

        /// <summary>
        /// Gets or sets whether the region reference image is shown. It has no DefaultValue
        /// attribute and no initializer, so it starts as false. A serializer that skips default
        /// values will always write it.
        /// </summary>
        public bool ShowRegionReferenceImage { get; set; }

        /// <summary>
        /// Gets or sets the opacity of the region reference image
        /// </summary>
        [DefaultValue(0.25f)]
        public float RegionReferenceImageOpacity { get; set; }

        /// <summary>
        /// Gets or sets the gizmo type displayed in the viewport.
        /// </summary>
        [DefaultValue(0)]
        public int GizmoType { get; set; } = 0;

        /// <summary>
        /// Gets or sets the toolbar layout settings for the viewport.
        /// </summary>
        public ToolbarLayoutSettings Toolbar { get; set; }

        /// <summary>
        /// Gets or sets the viewport camera field of view, starting at 60. It is held apart from
        /// NavigationOptions.CameraFOV. The attribute and the initializer need to change together.
        /// </summary>
        [DefaultValue(60f)]
        public float CameraFOV { get; set; } = 60f;

        /// <summary>
        /// Gets or sets whether the full value range is used for display. It starts false, which is
        /// the CLR default for bool, so it needs no initializer.
        /// </summary>
        [DefaultValue(false)]
        public bool UseFullRange { get; set; }

        /// <summary>
        /// Gets or sets whether the display range is inverted, false by default.
        /// </summary>
        [DefaultValue(false)]
        public bool InvertRange { get; set; }

	    /// <summary>
	    /// Gets or sets whether contour lines are shown, false by default.
	    /// </summary>
	    [DefaultValue(false)]
	    public bool ShowContours { get; set; }

        /// <summary>
        /// Gets or sets whether deselecting should clear the selection.
        /// </summary>
        [DefaultValue(true)]
        public bool ClearOnDeselect { get; set; } = true;
    }
}
