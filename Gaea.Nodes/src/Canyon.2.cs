using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

/// <summary>
/// Gaea node that generates canyon formations.
/// </summary>
[Name("Canyon"), Family("Landscape"), Toolbox(NodeCategory.Landscape), ShortCode("ny"), Classification(Classification.World), RequiresBaking]
public class Canyon : Node
{
    #region Fields
    /// <summary>
    /// This name must match the text used when committing the second map in Build.
    /// </summary>
    private const string PORT_Depth = "Depth";
    #endregion

    /// <summary>
    /// Default constructor.
    /// </summary>
    public Canyon()
    {
        Name = "Canyon";
        Ports.Add(new Port("Map", PortType.Out) { RenderIntent = RenderIntent.Composite });
        Ports.Add(new Port(PORT_Depth, PortType.Out));
    }

    #region Parameters
    /// <summary>
    /// Crunch or slot structure. SlotCollapse, Crunched, Giant Slot, Eroded
    /// </summary>
    [Group("Structure", GroupType.Vertical, false), Parameter(Parameters.Choice, CanyonStyle.Eroded)]
    public CanyonStyle Style { get; set; } = CanyonStyle.Eroded;

    /// <summary>
    /// Scales the terrain. Can help remove over-exaggerated formation width, length, and depth.
    /// </summary>
    [Parameter(0.35f, 0, 1)]
    public float Scale { get; set; } = 0.35f;

    /// <summary>
    /// Direction of the canyon formation.
    /// </summary>
    [Parameter(0, 0, 360)]
    public int Direction { get; set; }

    /// <summary>
    /// Size of the slot where water will initially flow through the gorge. This provides for larger sections of land above high water to break up the gorge and also provide more possible points to traverse the gorge.
    /// </summary>
    [Parameter(0.2f, 0, 1)]
    public float Slot { get; set; } = 0.2f;

    /// <summary>
    /// The depth of the gorge as water naturally flows through it, exposing the variation in hardness of the material.
    /// </summary>
    [Parameter(0.4f, 0, 1)]
    public float Valley { get; set; } = 0.4f;

    /// <summary>
    /// The rate at which the gorge opens up and rises to the lower strata.
    /// </summary>
    [Parameter(0.6f, 0, 1)]
    public float Surrounding { get; set; } = 0.6f;

    /// <summary>
    /// The depth of the gorge, without erosion: The strength / hardness of the terrain as it is before erosion.
    /// </summary>
    [Parameter(0.5f, 0.0001f, 1)]
    public float Depth { get; set; } = 0.5f;

    /// <summary>
    /// The evenness of deformation throughout the structure. A value of 0.5 provides a fairly even structure.
    /// </summary>
    [Parameter(0.5f, 0, 1)]
    public float StructualWarp { get; set; } = 0.5f;

    /// <summary>
    /// Seed value.
    /// </summary>
    [Parameter(Parameters.Wanted)]
    public int Seed { get; set; } = Global.GetRandomSeed();

    /// <summary>
    /// The amount of shape deviation accross the terrain.
    /// </summary>
    [Group("Formation", GroupType.Vertical, false)]
    [Parameter(0.5f, 0, 1)]
    public float DetailWarp { get; set; } = 0.5f;

    /// <summary>
    /// Uses alternate hydraulics.
    /// </summary>
    [Parameter(false, 0, 1)]
    public bool AlternateStyle { get; set; }
    #endregion

    /// <summary>
    /// Run when node builds.
    /// </summary>
    internal override void Build()
    {
        #region Buildcode
        // The engine's flag has the opposite sense to AlternateStyle, so it is passed inverted;
        // the call returns the height map at index 0 and the depth map at index 1.
        var maps = Landscapes.Canyon(context.Resolution, Style, Scale, Direction, Slot, Valley, Surrounding, Depth, StructualWarp, DetailWarp, AlternateStyle == false, Seed);
        // An optional connected input multiplies the generated heights and acts as a mask; without
        // it the canyon is used unchanged.
        if (In.IsConnected)
            maps[0] *= In.GetInMap();

        // The depth map is committed under the port name held in PORT_Depth, so the two must match
        // whenever the port is renamed.
        Commit(maps[0], true, true);
        Commit("Depth", maps[1], null);

        #endregion
    }
}
