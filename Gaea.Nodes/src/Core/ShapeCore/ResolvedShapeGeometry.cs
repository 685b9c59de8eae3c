/*
 * Holds a shape's geometry settings in a read-only struct. Each scalar setting is copied from a
 * ShapeGeometry, while the irregular-polygon vertices and blob radii arrays are supplied by the
 * caller, and nothing is checked or clamped on the way in.
 */
namespace DalsaTec.Gaea.Nodes.Core.ShapeCore;

/// <summary>Immutable shape geometry.</summary>
internal readonly struct ResolvedShapeGeometry
{
    public readonly Shapes Type;
    public readonly float ScaleX, ScaleY, Rotation;
    public readonly float CenterX, CenterY, InnerRadius;
    public readonly float Roundness, CrossThickness, Irregularity;
    public readonly int Sides;
    public readonly float ArcStart, ArcSweep;
    public readonly System.Numerics.Vector2[] IrregularPolygonVertices;
    public readonly float[] BlobRadii;

    public ResolvedShapeGeometry(ShapeGeometry geometry, System.Numerics.Vector2[] irregularPolygonVertices, float[] blobRadii)
    {
        this.Type = geometry.Type;
        this.ScaleX = geometry.ScaleX;
        this.ScaleY = geometry.ScaleY;
        this.Rotation = geometry.Rotation;
        this.CenterX = geometry.CenterX;
        this.CenterY = geometry.CenterY;
        this.InnerRadius = geometry.InnerRadius;
        this.Roundness = geometry.Roundness;
        this.CrossThickness = geometry.CrossThickness;
        this.Irregularity = geometry.Irregularity;
        this.Sides = geometry.Sides;
        this.ArcStart = geometry.ArcStart;
        this.ArcSweep = geometry.ArcSweep;
        // Both arrays are stored by reference, not copied, so later changes to their elements show
        // through this otherwise read-only struct.
        this.IrregularPolygonVertices = irregularPolygonVertices;
        this.BlobRadii = blobRadii;
    }
}
