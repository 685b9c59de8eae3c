using Newtonsoft.Json;
using DalsaTec.UI.Graph;

namespace DalsaTec.Gaea.Engine.Fx;

[Serializable]
public class Group : IPropable
{
    // ---------------------------------------------------------------------
    #region Gaea Properties
    public int Id { get; set; }

    [Parameter(Parameters.TextBox)]
    public string Name { get; set; }

    [Parameter(Parameters.TextBox)]
    public string Description { get; set; }

    /// <summary>
    /// Each new group gets a random colour index from 0 to 74; deserialization overwrites it.
    /// </summary>
    public int Color { get; set; } = Random.Shared.Next(0, 75);

    /// <summary>
    /// Seeded from the tick count, so groups created within the same tick get the same icon. The
    /// value is cast to GroupIcon from the range of defined GroupIcon values.
    /// </summary>
    public GroupIcon GroupIcon { get; set; } = (GroupIcon)new XorShift64Star(Environment.TickCount).NextInt(0, Enum.GetValues<GroupIcon>().Length);

    /// <summary>
    /// Holds the ids of the child elements, not references to them.
    /// </summary>
    public List<int> Children { get; set; } = new List<int>();

    [Parameter(false, 0, 1)]
    public bool IsLocked { get; set; }

    [Parameter(false, 0, 1)]
    public bool IsCollapsed { get; set; }

    public Float2 Position { get; set; }

    public Float2 Size { get; set; }

    /// <summary>
    /// Store's this group's positioning in the graph.
    /// </summary>
    public int GraphIndex { get; set; }

    /// <summary>
    /// Informs the render engine that this group is a vertical stack.
    /// </summary>
    public bool IsStack { get; set; } = false;

    /// <summary>
    /// Toggle for compacting spacing in between layers in the stack.
    /// </summary>
    public bool IsStackCompact { get; set; } = false;

    /// <summary>
    /// Manages the stack item names.
    /// </summary>
    [Parameter(Parameters.Custom)]
    [CustomEditor("DalsaTec.Gaea.Controls.StackLayers")]
    [JsonIgnore]
    public string MaskModification { get; set; }

    #endregion
}
