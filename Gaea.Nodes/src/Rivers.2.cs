/*
 * Defines a Rivers node with its river shape parameters, one input, four color-map outputs, a
 * preview coloring and a UI visibility rule. GetCustomColorMap builds the preview from the
 * WaterMap stored in MapStore under this node's Id, and blends it with a custom colorization mask
 * over the stored height map when such a mask is available. UpdateUI ties the visibility of the
 * Information note to ExportHeadwaters.
 */
using System.ComponentModel;
using System.Numerics;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Toolbox(NodeCategory.Fluvial)]
[Family("Water")]
[Name("Rivers")]
[Classification(Classification.Render)]
[CustomColorization]
[Accumulator(AccummulationType.Host)]
[ShortCode("rv")]
public class Rivers : Node
{
    internal PoolArray<Vector3> pointCloud;
    float water;
    float width;
    float depth;
    float downcutting;
    RiverValleyWidths riverValleyWidth;
    int headwaters;
    bool renderSurface;
    int seed;
    bool exportHeadwaters;

    public Rivers()
    {
        this.Water = 0.5f;
        this.Width = 0.2f;
        this.Depth = 0.2f;
        this.Downcutting = 0.2f;
        this.RiverValleyWidth = RiverValleyWidths.extreme;
        this.Headwaters = 200;
        this.RenderSurface = true;
        // Each new node draws its own seed; Seed is hidden in the UI but, unlike Information, is
        // not marked JsonIgnore.
        this.Seed = Global.GetRandomSeed();
        this.Name = "Rivers";
        this.Ports.Add(new Port("In", PortType.In));
        this.Ports.Add(new Port("Rivers", PortType.Out){ RenderIntent = RenderIntent.ColorMap});
        this.Ports.Add(new Port("Headwaters", PortType.Out){ RenderIntent = RenderIntent.ColorMap});
        this.Ports.Add(new Port("Downhill", PortType.Out){ RenderIntent = RenderIntent.ColorMap});
        this.Ports.Add(new Port("Temperature", PortType.Out){ RenderIntent = RenderIntent.ColorMap});
    }

    [Parameter(0.5f, 0, 1)]
    public float Water { get => this.water; set => this.water = value; }

    [Parameter(0.2f, 0, 1)]
    public float Width { get => this.width; set => this.width = value; }

    [Parameter(0.2f, 0, 1)]
    public float Depth { get => this.depth; set => this.depth = value; }

    [Parameter(0.1f, 0, 1)]
    public float Downcutting { get => this.downcutting; set => this.downcutting = value; }

    [Parameter(Parameters.Dropdown, RiverValleyWidths.zero, 0, 1)]
    public RiverValleyWidths RiverValleyWidth { get => this.riverValleyWidth; set => this.riverValleyWidth = value; }

    /// <summary>
    /// The number of headwaters is limited to the range 1 to 4000, starting at 200.
    /// </summary>
    [Parameter(200, 1, 4000)]
    public int Headwaters { get => this.headwaters; set => this.headwaters = value; }

    [Parameter(true, 0, 1)]
    public bool RenderSurface { get => this.renderSurface; set => this.renderSurface = value; }

    [Parameter(Parameters.Hidden)]
    public int Seed { get => this.seed; set => this.seed = value; }

    [Parameter(false, 0, 1)]

    public bool ExportHeadwaters { get => this.exportHeadwaters; set => this.exportHeadwaters = value; }

    /// <summary>
    /// Its value is not read in this file; the property carries the description text into the
    /// parameter UI, and JsonIgnore keeps it out of saved JSON.
    /// </summary>
    [Parameter]
    [JsonIgnore]
    [Description("Connect a Point Cloud node to this node's Output to save headwater positions as a point cloud.")]
    public byte Information { get; set; }

    internal override Map GetCustomColorMap()
    {
        var mask = StyleShared.CustomColorizationProvider?.Invoke(this.In.TempMap());
        // The water map is healed and then colored through a three-entry Cluter table whose last
        // entry is left default.
        var waterMap = MapStore.TryGetMap(this.Id, GlobalKeys.WaterMap).Data.Copy();
        waterMap = waterMap.Heal();
        waterMap = Cluter.Apply(waterMap, new Color[] { new Color(0f), new Color(0.917647064f, 0.9490196f, 0.882352948f), default });
        // Without a mask the colored water map alone is returned; with one, the mask and water
        // colors are combined using the stored height map.
        if (mask is not null)
        {
            waterMap = ColorBlend.Combine(mask, waterMap, MapStore.TryGetMap(this.Id, GlobalKeys.HeightMap).Data);
        }
        return waterMap;
    }

    /// <summary>
    /// The Information note is shown only while ExportHeadwaters is true, so it appears just when
    /// headwater export is turned on.
    /// </summary>
    internal override void UpdateUI()
    {
        // Keyed by the property name as a string, so renaming Information means changing this
        // key too.
        this.VisibilityTable["Information"] = this.ExportHeadwaters;
    }
}
