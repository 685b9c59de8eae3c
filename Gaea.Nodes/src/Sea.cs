/*
 * Wraps the Waters.Sea routine as a graph node. The editor sets the arrangement, level and shore
 * parameters through properties. Build reads the main input and the second input port, passes
 * every parameter to Waters.Sea in one call, and commits the returned maps by index to named
 * outputs. UpdateUI hides the shore-shaping parameters whenever CoastalErosion is off.
 * GetCustomColorMap reads the Ocean entry of the cache, so its preview depends on a build having
 * run first.
 */
namespace DalsaTec.Gaea.Nodes;

using Core;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using System.Linq;
using System.Numerics;

[Classification(Classification.Fine)]
[Name("Sea")]
[Family("Water")]
[Toolbox(NodeCategory.Sculpt)]
[ShortCode("sea")]
[CustomColorization]
[Accumulator(AccummulationType.Positive)]
public class Sea : Node
{
    #region Variables

    /// <summary>
    /// Backing fields for the editor parameters below. The constructor sets the values an unedited
    /// node builds with, and Build passes all of them on every run.
    /// </summary>
    private SeaArrangement seaArrangement;
    private float level;
    private bool coastalErosion;
    private float shoreSize;
    private float shoreHeight;
    private float variation;
    private bool uniformVariations;
    private bool extraCliffDetails;
    private bool renderSurface;

    #endregion

    #region Properties

    /// <summary>
    /// Determines how the sea is arranged on the terrain.
    /// </summary>
    [Parameter(Parameters.SeaArrangement)]
    [Name("Sea")]
    public SeaArrangement SeaArrangement
    {
        get { return this.seaArrangement; }
        set { this.seaArrangement = value; }
    }

    /// <summary>
    /// The sea level height.
    /// </summary>
    [Parameter(0.1f, 0f, 1f)]
    public float Level
    {
        get { return level; }
        set { this.level = value; }
    }

    /// <summary>
    ///  Determines whether Gaea should emulate coastal erosion to define the slope and shape of the beach.
    /// </summary>
    [Parameter(true)]
    public bool CoastalErosion
    {
        get { return coastalErosion; }
        set { this.coastalErosion = value; }
    }

    /// <summary>
    /// Determines how big is the area where Gaea affects with the shore formation.
    /// </summary>
    [Parameter(0.2f, 0, 1f)]
    public float ShoreSize
    {
        get { return shoreSize; }
        set { this.shoreSize = value; }
    }

    /// <summary>
    /// Determines the maximum height of terrain transition in shore formation
    /// </summary>
    [Parameter(0.2f, 0, 1f)]
    public float ShoreHeight
    {
        get { return shoreHeight; }
        set { this.shoreHeight = value; }
    }

    /// <summary>
    /// Determines the maximum height of terrain transition between the ocean and the shore (a low variation will make the shore follow the coastline strictly).
    /// </summary>
    [Parameter(0f, 0f, 1f)]
    public float Variation
    {
        get { return variation; }
        set { this.variation = value; }
    }

    /// <summary>
    /// Determines how the seamless variations are propagated. When toggled on, the parameters are equally select. Otherwise, variations are randomly selected using a fractal noise.
    /// </summary>
    [Parameter(true)]
    public bool UniformVariations
    {
        get { return uniformVariations; }
        set { this.uniformVariations = value; }
    }

    /// <summary>
    /// Determines whether Gaea should emulate the roughness (artifacts) of cliff faces using noise.
    /// </summary>
    [Parameter(true)]
    public bool ExtraCliffDetails
    {
        get { return extraCliffDetails; }
        set { this.extraCliffDetails = value; }
    }
        
    /// <summary>
    /// Determines whether the coastal surface gets rendered into a colormap.
    /// </summary>
    [Parameter(true)]
    public bool RenderSurface
    {
        get { return renderSurface; }
        set { this.renderSurface = value; }
    }
    #endregion
    #region Constructor

