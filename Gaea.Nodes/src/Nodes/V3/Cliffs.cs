/*
 * Turns the node's input heightfield into cliff terrain through one of three fixed pipelines,
 * chosen by Type. The public properties only store and return their backing fields. Build takes
 * In.GetCopy() as the base map, runs the matching chain of engine warps, slope blurs, terraces and
 * strata, and hands the last map to Commit. UpdateUI reads the same Type to fill VisibilityTable,
 * so the controls on screen follow the branch Build will take. Every random stage draws its seed
 * from Seed plus a pooled offset, so one Seed value reproduces every noise stage of a branch
 * together.
 */
using System;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes.Nodes.V3 {
    /// <summary>
    /// Node subclass that has no state beyond the parameter fields below; all terrain work happens
    /// in Build and all UI work in UpdateUI.
    /// </summary>
    [NewAttribute(NewNodeType.New)]
    [NameAttribute("Cliffs")]
    [ClassificationAttribute(Classification.Surface)]
    [FamilyAttribute("Surface")]
    [ShortCodeAttribute("clf")]
    [ToolboxAttribute(NodeCategory.V3)]
    /// <summary>
    /// Cliffs operator for the V3 engine.
    /// </summary>
    public class Cliffs : Node
    {
        /// <summary>
        /// Field initializers run before this body, so every parameter already holds its starting
        /// value when the display name is set here from the string pool.
        /// </summary>
        public Cliffs() {
            Name = StringPool.Get(7285);
        }

        //Parameters
        float sizeigneous = ConstantPool.Float(107);
        float sizesandstone = ConstantPool.Float(2);
        float sizeoceanic = ConstantPool.Float(2);
        float depth = ConstantPool.Float(76);
        float gap = ConstantPool.Float(2);
        /// <summary>
        /// type, sandstone, perpendicular and direction have no initializer, so a new node starts
        /// with the enum's zero value, both switches false and a Direction of 0.
        /// </summary>
        CliffType type;
        bool sandstone;
        bool perpendicular;
        int direction;
        int seed = Global.GetRandomSeed();

        /// <summary>
        /// Type selects which of the three if blocks in Build runs and which VisibilityTable
        /// entries UpdateUI turns on; the setter only stores the value and triggers nothing itself.
        /// </summary>
        [IsPrimeAttribute]
        /// <summary>
        /// The type of cliff to create.
        /// </summary>
        [ParameterAttribute(Parameters.ComboBox | Parameters.InitOnChangeWithGraphUpdate, CliffType.Oceanic, 0, 1)]
        public CliffType Type { get { return type; } set { type = value; } }

        /// <summary>
        /// All three size properties carry the same display name. Build reads SizeIgneous only in
        /// the igneous branch, where it becomes the slope-blur amount through ValueMapping.MapSize.
        /// </summary>
        [NameAttribute("Size")]
        [ParameterAttribute(0.5f, 0f, 1f)]
        /// <summary>
        /// The size of cliffs on igneous rocks.
        /// </summary>
        public float SizeIgneous {
            get { return sizeigneous; }
            set { sizeigneous = value; }
        }

        /// <summary>
        /// Read only by the sandstone branch, where ValueMapping.MapAmount turns it into the
        /// Stratify size.
        /// </summary>
        [NameAttribute("Size")]
        [ParameterAttribute(0.5f, 0f, 1f)]
        /// <summary>
        /// The size of cliffs on sedimentary rocks.
        /// </summary>
        public float SizeSandstone {
            get { return sizesandstone; }
            set { sizesandstone = value; }
        }

        /// <summary>
        /// Read only by the oceanic branch, where it is first scaled into scaledSize and then
        /// drives the Cell3D size and the strata or terrace sizes.
        /// </summary>
        [NameAttribute("Size")]
        [ParameterAttribute(0.5f, 0f, 1f)]
        /// <summary>
        /// The size of cliffs on oceanic rocks.
        /// </summary>
        public float SizeOceanic {
            get { return sizeoceanic; }
            set { sizeoceanic = value; }
        }

        /// <summary>
        /// Unused by the igneous branch. The sandstone branch passes it through
        /// ValueMapping.MapAmount before scaling, while the oceanic branch multiplies the raw value
        /// by a pooled factor.
        /// </summary>
        [ParameterAttribute(0.5f, 0f, 1f)]
        /// <summary>
        /// The depth of the cliffs.
        /// </summary>
        public float Depth {
            get { return depth; }
            set { depth = value; }
        }

        /// <summary>
        /// Unused by the igneous branch. In the sandstone branch it is the Level argument that
        /// shapes the displacement mask. In the oceanic branch it scales the Cell3D gap and, when
        /// Sandstone is off, the size of the second terrace layer.
        /// </summary>
        [ParameterAttribute(0.5f, 0f, 1f)]
        /// <summary>
        /// The gap between cliffs.
        /// </summary>
        public float Gap {
            get { return gap; }
            set { gap = value; }
        }

        /// <summary>
        /// Read only inside the oceanic branch. When true, both cliff layers come from
        /// Core.Layering.Stratify; when false, both come from Profiles.ComplexTerraces.
        /// </summary>
        [ParameterAttribute(false, 0f, 1f)]
        /// <summary>
        /// Switches the layering method used for oceanic cliffs.
        /// </summary>
        public bool Sandstone {
            get { return sandstone; }
            set { sandstone = value; }
        }

        /// <summary>
        /// Read only by the oceanic branch, where it swaps the X and Z parts of the cell direction
        /// vector.
        /// </summary>
        [ParameterAttribute(false, 0f, 1f)]
        /// <summary>
        /// If enabled, the cliff orientation is turned perpendicular.
        /// </summary>
        public bool Perpendicular {
            get { return perpendicular; }
            set { perpendicular = value; }
        }

        /// <summary>
        /// Passed to DistanceRT, FractalTerrace and every Stratify or ComplexTerraces call in all
        /// three branches. The oceanic branch also adds a pooled offset to it for its second layer,
        /// so the two layers cross at an angle.
        /// </summary>
        [ParameterAttribute(0f, 0f, 360f)]
        /// <summary>
        /// The orientation of the cliffs.
        /// </summary>
        public int Direction {
            get { return direction; }
            set { direction = value; }
        }
        /// <summary>
        /// Each branch adds a different pooled offset to this value per stage, so the stages get
        /// distinct random streams that still change together when Seed changes.
        /// </summary>
        [ParameterAttribute(Parameters.Seed)]
        /// <summary>
        /// The initial seed value for random number generation.
        /// </summary>
        public int Seed { get { return seed; } set { seed = value; } }

        /// <summary>
        /// Updates the visibility of user interface elements in the Cliffs node based on the current type.
        /// </summary>
        internal override void UpdateUI() {
            // Igneous
            VisibilityTable[StringPool.Get(6394)] = (int)Type == ConstantPool.Int(3);

            // Each VisibilityTable entry is keyed by a pooled control name and set to a bool. The
            // first two tests repeat the exact integer comparisons that open Build's igneous and
            // sandstone branches.
            VisibilityTable[StringPool.Get(6283)] = (int)Type == ConstantPool.Int(1);

            // Oceanic
            VisibilityTable[StringPool.Get(7089)] = (int)Type == ConstantPool.Int(0);

            VisibilityTable[StringPool.Get(6986)] = (int)Type == ConstantPool.Int(0);

            VisibilityTable[StringPool.Get(26052)] = (int)Type == ConstantPool.Int(0);

            // Both sides are cast to uint, so a negative Type value wraps to a huge number and
            // fails the test. For example, -1 becomes 4294967295, which exceeds any small bound,
            // so only values from zero up to the pooled bound make these two controls visible.
            VisibilityTable[StringPool.Get(26070)] = (uint)(int)Type <= (uint)ConstantPool.Int(1);

            VisibilityTable[StringPool.Get(26074)] = (uint)(int)Type <= (uint)ConstantPool.Int(1);
        }
        /// <summary>
        /// Constructs the cliffs by applying various transformations and filters based on the specified type.
        /// </summary>
        /// <remarks>The Build method processes the input data according to the specified Type, applying
        /// a series of operations to simulate different cliff formations. The resulting map is committed to the
        /// context.</remarks>
        internal override void Build() {
            // Three separate if blocks follow, not an else-if chain. Each block ends in its own
            // Commit, and a Type that passes none of the three tests leaves Build without
            // committing anything.
            Map source = In.GetCopy();

            // Igneous
            if ((int)Type == ConstantPool.Int(3))
            {
                // Builds a rounded distance field from source, oriented by Direction, then warps
                // it with billowy fractal noise and static edges. The result, igneousMap, is the
                // base that both terrace and steps are derived from.
                Map igneousMap = Warps.FractalWarp(Morph.DistanceRT(source, 
                                                                    DistanceRTStyle.Round, 
                                                                    ConstantPool.Int(2), 
                                                                    ConstantPool.Float(0), 
                                                                    Direction, 
                                                                    ConstantPool.Float(0), 
                                                                    ConstantPool.Float(5),
                                                                    ConstantPool.Float(0), 
                                                                    ConstantPool.Int(0) != 0, 
                                                                    ConstantPool.Int(0) != 0, 
                                                                    Seed), 
                                                   ConstantPool.Float(19), 
                                                   ConstantPool.Float(76), 
                                                   ConstantPool.Int(1) != 0, 
                                                   ConstantPool.Float(0), 
                                                   WarpNoiseType.Billowy, 
                                                   ConstantPool.Float(2),
                                                   ConstantPool.Int(13), 
                                                   ConstantPool.Float(2), 
                                                   ConstantPool.Int(0) != 0, 
                                                   ConstantPool.Int(1), 
                                                   IterativeWarpMode.PreWarp, 
                                                   EdgeBehaviour.StaticEdges,
                                                   Seed + ConstantPool.Int(1), 
                                                   null, 
                                                   ConstantPool.Float(0), 
                                                   ConstantPool.Float(88), 
                                                   ConstantPool.Float(106));

                // The same map is passed as both input and guide, so the blur follows igneousMap's
                // own slopes and softens it into the terrace base.
                Map terrace = SlopeBlurCore.Blur(igneousMap,
                                                igneousMap,
                                                ConstantPool.Float(76),
                                                ConstantPool.Int(1),
                                                ConstantPool.Float(0),
                                                ConstantPool.Float(5),
                                                ConstantPool.Int(0) != 0,
                                                SlopeWindow.Diamond,
                                                SlopeQuality.Dense,
                                                SlopeAntialiasing.Disabled);

                // FractalTerrace returns an indexable set, and only its first map is kept. That
                // map, steps, serves only as the slope guide for the two blurs that follow.
                Map steps = Profiles.FractalTerrace(igneousMap,
                                                          null,
                                                          ConstantPool.Float(380),
                                                          ConstantPool.Int(13),
                                                          ConstantPool.Float(381),
                                                          ConstantPool.Float(0),
                                                          Seed + ConstantPool.Int(1), 
                                                          ConstantPool.Int(0) != 0,
                                                          ConstantPool.Int(6),
                                                          ConstantPool.Float(0),
                                                          ConstantPool.Float(382),
                                                          ConstantPool.Float(0), 
                                                          ConstantPool.Float(0),
                                                          ConstantPool.Float(72),
                                                          ConstantPool.Int(0) != 0, 
                                                          ConstantPool.Int(0) != 0, 
                                                          ConstantPool.Int(1) != 0, 
                                                          ConstantPool.Float(2), 
                                                          Seed + ConstantPool.Int(3), 
                                                          Direction, 
                                                          ConstantPool.Float(113),
                                                          ConstantPool.Float(113),
                                                          ABCD.A)[ConstantPool.Int(0)];

                // SizeIgneous reaches the pipeline only as ValueMapping.MapSize times one pooled
                // factor. The same product is the blur amount here, in step1a and in step4, so the
                // one slider scales all three blurs together. The blurred result is merged back
                // over terrace.
                Map step1 = Core.Blend.Merge(terrace, SlopeBlurCore.Blur(terrace,
                                                                            steps,
                                                                            ValueMapping.MapSize(SizeIgneous) * ConstantPool.Float(383), 
                                                                            ConstantPool.Int(1), 
                                                                            ConstantPool.Float(88), 
                                                                            ConstantPool.Float(5),
                                                                            ConstantPool.Int(0) != 0,
                                                                            SlopeWindow.Diamond,
                                                                            SlopeQuality.Dense,
                                                                            SlopeAntialiasing.Disabled));

                // The blur starts from step1 but is still guided by steps. Its result is merged
                // with terrace rather than step1, so the unblurred terrace remains the merge base
                // for both passes.
                Map step1a = Core.Blend.Merge(terrace, SlopeBlurCore.Blur(step1,
                                                                   steps,
                                                                   ValueMapping.MapSize(SizeIgneous) * ConstantPool.Float(383),
                                                                   ConstantPool.Int(1),
                                                                   ConstantPool.Float(384),
                                                                   ConstantPool.Float(385),
                                                                   ConstantPool.Int(0) != 0,
                                                                   SlopeWindow.Diamond,
                                                                   SlopeQuality.Dense,
                                                                   SlopeAntialiasing.Disabled));

                // Warps step1a with billowy noise and static edges, using its own seed offset so
                // the pattern differs from the first warp.
                Map step2 = Warps.FractalWarp(step1a, 
                                              ConstantPool.Float(2), 
                                              ConstantPool.Float(2), 
                                              ConstantPool.Int(1) != 0,
                                              ConstantPool.Float(0), 
                                              WarpNoiseType.Billowy, 
                                              ConstantPool.Float(2),
                                              ConstantPool.Int(13), 
                                              ConstantPool.Float(2), 
                                              ConstantPool.Int(0) != 0, 
                                              ConstantPool.Int(1), 
                                              IterativeWarpMode.PreWarp, 
                                              EdgeBehaviour.StaticEdges,
                                              Seed + ConstantPool.Int(2),
                                              null, ConstantPool.Float(0), 
                                              ConstantPool.Float(88), 
                                              ConstantPool.Float(106));

                // Merges step2 with a second warp of itself under another seed offset, layering
                // two differently distorted copies of the same surface.
                Map step3 = Core.Blend.Merge(step2, Warps.FractalWarp(step2,
                                                               ConstantPool.Float(2),
                                                               ConstantPool.Float(2),
                                                               ConstantPool.Int(1) != 0,
                                                               ConstantPool.Float(0), 
                                                               WarpNoiseType.Billowy, 
                                                               ConstantPool.Float(2),
                                                               ConstantPool.Int(13),
                                                               ConstantPool.Float(2),
                                                               ConstantPool.Int(0) != 0,
                                                               ConstantPool.Int(1), 
                                                               IterativeWarpMode.PreWarp, 
                                                               EdgeBehaviour.StaticEdges,
                                                               Seed + ConstantPool.Int(5),
                                                               null,
                                                               ConstantPool.Float(0),
                                                               ConstantPool.Float(88),
                                                               ConstantPool.Float(106)));

                // A second self-guided slope blur, sized by the same SizeIgneous product, smooths
                // the surface along its own slopes.
                Map step4 = SlopeBlurCore.Blur(step3,
                                               step3,
                                               ValueMapping.MapSize(SizeIgneous) * ConstantPool.Float(383),
                                               ConstantPool.Int(1),
                                               ConstantPool.Float(88), 
                                               ConstantPool.Float(19),
                                               ConstantPool.Int(0) != 0,
                                               SlopeWindow.Diamond,
                                               SlopeQuality.Dense,
                                               SlopeAntialiasing.Disabled);

                // Resolution-independent median filter at Ultra quality; its output, step5, is the
                // igneous result.
                Map step5 = (Engine.SyclFunctions.MedianFilter.ResolutionIndependent(step4,
                                                                        ConstantPool.Int(1),
                                                                        Engine.SyclFunctions.MedianFilter.MedianQuality.Ultra,
                                                                        ConstantPool.Int(1) != 0));

                // igneousMap, terrace and steps are not read after step1a, so they are released
                // before the commit.
                igneousMap.Dispose();
                terrace.Dispose();
                steps.Dispose();

                // Hands the final igneous map to the node output.
                Commit(step5, ConstantPool.Int(1) != 0, ConstantPool.Int(1) != 0);
            }

            // Sandstone
            if ((int)Type == ConstantPool.Int(1))
            {
                // Runs the river generator on a fresh copy of the input with its own seed offset.
                // Only Item1 of the returned tuple is kept, and as a copy.
                Map sandstoneMap = Waters.Rivers(In.GetCopy(),
                                                               null, 
                                                               ConstantPool.Int(88),
                                                               ConstantPool.Float(2),
                                                               ConstantPool.Float(386), 
                                                               ConstantPool.Float(82),
                                                               ConstantPool.Float(5), 
                                                               ConstantPool.Int(0), 
                                                               ConstantPool.Int(0) != 0,
                                                               Seed + ConstantPool.Int(1), 
                                                               ConstantPool.Int(0) != 0).Item1.Copy();

                // procedural_Noise1 masks source by the river map, softens it and levels it by
                // Gap. procedural_Noise2 is a softened, re-leveled copy used later as a blend
                // mask. Both using blocks dispose these maps once the Commit inside them has run.
                using (Map procedural_Noise1 = MapOps.Level(MapOps.Soften(Core.Blend.Mask(source, sandstoneMap)), Gap))
                using (Map procedural_Noise2 = MapOps.Soften(MapOps.Level(procedural_Noise1.Copy(), ConstantPool.Float(387))))
                {
                    // Displaces source by procedural_Noise1, with Depth mapped and scaled into the
                    // amount. The reassignment drops the only reference to the river map.
                    sandstoneMap = Core.Blend.Displace(source, procedural_Noise1, ValueMapping.MapAmount(Depth) * ConstantPool.Float(83));

                    // Cuts strata into the displaced surface, sized by SizeSandstone and oriented
                    // by Direction; only the first returned map is kept.
                    Map layered = Core.Layering.Stratify(sandstoneMap,
                                                         ConstantPool.Int(3),
                                                         ConstantPool.Int(11),
                                                         ValueMapping.MapAmount(SizeSandstone),
                                                         ConstantPool.Float(388),
                                                         ConstantPool.Float(389),
                                                         ConstantPool.Float(72),
                                                         Direction,
                                                         ConstantPool.Float(390),
                                                         Seed + ConstantPool.Int(3),
                                                         ConstantPool.Int(0) != 0,
                                                         ConstantPool.Float(0))[ConstantPool.Int(0)];

                    // Blends the displaced surface with its stratified version, using
                    // procedural_Noise2 as the mask for how much of each shows.
                    layered = Core.Masking.Combine(sandstoneMap, layered, procedural_Noise2);

                    // Commits from inside the using block, so the two noise maps are still alive
                    // while the result is handed over.
                    Commit(layered, ConstantPool.Int(1) != 0, ConstantPool.Int(1) != 0);
                }
            }

            // Oceanic
            if (Type == CliffType.Oceanic)
            {
                // Both parameters get the same pooled factor, so SizeOceanic and Gap scale the
                // cell noise in the same proportion.
                float scaledSize = ConstantPool.Float(1) * SizeOceanic;
                float scaledGap = ConstantPool.Float(1) * Gap;

                // Perpendicular swaps the first and third components and keeps the middle one. If
                // the off vector is (a, b, c), the on vector is (c, b, a), which turns the cell
                // pattern's orientation.
                Float3 dir = Perpendicular ? new Float3(ConstantPool.Float(393), ConstantPool.Float(392), ConstantPool.Float(391)) : new Float3(ConstantPool.Float(391), ConstantPool.Float(392), ConstantPool.Float(393));
                // 3D cellular noise at the context resolution, driven by source, with its size and
                // gap taken from the scaled parameters and its orientation from dir. Only the
                // first returned map is kept.
                Map procedural_Noise4 = Cellular3D.Cell3D(context.Resolution, source, source, 
                                                         scaledSize * ConstantPool.Float(394),
                                                         scaledGap * ConstantPool.Float(395),
                                                         ConstantPool.Float(5), ConstantPool.Float(5), ConstantPool.Float(5),
                                                         dir.X,
                                                         dir.Y,
                                                         dir.Z,
                                                         Seed + ConstantPool.Int(1),
                                                         ConstantPool.Int(0) != 0)[ConstantPool.Int(0)];

                // The same billowy warp as elsewhere, but with open edges and the unmodified Seed.
                // Relax then smooths the warped cell noise.
                Map procedural_Noise5 = MapOps.Relax(Warps.FractalWarp(procedural_Noise4,
                                                               ConstantPool.Float(2),
                                                               ConstantPool.Float(2),
                                                               ConstantPool.Int(1) != 0,
                                                               ConstantPool.Float(0),
                                                               WarpNoiseType.Billowy,
                                                               ConstantPool.Float(2),
                                                               ConstantPool.Int(13),
                                                               ConstantPool.Float(2),
                                                               ConstantPool.Int(0) != 0,
                                                               ConstantPool.Int(1),
                                                               IterativeWarpMode.PreWarp,
                                                               EdgeBehaviour.OpenEdges, 
                                                               Seed,
                                                               null,
                                                               ConstantPool.Float(0),
                                                               ConstantPool.Float(88),
                                                               ConstantPool.Float(106)));

                // Displaces source by the relaxed noise, with Depth multiplied directly by a
                // pooled factor, then normalizes the result.
                Map cliffs = MapOps.Normalize(Core.Blend.Displace(source, procedural_Noise5,
                       Depth * ConstantPool.Float(104)));

                // A first strata pass over the displaced cliffs, sized by scaledSize; its result
                // is smoothed below.
                Map cliffPreserve = Core.Layering.Stratify(cliffs,
                                                ConstantPool.Int(1),
                                                ConstantPool.Int(11),
                                                scaledSize * ConstantPool.Float(396),
                                                ConstantPool.Float(397),
                                                ConstantPool.Float(398),
                                                ConstantPool.Float(2),
                                                Direction,
                                                ConstantPool.Float(107), 
                                                Seed + ConstantPool.Int(3), 
                                                ConstantPool.Int(0) != 0, 
                                                ConstantPool.Float(106))[ConstantPool.Int(0)];

                // Declared without a value. Both branches of the if below assign sandstoneCliffs
                // and oceanicCliffs, which C# requires before the Merge reads them.
                Map sandstoneCliffs;
                
                Map oceanicCliffs;

                // Assigned only in the else branch, where it holds the copy passed to
                // ComplexTerraces.
                Map bump;

                // Starts null and is filled by SmoothKernel through its ref parameter.
                Map step1 = null;

                // Passes both maps by ref, with the kernel resolution taken from cliffPreserve.
                // Everything after this reads the smoothed output from step1.
                SmoothKernel.Run(new SmoothKernel.Settings { Resolution = cliffPreserve.Resolution, Strength = ConstantPool.Float(93) }, ref cliffPreserve, ref step1);

                if (this.Sandstone == true)
	            {
		                        // Strata layer oriented by Direction with seed offset five, sized
		                        // from scaledSize.
		                        sandstoneCliffs = MapOps.Normalize(Core.Layering.Stratify(step1,
                                                ConstantPool.Int(1),
                                                ConstantPool.Int(11),
                                                scaledSize * ConstantPool.Float(399),
                                                ConstantPool.Float(2),
                                                ConstantPool.Float(400),
                                                ConstantPool.Float(2),
                                                Direction,
                                                ConstantPool.Float(107), 
                                                Seed + ConstantPool.Int(5), 
                                                ConstantPool.Int(0) != 0, 
                                                ConstantPool.Float(106))[ConstantPool.Int(0)]);
                                        
                        // Uses the same arguments as the previous call except for a pooled offset
                        // added to Direction and a different seed, so the two layers run at an
                        // angle to each other.
                        oceanicCliffs = MapOps.Normalize(Core.Layering.Stratify(step1,
                                                ConstantPool.Int(1),
                                                ConstantPool.Int(11),
                                                scaledSize * ConstantPool.Float(399),
                                                ConstantPool.Float(2),
                                                ConstantPool.Float(400),
                                                ConstantPool.Float(2),
                                                Direction + ConstantPool.Int(233),
                                                ConstantPool.Float(107), 
                                                Seed + ConstantPool.Int(6), 
                                                ConstantPool.Int(0) != 0, 
                                                ConstantPool.Float(106))[ConstantPool.Int(0)]);
                }
	             else
	            {
                     // ComplexTerraces receives its own copy so that step1 remains available for
                     // the second layer.
                     bump = step1.Copy();
                     // Terrace layer sized from scaledSize and oriented by Direction; only the
                     // first returned map is kept, and it is then normalized.
                     sandstoneCliffs = MapOps.Normalize(Profiles.ComplexTerraces(bump,
                                                ConstantPool.Float(2),
                                                ConstantPool.Float(401),
                                                scaledSize * ConstantPool.Float(399),
                                                ConstantPool.Float(2),
                                                Direction,
                                                ConstantPool.Int(13), 
                                                Seed + ConstantPool.Int(5))[ConstantPool.Int(0)]);

                     // A separate copy for the second terrace call, for the same reason as bump.
                     Map bump1 = step1.Copy();
                     // Differs from the layer above in three ways: its size comes from scaledGap,
                     // its direction is offset, and it uses another seed. In this path, Gap sets
                     // the second layer's scale.
                     oceanicCliffs = MapOps.Normalize(Profiles.ComplexTerraces(bump1,
                                                ConstantPool.Float(2),
                                                ConstantPool.Float(401),
                                                scaledGap * ConstantPool.Float(399),
                                                ConstantPool.Float(2),
                                                Direction + ConstantPool.Int(233),
                                                ConstantPool.Int(13), 
                                                Seed + ConstantPool.Int(6))[ConstantPool.Int(0)]);
	            }

                 // Merges the two layers into a single surface and reuses step1 to hold it.
                 step1 = Core.Blend.Merge(sandstoneCliffs, oceanicCliffs);

                 // A final strata pass with fixed pooled strength and its own seed offset,
                 // oriented by Direction and normalized.
                 step1 = MapOps.Normalize(Core.Layering.Stratify(step1,
                                                 ConstantPool.Int(1), 
                                                 ConstantPool.Int(11), 
                                                 ConstantPool.Float(93), 
                                                 ConstantPool.Float(2),
                                                 ConstantPool.Float(0), 
                                                 ConstantPool.Float(2),
                                                 Direction,  
                                                 ConstantPool.Float(107),
                                                 Seed + ConstantPool.Int(7), 
                                                 ConstantPool.Int(0) != 0, 
                                                 ConstantPool.Float(106))[ConstantPool.Int(0)]);

                // Releases the oceanic intermediates that the committed map does not need.
                cliffPreserve.Dispose();
                procedural_Noise5.Dispose();
                sandstoneCliffs.Dispose();
                oceanicCliffs.Dispose();

                // Hands the final oceanic map to the node output.
                Commit(step1, ConstantPool.Int(1) != 0, ConstantPool.Int(1) != 0);
            }
        }
    }
}
