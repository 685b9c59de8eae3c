#region

using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

#endregion

namespace DalsaTec.Gaea.Nodes;

/// <summary>
/// Blurring of the map that varies in strength by its value.
/// </summary>
[Name("VariableBlur")]
[Family("Blur")]
[Toolbox(NodeCategory.Modifier)]
[ShortCode("vb")]
[Classification(Classification.Preview)]
public class VariableBlur : Node
{
    #region Parameters

    /// <summary>
    /// The blurring amount.
    /// </summary>
    [Group("Blur")]
    [Parameter(0.01f, 0.0f, 1.0f)]
    public float Radius
    {
        get;
        set;
    } = 0.09f;

    #endregion

    #region Construction

    /// <summary>
    /// Initializes a new instance of the <see cref="VariableBlur"/> class.
    /// </summary>
    public VariableBlur()
    {
        Name = "Variable Blur";

        // The Modulator is optional and is read as Ins[1] in Build; its values set the blur
        // strength at each point.
        var modIn = new Port(this, "Modulator") { Type = PortType.Optional };
        Ports.Add(modIn);
    }

    #endregion

    #region Build

    /// <summary>
    /// Build the node.
    /// </summary>
    internal override void Build()
    {
        // Radius is a fraction of the width, so at 0.09 with a width of 1024 the kernel radius is
        // about 92 pixels.
        Commit(new Operation().Apply(In.ToArray(), Ins[1].ToArray(),
            context.Resolution.X, Radius * context.Resolution.X, 0.0f).ToMap());
    }

    #endregion
}
