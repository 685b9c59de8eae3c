namespace DalsaTec.Gaea.Options {
    using System.ComponentModel;

    /// <summary>
    /// Holds options that affect how the user interface behaves
    /// </summary>
    internal sealed class InterfaceOptions {
        /// <summary>
        /// Gets or sets the scale factor for the UI
        /// </summary>
        [DefaultValue(1d)]
        public double UiScale { get; set; } = 1;

        /// <summary>
        /// Gets or sets the amount of columns the OSD should use
        /// </summary>
        [DefaultValue(2)]
        public int OSDColumns { get; set; } = 2;

        /// <summary>
        /// Gets or sets whether the application should use a compact user interface
        /// </summary>
        [DefaultValue(false)]
        public bool CompactUI { get; set; }

        /// <summary>
        /// Gets or sets whether dropdowns are preferred over other controls
        /// </summary>
        [DefaultValue(false)]
        public bool PreferDropdowns { get; set; }

        /// <summary>
        /// Gets or sets whether tabs should be hidden
        /// </summary>
        [DefaultValue(true)]
        public bool HideTabs { get; set; } = true;

        /// <summary>
        /// Gets or sets whether the application should hide the shortcut labels for bookmarks
        /// </summary>
        [DefaultValue(false)]
        public bool HideBookmarkShortcuts { get; set; }

        /// <summary>
        /// Gets or sets whether UI animations should be disabled
        /// </summary>
        [DefaultValue(false)]
        public bool DisableAnimations { get; set; }

        /// <summary>
        /// Gets or sets whether edited values should be accepted when the control loses focus
        /// </summary>
        [DefaultValue(false)]
        public bool AcceptOnLostFocus { get; set; }

        /// <summary>
        /// Gets or sets whether the application should show the On Screen Display (or OSD)
        /// </summary>
        [DefaultValue(false)]
        public bool ShowOSD { get; set; }

        /// <summary>
        /// Gets or sets whether the user interface should only have the "current" expander open at once
        /// </summary>
        [DefaultValue(false)]
        public bool ExpanderSoloMode { get; set; }

        /// <summary>
        /// Gets or sets the lazy level (the LazyTab list index) of each panel
        /// </summary>
        [DefaultValue(2)] public int LazyViewport { get; set; } = 2;
        [DefaultValue(2)] public int LazyLighting { get; set; } = 2;
        [DefaultValue(2)] public int LazyGraph { get; set; } = 2;
        [DefaultValue(2)] public int LazyProperties { get; set; } = 2;
        [DefaultValue(2)] public int LazyModifiers { get; set; } = 2;
        [DefaultValue(2)] public int LazyTree { get; set; } = 2;
        [DefaultValue(2)] public int LazyVariables { get; set; } = 2;
        [DefaultValue(2)] public int LazyBuild { get; set; } = 2;
        [DefaultValue(2)] public int LazySettings { get; set; } = 2;
    }
}