    public Sea()
    {
        this.level = 0.15f;
        this.coastalErosion = true;
        this.shoreSize = 0.2f;
        this.shoreHeight = 0.2f;
        this.variation = 0;
        this.uniformVariations = true;
        this.extraCliffDetails = true;
        this.renderSurface = true;
        Name = "Sea";
        // Port order matters: Build reads the Level port as Ins[1], so it must stay the second
        // port, right after In.
        this.Ports.Add(new Port("In", PortType.In));
        this.Ports.Add(new Port("Level", PortType.In) { RenderIntent = RenderIntent.Preview });
        this.Ports.Add(new Port("Ocean", PortType.Out) { RenderIntent = RenderIntent.Preview });
        this.Ports.Add(new Port("Shore", PortType.Out) { RenderIntent = RenderIntent.Preview });
        this.Ports.Add(new Port("Variation", PortType.Out) { RenderIntent = RenderIntent.Preview });
        this.Ports.Add(new Port("Surface", PortType.Out) { RenderIntent = RenderIntent.Image });
    }
    #endregion

    #region Methods

    internal override void UpdateUI()
    {
        // The four shore parameters only feed coastal erosion, so they are shown only while
        // CoastalErosion is on. The keys are display names with spaces, not property names.
        this.VisibilityTable["Shore Size"] = CoastalErosion;
        this.VisibilityTable["Shore Height"] = CoastalErosion;
        this.VisibilityTable["Variation"] = CoastalErosion;
        this.VisibilityTable["Uniform Variations"] = CoastalErosion;
    }

    internal override Map GetCustomColorMap()
    {
        // Custom is a delegate that may be unset. When it yields a map, that map replaces the
        // generated rock layer below.
        var mask = this.Custom?.Invoke(In.GetMap());
        var heightmap = this.Cache["Ocean"].Data;
        // If every sample of the cached Ocean map lies below Gaea.SeaLevel, the preview returns
        // the Arctic colour map and skips all layering.
        if (heightmap.Data.All(x => x < 1f * Session.Terrain.SeaLevel))
        {
            return ColorMaps.Arctic();
        }

        // Working on a copy keeps the cached Ocean map out of the Multiply call. Doubling
        // brightens the land layer, e.g. a height of 0.4 becomes 0.8.
        var snow = heightmap.Copy();
        snow = snow.Multiply(2f);

        var rockLayers = mask ?? Cluter.Execute(this.Cache["Ocean"].Data, new Color(), new Color(76, 3, 77));
        var landLayers = Cluter.Execute(snow, new Color(229, 230, 230), new Color(230, 229, 230));
        // A WaveShine noise sized to the map's horizontal resolution is added over the land
        // colours. All its arguments are constants, so no node parameter changes it.
        landLayers += Noises.WaveShine(snow.Resolution.X, 0, 5, 0, 2, 0.03f, 0, 0, 0, 0.6f, 0.01f, 0.0295f, 1, 0.01f, 0.040f, 0.0295f);

        // Merge chooses per pixel between the rock and land layers with BlendType.Highest, using
        // the heightmap as the guide.
        return Merge.Execute(rockLayers, landLayers, heightmap, BlendType.Highest);
    }

    internal override void Build()
    {
        this.RenderAsMask(false);
        // The Level port's map goes in next to the main heightmap. All further arguments are
        // positional, so their order must match Waters.Sea.
        Map[] masks = Waters.Sea(In.GetMap(), Ins[1].GetMap(), this.SeaArrangement, this.Level,
            this.CoastalErosion, this.ShoreSize, this.ShoreHeight, this.Variation, 
            this.UniformVariations, this.ExtraCliffDetails, this.RenderSurface);
        // The result array is read by fixed index: 0 goes to the primary output, 1 to Shore, 3 to
        // Variation, 2 to Depth and 5 to Surface.
        this.Commit(masks[0], false, false);
        this.Commit("Shore", masks[1]);
        this.Commit("Variation", masks[3]);
        this.Commit("Depth", masks[2]);
        this.Commit("Surface", masks[5]);
    }
    #endregion
}
