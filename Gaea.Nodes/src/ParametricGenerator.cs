/*
 * Builds a one-channel height map from a parametric shape described by ParametricSettings.
 * Generate maps every pixel to centered, rotated and scaled coordinates and hands them to
 * EvaluateScalar, which picks a pattern by Mode. Distance-based modes measure the point with
 * Distance, which uses the Polygon and Star helpers, and shape the result through Profile. Profile
 * reads ProfileConstants, built once per Generate call and only read by all rows. Generate then
 * applies Invert, Height and Clamp in that order.
 */
using System.Numerics;
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.Nodes;

internal static class ParametricGenerator
{
    private static readonly Vector<float> One = Vector<float>.One;
    private static readonly Vector<float> Zero = Vector<float>.Zero;

    /// <summary>
    /// Holds values that depend only on the settings, computed once per Generate call so the
    /// per-pixel Profile calls don't repeat the Exp. End is the exponential curve's value at
    /// distance 1 and Denominator is the span from 1 down to End. Profile subtracts End and divides
    /// by Denominator, so the Gaussian and Exponential curves run from 1 at distance 0 to 0 at
    /// distance 1.
    /// </summary>
    private readonly struct ProfileConstants
    {
        public readonly float K;
        public readonly float End;
        public readonly float Denominator;
        public readonly float SigmoidSharpness;

        public ProfileConstants(ParametricSettings s)
        {
            K = s.Falloff;
            End = MathF.Exp(-K);
            Denominator = 1.0f - End;
            // Smoothness acts as a width: halving it doubles the factor that Profile's Sigmoid
            // case multiplies its offsets by.
            SigmoidSharpness = 1.0f / s.Smoothness;
        }
    }

    private const float PI = MathF.PI;
    private const float TAU = MathF.Tau;

    #region SIMD Path

    private static Vector<float> DistanceVector(Vector<float> x, Vector<float> y, ParametricSettings s)
    {
        Vector<float> ax = Vector.Abs(x);
        Vector<float> ay = Vector.Abs(y);

        return s.Shape switch
        {
            ParametricShape.Sharp => Vector.Max(ax, ay),
            ParametricShape.Diamond => ax + ay,
            ParametricShape.Side => ay,
            ParametricShape.Capsule => Vector.SquareRoot(Vector.Max(Zero, ax - new Vector<float>(s.CapsuleLength)) *
                                                         Vector.Max(Zero, ax - new Vector<float>(s.CapsuleLength)) +
                                                         y * y) / new Vector<float>(1 + s.CapsuleLength),
            _ => Vector.SquareRoot(x * x + y * y)
        };
    }

    private static Vector<float> ProfileVector(Vector<float> distance, ParametricSettings s, ProfileConstants pc)
    {
        Vector<float> clamped = Vector.Min(One, Vector.Max(Zero, distance));
        Vector<float> inv = One - clamped;

        return s.Profile switch
        {
            ParametricProfile.Linear => inv,
            ParametricProfile.Hemisphere => Vector.SquareRoot(Vector.Max(Zero, One - clamped * clamped)),
            ParametricProfile.Parabolic => One - clamped * clamped,
            ParametricProfile.Smoothstep => One - clamped * clamped * (new Vector<float>(3) - new Vector<float>(2) * clamped),
            ParametricProfile.Smootherstep => One - clamped * clamped * clamped * (clamped * (clamped * new Vector<float>(6) - new Vector<float>(15)) + new Vector<float>(10)),
            ParametricProfile.Inverse => (One / (One + new Vector<float>(pc.K) * clamped) - new Vector<float>(1.0f / (1 + pc.K))) * new Vector<float>((1 + pc.K) / pc.K),
            ParametricProfile.Hard => Vector.ConditionalSelect(Vector.LessThan(clamped, One), One, Zero),
            ParametricProfile.Terraced => TerraceVector(inv, s.Steps),
            _ => inv
        };
    }

    private static Vector<float> TerraceVector(Vector<float> inv, int steps)
    {
        return Vector.Floor(inv * new Vector<float>(steps)) / new Vector<float>(steps);
    }

