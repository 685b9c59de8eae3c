/*
 * Defines a data-map node: the constructor sets its display name, class and flags, and Process
 * passes work to Process_v1 for any version of 1 or more. Unbake first runs Clear, which deletes
 * Normals, and only then sets the first output's data, so the reset always comes before the new
 * output.
 */
using System;
using System.Numerics;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Core.Types;
using Gaea.Engine.Properties;

namespace Gaea.Layers.DataMaps;

/// <summary>
/// Generates flow maps for erosion simulations or other effects.
/// </summary>
[Serializable]
public class FlowMap : LayerBase
{
    private static int U = 0;
    private static int O = 0;
    private static int N = 0;
    private static int W = 0;
    private static float J = 0.0f;
    
    public FlowMap() {
        Name = "Flow";
        ClassKind = NodeClass.DataMap;
        Alpha = true;
        RandomSeed = true;
        Tiling = 2;
        Corners = 3;
    }
    
    /// <inheritdoc />
    public override void Clear() {
        Delete(Normals);
    }

    /// <inheritdoc />
    public override void Unbake() {
        Clear();
        // Read from the internal Properties resources rather than the imported
        // Gaea.Engine.Properties.
        Outputs[0].Data = Gaea.Engine.Internal.Properties.Resources.SmoothNoiseXSize;
    }

    /// <inheritdoc />
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
        //  Determine algorithm version:
        int version = ProcessVersion;
        // A version of zero or below, negatives included, skips this branch and returns false.
        if (version >= 1) {
            return Process_v1(seed, input, output);
        }
        //  Error condition.
        return false;
    }
}
