/*
 * Builds noise grids by setting up a fresh FNSIMD generator on each call, sampling a size.Y by
 * size.X block at offset (x, y), and remapping each sample with 0.5 + v/2, so -1 becomes 0 and 1
 * becomes 1. Perlin uses simplex fractal noise, with the fractal kind taken from NoiseType.
 * Voronoi uses cellular lookup noise, with the distance function and return form picked by integer
 * codes. Both set up warping the same way and fall back to a zero-filled array if anything throws.
 */
using Gaea.Engine.Core.Types;
using Gaea.Engine.Engine.Makers.Internal;
using System.Runtime.ExceptionServices;
using System.Security.Permissions;
using System;
using System.Linq;
using System.Threading.Tasks;



namespace Gaea.Engine.Engine.Makers
{
  public class Noise
  {
    public Noise()
    {

    }

    /// <summary>
    /// On .NET Framework this lets the catch below also take corrupted-state exceptions, such as
    /// access violations raised inside the generator.
    /// </summary>
    [HandleProcessCorruptedStateExceptions]
    public float[] Perlin(Vector2D size, NoiseType noise, float scale, int octaves, int warp, float amp, float wfreq, int woctaves, int seed, int x = 0, int y = 0, float w = 1f, float z = 1f)
    {
      float[] r;
      try
      {
        float[] noiseSet;
        using (FNSIMD noiseSIMD = new FNSIMD(seed))
        {

          // Ties frequency and warp amplitude to the grid width. For example, size.X = 512 gives
          // 0.5.
          float scaleAdjustment = 256.0f / size.X;

          float tempScale = scale;
          // For example, scale 5 at width 512 gives a frequency of 10.0000001 * 0.1 * 0.5 ≈ 0.5.
          // Scale 15 gives almost zero, and anything above 15 gives a negative frequency.
          tempScale = 15.0000001f - tempScale;    // Converts from noise scale to actual frequency, roughly inverse correlation -> small values = large features

          noiseSIMD.SetFrequency(tempScale * 0.1f * scaleAdjustment);

          noiseSIMD.SetAxisScales(1.0f, w, z);

          noiseSIMD.SetFractalOctaves(octaves);

          noiseSIMD.SetNoiseType(FNSIMD.NoiseType.SimplexFractal);

          // Any NoiseType not matched here leaves the generator's fractal type unchanged.
          switch (noise)
          {
            case NoiseType.Default:
              noiseSIMD.SetFractalType(FNSIMD.FractalType.FBM);
              break;
            case NoiseType.Ridged:
              noiseSIMD.SetFractalType(FNSIMD.FractalType.RidgedMulti);
              break;
            case NoiseType.Billowy:
              noiseSIMD.SetFractalType(FNSIMD.FractalType.Billow);
              break;
          }

          // Warp codes other than 0, 1 or 2 set no perturb type.
          switch (warp)
          {
            case 0:
              noiseSIMD.SetPerturbType(FNSIMD.PerturbType.None);
              break;
            case 1:
              noiseSIMD.SetPerturbType(FNSIMD.PerturbType.GradientFractal);
              break;
            case 2:
              noiseSIMD.SetPerturbType(FNSIMD.PerturbType.NormaliseFractal);
              break;
          }

          noiseSIMD.SetPerturbAmp(amp * scaleAdjustment);
          noiseSIMD.SetPerturbFrequency(wfreq);
          noiseSIMD.SetPerturbFractalOctaves(woctaves);


          // Width goes in as the last size argument, so the result holds size.Y * size.X values,
          // the same count the fallback allocates.
          noiseSet = noiseSIMD.GetNoiseSet(x, y, 0, 0, (int)size.Y, (int)size.X, 1.0f);
        }

        // For example, a raw sample of -0.4 becomes 0.3.
        Parallel.For(0, noiseSet.Length, a => { noiseSet[a] = 0.5f + noiseSet[a] / 2; });
        r = noiseSet;

      }

      catch (Exception)
      {
        // The product is cast to int, so a failed call still returns a correctly sized array of
        // zeros.
        r = new float[(int)(size.X * size.Y)];

      }

      return r;
    }