    private static Vector<float> EvaluateVector(Vector<float> x, Vector<float> y, ParametricSettings s, ProfileConstants pc)
    {
        if (s.Mode is ParametricMode.Angular or ParametricMode.Spiral)
        {
            Vector<float> ang = x * new Vector<float>(s.Frequency);

            // Fract
            Vector<float> fract = ang - Vector.Floor(ang);

            return s.Mode == ParametricMode.Angular ? fract : One - Vector.Abs(new Vector<float>(2) * fract - One);
        }

        if (s.Mode == ParametricMode.Saddle)
        {
            return new Vector<float>(0.5f) + new Vector<float>(0.5f) * (x * x - y * y);
        }

        if (s.Mode == ParametricMode.Wedge)
        {
            return One - Vector.Min(One, Vector.Max(Zero, (x + One) * new Vector<float>(0.5f)));
        }

        Vector<float> d = s.Mode == ParametricMode.RadialSteps
            ? Vector.SquareRoot(x * x + y * y)
            : DistanceVector(x, y, s);

        switch (s.Mode)
        {
            case ParametricMode.Standard:

                d = s.Plateau >= 1.0f ? Vector.ConditionalSelect(Vector.LessThanOrEqual(d, One), Zero, One) : Vector.Max(Zero, (d - new Vector<float>(s.Plateau)) / new Vector<float>(1 - s.Plateau));
                return ProfileVector(d, s, pc);

            case ParametricMode.Ring:

                return ProfileVector(Vector.Abs(d - new Vector<float>(s.RingRadius)) / new Vector<float>(s.RingWidth), s, pc);

            case ParametricMode.Crater:
                Vector<float> ring = One - SmoothstepVector(Vector.Abs(d - new Vector<float>(s.RingRadius)) / new Vector<float>(s.RingWidth));
                Vector<float> inner = One - SmoothstepVector(d / new Vector<float>(MathF.Max(s.RingRadius, 1.0E-06f)));
                return ring - inner * new Vector<float>(s.CraterDepth);

            case ParametricMode.RadialSteps:
                return TerraceVector(One - Vector.Min(One, Vector.Max(Zero, d)), s.Steps);
        }

        return Zero;
    }

    private static Vector<float> SmoothstepVector(Vector<float> t)
    {
        t = Vector.Min(One, Vector.Max(Zero, t));
        return t * t * (new Vector<float>(3) - new Vector<float>(2) * t);
    }

    #endregion

    /// <summary>
    /// Evaluates the shape over the map: pixel coordinates run −1..1 around (CenterX, CenterY),
    /// turned by Rotation and divided by Scale (x also by AspectRatio); Height, Invert and Clamp
    /// apply to the result.
    /// </summary>
    internal static Map Generate(Resolution resolution, ParametricSettings s)
    {
        var map = new Map(resolution, 1);
        var pc = new ProfileConstants(s);
        // Rotation is in degrees; sine and cosine are taken once here, outside the parallel loop,
        // and shared by all rows.
        float cos = MathF.Cos(s.Rotation * PI / 180f), sin = MathF.Sin(s.Rotation * PI / 180f);
        // Each iteration owns one row and writes only that row's pixels, so rows run concurrently
        // without locking; s and pc are only read.
        Parallel.For(0, resolution.Y, py =>
        {
            for (int px = 0; px < resolution.X; px++)
            {
                // Pixel centres map into 0..2 and are shifted by twice the center, so CenterX 0.5
                // gives u from about −1 to about 1; with 4 columns, px 0 gives 0.25 − 1 = −0.75.
                float u = (px + 0.5f) / resolution.X * 2f - 2f * s.CenterX, v = (py + 0.5f) / resolution.Y * 2f - 2f * s.CenterY;
                // Rotates (u, v) by Rotation, then divides by Scale, so a larger Scale enlarges
                // the shape; x is also divided by AspectRatio, widening the shape when AspectRatio
                // is above 1.
                float x = (u * cos - v * sin) / (s.Scale * s.AspectRatio), y = (u * sin + v * cos) / s.Scale;
                float value = EvaluateScalar(x, y, s, pc);
                // Invert comes before Height and Clamp: 0.3 with Invert and Height 2 becomes 0.7,
                // then 1.4, and Clamp cuts it to 1; without Clamp values may leave 0..1.
                if (s.Invert) value = 1f - value;
                value *= s.Height;
                map[px, py] = s.Clamp ? Math.Clamp(value, 0f, 1f) : value;
            }
        });
        return map;
    }

