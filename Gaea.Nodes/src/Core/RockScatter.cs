/*
 * Scatters rocks over a height map by sliding each one downhill as a particle, then handing its
 * final resting cell to a RockRenderer delegate. Start positions and sizes come from an
 * XorShift64Star seeded from the settings, and a mask, when given, limits starts to cells where it
 * is positive. Each step estimates the slope from four bilinear height samples, pushes the
 * velocity down the slope, adds Momentum to the speed and moves, for at most 80 moves.
 * SimulateWithBreakage also tests impacts, can split a rock into two stacked fragments, honours
 * the stop map and cancellation, and can collect lifted 3D points. Both methods write pathMap and
 * pass heightMap and outputMap to the renderer.
 */
namespace DalsaTec.Gaea.Nodes.Core;

using System;
using System.Collections.Generic;
using System.Numerics;
using Engine;

internal class RockScatter
{
    private RockRenderer renderRock;

    internal RockScatterSettings settings;

    internal Map heightMap;

    internal Map pathMap;

    private Map maskMap;

    internal Map outputMap;

    private Map stopMap;

    private Resolution resolution;

    /// <summary>
    /// mask and stop are optional. A null argument leaves the field null, which later turns off
    /// mask sampling or stop tests. pathMap and outputMap take the height map's resolution and
    /// start cleared.
    /// </summary>
    internal RockScatter(Map heights, Map mask, Map stop, RockScatterSettings scatterSettings, RockRenderer renderer)
    {
        this.heightMap = new Map(new[] { heights });
        if (mask != null)
        {
            this.maskMap = new Map(new[] { mask });
        }
        if (stop != null)
        {
            this.stopMap = new Map(new[] { stop });
        }
        this.resolution = heights.Resolution;
        this.pathMap = new Map(this.resolution, 1);
        this.pathMap.Clear();
        this.outputMap = new Map(this.resolution, 1);
        this.outputMap.Clear();
        this.renderRock = renderer;
        this.settings = scatterSettings;
    }

    /// <summary>
    /// Lifts direction into 3D, removes its component along normal and normalizes the remainder,
    /// giving a unit vector tangent to the surface. normal must be unit length for that component
    /// to be removed completely.
    /// </summary>
    private static Vector3 ProjectOnSurface(Vector2 direction, Vector3 normal)
    {
        var v = new Vector3(direction, 0f);
        return Vector3.Normalize(v - Vector3.Dot(v, normal) * normal);
    }

