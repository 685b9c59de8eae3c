/*
 * Builds noise heightfields as flat row-major float arrays, indexed y * width + x. Perlin and
 * Voronoi configure one FNSIMD generator from FNInterface and map each sampled row from [-1, 1] to
 * [0, 1]. Gabor noise is computed entirely here from integer hashes: each lattice cell holds a
 * hashed number of impulses, and an optional Sobel direction field derived from a mask can orient
 * them. MultiFractal and MultiFractal2 stack octaves of Perlin noise, scaling each pixel's
 * contribution by a gain that a second signal updates from octave to octave through a per-row
 * varGain array. Every builder splits work by rows with Parallel.For, and each row task writes
 * only its own slice of the output.
 */
using System;
using System.Numerics;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Gaea.Engine.Core.Expressions.Variables;
using Gaea.Engine.Core.Types;
using Gaea.Processors.Makers.Internal;

namespace Gaea.Processors.Makers
{
   /// <summary>
   /// Stateless container; every generator allocates and returns a new array, and the FNSIMD
   /// instances it creates do not outlive the call.
   /// </summary>
   public static class Noise
   {
      #region Gabor Noise

      /// <summary>
      /// Produces a resolution x resolution Gabor texture in [0, 1] by sampling the point overload
      /// once per pixel in lattice space. If anisoMod is given, it is filtered and turned into a
      /// direction field that steers each impulse.
      /// </summary>
      public static float[] Gabor(int resolution, float size, float Entropy, float anisotropy,
         float anisotropyDirection, int seed = 0, float[] anisoMod = null)
      {
         // The floors keep the wavelength division finite when size or Entropy is zero or
         // negative.
         size = Math.Max(size, 0.000001f);
         Entropy = Math.Max(Entropy, 0.0001f);
         // Pixel-to-lattice scale: with size 0.1, resolution 1000 and Entropy 1, this gives 1 /
         // 100 = 0.01, so one lattice cell spans 100 pixels.
         float kernelWavelength = 1.0f / (size * resolution) * Entropy;
         float[] data = new float[resolution * resolution];

         Vector2[] grad = null;

         if (anisoMod != null)
         {
            var anisoModifier = new CustomFilter();
            // The mask is passed through CustomFilter with a value that grows with resolution *
            // size (40.96 for resolution 1024 and size 0.1) and the constant 3, before gradients
            // are taken.
            anisoMod = anisoModifier.Filter(anisoMod, 
               resolution, 
               0.2f * 2 * resolution * size, 3);

            // The gradients of the filtered mask become per-pixel orientation vectors that the
            // point overload samples through GetPixel.
            grad = MakeDirectionalField(anisoMod, resolution);
         }

         // Each task reads only the shared direction field and writes only row y of data.
         Parallel.For(0, resolution, y =>
         {
            for (int x = 0; x < resolution; x++)
            {
               float value = 0f;
               float weight = 1f;
               float totalWeight = 0f;
               float wavelength = kernelWavelength;
               // Entropy is passed in the kernelWavelength slot. The last argument, 1 /
               // wavelength, converts lattice positions back to pixel coordinates for
               // direction-field lookups.
               value += Gabor(x * wavelength, y * wavelength, Entropy, anisotropy, anisotropyDirection,
                  seed, grad, resolution, 1f / wavelength) * weight;
               totalWeight += weight;
               // With a single weight of 1 the division leaves the value unchanged; the point
               // result in [-1, 1] is then mapped to [0, 1].
               data[y * resolution + x] = value / totalWeight * 0.5f + 0.5f;
            }
         });

         return data;
      }

      /// <summary>
      /// Returns a sparse gabor noise value at point (x, y).
      ///
      /// Arguments:
      ///     kernelWavelength    - the wavelength of the stripes inside every impulse
      ///     anisotropy          - how strongly the impulses follow the orientation
      ///     anisotropyDirection - the base orientation angle
      ///     x, y                - the point where the texture is being calculated
      ///     seed                - the value whose variations define the pattern of the generated pseudo-random function
      ///     dir                 - optional direction field that orients the impulses
      ///
      /// Glossary:
      ///     impulse  - repeating element of the noise (kernel function that is being applied)
      ///     kernel   - value returned by an impulse at some point in space
      /// </summary>
      public static float Gabor(float x, float y,
         float kernelWavelength, float anisotropy, float anisotropyDirection,
         int seed = 0, Vector2[] dir = null, int resolution = 0, float rasterCoeff = 1.0f)
      {
         // Integer coordinates of the cell whose impulses interfere at (x, y)

         int cell_x = (int)(x);
         // Impulses have radius 1, so only the 3 x 3 block of cells around (cell_x, cell_y) can
         // reach the point. Truncation toward zero means negative coordinates do not floor.
         int cell_y = (int)(y);

         float val = 0;
         float suma = 0;
         for (int i = cell_y - 1; i <= cell_y + 1; ++i)
         {
            for (int j = cell_x - 1; j <= cell_x + 1; ++j)
            {
               // Every cell gets a deterministic hash of its integer coordinates shifted by seed,
               // so neighbouring pixels regenerate identical impulses for the same cell.
               int cellHash = (int)HashD(j, i) + seed;

               // Get the number of impulses in the cell (i, j)

               int n_impulses = Hash((uint)cellHash);

               // The impulse random stream for the cell starts here. Each impulse consumes exactly
               // three steps (x, y, angle), in that order.
               uint hash = HashD((uint)cellHash);


               for (int imp = 0; imp < n_impulses; ++imp)
               {
                  // The stream advances even for impulses that end up out of range. This keeps
                  // positions and angles of later impulses in the cell identical for every pixel
                  // that visits the cell.
                  hash = HashD(hash);

                  // Get the position of the impulse inside the cell

                  float x_pos = j + (hash & 0xffff) * (1.0f / 65536.0f);

                  hash = HashD(hash);

                  // The low 16 bits give a fraction in [0, 1), so the impulse lies inside cell (j,
                  // i).
                  float y_pos = i + (hash & 0xffff) * (1.0f / 65536.0f);

                  bool ir = false;
                  float x_dir, y_dir;
                  if (dir == null)
                  {
                     x_dir = 1;
                     y_dir = 0;
                  }
                  else
                  {
                     // The lookup point is the impulse centre scaled to pixel space, so every
                     // sample of the same impulse gets the same orientation.
                     Vector2 s = GetPixel(dir, resolution, x_pos * rasterCoeff, y_pos * rasterCoeff);
                     if (s.X != 0 ||
                         s.Y != 0)
                     {
                        s = Vector2.Normalize(s);
                        // The field's components are swapped, so x_dir comes from s.Y and y_dir
                        // from s.X.
                        x_dir = s.Y;
                        y_dir = s.X;
                     }
                     else
                     {
                        x_dir = 1;
                        y_dir = 0;
                        // A zero gradient, as in flat areas of the mask, falls back to the +x axis
                        // and marks the impulse so its random angle is not scaled by the
                        // anisotropy term below.
                        ir = true;
                     }
                  }

                  hash = HashD(hash);
                  // Random value in [-1, 1).
                  float angle = (((hash) & 0xffff) * (1.0f / 65536.0f) * 2.0f - 1.0f);

                  if (!ir)
                  {
                     // Spreads the angle over ±π(1 - anisotropy): anisotropy 1 aligns every
                     // impulse with its direction, and 0 gives a full random turn. Unmarked
                     // impulses keep the raw ±1 radian value.
                     angle *= (float)Math.PI * (1 - anisotropy);
                  }

                  angle += anisotropyDirection;
                  float sin = (float)Math.Sin(angle);
                  float cos = (float)Math.Cos(angle);
                  // Rotates (x_dir, y_dir) by angle. The result is a unit vector, because the
                  // direction is either normalised or axis-aligned.
                  float ang_x = cos * x_dir - sin * y_dir;
                  float ang_y = sin * x_dir + cos * y_dir;
                  // If the impulse centered at (x_pos, y_pos) influences the point (x, y)

                  // then ask it for its contribution to the sum.

                  float sqr_distance = (x_pos - x) * (x_pos - x) + (y_pos - y) * (y_pos - y);

                  // The squared-distance test with radius 1 matches the kernel envelope, which
                  // falls to zero at distance 1.
                  if (sqr_distance < 1.0f)
                     val += ImprovedGaborKernel(x - x_pos, y - y_pos,
                        kernelWavelength,
                        ang_x, ang_y,
                        ref suma);
               }
            }
         }

         // Divide the resulting sum by the sum of the impulse envelopes; the minimum
         // makes sure that the texture function doesn't divide by zero.

         suma = Math.Max(suma, 1e-8f);
         // Weighted average of the sine stripes by envelope weight, so the result stays within
         // [-1, 1]. With no impulse in range, val is 0 and the floored suma gives 0.
         return val / suma;
      }

