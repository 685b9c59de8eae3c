/*
 * Runs the HydroFix core routine on the input heightfield, configured with that map's resolution
 * and the Downcutting value.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Enums;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

#nullable disable

namespace DalsaTec.Gaea.Nodes;

[Family("Erosion")]
[Name("HydroFix")]
[ShortCode("hf")]
[Toolbox(NodeCategory.Modifiers)]
[Classification(Classification.Erosion)]
public class HydroFix : Node
{
    private float downcutting = 0.1f;

    public HydroFix() => this.Name = string.Intern("HydroFix");

    
    [Group("HydroFix", GroupType.Standard, false)]
    [Parameter(0.1f, 0.0f, 1f)]
    public float Downcutting
    {
        get => this.downcutting;
        set => this.downcutting = value;
    }
    
    internal override void Build()
    {
        // Not copied: the map is passed by ref to Run, which may replace this local reference.
        Map map = this.In.As<MountainMap>().Map;

        Map Diagnostics = null;

        if (Gaea.Nodes.Core.HydroFix.Run(new Gaea.Nodes.Core.HydroFix.Settings()
            {
                Resolution = map.Resolution,
                Downcutting = Downcutting
            }, ref map, ref Diagnostics))
        {
            // Committed only when Run returns true, and what is committed is the Diagnostics map
            // Run filled in; on false this method commits nothing.
            this.Commit(Diagnostics, true, true);
        }
    }
}
