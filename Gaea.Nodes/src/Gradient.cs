/*
 * Builds a linear, radial, cone, hemisphere or pyramid gradient at the context resolution and
 * multiplies it by the main input when that is connected. X and Y give a normalized centre that
 * the gizmo methods read and write; the 3D gizmo uses a flipped Y and the 2D gizmo uses Y
 * unchanged. UpdateUI hides parameters and the gizmo for types that ignore them, and Build picks
 * the generator from Type.
 */
using System;
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using static DalsaTec.Gaea.Engine.Global;
using static DalsaTec.Gaea.Nodes.MapFunctions;

namespace DalsaTec.Gaea.Nodes
{
    [ShortCode("lg")]
    [Toolbox(NodeCategory.Basic)]
    [Classification(Classification.TerrainTool)]
    [Gizmo(GizmoType.Gradients)]
    [RequiresBaking]
    [Name("Gradient")]
    [Family("Gradient")]
    public class Gradient : Node
    {
        private GradientType adm = GradientType.Linear;
        private float adn = 1;
        private int ado = 0;
        private GradientEdgeBehaviour adp = GradientEdgeBehaviour.Reflect;
        private bool adq = false;
        private float adr = 1;
        private float ads = 0.5f;
        private float adt = 0.5f;

        public Gradient()
        {
            Name = "Gradient";
        }

        [IsPrime]
        [Parameter(Parameters.Enumerator)]
        public GradientType Type
        {
            get { return adm; }
            set { adm = value; }
        }

        [Parameter(1, 0, 4)]
        public float Scale
        {
            get { return adn; }
            set { adn = value; }
        }

        [Parameter(0, 0, 360)]
        public int Direction
        {
            get { return ado; }
            set { ado = value; }
        }

        [Parameter(Parameters.Behaviour)] [Name("Edge Behavior")]
        public GradientEdgeBehaviour Edge
        {
            get { return adp; }
            set { adp = value; }
        }

        [Parameter(false, 0, 1)]
        public bool Flatten
        {
            get { return adq; }
            set { adq = value; }
        }

        [Parameter(1, 0, 1)]
        public float Height
        {
            get { return adr; }
            set { adr = value; }
        }

        [Parameter(0.5f, 0, 1)]
        public float X
        {
            get { return ads; }
            set { ads = value; }
        }

        [Parameter(0.5f, 0, 1)]
        public float Y
        {
            get { return adt; }
            set { adt = value; }
        }

        /// <summary>
        /// The 3D gizmo measures Y the other way up, so it is stored as 1 - hit.Y, and
        /// GetGizmoPosition flips it back: a hit at Y 0.2 stores 0.8 and reports 0.2 again.
        /// </summary>
        internal override void GizmoHit(Vector3 hit)
        {
            X = hit.X;
            Y = 1 - hit.Y;
            Height = hit.Z;
        }

        /// <summary>
        /// 2D hits are clamped to 0..1 and the scale to 0..InfinityLimit, so dragging off the map
        /// cannot push the centre or height out of 0..1.
        /// </summary>
        internal override void Gizmo2DHit(Vector3 hit, float rotate = 0, float scale = 1)
        {
            X = Saturate(hit.X);
            Y = Saturate(hit.Y);
            Height = Saturate(hit.Z);
            Scale = Math.Clamp(scale, 0, InfinityLimit);
        }

        internal override Vector3 Gizmo2DPosition()
        {
            return new Vector3(X, Y, Height);
        }

        internal override Vector3 GetGizmoPosition()
        {
            return new Vector3(X, 1 - Y, Height);
        }

        /// <summary>
        /// Rotation is always reported as zero; only Scale is returned.
        /// </summary>
        internal override Vector2 GizmoRotateScale()
        {
            return new Vector2(0, Scale);
        }

        internal override void UpdateUI()
        {
            // Only Pyramid, Cone, Radial and Hemisphere use a centre point, so X, Y and the gizmo are shown
            // for those types alone.
            bool radialBased = (Type == GradientType.Pyramid || Type == GradientType.Cone || Type == GradientType.Radial || Type == GradientType.Hemisphere) ? true : false;
            VisibilityTable["X"] = radialBased;
            VisibilityTable["Y"] = radialBased;
            // Direction and Edge apply only to the linear gradient, and Flatten only to the
            // hemisphere.
            VisibilityTable["Direction"] = Type == GradientType.Linear;
            VisibilityTable["Edge"] = Type == GradientType.Linear;
            VisibilityTable["Flatten"] = Type == GradientType.Hemisphere;
            GizmoAllowed = radialBased;
        }

        internal override void Build()
        {
            var resolution = context.Resolution.X;
            Map result;
            switch (Type)
            {
                // The linear gradient is always centred on the map, ignoring X and Y, and it uses
                // Scale unclamped: Scale 2 at resolution 1024 gives a length of 2048.
                case GradientType.Linear:
                   result = Gradients.LinearGradient(resolution, resolution / 2, resolution / 2, Scale * resolution, Direction, Edge) * this.Height;
                    break;
                // Radial, cone and pyramid take pixel coordinates and a radius capped at the map
                // width by saturating Scale; at resolution 1024 with X 0.5 and Scale 0.25, the
                // centre is 512 and the radius 256.
                case GradientType.Radial:
                    result = Gradients.RadialGradient(resolution, resolution * X, resolution * Y, resolution * Scale.Saturate(), this.Height);
                    break;
                case GradientType.Cone:
                    result = Gradients.Cone(resolution, resolution * X, resolution * Y, resolution * Scale.Saturate(), this.Height);
                    break;
                // The hemisphere generator receives Scale, X and Y unconverted, together with the
                // Flatten flag.
                case GradientType.Hemisphere:
                    result = Gradients.Hemisphere(resolution, Scale, Height, X, Y, Flatten);
                    break;
                case GradientType.Pyramid:
                    result = Gradients.Pyramid(resolution, resolution * X, resolution * Y, resolution * Scale.Saturate(), Height);
                    break;
                // Any other type yields a copy of an empty map.
                default:
                    result = Map.Empty(true).Copy();
                    break;
            }
            
            if (In.IsConnected)
            {
                result *= In.Primary;
            }
            Commit(result);
        }
    }
}