      /// <summary>
      /// Returns one impulse's weighted sine at offset (x, y) from its centre and adds that
      /// impulse's envelope weight to suma, which the caller uses for normalisation.
      /// </summary>
      private static float ImprovedGaborKernel(float x, float y,
         float kernelWavelength, float anisotropyX, float anisotropyY,
         ref float suma) // output value 
      {
         // Distance from (x, y) to the center of the impulse 

         float dist = (float)Math.Sqrt(x * x + y * y);

         // Compute a compact envelope centered at the impulse 

         float gauss = 1 - dist;

         // compact gabor impulse changes the slope of the envelope,
         // flat around the impulse center and falling to zero at the radius
         float tempsq = gauss * gauss;
         // Envelope equals (1 - d)^2 (1 + d): 1 at the centre, 0.375 at d = 0.5, 0 at d = 1.
         tempsq *= 2 - gauss;

         // kernelWavelength is a distance transform, distance between pattern's nodes
         // anisotropyX and anisotropyY define direction of the pattern function
         // Sine wave in the center of the impulse

         float sine = (float)Math.Sin((
            x * anisotropyX +
            y * anisotropyY) / kernelWavelength * 0.5f * (2 * (float)Math.PI));

         // suma accumulates only envelope weights, not sine values, so the caller's division
         // produces a weighted mean.
         suma += tempsq;

         // The sine argument is π times the projection onto the direction over kernelWavelength,
         // so the stripe period is 2 * kernelWavelength along that direction.
         return sine * tempsq;
      }


      #region Utility methods

      /// <summary>
      /// Maps a hashed value to the number of impulses (1 to 6) placed in a cell.
      /// </summary>
      private static int Hash(uint x)
      {
         // Only the low 12 bits are kept, so hashed is in [0, 4095]. The cut points split that
         // range into bands of 672, 1001, 1001, 751, 447 and 224 values for 1 to 6 impulses.
         uint hashed = HashD(x + 7) & 0xFFF;

         if (hashed <= 671)
            return 1;
         else if (hashed <= 1672)
            return 2;
         else if (hashed <= 2673)
            return 3;
         else if (hashed <= 3424)
            return 4;
         else if (hashed <= 3871)
            return 5;
         return 6;
      }

      /// <summary>
      /// Same scheme as Hash over 4096 values, but maps to 1 to 9 with different band widths.
      /// </summary>
      private static int Hash2(uint x)
      {
         uint hashed = HashD((uint)x + 7);
         hashed = hashed & 4095;

         if (hashed <= 143)
            return 1;
         else if (hashed <= 502)
            return 2;
         else if (hashed <= 1100)
            return 3;
         else if (hashed <= 1847)
            return 4;
         else if (hashed <= 2595)
            return 5;
         else if (hashed <= 3218)
            return 6;
         else if (hashed <= 3662)
            return 7;
         else if (hashed <= 3941)
            return 8;
         else
            return 9;
      }

      // Transforms a 2d point on a integer lattice to a 1d point in
      // the domain of the hash function. An integer value is returned
      private static uint HashD(int x, int y)
      {
         // FNV-style mixing with wrapping 32-bit int arithmetic: start from the offset basis, xor
         // x, multiply, xor y, multiply. The result is reinterpreted as uint.
         return (uint)((((-2128831035 ^ (int)(x)) * 16777619) ^ (int)y) * 16777619);
      }

      // Hashes an unsigned integer in the [0, 2^32) domain to
      // another number in the same domain with a linear congruential step.
      private static uint HashD(uint h)
      {
         // Multiply-add modulo 2^32 (uint overflow wraps), so chained calls form a deterministic
         // pseudo-random stream.
         return 1402024253u * h + 586950981u;
      }

      /// <summary>
      /// Computes the classic rectangular gradient using pixel values of its neighbour
      /// </summary>
      private static Vector2 RectGradient(int x, int y, float[] data, int res)
      {
         // Neighbour indices are clamped to the image so border pixels reuse their own row or
         // column.
         int xm = x - 1;
         int xp = x + 1;
         if (xm < 0) xm = 0;
         else if (xp > res - 1) xp = res - 1;
         int yl = y - 1;
         int yp = y + 1;
         if (yl < 0) yl = 0;
         else if (yp > res - 1) yp = res - 1;

         // p1 to p3 are the row above (smaller index), p4 and p5 are the left and right
         // neighbours, and p6 to p8 are the row below.
         float p1 = data[yl * res + xm];
         float p2 = data[yl * res + x];
         float p3 = data[yl * res + xp];

         float p4 = data[y * res + xm];
         float p5 = data[y * res + xp];

         float p6 = data[yp * res + xm];
         float p7 = data[yp * res + x];
         float p8 = data[yp * res + xp];

         Vector2 grad = new Vector2
         {
            // Sobel
            X = p3 + p5 + p5 + p8 -
                p1 - p4 - p4 - p6,

            Y = p1 + p2 + p2 + p3 -
                p6 - p7 - p7 - p8
         };
         return grad;
      }

