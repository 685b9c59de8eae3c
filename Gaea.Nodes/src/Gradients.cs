/*
 * Builds single-channel height maps shaped as hemispheres, cones, pyramids, smoothstep radial
 * falloffs and linear ramps. Most shapes go through Map.Generate with a lambda that receives
 * vectorized X and Y coordinates and returns a Vector<float> of heights. Per-shape constants are
 * broadcast into Vector<float> once, outside the lambda, so the lambda itself only does
 * arithmetic. The linear gradient and the older radial variant instead loop over rows with
 * Parallel.For. Convenience overloads derive the center and radius from the resolution and forward
 * to the explicit versions.
 */
using System;
using System.Numerics;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Processing;

namespace DalsaTec.Gaea.Nodes
{
    internal static class Gradients
    {
        internal static Map Hemisphere(Resolution resolution, float CenterX, float CenterY, float radius, float height = 1)
        {
            // Precomputing 1/r² lets the lambda normalize squared distance without a per-pixel
            // square root or division. For example, with r=4 and a pixel 2 away, p = 4/16 = 0.25
            // and height = sqrt(0.75) ≈ 0.87.
            var radiusInv2 = new Vector<float>(1.0f / (radius * radius));
            var cx = new Vector<float>(CenterX);
            var cy = new Vector<float>(CenterY);
            var one = new Vector<float>(1.0f);

            return Map.Generate(resolution, 1, (context) =>
            {
                var dx = context.X - cx;
                var dy = context.Y - cy;
                var p = dx * dx + dy * dy;
                p *= radiusInv2;

                // Clamping to 1 makes every pixel outside the radius land at height zero instead
                // of taking the square root of a negative number.
                p = MathV.Min(p, one);
                p = MathV.Sqrt(one - p);
                return p * height;
            });
        }

        internal static Map HemisphereFlattened(Resolution resolution, float CenterX, float CenterY, float radius, float height = 1)
        {
            var radiusInv2 = new Vector<float>(1.0f / (radius * radius));
            var cx = new Vector<float>(CenterX);
            var cy = new Vector<float>(CenterY);
            var one = new Vector<float>(1.0f);

            return Map.Generate(resolution, 1, (context) =>
            {
                var dx = context.X - cx;
                var dy = context.Y - cy;
                var p = dx * dx + dy * dy;
                p *= radiusInv2;

                p = MathV.Min(p, one);
                // Squaring the normalized squared distance gives sqrt(1 − d⁴/r⁴), which keeps the
                // top flatter. At d = r/√2, p = 0.5 and the height is sqrt(0.75) ≈ 0.87 instead of
                // the true hemisphere's 0.71.
                p = MathV.Sqrt(one - p * p);
                return p * height;
            });
        }

        /// <summary>The flattened hemisphere at the given map's resolution (Pond passes a blank map).</summary>
        internal static Map HemisphereFlattened(Map map, float CenterX, float CenterY, float radius, float height = 1) =>
            HemisphereFlattened(map.Resolution, CenterX, CenterY, radius, height);

        internal static Map RadialGradient(int resolution, float radius, float height = 1)
        {
            // The radius is a fraction of the map's width. Radius 1 on a 512 map becomes 256
            // pixels, reaching from the center to each edge midpoint.
            return RadialGradient(resolution, resolution / 2.0f, resolution / 2.0f, (radius / 2.0f) * resolution, height);
        }

        internal static Map RadialGradient(int resolution, float CenterX, float CenterY, float radius, float height = 1)
        {
            var radiusInv = new Vector<float>(1.0f / radius);
            var cx = new Vector<float>(CenterX);
            var cy = new Vector<float>(CenterY);
            var zero = new Vector<float>(0.0f);
            var one = new Vector<float>(1.0f);
            var two = new Vector<float>(2.0f);
            var three = new Vector<float>(3.0f);

            return Map.Generate(resolution, 1, (context) =>
            {
                var dx = context.X - cx;
                var dy = context.Y - cy;
                // Falloff is linear, from 1 at the center to 0 at the radius, and negative beyond
                // until clamped.
                var p = one - MathV.Sqrt(dx * dx + dy * dy) * radiusInv;
                p = MathV.Max(p, zero);
                // Smoothstep 3p²−2p³ turns the linear falloff into an S-curve with zero slope at
                // the center and the rim. p=0.5 stays 0.5, while p=0.25 becomes about 0.156.
                p *= p * (three - two * p);
                return p * height;
            });
        }

        internal static Map Cone(int resolution, float CenterX, float CenterY, float radius, float height = 1)
        {
            var radiusInv2 = new Vector<float>(1.0f / (radius * radius));
            var cx = new Vector<float>(CenterX);
            var cy = new Vector<float>(CenterY);
            var one = new Vector<float>(1.0f);

            return Map.Generate(resolution, 1, (context) =>
            {
                var dx = context.X - cx;
                var dy = context.Y - cy;
                var p = dx * dx + dy * dy;
                p *= radiusInv2;

                p = MathV.Min(p, one);
                // The square root of the normalized squared distance is the plain distance ratio,
                // so height falls linearly from the peak to the rim.
                p = Vector<float>.One - MathV.Sqrt(p); // reverse gradient orientation
                return p * height;
            });
        }