    /// <summary>
    /// Returns whether cancellation was signalled; a signal also ends the rock loop early. When
    /// points is given, each rendered rock adds one point.
    /// </summary>
    internal bool SimulateWithBreakage(List<Vector3> points = null)
    {
        // Scales the collected points: x and y by the reciprocal resolution (cell 512 of 1024
        // becomes 0.5), and z by TerrainHeight/TerrainSize.
        var B2 = new Vector3(1f / this.resolution.X, 1f / this.resolution.Y, this.settings.TerrainHeight / this.settings.TerrainSize);
        var R = new RockRenderingContext
        {
            HeightMap = this.heightMap,
            OutputMap = this.outputMap
        };
        // Holds pending particles. Each rock starts as one entry, and the fragments from a split
        // are pushed and processed last-in-first-out before the next rock is drawn.
        var Stack = new List<Particle>(35);
        // Both tables use seed+73 and one NextFloat per entry, so entry k of XS_GP and entry k of
        // XS_TP come from the same float. Each split calls Next once on each table, so the
        // fragment ratio and the split direction stay tied together and repeat every 21 splits.
        var XS_GP = new PresampledRandom<float>(this.settings.Seed + 73, 21, x => x.NextFloat());
        var XS_TP = new PresampledRandom<Vector2>(this.settings.Seed + 73, 21, x =>
        {
            var angle = x.NextFloat() * MathF.PI * 2f;
            return new Vector2(MathF.Cos(angle), MathF.Sin(angle));
        });
        var AGE = this.settings.Hardness;
        // Sets break sensitivity from Hardness: tan of (1 − Hardness)·9/8·π/2, squared and
        // multiplied by 12. Hardness 0.5 gives tan(0.8836) ≈ 1.2185, so MUL_AA ≈ 17.8; Hardness 1
        // gives 0. Squaring keeps the value non-negative.
        var MUL_AA = MathF.Tan((1f - AGE) * 9f / 8f * MathF.PI / 2f);
        MUL_AA *= MUL_AA * 12f;
        var _LEN = this.settings.TerrainSize / this.heightMap.Resolution.X;
        var HAG = this.settings.TerrainHeight;
        var XS = new XorShift64Star(this.settings.Seed + 4);
        // Maps the size draw onto [FC, 1], so MaxSize·F stays at or above MinSize for draws in [0,
        // 1].
        var FC = this.settings.MinSize / this.settings.MaxSize;
        for (var I = 0; I < this.settings.Count; I += 1)
        {
            if (Cancellation.IsCancelled)
            {
                break;
            }
            Progress.Report(I / (float)this.settings.Count);
            Vector2 P;
            if (this.maskMap != null)
            {
                // Draws up to 235 positions, stopping at the first one with a positive mask value.
                // The rock is skipped once U reaches 234, which also drops a hit on the 234th or
                // 235th draw. A skipped rock is not replaced, so fewer than Count rocks may
                // result.
                var U = 0;
                do
                {
                    P = new Vector2(XS.NextFloat() * (this.resolution.X - 1), XS.NextFloat() * (this.resolution.Y - 1));
                } while (U++ < 234 && this.maskMap[(int)P.X, (int)P.Y] <= 0.0);
                if (U >= 234)
                {
                    continue;
                }
            }
            else
            {
                P = new Vector2(XS.NextFloat() * (this.resolution.X - 1), XS.NextFloat() * (this.resolution.Y - 1));
            }
            float F;
            if (this.settings.SizeDistribution == 0)
            {
                F = XS.NextFloat();
            }
            else
            {
                // Sums four draws, scales the sum by 1.5 and raises it to the eighth power through
                // three squarings. A sum of 0.4 gives 0.6^8 ≈ 0.0168, so small sums land near FC.
                F = 1.5f * (XS.NextFloat() + XS.NextFloat() + XS.NextFloat() + XS.NextFloat());
                F *= F;
                F *= F;
                F *= F;
            }
            F = FC + (1f - FC) * F;
            float E = F * this.settings.MaxSize;
            Stack.Add(new Particle
            {
                Scale = F,
                Velocity = Vector2.Zero,
                Direction = Vector3.Zero,
                Position = P
            });
            // Runs until the rock and all of its fragments are resolved; a fragment may split
            // again.
            while (Stack.Count > 0)
            {
                var EMIT = true;
                var L = Stack[Stack.Count - 1];
                Stack.RemoveAt(Stack.Count - 1);
                P = L.Position;
                F = L.Scale;
                E = F * this.settings.MaxSize;
                var RAP = L.Velocity;
                // AA is the sampling half-width in cells: twice the rock's world size divided by
                // the cell size. E = 10 with a cell size of 1 samples 20 cells either way, so
                // larger rocks feel a smoother slope. A scales height differences by
                // TerrainHeight/E.
                var AA = E * 2f / _LEN;
                var A = HAG / (E * 1f);
                var B = L.Direction;
                var Y = 0;
                var Z = this.settings.Momentum;
                var YE_RK = this.settings.Restitution;
                // HR accumulates impact damage toward the split threshold of 1, and RAI is the
                // stop-map level a particle must exceed to halt. Both are drawn for every
                // particle, so this method uses more XS values per rock than Simulate, and its
                // rocks differ for the same seed.
                var HR = XS.NextFloat() * 100f;
                var RAI = XS.NextFloat() * 50f + 50f;
                while (true)
                {
                    // Records the particle's scale at each visited cell before the particle moves.
                    this.pathMap[(int)P.X, (int)P.Y] = F;
                    var X1 = this.heightMap.InterpolateBilinear(new Vector2(P.X - AA, P.Y - AA));
                    var X2 = this.heightMap.InterpolateBilinear(new Vector2(P.X + AA, P.Y - AA));
                    var X3 = this.heightMap.InterpolateBilinear(new Vector2(P.X - AA, P.Y + AA));
                    var X4 = this.heightMap.InterpolateBilinear(new Vector2(P.X + AA, P.Y + AA));
                    // Takes differences from the four corner samples: x compares right against
                    // left and y compares lower against upper, each summed over both sample pairs.
                    var N = new Vector2(X2 - X1 + X4 - X3, X3 - X1 + X4 - X2);
                    N *= A;
                    var NORMAL = Vector3.Normalize(new Vector3(-N.X, -N.Y, 1f));
                    var N_LEN = N.Length();
                    // sin(atan(n)) = n/√(1+n²) and N_COS = 1/√(1+n²), so a gradient of length 1
                    // gives about 0.707 for both.
                    var N_SIN = MathF.Sin(MathF.Atan(N_LEN));
                    var N_COS = MathF.Sqrt(1f - N_SIN * N_SIN);
                    Vector2 N_NORM;
                    if (N_LEN != 0f)
                    {
                        N_NORM = N / N_LEN;
                    }
                    else
                    {
                        N_NORM = Vector2.Zero;
                    }
                    var D = 2f * N_SIN;
                    var D2 = 0.5f * Z * N_COS;
                    // Adds N_SIN down the slope. On flat ground N_NORM is zero, so the velocity is
                    // unchanged.
                    RAP += D * 0.5f * -N_NORM;
                    var RAP_LEN = RAP.Length();
                    // A rock that starts at rest on flat ground stops here with Y = 0.
                    if (RAP_LEN == 0f)
                    {
                        break;
                    }
                    // Adds 0.25·Momentum·N_COS to the speed and keeps the direction. A negative
                    // Momentum slows the rock, and the Max clamps the speed at zero rather than
                    // reversing it.
                    RAP *= MathF.Max(0f, RAP_LEN + D2 * 0.5f) / RAP_LEN;
                    // B is the tangent direction of the previous step, and a negative dot with the
                    // new normal means the rock moved into rising surface. New rocks have B zero,
                    // so they cannot register an impact on their first step; rocks with F ≤ 0.01
                    // never register one.
                    var NORM_DOT = Vector3.Dot(B, NORMAL);
                    if (NORM_DOT < 0f && F > 0.01f)
                    {
                        NORM_DOT *= 0.75f;
                        // ER is the impact loss. A scaled dot of −0.00075 gives 0.3 − 0.1 = 0.2,
                        // which cuts the speed to 80%; scaled dots above −0.00025 give zero.
                        var ER = MathF.Max(NORM_DOT * -400f - 0.1f, 0f);
                        var YV = RAP - 1f * NORM_DOT * N_NORM;
                        // Restitution blends the deflected velocity YV with the incoming one: 1
                        // uses YV alone and 0 keeps RAP.
                        RAP = YE_RK * YV + (1f - YE_RK) * RAP;
                        RAP *= 1f - ER;
                        if (AGE < 1f)
                        {
                            ref var B3 = ref this.settings.BreakMode;
                            if (B3 == 0)
                            {
                                // Damage grows with F cubed, the squared speed and MUL_AA.
                                // BreakMode 0 adds a factor of 4/3.
                                HR += ER * F * F * F * RAP_LEN * RAP_LEN * 1.33333337f * MUL_AA;
                            }
                            else
                            {
                                HR += ER * F * F * F * RAP_LEN * RAP_LEN * MUL_AA;
                            }
                            if (HR >= 1f)
                            {
                                // FN shares F³ between two fragments with scales (F³·FN)² and
                                // (F³·(1−FN))². F = 0.8 and FN = 0.8 give 0.512, then scales of
                                // about 0.168 and 0.0105. The second fragment's side velocity uses
                                // −N2, so the two fragments spread in opposite directions.
                                var FN = 0.5f + 0.6f * XS_GP.Next();
                                var N2 = XS_TP.Next();
                                var F2 = RAP * 2f + RAP_LEN * N2 * 1.33333337f;
                                // Fragments start one step ahead. If that step leaves the map, no
                                // fragments are made, and the bounds check after the loop drops
                                // the particle.
                                P += RAP * 0.5f * N_COS / _LEN;
                                if (P.X < 0f || P.Y < 0f || P.X > this.resolution.X - 1 || P.Y > this.resolution.Y - 1)
                                {
                                    break;
                                }
                                var A2 = F * F * F;
                                Stack.Add(new Particle
                                {
                                    Scale = MathF.Pow(A2 * FN, 2f),
                                    Velocity = F2,
                                    Direction = ProjectOnSurface(F2, NORMAL),
                                    Position = P
                                });
                                FN = 1f - FN;
                                N2 = -N2;
                                F2 = RAP * 2f + RAP_LEN * N2 * 1.33333337f;
                                Stack.Add(new Particle
                                {
                                    Scale = MathF.Pow(A2 * FN, 2f),
                                    Velocity = F2,
                                    Direction = ProjectOnSurface(F2, NORMAL),
                                    Position = P
                                });
                                // A rock that splits is not rendered; only its fragments can be.
                                EMIT = false;
                                break;
                            }
                        }
                    }
                    // Stored for the next step's impact test.
                    B = ProjectOnSurface(RAP, NORMAL);
                    if (RAP is { X: 0f, Y: 0f })
                    {
                        break;
                    }
                    // Converts the world velocity to cells and shortens the step on steep slopes
                    // through N_COS.
                    P += RAP * 0.5f * N_COS / _LEN;
                    if (P.X < 0f || P.Y < 0f || P.X > this.resolution.X - 1 || P.Y > this.resolution.Y - 1)
                    {
                        break;
                    }
                    // Y counts completed moves, so at most 80 are made. After each move, a
                    // stop-map value above RAI halts the particle without rendering it.
                    if (++Y <= 79)
                    {
                        if (this.stopMap is null || !(this.stopMap[(int)P.X, (int)P.Y] > RAI))
                        {
                            continue;
                        }
                        EMIT = false;
                    }
                    break;
                }
                if (!EMIT)
                {
                    continue;
                }
                // Y of 0 means the particle never moved; it is rendered only when KeepStationary
                // is set.
                if (Y <= 0 && !this.settings.KeepStationary)
                {
                    continue;
                }
                // Catches a particle whose last move left the map, which is not rendered.
                if (P.X < 0f || P.Y < 0f || P.X > this.resolution.X - 1 || P.Y > this.resolution.Y - 1)
                {
                    continue;
                }
                // Index is the rock loop index, so every fragment of one rock shares it.
                var C = new RockRenderingParameters
                {
                    Position = new Vector2(P.X, P.Y),
                    Size = E,
                    Scale = F,
                    Index = I,
                    TerrainSize = this.settings.TerrainSize,
                    TerrainHeight = this.settings.TerrainHeight
                };
                this.renderRock(R, C);
                if (points == null)
                {
                    continue;
                }
                var B0 = this.heightMap.InterpolateBilinear(P);
                // Sets the point height to the terrain plus a lift of (3 −
                // 3F)·E/TerrainHeight·LiftFactor·1.5, which is zero for F = 1. F = 0.5, E = 10,
                // TerrainHeight 1000 and LiftFactor 1 give a lift of 0.0225 before B2 scales the
                // point.
                points.Add(new Vector3(P.X, P.Y, B0 + (3f - F * 3f) * E / this.settings.TerrainHeight * this.settings.LiftFactor * 1.5f) * B2);
            }
        }
        return Cancellation.IsCancelled;
    }

