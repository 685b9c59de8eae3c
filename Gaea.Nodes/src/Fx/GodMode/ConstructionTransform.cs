/*
 * Holds the placement transform of a construction: normalized position, per-axis scale, rotation,
 * height scale and offset, shape, flips, pivot choice, aspect lock and grounding. GetPivot
 * resolves the pivot to normalized coordinates, while Clone and CopyFrom copy all seventeen
 * properties, so a new property must be added to both to survive copying.
 */
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes.Fx.GodMode;

public sealed class ConstructionTransform : IPropable
{
    /// <summary>
    /// Each initializer repeats the default given in its Parameter attribute, so a default change
    /// must be made in both places.
    /// </summary>
    [Parameter(0.5f, 0f, 1f)]
    public float X { get; set; } = 0.5f;

    [Parameter(0.5f, 0f, 1f)]
    public float Y { get; set; } = 0.5f;

    /// <summary>
    /// The scale ranges stop at 0.0001 rather than 0, and LockAspectRatio is only stored here;
    /// nothing in this class ties ScaleY to ScaleX.
    /// </summary>
    [Parameter(1f, 0.0001f, 10f)]
    [Curve(3)]
    public float ScaleX { get; set; } = 1f;

    [Parameter(1f, 0.0001f, 10f)]
    [Curve(3)]
    public float ScaleY { get; set; } = 1f;

    [Parameter(0.0f, 0f, 360f)]
    public float Rotation { get; set; } = 0f;

    [Parameter(1f, 0f, 2f)]
    public float HeightScale { get; set; } = 1f;

    [Parameter(0.0f, 0f, 1f)]
    public float HeightOffset { get; set; } = 0f;

    [Parameter(0.0f, -1f, 1f)]
    public float Shape { get; set; } = 0f;

    [Parameter(false, 0.0f, 1f)]
    public bool FlipX { get; set; } = false;

    [Parameter(false, 0.0f, 1f)]
    public bool FlipY { get; set; } = false;

    [Parameter(Parameters.Enum, ConstructionPivot.Center, 0.0f, 1f)]
    public ConstructionPivot Pivot { get; set; } = ConstructionPivot.Center;

    [Parameter(false, 0.0f, 1f)]
    public bool InvertHeight { get; set; } = false;

    [Parameter(false, 0.0f, 1f)]
    public bool LockAspectRatio { get; set; } = false;

    /// <summary>
    /// CustomPivotX and CustomPivotY are read only when Pivot is Custom; otherwise they are kept
    /// but ignored.
    /// </summary>
    [Parameter(0.5f, 0f, 1f)]
    public float CustomPivotX { get; set; } = 0.5f;

    [Parameter(0.5f, 0f, 1f)]
    public float CustomPivotY { get; set; } = 0.5f;

    [Parameter(Parameters.Enum, ConstructionGrounding.None, 0.0f, 1f)]
    public ConstructionGrounding Grounding { get; set; } = ConstructionGrounding.None;

    [Parameter(1f, 0f, 1f)]
    public float GroundingStrength { get; set; } = 1f;

    /// <summary>
    /// For example, Pivot Right gives (1, 0.5), while Custom gives the stored custom pair.
    /// </summary>
    public (float x, float y) GetPivot()
    {
        return Pivot != ConstructionPivot.Custom
            ? GetPivot(Pivot)
            : (CustomPivotX, CustomPivotY);
    }

    /// <summary>
    /// Every property here is a number, bool or enum, so the new instance shares no objects with
    /// this one.
    /// </summary>
    public ConstructionTransform Clone()
    {
        return new ConstructionTransform()
        {
            X = X,
            Y = Y,
            ScaleX = ScaleX,
            ScaleY = ScaleY,
            Rotation = Rotation,
            HeightScale = HeightScale,
            HeightOffset = HeightOffset,
            Shape = Shape,
            FlipX = FlipX,
            FlipY = FlipY,
            Pivot = Pivot,
            InvertHeight = InvertHeight,
            LockAspectRatio = LockAspectRatio,
            CustomPivotX = CustomPivotX,
            CustomPivotY = CustomPivotY,
            Grounding = Grounding,
            GroundingStrength = GroundingStrength,
        };
    }

    /// <summary>
    /// Unlike Clone, this overwrites the existing object, so references to it held by a
    /// ConstructionPlacement stay valid.
    /// </summary>
    public void CopyFrom(ConstructionTransform other)
    {
        X = other.X;
        Y = other.Y;
        ScaleX = other.ScaleX;
        ScaleY = other.ScaleY;
        Rotation = other.Rotation;
        HeightScale = other.HeightScale;
        HeightOffset = other.HeightOffset;
        Shape = other.Shape;
        FlipX = other.FlipX;
        FlipY = other.FlipY;
        Pivot = other.Pivot;
        InvertHeight = other.InvertHeight;
        LockAspectRatio = other.LockAspectRatio;
        CustomPivotX = other.CustomPivotX;
        CustomPivotY = other.CustomPivotY;
        Grounding = other.Grounding;
        GroundingStrength = other.GroundingStrength;
    }

    /// <summary>
    /// Returns the normalized pivot coordinates for the specified <paramref name="pivot"/>.
    /// (0,0)=TopLeft, (0.5,0.5)=Center, (1,1)=BottomRight
    /// </summary>
    public static (float x, float y) GetPivot(ConstructionPivot pivot)
    {
        // Any value not listed, including Custom, falls back to the center, so the instance method
        // must be used when a custom pivot has to be honoured.
        return pivot switch
        {
            ConstructionPivot.TopLeft => (0.0f, 0.0f),
            ConstructionPivot.Top => (0.5f, 0.0f),
            ConstructionPivot.TopRight => (1.0f, 0.0f),
            ConstructionPivot.Left => (0.0f, 0.5f),
            ConstructionPivot.Center => (0.5f, 0.5f),
            ConstructionPivot.Right => (1.0f, 0.5f),
            ConstructionPivot.BottomLeft => (0.0f, 1.0f),
            ConstructionPivot.Bottom => (0.5f, 1.0f),
            ConstructionPivot.BottomRight => (1.0f, 1.0f),
            _ => (0.5f, 0.5f),
        };
    }
}