    #region Scalar Path

    /// <summary>
    /// Only Standard, Ring, Ripple and Wave pass through Profile; the other modes return their own
    /// curves, and an unhandled mode yields 0.
    /// </summary>
    private static float EvaluateScalar(float x, float y, ParametricSettings s, ProfileConstants pc)
    {
        switch (s.Mode)
        {
            case ParametricMode.Standard:
                float dist = Distance(x, y, s);
                // With Plateau below 1 the first Plateau of the distance flattens to 0 and the
                // rest stretches back over 0..1: Plateau 0.5 and distance 0.75 give 0.5. At 1 or
                // above the stretch would divide by zero or flip sign, so a hard step at distance
                // 1 is used instead.
                dist = s.Plateau >= 1.0f ? dist <= 1.0f ? 0.0f : 1.0f : MathF.Max(0.0f, (dist - s.Plateau) / (1.0f - s.Plateau));
                return Profile(dist, s, pc);

            case ParametricMode.Ring:
                // Distance from the circle of radius RingRadius in units of RingWidth, so the
                // profile peaks on the ring and reaches 0 one RingWidth away on either side.
                return Profile(MathF.Abs(Distance(x, y, s) - s.RingRadius) / s.RingWidth, s, pc);

            case ParametricMode.Crater:
                float dist2 = Distance(x, y, s);
                // A smooth ring bump minus a bowl that is 1 at the centre and 0 at RingRadius,
                // scaled by CraterDepth; the 1e-6 floor keeps the bowl's division finite when
                // RingRadius is 0. The result can drop below 0 inside the rim.
                return 1.0f - Smoothstep(MathF.Abs(dist2 - s.RingRadius) / s.RingWidth) - (1.0f - Smoothstep(dist2 / MathF.Max(1.0E-06f, s.RingRadius))) * s.CraterDepth;

            case ParametricMode.Ripple:
                float dist3 = Distance(x, y, s);
                // Cosine bands, Frequency rings per unit distance, are multiplied by the profile
                // so the ripples fade outward.
                float ripple = 0.5f + 0.5f * MathF.Cos(dist3 * s.Frequency * TAU);
                return ripple * Profile(dist3, s, pc);

            case ParametricMode.Angular:
                // Atan2 gives −π..π, so the angle becomes −0.5..0.5 turns; scaled by Frequency and
                // wrapped by Fract it repeats Frequency ramps around the centre.
                return Fract(MathF.Atan2(y, x) * s.Frequency / TAU);

            case ParametricMode.Spiral:

                // Adding radius times Twist shifts each angular band with distance, bending the
                // sectors into spiral arms; Twist 0 reduces to Angular.
                return Fract(MathF.Atan2(y, x) * s.Frequency / TAU + MathF.Sqrt(x * x + y * y) * s.Twist);

            case ParametricMode.Wave:
                // The cosine term is 0 where x·Frequency is whole and 1 halfway between; Profile
                // reads it as a distance, so the crests sit where it is 0.
                return Profile(0.5f - 0.5f * MathF.Cos(x * s.Frequency * TAU), s, pc);

            case ParametricMode.TriangleWave:
                // Frequency 1 and x 0.25 give 1 − |0.5 − 1| = 0.5; whole multiples give 0 and
                // half-way points give 1.
                return 1.0f - MathF.Abs(2.0f * Fract(x * s.Frequency) - 1.0f);

            case ParametricMode.Sawtooth:
                return Fract(x * s.Frequency);

            case ParametricMode.RadialSteps:
                float dist4 = MathF.Sqrt(x * x + y * y);
                float prog = 1.0f - Math.Clamp(dist4, 0.0f, 1.0f);
                float stepsVal = MathF.Floor(prog * s.Steps);
                // Steps 4 and radius 0.4 give floor(2.4)/4 = 0.5; radius 1 or beyond gives 0.
                return stepsVal / s.Steps;

            case ParametricMode.Saddle:
                // Unclamped: (1, 0) gives 1, (0, 1) gives 0, (1, 1) gives 0.5.
                return 0.5f + 0.5f * (x * x - y * y);

            case ParametricMode.Wedge:
                return 1.0f - Math.Clamp((x + 1.0f) * 0.5f, 0.0f, 1.0f);

            default:
                return 0.0f;
        }
    }

