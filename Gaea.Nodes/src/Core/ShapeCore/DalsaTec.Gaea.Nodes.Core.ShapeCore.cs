/*
 * Holds the plain data that describes a shape's outline (ShapeGeometry) and how that outline
 * becomes height (ShapeProfile), plus two spline option sets. The structs only store values and
 * contain no logic. Their enum fields, such as Shapes and ShapeMode, resolve to types in
 * DalsaTec.Gaea.Nodes without a using directive, because this namespace is nested inside that one.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
namespace DalsaTec.Gaea.Nodes.Core.ShapeCore
{
    /// <summary>
    /// A zero-initialised ShapeGeometry is a Circle with every number zero, including Sides, ScaleX
    /// and ScaleY.
    /// </summary>
    public struct ShapeGeometry
    {
        public Shapes Type;
        public float ScaleX;
        public float ScaleY;
        public float Rotation;
        public float CenterX;
        public float CenterY;
        public float InnerRadius;
        public float Roundness;
        public float CrossThickness;
        public float Irregularity;
        public int Sides;
        public int Seed;
        public float ArcStart;
        public float ArcSweep;
    }
    public enum SplineInterpolation
    {
        Linear,
        CatmullRom,
        Constrained,
        Bezier,
        // Members the nodes name
        Hermite
    }
    public enum SplineTangentMode
    {
        Smooth,
        Aligned,
        Mirrored,
        Free
    }
    public struct ShapeProfile
    {
        public ShapeMode Mode;
        public float Height;
        public float Offset;
        public float OutlineThickness;
        public float ShellInnerRadius;
        public ShapeEdge Edge;
        public float Softness;
        public ShapeEdgeProfile EdgeProfile;
        public float EdgePower;
        public ShapeEdgeProfile Profile;
        public float ProfilePower;
        public ShapeInteriorProfile InteriorProfile;
        public float InteriorProfilePower;
        public float ContourSpacing;
        public float ContourThickness;
        public float ContourPhase;
        public bool UseBevel;
        public float Bevel;
        public bool UseRim;
        public float RimHeight;
        public float RimWidth;
        public float RimOffset;
    }
}
