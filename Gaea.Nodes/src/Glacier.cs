/*
 * Turns an input heightfield into glacier ice inside a snow-accumulation mask. Build reads the
 * height from the first port and accumulation from the second, falling back to a generated snow
 * accumulation, and derives the mask from it. It then applies rough edges, flow breakage,
 * drift-noise ice, cracks, diagonal breakage and substructure in that fixed order, each step
 * reading the height the previous one left. It commits the height and the mask. UpdateUI only
 * toggles visibility, and GetCustomColorMap rebuilds the accumulation on its own for the colour
 * output.
 */
using System;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes
{
    [Family("Snow")]
    [Name("Glacier")]
    [Keywords("ice")]
    [ShortCode("gl")]
    [Toolbox(NodeCategory.Snow)]
    [Classification(Classification.Primary)]
    [CustomColorization]
    [UsesAccumulation]
    public class Glacier : Node
    {
        /// <summary>
        /// Port order matters: Build and GetCustomColorMap read the accumulation through Ins[1], so
        /// "Accumulation" must remain the second port added.
        /// </summary>
        public Glacier()
        {
            Name = "Glacier";
            Ports.Add(new Port("In", PortType.In));
            Ports.Add(new Port("Accumulation", PortType.Mask));
        }

        #region Field Members

        private float scale = 0.5f;
        private float scale2 = 0.5f;
        private float thickness = 0.8f;
        private float height = 0.2f;
        private int direction = 0;
        private float breakage = 0.5f;
        private bool roughEdges = false;
        /// <summary>
        /// Drawn once per instance. Build also uses Seed + 2 and Seed + 4, giving the diagonal and
        /// crack layers seeds distinct from the main noise.
        /// </summary>
        private int seed = Global.GetRandomSeed();
        private bool chipped = false;
        private bool secondaryBreakage = false;
        private bool diagonalBreakage = false;
        private int diagonalBreakageDirection = 0;
        private int breakageCount = 2;
        private bool flowBreakage = false;
        private bool extreme = false;
        private float flowBreakageDepth = 0.25f;
        private bool substructure = false;
        private float substructureDensity = 0.25f;
        private float substructureDepth = 0.25f;
        #endregion

        #region Properties


        /// <summary>
        /// Scale reaches the drift noise, the cracks and the substructure size range, so changing
        /// it moves all three.
        /// </summary>
        [Parameter(0.5f, 0f, 1f), Group("Glacier")]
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
        [Parameter(0.5f, 0f, 1f)]
        public float Scale2
        {
            get
            {
                return scale2;
            }
            set
            {
                scale2 = value;
            }
        }

        /// <summary>
        /// Build multiplies the ice noise by Thickness + 0.9, so even at 0 the factor is 0.9; the
        /// default 0.8 gives 1.7.
        /// </summary>
        [Parameter(0.8f, 0f, 4f)]
        public float Thickness
        {
            get
            {
                return thickness;
            }
            set
            {
                thickness = value;
            }
        }

        /// <summary>
        /// Scales the whole mask by 1 + Height, and so every masked layer and the committed Mask
        /// with it.
        /// </summary>
        [Parameter(0.2f, 0f, 1f),]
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
        /// Passed to the drift noise as Direction and Direction + 10, and to RockGenerators.Terraces as Direction.
        /// </summary>
        [Parameter(0, 0f, 360)]
        public int Direction
        {
            get
            {
                return direction;
            }
            set
            {
                direction = value;
            }
        }
        [Parameter(0.5, 0f, 1f)]
        public float Breakage
        {
            get
            {
                return breakage;
            }
            set
            {
                breakage = value;
            }
        }
        [Parameter(false, 0f, 1f)]
        public bool RoughEdges
        {
            get
            {
                return roughEdges;
            }
            set
            {
                roughEdges = value;
            }
        }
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
        /// Shown under the label "Smooth", but stored and passed to RockGenerators.Terraces as chipped.
        /// </summary>
        [Parameter(false, 0f, 1f), Group("Surface"), Name("Smooth")]
        public bool Chipped
        {
            get
            {
                return chipped;
            }
            set
            {
                chipped = value;
            }
        }

        [Parameter(false, 0f, 1f)]
        public bool SecondaryBreakage
        {
            get
            {
                return secondaryBreakage;
            }
            set
            {
                secondaryBreakage = value;
            }
        }
        [Separator, Parameter(false, 0f, 1f)]
        public bool DiagonalBreakage
        {
            get
            {
                return diagonalBreakage;
            }
            set
            {
                diagonalBreakage = value;
            }
        }
        [Parameter(0, 0f, 360)]
        public int DiagonalBreakageDirection
        {
            get
            {
                return diagonalBreakageDirection;
            }
            set
            {
                diagonalBreakageDirection = value;
            }
        }
        /// <summary>
        /// Used only when DiagonalBreakage is on, as the second argument to RockGenerators.Terraces.
        /// </summary>
        [Parameter(2, 2, 10)]
        public int BreakageCount
        {
            get
            {
                return breakageCount;
            }
            set
            {
                breakageCount = value;
            }
        }
        [Separator, Parameter(false, 0f, 1f)]
        public bool FlowBreakage
        {
            get
            {
                return flowBreakage;
            }
            set
            {
                flowBreakage = value;
            }
        }
        [Parameter(false, 0f, 1f)]
        public bool Extreme
        {
            get
            {
                return extreme;
            }
            set
            {
                extreme = value;
            }
        }
        [Parameter(0.25f, 0f, 1f)]
        public float FlowBreakageDepth
        {
            get
            {
                return flowBreakageDepth;
            }
            set
            {
                flowBreakageDepth = value;
            }
        }

        [Separator, Parameter(false, 0f, 1f)]
        public bool Substructure
        {
            get
            {
                return substructure;
            }
            set
            {
                substructure = value;
            }
        }
        [Parameter(0.25f, 0f, 1f)]
        public float SubstructureDensity
        {
            get
            {
                return substructureDensity;
            }
            set
            {
                substructureDensity = value;
            }
        }
        [Parameter(0.25f, 0f, 1f)]
        public float SubstructureDepth
        {
            get
            {
                return substructureDepth;
            }
            set
            {
                substructureDepth = value;
            }
        }
        #endregion

        /// <summary>
        /// Keys are the spaced display labels, not the property names. Each dependent option is
        /// visible only while its toggle is true.
        /// </summary>
        internal override void UpdateUI()
        {
            VisibilityTable["Diagonal Breakage Direction"] = DiagonalBreakage;
            VisibilityTable["Breakage Count"] = DiagonalBreakage;

            VisibilityTable["Extreme"] = FlowBreakage;
            VisibilityTable["Flow Breakage Depth"] = FlowBreakage;

            VisibilityTable["Substructure Density"] = Substructure;
            VisibilityTable["Substructure Depth"] = Substructure;
        }

        internal override void Build()
        {
            // Later steps change this map in place (height -= ...). The uncopied
            // In.Output(context) is read again for diagonal breakage and occlusion.
            Map height = In.Output(context).Copy();
            // The null-conditionals make acc null when the second port or its output is missing,
            // which triggers the fallback at context resolution.
            Map acc = Ins[1]?.Output(context)?.Copy();
            if (acc == null)
                acc = Texturize.GetAccumulation(AccumulatorType.Snow, context.Resolution, 0);

            // With the default Height 0.2, a normalized, inverted accumulation value of 0.5
            // becomes 0.6 in the mask.
            Map mask = MapMath.Inv(MapMath.Normalize(acc)) * (1 + Height);

            // The mask is warped before any use, so every masked layer and the committed Mask
            // share the roughened edge.
            if (RoughEdges)
                mask = Warps.FractalWarp(mask, 0.7f, 0.5f, true, 0f, WarpNoiseType.Perlin, 0.5f, 13, 0.5f, false, 1, IterativeWarpMode.None, EdgeBehaviour.Wrap, Seed, null, 0.0f, 88, 106);

            // This runs before the ice blend, so the ice is laid over the flow-cut height rather
            // than the raw input.
            if (FlowBreakage)
            {
                Map heightFlow;
                // Extreme only swaps the argument set. In both branches, element [1] of the
                // returned array is taken and limited by the mask.
                if (Extreme)
                    heightFlow = Erosions.PE(height, null, 0.25f, 1.25f, 0f, 0.9f, 0f, 0.8f, 0f, 0.7f, 0, 0.9f, 1f, 0.36f, 0f, Seed, 0, 0f, false)[1] * mask;
                else
                    heightFlow = Erosions.PE(height, null, 0.9f, 0.85f, 0f, 0.7f, 0f, 0.8f, 0f, 0.7f,  0, 0.9f, 1f, 0.36f, 0.53f, Seed, 0, 0f, false)[1] * mask;

                // The reshaped flow map is merged into height with FlowBreakageDepth as the
                // weight.
                heightFlow = Profiles.GraphicEQ(heightFlow, 0.25f, 0.0f, 0.25f, 0f, 0.25f, 0f, 1f);
                height = MapMath.Seed(height, heightFlow, FlowBreakageDepth);
            }

            // The width comes from Resolution.X only. Scale and Scale2 are each passed both raw
            // and through Formatter.TextScale.
            Map heightDiag = Noises.DriftNoise(
                context.Resolution.X, 1, 0.99f, Scale2, Formatter.TextScale(Breakage), Scale, Formatter.TextScale(Scale), Direction, Direction + 10, true, Seed);
            // Only element [0] of the returned array is used.
            Map noise = DalsaTec.Gaea.Nodes.Core.RockGenerators.Terraces(heightDiag, 2, 13, Formatter.TextScale(Scale2), 0.8f, 0f, 0.5f, Direction, 45, Seed, Chipped, 150)[0];
            noise *= mask;
            // Masking first means the thickness factor cannot add ice where the mask is zero.
            noise *= Thickness + 0.9f;
            height = MapMath.Blend(height, noise);

            // Cracks are masked and subtracted at half strength; where the mask is 0 the height is
            // unchanged.
            if(SecondaryBreakage) 
            {
                Map cr = Noises.Cracks(context.Resolution, 13, Scale, Seed + 4, 0.1f, 0.1f, 0.75f, 0.9f, 0.75f, CrackStyle.Normal, 0.9f);
                cr *= mask;
                height -= cr * 0.5f;
            }

            if (DiagonalBreakage)
            {
                // This works on the current height, which already holds the ice blend, using Seed
                // + 2.
                Map dx = DalsaTec.Gaea.Nodes.Core.RockGenerators.Terraces(height, BreakageCount, 13, 0.9f, 0.7f, 0, 0.7f, DiagonalBreakageDirection, 135, Seed + 2, false, 150)[0];
                height = MapMath.Div(height, dx);
                // After the division, the result is multiplied by the unmodified input rather than
                // by the working copy.
                height = MapMath.Mult(In.Output(context), height);
                dx.Dispose();
            }

            // The count is truncated: SubstructureDensity 0.25 gives 25 and any density below 0.01
            // gives 0. The size range runs from Scale to Scale + TextScale(Scale).
            if (Substructure)
            {
                Map structure = DalsaTec.Gaea.Nodes.Core.RockGenerators.ScatterRocks(
                    context.Resolution.X, 2, (int)(100 * SubstructureDensity), 
                    new Float2(Scale, Scale + Formatter.TextScale(Scale)), Seed) * mask;
                height = height + structure;

                // Occlusion is taken from a fresh copy of the input, not from the worked height,
                // then masked.
                Map structureOcc = MapMath.Blend(DalsaTec.Gaea.Nodes.Core.SurfaceMasks.Occlusion(In.Output(context).Copy(), 0.85f, 1, true), 1) * mask;
                // The additive weight is 0.95 * SubstructureDepth; the default 0.25 gives 0.2375.
                height = MapMath.Fx(BlendMode.Additive, 0.95f * SubstructureDepth, height, structureOcc);
                structureOcc.Dispose();
                structure.Dispose();
            }

            // The height goes out as the main output and the mask under "Mask". The mask reflects
            // Height and RoughEdges but none of the breakage steps.
            Commit(height, true, true);
            Commit("Mask", mask);
        }

        /// <summary>
        /// Repeats Build's accumulation fallback on its own, so the colour does not depend on Build
        /// having run. It leaves out the Height factor and the RoughEdges warp, so it can differ
        /// from the committed Mask.
        /// </summary>
        internal override Map GetCustomColorMap()
        {
            Map accum = Ins[1]?.Output(context)?.Copy();
            if (accum == null)
                accum = Texturize.GetAccumulation(AccumulatorType.Snow, context.Resolution, 0);
            
            return MapMath.Normalize(MapMath.Inv(MapMath.Normalize(accum))) * 0.9f;
        }
    }
}
