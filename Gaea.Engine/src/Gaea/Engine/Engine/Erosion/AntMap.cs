/*
 * Simulates water drops on a square height map and returns a separate map of where they eroded and
 * deposited, rescaled to 0–4096. Each drop walks downhill along a smoothed gradient blended with
 * its previous direction, tracing each step as a Bresenham line and recording every crossed cell
 * with its slope and a blended target height. The recorded path is then replayed in order: a cell
 * erodes toward its target height while carried water is below a capacity, and spills material
 * onto lower neighbours by a talus rule while water is above it. Each erosion or spill also
 * updates the output map. The input array is changed in place, isFit choosing whether erosion or
 * deposition writes heights, and the running scale Under ties each drop's capacity to all earlier
 * paths.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Gaea.Engine.Engine.Erosion {
  public class AntMap {
    /// <summary>
    /// dx and dy give the eight neighbour offsets in matching order, starting at the left cell (dx
    /// -1, dy 0); index j of dx, dy and dm always refers to the same neighbour.
    /// </summary>
    int[] dy = new int[] {0, 1, 1, 1, 0, -1, -1, -1};
    int[] dx = new int[] {-1, -1, 0, 1, 1, 1, 0, -1};
    /// <summary>
    /// Talus multiplier per neighbour: neighbour j is targeted dm[j] slide steps below the source,
    /// so index 1 (dx -1, dy 1) gets 0 and the left cell gets 7.
    /// </summary>
    int[] dm = new int[] {7, 0, 1, 2, 3, 4, 5, 6};
    public float[] GetAntMap(float[] HeightMap, int Duration, int BasLen, float Talus, float ErPow, float Sumando, float scalefactor, float Scal, float radio, float Kc, float GinFactor, float InFactor, float Aer, float AerSum, float Ased, float AsedSum, float Crazy, int seed, bool isFit) {
      float g = GinFactor;
      float kc = Kc;
      float[] h0 = HeightMap;
      // The map must be square; sx is the truncated square root of the length and every index
      // below is row * sx + col.
      int sx = (int)Math.Sqrt(h0.Length);
      int size = sx;
      float r1 = (float)size / 50;

      // Parameters are scaled to map size, e.g. size 512 gives r1 = 10.24 and a factor of 409, so
      // Duration 10 becomes 4090; the outer loop steps by 100, giving 41 drops.
      Duration = Duration * (int)(40 * r1);
      Talus = Talus * 0.0025f;
      ErPow = ErPow * 0.02f;
      float r2 = 1 - ErPow;
      Sumando = Sumando * 100;
      float radiosq = Scal * Scal;

      radio = radio * 0.5f;
      // Border margin kept clear so a whole step plus the 3x3 stencil stays inside the map; radio
      // 4 becomes 2 and w = 3.
      int w = (int)(Math.Floor(radio) + 1);

      g *= 0.2f;
      InFactor *= 0.1f;
      Aer *= 0.5f;
      AerSum *= 0.5f;
      Ased *= 0.5f;
      AsedSum *= 0.5f;
      Crazy *= 0.1f;

      // Erosion parameters
      int maxDrift = (int)(BasLen * r1);
      int X1 = sx;
      int Y1 = size;

      // Ajusts borders for cleaner results
      h0[0] = (h0[1] + h0[2]) / 2;

      // Output maps

      float[] OutMap = new float[sx * size];
      int DepositionTries = X1 * Y1;
      float Under = 0.0f;

      // txx starts at the cell count, so after each drop Under = 1 + (total path cells so far) /
      // cell count.
      int txx = DepositionTries;
      int ny = Y1 - w;
      int nxx = X1 - w;
      System.Random rnd = new System.Random(seed);

      for (int t = 0; t < Duration; t += 100) {

        // Start cell is drawn inside the margin on both axes; ny and nxx are equal because the map
        // is square.
        int positionX = rnd.Next(w, ny);
        int positionY = rnd.Next(w, nxx);

        float currentH = h0[positionY * sx + positionX];

        var sedimentList = new List<sv>();

        float water = 1;
        // The first direction is random, from 0 to 99 times the scaled Crazy, and enters the first
        // step through the inertia blend.
        float gradientX = rnd.Next(0, 100) * Crazy;
        float gradientY = rnd.Next(0, 100) * Crazy;

        // Drops landing on a zero height produce no path and leave Under unchanged.
        if (currentH != 0) {

          for (int i = 0; i < maxDrift && currentH != 0 && positionX > w && positionX < ny && positionY > w && positionY < nxx; i++) {
            currentH = h0[positionY * sx + positionX];

            float gradx1 = h0[(positionY + 1) * sx + positionX - 1] - h0[(positionY + 1) * sx + positionX + 1];
            float gradx2 = h0[positionY * sx + positionX - 1] - h0[positionY * sx + positionX + 1];
            float gradx3 = h0[(positionY - 1) * sx + positionX - 1] - h0[(positionY - 1) * sx + positionX + 1];
            float grady1 = h0[(positionY + 1) * sx + positionX - 1] - h0[(positionY - 1) * sx + positionX - 1];
            float grady2 = h0[(positionY + 1) * sx + positionX] - h0[(positionY - 1) * sx + positionX];
            float grady3 = h0[(positionY + 1) * sx + positionX + 1] - h0[(positionY - 1) * sx + positionX + 1];
            // Sobel-style gradient over the 3x3 stencil, with horizontal and vertical sums
            // weighted 1-2-1.
            float gradient1 = (gradx1 + 2 * gradx2 + gradx3) * 0.5f;
            float gradient2 = -(grady1 + 2 * grady2 + grady3) * 0.5f;
            // radiosq softens the normalisation: gradient (3, 4) with Scal 0 gives length 5 and
            // speed (0.6, 0.8), while a larger Scal shrinks the speed on gentle slopes.
            float length = (float)Math.Sqrt(gradient1 * gradient1 + gradient2 * gradient2 + radiosq);

            float speedX = (gradient1 / length);
            float speedY = (gradient2 / length);

            // Inertia: the new direction is the local speed plus InFactor times the previous
            // direction, renormalised below; the extra 0.01 avoids dividing by zero on flat
            // ground.
            gradientX = speedX + InFactor * gradientX;
            gradientY = speedY + InFactor * gradientY;

            float distance = (float)Math.Sqrt(gradientX * gradientX + gradientY * gradientY + 0.01);
            float m = distance;
            speedX = (gradientX / distance);
            speedY = (gradientY / distance);

            float fracx = speedX * radio;
            float fracy = speedY * radio;
            // Target cell is speed times the halved radio, rounded down; speed (0.6, 0.8) with
            // radio 2 gives fractions 1.2 and 1.6, so a step of (+1, +1).
            int tx = (int)(positionX + Math.Floor(fracx + 0.01));
            int ty = (int)(positionY + Math.Floor(fracy + 0.01));
            int sx1 = Math.Abs(tx - positionX);
            int sn = positionX < tx ? 1 : -1;
            int sy1 = Math.Abs(ty - positionY);
            int s1 = positionY < ty ? 1 : -1;
            // Bresenham line from the current cell to the target; the start cell is not recorded
            // and the target is.
            int err = (int)((sx1 > sy1 ? sx1 : -sy1) / 2.0);
            int x1 = positionX;
            int y1 = positionY;

            while (x1 != tx || y1 != ty) {
              int e2 = err;
              // When both this branch and the y branch run in one pass the line moves diagonally
              // and two cells are recorded.
              if (e2 > -sx1) {
                err -= sy1;
                x1 += sn;


                float testx = h0[y1 * sx + x1 - 1] - h0[y1 * sx + x1 + 1];
                float testy = h0[(y1 + 1) * sx + x1] - h0[(y1 - 1) * sx + x1];

                // Cosine and sine of the local slope angle: gradient (3, 4) with scalefactor 5
                // gives 5 / √50 ≈ 0.707 for both.
                float testxm = (float)(scalefactor / Math.Sqrt(testx * testx + testy * testy + scalefactor * scalefactor));
                float testym = (float)Math.Sqrt(1 - testxm * testxm);


                float l = (float)Math.Sqrt(testx * testx + testy * testy + radiosq);
                float testx1 = testx / l;
                float testy1 = testy / l;

                float test3x = gradientX + testx1;
                float test3y = gradientY + testy1;

                float test5x = (float)Math.Sqrt(test3x * test3x + test3y * test3y + 0.01);


                float testsignx = Math.Abs(testx1);
                float testsignx1 = 1 - testsignx;

                float testsigny = Math.Abs(testy1);
                float testsigny1 = 1 - testsigny;

                // sn2 and sy2 pick the lower neighbour on each axis, since a negative testx means
                // the left cell is lower and a negative testy means the row below is lower.
                int sn2 = testx1 < 0 ? x1 - 1 : x1 + 1;
                int sy2 = testy1 < 0 ? y1 + 1 : y1 - 1;

                float ht1 = h0[y1 * sx + x1];
                float ht2 = h0[sy2 * sx + x1];
                float ht3 = h0[y1 * sx + sn2];
                float ht4 = h0[sy2 * sx + sn2];

                // Bilinear blend of the cell and its three downhill neighbours, weighted by the
                // normalised gradient components.
                float wx1 = testsignx1 * ht1 + testsignx * ht3;
                float wx2 = testsignx1 * ht2 + testsignx * ht4;
                float wx3 = testsigny1 * wx1 + testsigny * wx2;
                // Target height mixes the current height (weight 1 - ErPow) with the downhill
                // blend (weight ErPow).
                float wx4 = r2 * ht1 + ErPow * wx3;

                sedimentList.Add(new sv(x1, y1, test5x, testym, wx4, m));
              }

              // Same sampling as the x branch, for a vertical step.
              if (e2 < sy1) {
                err += sx1;
                y1 += s1;


                float testx = h0[y1 * sx + x1 - 1] - h0[y1 * sx + x1 + 1];
                float testy = h0[(y1 + 1) * sx + x1] - h0[(y1 - 1) * sx + x1];

                float testxm = (float)(scalefactor / Math.Sqrt(testx * testx + testy * testy + scalefactor * scalefactor));
                float testym = (float)Math.Sqrt(1 - testxm * testxm);


                float l = (float)Math.Sqrt(testx * testx + testy * testy + radiosq);
                float testx1 = testx / l;
                float testy1 = testy / l;
                float test3x = gradientX + testx1;
                float test3y = gradientY + testy1;
                float test5x = (float)Math.Sqrt(test3x * test3x + test3y * test3y + 0.01);


                float testsignx = Math.Abs(testx1);
                float testsignx1 = 1 - testsignx;

                float testsigny = Math.Abs(testy1);
                float testsigny1 = 1 - testsigny;


                int sn2 = testx1 < 0 ? x1 - 1 : x1 + 1;
                int sy2 = testy1 < 0 ? y1 + 1 : y1 - 1;

                float ht1 = h0[y1 * sx + x1];
                float ht2 = h0[sy2 * sx + x1];
                float ht3 = h0[y1 * sx + sn2];
                float ht4 = h0[sy2 * sx + sn2];

                float wx1 = testsignx1 * ht1 + testsignx * ht3;
                float wx2 = testsignx1 * ht2 + testsignx * ht4;
                float wx3 = testsigny1 * wx1 + testsigny * wx2;
                float wx4 = r2 * ht1 + ErPow * wx3;


                sedimentList.Add(new sv(x1, y1, test5x, testym, wx4, m));
              }
            }

            //Stops when the target cell is lower than all its neighbours
            float hc = h0[ty * sx + tx];
            if (hc < h0[(ty + 1) * sx + tx] && hc < h0[(ty + 1) * sx + tx + 1] && hc < h0[ty * sx + tx + 1] && hc < h0[(ty - 1) * sx + tx + 1] && hc < h0[(ty - 1) * sx + tx] && hc < h0[(ty - 1) * sx + tx - 1] && hc < h0[ty * sx + tx - 1] && hc < h0[(ty + 1) * sx + tx - 1]) {
              break;
            }

            // After a break the drop keeps its previous cell, which the capacity pass then reads
            // for wi.
            positionX = tx;
            positionY = ty;
          }


          if (sedimentList.Count > 0) {
            // The path cells share water, OutMap and HeightMap, so they are processed in path
            // order.
            for (int a = 0; a < sedimentList.Count; a++) {
              int X = sedimentList[a].X;
              int Y = sedimentList[a].Y;
              float m = sedimentList[a].V;
              // Slope sine is floored at 0.01 so flat cells keep a nonzero capacity.
              float ws = (float)Math.Max(0.01, (double)sedimentList[a].sinA);
              // Every path cell reads the same cell, the drop's final position, scaled by Under;
              // while Under is still zero this divides by zero for the first drop.
              float wi = Math.Max(0.0f, OutMap[positionY * sx + positionX] / Under);
              float wm = g * (sedimentList[a].Gin);
              // Capacity is the product of kc, slope, stored distance, the output-map term and 0.2
              // plus g times Gin; any zero factor makes it zero.
              float sedimentCapacity = kc * ws * m * wi * (0.2f + wm);

              // Erosion: water gains the height lost to the target, and the output cell is scaled
              // by Aer and offset by AerSum.
              if (water < sedimentCapacity) {
                float deltaH = HeightMap[Y * sx + X] - sedimentList[a].H;
                // HeightMap and h0 are the same array, so this write changes the heights later
                // drops sample.
                if (isFit) { HeightMap[Y * sx + X] = sedimentList[a].H; }
                water = water + deltaH;
                OutMap[Y * sx + X] = OutMap[Y * sx + X] * Aer + AerSum;
              }

              // Checked after erosion, so one cell can erode and then spill in the same pass.
              if (water > sedimentCapacity) {

                float h1 = HeightMap[Y * sx + X] + Sumando;
                float TalSum = h1;

                for (int j = 0; j < 8; j++) {
                  int sx1 = X + dx[j];
                  int sy1 = Y + dy[j];
                  // Only interior neighbours count; the outermost ring is never read or raised.
                  if (sx1 > 0 && sx1 < Y1 - 1 && sy1 > 0 && sy1 < X1 - 1) {
                    TalSum = Math.Min(HeightMap[sy1 * sx + sx1], TalSum);
                  }
                }
                // Slide step is the drop to the lowest neighbour scaled by Talus/4096; (h1 -
                // TalSum) 100 with Talus 0.25 gives about 0.006, and steps under 0.0001 become
                // zero.
                float delta1 = (float)((h1 - TalSum) * Talus / 4096.0);
                if (delta1 < 0.0001) { delta1 = 0.0f; }


                for (int j = 0; j < 8; j++) {
                  int sx1 = X + dx[j];
                  int sy1 = Y + dy[j];

                  // Spilling stops for the rest of the neighbours once water no longer exceeds
                  // capacity.
                  if (sx1 > 0 && sx1 < Y1 - 1 && sy1 > 0 && sy1 < X1 - 1 && water > sedimentCapacity) {
                    float delta2 = dm[j] * delta1;
                    float hd = h1 - delta2;
                    float h3 = HeightMap[sy1 * sx + sx1];
                    if (h3 < hd) {
                      // Water pays for the height added to the neighbour, so a large fill can
                      // drive it negative.
                      water = water - (hd - h3);
                      if (!isFit) { HeightMap[sy1 * sx + sx1] = hd; }
                      OutMap[sy1 * sx + sx1] = OutMap[sy1 * sx + sx1] * Ased + AsedSum;
                    }
                  }

                }
              }
            }

            // Remaining water spills round the last recorded cell using the same talus rule,
            // stopping once water reaches zero.
            if (water > 0) {
              int lastX = sedimentList[sedimentList.Count - 1].X;
              int lastY = sedimentList[sedimentList.Count - 1].Y;
              float lastH = h0[lastY * sx + lastX] + Sumando;
              float lastTal = lastH;

              for (int k = 0; k < 8; k++) {
                int nbX = lastX + dx[k];
                int nbY = lastY + dy[k];
                if (nbX > 0 && nbX < Y1 - 1 && nbY > 0 && nbY < X1 - 1) {
                  lastTal = Math.Min(h0[nbY * sx + nbX], lastTal);
                }
              }
              float slide = (float)((lastH - lastTal) * Talus / 4096.0);
              if (slide < 0.0001) { slide = 0.0f; }

              for (int k = 0; k < 8; k++) {
                int nbX = lastX + dx[k];
                int nbY = lastY + dy[k];

                if (nbX > 0 && nbX < Y1 - 1 && nbY > 0 && nbY < X1 - 1 && water > 0) {
                  float drop = dm[k] * slide;
                  float targetH = lastH - drop;
                  float nbH = h0[nbY * sx + nbX];
                  if (nbH < targetH) {
                    water = water - (targetH - nbH);
                    if (!isFit) { h0[nbY * sx + nbX] = targetH; }
                    OutMap[nbY * sx + nbX] = OutMap[nbY * sx + nbX] * Ased + AsedSum;
                  }
                }
              }
            }
            // Longer paths grow Under, which divides the output-map term of later capacities.
            txx += sedimentList.Count;
            Under = (float)txx / (float)DepositionTries;
          }
        }
        // Reports progress from the step counter t against the scaled Duration.
        Global.consoleProgress(t, Duration);
      }
      //Normalizing output

      float max = 0;
      float min = float.MaxValue;

      for (int row = 0; row < X1; row++) {
        for (int col = 0; col < Y1; col++) {
          min = Math.Min(min, OutMap[row * Y1 + col]);
          max = Math.Max(max, OutMap[row * Y1 + col]);
        }
      }

      // Maps min to 0 and max to 4096; output from 10 to 20 gives norm 409.6, and a constant map
      // gives all zeros.
      float norm = max > min ? (float)(4096 / (max - min)) : 0.0f;

      for (int row = 0; row < X1; row++) {
        // Each column of a row is written by exactly one task, so the parallel writes never
        // overlap.
        System.Threading.Tasks.Parallel.For(0, Y1, delegate (int col) {
          OutMap[row * Y1 + col] = (OutMap[row * Y1 + col] - min) * norm;
        });
      }

      return OutMap;
    }
  }
}