    /// <summary>
    /// Slides each rock once, using the same size rules but with no impacts, splitting, stop map or
    /// cancellation check. Starts are scaled by the full resolution, and the mask search allows up
    /// to 236 draws, skipping the rock once U reaches 235.
    /// </summary>
    internal void Simulate()
    {
        var R = new RockRenderingContext
        {
            HeightMap = this.heightMap,
            OutputMap = this.outputMap
        };
        var _LEN = this.settings.TerrainSize / this.heightMap.Resolution.X;
        var HAG = this.settings.TerrainHeight;
        var XS = new XorShift64Star(this.settings.Seed + 4);
        var FC = this.settings.MinSize / this.settings.MaxSize;
        for (var I = 0; I < this.settings.Count; I += 1)
        {
            Progress.Report(I / (float)this.settings.Count);
            Vector2 P;
            if (this.maskMap != null)
            {
                var U = 0;
                do
                {
                    P = new Vector2(XS.NextFloat() * this.resolution.X, XS.NextFloat() * this.resolution.Y);
                } while (U++ < 235 && this.maskMap[(int)P.X, (int)P.Y] <= 0.0);
                if (U >= 235)
                {
                    continue;
                }
            }
            else
            {
                P = new Vector2(XS.NextFloat() * this.resolution.X, XS.NextFloat() * this.resolution.Y);
            }
            float F;
            if (this.settings.SizeDistribution == 0)
            {
                F = XS.NextFloat();
            }
            else
            {
                F = 1.5f * (XS.NextFloat() + XS.NextFloat() + XS.NextFloat() + XS.NextFloat());
                F *= F;
                F *= F;
                F *= F;
            }
            F = FC + (1f - FC) * F;
            var E = F * this.settings.MaxSize;
            var AA = E * 2f / _LEN;
            var A = HAG / (E * 1f);
            var RAP = Vector2.Zero;
            var Y = 0;
            do
            {
                // Stores the speed from before this step's update rather than the scale.
                this.pathMap[(int)P.X, (int)P.Y] = 1f / 101f * 101f * RAP.Length();
                var X1 = this.heightMap.InterpolateBilinear(new Vector2(P.X - AA, P.Y - AA));
                var X2 = this.heightMap.InterpolateBilinear(new Vector2(P.X + AA, P.Y - AA));
                var X3 = this.heightMap.InterpolateBilinear(new Vector2(P.X - AA, P.Y + AA));
                var X4 = this.heightMap.InterpolateBilinear(new Vector2(P.X + AA, P.Y + AA));
                var N = new Vector2(X2 - X1 + X4 - X3, X3 - X1 + X4 - X2);
                N *= A;
                var N_LEN = N.Length();
                var N_SIN = MathF.Sin(MathF.Atan(N_LEN));
                var N_COS = MathF.Sqrt(1f - N_SIN * N_SIN);
                if (N_LEN != 0f)
                {
                    N /= N_LEN;
                }
                var D = 2f * N_SIN;
                var D2 = 0.5f * this.settings.Momentum * N_COS;
                RAP += D * 0.5f * -N;
                var RAP_LEN = RAP.Length();
                if (RAP_LEN == 0f)
                {
                    break;
                }
                RAP *= MathF.Max(0f, RAP_LEN + D2 * 0.5f) / RAP_LEN;
                if (RAP is { X: 0f, Y: 0f })
                {
                    break;
                }
                P += RAP * 0.5f * N_COS / _LEN;
                if (P.X < 0f || P.Y < 0f || P.X > this.resolution.X - 1 || P.Y > this.resolution.Y - 1)
                {
                    break;
                }
            } while (++Y <= 79);
            if (Y <= 0 && !this.settings.KeepStationary)
            {
                continue;
            }
            if (P.X < 0f || P.Y < 0f || P.X > this.resolution.X - 1 || P.Y > this.resolution.Y - 1)
            {
                continue;
            }
            var C = new RockRenderingParameters
            {
                Position = new Vector2(P.X, P.Y),
                Size = E,
                Scale = F,
                Index = I,
                TerrainSize = this.settings.TerrainSize,
                TerrainHeight = this.settings.TerrainHeight
            };
            this.renderRock(R, C);
        }
    }

