/*
 * Stacks a base map with up to seven overlay inputs, each optionally paired with a level input
 * that masks it. AddNewPort adds ports in Input/Level pairs, with PortCount tracking the total so
 * pair numbers follow from it, and UpdateUI shows one blend slider per pair. Build walks the pairs
 * in order, folding each overlay into the running result, then rescales that result to 0..1.
 */
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

/// <summary>
/// Combines multiple inputs into a single output.
/// </summary>
[Name("Layers")]
[Family("Routing")]
[Toolbox(NodeCategory.Routing)]
[Classification(Classification.Utility | Classification.Internal)]
[CanCreatePorts(15)]
public class Layers : Node
{
    /// <summary>
    /// Backing field for PortCount; it counts ports, not pairs, and starts at 3 from the
    /// constructor.
    /// </summary>
    private int _portCount;

    /// <summary>
    /// Initializes a new instance of the <see cref="Layers" /> class.
    /// </summary>
    public Layers()
    {
        Name = "Layers";
        CanMask = false;
        Ports.Add(new Port("Input1 (Base)", PortType.In));
        Ports.Add(new Port("Input2 (Overlay 1)", PortType.In));

        // Starting at 3 makes the first pair added by AddNewPort number 3 / 2 + 1 = 2.
        PortCount = 3;
        Blend2 = 1.0f;
        Blend3 = 1.0f;
        Blend4 = 1.0f;
        Blend5 = 1.0f;
        Blend6 = 1.0f;
        Blend7 = 1.0f;
        Blend8 = 1.0f;
    }

    /// <summary>
    /// Gets or sets the number of port to display.
    /// </summary>
    public int PortCount
    {
        get
        {
            return _portCount;
        }
        set
        {
            _portCount = value;
        }
    }

    /// <summary>
    /// Gets or sets the blend for port 2.
    /// </summary>
    [Parameter(1.0f, 0.0f, 1f)]
    [Name("Blend Layer 1")]
    public float Blend2
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the blend for port 3.
    /// </summary>
    [Parameter(1.0f, 0.0f, 1f)]
    [Name("Blend Layer 2")]
    public float Blend3
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the blend for port 4.
    /// </summary>
    [Parameter(1.0f, 0.0f, 1f)]
    [Name("Blend Layer 3")]
    public float Blend4
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the blend for port 5.
    /// </summary>
    [Parameter(1.0f, 0.0f, 1f)]
    [Name("Blend Layer 4")]
    public float Blend5
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the blend for port 6.
    /// </summary>
    [Parameter(1.0f, 0.0f, 1f)]
    [Name("Blend Layer 5")]
    public float Blend6
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the blend for port 7.
    /// </summary>
    [Parameter(1.0f, 0.0f, 1f)]
    [Name("Blend Layer 6")]
    public float Blend7
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the blend for port 8.
    /// </summary>
    [Parameter(1.0f, 0.0f, 1f)]
    [Name("Blend Layer 7")]
    public float Blend8
    {
        get;
        set;
    }

    /// <summary>
    /// Updates the UI.
    /// </summary>
    internal override void UpdateUI()
    {
        // Two inputs per pair plus the base: 5 inputs give 5 / 2 + 1 = 3, so Blend2 and Blend3 are
        // shown.
        var portCount = Ins.Length / 2 + 1;
        VisibilityTable["Blend8"] = portCount >= 8;
        VisibilityTable["Blend7"] = portCount >= 7;
        VisibilityTable["Blend6"] = portCount >= 6;
        VisibilityTable["Blend5"] = portCount >= 5;
        VisibilityTable["Blend4"] = portCount >= 4;
        VisibilityTable["Blend3"] = portCount >= 3;
        VisibilityTable["Blend2"] = portCount >= 2;
    }

    /// <summary>
    /// Adds the new port.
    /// </summary>
    /// <returns>
    /// The added port.
    /// </returns>
    internal override Port? AddNewPort()
    {
        // Each call adds two ports, so from 3 the count goes 5, 7 and on to 15, with pair 7 added
        // last; at 15 nothing is added and null is returned.
        if (PortCount < 15)
        {
            var iteration = PortCount / 2 + 1;
            var port = new Port(this, $"Input{iteration}")
            {
                Type = PortType.In
            };
            Ports.Add(port);
            PortCount++;
            var port2 = new Port(this, $"Level{iteration}")
            {
                Type = PortType.In
            };
            Ports.Add(port2);
            PortCount++;
            // Only the Input port is returned, and listeners are told once, after both ports
            // exist.
            RaisePortCountChanged();
            return port;
        }
        return null;
    }

    /// <summary>
    /// Builds this instance.
    /// </summary>
    internal override void Build()
    {
        var left = In.Get()?.Copy();
        if (left is null)
        {
            // Without a base map the node commits nothing.
            return;
        }
        // blends[i - 1] belongs to pair i, so pair 1 uses Blend2 and pair 7 uses Blend8.
        var blends = new float[7] { Blend2, Blend3, Blend4, Blend5, Blend6, Blend7, Blend8 };
        for (var i = 1; i < 8; i++)
        {
            var inLayerPort = this.GetInputFrom("Input" + i);
            var right = inLayerPort?.Get();
            if (right is not null)
            {
                var layerPort = this.GetInputFrom("Level" + i);
                var layer = layerPort?.Get();
                if (layer is not null)
                {
                    // The level map scaled by the pair's blend is the mask, so a blend of 0.5
                    // halves every mask value before the overlay is mixed in.
                    left = MapBlend.Mask(left, right, layer * blends[i - 1]);
                }
                else
                {
                    // With no level map the overlay is added outright, so the sum can leave the
                    // base's range until the normalize below.
                    left += right;
                }
            }
        }
        // Rescaling the whole stack to 0..1 brings sums from plain adds back into range.
        left = left.Normalize(0.0f, 1f);
        if (left.NumberOfChannels > 1)
        {
            RenderAsColor(true);
        }
        Commit(left);
    }
}
