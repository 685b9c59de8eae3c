/*
 * Merges a base map with one or more further inputs into a single map. Build can first lift or
 * low-slope every input. It then folds each extra input into a running result in port order, using
 * the chosen mechanism (merge, extend, mask or a blend mode) at the same Ratio, and finally clamps
 * or rescales the output. UpdateUI shows only the sliders the selected mechanism reads, and
 * AddNewPort grows the input list while PortCount tracks its size.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[ToolboxAttribute(NodeCategory.Util)]
[Name("Combine")]
[Family("Routing")]
[ShortCode("co")]
[Classification(Classification.Devastator)]
[Icon("x-combine")]
[Keywords("transpose insert embed")]
[CanCreatePorts(10)]
[New(NewNodeType.Instant)]
public class Combine : Node
{
    /// <summary>
    /// Per-pixel maximum of two maps, handed straight to Blends.Max.
    /// </summary>
    internal static Map Maximum(Map a, Map b) => Blends.Max(a, b);

    private BlendMechanism _mechanism;

    private BlendMode _blendMode;

    private bool _switchInputs;

    private bool _addInput;
    
    public int PortCount
    {
        get => _addTotal;
        set => _addTotal = value;
    }

    /// <summary>
    /// Starts at 3; AddNewPort numbers new ports from this count and stops adding once it reaches
    /// 11.
    /// </summary>
    private int _addTotal = 3;

    private float _ratio = 0.5f;

    private float _extend;

    /// <summary>
    /// Backs the Enhance parameter, which picks the Lift or LowSlope preprocessing that Build
    /// applies to the base and to every extra input.
    /// </summary>
    private ProcessInput _blend;

    private float _flatten;

    private ClampType _clamp = ClampType.Clamp;

    private float _threshold = 0.01f;

    private float _boundary = 0.3f;

    public Combine()
    {
        Name = "Merge";
        Ports.Add(new Port(this, "Base")
        {
            Type = PortType.Fragment
        });
        Ports.Add(new Port(this, "Blend")
        {
            Type = PortType.Fragment,
            Order = 95
        });
    }

    [IsPrime]
    [Parameter(Parameters.SelectionCombo)]
    public BlendMechanism Mechanism
    {
        get => _mechanism;
        set => _mechanism = value;
    }

    [Parameter(0.5, 0f, 1f)]
    public float Ratio
    {
        get => _ratio;
        set => _ratio = value;
    }

    [Parameter(Parameters.ImageCombo, BlendMode.Blend, 0f, 1f)]
    public BlendMode Mode
    {
        get => _blendMode;
        set => _blendMode = value;
    }

    [Parameter(Parameters.RadioBar, ClampType.Clamp, 0f, 1f)]
    [Name("Output")]
    public ClampType Clamp
    {
        get => _clamp;
        set => _clamp = value;
    }

    [Parameter(Parameters.ToggleButton, "reverse")]
    [Name("Swap Inputs")]
    public bool SwitchInputs
    {
        get => _switchInputs;
        set => _switchInputs = value;
    }

    [Parameter(Parameters.ToggleButton, "port-connect")]
    [Name("Add Input")]
    public bool AddInput
    {
        get => _addInput;
        set => _addInput = value;
    }

    [Parameter(Parameters.RadioBar, ProcessInput.None, 0f, 1f)]
    public ProcessInput Enhance
    {
        get => _blend;
        set => _blend = value;
    }

    [Parameter(0f, 0f, 1f)]
    public float Extend
    {
        get => _extend;
        set => _extend = value;
    }

    [Parameter(0f, 0f, 1f)]
    public float Flatten
    {
        get => _flatten;
        set => _flatten = value;
    }

    [Parameter(0.01, 0f, 1f)]
    public float Threshold
    {
        get => _threshold;
        set => _threshold = value;
    }

    [Parameter(0.3f, 0f, 1f)]
    public float Boundary
    {
        get => _boundary;
        set => _boundary = value;
    }

    internal override void UpdateUI()
    {
        // The flags pair the Extend slider with Extend and Threshold, Flatten and Boundary with
        // Mask, matching the parameters each mechanism consumes in Build.
        bool blending = Mechanism == BlendMechanism.Blend;
        bool extending = Mechanism == BlendMechanism.Extend;
        bool masking = Mechanism == BlendMechanism.Mask;
        base.VisibilityTable["Mode"] = blending;
        base.VisibilityTable["Extend"] = extending;
        base.VisibilityTable["Threshold"] = masking;
        base.VisibilityTable["Flatten"] = masking;
        base.VisibilityTable["Boundary"] = masking;
    }

    internal override Port AddNewPort()
    {
        // New ports are numbered from the current count. With the initial PortCount of 3 the first
        // added port is "In 4", and once PortCount reaches 11 null is returned, so at most eight
        // ports can be added.
        if (PortCount < 11)
        {
            Port port = new Port(this, "In " + (PortCount + 1))
            {
                Type = PortType.Fragment
            };
            Ports.Add(port);
            PortCount++;
            // Raised only after PortCount is incremented, so the new count is already stored when
            // this is called.
            RaisePortCountChanged();
            return port;
        }
        return null;
    }

    internal override void Build()
    {
        Map src;

        BlendMode blendMode = Mode;
        Secondary = blendMode.ToString();
        // With the second input wired but no base, the method returns before building or
        // committing anything.
        if (!base.In.IsConnected && base.Ins[1].IsConnected)
        {
            return;
        }

        switch (_blend)
        {
            case ProcessInput.Lifted:
                // Lifted and LowSlope work on a copy of the base image, while the default path
                // takes the image as returned.
                src = base.In.GetImage().Copy().Lift();
                break;
            case ProcessInput.LowSlope:
                src = base.In.GetImage().Copy().LowSlope();
                break;
            default:
                src = base.In.GetImage();
                break;
        }

        // A missing base image is reported as a validation failure instead of producing output.
        if (src == null)
        {
            throw new NodeValidationException();
        }

        // a is the running result that each extra input is folded into; src is kept and used again
        // at the end for CombineRemainingRegions.
        Map a = src.Copy();
        // Multi-channel input switches the node to colour rendering with the equalizer intent.
        if (src.NumberOfChannels > 1)
        {
            RenderAsColor(true);
            RenderIntentOverride = RenderIntent.Equalizer;
        }

        // Inputs are folded left to right from index 1, so with Base, Blend and In 3 the result is
        // op(op(Base, Blend), In 3), each step using the same Ratio. A port named "Map" is skipped
        // here because it is applied after clamping.
        for (int i = 1; i < base.Ins.Length; i++)
        {
            if (!(base.Ins[i].Name == "Map"))
            {
                // An unconnected extra port contributes Map.Empty(true) instead of being skipped,
                // so it still takes a step in the fold.
                Map src2 = ((!base.Ins[i].IsConnected) ? Map.Empty(true) : base.Ins[i].GetImage()?.Copy());
                switch (_blend)
                {
                    case ProcessInput.Lifted:
                        src2 = src2.Lift();
                        break;
                    case ProcessInput.LowSlope:
                        src2 = src2.LowSlope();
                        break;
                }

                // BlendMechanism.Blend, and any value not listed, falls to the default branch,
                // which blends with the selected Mode.
                switch (Mechanism)
                {
                    case BlendMechanism.Merge:
                        a = a.Merge(src2, Ratio);
                        break;
                    case BlendMechanism.Extend:
                        a = a.Extend(src2, Ratio, Extend);
                        break;
                    case BlendMechanism.Mask:
                        a = a.Mask(src2, Ratio, Threshold, Flatten, Boundary);
                        break;
                    default:
                        a = Mode.Blend(Ratio, a, src2);
                        break;
                }
            }
        }
        // Clamp normalises, Rescale runs Auto before normalising, and any other ClampType leaves
        // the result as blended.
        switch (Clamp)
        {
            case ClampType.Clamp:
                a = a.Normal();
                break;
            case ClampType.Rescale:
                a = a.Auto();
                a = a.Normal();
                break;
        }

        // If a port named "Map" exists and holds an image, the base image combines it with the
        // blended result through CombineRemainingRegions.
        Port port = this.FindPort("Map");
        Map o = port?.GetImage();
        if (o != null)
        {
            a = src.CombineRemainingRegions(a, o);
        }

        // The output renders as a mask only when both the base and the second input come from
        // nodes whose render intent is Mask.
        if (In.Connection.Target.RenderIntent == RenderIntent.Mask && base.Ins[1].IsConnected && base.Ins[1].Connection.Target.RenderIntent == RenderIntent.Mask)
        {
            RenderAsMask(true);
        }

        Commit(a, false, false);
    }
}