        internal static Map Hemisphere(int w, float Scale = 1, float Height = 1, float X = 0.5f, float Y = 0.5f, bool Flatten = false)
        
        {
            // The center is given as a fraction of the width, and the radius is Scale times w−1.
            // With the default Scale of 1, the radius is w−1 pixels, so the shape extends past the
            // map edges.
            return Flatten ? HemisphereFlattened(w, w * X, w * Y, (w - 1) * Scale, Height) :
                Hemisphere(w, w * X, w * Y, (w - 1) * Scale, Height);
        }

        internal static Map Pyramid(int resolution, float CenterX, float CenterY, float radius, float height = 1)
        {
            var radiusInv = new Vector<float>(1.0f / radius);
            var cx = new Vector<float>(CenterX);
            var cy = new Vector<float>(CenterY);
            var one = Vector<float>.One;

            return Map.Generate(resolution, 1, (context) =>
            {
                var dx = MathV.Abs(context.X - cx);
                var dy = MathV.Abs(context.Y - cy);
                // Using the larger of the two axis offsets makes the contours square, giving four
                // flat faces.
                var p = MathV.Max(dx, dy) * radiusInv;

                p = MathV.Min(p, one);
                return (one - p) * height;
            });
        }

        internal static float[] RadialGradientOld(int resolution, float CenterX, float CenterY, float radius)
        {
            // Returns a raw row-major array indexed by y * resolution + x instead of a Map. It
            // uses the same smoothstep falloff as RadialGradient, on integer pixel coordinates.
            float[] gradient = new float[resolution * resolution];
            float radiusInv = 1.0f / radius;
            
            Parallel.For(0, resolution, (y) =>
            {
                for (int x = 0; x < resolution; x++)
                {
                    float dx = x - CenterX;
                    float dy = y - CenterY;
                    float p = 1.0f - MathF.Sqrt(dx * dx + dy * dy) * radiusInv;
                    p = Math.Max(p, 0.0f);
                    p *= p * (3.0f - 2.0f * p);
                    gradient[y * resolution + x] = p;
                }
            });

            return gradient;
        }

        internal static Map LinearGradient(int resolution, float Azimuth, GradientEdgeBehaviour edgeBehaviour = GradientEdgeBehaviour.Clip)
        {
            // Integer division puts the center at floor(resolution/2). A length equal to the
            // resolution makes the ramp span the full map along the azimuth.
            return LinearGradient(resolution, resolution / 2, resolution / 2, 1.0f * resolution, Azimuth, edgeBehaviour);
        }

        internal static Map LinearGradient(Resolution resolution, float Azimuth, GradientEdgeBehaviour edgeBehaviour = GradientEdgeBehaviour.Clip)
        {
            // Only the X size of the resolution is used, for both the map size and the center.
            return LinearGradient(resolution.X, resolution.X / 2, resolution.X / 2, 1.0f * resolution.X, Azimuth, edgeBehaviour);
        }

        internal static Map LinearGradient(int resolution, float CenterX, float CenterY, float Length, float Azimuth, GradientEdgeBehaviour edgeBehaviour =  GradientEdgeBehaviour.Clip)
        {
            Map gradient = new Map(resolution, 1);
            float lengthInv = 1.0f / Length;
            // The azimuth in degrees becomes a unit direction. At 0 degrees the direction is (0,
            // 1), so p falls as y grows and the ramp is highest at y=0.
            float azimuthX = -MathF.Sin(Azimuth * (MathF.PI / 180.0f));
            float azimuthY = MathF.Cos(Azimuth * (MathF.PI / 180.0f));
            Parallel.For(0, resolution, (y) =>
            {
                for (int x = 0; x < resolution; x++)
                {
                    float dx = x - CenterX;
                    float dy = y - CenterY;

                    // Projecting the offset onto the direction and scaling by 1/Length maps the
                    // center to 0.5 and points Length/2 away to 0 or 1.
                    float p = -(dx * azimuthX + dy * azimuthY) * lengthInv + 0.5f;

                    switch (edgeBehaviour)
                    {
                        case GradientEdgeBehaviour.Clip:
                            p = MathF.Max(p, 0);
                            p = MathF.Min(p, 1);
                            break;
                        case GradientEdgeBehaviour.Repeat:
                            // Repeat keeps only the fractional part, producing a sawtooth. For
                            // example, 1.3 becomes 0.3 and −0.2 becomes 0.8.
                            p -= MathF.Floor(p);
                            break;
                        case GradientEdgeBehaviour.Mirror:
                            // Mirror folds over a period of 2, producing a triangle wave. For 1.3:
                            // halved to 0.65, fractional part 0.65, doubled to 1.3, then reflected
                            // to 0.7.
                            p *= 0.5f;
                            p -= MathF.Floor(p);
                            p *= 2.0f;
                            if (p > 1.0f)
                            {
                                p = 2.0f - p;
                            }
                            break;
                    }

                    // Each task writes only its own row y.
                    gradient[x, y] = p;
                }
            });
            
            return gradient;
        }
    }
}
