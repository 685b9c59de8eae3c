/*
 * Builds procedural base terrains by layering seeded Slump noise at several multiples of one
 * scale. The layers are combined with arithmetic, blends and profile, warp and erosion passes.
 * Each Mn method differs only in the scales, seed offsets and post-processing it uses. Fixed seed
 * offsets separate the layers, so the same Seed and Scale reproduce the same map.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

internal static class Surfaces
{
    internal static Map M2(int resolution, float Scale, int Seed = 0)
    {
        // The four layers use scale multiples 1, 100, 19 and 185 with seed offsets 0, 1, 3 and 2.
        var basemap = Landscapes.Slump(resolution, Scale, 0, 0, Seed);
        var neg = Landscapes.Slump(resolution, Scale*100, 0, 0, Seed + 1);
        var p1 = Landscapes.Slump(resolution, Scale * 19, 0, 0, Seed + 3);
        var p2 = Landscapes.Slump(resolution, Scale * 185, 0, 0, Seed + 2);
        
        // Subtracts the finest layer and adds the average of the two middle layers.
        var diff = basemap - neg;
        var add = p2 * 0.5f + p1 * 0.5f;
        var result = diff + add;

        // The four noise sources are released once the result has been built from them.
        basemap.Dispose();
        neg.Dispose();
        p1.Dispose();
        p2.Dispose();
        
        return result;
    }

    internal static Map M3(int resolution, float Scale, int Seed = 0)
    {
        // The seed offsets are spaced by 100 so that these layers use different seeds from the
        // small offsets in M2.
        var modScale = Scale.Remap(0.25f, 2f);
        var basemap = Landscapes.Slump(resolution, 1 * modScale, 0, 0, Seed);
        var neg = Landscapes.Slump(resolution, 1 * modScale * 100, 0, 0, Seed + 100);
        var p1 = Landscapes.Slump(resolution, 1 * modScale * 19, 0, 0, Seed + 300);
        var p2 = Landscapes.Slump(resolution, 1 * modScale * 185, 0, 0, Seed + 200);

        // A GraphicEQ-shaped difference stack is mixed half and half with a combination of doubled
        // base and p1, then FractalTerrace output 0 is combined on top.
        var m3 = Blends.Mix(
                Profiles.GraphicEQ(basemap - neg + (p1 - p2), 0), 
                Blends.Combine(basemap*2, p1),
            0.5f);

        var m4 = Blends.Combine(m3, Profiles.FractalTerrace(m3, null, 0.05f, seed: Seed + 300)[0]); 
        // Only a 0.02 share of the Rock profile is mixed in.
        return Blends.Mix(m4, Profiles.Rock(50, resolution, 0.25f, SharpScale: 0.25f, ClusterScale: 0.25f, Anisotropy: 0.25f, height: 0.25f, relief: 0, final: 0, frequency: 0.25f, vh2: Seed + 50), 0.02f);
    }

    internal static Map M4(int resolution, float Scale, int Seed = 0)
    {
        var modScale = Scale.Remap(0.25f, 0.5f);
        // The two NextInt calls below are drawn in order from this generator, so reordering the
        // warps changes both warp parameters.
        var rnd = new XorShift64Star(Seed);
        // The 50/48 and 5000/48 factors set these layers' scales relative to modScale.
        var p3 = Landscapes.Slump(resolution, 1*modScale*(50f/48f), 0, 0, Seed);
        var neg = Landscapes.Slump(resolution, 1*modScale*(5000f/48f), 0, 0, Seed + 100);
        var p1 = Landscapes.Slump(resolution, 1*modScale, 0, 0, Seed + 300);
        
        var a = MapExtensions.Normalize(p3 - neg + p1);
        var b = Blends.Combine(a, Warps.DirectionWarp(a, Landscapes.Ridge(resolution, modScale*(5000f/48f), 0.05f, 0.95f, Seed + 400, 0.75f, 0.75f), 0.75f, rnd.NextInt(0, 52), EdgeBehaviour.Wrap));
        // The second warp reuses the same ridge seed (Seed+400), but its draw from rnd differs. A
        // coarser ridge at seed Seed+500 is added at double weight.
        var d = Blends.Combine(b, Warps.DirectionWarp(b, Landscapes.Ridge(resolution, modScale * (5000f / 48f), 0.05f, 0.95f, Seed + 400, 0.75f, 0.75f), 0.75f, rnd.NextInt(0, 52), EdgeBehaviour.Wrap)) + Landscapes.Ridge(resolution, modScale*1, 0.1f, 0.95f, Seed + 500, 0.75f, 0.75f)*2;
        // Only element 0 of the PE result is used.
        return Blends.Combine(d, Erosions.PE(d, null, 0.01f, 50f/48f, 0, 0.05f, 0.75f, 0.1f, 0.875f, 0.131f, 0.775f, 0.141f, 0.15f, 0.75f, 1.1f, 0, 0, 0)[0]);
    }

    internal static Map M5(int resolution, float Scale, int Seed = 0)
    {
        var modScale = Scale.Remap(0.25f, 2f);
        var p1 = Landscapes.Slump(resolution, 1 * modScale, 0, 0, Seed);
        var neg = Landscapes.Slump(resolution, 1 * modScale * 100, 0, 0, Seed + 100);
        var p2 = Landscapes.Slump(resolution, 1 * modScale * 19, 0, 0, Seed + 300);
        var p3 = Landscapes.Slump(resolution, 1 * modScale * 185, 0, 0, Seed + 200);

        // The middle layers are weighted 2 here, against 0.5 in M2.
        var m2 = Profiles.GraphicEQ(p1 - neg + (p2*2 + p3*2), 0);
        return Profiles.Iterracions(MapExtensions.Normalize(m2), 7, 0.7f, 0.875f, 1.2f, 2f, new XorShift64Star(Seed).NextInt(0, 52))[0];
    }

    internal static Map M6(int resolution, float Scale, int Seed = 0)
    {
        var modScale = Scale.Remap(0.25f, 1);
        // Each layer's scale is the eased modScale times 50 plus a fixed base of 25, 75 or 125.
        // neg shares p1's scale but uses a different seed.
        var p1 = Landscapes.Slump(resolution, (modScale.Ease() * 50) + 25, 0, 0, Seed + 0);
        var p2 = Landscapes.Slump(resolution, (modScale.Ease() * 50) + 75, 0, 0, Seed + 100);
        var p3 = Landscapes.Slump(resolution, (modScale.Ease() * 50) + 125, 0, 0, Seed + 300);
        var neg =  Landscapes.Slump(resolution, (modScale.Ease() * 50) + 25, 0, 0, Seed + 200);

        var basebase = Blends.Difference(Blends.Blend(p1, p2, 2), Blends.Blend(p3, neg, 2)) * 1;
        // The blended difference is passed to FieldSolver as a raw array together with a ridge
        // map's data, and the result is wrapped back into a Map.
        var basemap = MapFactory.FromData(FieldSolver.Solve(basebase.ToArray(), Landscapes.Ridge(resolution, modScale, 0.05f, 0.95f, Seed + 400, 0.75f, 0.75f).Data, null, resolution, 0.5f, 1, 0f, false, 1, 0, 13));
        var ab = Blends.Combine(basebase, basemap);
        return ab;
    }
}
