/*
 * Offers preset erosion controls as Low, Med, High or Ultra choices in three groups, picked by
 * Type: Erosion2, Weather and Stylize. UpdateUI shows only the group matching Type. It also shows
 * auto-erode when Stylize uses a Cumulative or Power Style, and bias-angle for both Stylize and
 * Erosion2. GetRecipeStandard turns the Erosion2 choices into seven numbers through fixed lookup
 * tables. The node adds In, Out and Flow ports, each previewed as a heightmap.
 */
using System;
using System.Collections.Generic;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Fx;
using Serilog;

namespace DalsaTec.Gaea.Nodes;

[New(NewNodeType.Modifier)]
[Family("Erosion")]
[Name(nameof(Wizard))]
[ShortCode("wiz")]
[Classification(Classification.Fast)]
[Toolbox(NodeCategory.Modifiers | NodeCategory.Terrain)]
public class Wizard : Node
{
    /// <summary>
    /// Each field default matches the default in its property's Parameter attribute; for example,
    /// strength is Low and Strength declares Generic4.Low.
    /// </summary>
    private WizardType type = WizardType.Erosion2;

    private Generic4 strength = Generic4.Low;

    private Generic4 density = Generic4.Med;

    private Generic4 material = Generic4.High;

    private Generic4 channelDepth = Generic4.Med;

    private Generic4 channelWidth = Generic4.Low;

    private Generic4 deposits = Generic4.Med;

    private Generic4 removal = Generic4.High;

    private Generic4 bulk = Generic4.High;

    private Generic4 power = Generic4.Low;

    private Generic4 depth = Generic4.Med;

    private Generic4 scale = Generic4.High;

    /// <summary>
    /// The Weather group's deposits setting; the Name attribute on Deposits2 labels it Deposits,
    /// but it is a separate field from the Erosion2 deposits.
    /// </summary>
    private Generic4 deposits2 = Generic4.Med;

    private Generic4 flow = Generic4.Low;

    private Generic4 shape = Generic4.Med;

    private Generic4 detail = Generic4.High;

    private QuickErosion style;

    private float influence = 0.5f;

    /// <summary>
    /// Degrees, with a declared range of 0 to 360 on Direction.
    /// </summary>
    private int direction;

    private GradientDirection biasAngle;

    /// <summary>
    /// Each new instance draws its own seed until Seed is set.
    /// </summary>
    private int seed = Global.GetRandomSeed();

    /// <summary>
    /// Adds three ports in order, In, Out and Flow, each typed Single with a heightmap preview.
    /// </summary>
    public Wizard()
    {
        base.Name = LanguageStrings.Wizard;
        base.Ports.Add(new Port(LanguageStrings.InPortName, PortType.Single)
        {
            RenderIntent = RenderIntent.HeightmapPreview
        });
        base.Ports.Add(new Port(LanguageStrings.OutPortName, PortType.Single)
        {
            RenderIntent = RenderIntent.HeightmapPreview
        });
        base.Ports.Add(new Port(LanguageStrings.FlowPortName, PortType.Single)
        {
            RenderIntent = RenderIntent.HeightmapPreview
        });
    }

    [Group("Erosion", GroupType.Nested)]
    [IsPrime]
    [Parameter(Parameters.List, WizardType.Erosion2, 0f, 1f)]
    public WizardType Type
    {
        get
        {
            return type;
        }
        set
        {
            type = value;
        }
    }

    [Separator]
    [Parameter(Parameters.List, Generic4.Low, 0f, 1f)]
    public Generic4 Strength
    {
        get
        {
            return strength;
        }
        set
        {
            strength = value;
        }
    }

    [Parameter(Parameters.List, Generic4.Med, 0f, 1f)]
    public Generic4 Density
    {
        get
        {
            return density;
        }
        set
        {
            density = value;
        }
    }

    [Parameter(Parameters.List, Generic4.High, 0f, 1f)]
    public Generic4 Material
    {
        get
        {
            return material;
        }
        set
        {
            material = value;
        }
    }

    [Parameter(Parameters.List, Generic4.Med, 0f, 1f)]
    public Generic4 ChannelDepth
    {
        get
        {
            return channelDepth;
        }
        set
        {
            channelDepth = value;
        }
    }

