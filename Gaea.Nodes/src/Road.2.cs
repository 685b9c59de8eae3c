/*
 * Draws a road along user-placed control points onto a heightfield: Build gathers the node's
 * settings, its input maps and the points, and hands them to the Road kernel in SyclFunctions.
 * When nothing is connected, a cleared single-channel map is used as the base. A preset road image
 * is loaded once and cached by LoadRoadTexture, then resized to the build resolution. A texture
 * connected to the road texture port replaces the preset image. The kernel's main map, road mask
 * and output texture are each committed to their own port.
 */
using System.Collections.Generic;
using ImageMagick;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Engine.SyclFunctions;
using DalsaTec.Gaea.Engine.Utilities;
using System.Numerics;

namespace DalsaTec.Gaea.Nodes;

[New(NewNodeType.GaeaIdx)]
[Family("Draw")]
[Name("Road")]
[Keywords("color")]
[ShortCode("rd")]
[Toolbox(NodeCategory.Draw)]
[Classification(Classification.None)]
[Icon("x-Road")]
[RequiresBaking]
[CustomColorization]
public class Road : Node
{
    /// <summary>
    /// Port names: Build reads inputs with GetMap and commits outputs by these strings, so renaming
    /// one changes which port is read or written.
    /// </summary>
    private const string OUT_Texture = "OutTex";
    private const string OUT_Roadmask = "Road";
    private const string IN_Texture = "InTex";
    private const string IN_RoadTexture = "RoadTex";
    private const string IN_Displacement = "Displacement";

    private float roadWidth = 10;
    private float transitionWidth = 30;
    private float transitionShape = 0.25f;
    private int longitudinalSmoothness = 16;
    private bool drawRoad;
    private float displacement = 0.001f;
    private RoadPreset texturePreset;
    private float textureFalloff;
    private float roadInfluence = 1;
    private float textureScaleU = 1;
    private float textureScaleV = 1;
    
    /// <summary>
    /// Cached preset image and the file it came from. LoadRoadTexture compares against lastTexture
    /// to skip reloading, and Build replaces roadTex with a copy resized to the build resolution.
    /// </summary>
    private Map roadTex;
    private string lastTexture;
    
    /// <summary>
    /// Road control points, passed to the kernel as an array; with fewer than three, Build passes
    /// the input through unchanged.
    /// </summary>
    private List<Vector2> roadNodes = [];

    /// <summary>
    /// Build reads the texture, road texture and displacement inputs by port name, not by their
    /// place in Ins.
    /// </summary>
    public Road()
    {
        Name = "Road";
        Ports.Add(new Port(IN_Texture, PortType.Image) { RenderIntent = RenderIntent.Preview });
        Ports.Add(new Port(IN_RoadTexture, PortType.Image) { RenderIntent = RenderIntent.Preview });
        Ports.Add(new Port(IN_Displacement, PortType.Image) { RenderIntent = RenderIntent.Preview });
        Ports.Add(new Port(OUT_Texture, PortType.Out) { RenderIntent = RenderIntent.Preview });
        Ports.Add(new Port(OUT_Roadmask, PortType.Out) { RenderIntent = RenderIntent.Final });
    }
    
    [Group("Road")]
    [Parameter(10, 1, 1000)]
    [Curve(7)]
    public float RoadWidth
    {
        get => roadWidth;
        set => roadWidth = value;
    }
    
    [Parameter(30, 1, 1000)]
    [Curve(7)]
    public float TransitionWidth
    {
        get => transitionWidth;
        set => transitionWidth = value;
    }

    [Parameter(0.25f, 0, 1)]
    public float TransitionShape
    {
        get => transitionShape;
        set => transitionShape = value;
    }

    [Parameter(15, 0, 40)]
    public int LongitudinalSmoothness
    {
        get => longitudinalSmoothness;
        set => longitudinalSmoothness = value;
    }
    
    [Parameter(0.001f, -1, 1)]
    public float Displacement
    {
        get => displacement;
        set => displacement = value;
    }
    
    [Parameter(1f, 0, 1)]
    public float RoadInfluence
    {
        get => roadInfluence;
        set => roadInfluence = value;
    }
    
    [Group("Texture")]
    [Parameter(Parameters.Dropdown)]
    public RoadPreset TexturePreset
    {
        get => texturePreset;
        set => texturePreset = value;
    }

    [Parameter(0, 0, 1)]
    public float TextureFalloff
    {
        get => textureFalloff;
        set => textureFalloff = value;
    }
    