      /// <summary>
      /// Nearest-sample lookup: coordinates are truncated, then clamped to [0, resolution - 1], so
      /// out-of-range positions read the edge pixel. For example, -0.7 truncates to 0.
      /// </summary>
      private static Vector2 GetPixel(Vector2[] field, int resolution, float x, float y)
      {
         int xPos = (int)x;
         int yPos = (int)y;

         xPos = Math.Max(Math.Min(xPos, resolution - 1),
            0);
         yPos = Math.Max(Math.Min(yPos, resolution - 1),
            0);
         return field[yPos * resolution + xPos];
      }
      /// <summary>
      /// Bilinear lookup that treats pixel centres as lying at +0.5. For example, u = 10.75 becomes
      /// 10.25, reads columns 10 and 11, and weights column 11 by 0.25.
      /// </summary>
      private static Vector2 BilinearPixel(Vector2[] field, int resolution, float u, float v)
      {
         u -= 0.5f;
         v -= 0.5f;

         // Clamping before the integer split keeps left and bot in range; right and top are
         // clamped again for the last row and column.
         u = Math.Min(Math.Max(u, 0), resolution - 1);
         v = Math.Min(Math.Max(v, 0), resolution - 1);

         int left = (int)u;
         int bot = (int)v;
         int right = Math.Min(left + 1, resolution - 1);
         int top = Math.Min(bot + 1, resolution - 1);

         float xInterp = u - left;
         float yInterp = v - bot;

         return (field[resolution * bot + left] * (1f - xInterp) + field[resolution * bot + right] * xInterp) * (1 - yInterp) +
                (field[resolution * top + left] * (1f - xInterp) + field[resolution * top + right] * xInterp) * yInterp;
      }


      /// <summary>
      /// Computes a Sobel gradient for every pixel of field, using the same layout as RectGradient.
      /// Small components are snapped to zero so flat regions give a zero vector, which Gabor
      /// treats as having no direction.
      /// </summary>
      private static Vector2[] MakeDirectionalField(float[] field, int resolution)
      {
         Vector2[] directions = new Vector2[resolution * resolution];
         // Rows are independent: each task reads field and writes only its own row of directions.
         Parallel.For(0, resolution, rowIndex =>
         {

            for (int x = 0; x < resolution; ++x)
            {
               int xm = x - 1;
               int xp = x + 1;
               if (xm < 0) xm = 0;
               else if (xp > resolution - 1) xp = resolution - 1;
               int yl = rowIndex - 1;
               int yp = rowIndex + 1;
               if (yl < 0) yl = 0;
               else if (yp > resolution - 1) yp = resolution - 1;
               float p1 = field[yl * resolution + xm];
               float p2 = field[yl * resolution + x];
               float p3 = field[yl * resolution + xp];
               float p4 = field[rowIndex * resolution + xm];
               float p5 = field[rowIndex * resolution + xp];
               float p6 = field[yp * resolution + xm];
               float p7 = field[yp * resolution + x];
               float p8 = field[yp * resolution + xp];
               Vector2 vector = new Vector2();
               vector.X = (p3 + p5 + p5 + p8 - p1 - p4 - p4 - p6);
               
               vector.Y = (p1 + p2 + p2 + p3 - p6 - p7 - p7 - p8);
               // The 1e-5 threshold removes floating-point noise, so nearly flat areas count as
               // exactly flat in Gabor's zero check.
               if (Math.Abs(vector.X) < 0.00001f)
               {
                  vector.X = 0;
               }

               if (Math.Abs(vector.Y) < 0.00001f)
               {
                  vector.Y = 0;
               }
               directions[rowIndex * resolution + x] = vector;
            }
         });
         return directions;
      }
      #endregion
      #endregion
      /// <summary>
      /// The attribute lets the catch below also receive corrupted-state exceptions from the native
      /// generator on .NET Framework. In that case a blank map is returned instead of the process
      /// failing.
      /// </summary>
      [HandleProcessCorruptedStateExceptions]
      public static float[] Perlin(Vector2D size, NoiseType noise, float scale,
         int octaves, int warp, float amp, float wfreq, int woctaves, int seed,
         int x = 0, int y = 0, float w = 1, float z = 1)
      {
         // x and y are shifted by the current bounds offset.
         x += Bounds.Current.Offset.X;
         y += Bounds.Current.Offset.Y;
         float[] outBuff = new float[size.X * size.Y];
         try
         {
            using (var fn = FNInterface.Create(seed))
            {
               const float Multiplier = 512f;
               // Frequency is normalised to a 512-pixel reference. With ExportFix the reference is
               // the bounds resolution instead of the buffer width, so a tile keeps the same
               // feature size as the full export.
               float baseScale = Multiplier /
                  (Bounds.ExportFix ? Bounds.Current.Resolution : size.X);
               // The user scale is inverted, so larger values give lower frequency. With scale 0.5
               // and width 1024: baseScale 0.5, frequency 0.5 * 0.01 * 0.5 = 0.0025.
               scale = 1 - scale;
               fn.SetFrequency(scale * 0.01f * baseScale);
               fn.SetScale(1, w, z);
               fn.SetOctaves(octaves);
               fn.SetNoiseType(FNSIMD.NoiseType.PerlinFractal);
               // NoiseType and warp values outside the listed cases leave the generator's fractal
               // or perturb setting as the generator already had it.
               switch (noise)
               {
                  case NoiseType.Default:
                     fn.SetFractalType(FNSIMD.FractalType.FBM);
                     break;
                  case NoiseType.Ridged:
                     fn.SetFractalType(FNSIMD.FractalType.RigidMulti);
                     break;
                  case NoiseType.Billowy:
                     fn.SetFractalType(FNSIMD.FractalType.Billow);
                     break;
               }
               switch (warp)
               {
                  case 0:
                     fn.SetPerturbType(FNSIMD.PerturbType.None);
                     break;
                  case 1:
                     fn.SetPerturbType(FNSIMD.PerturbType.Gradient);
                     break;
                  case 2:
                     fn.SetPerturbType(FNSIMD.PerturbType.GradientFractal);
                     break;
               }

               // Warp amplitude is scaled by 10 before it reaches the generator.
               fn.SetAmp(amp * 10f);
               fn.SetWrapFreq(wfreq);
               fn.SetWrapOct(woctaves);
               // All row tasks share one generator instance that was configured before the loop.
               Parallel.For(0, size.Y, j =>
               {
                  float[] row = fn.GetPerlinSet(0, j, 0, 1, 1, size.X, 1f);
                  // transform [-1, 1] to [0, 1]

                  for (int i = 0; i < size.X; i++)
                  {
                     outBuff[j * size.X + i] = 0.5f + row[i] / 2;
                  }
               });
            }
            // Returned inside the using block, so the generator is disposed before the caller
            // receives the data.
            return outBuff;
         }
         catch (Exception)
         {
            // On any exception the caller gets a zero-filled map of the requested size rather than
            // an error.
            return new float[size.X * size.Y];
         }
      }
      /// <summary>
      /// Follows the same pattern as Perlin, but with cellular noise. Here scale is not inverted,
      /// and the reference width is always size.X.
      /// </summary>
      [HandleProcessCorruptedStateExceptions]
      public static float[] Voronoi(Vector2D size, float scale, int function, int form, int warp, float amp, float wfreq, int woctaves, int seed,
         int x = 0, int y = 0, float w = 1, float z = 1, float jitter = .45f)
      {
         float[] outBuff = new float[size.X * size.Y];
         x += Bounds.Current.Offset.X;
         y += Bounds.Current.Offset.Y;

         try
         {
            using (var fn = FNInterface.Create(seed))
            {
               float baseScale = 512f / size.X;
               fn.SetFrequency(scale * 0.01f * baseScale);
               // The lookup frequency is 100 times the main cell frequency (scale * 512 / width
               // versus scale * 0.01 * 512 / width). It feeds the Perlin lookup used by form 1.
               fn.SetCellularNoiseLookupFrequency(scale * (512f / size.X));
               fn.SetScale(1, w, z);
               fn.SetCellularNoiseLookupType(FNSIMD.NoiseType.PerlinFractal);
               fn.SetNoiseType(FNSIMD.NoiseType.Cellular);
               fn.SetCellularJitter(jitter);
               // function picks the distance metric: 0 Euclidean, 1 Manhattan, 2 Natural.
               switch (function)
               {
                  case 0:
                     fn.SetCellularDistanceFunction(FNSIMD.CellularDistanceFunction.Euclidean);
                     break;
                  case 1:
                     fn.SetCellularDistanceFunction(FNSIMD.CellularDistanceFunction.Manhattan);
                     break;
                  case 2:
                     fn.SetCellularDistanceFunction(FNSIMD.CellularDistanceFunction.Natural);
                     break;
               }

               // form picks what each cell returns, in order: cell value, noise lookup, nearest
               // distance, second distance, then the sum, difference, product and quotient of the
               // two distances.
               switch (form)
               {
                  case 0:
                     fn.SetCellularReturnType(FNSIMD.CellularReturnType.CellValue);
                     break;
                  case 1:
                     fn.SetCellularReturnType(FNSIMD.CellularReturnType.NoiseLookup);
                     break;
                  case 2:
                     fn.SetCellularReturnType(FNSIMD.CellularReturnType.Distance);
                     break;
                  case 3:
                     fn.SetCellularReturnType(FNSIMD.CellularReturnType.Distance2);
                     break;
                  case 4:
                     fn.SetCellularReturnType(FNSIMD.CellularReturnType.Distance2Add);
                     break;
                  case 5:
                     fn.SetCellularReturnType(FNSIMD.CellularReturnType.Distance2Sub);
                     break;
                  case 6:
                     fn.SetCellularReturnType(FNSIMD.CellularReturnType.Distance2Mul);
                     break;
                  case 7:
                     fn.SetCellularReturnType(FNSIMD.CellularReturnType.Distance2Div);
                     break;
               }

               switch (warp)
               {
                  case 0:
                     fn.SetPerturbType(FNSIMD.PerturbType.None);
                     break;
                  case 1:
                     fn.SetPerturbType(FNSIMD.PerturbType.Gradient);
                     break;
                  case 2:
                     fn.SetPerturbType(FNSIMD.PerturbType.GradientFractal);
                     break;
               }

               fn.SetAmp(amp * 10f);
               fn.SetWrapFreq(wfreq);
               fn.SetWrapOct(woctaves);
               Parallel.For(0, size.Y, j =>
               {
                  // Cellular values are read through GetPerlinSet, the same row call that Perlin
                  // uses.
                  float[] row = fn.GetPerlinSet(0, j, 0, 1, 1, size.X, 1f);
                  // transform [-1..1] to [0..1]
                  for (int i = 0; i < size.X; i++)
                  {
                     outBuff[j * size.X + i] = 0.5f + row[i] / 2;
                  }
               });
            }
            return outBuff;
         }
         catch (Exception)
         {
            return new float[size.X * size.Y];
         }
      }