    /// <summary>
    /// Fixed table of values generated once from a seed. Next() cycles through it, wrapping the
    /// index at count.
    /// </summary>
    private class PresampledRandom<T0>
    {
        private T0[] values;

        private int index;

        /// <summary>
        /// Calls generator count times on one XorShift64Star, so the table depends only on seed,
        /// count and generator.
        /// </summary>
        internal PresampledRandom(int seed, int count, Func<XorShift64Star, T0> generator)
        {
            var X = new XorShift64Star(seed);
            this.values = new T0[count];
            for (var Y = 0; Y < count; Y += 1)
            {
                this.values[Y] = generator(X);
            }
        }

        internal T0 Next()
        {
            // Reducing the index before each read keeps it inside the table and never lets it grow
            // past Length. A table built with count 0 makes the modulo throw.
            this.index %= this.values.Length;
            return this.values[this.index++];
        }
    }

    /// <summary>
    /// Sent to RockRenderer for each emitted rock: Position in cells, Size as the world size
    /// MaxSize·F and Scale as F.
    /// </summary>
    internal struct RockRenderingParameters
    {
        internal Vector2 Position;

        internal float Size;

        internal float Scale;

        internal int Index;

        internal float TerrainSize;

        internal float TerrainHeight;
    }

    internal struct RockRenderingContext
    {
        internal Map HeightMap;