    /// <summary>
    /// Returns a distance for the chosen Shape scaled so the unit outline lies at 1, the value
    /// Profile and the plateau treat as the edge; the default is the Euclidean radius.
    /// </summary>
    private static float Distance(float x, float y, ParametricSettings s)
    {
        float ax = MathF.Abs(x);
        float ay = MathF.Abs(y);

        switch (s.Shape)
        {
            case ParametricShape.Sharp:
                return MathF.Max(ax, ay);

            case ParametricShape.Diamond:
                return ax + ay;

            case ParametricShape.Side:
                return ay;

            case ParametricShape.Capsule:
                float cx = MathF.Max(ax - s.CapsuleLength, 0.0f);
                // Distance from the segment |x| ≤ CapsuleLength, divided by 1 + CapsuleLength so
                // the tip at x = 1 + CapsuleLength reads 1.
                return MathF.Sqrt(cx * cx + y * y) / (1 + s.CapsuleLength);

            case ParametricShape.Squircle:
                // Exponent 2 gives a circle, 1 a diamond, and larger values approach a square.
                return MathF.Pow(MathF.Pow(ax, s.Squareness) + MathF.Pow(ay, s.Squareness), 1.0f / s.Squareness);

            case ParametricShape.Polygon:
                return PolygonDistance(x, y, s.Sides);

            case ParametricShape.Star:
                return StarDistance(x, y, s.StarPoints, s.InnerRadius);

            default:
                return MathF.Sqrt(x * x + y * y);
        }
    }

    /// <summary>
    /// Atan2 + π puts the angle in 0..2π; Fract folds it into one sector and the shift centres it,
    /// so ang runs −sector/2..sector/2. The radius projected on the sector's centre line over
    /// cos(π/sides) gives 1 on a polygon with corners on the unit circle: with 4 sides, (1, 0)
    /// gives cos(−π/4)/cos(π/4) = 1.
    /// </summary>
    private static float PolygonDistance(float x, float y, int sides)
    {
        float sector = TAU / sides;
        float ang = Fract((MathF.Atan2(y, x) + PI) / sector) * sector - sector * 0.5f;
        return MathF.Sqrt(x * x + y * y) * MathF.Cos(ang) / MathF.Cos(PI / sides);
    }

    /// <summary>
    /// In the first half of a sector the edge runs from radius 1 at its start to InnerRadius at its
    /// middle, in the second back out to 1 at its end. The ray at the point's angle meets that
    /// edge, and the point's radius over the edge radius gives 1 on the outline.
    /// </summary>
    private static float StarDistance(float x, float y, int points, float innerRadius)
    {
        float sector = TAU / points;
        float angle = Fract((MathF.Atan2(y, x) + PI) / sector) * sector;
        float halfSector = sector * 0.5f;
        float isEven = angle < halfSector ? 0.0f : halfSector;
        float isOdd = angle < halfSector ? halfSector : sector;
        float r1 = angle < halfSector ? 1.0f : innerRadius;
        float r2 = angle < halfSector ? innerRadius : 1.0f;
        float x1 = r1 * MathF.Cos(isEven);
        float y1 = r1 * MathF.Sin(isEven);
        float x2 = r2 * MathF.Cos(isOdd) - x1;
        float y2 = r2 * MathF.Sin(isOdd) - y1;
        // Near zero the ray is parallel to the edge and there is no intersection, so the point
        // gets distance 0.
        float denom = MathF.Cos(angle) * y2 - MathF.Sin(angle) * x2;

        if (MathF.Abs(denom) < 1.0E-10f)
        {
            return 0.0f;
        }

        float edge = (x1 * y2 - y1 * x2) / denom;
        return MathF.Sqrt(x * x + y * y) / MathF.Max(1.0E-10f, edge);
    }

