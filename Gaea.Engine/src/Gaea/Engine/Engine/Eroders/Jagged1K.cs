/*
 * Simulates erosion by dropping particles near a rain point on a height grid, walking each one
 * downhill, and eroding and depositing material in place. Each drop walks up to BasLen steps. A
 * smoothed gradient plus accumulated inertia picks a target cell up to radio away, the cells on
 * the Bresenham line to it are recorded as AC entries, and the walk ends at a strict local
 * minimum. The recorded path is then applied in order. Where the carried load spreadingVal is
 * below a capacity built from slope, wetness and flow, the cell is set to an interpolated height;
 * where the load exceeds capacity, the surplus is piled onto neighbours from the offset tables. A
 * wetness grid z3 scales capacity and changes on every erosion or deposit, and the original
 * heights z5 can cap changes through Infinite.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Gaea.Engine.Core.Painter;
using Gaea.Engine.Core.Types;
using Gaea.Engine.Core.Utilities;
using Gaea.Engine.Engine.Utilities;

namespace Gaea.Engine.Engine.Eroders
{
    public class Jagged1K : EroderBase
    {
        private static int counter;
        /// <summary>
        /// offsetX, offsetY and offsetDistance are read as parallel tables indexed by n: when
        /// material is piled, the neighbour at (offsetX[n], offsetY[n]) sits offsetDistance[n]
        /// steps below the top. Loops run to offsetX.Length, so the other two tables must be at
        /// least that long.
        /// </summary>
        private int[] offsetX;
        private int[] offsetDistance;
        private int[] offsetY;

        /// <summary>
        /// X and Y only record rainX and rainY for this call; drop positions are computed from
        /// pickerX and pickerY.
        /// </summary>
        public int X { get; set; }
        public int Y { get; set; }



        /// <summary>
        /// Most tuning inputs arrive as percentages and are scaled by 0.01 first, so Duration 5000
        /// gives 50 drops. Any Duration below 100 truncates to 0 drops, leaving the map unchanged
        /// apart from the corner cell. Width is taken from row 0 for every row, so the grid must be
        /// rectangular.
        /// </summary>
        public HeightStack Erode(float[][] HeightMap, int Duration, int BasLen, float ErPow, float Sumando, float scalefactor, float Scal, float radio, float Kc, float GinFactor, float InFactor, float Ased, float Aer, float AerSum, float AsedSum, float Crazy, int seed, int rainX = -1, int rainY = -1, int rain = 1, ProgressOptions progressOptions = new ProgressOptions())
        {
            Duration = (int)(Duration * 0.01f);
            ErPow = ErPow * 0.01f;
            // inerpow and ErPow weight the blend of a path cell's own height and its downhill
            // interpolation: with ErPow 30, the new height is 0.7 of the cell plus 0.3 of the
            // interpolated value.
            float inerpow = 1.0f - ErPow;
            Sumando *= 0.01f;
            // eps keeps the gradient norms above zero on flat ground whenever Scal is not zero, so
            // the divisions below cannot divide by zero.
            float eps = Scal * Scal;
            GinFactor = GinFactor * 0.01f;
            InFactor = InFactor * 0.01f;
            Aer *= 0.01f;
            AerSum *= 0.01f;
            Ased *= 0.01f;
            AsedSum *= 0.01f;
            Crazy *= 0.01f;

            // v caps the number of walk steps per drop.
            int v = BasLen;
            X = rainX;
            Y = rainY;


            var Start = DateTime.Now;

            // zOut is the same array object as HeightMap, so every erosion and deposit below is
            // written into the caller's grid, and that grid is returned as OutPrime.
            var zOut = HeightMap;
            float[][] z2 = XArray.Create(zOut.Length);
            // The top-left corner is replaced by the mean of its right and lower neighbours, which
            // needs at least two rows and two columns.
            zOut[0][0] = (zOut[0][1] + zOut[1][0]) / 2f;
            float[][] z3 = XArray.Create(zOut.Length);
            float[][] z4 = XArray.Create(zOut.Length);
            // All work grids match HeightMap row by row; the copy loops below read every cell
            // of HeightMap.
            float[][] z5 = XArray.Create(zOut.Length);
            // prepare mass
            Parallel.For(0, zOut.Length, i =>
            {
                z2[i] = new float[zOut[i].Length];
                z4[i] = new float[zOut[i].Length];
                z5[i] = new float[zOut[i].Length];
                z3[i] = new float[zOut[i].Length];
            });
            Parallel.For(0, zOut.Length, i =>
            {
                Parallel.For(0, zOut[i].Length, j =>
                {
                    z2[i][j] = 1.0f * zOut[i][j];
                    // z3 is the wetness grid; starting every cell at 1 makes the wetness factor in
                    // capacity neutral at first.
                    z3[i][j] = 1.0f;
                    // z5 keeps the unmodified heights for the Infinite clamps.
                    z5[i][j] = zOut[i][j];
                });
            });



            // A fixed seed reproduces the same drop choices and random inertia for the same
            // inputs.
            Random random = new Random(seed);
            float lastrand = 1.0f;



            var G = new List<Point>();

            int pickerX = rainX;
            int pickerY = rainY;
            var p = new Poisson();
            // Rain points are only sampled when rain is not 1. With rain == 1, G holds the one
            // offset (0, 0), so every drop falls on (pickerX, pickerY) itself.
            if (rain != 1)
            {
                while (G.Count < 30)
                {
                    G.AddRange(p.ResamplePoints(p.SampleCircle(new Vector2(0, 0), 1, 1, 360), rain, rain, true));
                }
            }
            else
            {
                G.Add(new Point(0, 0));
            }

            // Keeps only offsets whose drop lands two or more cells inside each border. rain / 2
            // is integer division, so with rain 5, a rain point at x 10 and an offset of 0 drops
            // at x 8.
            G = G.Where(g => pickerX - rain / 2 + g.X >= 2 && pickerX - rain / 2 + g.X <= zOut[0].Length - 3 && pickerY - rain / 2 + g.Y >= 2 && pickerY - rain / 2 + g.Y <= zOut.Length - 3).ToList();

            int dropX = 0;
            int dropY = 0;

            // Each iteration drops one particle: choose a start, walk it downhill while recording
            // path cells, then apply erosion and deposit along that path.
            for (int t = 0; t < Duration; t++)
            {
                try
                {
                    int randValue;
                    // Keeps choosing until the drop is at least two cells from every border, since
                    // the stencils below read one cell beyond the neighbours of the drop. G only
                    // holds candidates that pass that test.
                    do
                    {
                        // The upper bound of Random.Next is exclusive, so G.Count lets every entry
                        // of G be chosen.
                        randValue = random.Next(0, G.Count);

                        dropX = pickerX - rain / 2 + G[randValue].X;
                        dropY = pickerY - rain / 2 + G[randValue].Y;
                    } while ((dropX < 2 || dropX > zOut[0].Length - 3) || ((dropY < 2 || dropY > zOut.Length - 3)));

                    var height = zOut[dropY][dropX];
                    var tlist = new List<AC>();



                    var spreadingVal = (float)1;
                    // randx and randz seed the inertia term with a random push in [0, 350) times
                    // Crazy; both share the sign of Crazy.
                    float randx = random.Next(0, 350) * Crazy;
                    float randz = random.Next(0, 350) * Crazy;
                    // A drop landing on a cell of height exactly 0 walks nowhere, leaves tlist
                    // empty and changes nothing; the walk also stops as soon as it reaches such a
                    // cell.
                    if (height != 0)
                    {
                        int y = 0;
                        // The walk stops after v steps, at a zero-height cell, or once the drop is
                        // within three cells of a border; the strict tests keep the stencil reads
                        // at dropX ± 1 and dropY ± 1 inside the grid.
                        for (; y < v && height != 0 && dropX > 2 && dropX < zOut[0].Length - 3 && dropY > 2 &&
                                 dropY < zOut.Length - 3; y++)
                        {
                            height = zOut[dropY][dropX];
                            var ay = zOut[dropY + 1][dropX - 1] - zOut[dropY + 1][dropX + 1];
                            float az = zOut[dropY][dropX - 1] - zOut[dropY][dropX + 1];
                            float ax = zOut[dropY - 1][dropX - 1] - zOut[dropY - 1][dropX + 1];
                            float az2 = zOut[dropY + 1][dropX - 1] - zOut[dropY - 1][dropX - 1];
                            float ax2 = zOut[dropY + 1][dropX] - zOut[dropY - 1][dropX];
                            float ax3 = zOut[dropY + 1][dropX + 1] - zOut[dropY - 1][dropX + 1];

                            // Combines three row differences with weights 0.5, 0.25 and 0.5 after
                            // the outer 0.5. az grows when the left side is higher, and ax grows
                            // when the row above is higher than the row below, so the step they
                            // drive points downhill.
                            az = (ay + 0.5f * az + ax) * 0.5f;
                            ax = -(az2 + 0.5f * ax2 + ax3) * 0.5f;

                            var norm = (float)Math.Sqrt((az * az + ax * ax + eps));
                            var wnormay = az / norm;
                            var wnormax = ax / norm;
                            // Adds the carried inertia scaled by InFactor. Because randx and randz
                            // are then replaced by these sums, the push accumulates over the walk
                            // instead of fading.
                            var wnormay2 = wnormay + InFactor * randx;
                            var wnormax2 = wnormax + InFactor * randz;
                            // Normalising with an extra 1 keeps each component below 1 in size, so
                            // the step is shorter than radio. wout keeps this norm and later
                            // raises capacity through GinFactor.
                            norm = (float)Math.Sqrt(wnormay2 * wnormay2 + wnormax2 * wnormax2 + 1);

                            var wout = norm;
                            var wnormay3 = wnormay2 / norm;
                            var wnormax3 = wnormax2 / norm;

                            randx = wnormay2;
                            randz = wnormax2;


                            var cnormy = wnormay3 * radio;
                            var cnormx = wnormax3 * radio;
                            // Rounds to the nearest cell, halves up: with radio 2 and a component
                            // of 0.6, the offset is floor(1.7) = 1. Clamping to one cell inside
                            // the border keeps the ±1 reads along the path in range.
                            var posx = (int)(dropX + Math.Floor(cnormy + 0.5f));
                            var posy = (int)(dropY + Math.Floor(cnormx + 0.5f));
                            posx = Math.Max(1, Math.Min(zOut[0].Length - 2, posx));
                            posy = Math.Max(1, Math.Min(zOut.Length - 2, posy));

                            var diffX = Math.Abs(posx - dropX);
                            var xdir = dropX < posx ? 1 : -1;
                            var diffY = Math.Abs(posy - dropY);
                            var ydir = dropY < posy ? 1 : -1;

                            // Integer Bresenham error term. Example: diffX 3 and diffY 1 give e =
                            // 1, and the loop records relative cells (1,0), (2,0), (2,1) and
                            // (3,1), ending on the target.
                            int e = (int)((diffX > diffY ? diffX : -diffY) / 2);

                            var x1 = dropX;
                            var y1 = dropY;




                            // Cells are recorded after each move, so the start cell never enters
                            // tlist and the target always does; if the target equals the start,
                            // nothing is recorded for this step.
                            while (x1 != posx || y1 != posy)
                            {
                                var dirpart = e;
                                // A diagonal move runs both branches in one pass, recording two
                                // cells: the one after the x move and the one after the y move.
                                if (e > -diffX)
                                {
                                    e -= diffY;
                                    x1 += xdir;
                                    var zdiffabl = zOut[y1][x1 - 1] - zOut[y1][x1 + 1];
                                    var xdiffabl = zOut[y1 + 1][x1] - zOut[y1 - 1][x1];
                                    var pdiffabl2 = zdiffabl * zdiffabl;
                                    var hdiff2 = xdiffabl * xdiffabl;
                                    // sinpotin2 is 1 on flat ground and falls as the
                                    // central-difference slope grows, so cosin rises from 0 toward
                                    // 1. With a squared slope of three times scalefactor squared,
                                    // sinpotin2 is 0.5 and cosin is about 0.87.
                                    var sinpotin2 = scalefactor / (float)Math.Sqrt(pdiffabl2 + hdiff2 + scalefactor * scalefactor);
                                    var cosin = (float)Math.Sqrt(1 - sinpotin2 * sinpotin2);

                                    norm = (float)Math.Sqrt(pdiffabl2 + hdiff2 + eps);

                                    // ixOr and iyOr have magnitude at most 1 because norm includes
                                    // eps, so they can serve as interpolation weights below.
                                    var ixOr = zdiffabl / norm;
                                    var iyOr = xdiffabl / norm;
                                    var ix2 = wnormay2 + ixOr;
                                    var iy2 = wnormax2 + iyOr;

                                    var inorm = (float)Math.Sqrt(ix2 * ix2 + iy2 * iy2 + 1);


                                    var interx = Math.Abs(ixOr);
                                    var facprodx = 1 - interx;
                                    var intery = Math.Abs(iyOr);
                                    var facprody = 1 - intery;

                                    // Picks the neighbour column and row on the lower side: ixOr <
                                    // 0 means the left cell is lower, and iyOr < 0 means the row
                                    // below is lower.
                                    var dirx = ixOr < 0 ? x1 - 1 : x1 + 1;
                                    var diry = iyOr < 0 ? y1 + 1 : y1 - 1;

                                    var h00 = zOut[y1][x1];
                                    var h10 = zOut[diry][x1];
                                    var h01 = zOut[y1][dirx];
                                    var h11 = zOut[diry][dirx];

                                    // Bilinear blend from the cell toward those downhill
                                    // neighbours, weighted by how steep each axis is; a flat axis
                                    // gives weight 0 and keeps the cell's own height.
                                    var hx1 = facprodx * h00 + interx * h01;
                                    var hx2 = facprodx * h10 + interx * h11;

                                    var htotx = facprody * hx1 + intery * hx2;

                                    var hp = (inerpow * h00 + (ErPow) * htotx);

                                    var posX = x1;
                                    var posY = y1;


                                    // Each record stores the position, the combined flow norm, the
                                    // slope factor, the candidate height hp and this walk step's
                                    // direction norm wout.
                                    AC ac = new AC(posX, posY, inorm, cosin, hp, wout);
                                    tlist.Add(ac);
                                }
                                // Same sampling as the x branch, taken after the y move.
                                if (dirpart < diffY)
                                {
                                    e += diffX;
                                    y1 += ydir;
                                    var zdiffabl = zOut[y1][x1 - 1] - zOut[y1][x1 + 1];
                                    var ydiffabl = zOut[y1 + 1][x1] - zOut[y1 - 1][x1];
                                    var pdiffabl2 = zdiffabl * zdiffabl;
                                    var hdiff2 = ydiffabl * ydiffabl;
                                    var sinpotin2 = scalefactor / (float)Math.Sqrt(pdiffabl2 + hdiff2 + scalefactor * scalefactor);
                                    var cosin = (float)Math.Sqrt(1 - sinpotin2 * sinpotin2);

                                    norm = (float)Math.Sqrt(pdiffabl2 + hdiff2 + eps);

                                    var ixOr = zdiffabl / norm;
                                    var iyOr = ydiffabl / norm;
                                    var ix2 = wnormay2 + ixOr;
                                    var iy2 = wnormax2 + iyOr;

                                    var inorm = (float)Math.Sqrt(ix2 * ix2 + iy2 * iy2 + 1);


                                    var interx = Math.Abs(ixOr);
                                    var facprodx = 1 - interx;
                                    var intery = Math.Abs(iyOr);
                                    var facprody = 1 - intery;

                                    var dirx = ixOr < 0 ? x1 - 1 : x1 + 1;
                                    var diry = iyOr < 0 ? y1 + 1 : y1 - 1;

                                    var h00 = zOut[y1][x1];
                                    var h10 = zOut[diry][x1];
                                    var h01 = zOut[y1][dirx];
                                    var h11 = zOut[diry][dirx];

                                    var hx1 = facprodx * h00 + interx * h01;
                                    var hx2 = facprodx * h10 + interx * h11;

                                    var htotx = facprody * hx1 + intery * hx2;

                                    var hp = (inerpow * h00 + (ErPow) * htotx);

                                    var posX = x1;
                                    var posY = y1;


                                    AC ac = new AC(posX, posY, inorm, cosin, hp, wout);
                                    tlist.Add(ac);
                                }
                            }

                            // The walk ends when the target is lower than all eight neighbours;
                            // otherwise it restarts from the target, carrying the accumulated
                            // inertia into the next step.
                            if (!(zOut[posy][posx] < zOut[posy + 1][posx] &&
                                  zOut[posy][posx] < zOut[posy + 1][posx + 1] &&
                                  zOut[posy][posx] < zOut[posy][posx + 1] &&
                                  zOut[posy][posx] < zOut[posy - 1][posx + 1] &&
                                  zOut[posy][posx] < zOut[posy - 1][posx] &&
                                  zOut[posy][posx] < zOut[posy - 1][posx - 1] &&
                                  zOut[posy][posx] < zOut[posy][posx - 1] &&
                                  zOut[posy][posx] < zOut[posy + 1][posx - 1]))
                            {
                                dropX = posx;
                                dropY = posy;
                                continue;
                            }

                            break;
                        }
                    }

                    // Effects are applied only after the whole walk, so the path was chosen on
                    // heights this drop had not yet changed.
                    if (tlist.Count > 0)
                    {
                        // Path cells are handled in order along the path and share spreadingVal
                        // and zOut.
                        for (int k = 0; k < tlist.Count; k++)
                        {
                            int cellX = tlist[k].PosX;
                            int cellY = tlist[k].PosY;
                            float inorm = tlist[k].Inorm;
                            // The 0.1 floors on cosin and wetness keep capacity from reaching zero
                            // on flat or dry cells.
                            float cosin = Math.Max(0.1f, tlist[k].Cosin);
                            // Reads wetness at the path cell. lastrand starts at 1.
                            float wetness = Math.Max(0.1f, z3[cellY][cellX] / lastrand);
                            float gin = GinFactor * tlist[k].Wout;
                            float hp = tlist[k].Hp;
                            // Example: Kc 1, cosin 0.5, inorm 1.2, wetness 1 and gin 0 give a
                            // capacity of 0.6. spreadingVal starts at 1, so that cell skips
                            // erosion and deposits instead.
                            float capacity = Kc * cosin * inorm * wetness * (1 + gin);

                            if (spreadingVal < capacity)
                            {
                                // removed is taken before the Infinite clamp and can be negative
                                // when hp is above the cell, so spreadingVal follows the unclamped
                                // change.
                                float removed = zOut[cellY][cellX] - hp;
                                zOut[cellY][cellX] = hp;
                                // Infinite 1 stops a cell from going below its original height,
                                // and 2 stops it from going above; other values leave it
                                // unclamped.
                                switch (Infinite)
                                {
                                    case 1:
                                        zOut[cellY][cellX] = Math.Max(zOut[cellY][cellX], z5[cellY][cellX]);
                                        break;
                                    case 2:
                                        zOut[cellY][cellX] = Math.Min(zOut[cellY][cellX], z5[cellY][cellX]);
                                        break;
                                }
                                spreadingVal += removed;
                                // Each erosion rescales that cell's wetness by Aer and adds
                                // AerSum, which changes capacity for later drops crossing it.
                                z3[cellY][cellX] = z3[cellY][cellX] * Aer + AerSum;
                            }

                            // Tested after erosion, so a cell that just picked up enough to exceed
                            // capacity deposits in the same pass.
                            if (spreadingVal > capacity)
                            {
                                // Neighbours are raised toward a cone whose top is the cell plus
                                // Sumando; step is half the drop from top to the lowest in-range
                                // neighbour. Example: top 5 and lowest 3 give step 1, so a
                                // neighbour with distance 1 targets 4; at 3.5 it rises by 0.5, and
                                // spreadingVal falls by 0.5.
                                float top = zOut[cellY][cellX] + Sumando;
                                float lowest = top;
                                for (int n = 0; n < offsetX.Length; n++)
                                {
                                    int nx = cellX + offsetX[n];
                                    int ny = cellY + offsetY[n];
                                    if (nx > 0 && nx < zOut[0].Length - 1 && ny > 0 && ny < zOut.Length - 1)
                                    {
                                        lowest = Math.Min(zOut[ny][nx], lowest);
                                    }
                                }

                                float step = Math.Max(0f, (top - lowest) / 2f);
                                // Stops as soon as spreadingVal is at or below capacity; the last
                                // raise can overshoot, leaving spreadingVal below capacity or even
                                // below zero.
                                for (int n = 0; n < offsetX.Length && spreadingVal > capacity; n++)
                                {
                                    int nx = cellX + offsetX[n];
                                    int ny = cellY + offsetY[n];
                                    if (nx > 0 && nx < zOut[0].Length - 1 && ny > 0 && ny < zOut.Length - 1)
                                    {
                                        float fall = offsetDistance[n] * step;
                                        float target = top - fall;
                                        float current = zOut[ny][nx];
                                        if (current < target)
                                        {
                                            spreadingVal -= target - current;
                                            zOut[ny][nx] = target;
                                            switch (Infinite)
                                            {
                                                case 1:
                                                    zOut[ny][nx] = Math.Max(zOut[ny][nx], z5[ny][nx]);
                                                    break;
                                                case 2:
                                                    zOut[ny][nx] = Math.Min(zOut[ny][nx], z5[ny][nx]);
                                                    break;
                                            }
                                            // Deposits change wetness with Ased and AsedSum
                                            // instead of the erosion factors.
                                            z3[ny][nx] = z3[ny][nx] * Ased + AsedSum;
                                        }
                                    }
                                }
                            }
                        }

                        // Load left after the path is piled around its last cell in the same way,
                        // until spreadingVal reaches 0 or every offset has been tried. Any load
                        // that does not fit is discarded, because spreadingVal restarts at 1 for
                        // the next drop.
                        if (spreadingVal > 0)
                        {
                            int lastX = tlist[tlist.Count - 1].PosX;
                            int lastY = tlist[tlist.Count - 1].PosY;
                            float top = zOut[lastY][lastX] + Sumando;
                            float lowest = top;
                            for (int n = 0; n < offsetX.Length; n++)
                            {
                                int nx = lastX + offsetX[n];
                                int ny = lastY + offsetY[n];
                                if (nx > 0 && nx < zOut[0].Length - 1 && ny > 0 && ny < zOut.Length - 1)
                                {
                                    lowest = Math.Min(zOut[ny][nx], lowest);
                                }
                            }

                            float step = Math.Max(0f, (top - lowest) / 2f);
                            for (int n = 0; n < offsetX.Length && spreadingVal > 0; n++)
                            {
                                int nx = lastX + offsetX[n];
                                int ny = lastY + offsetY[n];
                                if (nx > 0 && nx < zOut[0].Length - 1 && ny > 0 && ny < zOut.Length - 1)
                                {
                                    float fall = offsetDistance[n] * step;
                                    float target = top - fall;
                                    float current = zOut[ny][nx];
                                    if (current < target)
                                    {
                                        spreadingVal -= target - current;
                                        zOut[ny][nx] = target;
                                        switch (Infinite)
                                        {
                                            case 1:
                                                zOut[ny][nx] = Math.Max(zOut[ny][nx], z5[ny][nx]);
                                                break;
                                            case 2:
                                                zOut[ny][nx] = Math.Min(zOut[ny][nx], z5[ny][nx]);
                                                break;
                                        }
                                        z3[ny][nx] = z3[ny][nx] * Ased + AsedSum;
                                    }
                                }
                            }
                        }


                        lastrand = 1;

                    }
                    // Progress is reported after every drop as a percentage of Duration, including
                    // drops that changed nothing.
                    OnNotifyProgress((double)t / Duration * 100);

                }
                catch (Exception e)
                {
                    throw;
                }
            }

            // Out2 returns the wetness grid z3 alongside the eroded heights.
            HeightStack heightStack = new HeightStack();
            heightStack.OutPrime = zOut;
            heightStack.Out2 = z3;
            OnNotifyProgress(100);
            return heightStack;

        }
    }
}