    [Parameter(Parameters.List, Generic4.Low, 0f, 1f)]
    public Generic4 ChannelWidth
    {
        get
        {
            return channelWidth;
        }
        set
        {
            channelWidth = value;
        }
    }

    [Parameter(Parameters.List, Generic4.Med, 0f, 1f)]
    public Generic4 Deposits
    {
        get
        {
            return deposits;
        }
        set
        {
            deposits = value;
        }
    }

    [Parameter(Parameters.List, Generic4.High, 0f, 1f)]
    public Generic4 Removal
    {
        get
        {
            return removal;
        }
        set
        {
            removal = value;
        }
    }

    [Parameter(Parameters.List, Generic4.High, 0f, 1f)]
    public Generic4 Bulk
    {
        get
        {
            return bulk;
        }
        set
        {
            bulk = value;
        }
    }

    [Separator]
    [Parameter(Parameters.List, Generic4.Low, 0f, 1f)]
    public Generic4 Power
    {
        get
        {
            return power;
        }
        set
        {
            power = value;
        }
    }

    [Parameter(Parameters.List, Generic4.Med, 0f, 1f)]
    public Generic4 Depth
    {
        get
        {
            return depth;
        }
        set
        {
            depth = value;
        }
    }

    [Parameter(Parameters.List, Generic4.High, 0f, 1f)]
    public Generic4 Scale
    {
        get
        {
            return scale;
        }
        set
        {
            scale = value;
        }
    }

    [Name("Deposits")]
    [Parameter(Parameters.List, Generic4.Med, 0f, 1f)]
    public Generic4 Deposits2
    {
        get
        {
            return deposits2;
        }
        set
        {
            deposits2 = value;
        }
    }

    [Parameter(Parameters.List, Generic4.Low, 0f, 1f)]
    public Generic4 Flow
    {
        get
        {
            return flow;
        }
        set
        {
            flow = value;
        }
    }

    [Parameter(Parameters.List, Generic4.Med, 0f, 1f)]
    public Generic4 Shape
    {
        get
        {
            return shape;
        }
        set
        {
            shape = value;
        }
    }

    [Parameter(Parameters.List, Generic4.High, 0f, 1f)]
    public Generic4 Detail
    {
        get
        {
            return detail;
        }
        set
        {
            detail = value;
        }
    }

    /// <summary>
    /// Within this class, Style is read only by UpdateUI, to decide whether auto-erode is shown.
    /// </summary>
    [Separator]
    [Parameter(Parameters.Verify)]
    public QuickErosion Style
    {
        get
        {
            return style;
        }
        set
        {
            style = value;
        }
    }

    [Parameter(0.5f, 0f, 1f)]
    public float Influence
    {
        get
        {
            return influence;
        }
        set
        {
            influence = value;
        }
    }

    [Parameter(0f, 0f, 360f)]
    public int Direction
    {
        get
        {
            return direction;
        }
        set
        {
            direction = value;
        }
    }

    [Parameter(Parameters.List, GradientDirection.X, 0f, 1f)]
    public GradientDirection BiasAngle
    {
        get
        {
            return biasAngle;
        }
        set
        {
            biasAngle = value;
        }
    }

    [Parameter(Parameters.Seed)]
    public int Seed
    {
        get
        {
            return seed;
        }
        set
        {
            seed = value;
        }
    }

