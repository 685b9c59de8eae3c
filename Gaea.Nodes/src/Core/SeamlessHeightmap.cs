/*
 * Makes a heightmap, and optionally an RGB texture, tile seamlessly by cross-fading each pixel
 * with the pixel a fixed offset away: first along X into the antileak maps, then along Y into the
 * output maps. The blend weight is zero at both borders and rises along a smooth curve toward the
 * centre, so borders take the shifted content while the interior stays original. The second pass
 * reads only first-pass results, so the passes must run in this order.
 */
using System;
using System.Numerics;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Engine.Utilities;

namespace DalsaTec.Gaea.Nodes.Core
{
    internal static class SeamlessHeightmap
    {
        internal static Map[] SeamlessHeightmapFunc(Map heightmap, Map texture, float innerEdge = 0.5f, float shiftX = 0.5f, float shiftY = 0.5f)
        {
            var resolution = heightmap.Resolution.X;
            // Floored at 0.01 because it is inverted below; innerEdge sets how far in from the
            // border the blend reaches full original.
            var edge = Math.Max(innerEdge, 0.01f);
            // Offset in pixels, pulled toward the centre as edge grows. Example: resolution 1024
            // with shiftX 0.5 gives (int)(0.5 + 1023 * 0.5) = 512.
            var shift = (
                X: (int)(0.5f + (resolution - 1) * ((shiftX - 0.5f) * (1f - edge) + 0.5f)),
                Y: (int)(0.5f + (resolution - 1) * ((shiftY - 0.5f) * (1f - edge) + 0.5f))
            );
            edge = 1f / edge;

            var antileakHeightmap = new Map(heightmap.Resolution, 1);
            antileakHeightmap.Clear(new float[1]);
            var outHeightmap = new Map(heightmap.Resolution, 1);
            outHeightmap.Clear(new float[1]);
            var antileakColor = texture != null ? new Map(heightmap.Resolution, 3) : null;
            var outColor = texture != null ? new Map(heightmap.Resolution, 3) : null;
            antileakColor?.Clear();
            outColor?.Clear();

            var halfResolution = resolution >> 1;
            Parallel.For(0, resolution, tex =>
            {
                for (var curSmp = 0; curSmp < resolution; curSmp++)
                {
                    // Example with resolution 1024 and innerEdge 0.5, so a factor of 2: curSmp 0
                    // gives 0, curSmp 256 gives 0.5 scaled to 1, and curSmp 512 gives 1, so only
                    // the outer quarter on each side blends.
                    var distV = 1.0f - MathF.Abs(halfResolution - curSmp) / halfResolution;
                    distV = MathF.Min(distV * edge, 1f);
                    distV = Smooth(distV);

                    var smpOff = (curSmp + shift.X) % resolution;

                    // Mix keeps the first argument at weight 1, so at the border, where distV is
                    // 0, the value comes wholly from the shifted pixel; the modulo wraps the
                    // offset index.
                    antileakHeightmap[curSmp, tex] = Mix(heightmap[curSmp, tex], heightmap[smpOff, tex], distV);

                    if (texture != null)
                    {
                        var col = new Vector3(texture.R[curSmp, tex], texture.G[curSmp, tex], texture.B[curSmp, tex]);
                        var colb = new Vector3(texture.R[smpOff, tex], texture.G[smpOff, tex], texture.B[smpOff, tex]);
                        col = Mix(col, colb, distV);
                        antileakColor.R[curSmp, tex] = col.X;
                        antileakColor.G[curSmp, tex] = col.Y;
                        antileakColor.B[curSmp, tex] = col.Z;
                    }
                }
            });

            Parallel.For(0, resolution, smp =>
            {
                var distV = 1f - MathF.Abs(halfResolution - smp) / halfResolution;
                distV = MathF.Min(distV * edge, 1f);
                distV = Smooth(distV);

                var texOff = (smp + shift.Y) % resolution;
                for (var curTex = 0; curTex < resolution; curTex++)
                {
                    outHeightmap[curTex, smp] = Mix(antileakHeightmap[curTex, smp],
                                                              antileakHeightmap[curTex, texOff], distV);

                    if (texture != null)
                    {
                        var col = new Vector3(antileakColor.R[curTex, smp], antileakColor.G[curTex, smp],
                                               antileakColor.B[curTex, smp]);
                        var colb = new Vector3(antileakColor.R[curTex, texOff], antileakColor.G[curTex, texOff],
                                                antileakColor.B[curTex, texOff]);
                        col = Mix(col, colb, distV);
                        outColor.R[curTex, smp] = col.X;
                        outColor.G[curTex, smp] = col.Y;
                        outColor.B[curTex, smp] = col.Z;
                    }
                }
            });


            // Returns three entries with a null third when a texture is given and one entry
            // otherwise, so callers must check the length.
            return texture != null ? [outHeightmap, outColor, null] : [outHeightmap];
        }

        private static float Mix(float a, float b, float r)
        {
            return (a * r) + (b * (1 - r));
        }

        private static Vector3 Mix(Vector3 a, Vector3 b, float r)
        {
            return (a * r) + (b * (1 - r));
        }

        private static float Smooth(float r)
        {
            // Smootherstep 6r^5 - 15r^4 + 10r^3 maps 0 to 0 and 1 to 1 with zero slope at both
            // ends, so the blend starts without a crease.
            var r2 = r * r;
            return r * r2 * ((6 * r2) - (15 * r) + 10) ;
        }


        /// <summary>
        /// Fills a map of the input's size with targetResolution × targetResolution shrunken copies
        /// of the input. Example: 1024 reduced to 4 gives resFactor 256, so the map is resized to
        /// 256 and added at 16 positions spaced 256 pixels apart.
        /// </summary>
        internal static Map ReduceResolution(Map heightmap, int targetResolution, float scaleFactor = 1f)
        {
            var curRes = (float)heightmap.Resolution.X;
            var resFactor = curRes / targetResolution;
            var tempMap =
                Transformer.Resize(heightmap, new Resolution((int)Math.Ceiling(resFactor)), Transformer.ResizeMethod.Bilinear);
            // Values are scaled only for single-channel maps, leaving colour maps unchanged.
            if (scaleFactor != 1 && heightmap.NumberOfChannels == 1)
            {
                tempMap *= scaleFactor;
            }

            var output = new Map(heightmap.Resolution, heightmap.NumberOfChannels);
            for (var j = 0; j < targetResolution; j++)
            {
                var y = j * resFactor;
                for (var i = 0; i < targetResolution; i++)
                {
                    var x = i * resFactor;
                    // Insert takes the position normalized by the input resolution, and
                    // BlendMode.Add sums any overlapping copies.
                    var pos = new Vector2(x / heightmap.Resolution.X, y / heightmap.Resolution.Y);

                    Transformer.Insert(tempMap, output, pos, Transformer.BlendMode.Add);
                }
            }

            return output;
        }
    }
}
