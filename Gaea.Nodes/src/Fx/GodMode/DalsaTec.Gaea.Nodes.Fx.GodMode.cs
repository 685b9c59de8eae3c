/*
 * Declares the option sets for blending terrain and for placing constructions. Each enum is
 * numbered from zero in declaration order, so its first member is the default.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
namespace DalsaTec.Gaea.Nodes.Fx.GodMode
{
    /// <summary>
    /// SuperGlue is 8; the appended Contraharmonic and Harmonic are 9 and 10.
    /// </summary>
    public enum TerrainBlendMode
    {
        Max,
        Min,
        Add,
        Subtract,
        Replace,
        Smooth,
        Glue,
        Glue2,
        SuperGlue,
        // Members the nodes name
        Contraharmonic,
        Harmonic
    }
    public enum TerrainBlendMask
    {
        None,
        Square,
        Round,
        Soft,
        // Members the nodes name
        ThresholdTaper,
        BandPass,
        Terraced,
        Fill
    }
    public enum ConstructionBlendOperation
    {
        Union,
        Excavate,
    }
    public enum ConstructionGrounding
    {
        None,
        Pivot,
        Average,
        Adaptive,
        // Members the nodes name
        Distal,
        Max,
        AverageVisible
    }
    /// <summary>
    /// Custom is 9, after the nine fixed positions at 0 to 8; TopLeft is the default.
    /// </summary>
    public enum ConstructionPivot
    {
        TopLeft,
        Top,
        TopRight,
        Left,
        Center,
        Right,
        BottomLeft,
        Bottom,
        BottomRight,
        Custom,
    }
}
