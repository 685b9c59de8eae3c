/*
 * Passes a map through a cache file named from the project and node names. An Input node loads
 * that file and commits its map, while any other direction clones its input, saves it there and
 * commits the clone.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Fx.Structure.Logic;

namespace DalsaTec.Gaea.Nodes
{
    [Name("Wormhole")]
    [Family("Routing")]
    [Toolbox(NodeCategory.Session)]
    [Classification(Classification.System)]
    public class Wormhole : Node
    {
        public Wormhole()
        {
            Name = "Wormhole";
        }

        [Parameter(Parameters.Enum, TransferDirection.Input, 0f, 1f)]
        public TransferDirection Direction { get; set; } = TransferDirection.Input;

        internal string GetWormFile()
        {
            // Nodes with the same Name in one project resolve to the same path, so an output
            // node's saved map is what a same-named input node loads.
            return $"{Paths.Cache}/{Session.Project.Metadata["ProjectName"]}_{Name}";
        }

        internal override void Build()
        {
            if (Direction == TransferDirection.Input)
            {
                var (map, meta) = MapFileIo.LoadMap(GetWormFile());

                // A map with two or more channels switches the node to color rendering.
                if(map.NumberOfChannels > 1)
                    RenderAsColor(true);

                Commit(map);
            }
            else
            {
                var map = In.Clone();
                MapFileIo.SaveMap(GetWormFile(), map);
                Commit(map);
            }
        }
    }
}
