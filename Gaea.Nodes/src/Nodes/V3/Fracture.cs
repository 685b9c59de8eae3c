/*
 * Builds a fractured rock surface over a copy of the input map. Shape and Space decide whether
 * that copy, its inverse or nothing guides two 3D cellular passes, one for cavities and one for
 * gaps. GetDirectionalScale turns Direction into the cells' X and Y scales. Each pass is
 * fractal-warped with its own seed offset, the two are merged with Max, and the result is added
 * onto the input copy with Depth as the weight before it is committed.
 */
using System;
using JetBrains.Annotations;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;
using DalsaTec.Gaea.Nodes.Modifiers;
// ReSharper disable InconsistentNaming

namespace DalsaTec.Gaea.Nodes.Nodes.V3;

[New(NewNodeType.NewSince3_2),Name("Fracture"), Classification(Classification.Surface), Family("Rocky"), Toolbox(NodeCategory.Terrain), ShortCode("fct"), Icon("x-rocky")]
public class Fracture : Node
{
    private float size = 0.25f;
    private float depth = 0.25f;
    private float gap;
    private float cohesion = 0.5f;
    private float stacks = 0.5f;
    private float direction;
    private FractureGuide shape;
    private FractureGuide space;
    /// <summary>
    /// Each new node draws a random seed. Build derives every pass from it, using Seed, Seed + 1
    /// for the cellular passes and Seed + 2 and Seed + 5 for the warps, so one value reproduces the
    /// whole result.
    /// </summary>
    private int seed = Global.GetRandomSeed();

    public Fracture()
    {
        Name = Lang.Node_Fct;
    }

    [Parameter(0.25f, 0, 1)]
    public float Size
    {
        get => size;
        set => size = value;
    }

    [Parameter(0.25f, 0, 1)]
    public float Depth
    {
        get => depth;
        set => depth = value;
    }

    [Parameter(0, 0, 1)]
    public float Gap
    {
        get => gap;
        set => gap = value;
    }

    [Parameter(0.5f, 0, 1)]
    public float Cohesion
    {
        get => cohesion;
        set => cohesion = value;
    }

    [Parameter(0.5f, 0, 1)]
    public float Stacks
    {
        get => stacks;
        set => stacks = value;
    }

    [Parameter(0, 0, 360)]
    public float Direction
    {
        get => direction;
        set => direction = value;
    }

    [Parameter(Parameters.Dropdown)]
    public FractureGuide Shape
    {
        get => shape;
        set => shape = value;
    }

    [Parameter(Parameters.Dropdown)]
    public FractureGuide Space
    {
        get => space;
        set => space = value;
    }

    [Parameter(Parameters.Seed)]
    public int Seed
    {
        get => seed;
        set => seed = value;
    }

    internal override void Build()
    {
        var surface = In.GetMap()?.Copy();

        // Guided passes a copy of the input and Inverted passes its inverse; any other choice leaves
        // this guide null.
        Map? cavityControlMap = Shape switch
        {
            FractureGuide.Guided => surface.Copy(),
            FractureGuide.Inverted => surface.Copy().Invert(),
            _ => null
        };

        // Space chooses its guide independently of Shape and uses the same three cases.
        Map? voidControlMap = Space switch
        {
            FractureGuide.Guided => surface.Copy(),
            FractureGuide.Inverted => surface.Copy().Invert(),
            _ => null
        };

        // Direction ranges up to 360, but it is divided by 128 and then clamped, so only 0 to 128
        // changes anything. For example, 64 gives 0.5 and scales (0.275, 0.425), and 200 gives the
        // same (0.45, 0.5) as 128.
        var (scaleX, scaleY) = GetDirectionalScale(Direction / 128f);

        // Only the first element of the array returned by Cell3D is kept. Gap's remap bounds run
        // from 0.1 down to 0, the reverse order of the other remaps, and Cohesion fills two
        // argument slots.
        var cavity = Cellular3D.Cell3D(
            context!.Resolution,
            cavityControlMap,
            voidControlMap,
            Size.Remap(0.25f, 1.9f),
            Gap.Remap(0.1f, 0f),
            Cohesion.Remap(0.05f, 1f),
            Cohesion.Remap(0.05f, 1f),
            1f,
            scaleX,
            scaleY,
            Stacks.Remap(0.5f, 1.25f),
            this.Seed,
            false)[0];

        // The local gap hides the gap field, although the Gap property still reads the field. This
        // pass uses larger Size bounds, Gap bounds of 0.6 to 1.1, a fixed 0.7 where the cavity
        // pass repeats Cohesion, a Stacks range up to 31, and Seed + 1.
        var gap = Cellular3D.Cell3D(
            context.Resolution,
            cavityControlMap,
            voidControlMap,
            Size.Remap(0.4f, 2.7f),
            Gap.Remap(0.6f, 1.1f),
            Cohesion.Remap(0.05f, 1f),
            0.7f,
            1f,
            scaleX,
            scaleY,
            Stacks.Remap(0.2f, 31f),
            this.Seed + 1,
            false)[0];

        // Both warps use identical settings except for their seeds, so each pattern is displaced
        // differently.
        var warpedCavity = Warps.FractalWarp(cavity, 0.5f, 0.5f, true, 0, WarpNoiseType.Simplex, 0.5f, 13, 0.5f, false, 1, IterativeWarpMode.Highest, EdgeBehaviour.Across, Seed + 2);
        gap = Warps.FractalWarp(gap, 0.5f, 0.5f, true, 0, WarpNoiseType.Simplex, 0.5f, 13, 0.5f, false, 1, IterativeWarpMode.Highest, EdgeBehaviour.Across, Seed + 5);

        // Both warped maps are disposed right after Max because only control is used from here on.
        var control = Blends.Max(warpedCavity, gap);
        warpedCavity.Dispose();
        gap.Dispose();

        // Depth is the weight of the fracture layer added onto the surface copy.
        control = Blends.Add(surface, control, Depth);

        Commit(control, true, true);
    }

    private static (float scaleX, float scaleY) GetDirectionalScale(float direction)
    {
        // The clamp bounds the scales to between (0.1, 0.35) and (0.45, 0.5) for any input.
        direction = Math.Clamp(direction, 0f, 1f);
        return (0.1f + 0.35f * direction, 0.35f + 0.15f * direction);
    }
}
