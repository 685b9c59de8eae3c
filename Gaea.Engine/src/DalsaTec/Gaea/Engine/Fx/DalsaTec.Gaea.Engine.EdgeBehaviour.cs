/*
 * Two enums: EdgeBehaviour names how edges are handled, and RenderIntent tags what a render
 * represents. Values are explicit up to Raw and implicit after it.
 */
using System;
using System.ComponentModel;

namespace DalsaTec.Gaea.Engine.Fx;

[Serializable]
public enum EdgeBehaviour : Int32
{
    Edge = 0,
    Mirror = 1,
    /// <summary>
    /// Clamp follows Mirror, so it is 2; Tile is 3 and Wrap is 4.
    /// </summary>
    Clamp,
    Tile,
    Wrap,
}

public enum RenderIntent : Int32
{
    /// <summary>
    /// Its Description reads Heightfield, but the value 0 stays distinct from Heightfield (1).
    /// </summary>
    [Description(@"Heightfield")]
    Default = 0,
    Heightfield = 1,
    Mask = 2,
    Color = 3,
    Raw = 4,
    /// <summary>
    /// Heightmap is 5, and each later member adds one.
    /// </summary>
    Heightmap,
    Normalized,
    WorldUnits,
    Final,
    Intersect,
    // Members the nodes name
    HeightmapPreview,
    Composite,
    Value,
    Height,
    Preview,
    Equalizer,
    Unit,
    ClippedPlane,
    Image,
    Display,
    Export,
    None,
    Affect,
    Terrain,
    Unspecified,
    Render,
    Additive,
    Ancillary,
    CombinedView,
    Direct,
    GridOnly,
    Inundation,
    Locked,
    Moisture,
    SplinePreview,
    Input,
}