    [Parameter(1, 0.1f, 5)]
    public float TextureScaleU
    {
        get => textureScaleU;
        set => textureScaleU = value;
    }
    
    [Parameter(1, 0.1f, 5)]
    public float TextureScaleV
    {
        get => textureScaleV;
        set => textureScaleV = value;
    }

    /// <summary>
    /// Hosts the vector editor in the UI. JsonIgnore keeps this flag out of saved JSON, while the
    /// points it edits are kept in RoadNodes.
    /// </summary>
    [Parameter(Parameters.HtmlElement, "vector-editor")]
    [Name("Road Editor")]
    [JsonIgnore]
    public bool DrawRoad
    {
        get => drawRoad;
        set => drawRoad = value;
    }

    [Hidden]
    [Parameter]
    public List<Vector2> RoadNodes
    {
        get => roadNodes;
        set => roadNodes = value;
    }
    
    internal override void UpdateUI()
    {
    }
    
    void LoadRoadTexture(Resolution res)
    {
        // Maps the preset to an image under the resources RoadTextures folder; None or an unlisted
        // value gives null.
        string file = TexturePreset switch
        {
            RoadPreset.None => null,
            RoadPreset.Highway => "Highway.png",
            RoadPreset.Road => "Road.png",
            RoadPreset.Markers1 => "AsphaltMarkings_4096.png",
            RoadPreset.Markers2 => "AsphaltMarkings_Sketchy.png",
            _ => null
        };

        // Reuses the cache when the file is unchanged. A null roadTex forces a reload even for the
        // same file, which Build relies on before resizing.
        if (file == lastTexture && roadTex != null) return;
        
        lastTexture = file;
        
        // With roadTex null, the kernel gets no road texture unless one is connected to the road
        // texture port.
        if(file == null || TexturePreset == RoadPreset.None){ roadTex = null; return; }
        
        using MagickImage mi = new(Paths.Resources + "/RoadTextures/" + file);
        roadTex = mi.ToMap(false);
    }
    
    internal override void Build()
    {
        // early exit
        if (RoadNodes == null || RoadNodes.Count < 3)
        {
            // Commits a copy of the input, or null when none is connected.
            Commit(In?.Map?.Copy(), true, true);
            return;
        }

        Map inMap = In?.Map;
        
        // create map if we didn't get one
        if(inMap == null)
        {
            inMap = new Map(context.Resolution, 1);
            inMap.Clear();
        }

        // attempt to load preset
        LoadRoadTexture(context.Resolution);
        
        // resize road tex
        if (roadTex != null && roadTex.Resolution != context.Resolution)
        {
            // Dropping the cache makes LoadRoadTexture read the file again at its own size before
            // Resize scales it. The cached copy then matches the resolution, so later builds at
            // that resolution skip this block.
            roadTex = null;
            LoadRoadTexture(context.Resolution);
            roadTex = Transformer.Resize(roadTex, context.Resolution);
        }
        
        // Read from the InTex port; it is passed to the kernel as the second input, after the base
        // map.
        Map roadTexInput = GetMap(IN_Texture);
        Map displaceMap = GetMap(IN_Displacement);
        // A connected road texture input takes priority over the preset image.
        Map texture = GetMap(IN_RoadTexture) ?? roadTex;

        var parameters = new DalsaTec.Gaea.Engine.SyclFunctions.Road.Parameters
        {
            roadWidth = RoadWidth,
            transitionWidth = TransitionWidth,
            transitionShape = TransitionShape,
            longitudinalSmoothness = LongitudinalSmoothness,
            roadInfluence = RoadInfluence,
            displacement = Displacement,
            textureFalloff = TextureFalloff,
            textureScaleU = TextureScaleU,
            textureScaleV = TextureScaleV
        };
        
        (Map, Map, Map) outM = default;
        (Map, Map, Map, Map) inputs = (inMap, roadTexInput, texture, displaceMap);
        
        // Inputs go in order: base map, InTex map, road texture, displacement. The kernel fills
        // outM by reference.
        DalsaTec.Gaea.Engine.SyclFunctions.Road.Render(parameters, ref inputs, RoadNodes.ToArray(), ref outM);
        
        Commit(outM.Item1, true, true);
        
        // The road mask is committed, at Preview intent, only when the kernel produced one.
        if(outM.Item2 != null) Commit(OUT_Roadmask, outM.Item2, RenderIntent.Preview);
        
        Commit(OUT_Texture, outM.Item3);
    }
}