      /// <summary>
      /// Builds a variable-gain fractal. Each octave's Perlin sample is weighted by a per-pixel
      /// multiplier that compounds a variation signal across octaves. A contrast and offset are
      /// then applied, with optional clamping to [0, 1].
      /// </summary>
      public static float[] MultiFractal(int resolution, int octaves, float size, float fractalGain,
         VariationType variationType, float variation, float smoothness, float bias, 
         float contrast, float offset, bool clamp, int seed = 0)
      {
         var fractalVariable = variation;// Scalar
         var fractalVariableType = variationType;// 0 or 1
         var fractalSmoothness = smoothness;

         if (octaves == 0)
         {
            // Octave count 0 means automatic: floor(log2(size * resolution)) + 1. For example,
            // size 0.5 and resolution 1024 give log2 512 = 9, so 10 octaves.
            octaves = (int)(Math.Log(size * resolution) * 1.4426950408889634) + 1;// log2, +- 1
         }

         size = Math.Max(size, 0.000001f);

         float[] data = new float[resolution * resolution];
         // Calculate normalisation amount for fractal
         float normalise = 1.0f;
         if (fractalGain != 1.0f)
         {
            // Divides by the sum of the geometric amplitude series. With gain 0.5 and 3 octaves
            // that sum is 1.75, so normalise is about 0.571; gain exactly 1 uses the octave count
            // instead.
            normalise /= (((float)Math.Pow(fractalGain, octaves) - 1.0f) / (fractalGain - 1.0f));
         }
         else
         {
            normalise /= ((float)octaves);
         }
         Parallel.For(0, resolution, y =>
         {
            // Create fractal
            float amplitude = normalise;
            float frequency = 1.0f / (size * resolution);


            // Seeds are derived from the row-independent seed, so every row samples the same noise
            // fields and the rows join seamlessly.
            int seed2 = seed;
            int seed3 = seed + 256;
            // Each row task creates and disposes its own generators. Only SetSeed varies the
            // pattern; the 1337 creation seed is replaced before every fill.
            FNSIMD fnGen = FNInterface.Create(1337);
            fnGen.SetNoiseType(FNSIMD.NoiseType.Perlin);
            fnGen.SetPerturbType(FNSIMD.PerturbType.None);
            FNSIMD fnGen2 = FNInterface.Create(1337);
            fnGen2.SetNoiseType(FNSIMD.NoiseType.Perlin);
            fnGen2.SetPerturbType(FNSIMD.PerturbType.None);
                    
            float[] bufferA = new float[resolution];
            float[] bufferB = new float[resolution];
            float[] varGain = new float[resolution];
            // The first secondary field, from seed + 256, initialises varGain; later octaves
            // continue from seed + 257.
            fnGen2.SetSeed(seed3++);
            fnGen2.SetFrequency(frequency);
            fnGen2.FillNoiseSet(bufferB, 0, y, 0, resolution, 1, 1, 1f);
            for (int x = 0; x < resolution; ++x)
            {
               float fltVal = bufferB[x];  // raw noise value from -1 to 1
               // Maps raw noise v in [-1, 1] to exp((v / 2 - 0.5) * variation), which lies between
               // exp(-variation) and 1 for non-negative variation.
               fltVal = (float)Math.Exp(((fltVal * 0.5f) - 0.5f) * fractalVariable);
               varGain[x] = fltVal;
            }

            for (int layer = 0; layer < octaves; ++layer)
            {
               fnGen.SetFrequency(frequency);
               fnGen.SetSeed(seed2++);

               fnGen.FillNoiseSet(bufferA, 0, y, 0, resolution, 1, 1, 1f); // select noise

               // Self-modulation makes bufferB an alias of bufferA from here on, so the variation
               // signal is the octave's own noise and fnGen2 is not used again in this row.
               if (fractalVariableType == VariationType.SelfModulation) bufferB = bufferA; // set to self modulation
               else
               {
                  fnGen2.SetFrequency(frequency);
                  fnGen2.SetSeed(seed3++);
                  fnGen2.FillNoiseSet(bufferB, 0, y, 0, resolution, 1, 1, 1f);
               }

               for (int x = 0; x < resolution; ++x)
               {
                  // FBM modified variable bias implementation
                  float VarVal = bufferB[x];

                  float Multiplier = varGain[x];
                  // The multiplier compounds across octaves through varGain, so regions where the
                  // signal stays above the smoothness threshold keep gaining strength.
                  Multiplier *= (float)Math.Exp((VarVal - fractalSmoothness) * fractalVariable);
                  if (Multiplier > 0.6f)
                  {
                     Multiplier -= 0.6f;
                     Multiplier *= 2.5f;
                     // Soft limit above 0.6: for example, 1.0 becomes (0.4 * 2.5 = 1), then 0.6 +
                     // 0.4 * 1 / 2 = 0.8. Large values approach 1 but never exceed it.
                     Multiplier = 0.6f + 0.4f * Multiplier / (1 + Multiplier);
                  }

                  varGain[x] = Multiplier;

                  float val = bufferA[x];
                  // The sample adds the weighted noise plus a bias term that pushes heavily
                  // modulated areas up and weakly modulated areas down, around a multiplier of
                  // 0.5.
                  float currentSample = data[y * resolution + x]
                     + (val * Multiplier * amplitude)
                     + (bias * ((Multiplier - 0.5f) * amplitude));
                  data[y * resolution + x] = currentSample;
               }
               // Frequency doubles each octave while amplitude is scaled by fractalGain.
               frequency += frequency;
               amplitude *= fractalGain;
            }


            for (int x = 0; x < resolution; ++x)
            {
               // Adjust
               // the contrast scales the value, the offset changes the baseline
               // around the 0.5 centre.
               float currentSample = data[y * resolution + x];
               currentSample *= contrast; 
               currentSample += 0.5f + offset;

               // Clamping
               if (clamp)
               {
                  // Clamping runs only after contrast and offset, so both can push values outside
                  // [0, 1] when clamp is false.
                  currentSample = currentSample > 1 ? 1f : currentSample;
                  currentSample = currentSample < 0 ? 0f : currentSample;
               }
               // Return

               data[y * resolution + x] = currentSample; // Output
            }
            fnGen.Dispose();
            fnGen2.Dispose();
         });

         return data;
      }

