/*
 * Builds a pyramid of square height grids, each coarser level halving the resolution with a 4x4
 * weighted down-sample. It then walks back toward the finest level, pushing ambient-occlusion,
 * low-frequency height and normal-cosine values into each finer level with 9-3-3-1 bilinear
 * up-sampling. Each level links only to the finer level it came from, and every up-sampling pass
 * writes into that finer level's arrays. ComputeNextLayer must run on each coarser level first;
 * ComputeAO or RunOrderZero then runs from the coarsest level outward, because each reads the ao
 * this level received from the next coarser one.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Session = global::ProjectSession;

namespace DalsaTec.Gaea.Engine.Processing
{
    class SpectralLayerL
    {
        /// <summary>
        /// Side length of this square level; every array here holds resolution*resolution values in
        /// row-major order at index y*resolution+x.
        /// </summary>
        int resolution;
        /// <summary>
        /// The finer level this one was down-sampled from; null marks the finest level, which
        /// ComputeAO checks to decide when to apply the occlusion factor.
        /// </summary>
        public SpectralLayerL previousLayer;

        public float[] heightmap;
        /// <summary>
        /// Smoothed height written by the coarser level's ComputeAO; the values ultimately come
        /// from repeated up-sampling of the coarsest level's heightmapLF.
        /// </summary>
        public float[] heightmapLF;
        /// <summary>
        /// Neither constructor allocates ao; the coarser level's ComputeAO or RunOrderZero creates
        /// and fills it.
        /// </summary>
        public float[] ao;
        /// <summary>
        /// Z component of each normal on the finest level; ComputeAO later overwrites it with
        /// values up-sampled from the coarser level.
        /// </summary>
        public float[] normalCos;

        /// <summary>
        /// Keeps the caller's heightmap array itself, so writes through either reference are
        /// shared; normals, when given, must follow the same row-major layout with at least
        /// resolution*resolution entries.
        /// </summary>
        public SpectralLayerL(float[] heightmap, Vector3[] normals, int resolution)
        {
            this.resolution = resolution;
            this.heightmap = heightmap;

            heightmapLF = new float[resolution * resolution];

            previousLayer = null;

            // With null normals normalCos stays null, so a ComputeAO on the coarser level built
            // from this one has no normalCos here to read or write.
            if (normals != null)
            {
                normalCos = new float[resolution * resolution];
                Parallel.For(0, resolution, y2 =>
                {
                    int y = y2 * resolution;

                    for (int x = 0; x < resolution; x += 1)
                        normalCos[y + x] = normals[y + x].Z;
                });
            }
        }
        
        /// <summary>
        /// resolution&gt;&gt;1 floors odd sizes, so 512 and 513 both give 256; heightmap stays zero
        /// until ComputeNextLayer fills it.
        /// </summary>
        public SpectralLayerL(SpectralLayerL previousLayer)
        {
            resolution = previousLayer.resolution >> 1;

            heightmap = new float[resolution * resolution];
            heightmapLF = new float[resolution * resolution];
            normalCos = new float[resolution * resolution];

            this.previousLayer = previousLayer;
        }

        /// <summary>
        /// Each coarse pixel weights the fine pixels from 2x-1 to 2x+2 in each axis by the outer
        /// product of 1,3,3,1, whose entries sum to 64, so a flat fine grid of height h yields
        /// exactly h; the -1 and +2 taps past the border are clamped by SampleHeight.
        /// </summary>
        public void ComputeNextLayer()
        {
            // Each row writes only its own slice of heightmap, so rows can run in parallel.
            Parallel.For(0, resolution, y =>
            {
                for (int x = 0; x < resolution; x += 1)
                {
                    int xCoord = x << 1;
                    int yCoord = y << 1;

                    float v = 1.0f * previousLayer.SampleHeight(xCoord - 1, yCoord - 1);
                    v += 3.0f * previousLayer.SampleHeight(xCoord, yCoord - 1);
                    v += 3.0f * previousLayer.SampleHeight(xCoord + 1, yCoord - 1);
                    v += 1.0f * previousLayer.SampleHeight(xCoord + 2, yCoord - 1);
                    v += 3.0f * previousLayer.SampleHeight(xCoord - 1, yCoord);
                    v += 9.0f * previousLayer.SampleHeight(xCoord, yCoord);
                    v += 9.0f * previousLayer.SampleHeight(xCoord + 1, yCoord);
                    v += 3.0f * previousLayer.SampleHeight(xCoord + 2, yCoord);
                    v += 3.0f * previousLayer.SampleHeight(xCoord - 1, yCoord + 1);
                    v += 9.0f * previousLayer.SampleHeight(xCoord, yCoord + 1);
                    v += 9.0f * previousLayer.SampleHeight(xCoord + 1, yCoord + 1);
                    v += 3.0f * previousLayer.SampleHeight(xCoord + 2, yCoord + 1);
                    v += 1.0f * previousLayer.SampleHeight(xCoord - 1, yCoord + 2);
                    v += 3.0f * previousLayer.SampleHeight(xCoord, yCoord + 2);
                    v += 3.0f * previousLayer.SampleHeight(xCoord + 1, yCoord + 2);
                    v += 1.0f * previousLayer.SampleHeight(xCoord + 2, yCoord + 2);
                    v /= 64.0f;

                    heightmap[y * resolution + x] = v;
                }
            });
        }

        /// <summary>
        /// Up-samples this level's ao at the finer level's coordinate: x&gt;&gt;1 is the coarse
        /// cell under the fine pixel and x3 its neighbour on the side the pixel leans toward, x2-1
        /// for even x and x2+1 for odd x. Weights 9,3,3,1 over 16 are bilinear at quarter-cell
        /// offsets; x=5 gives x2=2 and x3=3, while x=0 gives x3=-1, which clamping turns into 0.
        /// </summary>
        float SampleAO(int x, int y)
        {
            int x2 = x >> 1;
            int y2 = y >> 1;

            int x3 = x2 - 1 + 2 * (x & 1);
            int y3 = y2 - 1 + 2 * (y & 1);

            return (9 * SampleAOAtCoords(x2, y2) + 3 * SampleAOAtCoords(x3, y2) + 3 * SampleAOAtCoords(x2, y3) + 1 * SampleAOAtCoords(x3, y3)) / 16;
        }

        /// <summary>
        /// Same 9-3-3-1 up-sampling as SampleAO, over heightmap.
        /// </summary>
        float SampleHeightInterpolated(int x, int y)
        {
            int x2 = x >> 1;
            int y2 = y >> 1;

            int x3 = x2 - 1 + 2 * (x & 1);
            int y3 = y2 - 1 + 2 * (y & 1);

            return (9 * SampleHeight(x2, y2) + 3 * SampleHeight(x3, y2) + 3 * SampleHeight(x2, y3) + 1 * SampleHeight(x3, y3)) / 16;
        }

        float SampleHeightLF(int x, int y)
        {
            int x2 = x >> 1;
            int y2 = y >> 1;

            int x3 = x2 - 1 + 2 * (x & 1);
            int y3 = y2 - 1 + 2 * (y & 1);

            return (9 * SampleHeightLFAtCoords(x2, y2) + 3 * SampleHeightLFAtCoords(x3, y2) + 3 * SampleHeightLFAtCoords(x2, y3) + 1 * SampleHeightLFAtCoords(x3, y3)) / 16;
        }

        float SampleNormals(int x, int y)
        {
            int x2 = x >> 1;
            int y2 = y >> 1;

            int x3 = x2 - 1 + 2 * (x & 1);
            int y3 = y2 - 1 + 2 * (y & 1);

            return (9 * SampleNormalsAtCoords(x2, y2) + 3 * SampleNormalsAtCoords(x3, y2) + 3 * SampleNormalsAtCoords(x2, y3) + 1 * SampleNormalsAtCoords(x3, y3)) / 16;
        }

        /// <summary>
        /// Clamps both coordinates to 0..resolution-1, so reads past the border repeat edge values
        /// instead of leaving the array.
        /// </summary>
        float SampleNormalsAtCoords(int x, int y)
        {
            if (x < 0)
                x = 0;
            else if (x > resolution - 1)
                x = resolution - 1;

            if (y < 0)
                y = 0;
            else if (y > resolution - 1)
                y = resolution - 1;

            return normalCos[resolution * y + x];
        }

        float SampleHeight(int x, int y)
        {
            if (x < 0)
                x = 0;
            else if (x > resolution - 1)
                x = resolution - 1;

            if (y < 0)
                y = 0;
            else if (y > resolution - 1)
                y = resolution - 1;

            return heightmap[resolution * y + x];
        }

        float SampleHeightLFAtCoords(int x, int y)
        {
            if (x < 0)
                x = 0;
            else if (x > resolution - 1)
                x = resolution - 1;

            if (y < 0)
                y = 0;
            else if (y > resolution - 1)
                y = resolution - 1;

            return heightmapLF[resolution * y + x];
        }

        float SampleAOAtCoords(int x, int y)
        {
            if (x < 0)
                x = 0;
            else if (x > resolution - 1)
                x = resolution - 1;

            if (y < 0)
                y = 0;
            else if (y > resolution - 1)
                y = resolution - 1;

            return ao[resolution * y + x];
        }

        /// <summary>
        /// Fills previousLayer's ao, heightmapLF and normalCos with values up-sampled from this
        /// level, replacing its ao array. On intermediate levels the up-sampled ao passes through
        /// unchanged; only when previousLayer is the finest level is each pixel scaled by a factor
        /// from its own height and normal against the up-sampled ones.
        /// </summary>
        public void ComputeAO()
        {
            // Because resolution is in the divisor, zCoeff shrinks as this level grows finer.
            float zCoeff = Session.Terrain.Width / (Session.Terrain.Height * resolution);
            int resPrev = previousLayer.resolution;
            previousLayer.ao = new float[resPrev * resPrev];

            Parallel.For(0, resPrev, y =>
            {
                for (int x = 0; x < resPrev; x += 1)
                {
                    float ao = SampleAO(x, y);
                    float lf = SampleHeightLF(x, y);
                    float normalsCos = SampleNormals(x, y);

                    if (previousLayer.previousLayer == null)
                    {
                        // Both finest-level reads here happen before this iteration overwrites
                        // normalCos at the same index, and each index belongs to exactly one
                        // iteration, so the parallel rows never see a replaced value.
                        float d = (previousLayer.heightmap[y * resPrev + x] - lf) * (lg.dvx(65) / zCoeff) + (lg.dvx(171) * (previousLayer.normalCos[y * resPrev + x] - normalsCos));

                        float aoCoeff;

                        // At or below zero the factor is exp(d), in (0,1]: d=0 leaves ao unchanged
                        // and d=-1 scales it by about 0.37; positive d gives lg.dvx(0) minus
                        // 1/(d+1), which is lg.dvx(0) minus 0.5 at d=1.
                        if (d > 0.0f)
                            aoCoeff = lg.dvx(0) - 1.0f / (d + 1.0f);
                        else
                            aoCoeff = MathF.Exp(d);

                        ao *= aoCoeff;

                        ao = Math.Min(ao, 1.0f);
                    }
                    
                    // These writes replace the finest level's original normal cosines and its
                    // heightmapLF, so a second ComputeAO would start from already up-sampled
                    // values.
                    previousLayer.ao[y * resPrev + x] = ao;
                    previousLayer.heightmapLF[y * resPrev + x] = lf;
                    previousLayer.normalCos[y * resPrev + x] = normalsCos;
                }
            });
        }

        /// <summary>
        /// Up-samples only ao into a new array on previousLayer, leaving the finer level's
        /// heightmapLF and normalCos untouched and applying no occlusion factor.
        /// </summary>
        public void RunOrderZero()
        {
            int resPrev = previousLayer.resolution;
            previousLayer.ao = new float[resPrev * resPrev];
            Parallel.For(0, resPrev, y =>
            {
                for (int x = 0; x < resPrev; x += 1)
                {
                    previousLayer.ao[y * resPrev + x] = SampleAO(x, y);
                }
            });
        }
    }
}
