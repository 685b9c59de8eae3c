using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core.ShapeCore;
using System;
using System.Numerics;

namespace DalsaTec.Gaea.Nodes
{
    /// <summary>
    /// Basic Shape Node
    /// </summary>
    [New(NewNodeType.NewSection)]
    [Family("Basic")]
    [Name(nameof(Shape))]
    [Keywords(new[] { "blob geometry circle oval rectangle polygon star capsule ring mask" })]
    [ShortCode("s")]
    [Toolbox(NodeCategory.Basic)]
    [Classification(Classification.CreationOfEntityForms)]
    [Icon("x-shape")]
    [RequiresBaking]
    public class Shape : Node
    {
        #region Fields

        // Each field backs one public property; Build reads the properties, not the fields, so the
        // same values reach the generator whichever way they are set.
        private Shapes shape;
        private int sides;
        private float arcStart;
        private float arcSweep;
        private float irregularity;
        private int seed;
        private float innerRadius;
        private float roundness;
        private float crossThickness;
        private bool uniform;
        private float scale;
        private float scaleX;
        private float scaleY;
        private float x;
        private float y;
        private float height;
        private float rotation;
        private ShapeMode mode;
        private float outlineThickness;
        private float shellInnerRadius;
        private ShapeEdge edge;
        private float softness;
        private ShapeEdgeProfile edgeProfile;
        private float edgePower;
        private float offset;
        private ShapeInteriorProfile interiorProfile;
        private float interiorProfilePower;
        private ShapeEdgeProfile profile;
        private float profilePower;
        private float contourSpacing;
        private float contourThickness;
        private float contourPhase;
        private bool useBevel;
        private float bevel;
        private bool useRim;
        private float rimHeight;
        private float rimWidth;
        private float rimOffset;

        #endregion

        #region Constructor

