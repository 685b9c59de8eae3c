/*
 * Builds terrain heightmaps such as craters, mountains, ridged uplands, sand, canyons, plates and
 * rough ground by chaining the engine's noise generators, warps, blends, terrace profiles and
 * erosion. Ridge and Slump are the shared building blocks. Uplift, Mountain, MountainRange and
 * Rugged all call Ridge, and Rugged also calls Slump. Each sub-map gets its seed as Seed plus a
 * small fixed offset. Where a builder runs Erosions.PE, it keeps the first map of the returned
 * array and disposes the others, and it disposes many intermediate maps once the next step has
 * consumed them.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.Nodes
{
    internal static class Landscapes
    {
        /// <summary>
        /// Stamps one crater into the given heightmap and returns that same map. windowSize shrinks
        /// as Warp grows but never exceeds 0.5. For example, Warp 0.5 gives max(4, 2) = 4 and a
        /// window of 0.25, while any Warp at or below 0.25 gives max(≤2, 2) = 2 and a window of
        /// 0.5. The window's corner is (X, Y) minus half the window, so the window is centred on
        /// (X, Y).
        /// </summary>
        internal static Map Crater(Map heightmap, float Scale, float Depth, float Warp, int Seed, float X, float Y)
        {
            var craters = new Core.CraterField ( 23, Depth, Seed );

            float windowSize = 1.0f / MathF.Max ( Warp * 8, 2 );
            var canvas = new Core.CraterField.CraterCanvas ( heightmap, craters,
                                   new Vector2 ( X, Y ) - new Vector2 ( windowSize / 2 ),
                                   windowSize, 1, Seed );
            // Gives the canvas the heightmap's resolution before StampCraters uses ToField and
            // ToFieldLength.
            canvas.MapResolution = heightmap.Resolution;

            // The crater list holds one entry: the centre, (X, Y) mapped to pixels through
            // canvas.ToField, and a radius from the map width times Scale, mapped through canvas.ToFieldLength. The
            // input heightmap is handed to canvas and returned, not copied first.
            craters.StampCraters ( canvas, new List <(Vector2, float)> { ( canvas.ToField ( new Vector2 ( heightmap.Resolution.X * X, heightmap.Resolution.Y * Y ) ), canvas.ToFieldLength ( heightmap.Resolution.X * Scale ) ) } );

            return heightmap;
        }

        /// <summary>
        /// When map is null, a simplex noise map of the requested resolution is used as the base.
        /// The crater field is then stamped onto a copy, so the caller's map is left as it was.
        /// Density is multiplied by 16 and truncated toward zero, so Density 1.3 passes 20. The
        /// window is 1 / max(Scale, 2), so Scale 4 gives 0.25, and every Scale up to 2 gives 0.5,
        /// centred on (X, Y).
        /// </summary>
        internal static Map Craterfield(Map? map, Resolution resolution, float Scale = 1, float Density = 1, float Depth = 1f, float X = 0, float Y = 0, int Seed = 0)
        {
            // Convert input or empty to map of resolution
            if (map == null)
            {
                map = Noises.Simplex(resolution, 1);
            }
            Map output = ((Map) map).Copy();

            // Init craters
            var craters = new Core.CraterField((int) (Density * 16), Depth, Seed);

            float windowSize = 1.0f / MathF.Max(Scale, 2);
            craters.StampField(output, new Vector2(X, Y) - new Vector2(windowSize / 2), windowSize, 10);

            return output;
        }

        /// <summary>
        /// Chains four stages: a Ridge map, MixScale(0.2, 5), ComplexTerraces, and then
        /// Erosions.PE, keeping only the first map from each array result. Height feeds both the
        /// ridge, as Height + 0.4, and the terraces. The terrace direction is Direction + 90, and
        /// the terraces are seeded with Seed + 4.
        /// </summary>
        internal static Map Uplift(Resolution resolution, float Scale = 0.5f, float Height = 0.6f, int Octaves = 10, int Direction = 0, int Seed = 0)
        {
            return Erosions.PE(Profiles.ComplexTerraces(
                    Ridge(resolution.X,
                    0.9f - Scale.Clamp(0, 0.03f),
                    Height + 0.4f,
                    0.3f, Seed, 5, 5).MixScale(0.2f, 5)
                    , 2, 0.15f, Height, 0.3f, Direction + 90, Octaves, Seed + 4)[0])[0];
        }

        /// <summary>
        /// Sums three Ridge maps and multiplies the sum by a radial gradient centred at (x, y) in
        /// pixels. For every style except Alpine, it then blends in a worm-warped copy. After
        /// scaling by Height, the map is shaped by the chosen erosion or terrace style and finally
        /// by the Bulk mix. Height is applied before erosion here, whereas MountainRange applies it
        /// at the end.
        /// </summary>
        internal static Map Mountain(Resolution resolution, float Scale = 0.5f, float Height = 1f, bool reduceDetail = false, // limits ranges etc.
            MountainStyle Style = MountainStyle.Eroded, MountainBulk Bulk = MountainBulk.Medium,
            int Seed = 0, float x = 0.5f, float y = 0.5f)
        {
            // The scale arguments for the three ridges come from rand, which is built from Seed,
            // so repeated calls with one Seed take the same path.
            XorShift64Star rand = new XorShift64Star(Seed);

            Map yao_baz = Ridge(resolution.X, rand.__nf787c247ac9a7b959d7bee4a(2, 0.15f), 1.0f, 1, Seed, 0.5f, 0.5f);
            Map yao_cap = Ridge(resolution.X, rand.__nf787c247ac9a7b959d7bee4a(0.15f, 0.85f), 1.0f, 0.85f, Seed + 1);
            Map yao_dah = Ridge(resolution.X, rand.__nf787c247ac9a7b959d7bee4a(0.5f, 0.95f), 1.0f, 0.75f, Seed + 3);

            // Map.Generate adds the three ridges pixel by pixel. The sources are disposed right
            // after, so they must not be used past this point.
            Map yao_eja = Map.Generate(yao_baz, yao_cap, yao_dah, (a, b, c) => a + b + c);
            yao_baz.Dispose();
            yao_cap.Dispose();
            yao_dah.Dispose();

            // Centre and radius are both derived from resolution.X and resolution.Y. With a 1024
            // wide map and Scale 0.5, the radius is 512 pixels.
            Map gag = Gradients.RadialGradient(resolution.X, resolution.X * x, resolution.Y * y, resolution.X * Scale, 0.95f);
            yao_eja = yao_eja * gag;

            if (Style != MountainStyle.Alpine)
            {
                // FractalWarp gets a copy, so yao_eja can still serve as the first operand of
                // Hypotenuse.
                yao_eja = Core.MapBlends.Hypotenuse(yao_eja, Warps.FractalWarp(
                    yao_eja.Copy(), 0, 0.2f, false, 0,
                    WarpNoiseType.Worms, 0.5f, 13, 0.5f, false, iterations: 1,
                    IterativeWarpMode.SplitIterations, EdgeBehaviour.Wrap, 
                    seed: Seed + 75,
                    null, 0, 100, 0));
            }

            yao_eja *= Height;

            // Each handled Style assigns pif. A Style value not listed in the switch leaves it
            // null.
            Map pif = null!;

            switch(Style)
            {
                case MountainStyle.Eroded:

                    // PE returns an array whose first four entries are all disposed here. Only a
                    // copy of entry 0 outlives the call.
                    Map[] arup = Erosions.PE(yao_eja);

                    pif = arup[0].Copy();

                    arup[0].Dispose();
                    arup[1].Dispose();
                    arup[3].Dispose();
                    arup[2].Dispose();

                    break;

                case MountainStyle.Old:

                    Map[] aruq = Erosions.PE(yao_eja, Duration: 0.04f,
                        Downcutting: reduceDetail ? 0.3f : 0.35f, Seed: Seed);

                    pif = aruq[0].Copy();

                    aruq[0].Dispose();
                    aruq[1].Dispose();
                    aruq[3].Dispose();
                    aruq[2].Dispose();

                    break;

                case MountainStyle.Alpine:
                // Alpine and Strata share one erosion pass and the doubling. Strata then adds a
                // terrace blend on top.
                case MountainStyle.Strata:

                    Map[] rook = Erosions.PE(yao_eja, Duration: 0.2f, Seed: Seed);

                    pif = rook[0].Copy();
                    pif *= 2;

                    if (Style == MountainStyle.Strata)
                    {
                        // Strata blends the eroded shape with a terraced copy, weighting the mix
                        // through the mask made by SurfaceMasks.HeightMask.
                        Map cam = Profiles.Iterracions(pif.Copy(), 2, 0.25f)[0];
                        pif = Core.MaskTools.Lerp(pif.Copy(), cam, Core.SurfaceMasks.HeightMask(pif, 2.0f, 0.3f, 0.4f));
                    }
                        
                        rook[0].Dispose();
                        rook[1].Dispose();
                        rook[3].Dispose();
                        rook[2].Dispose();

                    break;

                case MountainStyle.Basic:

                    // A copy is required because yao_eja is disposed right after the switch.
                    pif = yao_eja.Copy();

                    break;
            }

            yao_eja.Dispose();

            // Bulk picks the MixScale weight 0.5, 0.8 or 0.9. Any other value leaves pif as it is.
            switch (Bulk)
            {
                case MountainBulk.Low:
                    pif = pif.MixScale(0.5f, 10);
                    break;

                case MountainBulk.Medium:
                    pif = pif.MixScale(0.8f, 10);
                    break;

                case MountainBulk.High:
                    pif = pif.MixScale(0.9f, 10);
                    break;
            }

            return pif.Copy();
        }

        /// <summary>
        /// Works like Mountain but with no radial mask. Three ridges are summed, and the middle one
        /// is first shaped by ThermalShaper. Each ridge draws its scale from rand within bounds
        /// that move with Scale. Height is multiplied in only after the Bulk mix. Style values
        /// outside the listed cases fall to the default branch and return the unshaped sum.
        /// </summary>
        internal static Map MountainRange(Resolution resolution, float Scale = 0.5f, float Height = 0.5f,
            MountainRangeStyle Style = MountainRangeStyle.Eroded, MountainBulk Bulk = MountainBulk.Medium,
            int Seed = 0)
        {
            XorShift64Star rand = new XorShift64Star(Seed);

            Map yah = Ridge(resolution.X, rand.__nf787c247ac9a7b959d7bee4a(0.3f, Scale), Seed: Seed);
            Map yai = Ridge(resolution.X,
                rand.__nf787c247ac9a7b959d7bee4a(0.25f, 1.15f + Scale), Seed: Seed + 1);
            yai = Profiles.ThermalShaper(yai, 2, 0.75f);
            Map yaj = Ridge(resolution.X,
                rand.__nf787c247ac9a7b959d7bee4a(0.35f, 1.25f + Scale), Seed: Seed + 3);

            Map pid = yah + yai + yaj;

            if (Style != MountainRangeStyle.Alpine)
            {
                // Both operands are copies, so pid still holds the summed ridges for the erosion
                // passes below.
                pid = Core.MapBlends.Hypotenuse(pid.Copy(), Warps.FractalWarp(
                    pid.Copy(), 0, 0.3f, false, 0,
                    WarpNoiseType.Worms, 0.5f, 13, 0.5f, false, iterations: 1,
                    IterativeWarpMode.SplitIterations, EdgeBehaviour.Wrap,
                    seed: Seed + 75,
                    null, 0, 100, 0));
            }

            Map dil;

            switch (Style)
            {
                case MountainRangeStyle.Eroded:

                    Map[] temp0;

                    temp0 = Erosions.PE(pid.Copy(), Duration: 0.5f,
                        Downcutting: 0.35f, Seed: Seed);

                    // Unlike Mountain, entry 0 is kept without copying and so is not disposed.
                    // Entries 1 to 3 are released.
                    dil = temp0[0];

                    temp0[1].Dispose();
                    temp0[3].Dispose();
                    temp0[2].Dispose();

                    break;

                case MountainRangeStyle.Stratified:

                    Map[] temp1 = Erosions.PE(pid.Copy(), Duration: 0.5f,
                        Downcutting: 0.35f, Seed: Seed);

                    dil = temp1[0];

                    temp1[1].Dispose();
                    temp1[3].Dispose();
                    temp1[2].Dispose();

                    // s0 keeps the eroded range before terracing. It is the lower end of the final
                    // Lerp.
                    Map s0 = dil.Copy();
                    Map s1f = Profiles.FractalTerrace(dil, null, 0.65f, octaves: 12,
                                    seed: Seed + 1, shape: 6, intensity: 0.5f, direction: 0)[0];
                    // The second terrace pass runs on the eroded map plus the first terrace
                    // result, at a different direction and seed.
                    Map s1p = Profiles.FractalTerrace(dil.Copy() + s1f, null, 0.4f, octaves: 8,
                                    seed: Seed + 3, shape: 6, intensity: 0.5f, direction: 22)[0];

                    dil = s1f + s1p;
                    s1f.Dispose();
                    s1p.Dispose();

                    // A second, stronger erosion of the unterraced sum is added onto the two
                    // terrace layers.
                    Map[] temp2 = Erosions.PE(pid.Copy(), Duration: 0.6f,
                        Downcutting: 0.85f, Seed: Seed + 6);

                    dil = dil + temp2[0];

                    temp2[1].Dispose();
                    temp2[3].Dispose();
                    temp2[2].Dispose();

                    // The HeightMask of the combined result decides, per pixel, how much of the
                    // terraced map replaces s0.
                    Map s4 = Core.SurfaceMasks.HeightMask(dil, 0f, 0.5f, 0.6f);

                    dil = Core.MaskTools.Lerp(s0, dil, s4);

                    break;

                case MountainRangeStyle.Alpine:

                    Map[] temp3 = Erosions.PE(pid.Copy(), Duration: 0.6f, Seed: Seed + 3);

                    dil = temp3[0];

                    temp3[1].Dispose();
                    temp3[3].Dispose();
                    temp3[2].Dispose();

                    break;

                case MountainRangeStyle.Basic:
                default:

                    dil = pid.Copy();

                    break;
            }

            // dil was built only from copies of pid, so the summed and source ridges can be
            // released here.
            pid.Dispose();
            yah.Dispose();
            yai.Dispose();
            yaj.Dispose();

            switch (Bulk)
            {
                case MountainBulk.Low:
                    dil = dil.MixScale(0.5f, 10);
                    break;

                case MountainBulk.Medium:
                    dil = dil.MixScale(0.8f, 10);
                    break;

                case MountainBulk.High:
                    dil = dil.MixScale(0.9f, 10);
                    break;
            }

            dil *= Height;

            return dil;
        }

        /// <summary>
        /// Builds a ridge map from a flat Voronoi field. The field is pushed along a direction
        /// field derived from terraced Perlin noise. The result is worm-warped, combined with its
        /// unwarped self by Hypotenuse, clamped below by MinAll(0), inverted and scaled by Height.
        /// The Voronoi argument is 1 - Scale × 0.25, so the default Scale 0.75 gives 0.8125.
        /// </summary>
        internal static Map Ridge(int resolution, float Scale = 0.75f, float Height = 0.6f, float Definition = 0.4f, int Seed = 0, float ScaleX = 1f, float ScaleY = 1f)
        {
            Map fac = Noises.Voronoi(resolution, 1 - (Scale * 0.25f), VoronoiFunction.Squared, VoronoiForm.Flat, 4, 0, 1, 1, 100,
                                        Seed: Seed, W: ScaleX, Z: ScaleY);

            Map flaff = Noises.Perlin(resolution, 0.3f, (int)PerlinComplexity.LOW, 4, PerlinNoiseType.Standard, Seed + 1, NoiseWarpType.None, 0, 0, ScaleX: 1, ScaleY: 1);
            Map bop = Profiles.Terrace(flaff, 1, 0.5f, 0.2f, 0, Seed + 3, false);

            // The difference between the terraced noise and its worm-warped self is the direction
            // field. Lower Definition gives a larger first warp argument, for example 0.75 at
            // Definition 0 and 0.55 at 0.4.
            bop = Core.MapBlends.Difference(bop, Warps.FractalWarp(bop, 0.75f - (Definition * 0.5f), 1.0f, false, 0,
                                         WarpNoiseType.Worms, 0.5f, 13, 0.5f, false, iterations: 2,
                                         IterativeWarpMode.SplitIterations, EdgeBehaviour.Wrap, seed: Seed + 2,
                                         null, 0, 100, 0));

            Resolution halfRes = resolution.Halve();
            float[][] chan0 = new float[1][];

            // The warp strength grows with both Definition and map size. Definition 0.4 at
            // resolution 512 gives 0.4 × 1.6 × 512 = 327.68.
            chan0[0] = Warps.DirectionWarpF(fac.ToArray(), bop.ToArray(), resolution, Definition * 1.6f * resolution, 100, EdgeBehaviour.Repeat);

            // The warped array becomes the only channel of a new map created with
            // resolution.Halve().
            Map bip = new Map(halfRes, chan0);

            Map bug = Warps.FractalWarp(bip, Scale / 0.3f, 0.4f, false, 0,
                                        WarpNoiseType.Worms, 0.5f, 13, 0.5f, false, iterations: 2,
                                        IterativeWarpMode.SplitIterations, EdgeBehaviour.Repeat, seed: Seed + 5, null, 0, 100, 0);

            Map foolz = ((Core.MapBlends.Hypotenuse(bip, bug)).MinAll(0).Invert()) * Height;

            flaff.Dispose();
            bop.Dispose();
            fac.Dispose();

            return foolz;
        }

        /// <summary>
        /// Gabor noise with Scale and Chaos scaled down by 0.014 and 0.018 is softened by
        /// ThermalShaper, passed through Blend(0, Height) and multiplied by 0.05 × Softness.
        /// Softness 0.1 therefore gives a factor of 0.005. When aniso is given, a blended copy of
        /// it is passed on to Gabor, and the caller's map is not modified.
        /// </summary>
        internal static Map Sand(Resolution resolution, float Scale, float Chaos, float Height = 0.25f, float Softness = 0.1f, int Direction = 0, int Seed = 0, Map? aniso = null)
        {
            Map? elk = null;
            if (aniso != null)
            {
                elk = ((Map) aniso).Copy();
                elk = elk.Blend(0f, 0.4f);
            }

            return
                        (Profiles.ThermalShaper(Noises.Gabor(resolution, Scale * 0.014f, Chaos * 0.018f - 0, 0.05f, Direction, Seed, elk), 2, 0.45f).Blend(0f, Height)) * (0.05f * Softness);
        }

        /// <summary>
        /// Builds a canyon from a linear gradient. Two successive fractal warps carve it: the
        /// second is subtracted from the first with strength Depth. Optional erosion and terrace
        /// passes follow, chosen by Style. The method returns two maps. The first is the inverted
        /// canyon. The second is a copy taken before inversion, processed by Cliffs_Invert and
        /// RemoveOverhangs. Style StratifiedEroded runs both the erosion block and the terrace
        /// block.
        /// </summary>
        internal static Map[] Canyon(Resolution resolution, CanyonStyle Style = CanyonStyle.Eroded, float Scale = 0.35f, int Direction = 0, float Slot = 0.2f, float Valley = 0.4f, float Surrounding = 0.6f, float Depth = 0.5f,
            float perturbation = 0.5f, float perturbation2 = 0.5f, bool voronoi = true, int Seed = 0)
        {
            // The gradient is square, and only resolution.X sets its size.
            int ges = resolution.X;
            float bur = Surrounding.ErdtreeClamp(4);
            float bos = Valley.ErdtreeClamp(4);
            float dax = Slot.ErdtreeClamp(4);

            // Create input
            using (var bub = Gradients.LinearGradient(ges, ges / 3, ges / 3, ges, Direction, GradientEdgeBehaviour.Constant))
            {
                // The gradient is multiplied by the Hypotenuse of itself and its inverse, then
                // mixed by the clamped Surrounding value. The using block disposes bub when the
                // method returns.
                Map stem = (bub * (Core.MapBlends.Hypotenuse(bub.Copy(), bub.Copy().Invert()))).MixScale(bur, 10);
                Map snuf = stem;

                // With Voronoi-style noise, the first warp's first argument follows Scale, so
                // Scale 0.35 gives 5.25. Otherwise it follows perturbation, so 0.5 gives 0.75.
                float bek = voronoi ? 15 * Scale : 1.5f * perturbation;

                Map bew = (Warps.FractalWarp(snuf, bek, 0.84f, true, 0f,
                                            voronoi ? WarpNoiseType.SimplexDistanced : WarpNoiseType.Simplex, 
                                            perturbation, 13, 0.5f, false, 1, IterativeWarpMode.SplitIterations, EdgeBehaviour.Wrap, Seed + 1))
                                         .MixScale(bos, 10);
                
                Map bow = (Warps.FractalWarp(bew, 6 * Scale, 0.8f, true, 0f,
                                            voronoi ? WarpNoiseType.SimplexDistanced : WarpNoiseType.Simplex,
                                            perturbation2, 13, 0.5f, false, 3, IterativeWarpMode.SplitIterations, EdgeBehaviour.Wrap, Seed + 3));
                bow = (bow * 1).MixScale(dax, 10);
                // The Subtract takes its operands in order: the Slot-mixed second warp is removed
                // from the Valley-mixed first warp, weighted by Depth.
                Map yej = Core.MapBlends.Subtract(bew, bow, Depth);

                bew.Dispose();
                bow.Dispose();
                stem.Dispose();

                if (Style == CanyonStyle.Eroded || Style == CanyonStyle.StratifiedEroded)
                {
                    Map[] rip = Erosions.PE(yej.Copy(), Duration: 0.2f, Downcutting: 0.25f, Seed: Seed);

                    yej = Core.MapBlends.Hypotenuse(yej.Copy(), rip[0].Copy());
                    
                    rip[0].Dispose();
                    rip[1].Dispose();
                    rip[3].Dispose();
                    rip[2].Dispose();
                }

                if (Style == CanyonStyle.EroscatteredAlternative)
                {
                    Map[] rip = Erosions.PE(yej.Copy(), Duration: 0.23f, Downcutting: 0.25f, Seed: Seed + 6);

                    yej = Core.MapBlends.Hypotenuse(yej.Copy(), rip[0].Copy());

                    rip[0].Dispose();
                    rip[1].Dispose();
                    rip[3].Dispose();
                    rip[2].Dispose();
                }

                if (Style == CanyonStyle.Stratified || Style == CanyonStyle.StratifiedEroded)
                {
                    Map source = yej.Copy();

                    // The first terrace pass works on a copy. The second works on the Hypotenuse
                    // of the canyon and the first pass. Both results are combined by Hypotenuse,
                    // then eroded once more.
                    Map pim = Profiles.FractalTerrace(yej.Copy(), null, 0.3f, 13, 0.5f, 0f, Seed + 1, false, 10, 0, 0, 0, 0, 0.25f,
                        true, true, true, 0.3f, -1, (int)0.46f, 0.25f, 0.25f, 0)[0];
                    Map pin = Profiles.FractalTerrace(Core.MapBlends.Hypotenuse(yej, pim), null, 0.7f, 13, 0.5f, 0f, Seed + 3, false, 10, 0, 0, 0, 0, 0.25f,
                        true, true, true, 0.2f, -1, (int)0.03f, 0.25f, 0.25f, 0)[0];

                    
                    yej = Core.MapBlends.Hypotenuse(pim, pin);

                    pim.Dispose();
                    pin.Dispose();

                    Map[] rip = Erosions.PE(yej.Copy(), Duration: 0.2f, Downcutting: 0.25f, Seed: Seed);

                    yej = Core.MapBlends.Hypotenuse(yej, rip[0].Copy());

                    rip[0].Dispose();
                    rip[1].Dispose();
                    rip[3].Dispose();
                    rip[2].Dispose();

                    Map mon = Core.SurfaceMasks.HeightMask(yej, 0.0f, 0.3f, 0.5f);

                    // source holds the canyon before terracing. The mask from HeightMask selects where
                    // the terraced and eroded version replaces it.
                    yej = Core.MaskTools.Lerp(source, yej, mon);
                }

                Map bex = yej.Copy();

                // bex is derived from the canyon before the inversion below, so the two returned
                // maps come from the same canyon.
                bex.Cliffs_Invert();

                bex.RemoveOverhangs();
                
                yej = yej.Invert();

                return [yej, bex];
            }
        }

        /// <summary>
        /// Adds half-resolution multifractal noise at half weight to high-complexity Perlin noise.
        /// The sum is turned into plates by DistanceRT using the clamped Range, Angle and Falloff.
        /// Four worm-warp iterations follow, with amounts derived from Warp. The result is clamped
        /// below by MinAll(0) and inverted.
        /// </summary>
        internal static Map Plates(int resolution, float Scale = 0.5f, float Range = 0.5f, float Falloff = 0.5f, float Warp = 0.5f, float Angle = 0, int Seed = 0)
        {
            Map fee = Noises.Perlin(resolution, Scale, (int)PerlinComplexity.HIGH, 100, PerlinNoiseType.Standard, Seed, NoiseWarpType.LessRidgey);

            Map fef = Noises.MultiFractal(resolution.Halve(), MultifractalNoiseType.StandardPerlin, true,
                FractalGain: Scale * 1.6f, Octaves: 2, Seed: Seed,
                VariationType: VariationType.Off, Perturb: Perturb.Off);

            Map fag = Morph.DistanceRT(fee + fef * 0.5f, DistanceRTStyle.None, 1, Range.ErdtreeClamp(5), Angle, Falloff: Falloff);

            float half = Warp.ErdtreeClamp(3);

            return (Warps.FractalWarp(fag, 0.54f - Warp.ErdtreeClamp(3, 2), half, false, 0,
                                        WarpNoiseType.Worms, 0.5f, 13, 0.5f, false, iterations: 4,
                                        IterativeWarpMode.SplitIterations, EdgeBehaviour.Wrap, seed: Seed, 
                                        null, 0, 100, 0)).MinAll(0).Invert();
        }

        // Design sub-node
        internal static Map Slump(int resolution, float Scale = 0.5f, ABC NoiseStyle = ABC.A, ABC StyleABC = ABC.A, int Seed = 0)
        {
            // NoiseStyle sets the Perlin complexity argument: A gives 5, B gives 9 and C gives 11.
            // StyleABC picks the warp noise. Any unlisted value behaves like A in both cases.
            int city = Seed;

            int nA;
            switch (NoiseStyle)
            {
                case ABC.A:
                    nA = 5;
                    break;
                case ABC.B:
                    nA = 9;
                    break;
                case ABC.C:
                    nA = 11;
                    break;
                default:
                    nA = 5;
                    break;
            }

            int nB = nA;

            WarpNoiseType wnT;
            switch (StyleABC)
            {
                case ABC.A:
                    wnT = WarpNoiseType.CheapRidge;
                    break;
                case ABC.B:
                    wnT = WarpNoiseType.RidgedMulti;
                    break;
                case ABC.C:
                    wnT = WarpNoiseType.Gobsmacker;
                    break;
                default:
                    wnT = WarpNoiseType.CheapRidge;
                    break;
            }

            WarpNoiseType wn = wnT;

            Map flaff = Noises.Perlin(resolution, Scale.ErdtreeClamp(2), nB, 2, PerlinNoiseType.Standard, city, NoiseWarpType.LessRidgey);
            Map flaff2 = Noises.Perlin(resolution, 2, (int)PerlinComplexity.LOW, 4, PerlinNoiseType.Standard, city + 3, NoiseWarpType.LessRidgey);

            // The second, fixed-scale Perlin layer adds at one fifth weight. The warp runs on this
            // sum, and the final Hypotenuse uses it as the unwarped operand.
            Map flaff3 = flaff + flaff2 * 0.2f;

            Map c1 = Warps.FractalWarp(flaff3, 2, 0.5f, false, 0,
                wn, 0.5f, 13, 0.5f, false, iterations: 2,
                IterativeWarpMode.SplitIterations, EdgeBehaviour.Repeat, seed: city + 1);

            return (Core.MapBlends.Hypotenuse(flaff3, c1)).MixScale(0.5f, 0.5f);
        }

        
        /// <summary>
        /// Each of Complexity passes builds two Slump maps and a Ridge map. It takes their
        /// Difference, then applies the blend mode selected by Style. Each pass draws three values
        /// from rand and advances the seed by three. With Seed 10 and Complexity 2, the first pass
        /// uses seeds 10, 11 and 12 and the second uses 13, 14 and 15. foe is replaced on every
        /// pass, so the returned map comes from the final pass.
        /// </summary>
        internal static Map Rugged(Resolution Resolution, ABC Style = ABC.C, float Scale = 0.5f, int Complexity = 1,
            int Seed = 0)
        {
            XorShift64Star rand = new XorShift64Star(Seed);

            int num = Seed;
            Map foe = null!;
            for (int i = 0; i < Complexity; i += 1)
            {
                Map map = Slump(Resolution.X, Scale * rand.__nf787c247ac9a7b959d7bee4a(0.3f, 0.9f), ABC.A, ABC.A, num);

                num += 1;

                using var second = (Slump(Resolution.X, Scale * rand.__nf787c247ac9a7b959d7bee4a(0.3f, 0.9f), ABC.A, ABC.A,
                    num));

                num += 1;

                // The Difference result replaces map, which is then disposed at the end of the
                // pass after the blend has used it. second and ridgeMap are released by their
                // using declarations.
                map = Core.MapBlends.Difference(map, second);

                using Map ridgeMap = Ridge(Resolution.X, (Scale + 0.07f) * rand.__nf787c247ac9a7b959d7bee4a(0.3f, 0.9f),
                    0.85f, 0.75f, num);

                num += 1;

                switch (Style)
                {
                    case ABC.A:
                        foe = Core.MapBlends.Apply(BlendMode.Mix, 2, map, ridgeMap);
                        break;
                    case ABC.B:
                        foe = Core.MapBlends.Apply(BlendMode.Freeze, 2, map, ridgeMap);
                        break;
                    case ABC.C:
                        foe = Core.MapBlends.Apply(BlendMode.EdgeInvert, 2, map, ridgeMap);
                        break;
                    default:
                        foe = Core.MapBlends.Apply(BlendMode.Mix, 2, map, ridgeMap);
                        break;
                }

                map.Dispose();
            }

            return foe;
        }
    }
}
