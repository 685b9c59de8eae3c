/*
 * Builds cellular relief with Cellular3D.Render and adds it on top of the primary input
 * heightfield. The second input is normalized and turned into two shaping fields, each optionally
 * inverted, that steer the render. The result is reshaped, weighted by the second input and scaled
 * by Thickness. Besides the summed heightfield, Build commits a Combined Control map and the
 * scaled relief under Sets.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Enums;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Ports;
using DalsaTec.Gaea.Engine.SyclFunctions;
using DalsaTec.Gaea.Nodes.Core;

#nullable disable

namespace DalsaTec.Gaea.Nodes;

[Family("Snow")]
[Name("IceFloe")]
[Toolbox(NodeCategory.Modifiers)]
[Classification(Classification.Erosion)]
[ShortCode("if")]
public class IceFloe : Node
{
    private float shaper1;
    private float shaper2;
    private bool reverse;
    private bool reverse2;
    private float size = 0.3f;
    private float density = 0.5f;
    private float layers = 0.5f;
    private float thickness = 0.5f;
    private int seed = Global.GetRandomSeed();

    public IceFloe()
    {
        this.Name = string.Intern("IceFloe");
        this.Ports.Add(new Port(string.Intern("Sets"), PortType.ScatterOutput));
        this.Ports.Add(new Port(string.Intern("Mask"), PortType.MaskOutput));
        this.Ports.Add(new Port(string.Intern("Control"), PortType.Mountains));
        this.Ports.Add(new Port(string.Intern("Control2"), PortType.Mountains));
    }


    [Parameter(0.3f, 0.0f, 1f)]
    public float Size
    {
        get => this.size;
        set => this.size = value;
    }

    [Parameter(0.5f, 0.0f, 1f)]
    public float Density
    {
        get => this.density;
        set => this.density = value;
    }

    [Parameter(0.5f, 0.0f, 1f)]
    public float Layers
    {
        get => this.layers;
        set => this.layers = value;
    }

    [Parameter(0.5f, 0.0f, 1f)]
    public float Thickness
    {
        get => this.thickness;
        set => this.thickness = value;
    }

    [Parameter(0.0f, -1f, 1f)]
    public float Shaper1
    {
        get => this.shaper1;
        set => this.shaper1 = value;
    }

    [Parameter(0.0f, -1f, 1f)]
    public float Shaper2
    {
        get => this.shaper2;
        set => this.shaper2 = value;
    }

    [Parameter(false, 0.0f, 1f)]
    public bool Reverse
    {
        get => this.reverse;
        set => this.reverse = value;
    }

    [Parameter(false, 0.0f, 1f)]
    public bool Reverse2
    {
        get => this.reverse2;
        set => this.reverse2 = value;
    }

    [Parameter(Parameters.Seed)]
    public int Seed
    {
        get => this.seed;
        set => this.seed = value;
    }

    internal override void Build()
    {
        this.RenderAsMask(false);
        Map map1 = this.In.As<MountainMap>().Map.Copy();
        Map map2 = this.Ins[1].As<MountainMap>()?.Map.Copy();
        Map map3 = this.Ins[3].As<MountainMap>()?.Map.Copy();
        // The primary and second inputs are required; the fourth may stay null and is handled
        // further down.
        if (map1 == null)
            throw ExHelper.RequiredNotConnected("Control");
        if (map2 == null)
            throw ExHelper.RequiredNotConnected("Control2");
        Map map4 =  map2.Copy().Normalized();
        // map4 and map5 start as the same normalized copy of the second input. With both flags
        // false, map5 is inverted and map4 is not, so the two fields run opposite ways.
        Map map5 = map4.Copy();
        if (!this.Reverse)
            map5 = map5.InvertedValue01();
        if (this.Reverse2)
            map4 = map4.InvertedValue01();
        Cellular3D.Parameters parameters = new Cellular3D.Parameters();
        parameters.Resolution = this.context.Resolution;
        // Size works inversely: if NonZero leaves the default 0.3 as is, 5 / 0.3 gives about 16.7,
        // and halving Size doubles it.
        parameters.Size = 5f / this.Size.NonZero();
        parameters.Density = this.Density;
        parameters.Shaper1 = 5f;
        parameters.Shaper2 = 5f;
        // Layers 0.5 gives a distortion of 0.4, and its 0..1 range caps this at 0.8.
        parameters.Distortion = 0.8f * this.Layers;
        parameters.YStretch = 5f;
        parameters.XWarp = 5f;
        parameters.YWarp = 5f;
        parameters.Seed = (uint)Seed;
        parameters.InputWidth = Global.Terrain.Width;
        parameters.InputHeight = Global.Terrain.Height;
        parameters.IterationOffset = 1;
        
        (Map, Map) result = default;
        Map h0;
        (Map, Map) shaped = (map5.Shaped(Shaper1), map4.Shaped(Shaper2));
        Cellular3D.Render(parameters, ref shaped, ref result);
        h0 = result.Item1;

        h0 = Profiles.Recurve(h0, 0.5f, 2, true, false, 0.1f);
        // Weights the relief by the raw second input at 75%, so it vanishes wherever that input is
        // zero.
        h0 *= map2.Multiplied(0.75f);
        // Combined Control takes h0 before the Thickness scaling below. Without a fourth input, a
        // two-channel map cleared to zeros is committed instead.
        if (map3 != null)
            this.Commit("Combined Control", map3.Add(h0.Normalized()));
        else
        {
            Map map6 = new Map(this.context.Resolution, 2);
            map6.Clear(new float[2]);
            this.Commit("Combined Control", map6);
        }

        // Thickness 0.5 scales the relief by 0.1, and both the summed output and Sets receive this
        // scaled h0.
        h0 *= Thickness * 0.2f;
        this.Commit(map1 + h0, true, true);
        this.Commit("Sets", h0);
    }
}