        /// <summary>
        /// Create new instance of node.
        /// </summary>
        public Shape()
        {
            // basic
            shape = Shapes.Circle;
            // The field starts at 5 sides, matching the default the Parameter attribute on Sides
            // declares, so a parameter reset and a new node give the same polygon.
            sides = 5;
            arcStart = 0;
            arcSweep = 180;
            irregularity = 0.35f;
            // The seed is drawn once per new node, so two fresh Shape nodes start with different
            // jitter, while a saved node keeps its seed and rebuilds the same shape.
            seed = Global.GetRandomSeed();

            // arrangement
            innerRadius = 0.5f;
            roundness = 0;
            crossThickness = 0.04f;
            uniform = true;
            // Scale, ScaleX and ScaleY start equal, so switching Uniform off at first leaves the
            // size unchanged.
            scale = 0.5f;
            scaleX = 0.5f;
            scaleY = 0.5f;
            x = 0.5f;
            y = 0.5f;
            height = 1;
            rotation = 0;

            // shape
            mode = ShapeMode.Filled;
            outlineThickness = 0.04f;
            shellInnerRadius = 0.5f;
            edge = ShapeEdge.Soft;
            softness = 0.005f;
            edgeProfile = ShapeEdgeProfile.Smooth;
            edgePower = 1;
            offset = 0;
            interiorProfile = ShapeInteriorProfile.Flat;
            interiorProfilePower = 1;
            profile = ShapeEdgeProfile.Smooth;
            profilePower = 1;
            contourSpacing = 0.08f;
            contourThickness = 0.015f;
            contourPhase = 0;

            // effects
            useBevel = false;
            bevel = 0.08f;
            useRim = false;
            rimHeight = 0.2f;
            rimWidth = 0.08f;
            rimOffset = 0f;

            // name
            Name = "Shape";
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the active shape.
        /// </summary>
        [Parameter(Parameters.Gallery, Shapes.Circle, 0f, 1f), IsPrime]
        [Group("Shape", GroupType.Default, false)]
        public Shapes Geometry
        {
            get
            {
                return shape;
            }

            set
            {
                shape = value;
            }
        }

        /// <summary>
        /// Gets or sets the polygon edge count.
        /// </summary>
        [Parameter(5f, 3f, 128f)]
        public int Sides
        {
            get
            {
                return sides;
            }

            set
            {
                sides = value;
            }
        }

        /// <summary>
        /// Gets or sets the oval and pie arc start angle in degrees.
        /// </summary>
        [Parameter(0f, -180f, 180f)]
        public float ArcStart
        {
            get
            {
                return arcStart;
            }

            set
            {
                arcStart = value;
            }
        }

        /// <summary>
        /// Gets or sets the oval and pie arc sweep in degrees.
        /// </summary>
        [Parameter(180f, 1f, 360f)]
        public float ArcSweep
        {
            get
            {
                return arcSweep;
            }

            set
            {
                arcSweep = value;
            }
        }

        /// <summary>
        /// Gets or sets the irregular and star jitter amount.
        /// </summary>
        [Parameter(0.35f, 0f, 1f)]
        public float Irregularity
        {
            get
            {
                return irregularity;
            }

            set
            {
                irregularity = value;
            }
        }

        /// <summary>
        /// Gets or sets the deterministic shape seed.
        /// </summary>
        [Parameter(Parameters.Seed)]
        public int Seed
        {
            get
            {
                return seed;
            }

            set
            {
                seed = value;
            }
        }

        /// <summary>
        /// Gets or sets the inner radius used by rings and stars.
        /// </summary>
        [Parameter(0.5f, 0.01f, 0.99f)]
        public float InnerRadius
        {
            get
            {
                return innerRadius;
            }

            set
            {
                innerRadius = value;
            }
        }

        /// <summary>
        /// Gets or sets the star corner roundness.
        /// </summary>
        [Parameter(0f, 0f, 1f)]
        public float Roundness
        {
            get
            {
                return roundness;
            }

            set
            {
                roundness = value;
            }
        }

        /// <summary>
        /// Gets or sets the cross arm thickness ratio.
        /// </summary>
        [Parameter(0.04f, 0f, 1f)]
        public float CrossThickness
        {
            get
            {
                return crossThickness;
            }

            set
            {
                crossThickness = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the shape scale should be uniform.
        /// </summary>
        [Parameter(true, 0f, 1f)]
        [Group("Formation", GroupType.Default, false)]
        public bool Uniform
        {
            get
            {
                return uniform;
            }

            set
            {
                uniform = value;
            }
        }

        /// <summary>
        /// Gets or sets the uniform scale.
        /// </summary>
        [Parameter(0.5f, 0.0001f, 2f), Curve(3)]
        public float Scale
        {
            get
            {
                return scale;
            }

            set
            {
                scale = value;
            }
        }

        /// <summary>
        /// Gets or sets the horizontal scale.
        /// </summary>
        [Parameter(0.5f, 0.0001f, 2f)]
        public float ScaleX
        {
            get
            {
                return scaleX;
            }

            set
            {
                scaleX = value;
            }
        }

        /// <summary>
        /// Gets or sets the vertical scale.
        /// </summary>
        [Parameter(0.5f, 0.0001f, 2f)]
        public float ScaleY
        {
            get
            {
                return scaleY;
            }

            set
            {
                scaleY = value;
            }
        }

        /// <summary>
        /// Gets or sets the shape center X.
        /// </summary>
        [Parameter(0.5f, 0f, 1f)]
        [Separator]
        public float X
        {
            get
            {
                return x;
            }

            set
            {
                x = value;
            }
        }

        /// <summary>
        /// Gets or sets the shape center Y in image space.
        /// </summary>
        [Parameter(0.5f, 0f, 1f)]
        public float Y
        {
            get
            {
                return y;
            }

            set
            {
                y = value;
            }
        }

        /// <summary>
        /// Gets or sets the output height.
        /// </summary>
        [Parameter(1f, 0f, 1f)]
        [Separator]
        public float Height
        {
            get
            {
                return height;
            }

            set
            {
                height = value;
            }
        }

        /// <summary>
        /// Gets or sets the shape rotation in degrees.
        /// </summary>
        [Parameter(0f, -180f, 180f)]
        public float Rotation
        {
            get
            {
                return rotation;
            }

            set
            {
                rotation = value;
            }
        }

        /// <summary>
        /// Gets or sets the shape output mode.
        /// </summary>
        [Parameter(Parameters.Dropdown, ShapeMode.Filled, 0f, 1f)]
        [Group("Mode", GroupType.Default, false)]
        public ShapeMode Mode
        {
            get
            {
                return mode;
            }

            set
            {
                mode = value;
            }
        }

        /// <summary>
        /// Gets or sets the outline thickness ratio.
        /// </summary>
        [Parameter(0.04f, 0f, 1f)]
        public float OutlineThickness
        {
            get
            {
                return outlineThickness;
            }

            set
            {
                outlineThickness = value;
            }
        }

        /// <summary>
        /// Gets or sets the shell inner radius ratio.
        /// </summary>
        [Parameter(0.5f, 0.01f, 0.99f)]
        public float ShellInnerRadius
        {
            get
            {
                return shellInnerRadius;
            }

            set
            {
                shellInnerRadius = value;
            }
        }

        /// <summary>
        /// Gets or sets the contour spacing ratio.
        /// </summary>
        [Parameter(0.08f, 0.001f, 1f)]
        public float ContourSpacing
        {
            get
            {
                return contourSpacing;
            }

            set
            {
                contourSpacing = value;
            }
        }

        /// <summary>
        /// Gets or sets the contour thickness ratio.
        /// </summary>
        [Parameter(0.015f, 0.001f, 1f)]
        public float ContourThickness
        {
            get
            {
                return contourThickness;
            }

            set
            {
                contourThickness = value;
            }
        }

        /// <summary>
        /// Gets or sets the contour phase offset.
        /// </summary>
        [Parameter(0f, 0f, 1f)]
        public float ContourPhase
        {
            get
            {
                return contourPhase;
            }

            set
            {
                contourPhase = value;
            }
        }

        /// <summary>
        /// Gets or sets the interior height profile.
        /// </summary>
        [Parameter(Parameters.Dropdown, ShapeEdgeProfile.Smooth, 0f, 1f)]
        public ShapeEdgeProfile Profile
        {
            get
            {
                return profile;
            }

            set
            {
                profile = value;
            }
        }

        /// <summary>
        /// Gets or sets the profile power.
        /// </summary>
        [Parameter(1f, 0.1f, 8f)]
        public float ProfilePower
        {
            get
            {
                return profilePower;
            }

            set
            {
                profilePower = value;
            }
        }

        /// <summary>
        /// Gets or sets the edge treatment mode.
        /// </summary>
        [Parameter(Parameters.Buttons, ShapeEdge.Soft, 0f, 1f)]
        public ShapeEdge Edge
        {
            get
            {
                return edge;
            }

            set
            {
                edge = value;
            }
        }

        /// <summary>
        /// Gets or sets the active boundary softness.
        /// </summary>
        [Parameter(0.005f, 0f, 0.25f)]
        public float Softness
        {
            get
            {
                return softness;
            }

            set
            {
                softness = value;
            }
        }

        /// <summary>
        /// Gets or sets the edge transition profile.
        /// </summary>
        [Parameter(Parameters.Dropdown, ShapeEdgeProfile.Smooth, 0f, 1f)]
        public ShapeEdgeProfile EdgeProfile
        {
            get
            {
                return edgeProfile;
            }

            set
            {
                edgeProfile = value;
            }
        }

        /// <summary>
        /// Gets or sets the edge profile power.
        /// </summary>
        [Parameter(1f, 0.1f, 8f)]
        public float EdgePower
        {
            get
            {
                return edgePower;
            }

            set
            {
                edgePower = value;
            }
        }

        /// <summary>
        /// Gets or sets the signed inward or outward edge offset.
        /// </summary>
        [Parameter(0f, -1f, 1f)]
        public float Offset
        {
            get
            {
                return offset;
            }

            set
            {
                offset = value;
            }
        }

        /// <summary>
        /// Gets or sets the interior height profile.
        /// </summary>
        [Parameter(Parameters.Dropdown, ShapeInteriorProfile.Flat, 0f, 1f)]
        public ShapeInteriorProfile InteriorProfile
        {
            get
            {
                return interiorProfile;
            }

            set
            {
                interiorProfile = value;
            }
        }

        /// <summary>
        /// Gets or sets the interior profile power.
        /// </summary>
        [Parameter(1f, 0.1f, 16f)]
        public float InteriorProfilePower
        {
            get
            {
                return interiorProfilePower;
            }

            set
            {
                interiorProfilePower = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether a bevel is applied.
        /// </summary>
        [Parameter(false, 0f, 1f)]
        [Group("Effects", GroupType.Default, false)]
        public bool UseBevel
        {
            get
            {
                return useBevel;
            }

            set
            {
                useBevel = value;
            }
        }

        /// <summary>
        /// Gets or sets the bevel width.
        /// </summary>
        [Parameter(0.08f, 0.001f, 1f)]
        public float Bevel
        {
            get
            {
                return bevel;
            }

            set
            {
                bevel = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether a raised rim is applied.
        /// </summary>
        [Parameter(false, 0f, 1f)]
        public bool UseRim
        {
            get
            {
                return useRim;
            }

            set
            {
                useRim = value;
            }
        }

        /// <summary>
        /// Gets or sets the rim height multiplier.
        /// </summary>
        [Parameter(0.2f, 0f, 2f)]
        public float RimHeight
        {
            get
            {
                return rimHeight;
            }

            set
            {
                rimHeight = value;
            }
        }

        /// <summary>
        /// Gets or sets the rim width.
        /// </summary>
        [Parameter(0.08f, 0.001f, 1f)]
        public float RimWidth
        {
            get
            {
                return rimWidth;
            }

            set
            {
                rimWidth = value;
            }
        }

        /// <summary>
        /// Gets or sets the rim offset.
        /// </summary>
        [Parameter(0f, -1f, 1f)]
        public float RimOffset
        {
            get
            {
                return rimOffset;
            }

            set
            {
                rimOffset = value;
            }
        }

        #endregion

        #region Gizmo

        // The 3D gizmo works in a space whose Y runs opposite to the image space used by Y, so the
        // hit is flipped here; e.g. a hit at 0.2 stores Y = 0.8.
        internal override void GizmoHit(Vector3 hit)
        {
            // The hit is stored as given, with no clamp to the 0..1 parameter range, so a drag off
            // the terrain leaves the center outside the image.
            X = hit.X;
            Y = 1f - hit.Y;
        }

        // This must stay the exact inverse of GizmoHit: flipping Y in one and not the other would
        // make the handle jump on every drag.
        internal override Vector3 GetGizmoPosition()
        {
            return new Vector3(X, 1f - Y, 0f);
        }

        // The 2D gizmo already works in image space, so unlike GizmoHit no Y flip is applied, and
        // its rotation and scale are written as well.
        internal override void Gizmo2DHit(Vector3 hit, float rotate = 0, float scale = 1)
        {
            X = hit.X;
            Y = hit.Y;
            Rotation = rotate;
            // Only the uniform Scale is written, so with Uniform off a 2D scale drag has no
            // visible effect until Uniform is turned back on.
            Scale = scale;
        }

        // Unlike GetGizmoPosition, Y is returned unflipped; this must match Gizmo2DHit, not the 3D
        // pair.
        internal override Vector3 Gizmo2DPosition()
        {
            return new Vector3(X, Y, 0f);
        }

        // X holds rotation in degrees and Y the uniform scale, the same order Gizmo2DHit takes
        // them back in.
        internal override Vector2 GizmoRotateScale()
        {
            return new Vector2(Rotation, Scale);
        }

        #endregion

        #region Build

        // Builds the heightfield in three steps: resolve the scale, gather placement and outline
        // settings into a geometry, gather height and edge settings into a profile, then generate
        // and commit the result.
        internal override void Build()
        {
            // With Uniform on, Scale overrides both axes and ScaleX and ScaleY are ignored; e.g.
            // Scale 0.5 with ScaleX 1.2 still gives 0.5 by 0.5.
            var scaleX = Uniform ? Scale : ScaleX;
            var scaleY = Uniform ? Scale : ScaleY;

            // Values pass through with no checks here, so any range a property's Parameter
            // attribute declares is the only limit they get before generation.
            var geometry = new ShapeGeometry
            {
                Type = Geometry,
                ScaleX = scaleX,
                ScaleY = scaleY,
                Rotation = Rotation,
                CenterX = X,
                CenterY = Y,
                InnerRadius = InnerRadius,
                Roundness = Roundness,
                CrossThickness = CrossThickness,
                Irregularity = Irregularity,
                Sides = Sides,
                Seed = Seed,
                ArcStart = ArcStart,
                ArcSweep = ArcSweep
            };

            // Both Profile and InteriorProfile with their powers are passed on; which of them
            // takes effect for a given mode is left to the generator.
            var profile = new ShapeProfile
            {
                Mode = Mode,
                Height = Height,
                Offset = Offset,
                OutlineThickness = OutlineThickness,
                ShellInnerRadius = ShellInnerRadius,
                Edge = Edge,
                Softness = Softness,
                EdgeProfile = EdgeProfile,
                EdgePower = EdgePower,
                Profile = Profile,
                ProfilePower = ProfilePower,
                InteriorProfile = InteriorProfile,
                InteriorProfilePower = InteriorProfilePower,
                ContourSpacing = ContourSpacing,
                ContourThickness = ContourThickness,
                ContourPhase = ContourPhase,
                UseBevel = UseBevel,
                Bevel = Bevel,
                UseRim = UseRim,
                RimHeight = RimHeight,
                RimWidth = RimWidth,
                RimOffset = RimOffset
            };

            // Only the X resolution is passed, so the output is generated as a square at that
            // size; a non-square resolution would not be honored here.
            Commit(ShapeGenerator.Generate(context.Resolution.X, geometry, profile), true, true);
        }

        #endregion
    }
}
