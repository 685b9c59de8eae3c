namespace DalsaTec.Gaea.Options {
    using System.ComponentModel;

    /// <summary>
    /// Holds options that affect the keyboard and mouse interactions with Gaea
    /// </summary>
    internal sealed class NavigationOptions {

        /// <summary>
        /// Gets or sets whether the zoom direction is inverted
        /// </summary>
        [DefaultValue(false)]
        public bool InvertZoom{ get; set; }

        /// <summary>
        /// Gets or sets whether the alt key should be held down to trigger rotation instead of just the mouse button
        /// </summary>
        [DefaultValue(false)]
        public bool AltRotate { get; set; }

        /// <summary>
        /// Gets or sets whether the alt key should be held down to trigger panning instead of just the mouse button
        /// </summary>
        [DefaultValue(false)]
        public bool AltPan { get; set; }

        /// <summary>
        /// Gets or sets whether the alt key should be held down to trigger zooming instead of just the mouse button
        /// </summary>
        [DefaultValue(false)] 
        public bool AltZoom { get; set; }

        /// <summary>
        /// Gets or sets the rotation sensitivity multiplier
        /// </summary>
        [DefaultValue(1f)] 
        public float RotateSensitivity { get; set; } = 1;

        /// <summary>
        /// Gets or sets the panning sensitivity multiplier
        /// </summary>
        [DefaultValue(1f)] 
        public float PanSensitivity { get; set; } = 1;

        /// <summary>
        /// Gets or sets the zooming sensitivity multiplier
        /// </summary>
        [DefaultValue(1f)] 
        public float ZoomSensitivity { get; set; } = 1;

        /// <summary>
        /// The index of the mouse button to use for the rotate function
        /// </summary>
        [DefaultValue(0)]
        public int RotateButton { get; set; }

        /// <summary>
        /// Gets or sets whether the Q and E keys use each other's functions
        /// </summary>
        [DefaultValue(false)] 
        public bool FlipQE { get; set; }

        /// <summary>
        /// Gets or sets whether the Y axis is inverted
        /// </summary>
        [DefaultValue(true)] 
        public bool InvertY { get; set; } = true;

        /// <summary>
        /// The index of the mouse button to use for the pan function
        /// </summary>
        [DefaultValue(2)] 
        public int PanButton { get; set; } = 2;

        /// <summary>
        /// Gets or sets the index of the mouse button to use for the zoom function 
        /// </summary>
        [DefaultValue(1)] 
        public int ZoomButton { get; set; } = 1;

        /// <summary>
        /// Gets or sets the movement sensitivity multiplier
        /// </summary>
        [DefaultValue(1f)]
        public float MoveSensitivity { get; set; } = 1;
        
        /// <summary>
        /// Gets or sets the camera field of view used for navigation, starting at 60. It is
        /// separate from ViewportOptions.CameraFOV, so changing one leaves the other untouched. The
        /// attribute and the initializer must both stay at the same value.
        /// </summary>
        [DefaultValue(60f)]
        public float CameraFOV { get; set; } = 60f;
        
        /// <summary>
        /// Gets or sets whether a navigation hint is shown, true by default. The initializer
        /// carries the true value; the attribute alone would leave the property false on a new
        /// instance.
        /// </summary>
        [DefaultValue(true)]
        public bool ShowNavigationHint { get; set; } = true;
    }
}