        internal Map OutputMap;
    }

    internal struct RockScatterSettings
    {
        internal int Count;

        internal int Seed;

        internal float Momentum;

        internal float TerrainSize;

        internal float TerrainHeight;

        internal float MaxSize;

        internal float MinSize;

        /// <summary>
        /// 0 draws the size uniformly; any other value uses the eighth-power sum.
        /// </summary>
        internal int SizeDistribution;

        internal bool KeepStationary;

        internal float Restitution;

        /// <summary>
        /// At 1 or above, breakage is off; lower values raise MUL_AA.
        /// </summary>
        internal float Hardness;

        /// <summary>
        /// 0 scales damage by 4/3; any other value leaves it unscaled.
        /// </summary>
        internal int BreakMode;

        /// <summary>
        /// Used only for the lift of collected points.
        /// </summary>
        internal float LiftFactor;
    }

    private struct Particle
    {
        internal Vector2 Position;

        internal Vector2 Velocity;

        /// <summary>
        /// Unit tangent of the last move, used for the impact test. Fragments start with their
        /// split velocity projected onto the surface.
        /// </summary>
        internal Vector3 Direction;

        internal float Scale;
    }

    /// <summary>
    /// Receives the same context, holding heightMap and outputMap, for every emitted rock.
    /// </summary>
    internal delegate void RockRenderer(RockRenderingContext rockRenderingContext, RockRenderingParameters rockRenderingParameters);
}