    [HandleProcessCorruptedStateExceptions]
    public float[] Voronoi(Vector2D size, float scale, int function, int form, int warp, float amp, float wfreq, int woctaves, int seed, int x = 0, int y = 0, float w = 1f, float z = 1f)
    {
      float[] r;
      try
      {
        float[] noiseSet;
        using (FNSIMD noiseSIMD = new FNSIMD((int)seed))
        {

          float scaleAdjustment = 256.0f / size.X;

          // Unlike Perlin, this is not inverted, so a larger scale gives smaller cells.
          noiseSIMD.SetFrequency(scale * 0.1f * scaleAdjustment);
          // For example, scale 10 at width 512 gives 10 * 0.6 / 512 ≈ 0.0117.
          noiseSIMD.SetCellularNoiseLookupFrequency(scale * (0.6f / size.X));

          noiseSIMD.SetAxisScales(1.0f, w, z);

          // CellularLookup reads from a second noise source, and this makes that source simplex
          // fractal.
          noiseSIMD.SetCellularNoiseLookupType(FNSIMD.NoiseType.SimplexFractal);
          noiseSIMD.SetNoiseType(FNSIMD.NoiseType.CellularLookup);

          switch (function)
          {
            case 0:
              noiseSIMD.SetCellularDistanceFunction(FNSIMD.CellularDistanceFunction.Euclidean);
              break;
            case 1:
              noiseSIMD.SetCellularDistanceFunction(FNSIMD.CellularDistanceFunction.Manhattan);
              break;
            case 2:
              noiseSIMD.SetCellularDistanceFunction(FNSIMD.CellularDistanceFunction.Natural);
              break;
          }

          // Form codes 0 to 7 map to the return types in listed order. Other values leave the
          // return type unchanged.
          switch (form)
          {
            case 0:
              noiseSIMD.SetCellularReturnType(FNSIMD.CellularReturnType.Cellular2Div);
              break;
            case 1:
              noiseSIMD.SetCellularReturnType(FNSIMD.CellularReturnType.Cellular2Add);
              break;
            case 2:
              noiseSIMD.SetCellularReturnType(FNSIMD.CellularReturnType.Cellular2Sub);
              break;
            case 3:
              noiseSIMD.SetCellularReturnType(FNSIMD.CellularReturnType.CellularDistance);
              break;
            case 4:
              noiseSIMD.SetCellularReturnType(FNSIMD.CellularReturnType.CellularDistance2);
              break;
            case 5:
              noiseSIMD.SetCellularReturnType(FNSIMD.CellularReturnType.CellularLookup);
              break;
            case 6:
              noiseSIMD.SetCellularReturnType(FNSIMD.CellularReturnType.Distance);
              break;
            case 7:
              noiseSIMD.SetCellularReturnType(FNSIMD.CellularReturnType.Cellular2Mul);
              break;
          }

          switch (warp)
          {
            case 0:
              noiseSIMD.SetPerturbType(FNSIMD.PerturbType.None);
              break;
            case 1:
              noiseSIMD.SetPerturbType(FNSIMD.PerturbType.GradientFractal);
              break;
            case 2:
              noiseSIMD.SetPerturbType(FNSIMD.PerturbType.NormaliseFractal);
              break;
          }

          noiseSIMD.SetPerturbAmp(amp * scaleAdjustment);
          noiseSIMD.SetPerturbFrequency(wfreq);
          noiseSIMD.SetPerturbFractalOctaves(woctaves);

          noiseSet = noiseSIMD.GetNoiseSet(x, y, 0, 0, (int)size.Y, (int)size.X, 1.0f);
        }

        // Same 0..1 remap as Perlin. Whether it fits depends on the range the chosen return type
        // produces.
        Parallel.For(0, noiseSet.Length, a => { noiseSet[a] = 0.5f + noiseSet[a] / 2; });
        r = noiseSet;

      }
      catch (Exception)
      {
        // Same zero-filled fallback as Perlin, sized size.X * size.Y.
        r = new float[(int)(size.X * size.Y)];

      }

      return r;
    }



  }
}
