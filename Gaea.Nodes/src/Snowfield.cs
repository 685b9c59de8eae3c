/*
 * Runs a snow simulation over several passes (cascades) and outputs the snow-covered terrain, a
 * map of how far it moved from the input, and accumulated mass and heap masks. Build seeds the
 * generator from Seed and, on each cascade, feeds the previous cascade's height result back into
 * the simulation at a higher snow level with per-pass randomized settings. After the loop it
 * reshapes the terrain: heaping from the thickness of the snow, optional flows, optional ground
 * texture. GetCustomColorMap builds a display map from either the input terrain or the heap mask.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;
using Serilog;


namespace DalsaTec.Gaea.Nodes
{
    [Family("Snow")]
    [Name("Snowfield")]
    [ShortCode("sf")]
    [Toolbox(NodeCategory.Land)]
    [Classification(Classification.Unstable)]
    [CustomColorization]
    [Accumulator(AccummulationType.Surface)]
    public class Snowfield : Node
    {
        /// <summary>
        /// Replaced with a generator seeded from Seed at the start of every Build, so one Seed
        /// always gives the same sequence of randomized values. Every Randomize call draws from it,
        /// so reordering those calls changes the output.
        /// </summary>
        private XorShift64Star r = new XorShift64Star(0);

        [Group("Snow")]
        [Parameter(6f, 1f, 50f)]
        public int Cascades { get; set; } = 6;

        [Parameter(0.25f, 0f, 1f)]
        public float Duration { get; set; } = 0.25f;

        [Parameter(0.35f, 0f, 1f)]
        public float Intensity { get; set; } = 0.35f;

        [Parameter(false, 0f, 1f)]
        public bool TaperSnowfall { get; set; }

        [Parameter(0.25f, 0f, 1f)]
        public float TaperAmount { get; set; } = 0.25f;

        [Parameter(0.25, 0f, 1f)]
        [Name("Settle Duration")]
        public float SettleThaw { get; set; } = 0.25f;

        [Parameter(0f, 0f, 1f)]
        public float Melt { get; set; }

        [Parameter(0f, 0f, 1f)]
        public float SnowLine { get; set; }

        [Group("Advanced")]
        [Parameter(38f, 0f, 90f)]
        [Name("Slip-off angle")]
        public float SlipOffAngle { get; set; } = 38f;

        [Parameter(12f, 0f, 30f)]
        [Name("Adhered snow mass")]
        public float AdheredSnowMass { get; set; } = 12f;

        [Parameter(false, 0f, 1f)]
        public bool Flows { get; set; }

        [Parameter(0.25f, 0f, 1f)]
        public float FlowsDepth { get; set; } = 0.25f;

        [Parameter(Parameters.Seed)]
        public int Seed { get; set; } = Global.GetRandomSeed();

        [Parameter(false, 0f, 1f)]
        public bool SharpBuildup { get; set; }

        [Parameter(false, 0f, 1f)]
        public bool AlternateSnowfall { get; set; }

        [Parameter(0f, 0f, 1f)]
        public float SurfaceDetails { get; set; }

        [Parameter(Parameters.List, GradientDirection.X, 0f, 1f)]
        public GradientDirection Direction { get; set; }

        internal override void UpdateUI()
        {
            // The FlowsDepth control is shown only while Flows is on, and TaperAmount only while
            // TaperSnowfall is on.
            VisibilityTable[PARM_FlowsDepth] = Flows;
            VisibilityTable[PARM_TaperAmount] = TaperSnowfall;
        }

        public Snowfield()
        {
            Name = NAME_SNOWFIELD;

            Ports.Add(new(PORT_INPUT, PortType.Out));
            Ports.Add(new(PORT_AREAMASK, PortType.Out));
            Ports.Add(new("Mass", PortType.Out));
            Ports.Add(new(PORT_HASHMASK, PortType.Out));
        }

        internal override void Build()
        {
            var elevation = ExtractData(In);
            RenderAsMask(RENDERS_AS_MASK == 1);

            int gradientAngle;
            // Maps the direction to a gradient angle: X gives 0, Inverted_X gives 180, Y gives
            // 270, and any other value falls back to 0.
            switch (Direction)
            {
                case GradientDirection.X: gradientAngle = 0; break;
                case GradientDirection.Inverted_X: gradientAngle = 180; break;
                case GradientDirection.Y: gradientAngle = 270; break;
                default: gradientAngle = 0; break;
            }

            var shapedTerrain = elevation.Copy();
            Map? gradient = null;

            // The gradient is added before the simulation and subtracted again after the loop, so
            // it is kept in a variable for that second step.
            if (Direction > GradientDirection.Disabled)
            {
                gradient = Gradients.LinearGradient(context.Resolution, gradientAngle);
                shapedTerrain += gradient;
            }

            // mass and heap masks
            var mass = new Map(context.Resolution);
            // The mass map is cleared and the heap map copied from it, so both accumulators start
            // empty at the working resolution.
            mass.Clear();
            var heap = mass.Copy();

            // snow map that will be eroded
            var snow = elevation.Copy();

            r = new XorShift64Star(Seed);
            // With SnowLine 0 and 6 cascades the step is 1/6, so the snow levels run 0, 0.167 …
            // 0.833. With AlternateSnowfall the step is SnowLine/Cascades instead.
            var elevationStep = (AlternateSnowfall ? SnowLine : 1 - SnowLine) / Cascades;
            // The offset is later scaled by (Cascades - cs)/Cascades, so tapering weakens
            // linearly. With TaperAmount 0.25 and 6 cascades it is 75 at cascade 0 and 12.5 at
            // cascade 5. The divisor never reaches zero, because cs stays below Cascades.
            var taperingOffset = TaperSnowfall ? 300f * TaperAmount : 0;
            for (var cs = 0; cs < Cascades; cs++)
            {
                Log.Information("Cascade "+cs+"/"+ Cascades);
                var elevationAboveSeaLevel = SnowLine + elevationStep * cs;
                // The phase varies by up to 19% around the current snow level and shifts the last
                // warp argument (181 - phase).
                var phase = Randomize(elevationAboveSeaLevel, 0.19f);

                using var noiseElevation = Warps.FractalWarp(snow.WarpBorderNormalized(elevationAboveSeaLevel), 2, 2, true, 0, WarpNoiseType.Perlin, 2, 13, 2, false, 1, 0, EdgeBehaviour.None, Seed + cs, null, 0, 141, 181 - phase);
                var snowOutputs = Simulations.Snow(shapedTerrain, Randomize(Duration), Randomize(1 - Intensity - taperingOffset / (Cascades / (float)(Cascades - cs))), Randomize(SettleThaw), Randomize(Melt), 0, true, 298, 500, Randomize(SlipOffAngle), Randomize(AdheredSnowMass), Randomize(1, 0.1f), noiseElevation);

                mass = mass.Blend(snowOutputs[Simulations.SNOW_OUT_MASS_MAP], CellMathOperator.Add);
                // Both masks sum over all cascades. The model height map is copied before the loop
                // disposes every output, because the next cascade builds on it.
                heap = heap.Blend(snowOutputs[Simulations.SNOW_OUT_HEAP_MAP], CellMathOperator.Add);

                // copy to next cascade iteration
                shapedTerrain = snowOutputs[Simulations.SNOW_OUT_MODEL_HEIGHT_MAP].Copy();

                // free up resources
                foreach (var snowOutput in snowOutputs)
                    snowOutput.Dispose();
            }

            if (Direction > GradientDirection.Disabled)
            {
                shapedTerrain -= gradient!;
            }
            
            // This delta is the snow added by the cascades. Remapped, shaped, inverted and
            // blurred, it becomes the thickness mask that weights the heap blend below.
            var delta = shapedTerrain - elevation;

            // snowBlanket
            var thickness = Shapers.PostShaper(CoreMath.Remap(delta)).Invert().Blur(1);

            // snowHeap
            var buildup = Profiles.Recurve(shapedTerrain, 1, 2, false, false, 99);
            // SharpBuildup applies the same recurve a second time for a sharper buildup profile.
            if (SharpBuildup)
            {
                buildup = Profiles.Recurve(buildup, 1, 2, false, false, 99);
            }
            // The thickness mask weights the blend between the simulated terrain and the recurved
            // buildup.
            shapedTerrain = Blenders.Blend(shapedTerrain, buildup, thickness);


            // flows    
            if (Flows)
            {
                // Classic erosion runs on a copy, with a copy of the thickness map as its mask, so
                // neither shapedTerrain nor thickness is changed by it. The erosion depth is 300
                // times FlowsDepth.
                var flows = Erosions.Classic(shapedTerrain.Copy(), 25, 99, FlowsDepth, 300f * FlowsDepth, 0, 0, true, Erosions.DEFAULT_CONDUCTANCE, Erosions.DEFAULT_INERTIA, Erosions.DEFAULT_PROFILE_SIZE_PERCENT, 0, 0, 0, AreaEffect.Global, BiasType.None, 103, false, Seed, true, false, thickness.Copy())[Erosions.CLASSIC_OUT_HEIGHT];
                // This mask comes from the terrain itself (GraphicEQ, inverted, blurred), so the
                // eroded result is blended in only where the mask allows.
                var flowsMask = Shapers.PostShaper(Profiles.GraphicEQ(shapedTerrain, 0, 1, 1, 1).Invert().Blur(3)); 
                flows = Blenders.Blend(shapedTerrain, flows, flowsMask);
                
                // discard initial sim result
                shapedTerrain = flows;
            }

            // Ground Texture
            if (SurfaceDetails > 0) 
            {
                // Applied only when SurfaceDetails is above zero, with the mono default ground
                // style.
                shapedTerrain = Migrated.GroundTextureProcess(shapedTerrain, GroundStyle.MonoDefault, SurfaceDetails,0f) ;
            }

           
            // apply delta
            var final = elevation + (shapedTerrain - elevation);
            // The area mask output receives this difference between the final terrain and the
            // input.
            var finalDelta = final - elevation;

            // Commits the main terrain, then the delta, the summed mass and the summed heap maps
            // to their named ports.
            base.Commit(final);
            base.Commit(PORT_AREAMASK, finalDelta);
            base.Commit("Mass", mass);
            base.Commit(PORT_HASHMASK, heap);
        }

        internal float Randomize(float f, float range = 0.25f)
        {
            // Returns a random value within ±range of f. For example, Randomize(38) lies between
            // 28.5 and 47.5, and Randomize(1, 0.1f) between 0.9 and 1.1.
            return r.NextFloat(f - f * range, f + f * range);
        }

        internal override Map? GetCustomColorMap()
        {
            // When an input terrain is connected, the displayed map is blended over it.
            var input = context[this, PORT_INPUT];
            using var inputMap = input != null ? ExtractData(input) : null;

            if (inputMap != null)
            {
                return Blenders.Blend(inputMap, context[Id, DisplayedMap]?.Data)!;
            }

            // With no input terrain, the heap (hash) map is used instead, and null is returned
            // when it is absent.
            var mask = context[Id, DISPLAYEDMAP_HASHDATAMAP]?.Data;
            if (mask == null)
            {
                return null;
            }

            var m = mask.Copy();
            if (m == null)
            {
                return null;
            }
            // The copy is normalized with the values 1 and 114/255, so the stored hash data is not
            // altered.
            return Adjustments.Normalize(m, 1, 114f / 255f);
        }

    }
}