      /// <summary>
      /// Selects the octave shaping in MultiFractal2: FBM uses raw noise, Billowy applies Billonify
      /// and Ridged applies WindyI. Both non-FBM types also sample at half frequency.
      /// </summary>
      public enum MultifractalNoiseType
      {
         FBM,
         Billowy,
         Ridged,
      }

      /// <summary>
      /// SecondaryFractal draws the variation signal from its own noise field, while SelfModulation
      /// reuses each octave's primary noise.
      /// </summary>
      public enum VariationType
      {
         SecondaryFractal = 0,
         SelfModulation = 1,
      }

      /// <summary>
      /// Layered fractal with rotated octave lattices and optional domain warping. Large-scale
      /// octaves keep full amplitude until the feature-size octave is reached, and after that
      /// amplitude falls off with fractalGain. A compounded variation gain and a contrast remap
      /// shape each octave, and the result is normalised and centred on 0.5.
      /// </summary>
      public static float[] MultiFractal2(int resolution, MultifractalNoiseType noiseType, int octaves,
         float largescaleSize, float featureSize, float fractalGain,
         float edgeSmoothing, VariationType variationType, float variation, float smoothness,
         float bias, float variationContrast, float damping,
         bool warping, int warpOctaves, float relativeWarpSize, float warpStrength, 
         float warpRoughness, float warpAttenuation, float warpIterations,
         int seed = 0)
      {
         #region Parameter resolution
         var warpRough = warpRoughness;
         var warpOct = warpOctaves;
         var randomSeed = seed;

         int mapRes = resolution;

         float warpArea = warpStrength;
         float warpIterates = warpIterations;
         float baseSize = largescaleSize;
         VariationType genNoise = variationType;
         MultifractalNoiseType fractalNoiseType = noiseType;
         float fractalEdgeSmoothing = edgeSmoothing;
         float variability = variation;
         float fractalSmoothness = smoothness;
         float fractalVariableBias = bias;
         float fractalVariableContrast = variationContrast;
         float fractalVariableDamping = damping;
         int fractalBaseOctaves = octaves;

         #endregion

         #region Parameter normalisation & safeguards etc
         // Safeguards
         baseSize = Math.Max(baseSize, 0.000001f);
         relativeWarpSize = Math.Max(relativeWarpSize, 0.000001f);
         featureSize = Math.Max(featureSize, 0.000001f);
         fractalEdgeSmoothing *= 0.5f;
         // Warp attenuation of 1 gives 0.5, so the warp offset halves at every octave; attenuation
         // 0 keeps it constant.
         float warpAttenuationUsed = 1f - (warpAttenuation * 0.5f);

         if (fractalBaseOctaves == 0)
         {
            // Automatic octave count, as in MultiFractal: floor(log2(baseSize * resolution)) + 1.
            fractalBaseOctaves = (int) (Math.Log(baseSize * mapRes) * 1.4426950408889634) + 1;// log2, +- 1
         }

         // Create output data
         float[] data = new float[mapRes * mapRes];

         // log2 of the ratio between large-scale size and feature size, floored at 0. For example,
         // 0.5 / 0.05 = 10 gives about 3.32, so finalOctaves 3 and remainingFeatures 0.68.
         float numOfFeaturesAtMeso =
            (float) (Math.Log(Math.Max(baseSize / featureSize, 1.0f)) * 1.4426950408889634);

         // Select final octaves 
         int finalOctaves = (int) numOfFeaturesAtMeso;

         // Select fractional octaves 
         float remainingFeatures = 1.0f - (numOfFeaturesAtMeso - finalOctaves);
         // Equals fractalGain ^ remainingFeatures. It is the partial gain applied at the
         // fractional octave, for example 0.5 ^ 0.68 ≈ 0.62.
         float remainingAmplitude = (float) Math.Exp(remainingFeatures * Math.Log(fractalGain));

         Vector2[] cosTable = new Vector2[fractalBaseOctaves + 1];
         Vector2[] sinTable = new Vector2[fractalBaseOctaves + 1];
         // Large features computation
         float warpRegion = relativeWarpSize * baseSize * mapRes;


         // Warp displacement in pixels. For example, strength 0.5, relative size 0.5, base 0.5 and
         // resolution 1024 give region 256 and area 128. With 4 iterations the area becomes 64,
         // and then 128 after the doubling below.
         warpArea = warpArea * warpRegion;

         // Apply iteration count
         if (warpIterates > 1f)
         {
            warpArea = warpArea / (float) Math.Sqrt(warpIterates);
         }

         warpArea = warpArea * 2f;


         // Holds a per-pixel (dx, dy) offset, left at zero when warping is off, so the coordinate
         // code below is the same in both cases.
         Vector2[] directionField = new Vector2[mapRes * mapRes];

         if (warping)
         {
            Parallel.For(0, mapRes, rowIndex =>
            {
               FNSIMD tmpGen = FNInterface.Create(1337);
               tmpGen.SetNoiseType(FNSIMD.NoiseType.PerlinFractal);
               tmpGen.SetPerturbType(FNSIMD.PerturbType.None);
               tmpGen.SetFrequency(1f / warpRegion);
               tmpGen.SetGain(warpRough);
               tmpGen.SetOctaves(warpOct);
               FNSIMD tmpGen2 = FNInterface.Create(1337);
               tmpGen2.SetNoiseType(FNSIMD.NoiseType.PerlinFractal);
               tmpGen2.SetPerturbType(FNSIMD.PerturbType.None);
               tmpGen2.SetFrequency(1f / warpRegion);
               tmpGen2.SetGain(warpRough);
               tmpGen2.SetOctaves(warpOct);

               // Warp seeds depend only on seed and iteration, so all rows sample one continuous
               // warp field.
               int warpSeed = randomSeed + 512;
               float[] bufferX = new float[mapRes];
               float[] bufferY = new float[mapRes];

               // The float iteration count is compared directly, so 2.5 runs three passes while
               // the division above used sqrt(2.5).
               for (int iteration = 0; iteration < warpIterates; ++iteration)
               {
                  tmpGen.SetSeed(warpSeed++);
                  tmpGen2.SetSeed(warpSeed++);
                  tmpGen.FillNoiseSet(bufferX, 0, rowIndex, 0, mapRes, 1, 1, 1f);
                  tmpGen2.FillNoiseSet(bufferY, 0, rowIndex, 0, mapRes, 1, 1, 1f);
                  for (int i = 0; i < mapRes; ++i)
                  {
                     // Each pass adds another noise displacement, and each task touches only its
                     // own row of the shared field.
                     directionField[rowIndex * mapRes + i] += new Vector2(bufferX[i], bufferY[i]) * warpArea;
                  }
               }
               tmpGen.Dispose();
               tmpGen2.Dispose();
            });
         }
         #endregion
         #region Large Features
         // Entry k holds the axis pair rotated by k * 26.5 degrees: cosTable is the rotated x axis
         // and sinTable is its perpendicular. Sampling each octave on a differently rotated
         // lattice keeps octaves from lining up.
         for (int x = 0; x < fractalBaseOctaves + 1; ++x)
         {
            var rad = x * 26.5f * (Math.PI / 180);
            var degree = x * 26.5f * (Math.PI / 180) + Math.PI / 2;
            cosTable[x] = new Vector2((float)Math.Cos(rad), (float)Math.Sin(rad));
            sinTable[x] = new Vector2((float)Math.Cos(degree), (float)Math.Sin(degree));
         }

         var cosGradientIteration = 1f;
         if (fractalVariableContrast != 0)
         {
            // Normaliser for the contrast remap (exp(M * c) - 1) / (exp(c) - 1), which sends M = 0
            // to 0 and M = 1 to 1.
            cosGradientIteration = 1 / (float)(Math.Exp(fractalVariableContrast) - 1f);
         }
         #endregion
         #region Variation bias implementation
         Parallel.For(0, mapRes, rowIndex =>
         {
            // amplitude stays 1 for octaves below finalOctaves because it is only multiplied from
            // that octave on. variation_energy sums the amplitudes that were used, for the final
            // normalisation.
            float amplitude = 1f;
            float variation_energy = 0f;
            float frequency = 1f / (baseSize * mapRes);
            float warpScale = 1f;
            int primarySeed = randomSeed;
            int secondarySeed = randomSeed + 257;

            FNSIMD fnGen = FNInterface.Create(1337);
            fnGen.SetNoiseType(FNSIMD.NoiseType.Perlin);
            fnGen.SetPerturbType(FNSIMD.PerturbType.None);
            FNSIMD fnGen2 = FNInterface.Create(1337);
            fnGen2.SetNoiseType(FNSIMD.NoiseType.Perlin);
            fnGen2.SetPerturbType(FNSIMD.PerturbType.None);

            float[] buffer1 = new float[mapRes];
            float[] buffer2 = new float[mapRes];
            float[] varGain = new float[mapRes];
            Vector3[] coordset = new Vector3[mapRes];

            for (int x = 0; x < mapRes; ++x)
            {
               varGain[x] = 1;
            }

            // Aliasing makes the variation signal read the primary buffer, which the loop refills
            // every octave.
            if (genNoise == VariationType.SelfModulation) buffer2 = buffer1; 

            Vector2 cosDir = cosTable[0], sinDir = sinTable[0];
            for (int i = 0; i < mapRes; ++i)
            {
               // The first octave uses the unrotated table entry plus the full warp offset. Later
               // octaves rebuild the coordinates at the end of each layer with the next rotation
               // and a smaller warp.
               Vector2 coordinates = cosDir * (i + directionField[rowIndex * mapRes + i].X) +
                                     sinDir * (rowIndex + directionField[rowIndex * mapRes + i].Y);
               coordset[i] = new Vector3(coordinates.X, coordinates.Y, 0);
            }
            FNSIMD.VectorSet vectorSetB = FNSIMD.MakeVectorSet(coordset, mapRes, 1, 1, 0);

            for (int layer = 0; layer < fractalBaseOctaves; ++layer)
            {
               cosDir = cosTable[layer + 1]; sinDir = sinTable[layer + 1];
               if (fractalNoiseType == MultifractalNoiseType.FBM)
               {
                  fnGen.SetFrequency(frequency);
               }
               else
               {
                  fnGen.SetFrequency(frequency * 0.5f);
               }
               fnGen.SetSeed(primarySeed++);
               // Samples noise at the precomputed rotated and warped positions rather than on a
               // regular grid.
               fnGen.FillSampleSet(buffer1, vectorSetB, 0f, 0f, 0f);

               // Set up secondary fractal to avoid noisy edges
               if (genNoise == VariationType.SecondaryFractal)
               {
                  if (fractalNoiseType == MultifractalNoiseType.FBM)
                  {
                     fnGen2.SetFrequency(frequency);
                  }
                  else
                  {
                     fnGen2.SetFrequency(frequency * 0.5f);
                  }
                  fnGen2.SetSeed(secondarySeed++);
                  fnGen2.FillSampleSet(buffer2, vectorSetB, 0f, 0f, 0f);
               }

               warpScale *= warpAttenuationUsed;

               for (int i = 0; i < mapRes; ++i)
               {
                  float outValue = buffer2[i];
                  // fBM modified variable bias implementation
                  switch (fractalNoiseType)
                  {
                     case MultifractalNoiseType.Billowy:
                        outValue = Billonify(outValue, fractalEdgeSmoothing);
                        break;
                     case MultifractalNoiseType.Ridged:
                        outValue = WindyI(outValue, fractalEdgeSmoothing);
                        break;
                     case MultifractalNoiseType.FBM: // FBM result
                        break;
                  }

                  //convert range from [-1,1] to [0,1] then exponentiate
                  outValue = outValue * 0.5f + 0.5f; 
                  if (variability > 0)
                  {
                     // Both curves map [0, 1] onto [0, 1]: at 1, (e^0.3 - 1) * 2.858296 ≈ 1 and
                     // (e^-0.3 - 1) * -3.858296 ≈ 1. The first curve bends down for positive
                     // variability and the second bends up otherwise.
                     outValue = (float)(Math.Exp(0.3f * outValue) - 1) * 2.858296f;
                  }
                  else
                  { 
                     outValue = (float)(Math.Exp(-0.3f * outValue) - 1) * -3.858296f;
                  }

                  //then adjust the range [0,1] to -1,1
                  outValue = outValue * 2f - 1f;

                  float varSig = outValue;
                  var Multiplier = varGain[i];
                  Multiplier *= (float)Math.Exp((varSig - fractalSmoothness) * variability);
                  
                  // Contrast is applied only from the feature-size octave onward. At exactly that
                  // octave it is blended by remainingFeatures, so the change is gradual.
                  if (fractalVariableContrast != 0 && layer >= finalOctaves)
                  {
                     float remapped = (float)(Math.Exp(Multiplier * fractalVariableContrast) - 1) *
                                      cosGradientIteration;
                     if (layer == finalOctaves)
                     {
                        Multiplier = (1f - remainingFeatures) * Multiplier + remainingFeatures * remapped;
                     }
                     else
                     {
                        Multiplier = remapped;
                     }
                  }

                  // The first curve is M / (1 + M), saturating at 1; the second is M / (1 + 0.1M),
                  // saturating at 10. For M = 1 they give 0.5 and about 0.909, and a damping of
                  // 0.5 mixes these to about 0.705.
                  float dumpingFactor = 1f - 1f / (1f + Multiplier);
                  Multiplier = 10 * (1 - 1f / (1 + 0.1f * Multiplier));

                  // Use some mixture of the two curves depending on variable damping
                  Multiplier = fractalVariableDamping * dumpingFactor + (1 - fractalVariableDamping) * Multiplier;

                  // The blended value is carried into the next octave's gain. The sample itself
                  // uses M / (1 + M), in [0, 1), for example 0.705 / 1.705 ≈ 0.413.
                  varGain[i] = Multiplier;
                  Multiplier = 1f - 1f / (1f + Multiplier);

                  float v = buffer1[i];
                  switch (fractalNoiseType)
                  {
                     case MultifractalNoiseType.Billowy:
                        v = Billonify(v, fractalEdgeSmoothing);
                        break;
                     case MultifractalNoiseType.Ridged:
                        v = WindyI(v, fractalEdgeSmoothing);
                        break;
                     case MultifractalNoiseType.FBM:
                        break;
                  }


                  // The noise term and the bias term both scale with this octave's amplitude, so
                  // the final division by the summed amplitudes keeps the mean near zero.
                  float currentSample = data[rowIndex * mapRes + i]
                                        + (v * Multiplier +
                                        fractalVariableBias * (Multiplier - 0.5f)) * amplitude;

                  data[rowIndex * mapRes + i] = currentSample;
                  // Prepares the next octave's lattice: the next rotation, with the warp offset
                  // attenuated by the accumulated warpScale.
                  Vector2 newPosition = cosDir * (i + directionField[rowIndex * mapRes + i].X * warpScale) +
                                        sinDir * (rowIndex + directionField[rowIndex * mapRes + i].Y * warpScale);
                  coordset[i] = new Vector3(newPosition.X, 
                     newPosition.Y, 0);
               }
               vectorSetB = FNSIMD.MakeVectorSet(coordset, mapRes, 1, 1, 0);
               variation_energy += amplitude;
               frequency += frequency;

               // Amplitude changes only from finalOctaves on: by the partial gain once, then by
               // fractalGain for each later octave.
               if (layer >= finalOctaves)
               {
                  if (layer == finalOctaves)
                  {
                     amplitude *= remainingAmplitude;
                  }
                  else
                  {
                     amplitude *= fractalGain;
                  }
               }
            }

            // Final map should maintain range of [0, 1]
            float finalNormaliser = 1.0f / variation_energy;
            for (int x = 0; x < mapRes; ++x)
            {
               float currentSample = data[rowIndex * mapRes + x] * finalNormaliser;
               // rescale
               data[rowIndex * mapRes + x] = currentSample + 0.5f;
            }
            fnGen.Dispose();
            fnGen2.Dispose();
         });
         #endregion

         return data;
      }

