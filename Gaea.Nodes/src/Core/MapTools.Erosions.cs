/* Helpers the erosion, cartography and rock nodes call that stood nowhere in the tree. */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.SyclFunctions;

namespace DalsaTec.Gaea.Nodes;

// The CPU run of the parallel erosion kernel (the kernel's device list includes the CPU).
internal static class NewFallback
{
    internal static bool ParallelErosion(ParallelErosion.Parameters p, ref (Map, Map) inputs, ref (Map, Map, Map, Map, Map) result) =>
        Engine.SyclFunctions.ParallelErosion.Simulation(p, ref inputs, ref result) == NativeResult.Success;
}