    /// <summary>
    /// Clamps the distance to 0..1; most curves give 1 at distance 0 and 0 at distance 1, so curves
    /// can be swapped without rescaling.
    /// </summary>
    private static float Profile(float distance, ParametricSettings s, ProfileConstants pc)
    {
        float clamped = Math.Clamp(distance, 0.0f, 1.0f);
        float inv = 1.0f - clamped;

        switch (s.Profile)
        {
            case ParametricProfile.Linear:
                return inv;

            case ParametricProfile.Hemisphere:
                return MathF.Sqrt(MathF.Max(0.0f, 1.0f - clamped * clamped));

            case ParametricProfile.Gaussian:
                return (MathF.Exp(-pc.K * clamped * clamped) - pc.End) / pc.Denominator;

            case ParametricProfile.Parabolic:
                return 1.0f - clamped * clamped;

            case ParametricProfile.Cosine:
                return 0.5f + 0.5f * MathF.Cos(PI * clamped);

            case ParametricProfile.Exponential:
                return (MathF.Exp(-pc.K * clamped) - pc.End) / pc.Denominator;

            case ParametricProfile.Inverse:
                // K 1 and distance 0.5 give (0.667 − 0.5)·2 ≈ 0.333; the shift and factor pin the
                // ends to 1 and 0.
                return (1.0f / (1 + pc.K * clamped) - 1.0f / (1 + pc.K)) * (1 + pc.K) / pc.K;

            case ParametricProfile.Smoothstep:
                return 1.0f - Smoothstep(clamped);

            case ParametricProfile.Smootherstep:
                return 1.0f - clamped * clamped * clamped * (clamped * (clamped * 6.0f - 15.0f) + 10.0f);

            case ParametricProfile.Sigmoid:
                double sharpness = pc.SigmoidSharpness;
                double x0 = SigmoidDouble(-s.Bias * sharpness);
                double x1 = SigmoidDouble((1.0f - s.Bias) * sharpness);
                double z = SigmoidDouble((clamped - s.Bias) * sharpness);
                double spanS = x1 - x0;
                // The logistic curve centred at Bias is rescaled between its values at 0 and 1; if
                // those nearly coincide the division would blow up, so a hard step at Bias is
                // used.
                return Math.Abs(spanS) < 1.0E-10 ? clamped < s.Bias ? 1.0f : 0.0f : (float)(1.0 - (z - x0) / spanS);
            case ParametricProfile.Terraced:
                // Steps 4 and inv 0.6 give floor(2.4)/4 = 0.5.
                return MathF.Floor(inv * s.Steps) / s.Steps;

            case ParametricProfile.Hard:
                return clamped < 1.0f ? 1.0f : 0.0f;

            default:
                return inv;
        }
    }

    /// <summary>
    /// The branch keeps the Exp argument at or below 0, so it can't overflow for large |x|.
    /// </summary>
    private static double SigmoidDouble(double x)
    {
        if (x >= 0.0)
        {
            return 1.0 / (1.0 + Math.Exp(-x));
        }

        double ex = Math.Exp(x);
        return ex / (1.0 + ex);
    }

    #endregion

    #region Math Utilities

    private static float Smoothstep(float t)
    {
        t = Math.Clamp(t, 0.0f, 1.0f);
        return t * t * (3.0f - 2.0f * t);
    }

    /// <summary>
    /// Negative inputs wrap: Fract(−0.25) = 0.75, which keeps Atan2-based angles continuous.
    /// </summary>
    private static float Fract(float x)
    {
        return x - MathF.Floor(x);
    }

    #endregion
}
