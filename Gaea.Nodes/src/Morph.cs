/*
 * Builds a direction-based distance map: it prepares a working copy of the input, derives a set of
 * weighted direction vectors from an angle, count, skew, falloff and seeded jitter, hands both to
 * Core.DistanceRTProcessor, and optionally inverts the result. The working map is disposed when
 * the method returns, while the processor's result is returned to the caller.
 */
using DalsaTec.Gaea.Engine;
using System;
using System.Numerics;
using Map = DalsaTec.Gaea.Engine.Map;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

internal static class Morph
{
    internal static DalsaTec.Gaea.Engine.Map DistanceRT(DalsaTec.Gaea.Engine.Map h, DistanceRTStyle Mode = DistanceRTStyle.Asterisk, int Directions = 3, float Skew = 0f, float Angle = 0f, float AngularJitter = 0f, float Falloff = 0.5f, float FalloffJitter = 0f, bool InvertInput = false, bool InvertOutput = false, int Seed = 0)
    {
        // With InvertInput false the working map is 1 - h, built per SIMD vector; with true it is
        // an unchanged copy of h. Either way it is a new map owned and disposed by this using
        // block.
        using (DalsaTec.Gaea.Engine.Map map = InvertInput ? h.Copy() : DalsaTec.Gaea.Engine.Map.Generate(h, (System.Numerics.Vector<float> t) => global::System.Numerics.Vector<float>.One - t))
        {
            float angle = Angle / NumberTable.Float(75) * NumberTable.Float(129);
            // step is the angular spacing between consecutive directions, so the directions fan
            // out evenly around the starting angle before jitter.
            float step = NumberTable.Float(153) / Directions;
            using PoolArray<Vector3> directions = new PoolArray<Vector3>(Directions);
            // Each direction draws two random numbers in a fixed order (angle jitter, then falloff
            // jitter), so the same Seed and Directions give the same vectors.
            XorShift64Star random = new XorShift64Star(Seed);
            Vector2 baseDirection = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
            for (int i = 0; i < Directions; i++)
            {
                // Jitter is scaled by step, so AngularJitter is relative to the spacing between
                // directions; with AngularJitter 0 the angle is exactly angle + i * step.
                float jitteredAngle = angle + (NumberTable.Float(1) * random.Next() - NumberTable.Float(5)) * step * AngularJitter;
                float falloff = Falloff + (random.Next() - NumberTable.Float(2)) * FalloffJitter;
                Vector2 direction = new Vector2(MathF.Cos(jitteredAngle), MathF.Sin(jitteredAngle));
                float alignment = Vector2.Dot(baseDirection, direction);
                // The factor is exp(Skew * alignment) squared, i.e. exp(2 * Skew * alignment):
                // with Skew 0 every direction gets weight 1, and with Skew > 0 directions close to
                // the base angle get longer vectors than those pointing away from it.
                float skew = MathF.Exp(Skew * alignment);
                skew *= skew;
                directions[i] = new Vector3(direction * falloff * skew, NumberTable.Float(150));
                // The un-jittered angle advances, so jitter never accumulates from one direction
                // to the next.
                angle += step;
            }
            DalsaTec.Gaea.Engine.Map result = Core.DistanceRTProcessor.DistanceRT(map, directions, (Core.DistanceRTProcessor.DistanceRTMode)Mode);
            if (!InvertOutput)
            {
                // Without InvertOutput the processor's result is flipped in place to 1 - r.
                result.Process((System.Numerics.Vector<float> r) => global::System.Numerics.Vector<float>.One - r);
            }
            return result;
        }
    }
}