    /// <summary>
    /// Visibility is rebuilt from Type on every call. At most one of value, value2 and value3 is
    /// true; a Type outside the three modes hides every group.
    /// </summary>
    internal override void UpdateUI()
    {
        bool value = Type == WizardType.Erosion2;
        bool value2 = Type == WizardType.Weather;
        bool value3 = Type == WizardType.Stylize;
        // Keys are UI names, not property names: Scale is wea-scale and Deposits2 is wea-deposits.
        base.VisibilityTable["strength"] = value;
        base.VisibilityTable["density"] = value;
        base.VisibilityTable["material"] = value;
        base.VisibilityTable["channel-depth"] = value;
        base.VisibilityTable["channel-width"] = value;
        base.VisibilityTable["deposits"] = value;
        base.VisibilityTable["removal"] = value;
        base.VisibilityTable["bulk"] = value;
        // Weather controls, shown only when Type is Weather.
        base.VisibilityTable["power"] = value2;
        base.VisibilityTable["depth"] = value2;
        base.VisibilityTable["wea-scale"] = value2;
        base.VisibilityTable["wea-deposits"] = value2;
        base.VisibilityTable["wea-flow"] = value2;
        base.VisibilityTable["wea-shape"] = value2;
        base.VisibilityTable["wea-detail"] = value2;
        base.VisibilityTable["stylize"] = value3;
        // auto-erode needs both Type Stylize and Style Cumulative or Power; Stylize with any other
        // Style keeps it hidden.
        Dictionary<string, bool> visibilityTable = base.VisibilityTable;
        bool flag = value3;
        if (flag)
        {
            QuickErosion quickErosion = Style;
            flag = quickErosion == QuickErosion.Cumulative || quickErosion == QuickErosion.Power;
        }
        visibilityTable["auto-erode"] = flag;
        base.VisibilityTable["influence"] = value3;
        base.VisibilityTable["direction"] = value3;
        // bias-angle is the one control shared by two modes: it shows for Stylize and Erosion2 but
        // not for Weather.
        base.VisibilityTable["bias-angle"] = value3 || value;
    }

    /// <summary>
    /// Returns the entry at the enum's underlying integer, so the array must be longer than that
    /// value or an IndexOutOfRangeException is thrown.
    /// </summary>
    private static float GetValue(Generic4 option, params float[] floats)
    {
        return floats[(int)option];
    }

    /// <summary>
    /// Each output comes from one choice: Strength gives duration, Material randomness,
    /// ChannelDepth downcutting, Deposits inhibition, Density softness, ChannelWidth baselevel and
    /// Removal sediments. With the field defaults the results are 0.1, 0.6, 0.2, 0.7, 0.3, 0.0 and
    /// 0.05. A value outside Low, Med, High and Ultra leaves the caller's value unchanged.
    /// </summary>
    internal void GetRecipeStandard(ref float duration, ref float randomness, ref float downcutting, ref float inhibition, ref float softness, ref float baselevel, ref float sediments)
    {
        duration = Strength switch
        {
            Generic4.Low => 0.1f, 
            Generic4.Med => 0.2f, 
            Generic4.High => 0.3f, 
            Generic4.Ultra => 0.5f, 
            _ => duration, 
        };
        // A lookup table rather than a scale: High gives 0.6 and Ultra gives 0.1.
        randomness = Material switch
        {
            Generic4.Low => 0.0f, 
            Generic4.Med => 0.3f, 
            Generic4.High => 0.6f, 
            Generic4.Ultra => 0.1f, 
            _ => randomness, 
        };
        // High gives -0.1, the only negative value in this table.
        downcutting = ChannelDepth switch
        {
            Generic4.Low => 0.0f, 
            Generic4.Med => 0.2f, 
            Generic4.High => -0.1f, 
            Generic4.Ultra => 0.3f, 
            _ => downcutting, 
        };
        // Low and Ultra both give 0, so they produce the same inhibition.
        inhibition = Deposits switch
        {
            Generic4.Low => 0.0f, 
            Generic4.Med => 0.7f, 
            Generic4.High => 0.35f, 
            Generic4.Ultra => 0.0f, 
            _ => inhibition, 
        };
        softness = Density switch
        {
            Generic4.Low => 0.2f, 
            Generic4.Med => 0.3f, 
            Generic4.High => 0.05f, 
            Generic4.Ultra => 0.0f, 
            _ => softness, 
        };
        // Low and Med both give 0; only High (-0.1) and Ultra (0.9) change baselevel.
        baselevel = ChannelWidth switch
        {
            Generic4.Low => 0.0f, 
            Generic4.Med => 0.0f, 
            Generic4.High => -0.1f, 
            Generic4.Ultra => 0.9f, 
            _ => baselevel, 
        };
        // Med gives 0.3 and High 0.05; Low and Ultra both give 0.
        sediments = Removal switch
        {
            Generic4.Low => 0.0f, 
            Generic4.Med => 0.3f, 
            Generic4.High => 0.05f, 
            Generic4.Ultra => 0.0f, 
            _ => sediments, 
        };
    }
}
