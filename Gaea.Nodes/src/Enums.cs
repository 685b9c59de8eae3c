/*
 * Declares the option sets that settings pick from, from blend and erosion styles to export sizes
 * and colour management. No member has an explicit value, so each enum numbers its members from
 * zero in declaration order. The default of a field of any of these types is therefore its first
 * member. Several enums add System.ComponentModel Description attributes that give a display label
 * differing from the identifier, such as "Y-Up" for YUp. The last two enums are placed in the
 * nested Core namespace rather than the outer one.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using DalsaTec.Gaea.Nodes.Core;
using DalsaTec.Gaea.Nodes.Core.ShapeCore;
using DalsaTec.Gaea.Nodes.Fx;
using DalsaTec.Gaea.Nodes.Fx.Colors;
using DalsaTec.Gaea.Nodes.Fx.GodMode;
using DalsaTec.Gaea.Nodes.Nodes.Processor;
using DalsaTec.Gaea.Nodes.Nodes.V3;
namespace DalsaTec.Gaea.Nodes
{
    /// <summary>
    /// The appended members continue the count after Insert, so Mask is 4 while Blend to Insert
    /// keep 0 to 3.
    /// </summary>
    public enum BlendMechanism
    {
        Blend,
        Transpose,
        Embed,
        Insert,
        // Members the nodes name
        Mask,
        Extend,
        Merge
    }
    public enum ColorGradeMode
    {
        ColorSpace,
        DisplayView,
    }
    /// <summary>
    /// Center is the default at 0; Solid is 3 and Colors is 4.
    /// </summary>
    public enum ColorSource
    {
        Center,
        Random,
        Average,
        Solid,
        // Members the nodes name
        Colors
    }
    public enum DunesSandInMode
    {
        Added,
        Included,
    }
    public enum FloodFillType
    {
        Solid,
        Gradient,
        Color,
        // Members the nodes name
        Mask
    }
    /// <summary>
    /// Values run in declaration order, so Flooding_x4 is 8, the first appended member Grooves is
    /// 9, and CurvesLower ends at 16.
    /// </summary>
    public enum FlowLinesDowncutting
    {
        Destructive,
        Pits,
        Flows,
        Rivers,
        Riversx2,
        Riversx4,
        Flooding,
        Floodingx2,
        Flooding_x4,
        // Members the nodes name
        Grooves,
        FlowDowncut,
        Curves,
        GroovesCurvesLowerFlow,
        CurvesLowerFlow,
        GroovesLowerFlow,
        GroovesLowerFlowCurves,
        CurvesLower
    }
    public enum ForestViewLayer
    {
        Composite,
        Density,
        Suitability,
        Exclusion,
        Snow,
        Scree,
        Moisture,
        Clearings,
    }
    /// <summary>
    /// The numbers in the names are not the enum values: _32 is 0 and _128 is 4. The underscore is
    /// needed because a C# identifier cannot start with a digit.
    /// </summary>
    public enum GIResolution
    {
        _32,
        _48,
        _64,
        _96,
        _128,
        _192,
        _256,
    }
    public enum GlaciationMode
    {
        Glaciation,
        Crumble,
        FlowLines,
    }
    public enum GradientType
    {
        Linear,
        Radial,
        Cone,
        Hemisphere,
        Pyramid,
    }
    public enum ImportMode
    {
        Image,
        Object,
    }
    /// <summary>
    /// The default value is the first member, X, at 0; NW is 1.
    /// </summary>
    public enum LocationCorner
    {
        X,
        NW,
        NE,
        SE,
        SW,
    }
    /// <summary>
    /// The default is OBJ, not None: None was appended and has value 5.
    /// </summary>
    public enum MesherFormats
    {
        OBJ,
        FBX,
        DAE,
        GLTF,
        GLB,
        // Members the nodes name
        None,
        PLY,
        STL,
        PLY_ASCII,
        PLY_Binary,
        GaeaScene,
        Unreal_ASE
    }
    public enum Mountain3Mode
    {
        Expansive,
        Imposing,
        Standalone,
        Gentle,
        Peaks,
        Classic,
    }
    /// <summary>
    /// Here None comes first, so it is the default (0); SolidWalls is 3 and EdgeSkirt is 4.
    /// </summary>
    public enum ObjEdgeGeometry
    {
        None,
        Solid,
        Skirt,
        // Members the nodes name
        SolidWalls,
        EdgeSkirt
    }
    public enum ObjGeometry
    {
        Tris,
        Quads,
    }
    public enum ObjTileMode
    {
        None,
        All,
    }
    public enum OcioColorSpace
    {
        SceneLinear,
        ACEScg,
        ACES2065_1,
        LinearSRGB,
        SRGB,
        LinearRec709,
        Rec709,
        LinearP3D65,
        DisplayP3,
        LinearRec2020,
        Rec2020,
        Raw,
        Custom,
    }
    /// <summary>
    /// GaeaDefault is 0 and therefore the default; its Description supplies its display label.
    /// </summary>
    public enum OcioConfigSource
    {
        [Description("ACES 2.0 (Gaea Default)")]
        GaeaDefault,
        Custom,
    }
    public enum OcioDisplay
    {
        SRGB,
        Rec709,
        DisplayP3,
        Rec2020,
        Custom,
    }
    public enum OcioView
    {
        ACES,
        ACES_SDR,
        ACES_HDR1000,
        Raw,
        Custom,
    }
    /// <summary>
    /// The lowercase identifiers are used as they stand; where a Description is present it supplies
    /// the label, and none has no Description.
    /// </summary>
    public enum OverlayImage
    {
        none,
        [Description("Colors1")]
        colorcheck,
        [Description("Colors2")]
        colorgrid,
        [Description("Dots")]
        dots,
        [Description("Dark")]
        grid_dark,
        [Description("Light")]
        grid_light,
        [Description("Lines")]
        lines,
        [Description("Quads")]
        quads,
        [Description("UV")]
        uv,
        [Description("Custom")]
        Custom,
    }
    /// <summary>
    /// The member names carry percentages, but each value is the member's position: P0 is 0, P25 is
    /// 2 and P100 is 5. Because P0 is labelled Off, the default shows Off.
    /// </summary>
    public enum OverlayOpacity
    {
        [Description("Off")]
        P0,
        [Description("10%")]
        P10,
        [Description("25%")]
        P25,
        [Description("50%")]
        P50,
        [Description("75%")]
        P75,
        [Description("100%")]
        P100,
    }
    /// <summary>
    /// Radial, the first appended member, is 12 because the twelve members before it take 0 to 11;
    /// Capsule ends at 21.
    /// </summary>
    public enum ParametricMode
    {
        Standard,
        Ring,
        Crater,
        Angular,
        Spiral,
        Ripple,
        Wave,
        TriangleWave,
        Sawtooth,
        RadialSteps,
        Saddle,
        Wedge,
        // Members the nodes name
        Radial,
        Linear,
        Annulus,
        Cone,
        Bilinear,
        Noise,
        Star,
        Polygon,
        Torus,
        Capsule
    }
    /// <summary>
    /// Crater and Ring also appear in ParametricMode with different values (2 and 1 there, 12 and
    /// 13 here), so values cannot be carried across between the two enums.
    /// </summary>
    public enum ParametricProfile
    {
        Linear,
        Hemisphere,
        Gaussian,
        Parabolic,
        Cosine,
        Exponential,
        Inverse,
        Smoothstep,
        Smootherstep,
        Sigmoid,
        Terraced,
        Hard,
        // Members the nodes name
        Crater,
        Ring,
        Stepped,
        Noise
    }
    public enum ParametricShape
    {
        Circle,
        Ellipse,
        Square,
        Rectangle,
        Diamond,
        Superellipse,
        Polygon,
        Star,
        Capsule,
        Ridge,
        // Members the nodes name
        Sharp,
        Side,
        Squircle,
        Terraced,
        Rounded
    }
    public enum PeakDetection
    {
        Broad,
        Normal,
        Precise,
    }
    /// <summary>
    /// FBM is the default at 0; the appended None is 5, so here None is not the default.
    /// </summary>
    public enum PerlinNoiseType
    {
        FBM,
        Ridged,
        Billowy,
        // Members the nodes name
        Simple,
        FlatHermite,
        None,
        Canonical,
        Standard,
        Regular
    }
    /// <summary>
    /// None (0) and Off (3) are distinct values, and a comparison against one does not match the
    /// other.
    /// </summary>
    public enum Perturb
    {
        None,
        Simple,
        Complex,
        // Members the nodes name
        Off,
        Displacement,
        AnisotropicAreaWarp
    }
    public enum PrimitiveBlendMode
    {
        Add,
        Multiply,
        Subtract,
    }
    public enum ProcessInput
    {
        None,
        Autolevel,
        Equalize,
        // Members the nodes name
        HeavyAutolevel,
        Lifted,
        LowSlope,
        AdaptiveHistogram,
        Smooth
    }
    /// <summary>
    /// Cumulative is 15, following Thin at 14.
    /// </summary>
    public enum QuickErosion
    {
        Simple,
        Ancient,
        Ancient2,
        Alpine,
        Rocky,
        Exposed,
        Flows,
        Flows2,
        Flows3,
        Strata,
        Withered,
        SoftSoil,
        SoftSoil2,
        Dessicated,
        Thin,
        // Members the nodes name
        Cumulative,
        Power
    }
    /// <summary>
    /// Twelve members, valued 0 through 11 in declaration order.
    /// </summary>
    public enum QuickTexture
    {
        A,
        B,
        C,
        D,
        E,
        F,
        G,
        H,
        I,
        J,
        K,
        L,
    }
    public enum RGBOperation
    {
        Split,
        Merge,
        Splat,
    }
    public enum RecurveStyle
    {
        Inward,
        Outward,
    }
    /// <summary>
    /// Numeric order is declaration order: Full (3) sorts below Low (4), so comparing values with
    /// &lt; or &gt; follows that order rather than the names.
    /// </summary>
    public enum RelativeQuality
    {
        Quarter,
        Third,
        Half,
        Full,
        // Members the nodes name
        Low,
        LowMedium,
        Medium
    }
    public enum ResizeQuality
    {
        Draft,
        Medium,
        High,
    }
    public enum RiverValleyRenderingMethod
    {
        RiverEmbedding,
        FloodplainEmbedding,
    }
    /// <summary>
    /// Values are positions, not the widths shown in the labels: minus4 is 0, zero is 2, plus4 is 4
    /// and the appended small is 5.
    /// </summary>
    public enum RiverValleyWidths
    {
        [Description("-4")]
        minus4,
        [Description("-2")]
        minus2,
        [Description("0")]
        zero,
        [Description("+2")]
        plus2,
        [Description("+4")]
        plus4,
        // Members the nodes name
        small
    }
    public enum RoadPreset
    {
        None,
        Highway,
        Road,
        Markers1,
        Markers2,
    }
    public enum RockClusters
    {
        Off,
        Large,
        Small,
        Shattered,
        // Members the nodes name
        Full
    }
    public enum RockRelief
    {
        Off,
        Sharp,
        Soft,
        Stratified,
        // Members the nodes name
        Full
    }
    public enum SaveLocation
    {
        BuildFolder,
        Custom,
        Explicit,
    }
    public enum SeaArrangement
    {
        Global,
        Surrounding,
        // Members the nodes name
        Std
    }
    public enum Sedimentation
    {
        Fine,
        Bulky,
        Classic,
        // Members the nodes name
        Deposit
    }
    public enum ShadeStyle
    {
        TableTop,
        HillShade,
        Occlusion,
        SoftLight,
    }
    public enum ShapeEdge
    {
        Hard,
        Soft,
    }
    /// <summary>
    /// ShapeProfile uses this type for both EdgeProfile and Profile, and Linear (0) is the default
    /// for each.
    /// </summary>
    public enum ShapeEdgeProfile
    {
        Linear,
        Smooth,
        Smoother,
        Power,
        Exponential,
        Gaussian,
    }
    /// <summary>
    /// Flat (0) is the default; Linear is 7 here but 0 in ShapeEdgeProfile.
    /// </summary>
    public enum ShapeInteriorProfile
    {
        Flat,
        Cone,
        Dome,
        Basin,
        Ridge,
        Power,
        Terrace,
        // Members the nodes name
        Linear,
        Sinusoidal,
        Ramped,
        Triangular,
        Curved,
        Stepped
    }
    /// <summary>
    /// ShapeProfile.Mode defaults to Filled (0); the appended modes run from Negative (8) to
    /// GradientContour (11).
    /// </summary>
    public enum ShapeMode
    {
        Filled,
        Outline,
        Shell,
        Gradient,
        Contours,
        Plateau,
        Basin,
        Outside,
        // Members the nodes name
        Negative,
        ContourSubtract,
        InvertedGradient,
        GradientContour
    }
    /// <summary>
    /// ShapeGeometry.Type defaults to Circle; Blob is 8.
    /// </summary>
    public enum Shapes
    {
        Circle,
        Rectangle,
        Polygon,
        Star,
        Capsule,
        Cross,
        Clover,
        Arc,
        Blob,
    }
    public enum SharpenMethod
    {
        Edge,
        Frequency,
        // Members the nodes name
        Curvature
    }
    public enum ShortSharp
    {
        Soft,
        Sharp,
    }
    /// <summary>
    /// x4 and x16 are 1 and 2; the appended Disabled (3) and None (5) are separate values from Off
    /// (0).
    /// </summary>
    public enum SlopeAntialiasing
    {
        Off,
        x4,
        x16,
        // Members the nodes name
        Disabled,
        Low,
        None
    }
    public enum SlopeMapType
    {
        Accurate,
        Normalized,
        // Members the nodes name
        Fast
    }
    public enum SlopeQuality
    {
        Low,
        Medium,
        High,
        Ultra,
        // Members the nodes name
        Dense,
        Standard
    }
    public enum SlopeWindow
    {
        Bell,
        Box,
        // Members the nodes name
        Diamond,
        Balanced
    }
    public enum StratifyMode
    {
        Linear,
        Fractal,
    }
    public enum SwirlType
    {
        Swirl,
        Whorl,
    }
    public enum ThermalErosionLooseInMode
    {
        Added,
        Included,
    }
    public enum ThermalErosionWearMode
    {
        Alpine,
        Preserving,
        // Members the nodes name
        Legacy
    }
    /// <summary>
    /// V1 is the default at 0; V3Experimental is 2.
    /// </summary>
    public enum ThermalMode
    {
        V1,
        V2,
        V3Experimental,
    }
    public enum TransferDirection
    {
        Input,
        Output,
    }
    public enum TreeShape
    {
        Point,
        Canopy,
        UniformCanopy,
        // Members the nodes name
        Cone
    }
    public enum TreeVisualization
    {
        Trees,
        Masks,
    }
    public enum TriplanarDisplacementQuality
    {
        Draft,
        High,
    }
    public enum UEMapType
    {
        Height,
        Mask,
        Color,
        Weight,
    }
    /// <summary>
    /// The default is the largest labelled size, x8193 at 0, and each later member carries a
    /// smaller Description.
    /// </summary>
    public enum UnitySizes
    {
        [Description("8193 x 8193")]
        x8193,
        [Description("4097 x 4097")]
        x4097,
        [Description("2049 x 2049")]
        x2049,
        [Description("1025 x 1025")]
        x1025,
        [Description("513 x 513")]
        x513,
    }
    /// <summary>
    /// Also ordered largest first, from x8129 (0) down to x127 (6); each identifier repeats the
    /// number shown in its Description.
    /// </summary>
    public enum UnrealSizes
    {
        [Description("8129 x 8129")]
        x8129,
        [Description("4033 x 4033")]
        x4033,
        [Description("2017 x 2017")]
        x2017,
        [Description("1009 x 1009")]
        x1009,
        [Description("505 x 505")]
        x505,
        [Description("253 x 253")]
        x253,
        [Description("127 x 127")]
        x127,
    }
    /// <summary>
    /// YUp is 0, so an unset field shows the Y-Up label.
    /// </summary>
    public enum UpAxis
    {
        [Description("Y-Up")]
        YUp,
        [Description("Z-Up")]
        ZUp,
    }
    public enum VariableEdit
    {
        Consume,
        Modify,
    }
    public enum VariationType
    {
        SecondaryFractal,
        SelfModulation,
        // Members the nodes name
        Off
    }
    /// <summary>
    /// The first eight members take 0 to 7, then F1Minus is 8 and Flat is 9.
    /// </summary>
    public enum VoronoiForm
    {
        C,
        N,
        R,
        P,
        A,
        S,
        M,
        D,
        // Members the nodes name
        F1Minus,
        Flat
    }
    public enum VoronoiFunction
    {
        Euclidean,
        Manhattan,
        // Members the nodes name
        F1F2,
        Squared
    }
    public enum WarpMode
    {
        Bitmap,
        VectorField,
        VectorFieldIntegral,
    }
    /// <summary>
    /// PerlinFBM and the six Voronoi members take 0 to 6; the appended members start at Simplex (7)
    /// and end at Gobsmacker (21).
    /// </summary>
    public enum WarpNoiseType
    {
        PerlinFBM,
        VoronoiR,
        VoronoiP,
        VoronoiA,
        VoronoiS,
        VoronoiM,
        VoronoiD,
        // Members the nodes name
        Simplex,
        Perlin,
        Unmodulated,
        Billowy,
        Billow,
        Original,
        OpenSimplex2,
        Voronoi,
        Gabor,
        Worms,
        SimplexDistanced,
        OpenSimplex2S,
        CheapRidge,
        RidgedMulti,
        Gobsmacker
    }
    public enum WaterAffinity
    {
        Seek,
        Avoid,
    }
    /// <summary>
    /// Custom is last at 8, so the default is Generic.
    /// </summary>
    public enum WaterColors
    {
        Generic,
        Jungle,
        Oasis,
        Dirty,
        OceanGreen,
        OceanBlue,
        Murky,
        Muddy,
        Custom,
    }
    public enum WaterSource
    {
        Port,
        Accumulation,
    }
    public enum WhorlType
    {
        Stretch,
        Spin,
        // Members the nodes name
        Offset
    }
    /// <summary>
    /// Weather is 3 and Stylize is 4, after Recipes at 2.
    /// </summary>
    public enum WizardType
    {
        Erosion1,
        Erosion2,
        Recipes,
        // Members the nodes name
        Weather,
        Stylize
    }
}
namespace DalsaTec.Gaea.Nodes.Core
{
    /// <summary>
    /// FilterMode and OutcropType belong to DalsaTec.Gaea.Nodes.Core, so code in the outer
    /// namespace must import or qualify that namespace to name them. Gaussian is 7.
    /// </summary>
    public enum FilterMode
    {
        LowPass,
        HighPass,
        LowShelf,
        HighShelf,
        BandPass,
        Notch,
        Bell,
        // Members the nodes name
        Gaussian,
        Whittaker
    }
    /// <summary>
    /// Four members valued 0 to 3.
    /// </summary>
    public enum OutcropType
    {
        A,
        B,
        C,
        D,
    }
}