      /// <summary>
      /// Odd, piecewise easing: identity for |a| ≤ 1, then 0.5 * (2 + t(2 - t)) with t = |a| - 1 up
      /// to |a| = 2, then constant 1.5. It is continuous: t = 0 gives 1 and t = 1 gives 1.5.
      /// </summary>
      private static float Bias(float a)
      {
         if (a < 0)
         {
            a = -a;
            return -((a > 2)
               ? 1.5f
               : ((a > 1)
                  ? 0.5f * (2f + (--a) * (2f - a))
                  : a));
         }
         else
         {
            return (a > 2)
               ? 1.5f
               : ((a > 1)
                  ? 0.5f * (2f + (--a) * (2f - a))
                  : a);
         }
      }

      /// <summary>
      /// Odd curve (5a - a^5) / 4 for |a| ≤ 1, reaching 1 at a = 1 and held at ±1 beyond.
      /// </summary>
      private static float Sigmoidal(float a)
      {
         if (a < 0)
         {
            a = -a;
            return -((a > 1) ? 1f : (5f * a - a * a * a * a * a) * 0.25f);
         }
         else
         {
            return (a > 1) ? 1 : (5f * a - a * a * a * a * a) * 0.25f;
         }
      }

      /// <summary>
      /// Ridged shaping: higher folded magnitudes give lower output. A zero input with edge 0.25
      /// gives 0.3 - 1.5 * 0.05 = 0.225.
      /// </summary>
      private static float WindyI(float fractalValue, float edgeSmoothing)
      {
         fractalValue = BiasImpl(fractalValue, edgeSmoothing);
         return 0.3f - 1.5f * fractalValue;
      }

