/*
 * Builds a gradient-style height map from a large set of shape, profile and placement parameters,
 * and multiplies it by an optional input map. Each property is backed by a private field and
 * exposes range metadata through its Parameter attribute. The gizmo methods convert between gizmo
 * coordinates and the X, Y, Height, Rotation and Scale properties. UpdateUI decides which
 * parameter controls are shown for the current Mode, Shape and Profile. Build copies every
 * property into a ParametricSettings object, passes it with the build resolution to
 * ParametricGenerator.Generate, and commits the result.
 */
using System;
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes
{
    [Name("Parametric")]
    [ShortCode("gx")]
    [Toolbox(NodeCategory.Primitives)]
    [Family("Gradient")]
    [Classification(Classification.Primitive)]
    [RequiresBaking]
    [Gizmo(GizmoType.Both)]
    public class Parametric : Node
    {
        ParametricMode mode;
        ParametricShape shape;
        ParametricProfile profile;
        /// <summary>
        /// These initial values match the defaults given in the Parameter attributes of the
        /// matching properties below.
        /// </summary>
        float scale = 1.0f;
        float aspectRatio = 1.0f;
        /// <summary>
        /// Rotation is a whole number of degrees, kept in 0..359 when it is set from the 2D gizmo.
        /// </summary>
        int rotation = 0;
        float height = 1.0f;
        float x = 0.5f;
        float y = 0.5f;
        int sides = 4;
        float squareness = 4.0f;
        int starPoints = 5;
        float innerRadius = 0.5f;
        float capsuleLength = 0.5f;
        float plateau = 0.0f;
        float falloff = 3.0f;
        float bias = 0.5f;
        float smoothness = 0.15f;
        int steps = 8;
        float ringRadius = 0.65f;
        float ringWidth = 0.2f;
        float craterDepth = 0.5f;
        float frequency = 4.0f;
        float twist = 1.0f;
        bool invert = false;
        bool clamp = true;

        public Parametric()
        {
            Name = "Parametric";
        }

        [IsPrime]
        [Parameter(Parameters.DropList)]
        public ParametricMode Mode { get => mode; set => mode = value; }

        [Parameter(Parameters.DropList)]
        public ParametricShape Shape { get => shape; set => shape = value; }

        [Parameter(Parameters.DropList)]
        public ParametricProfile Profile { get => profile; set => profile = value; }

        [Parameter(1.0f, 0.01f, 4.0f)]
        public float Scale { get => scale; set => scale = value; }

        [Parameter(1.0f, 0.1f, 10.0f)]
        [Name("Aspect Ratio")]
        public float AspectRatio { get => aspectRatio; set => aspectRatio = value; }

        /// <summary>
        /// The property is an int, so the float bounds in the attribute are applied to whole-degree
        /// values.
        /// </summary>
        [Parameter(0.0f, 0.0f, 360.0f)]
        public int Rotation       { get => rotation; set => rotation = value; }

        [Parameter(1.0f, 0.0f, 1.0f)]
        public float Height       { get => height; set => height = value; }

        [Parameter(0.5f, 0.0f, 1.0f)]
        public float X            { get => x; set => x = value; }

        [Parameter(0.5f, 0.0f, 1.0f)]
        public float Y            { get => y; set => y = value; }

        [Parameter(4.0f, 3.0f, 32.0f)]
        public int Sides          { get => sides; set => sides = value; }

        [Parameter(4.0f, 0.25f, 16.0f)]
        [Name("Squareness")]
        public float Squareness   { get => squareness; set => squareness = value; }

        [Parameter(5.0f, 3.0f, 32.0f)]
        [Name("Star Points")]
        public int StarPoints { get => starPoints; set => starPoints = value; }

        [Parameter(0.5f, 0.05f, 1.0f)]
        [Name("Inner Radius")]
        public float InnerRadius { get => innerRadius; set => innerRadius = value; }

        [Parameter(0.5f, 0.0f, 2.0f)]
        [Name("Capsule Length")]
        public float CapsuleLength { get => capsuleLength; set => capsuleLength = value; }

        [Parameter(0.0f, 0.0f, 1.0f)]
        [Name("Plateau")]
        public float Plateau { get => plateau; set => plateau = value; }

        [Parameter(3.0f, 0.1f, 20.0f)]
        [Name("Falloff")]
        public float Falloff { get => falloff; set => falloff = value; }

        [Parameter(0.5f, 0.0f, 1.0f)]
        [Name("Bias")]
        public float Bias { get => bias; set => bias = value; }

        [Parameter(0.15f, 0.001f, 1.0f)]
        [Name("Smoothness")]
        public float Smoothness { get => smoothness; set => smoothness = value; }

        [Parameter(8.0f, 2.0f, 64.0f)]
        [Name("Steps")]
        public int Steps { get => steps; set => steps = value; }

        [Parameter(0.65f, 0.0f, 1.0f)]
        [Name("Ring Radius")]
        public float RingRadius { get => ringRadius; set => ringRadius = value; }

        [Parameter(0.2f, 0.001f, 1.0f)]
        [Name("Ring Width")]
        public float RingWidth { get => ringWidth; set => ringWidth = value; }

        [Parameter(0.5f, 0.0f, 1.0f)]
        [Name("Crater Depth")]
        public float CraterDepth { get => craterDepth; set => craterDepth = value; }

        [Parameter(4.0f, 0.1f, 32.0f)]
        [Name("Frequency")]
        public float Frequency { get => frequency; set => frequency = value; }

        [Parameter(1.0f, -10.0f, 10.0f)]
        [Name("Twist")]
        public float Twist { get => twist; set => twist = value; }

        [Parameter(false, 0.0f, 1.0f)]
        public bool Invert { get => invert; set => invert = value; }

        [Parameter(true, 0.0f, 1.0f)]
        public bool Clamp { get => clamp; set => clamp = value; }

        /// <summary>
        /// The 3D gizmo has Y running the opposite way to the node's Y, so Y is stored as 1 -
        /// hit.Y. GetGizmoPosition applies the same flip on the way back, so the two methods
        /// round-trip.
        /// </summary>
        internal override void GizmoHit(Vector3 hit)
        {
            X = hit.X;
            Y = 1.0f - hit.Y;
            Height = hit.Z;
        }

        /// <summary>
        /// Unlike the 3D path, the 2D gizmo shares the node's Y direction, so no flip is applied.
        /// Gizmo scale is limited to 0.25..4.
        /// </summary>
        internal override void Gizmo2DHit(Vector3 hit, float rotate = 0, float scale = 1)
        {
            X = hit.X.Safe();
            Y = hit.Y.Safe();
            Height = hit.Z.Safe();
            Scale = Math.Clamp(scale, .25f, 4);
            // The rotation is rounded and then wrapped into 0..359, including negative input. For
            // example, -30.4 rounds to -30, and (-30 % 360 + 360) % 360 gives 330. For 725, the
            // result is (5 + 360) % 360 = 5.
            Rotation = ((int)MathF.Round(rotate) % 360 + 360) % 360;
        }

        /// <summary>
        /// Returns the same coordinates that Gizmo2DHit stores, with no Y flip.
        /// </summary>
        internal override Vector3 Gizmo2DPosition()
        {
            return new Vector3(X, Y, Height);
        }

        internal override Vector3 GetGizmoPosition()
        {
            return new Vector3(X, 1.0f - Y, Height);
        }

        internal override Vector2 GizmoRotateScale()
        {
            return new Vector2(Rotation, Scale);
        }

        /// <summary>
        /// Recomputes control visibility from the current Mode, Shape and Profile, so it needs to
        /// run again after any of these changes.
        /// </summary>
        internal override void UpdateUI()
        {
            // curve is true only for Radial. polygon adds Linear, Annulus and Cone. linear covers
            // Linear and Bilinear. basic covers Radial, Linear, Bilinear and Annulus.
            bool curve = Mode == ParametricMode.Radial, polygon = curve || Mode is ParametricMode.Linear or ParametricMode.Annulus or ParametricMode.Cone, linear = Mode is ParametricMode.Linear or ParametricMode.Bilinear, basic = curve || linear || Mode == ParametricMode.Annulus;
            // Becomes true only in a polygon-family mode whose profile is Gaussian, Crater or
            // Ring, and it controls whether Invert is shown.
            bool gaussianCrater = polygon && (Profile == ParametricProfile.Gaussian || Profile == ParametricProfile.Crater || Profile == ParametricProfile.Ring);

            VisibilityTable["ParametricShape"] = basic;
            VisibilityTable["ParametricProfile"] = polygon;
            VisibilityTable["Sides"] = Shape == ParametricShape.Polygon && basic;
            VisibilityTable["Squareness"] = Shape == ParametricShape.Squircle && basic;
            VisibilityTable["Steps0"] = Shape == ParametricShape.Terraced && basic;
            VisibilityTable["Steps"] = Shape == ParametricShape.Terraced && basic;
            VisibilityTable["Smoothness"] = Shape == ParametricShape.Rounded && basic;
            VisibilityTable["ParametricShape0"] = curve;
            VisibilityTable["Invert"] = gaussianCrater;
            VisibilityTable["ProfileStepCount0"] = polygon && Profile == ParametricProfile.Stepped;
            VisibilityTable["ProfileStepCount"] = polygon && Profile == ParametricProfile.Stepped;
            // Because && binds tighter than ||, this control shows for a polygon-family mode with
            // the Noise profile, or in Noise mode with any profile.
            VisibilityTable["ProfileNoise"] = polygon && Profile == ParametricProfile.Noise || Mode == ParametricMode.Noise;
            VisibilityTable["Aspect"] = linear;
            VisibilityTable["ScaleX"] = linear;
            VisibilityTable["StarPoints"] = Mode == ParametricMode.Star;
            // Depends on the enum's declared order: it is true for Polygon and for the five
            // ParametricMode values declared right after it.
            VisibilityTable["PolygonStep0"] = Mode >= ParametricMode.Polygon && Mode <= ParametricMode.Polygon + 5;
            VisibilityTable["InnerRadius"] = Mode == ParametricMode.Torus;
            VisibilityTable["Profile"] = true;
            VisibilityTable["Profile0"] = true;
            VisibilityTable["CapsuleLength0"] = Mode is ParametricMode.Star or ParametricMode.Capsule;
            GizmoAllowed = true;
        }

        /// <summary>
        /// Runs at bake time. The node produces its map from parameters alone and uses the In port
        /// only as a multiplier.
        /// </summary>
        internal override void Build()
        {
            // Only the X component of the context resolution is passed to the generator.
            int res = (int)context.Resolution.X;
            // Every property is copied into the settings. The int Rotation widens implicitly to
            // the settings' float field.
            ParametricSettings settings = new()
            {
                Mode = Mode,
                Shape = Shape,
                Profile = Profile,
                CenterX = X,
                CenterY = Y,
                Scale = Scale,
                AspectRatio = AspectRatio,
                Rotation = Rotation,
                Height = Height,
                Sides = Sides,
                Squareness = Squareness,
                StarPoints = StarPoints,
                InnerRadius = InnerRadius,
                CapsuleLength = CapsuleLength,
                Plateau = Plateau,
                Falloff = Falloff,
                Bias = Bias,
                Smoothness = Smoothness,
                Steps = Steps,
                RingRadius = RingRadius,
                RingWidth = RingWidth,
                CraterDepth = CraterDepth,
                Frequency = Frequency,
                Twist = Twist,
                Invert = Invert,
                Clamp = Clamp
            };
            Map map = ParametricGenerator.Generate(res, settings);

            // When In is connected, the generated map is scaled by the input heights. If the port
            // yields no map, the multiplier is all ones and leaves the map unchanged.
            if (In.IsConnected)
            {
                map *= GetHeightInputOrOne(In);
            }

            Commit(map, true, true);
        }

        // The port's height map, or a map of ones at the build resolution when it yields none.
        private Map GetHeightInputOrOne(Port port) => port.GetMap() ?? new Map(context.Resolution, 1, 1f);
    }
}
