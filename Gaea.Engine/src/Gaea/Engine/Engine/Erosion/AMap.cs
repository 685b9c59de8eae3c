/*
 * Carves a heightmap in place with random particle walks and returns a per-cell water map built up
 * along the way. Each walk starts at a random inner cell and takes up to BaseLen steps. At each
 * step a Sobel gradient and the previous direction give a heading, and every cell on a Bresenham
 * line to the next point is sampled into a list. The walk then replays that list. It lowers cells
 * while the carried load stays under a slope-based capacity and spills any excess onto the four
 * neighbours. Whatever load is left is spilled around the last sample, and the water map feeds
 * back into the capacity of later walks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Gaea.Engine.Engine.Erosion
{
    /// <summary>
    /// The three offset tables are indexed only at 0, 90, 180 and 270, so each must have at least
    /// 271 entries by the time GetAMap runs.
    /// </summary>
    public class AMap
    {
        /// <summary>
        /// Per-angle neighbour offsets in y and x, plus a per-angle distance factor that the spill
        /// loops multiply by the slope.
        /// </summary>
        private int[] offY;
        private int[] offX;
        private int[] offDH;

        /// <summary>
        /// HeightMap is indexed [row][column], with DocHe rows of DocWi cells. Duration is the
        /// number of walks and seed makes the sequence repeatable. Most float inputs are rescaled
        /// below before use.
        /// </summary>
        public float[][] GetAMap(float[][] HeightMap,int DocHe, int DocWi,int Duration, int BaseLen, int Variation, float Talus,
            float ErPow, float Sumando, float scalefactor, float Scal,float radio,float Kc, float GinFactor,float InFactor,
            float Aer,float AerSum, float Ased,float AsedSum,float Crazy,int seed)
        {
            int WiForControl = DocWi;
            float Gf = GinFactor;
            float Kcon = Kc;
            // Arrays are references, so every write to HeMap changes the caller's HeightMap, while
            // the returned value is the separate WaterMap.
            float[][] HeMap = HeightMap;
            float Aer1 = Aer;
            float SumAer = AerSum;
            float SumaDo = Sumando;
            // Fixed scale factors turn the inputs into working ranges. For example, ErPow 0.5
            // becomes 10 and MapPow becomes 350, so the two blend weights always add up to 360.
            Talus = Talus * 45;
            ErPow = ErPow * 20;
            float MapPow = 360 - ErPow;
            SumaDo = SumaDo * 360;
            // Scal squared is added under each gradient square root, so the length is never zero
            // and small slopes give a short normalized vector.
            float SasMin = Scal * Scal;
            radio = radio * 4;
            // This is the start margin, one cell more than the whole cells of a step, so a step
            // stays one cell inside the map. With radio 0.5 the step is 2 cells and the margin 3.
            int radControl = (int)Math.Floor(radio*1) + 1;
            Gf = Gf * 4;
            InFactor = InFactor * 12;
            Aer1 = Aer1 * 6;
            SumAer = SumAer * 5;
            Ased = Ased * 0.2f;
            AsedSum = AsedSum * 1;
            Crazy = Crazy * 40;
            int spaLen = BaseLen;
            HeMap[0][0] = (HeMap[0][1] + HeMap[1][0]) / 3;
            float[][] WaterMap = new float[DocHe][];
            // walkover is the cell count. TotWa starts at that value, so Redw starts at 1 and only
            // grows as walks add samples.
            int walkover = DocHe * WiForControl;
            int TotWa = walkover;
            float Redw = 1;
            // Upper bounds for start cells and steps. Random.Next throws if ControlWi or ControlHe
            // is below radControl, so the map must be wider and taller than twice the margin.
            int ControlWi = WiForControl - radControl;
            int ControlHe = DocHe - radControl;
            float HeChange = 0;
            int offLimit = Duration;
            // Rows are allocated in parallel but stay zero until walks write to them.
            Parallel.For(0,DocHe, crt =>
            {
                WaterMap[crt] = new float[DocWi];
            });
            Random os = new Random(seed);
            // Walks run one after another because each one reads the heights and water left by the
            // previous walks.
            for (int k = 0; k < offLimit; k++)
            {

                //Aquí se pone al azar
                int fx = os.Next(radControl, ControlWi);
                int fy = os.Next(radControl, ControlHe);
                float hijo =  HeMap[fy][fx];
                float water = hijo;
                List<sv> step0 = new List<sv>();
                HeChange = 0;
                // The start heading is a random integer in [-Variation, Variation-1] times Crazy.
                // With Variation 0 both parts are 0, and InFactor then carries nothing on the
                // first step.
                float DirX = os.Next(-Variation, Variation) * Crazy;
                float DirY = os.Next(-Variation, Variation) * Crazy;

                // Zero-height cells start no walk. Within a walk, a step that lands on zero height
                // ends the walk on the next pass.
                if (hijo != 0)
                {
                    for (int j = 0; j < spaLen; j++)
                    {
                        //obtener gradiente en 9 puntos alrededor
                        if(water == 0 || fx <= radControl || fy <= radControl || fx >= ControlWi || fy >= ControlHe)
                        {
                            break;
                        }
                        water = HeMap[fy][fx];
                        #region "Cálculo de dirección próxima"
                        float n = HeMap[fy + 1][fx - 1] - HeMap[fy + 1][fx + 1];
                        float xn = HeMap[fy][fx - 1] - HeMap[fy][fx + 1];
                        float m = HeMap[fy - 1][fx - 1] - HeMap[fy - 1][fx + 1];
                        float ym = HeMap[fy + 1][fx - 1] - HeMap[fy - 1][fx - 1];
                        float yn = HeMap[fy + 1][fx] - HeMap[fy - 1][fx];
                        float yo = HeMap[fy + 1][fx + 1] - HeMap[fy - 1][fx + 1];

                        // Sobel weights 1,2,1 across the 3x3 block, scaled by 1/sqrt(2). Both
                        // parts are positive toward lower ground, so mx, my point downhill.
                        float nx = (n + 2 * xn + m) * 0.707106f;
                        float ny = -(ym + 2 * yn + yo) * 0.707106f; // 1/sqrt(2)

                        float GrLe = (float)Math.Sqrt(nx * nx + ny * ny + SasMin);
                        float mx = nx / GrLe;
                        float my = ny / GrLe;

                        // Inertia blend: the new heading is the downhill unit vector plus InFactor
                        // times the old, unnormalized heading, so large InFactor values keep the
                        // walker on its course.
                        DirX = mx + (InFactor * DirX);
                        DirY = my + (InFactor * DirY);

                        // Dir keeps the length of the blended heading before normalization and
                        // travels with every sample of this step.
                        GrLe = (float)Math.Sqrt(DirX * DirX + DirY * DirY + 0.000001f);
                        float Dir = GrLe;
                        float DX = DirX / GrLe;
                        float DY = DirY / GrLe;
                        #endregion

                        float NewX = DX * radio;
                        float NewY = DY * radio;

                        // Floor with a tiny bias gives the target cell. Since |DX| and |DY| are at
                        // most 1, the step is at most about radio cells in each axis, which is why
                        // the margin keeps a one-cell border.
                        int offsx = (int)(fx + Math.Floor(NewX + 0.000001f));
                        int offsy = (int)(fy + Math.Floor(NewY + 0.000001f));

                        int SigTx = Math.Abs(offsx - fx);
                        int MiSignoX = fx < offsx ? +1 : -1;

                        int SigTy = Math.Abs(offsy - fy);
                        int MiSignoY = fy < offsy ? +1 : -1;

                        // Bresenham error term, starting at half the larger axis span, negative
                        // when y dominates. Example: a move of (+2,+1) gives SigTx 2, SigTy 1 and
                        // RecuFo 1.
                        int RecuFo = (int)((SigTx > SigTy ? SigTx : -SigTy) / 2.0f);
                        int Iny = fx;
                        int Iny2 = fy;

                        #region bresenham

                        // The start cell is never sampled. Each x move and each y move adds a
                        // sample, so a diagonal move through both branches adds two.
                        while (!(Iny == offsx && Iny2 == offsy))
                        {
                            int e2 = RecuFo;
                            // Central differences at the new cell: n is positive when the left
                            // cell is higher, and m is positive when the next row is higher.
                            if (RecuFo > -SigTx)
                            {
                                RecuFo = RecuFo - SigTy;
                                Iny = Iny + MiSignoX;
                                n = HeMap[Iny2][Iny - 1] - HeMap[Iny2][Iny + 1];
                                m = HeMap[Iny2 + 1][Iny] - HeMap[Iny2 - 1][Iny];

                                float Xn = n * n;
                                float Xm = m * m;

                                // scalefactor/sqrt(g²+scalefactor²) is the cosine of the slope
                                // angle, so SasCFifi is its sine. Flat ground gives 0 and steep
                                // ground approaches 1.
                                float SasCTen = (float)((scalefactor) / Math.Sqrt((Xn + Xm + scalefactor * scalefactor)));
                                float SasCFifi = (float)Math.Sqrt((1 - SasCTen * SasCTen));

                                // GX and GY are normalized with the SasMin damping, so each lies
                                // in [-1,1] and can serve as a blend weight.
                                GrLe = (float)Math.Sqrt((Xn + Xm + SasMin));
                                float GX = n / GrLe;
                                float GY = m / GrLe;

                                float Nrx = DirX + GX;
                                float Nry = DirY + GY;
                                float Gra = (float)Math.Sqrt(Nrx * Nrx + Nry * Nry + 0.000001f);

                                // Gra grows when the heading and the local gradient agree. valx
                                // and valy are the weights for the neighbour in each axis.
                                float valx = Math.Abs(GX);
                                float vectriGX = 1 - valx;

                                float valy = Math.Abs(GY);
                                float vectriGY = 1 - valy;

                                // Both choices pick the lower neighbour: right when the left is
                                // higher, and the previous row when the next row is higher.
                                int offsetMx = GX < 0 ? Iny - 1 : Iny + 1;
                                int offsetMy = GY < 0 ? Iny2 + 1 : Iny2 - 1;

                                float cell4 = HeMap[Iny2][Iny];
                                float cell56 = HeMap[offsetMy][Iny];
                                float cell789 = HeMap[Iny2][offsetMx];
                                float cell23 = HeMap[offsetMy][offsetMx];

                                // Bilinear blend toward the downhill cells. Example: GX 0.6 and GY
                                // 0 give Aspq = 0.4·cell + 0.6·(downhill x neighbour).
                                float As1 = vectriGX * cell4 + valx * cell789;
                                float As2 = vectriGX * cell56 + valx * cell23;

                                float Aspq = vectriGY * As1 + valy * As2;

                                // Weighted sum of the cell and its downhill blend, with MapPow +
                                // ErPow = 360. With ErPow 10 this is 350·cell + 10·Aspq.
                                float AMAP = (MapPow * cell4) + ErPow * Aspq;

                                sv step1 = new sv(Iny, Iny2, Gra, SasCFifi, AMAP, Dir);

                                step0.Add(step1);

                            }
                            // Uses the error value from before the x update, as Bresenham requires
                            // for diagonal moves.
                            if (e2 < SigTy)
                            {
                                RecuFo = RecuFo + SigTx;
                                Iny2 = Iny2 + MiSignoY;
                                n = HeMap[Iny2][Iny - 1] - HeMap[Iny2][Iny + 1];
                                m = HeMap[Iny2 + 1][Iny] - HeMap[Iny2 - 1][Iny];

                                float Xn = n * n;
                                float Xm = m * m;

                                float SasCTen = (float)((scalefactor) / Math.Sqrt((Xn + Xm + scalefactor * scalefactor)));
                                float SasCFifi = (float)Math.Sqrt((1 - SasCTen * SasCTen));

                                GrLe = (float)Math.Sqrt((Xn + Xm + SasMin));
                                float GX = n / GrLe;
                                float GY = m / GrLe;

                                float Nrx = DirX + GX;
                                float Nry = DirY + GY;
                                float Gra = (float)Math.Sqrt(Nrx * Nrx + Nry * Nry + 0.000001f);

                                float valx = Math.Abs(GX);
                                float vectriGX = 1 - valx;

                                float valy = Math.Abs(GY);
                                float vectriGY = 1 - valy;

                                int offsetMx = GX < 0 ? Iny - 1 : Iny + 1;
                                int offsetMy = GY < 0 ? Iny2 + 1 : Iny2 - 1;

                                float cell4 = HeMap[Iny2][Iny];
                                float cell56 = HeMap[offsetMy][Iny];
                                float cell789 = HeMap[Iny2][offsetMx];
                                float cell23 = HeMap[offsetMy][offsetMx];

                                float As1 = vectriGX * cell4 + valx * cell789;
                                float As2 = vectriGX * cell56 + valx * cell23;

                                float Aspq = vectriGY * As1 + valy * As2;

                                float AMAP = (MapPow * cell4) + ErPow * Aspq;

                                sv step1 = new sv(Iny, Iny2, Gra, SasCFifi, AMAP, Dir);

                                step0.Add(step1);
                            }
                        }
                        #endregion "bresenham"

                        //end loop
                        if (HeMap[offsy][offsx] < HeMap[offsy + 1][offsx]
                        && HeMap[offsy][offsx] < HeMap[offsy + 1][offsx + 1]
                        && HeMap[offsy][offsx] < HeMap[offsy][offsx + 1]
                        && HeMap[offsy][offsx] < HeMap[offsy - 1][offsx + 1]
                        && HeMap[offsy][offsx] < HeMap[offsy - 1][offsx]
                        && HeMap[offsy][offsx] < HeMap[offsy - 1][offsx - 1]
                        && HeMap[offsy][offsx] < HeMap[offsy][offsx - 1]
                        && HeMap[offsy][offsx] < HeMap[offsy + 1][offsx - 1])
                        {

                            // The walk stops when the target cell is lower than all eight
                            // neighbours. The samples already taken on this step stay in the list.
                            break;
                        }

                        // The walker only moves after the pit test, so fx, fy end on the last cell
                        // reached, and the replay below reads the water there.
                        fx = offsx; fy = offsy;
                    }

                    // Walks with two samples or fewer change nothing and add nothing to TotWa.
                    if (step0.Count > 2)
                    {
                        // Replay starts at index 1, skipping the first sample, and carries
                        // HeChange along as the load.
                        for (int crt = 1; crt < step0.Count; crt++)
                                    {
                                        int x = step0[crt].X;
                                        int y = step0[crt].Y;
                                        float dh = step0[crt].V;
                                        float sinA = (float)Math.Max(0.001, step0[crt].sinA);
                                        // The water at the walk's final cell, divided by Redw,
                                        // scales the capacity of every sample in this walk. It has
                                        // a floor of 1, so dry cells never lower the capacity.
                                        float ONO = Math.Max(1.0f, WaterMap[fy][fx] / Redw);
                                        float Gin = Gf * step0[crt].Gin;
                                        // Capacity is Kc times the slope sine (at least 0.001),
                                        // times dh, times the water factor, times (1 +
                                        // GinFactor·4·Gin).
                                        float SasMax = Kcon * sinA * dh * ONO * (1.0f + Gin);

                                        // Under capacity, the cell takes the stored sample value
                                        // and the difference is added to the load. The cell's
                                        // water is then multiplied by Aer·6 and raised by
                                        // AerSum·5.
                                        if (HeChange < SasMax)
                                        {
                                            float DIFe = HeMap[y][x] - step0[crt].H;
                                            HeMap[y][x] = step0[crt].H;
                                            HeChange = HeChange + DIFe;
                                            WaterMap[y][x] = WaterMap[y][x] * Aer1 + SumAer;
                                        }

                                        // Runs on the updated load, so a single sample can both
                                        // erode and then spill if the erosion pushed the load over
                                        // capacity.
                                        if (HeChange > SasMax)
                                        {
                                            float top = HeMap[y][x] + SumaDo;
                                            float lowNeibo = top;

                                            // Finds the lowest of the four neighbours, counting
                                            // only those more than 8 cells inside the map,
                                            // starting from the raised top.
                                            for (int ang = 0; ang < 360; ang += 90)
                                            {
                                                int nbx = x + offX[ang];
                                                int nby = y + offY[ang];

                                                if (nbx > 8 && nbx < WiForControl - 9 && nby > 8 && nby < DocHe - 9)
                                                {
                                                    lowNeibo = Math.Min(HeMap[nby][nbx], lowNeibo);
                                                }
                                            }

                                            // Slope of the spill cone, with a floor of 0.01 so
                                            // that flat areas still spread the spill out.
                                            float slope = (float)((top - lowNeibo) * Talus / 360.0);
                                            if (slope < 0.01f)
                                            {
                                                slope = 0.01f;
                                            }

                                            // Raises each lower neighbour to top minus its
                                            // distance factor times the slope, paying for it from
                                            // the load. The spill stops once the load falls to
                                            // capacity.
                                            for (int ang = 0; ang < 360; ang += 90)
                                            {
                                                int nbx = x + offX[ang];
                                                int nby = y + offY[ang];

                                                if (nbx > 8 && nbx < WiForControl - 9 && nby > 8 && nby < DocHe - 9 && HeChange > SasMax)
                                                {
                                                    float drop = top - offDH[ang] * slope;
                                                    float current = HeMap[nby][nbx];
                                                    if (current < drop)
                                                    {
                                                        HeChange = HeChange - (drop - current);
                                                        HeMap[nby][nbx] = drop;
                                                        WaterMap[nby][nbx] = WaterMap[nby][nbx] * Ased + AsedSum;
                                                    }
                                                }
                                            }
                                        }
                                    }

                        // Any load left after the replay is piled around the last sample in the
                        // same way, using the slope without Talus.
                        if (HeChange > 0)
                        {
                            int AgX = step0[step0.Count - 1].X;
                            int AgY = step0[step0.Count - 1].Y;

                            float first = HeMap[AgY][AgX] + SumaDo;

                            float firtNeibo = first;
 
                            for (int y = 0; y < 360;y+= 90 )
                            {
                                int off3x = AgX + offX[y];
                                int off3y = AgY + offY[y];

                                if (off3x > 8 && off3x < WiForControl - 9 && off3y > 8 && off3y < DocHe - 9)
                                {
                                    firtNeibo = Math.Min(HeMap[off3y][off3x], firtNeibo);
                                }
                            }

                            // The Max against a tiny value keeps the slope positive, and the 0.01
                            // floor then applies.
                            float DiferenceDH = (float)(Math.Max(0.0000001, ((first - firtNeibo) / 360.0)));
                            if (DiferenceDH < 0.01f)
                            {
                                DiferenceDH = 0.01f;
                            }

                            // Each raise is subtracted from the load. Once the load reaches zero,
                            // the remaining neighbours are left alone.
                            for (int y = 0; y < 360; y += 90)
                            {
                                int off3x = AgX + offX[y];
                                int off3y = AgY + offY[y];

                                if (off3x > 8 && off3x < WiForControl - 9 && off3y > 8 && off3y < DocHe - 9)
                                {
                                    if (HeChange > 0)
                                    {
                                        float Punto = offDH[y] * DiferenceDH;
                                        float match = first - Punto;
                                        float bufferValue = HeMap[off3y][off3x];
                                        if (bufferValue < match)
                                        {
                                            HeChange = HeChange - (match - bufferValue);
                                            HeMap[off3y][off3x] = match;
                                            WaterMap[off3y][off3x] = WaterMap[off3y][off3x] * Ased + AsedSum;
                                        }
                                    }
                                }
                            }
                        }
                        // Example: on a 100x100 map, 500 samples in total gives Redw 10500/10000 =
                        // 1.05, so later walks see slightly less water.
                        TotWa += step0.Count;
                        Redw = (float)TotWa / walkover;
                    }
                }
            }
            // Only the water map is returned. The carved heights reach the caller through the
            // shared HeightMap arrays.
            return WaterMap;
        }
    }
}