      /// <summary>
      /// Billow shaping, the mirror of WindyI: the folded magnitude is scaled by 1.5 and shifted
      /// down by 0.3.
      /// </summary>
      private static float Billonify(float fractalValue, float edgeSmoothing)
      {
         fractalValue = BiasImpl(fractalValue, edgeSmoothing);
         return 1.5f * fractalValue - 0.3f;
      }
      /// <summary>
      /// Folds the value to its magnitude, then squares it below edgeSmoothing and doubles the
      /// slope above. With edge 0.25, input 0.1 becomes 0.04 and input 0.6 becomes 0.95. The result
      /// is divided by 2 - edge and 0.2 * edge is added, giving about 0.073 and 0.593. With edge 0
      /// the first branch is never taken.
      /// </summary>
      private static float BiasImpl(float fractalValue, float edgeSmoothing)
      {
         fractalValue = Math.Abs(fractalValue);
         if (fractalValue < edgeSmoothing)
         {
            fractalValue /= edgeSmoothing;
            fractalValue *= fractalValue;
            fractalValue *= edgeSmoothing;
         }
         else
         {
            fractalValue = edgeSmoothing + ((fractalValue - edgeSmoothing) * 2);
         }

         fractalValue /= 2.0f - edgeSmoothing;
         return fractalValue + edgeSmoothing * 0.2f;
      }

