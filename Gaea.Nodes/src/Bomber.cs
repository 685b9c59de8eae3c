/*
 * Scatters the maps on the second and later inputs across a blank heightfield and adds the result
 * onto the first input's map. Build gathers the stamps, optionally prepares them or an edge mask,
 * and hands everything to the static Bomb method. Bomb places one stamp per point from either a
 * random scatter or a jittered grid. Each point seeds its own generator from its hash, so its
 * stamp, height, size and rotation depend only on that point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes
{
    [New(NewNodeType.New), Classification(Classification.Stable),
     Family("Scatter"), Name("Bomber"), Toolbox(NodeCategory.Advanced)]
    internal class Bomber : Node
    {
        #region VARS
        /// <summary>
        /// Numbers the next input port: UpdateUI appends In{PortCount + 1} and increments this
        /// value, stopping once it reaches 10.
        /// </summary>
        public int PortCount { get; set; } = 3;

        [Parameter(50, 2, 500)] public int Density { get; set; } = 50;

        [Parameter(Parameters.Range, 0.2f, 0.6f, 0f, 1f)]
        public Float2 Size { get; set; } = new Float2(0.2f, 0.6f);

        [Parameter(1, 0, 1)] public float SizeDistribution { get; set; }

        [Parameter(Parameters.Range, 0f, 1f, 0f, 1f)]
        public Float2 Rotation { get; set; } = new Float2(0, 1f);

        [Parameter(false, 0, 1)] public bool MaintainProportions { get; set; } = false;

        [Parameter(false, 0, 1)] public bool VariableHeight { get; set; } = false;

        [Parameter(Parameters.Range, 0.8f, 1f, 0f, 1f)] public Float2 Height { get; set; } = new Float2(0.8f, 1f);

        [Parameter(false, 0, 1)] public bool FadeEdges { get; set; } = false;

        [Parameter(Parameters.Seed)]
        public int Seed { get; set; } = Global.GetRandomSeed();

        [Parameter(Parameters.Buttons, BombDistribution.Random, 0, 1)]
        public BombDistribution Distribution { get; set; } = BombDistribution.Random;

        [Parameter(0, 0, 1)] public float Jitter { get; set; } = 0;

        [Parameter(Parameters.Dropdown, BombBlendMode.Max, 0, 1)] public BombBlendMode BlendMode { get; set; } = BombBlendMode.Max;

        [Parameter(Parameters.Dropdown, ResizeQuality.Medium, 0, 1)]
        public ResizeQuality Quality { get; set; } = ResizeQuality.Medium;

        [Parameter(1, 0.5f, 2)] public float GlobalScale { get; set; } = 1.0f;

        [Parameter(0, -4, 4)] public float OffsetX { get; set; } = 0;

        [Parameter(0, -4, 4)] public float OffsetY { get; set; } = 0;
        #endregion

        #region METHODS

        public Bomber()
        {
            Name = "Bomber";
            Ports.Add(new Port(this, "In1") { Type = PortType.Fixed });
        }

        internal override void UpdateUI()
        {
            VisibilityTable["Height"] = VariableHeight;
            VisibilityTable[nameof(Quality)] = Distribution == BombDistribution.JitteredGrid;

            // Returns unless every port named In… is connected and PortCount is below 10, so a new
            // empty input appears only after the existing ones are filled.
            if (Ins.Count(x => x.Name.StartsWith("In") && x.IsConnected) != Ins.Count(x => x.Name.StartsWith("In")) || PortCount >= 10) return;
            Ports.Add(new Port(this, $"In{PortCount + 1}") { Type = PortType.Fixed });
            PortCount++;
            RaisePortCountChanged();
        }

        internal override void Build()
        {
            // Nothing is committed unless both the base input and the second input are connected.
            if (!In.IsConnected || !Ins[1].IsConnected) return;

            // Normalises Bomb's size curve s = (exp(draw*SizeDistribution*0.3+0.5)-1)*coefficient
            // so that a draw of 1 gives s = 1, which is Size.Y. With SizeDistribution 1 the
            // coefficient is 1/(e^0.8-1) ≈ 0.816, and a draw of 0 gives s ≈ 0.53. With
            // SizeDistribution 0, every draw gives s = 1.
            var coefficient = 1f / (MathF.Exp(SizeDistribution * 0.3f + 0.5f) - 1f);
            var stamps = new List<Map>();

            // Index 0 is the base, so stamps come only from connected ports at index 1 and above.
            for (var i = 1; i < Ins.Length; i++)
                if (Ins[i].IsConnected)
                    stamps.Add(Ins[i].GetMap().Copy());

            Map transformMask = null;

            if (FadeEdges)
            {
                // Non-Max blends autolevel each stamp. Max leaves the stamps alone and passes a
                // resolution-sized mask to every transform instead.
                if (BlendMode != BombBlendMode.Max)
                    for (var i = 0; i < stamps.Count; i++)
                        stamps[i] = MapOps.Autolevel(stamps[i], 0.03f);
                else
                    transformMask = MapOps.Mask(context.Resolution, 0.02f);
            }

            var base1 = In.GetMap();

            // Only Add maps to Transformer Add, and every other BlendMode falls back to Max.
            // Quality is cast by numeric value.
            var result = Bomb(context.Resolution.X, stamps, Distribution, Density, GlobalScale, OffsetX, OffsetY,
                Jitter, Seed, VariableHeight, Height, Size, SizeDistribution, coefficient, MaintainProportions,
                Rotation, BlendMode == BombBlendMode.Add ? Transformer.BlendMode.Add : Transformer.BlendMode.Max, (Transformer.TransformQuality)Quality, transformMask);

            if (base1 != null)
                Commit(base1 + result);
            else
                Commit(result);
        }

        public static Map Bomb(
            int resolution,
            IReadOnlyList<Map> stamps,
            BombDistribution distribution = BombDistribution.Random,
            int density = 50,
            float globalScale = 1f,
            float offsetX = 0f,
            float offsetY = 0f,
            float jitter = 0f,
            int seed = 0,
            bool variableHeight = false,
            Float2? height = null,
            Float2? size = null,
            float sizeDistribution = 0f,
            float sizeDistributionCoeff = 1f,
            bool maintainProportions = false,
            Float2? rotation = null,
            Transformer.BlendMode blendMode = Transformer.BlendMode.Max,
            Transformer.TransformQuality quality = Transformer.TransformQuality.Medium,
            Map mask = null)
        {
            height ??= new Float2(0.8f, 1f);
            size ??= new Float2(0.2f, 0.6f);
            rotation ??= new Float2(0f, 1f);

            if (seed == 0)
                seed = Global.GetRandomSeed();

            var map = new Map(BuildContext.Current.Resolution, 1);
            map.Clear(new float[1]);

            // Random mode uses globalScale and the offset, while grid mode uses jitter, so each
            // mode ignores the other's settings.
            var list = distribution == BombDistribution.Random
                ? Noises.Scatter(density, globalScale, new Vector2(offsetX, offsetY), seed)
                : Noises.Grid(density, jitter, seed);

            for (var i = 0; i < list.Count; i++)
            {
                var instance = list[i];
                // Draws follow a fixed order: stamp, height, size, rotation. The height draw is
                // consumed even when variableHeight is off, so toggling it does not shift any
                // instance's size or rotation.
                var rng = new XorShift64Star(instance.Hash);
                var stamp = stamps[rng.Next(stamps.Count)];
                var rand = rng.Next();
                var stampHeight = variableHeight
                    ? height.Value.X + rand * (height.Value.Y - height.Value.X)
                    : 1f;
                var s = (MathF.Exp(rng.Next() * sizeDistribution * 0.3f + 0.5f) - 1f) *
                        sizeDistributionCoeff;
                var stampSize = size.Value.X + s * (size.Value.Y - size.Value.X);
                // Example: with size 0.4, scale multiplier X of 1 and height 1, the stamp ends at
                // height 0.4.
                if (maintainProportions)
                    stampHeight *= stampSize * instance.ScaleMultipler.X;

                // The angle is π times a value drawn between rotation.X and rotation.Y.
                Transformer.MultiTransform(stamp, map, instance.Position,
                    new Vector2(stampSize) * instance.ScaleMultipler, MathF.PI *
                                                                 rng.Next(rotation.Value.X, rotation.Value.Y),
                    stampHeight, blendMode, quality, mask);
            }

            return map;
        }

        #endregion
    }
}
