using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Engine.Fx
{
    /// <summary>
    /// Represents a group of nodes and their visual properties within the Gaea engine.
    /// </summary>
    [Serializable]
    public class Group : IPropable
    {
        /// <summary>
        /// Gets or sets the unique identifier for this group.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the display name of the group.
        /// </summary>
        [Parameter(Parameters.TextBox)]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the description of the group.
        /// </summary>
        [Parameter(Parameters.TextBox)]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the display color of the group.
        /// </summary>
        public int Color { get; set; } = Random.Shared.Next(0, NumericConstants.GetInt(76));

        /// <summary>
        /// Gets or sets the icon used to represent the group.
        /// </summary>
        public GroupIcon GroupIcon { get; set; } = (GroupIcon)new XorShift64Star(Environment.TickCount).NextInt(0, NumericConstants.GetInt(85));

        /// <summary>
        /// Gets or sets the list of child node IDs that belong to this group.
        /// </summary>
        public List<int> Children { get; set; } = [];

        /// <summary>
        /// Gets or sets a value indicating whether the group is locked (non-editable).
        /// </summary>
        [Parameter(false, 0f, 1f)]
        public bool IsLocked { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the group is collapsed (minimized).
        /// </summary>
        [Parameter(false, 0f, 1f)]
        public bool IsCollapsed { get; set; }

        /// <summary>
        /// Gets or sets the position of the group in the graph canvas.
        /// </summary>
        public Float2 Position { get; set; }

        /// <summary>
        /// Gets or sets the size of the group in the graph canvas.
        /// </summary>
        public Float2 Size { get; set; }

        /// <summary>
        /// Gets or sets the graph index associated with this group.
        /// </summary>
        public int GraphIndex { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the group is a stack container.
        /// </summary>
        public bool IsStack { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the stack is in compact display mode.
        /// </summary>
        public bool IsStackCompact { get; set; }

        /// <summary>
        /// Gets or sets the mask modification data for stack container info (applies to _FinalMask results)
        /// </summary>
        [Parameter(Parameters.Custom)]
        [CustomEditor("DalsaTec.Gaea.Controls.StackLayers")]
        [JsonIgnore]
        public string MaskModification { get; set; }
    }
}
