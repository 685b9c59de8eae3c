using Newtonsoft.Json;

namespace DalsaTec.Gaea.Engine.Fx
{
    /// <summary>
    /// A snapin is a feature that can by applied to a node to change the way it processes data
    /// This includes auto-leveling or applying terracing, etc.
    /// </summary>
    public class SnapIn
    {
        /// <summary>
        /// Name of the snapin
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The node to which the snap-in is attached
        /// </summary>
        [JsonIgnore]
        public Node? Parent { get; set; }

        /// <summary>
        /// All the nodes with which the snap-in is compatible
        /// </summary>
        [JsonIgnore]
        public string[] Compatible { get => _compatible; init => _compatible = value; }
        /// <summary>
        /// Set only through the init accessor, so the compatible list is fixed once the snap-in is
        /// built.
        /// </summary>
        private readonly string[] _compatible;

        /// <summary>
        /// True / false enabled state
        /// </summary>
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Actions to be performed by this snap-in by map
        /// </summary>
        internal virtual Map? Process(Map map) { return null; }

        /// <summary>
        /// Actions to be performed by this snap-in by reference
        /// </summary>
        internal virtual ref Map Process(ref Map map)
        {
            // The base ref overload hands back the same map unchanged, while the by-value overload
            // returns null; overrides pick which form does the work.
            return ref map;
        }

        public SnapIn()
        {
        }
    }
}
