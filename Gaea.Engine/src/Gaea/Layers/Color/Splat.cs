using System;
using Gaea.Core.Types;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Properties;

namespace Gaea.Layers.Color;

/// <summary>
/// Splatting node for applying a basic color or material to a slope constrained layer.
/// </summary>
[Serializable]
public class Splat : LayerBase
{
    #region Constructors

    /// <summary>
    /// Basic constructor for a splat node.
    /// </summary>
    public Splat()
    {
        Name      = "Splat";
        ClassKind = NodeClass.Color;
        HasClamp  = true;
        Corners   = 3;
    }

    #endregion

    #region Methods

    /// <inheritdoc />
    public override void Unbake()
    {
        Clear();
        Outputs[0].Data = Resources.SeedIndicatorSplat;
    }

    /// <inheritdoc />
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
        //  Determine algorithm version:
        int version = ProcessVersion;
        // A ProcessVersion of 1 or above always runs Process_v1; zero or a negative version gives
        // false and the output is not produced.
        if (version >= 1) {
            return Process_v1(seed, input, output);
        }
        //  Error condition.
        return false;
    }

    #endregion
}

/// <summary>
/// A node for applying a mixture to an incoming stream with 3 child layer connections.
/// </summary>
[Serializable]
public class RGBMixer : LayerBase
{
public RGBMixer() {
    Name = "RGBMix";
    ClassKind   = NodeClass.Color;
    HasClamp = true;
    Corners = 2;
}

    /// <inheritdoc />
    public override void Unbake()
    {
        Clear();
        Outputs[0].Data = Resources.SeedIndicatorRGBMixer;
    }

    /// <inheritdoc />
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
        //  Determine algorithm version:
        int version = ProcessVersion;
        if (version >= 1) {
            return Process_v1(seed, input, output);
        }
        //  Error condition.
        return false;
    }
}

/// <summary>
/// Satellitic maps for layering with background and foregrounds.
/// </summary>
[Serializable]
public class SatMaps : LayerBase
{
    public SatMaps() {
        Name      = "SatMaps";
        ClassKind    = NodeClass.Color;
        // The SatMap editor is found by its type-name string, the same way CLUTer finds its
        // editor.
        Editor     = "Gaea.UI.Editors.SatMapEditor";
        HasClamp = true;
        // SatMaps has two input ports but no Clear of its own logic, so Unbake only swaps in the
        // preview image.
        Ports = 2;
        Tooltip = "sm";
    }

    /// <inheritdoc />
    public override void Clear()
    {
    }

    /// <inheritdoc />
    public override void Unbake()
    {
        Clear();
        Outputs[0].Data = Resources.SeedIndicatorSatmaps;
    }

    /// <inheritdoc />
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
        //  Determine algorithm version:
        int version = ProcessVersion;
        if (version >= 1) {
            return Process_v1(seed, input, output);
        }
        //  Error condition.
        return false;
    }
}
