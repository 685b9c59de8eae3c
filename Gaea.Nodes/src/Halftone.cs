/*
 * Turns the input map into a halftone or dithered mask using the chosen Pattern. Build marks the
 * output as a mask, reads the input, and passes the posterize depth, the pattern and the static
 * maps list to HalftoneProcess. UpdateUI shows Depth only while Posterize is on.
 */
#region Using Directives

using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Core;
using DalsaTec.Gaea.Engine.Fx;

#endregion

namespace DalsaTec.Gaea.Nodes;

[Name("Halftone")]
[Family("Render")]
[Toolbox(NodeCategory.BaseColor)]
[Classification(Classification.Atomic)]
public class Halftone : Node
{
    /// <summary>
    /// Because this array is public and static, every Halftone node shares it and HalftoneProcess
    /// receives it as it stands.
    /// </summary>
    public static string[] maps = ["1: Maze",
        "2: Truchet",
        "3: Stone",
        "4: Lightning",
        "5: Sand",
        "6: Debris",
        "7: Dust",
        "8: Paint",
        "9: Metal",
        "10: Ink",
        "11: Execute",
        "12: Message",
        "13: Memory",
        "14: Genesis",
        "15: Merge",
        "17: Algorithm",
        "18: Composure",
        "16: Framework"];

    private HalftonePattern mPattern;
    private bool mPosterize;
    /// <summary>
    /// Depth starts at 5, and its attribute bounds it between DefaultValues.Two and 64.
    /// </summary>
    private int mDepth = 5;

    /// <summary>Real-world name representation of this node.</summary>
    public Halftone()
    {
        Name = nameof(Halftone);
    }

    [Parameter(Parameters.ImagePick, (HalftonePattern.FloydSteinberg), (DefaultValues.Zero), (DefaultValues.One))]
    public HalftonePattern Pattern
    {
        get => mPattern;
        set => mPattern = value;
    }

    [Parameter((false), (DefaultValues.Zero), (DefaultValues.One))]
    public bool Posterize
    {
        get => mPosterize;
        set => mPosterize = value;
    }

    [Parameter(DefaultValues.Five, DefaultValues.Two, 64)]
    public int Depth
    {
        get => mDepth;
        set => mDepth = value;
    }

    internal override void UpdateUI()
    {
        // This matches Build, which sends -1 instead of Depth when Posterize is off, so a Depth of
        // 8 has no effect until Posterize is on.
        VisibilityTable["Depth"] = Posterize;
    }

    /// <summary>Build/Rebuild when modifying parameters, inputs, or eOutput rules.</summary>
    internal override void Build()
    {
        // This runs first on every build, regardless of the parameters.
        RenderAsMask();

        // read map

        var map = In.ReadMap();

        // process

        var result = map.HalftoneProcess(Posterize ? Depth : -1, Pattern, maps);

        // write map

        Commit(result);
    }
}
