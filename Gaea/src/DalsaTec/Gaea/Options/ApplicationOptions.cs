namespace DalsaTec.Gaea.Options {

    using DalsaTec.Gaea.Engine.Fx;
    using System.Collections.Generic;
    using System.ComponentModel;

    /// <summary>
    /// Holds the display size to use for each node type by name
    /// </summary>
    internal class NodeDisplay : Dictionary<string, NodeSize> {
        /// <summary>
        /// Each name may be added only once, because Dictionary.Add throws ArgumentException on a
        /// duplicate key. The default comparer matches names case-sensitively, so "Combine" and
        /// "combine" are separate entries. Types listed here start out Compact.
        /// </summary>
        public NodeDisplay() {
            Add("Combine", NodeSize.Compact);
            Add("Constant", NodeSize.Compact);
            Add("Shaper", NodeSize.Compact);
            Add("Adjust", NodeSize.Compact);
            Add("Invert", NodeSize.Compact);
            Add("Clamp", NodeSize.Compact);
            Add("Clip", NodeSize.Compact);
            Add("Mask", NodeSize.Compact);
            Add("Autolevel", NodeSize.Compact);
        }
    }

    /// <summary>
    /// Holds options that affect the application
    /// </summary>
    internal sealed partial class ApplicationOptions {
        /// <summary>
        /// Gets or sets whether old build data should be pruned
        /// </summary>
        [DefaultValue(false)]
        public bool PruneOldData { get; set; }
  
        /// <summary>
        /// Gets or sets the amount in minutes between autosaves.
        /// </summary>
        [DefaultValue(5)]
        public int AutosaveInterval { get; set; } = 5;

        /// <summary>
        /// Gets or sets whether old files should be cleared
        /// </summary>
        [DefaultValue(true)]
        public bool ClearOldFiles { get; set; } = true;

        /// <summary>
        /// Gets or sets whether the MRU should be populated upon first opening the Gaea UI.
        /// </summary>
        [DefaultValue(true)]
        public bool PopulateMRUOnStart { get; set; } = true;

        /// <summary>
        /// Gets or sets whether the UI layout should be restored. The DefaultValue attribute only
        /// describes the default and never assigns it, so the initializer must be kept equal to it.
        /// If the two differ, a serializer that omits default values would drop a real setting.
        /// </summary>
        [DefaultValue(true)]
        public bool RememberLayout { get; set; } = true;
        
        /// <summary>
        /// Gets or sets the monitor by screen index to use when saving the UI layout
        /// </summary>
        [DefaultValue(-1)]
        public int Monitor { get; set; } = -1;
    }
}
