/*
 * Shows two maps for checking against each other. In A/B mode a hard-edged mask split at the
 * slider position combines them; in Difference mode the output is a copy of A and their difference
 * is kept alongside it. Build and the custom color map choose A and B the same way, falling back
 * to the input of the node feeding In when Input2 is empty, and Swap trades the two.
 */
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

/// <summary>
/// Compares two maps (or their differences from the base map)
/// </summary>
[Family("Routing")]
[Name("Compare")]
[ShortCode("cm")]
[Keywords("ab comparison")]
[Toolbox(NodeCategory.Routing)]
[Classification(Classification.Utility | Classification.Internal)]
[CustomColorization]
public class Compare : Node
{
    /// <summary>
    /// Represents modes supported by Compare.
    /// </summary>
    public enum CompareMode
    {
        /// <summary>
        /// Compares a two differences from the base map.
        /// </summary>
        Difference,

        /// <summary>
        /// Compares A to B with a line between them.
        /// </summary>
        AB
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Compare" /> class.
    /// </summary>
    public Compare()
    {
        Mode = CompareMode.AB;
        Comparison = 0.5f;
        Colorized = true;

        Name = "Compare";
        // This second input is Ins[1], the B map; when it is unconnected, B comes from the
        // upstream node's own input.
        Ports.Add(new Port("Input2", PortType.In));
    }

    /// <summary>
    /// Gets or sets the compare mode.
    /// </summary>
    [Parameter(Parameters.Dropdown, CompareMode.AB, 0.0f, 1.0f)]
    public CompareMode Mode
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the amount to compare.
    /// </summary>
    [Parameter(0.5f, 0f, 1f)]
    [Name("A/B")]
    public float Comparison
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets a value indicating whether colorized output is used.
    /// </summary>
    [Parameter(true)]
    public bool Colorized
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets a value indicating whether the line is perpendicular or diagonal.
    /// </summary>
    [Parameter(false)]
    public bool Perpendicular
    {
        get;
        set;
    }

    /// <summary>
    /// When in A/B mode, swaps the maps around.
    /// </summary>
    [Parameter(false)]
    public bool Swap
    {
        get;
        set;
    }

    /// <summary>
    /// Gets the custom color map.
    /// </summary>
    /// <returns>
    /// The color map.
    /// </returns>
    internal override Map? GetCustomColorMap()
    {
        if (Mode is CompareMode.Difference)
        {
            // With Swap off, A is this node's input and B is Input2 or, failing that, the input of
            // whichever node feeds In.
            var mapA = Swap ? Ins[1]?.Get() ?? In.FindSource()?.Node?.In?.Get() : In?.Get();
            var mapB = Swap ? In?.Get() : Ins[1]?.Get() ?? In.FindSource()?.Node?.In?.Get();
            Map pass1 = MapOps.Difference(mapA, mapB);
            Map? pass2 = null;
            try
            {
                using var temp1 = pass1.Copy().SplitLow();
                // The slider works in two halves, each remapped to 0..1 before easing: 0.25 gives
                // Ease(0.5) weighting pass1 with its low split, and 0.75 gives Ease(0.5) weighting
                // the low split with the high split.
                if (Comparison <= 0.5f)
                {
                    pass2 = MapOps.Add(pass1, temp1, Easing.Ease(Comparison * 2.0f));
                }
                else
                {
                    using var temp2 = pass1.Copy().SplitHigh();
                    pass2 = MapOps.Add(temp1, temp2, Easing.Ease((Comparison - 0.5f) * 2.0f));
                }
                Color[] colors =
                [
                    new Color(0.290f),
                    new Color(0.282f, 0.318f, 0.318f)
                ];
                return Cluter.Apply(pass2, colors);
            }
            finally
            {
                // pass1 is released here on every exit, including an exception from the splits or
                // Cluter.Apply; the split copies are released by their using declarations.
                pass1?.Dispose();
                pass2?.Dispose();
            }
        }
        if (Colorized)
        {
            // Reads the map stored under this node's Id and the "BuildAs" key, then colors it with
            // the same two colors as Difference mode.
            Map? colorIn = UpstreamData.Find(Id, "BuildAs").Data;
            Color[] colors =
            [
                new Color(0.290f),
                new Color(0.282f, 0.318f, 0.318f)
            ];
            return Cluter.Apply(colorIn, colors);
        }
        // Without colorizing, a three-channel map at the context resolution is filled with one
        // flat value.
        var pass = new Map(context.Resolution, 3);
        pass.Clear([0.290f]);
        return pass;
    }

    /// <summary>
    /// Updates the UI.
    /// </summary>
    internal override void UpdateUI()
    {
        var isDifference = Mode == CompareMode.Difference;
        // Colorized and Perpendicular are only read on the A/B path, so they are hidden in
        // Difference mode.
        VisibilityTable["Colorized"] = !isDifference;
        VisibilityTable["Perpendicular"] = !isDifference;
    }

    /// <summary>
    /// Builds this instance.
    /// </summary>
    internal override void Build()
    {
        var mapA = Swap ? Ins[1]?.Get() ?? In.FindSource()?.Node?.In?.Get() : In?.Get();
        var mapB = Swap ? In?.Get() : Ins[1]?.Get() ?? In.FindSource()?.Node?.In?.Get();
        if (Mode == CompareMode.Difference)
        {
            if (mapA is null)
            {
                throw ExHelper.RequiredNotConnected("Inputs");
            }

            Commit("Difference", MapOps.Difference(mapA, mapB));
            Commit(mapA.Copy());
        }
        else
        {
            if (mapA is null || mapB is null)
            {
                throw ExHelper.RequiredNotConnected("Inputs");
            }

            // Columns from this index onward get 1 in the mask; at 512 wide and 0.5 that is
            // columns 256 to 511, while 0 makes the whole mask 1 and 1 leaves it all 0.
            var left = (int)(context!.Resolution.X * Comparison);
            var map = new Map(context!.Resolution, 1);
            map.Clear([0.0f]);
            if (Perpendicular)
            {
                _ = Parallel.For(0, map.Resolution.Y, y =>
                {
                    for (var x = left; x < map.Resolution.X; x += 1)
                    {
                        map[y, x] = 1f;
                    }
                });

            }
            else
            {
                _ = Parallel.For(0, map.Resolution.Y, y =>
                {
                    for (var x = left; x < map.Resolution.X; x += 1)
                    {
                        // The swapped indexer order gives the other split orientation from the
                        // same loop; each parallel pass still writes its own distinct cells.
                        map[x, y] = 1f;
                    }
                });
            }
            Commit("Difference", map);
            // The same mask is committed under "Difference" and passed to MapBlend.Mask to combine
            // mapA and mapB.
            Commit(MapBlend.Mask(mapA, mapB, map));
        }
    }
}
