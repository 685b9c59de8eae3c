/*
 * Blends a terrain toward a reference terrain through the SpectralEmbedding kernel, guided by a
 * selector map and three transition settings. The node is hidden from the toolbox.
 */
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.SyclFunctions;

namespace DalsaTec.Gaea.Nodes;

[New(NewNodeType.None)]
[Name("SpectralEmbedder")]
[Family("Routing")]
[Toolbox(NodeCategory.Routing)]
[Keywords("")] [ShortCode("")]
[Classification(Classification.None)]
[Icon("")]
[Hidden]
public class SpectralEmbedder : Node
{
    public int PortCount
    {
        get => portCount;
        set => portCount = value;
    }
    
    private int portCount = 3;
    private float targetThreshold;
    private float transitionWidth = 0.1f;
    private float transitionShape;

    public SpectralEmbedder()
    {
        Name = "SpectralEmbedder";
        Ports.Add(new Port(this, "Terrain") { Type = PortType.Image });
        Ports.Add(new Port(this, "Selector") { Type = PortType.Image });
    }

    [Parameter(0.1, 0, 1)]
    [Curve(4)]
    public float TransitionWidth
    {
        get => transitionWidth;
        set => transitionWidth = value;
    }

    [Parameter(0, 0, 1)]
    public float TargetThreshold
    {
        get => targetThreshold;
        set => targetThreshold = value;
    }
    
    [Parameter(0, 0, 1)]
    public float TransitionShape
    {
        get => transitionShape;
        set => transitionShape = value;
    }

    internal override void Build()
    {
        // Returns without committing unless both the main input and the second input are
        // connected, so the output keeps its earlier data.
        if (!In.IsConnected || !Ins[1].IsConnected) return;

        Map input = In.Map;
        Map refterrain = Ins[1].Map;
        Map selector = Ins[2].Map;

        // Connected ports that still hold no map are reported as a validation failure rather than
        // passed to the kernel.
        if (input == null || refterrain == null)
            throw new NodeValidationException();
        
        SpectralEmbedding.Parameters parameters = new()
        {
            transitionWidth = TransitionWidth,
            transitionShape = TransitionShape,
            targetThreshold = TargetThreshold
        };
        
        Map outMap = default;
        (Map, Map, Map) inputs = (input, refterrain, selector);
        // The inputs go in order: terrain, reference, selector. Embed writes outMap by reference.
        SpectralEmbedding.Embed(parameters, ref inputs, ref outMap);
        
        Commit(outMap, false, false);
    }
}