      /// <summary>
      /// Odd cubic 0.5a^3 + 0.5a that keeps -1, 0 and 1 fixed.
      /// </summary>
      private static float Ridgify(float fractal_value)
      {
         return 0.5f * fractal_value * fractal_value * fractal_value + 0.5f * fractal_value;
      }

      /// <summary>
      /// Odd rational function of x. It returns about 0.762 at x = 1 and about 0.917 at x = 1.5708,
      /// and approaches roughly ±1 for large |x|.
      /// </summary>
      private static float FastSin(float x)
      {
         float ax = Math.Abs(x);
         float x2 = x * x;
         return x * (2.4555075f + 2.4555075f * ax + (0.89322984f + 0.82122666f * ax) * x2)
                / (2.4450665f + (2.4450665f + x2) * Math.Abs(x + 0.8146427f * x * ax));
      }

      /// <summary>
      /// Sums ten Perlin octaves on a fixed 2048 x 2048 grid, rotating the sample lattice 17
      /// degrees per octave. Frequency and amplitude stay constant, and the sum is not normalised.
      /// </summary>
      public static float[] t0()
      {
         int resolution = 2048;
         int octaves = 10;
         FNSIMD fn = FNInterface.Create(1337);
         fn.SetNoiseType(FNSIMD.NoiseType.Perlin);
         float[] data = new float[resolution * resolution];
         FNSIMD.VectorSet[] vectorSets = new FNSIMD.VectorSet[resolution];
         double angle = 0d;
         double normalAngle = Math.PI / 2;
         Vector2 cosDir = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
         Vector2 sinDir = new Vector2((float)Math.Cos(normalAngle), (float)Math.Sin(normalAngle));
         Parallel.For(0, resolution, rowIndex =>
         {
            Vector3[] coords = new Vector3[resolution];
            for (int column = 0; column < resolution; column++)
            {
               Vector2 position = cosDir * column + sinDir * rowIndex;
               coords[column] = new Vector3(position.X, position.Y, 0f);
            }
            // The initial sets use the unrotated lattice. Each octave loop samples with the
            // current set and then stores the next octave's rotated set.
            vectorSets[rowIndex] = FNSIMD.MakeVectorSet(coords, resolution, 1, 1, 0);
         });
         for (int octave = 0; octave < octaves; octave++)
         {
            angle = (octave + 1) * 17f * (Math.PI / 180);
            normalAngle = (octave + 1) * 17f * (Math.PI / 180) + Math.PI / 2;
            cosDir = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
            sinDir = new Vector2((float)Math.Cos(normalAngle), (float)Math.Sin(normalAngle));
            // All row tasks share this generator, and the seed changes only between the parallel
            // passes.
            fn.SetSeed(octave);
            Parallel.For(0, resolution, rowIndex =>
            {
               Vector3[] coords = new Vector3[resolution];
               float[] buffer = new float[resolution];
               fn.FillSampleSet(buffer, vectorSets[rowIndex], 0f, 0f, 0f);
               for (int column = 0; column < resolution; column++)
               {
                  data[rowIndex * resolution + column] += buffer[column];
                  Vector2 position = cosDir * column + sinDir * rowIndex;
                  coords[column] = new Vector3(position.X, position.Y, 0f);
               }
               vectorSets[rowIndex] = FNSIMD.MakeVectorSet(coords, resolution, 1, 1, 0);
            });
         }
         return data;
      }

      /// <summary>
      /// Produces the same ten-octave rotated sum as t0, but each row task owns a generator and
      /// precomputed rotation tables. That makes rows fully independent, so the octave loop runs
      /// inside each task.
      /// </summary>
      public static float[] t1()
      {
         int resolution = 2048;
         int octaves = 10;
         float[] data = new float[resolution * resolution];
         Vector2[] cosTable = new Vector2[octaves + 1];
         Vector2[] sinTable = new Vector2[octaves + 1];
         for (int x = 0; x < octaves + 1; x++)
         {
            double angle = x * 17f * (Math.PI / 180);
            double normalAngle = x * 17f * (Math.PI / 180) + Math.PI / 2;
            cosTable[x] = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
            sinTable[x] = new Vector2((float)Math.Cos(normalAngle), (float)Math.Sin(normalAngle));
         }
         Parallel.For(0, resolution, rowIndex =>
         {
            FNSIMD fn = FNInterface.Create(1337);
            fn.SetNoiseType(FNSIMD.NoiseType.Perlin);
            float[] buffer = new float[resolution];
            Vector3[] coords = new Vector3[resolution];
            Vector2 cosDir = cosTable[0];
            Vector2 sinDir = sinTable[0];
            FNSIMD.VectorSet vectorSet;
            for (int column = 0; column < resolution; column++)
            {
               Vector2 position = cosDir * column + sinDir * rowIndex;
               coords[column] = new Vector3(position.X, position.Y, 0f);
            }
            vectorSet = FNSIMD.MakeVectorSet(coords, resolution, 1, 1, 0);
            for (int octave = 0; octave < octaves; octave++)
            {
               cosDir = cosTable[octave + 1];
               sinDir = sinTable[octave + 1];
               fn.SetSeed(octave);
               fn.FillSampleSet(buffer, vectorSet, 0f, 0f, 0f);
               for (int column = 0; column < resolution; column++)
               {
                  data[rowIndex * resolution + column] += buffer[column];
                  Vector2 position = cosDir * column + sinDir * rowIndex;
                  coords[column] = new Vector3(position.X, position.Y, 0f);
               }
               // The set built here, using the rotation of entry octave + 1, is the one sampled in
               // the next octave.
               vectorSet = FNSIMD.MakeVectorSet(coords, resolution, 1, 1, 0);
            }
            fn.Dispose();
         });
         return data;
      }
   }
}
