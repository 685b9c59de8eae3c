/*
 * Simulates droplet erosion on a height grid and returns a per-cell wear grid. GetAMap rescales
 * its parameters and builds one MapState holding the height rows, the wear rows and the running
 * sediment. It then runs droplets one after another from random interior cells. Each droplet walks
 * in steps scaled by radio, steering by a smoothed gradient plus its carried heading, and records
 * a sample at every cell that the integer line walk visits. After the walk, Drop.ErodeSample
 * handles the samples in path order, cutting or depositing height, and any sediment left over is
 * spread around the last sample. Heights change in place in the caller's array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using A;
using System.Windows;
namespace Gaea.Processors.Erosion
{
    /// <summary>
    /// Holds the neighbor tables that both the end-of-path deposit in GetAMap and the deposit in
    /// ErodeSample index; ErodeSample reaches them through MapState.Owner.
    /// </summary>
    public class AMap
    {
        /// <summary>
        /// Row offset of each neighbor. It is indexed together with ColumnOffsets and Weights by
        /// the neighbor loops, so each of the three arrays needs at least as many entries as those
        /// loops' upper bound.
        /// </summary>
        private int[] RowOffsets;
        private int[] ColumnOffsets;
        /// <summary>
        /// Per-neighbor multiplier of the deposit step. A neighbor is lifted to at most the raised
        /// center height minus Weights[i] times the step, so a larger weight gives that neighbor a
        /// lower target.
        /// </summary>
        private int[] Weights;
          
        /// <summary>
        /// Returns the wear grid, not the heights; HeightMap is eroded in place because
        /// MapState.Heights refers to the same array. Duration bounds the droplet loop and BaseLen
        /// bounds the step loop of each droplet, and seed makes the random starts and headings
        /// repeatable.
        /// </summary>
        public float[][] GetAMap(float[][] HeightMap, int DocHe, int DocWi, int Duration, int BaseLen, int Variation, float Talus,
        float ErPow, float Sumando, float scalefactor, float Scal, float radio, float Kc, float GinFactor, float InFactor,
        float Aer, float AerSum, float Ased, float AsedSum, float Crazy, int seed)
        {
            // All locals are declared before the try so that the catch block can pass their last
            // values to A.IDU.D.
            float ErPower = default, Scal2 = default;
            int Radius = default, Long = default;
            Random pseudorandom = default;
            int wi = default, ph = default, Columns = default, Rows = default, iii = default;
            float h = default, Xn = default, Yn = default;
            int ln = default;
            float slopeX = default, dxBottom = default, dyLeft = default, slopeY = default, dyRight = default, Ay = default, NodesDatoL = default, By = default;
            float XnYn = default, YnYn = default, xNn = default, xN = default, yN = default, dX = default, dY = default;
            int NewNodesu = default, NewNodeso = default, Sx = default, CrUnit_X = default, Sy = default, CrUnit_O = default, Error = default, stepX = default, stepY = default;
            float gradXSqA = default, gradYSqA = default, cosSlopeA = default, sinSlopeA = default, normXA = default, normYA = default;
            float flowYA = default, flowLenA = default, weightXA = default, weightYA = default, invWeightYA = default;
            int sideXA = default, sideYA = default;
            float cornerA = default, rowNeighborA = default, colNeighborA = default, diagNeighborA = default, lerpRowA = default, lerpNextRowA = default, bilinearA = default, targetHeightA = default;
            sv sampleA = default;
            float gradXSqB = default, gradYSqB = default, cosSlopeB = default, sinSlopeB = default, normXB = default, normYB = default;
            float flowYB = default, flowLenB = default, weightXB = default, weightYB = default, invWeightYB = default;
            int sideXB = default, sideYB = default;
            float cornerB = default, rowNeighborB = default, colNeighborB = default, diagNeighborB = default, lerpRowB = default, lerpNextRowB = default, bilinearB = default, targetHeightB = default;
            sv sampleB = default;
            int idx = default, idy = default;
            float Next = default, vmin = default, portdif = default;
            int fg = default, offsetdx = default, offsetdy = default, fg2 = default, offsetdx2 = default, offsetdy2 = default;
            float offset2 = default, desp = default, offseth = default;
            try
            {
                // A single MapState is shared by every droplet. Its Heights is the caller's
                // HeightMap array itself, so every write below changes the input map.
                var file = new MapState
                    {
                        MapWidth = DocWi,
                        GinFactor = GinFactor,
                        Kc = Kc,
                        Heights = HeightMap,
                        Aer = Aer,
                        AerSum = AerSum,
                        Sumando = Sumando,
                        Owner = this,
                        MapHeight = DocHe,
                        Talus = Talus,
                        Ased = Ased,
                        AsedSum = AsedSum
                    };

                // Each factor comes from A.KYU.dld and is applied once, before any droplet runs.
                // Some values are rescaled on the state and others (ErPow, radio, InFactor, Crazy)
                // as locals.
                file.Talus = file.Talus * A.KYU.dld(18096);
                
                ErPow *= A.KYU.dld(18100);
                // ErPower is the weight paired with ErPow. Each sample's target height is ErPower
                // times the cell height plus ErPow times the interpolated neighbor height, so a
                // larger ErPow pulls targets further toward the interpolated value.
                ErPower = A.KYU.dld(18104) - ErPow;
                file.Sumando = file.Sumando * A.KYU.dld(18108);
                // Scal is squared once because it is added under the gradient square roots below.
                // A nonzero Scal also keeps those roots above zero on flat ground.
                Scal2 = Scal * Scal;
                radio *= A.KYU.dld(18112);
                // Radius is the scaled step length rounded down. It sets both the margin for
                // random starts and the edge band that ends a walk, so a map narrower or shorter
                // than twice Radius makes Random.Next throw.
                Radius = (int)Math.Floor(radio);
                file.GinFactor = file.GinFactor * A.KYU.dld(18116);
                InFactor *= A.KYU.dld(18120);
                file.Aer = file.Aer * A.KYU.dld(18124);
                file.AerSum = file.AerSum * A.KYU.dld(18128);
                file.Ased = file.Ased * A.KYU.dld(18132);
                file.AsedSum = file.AsedSum * A.KYU.dld(18136);
                Crazy *= A.KYU.dld(18140);

                Long = BaseLen;

                // Overwrites one height cell in the caller's array with the sum of two other cells
                // divided by a factor, before wear is set up.
                file.Heights[A.KYU.D(18144)][A.KYU.D(18148)] = (file.Heights[A.KYU.D(18152)][A.KYU.D(18156)] + file.Heights[A.KYU.D(18160)][A.KYU.D(18164)]) / A.KYU.dld(18168);

                // Wear must be fully built before the droplet loop, because ErodeSample reads it.
                // The outer array comes from A.HVB.D and each row is filled by InitRow in
                // parallel.
                file.Wear = A.HVB.D(file.MapHeight);

                Parallel.For(A.KYU.D(18172), file.MapHeight, file.InitRow);

                // Seeding here means the same seed and inputs give the same start cells and
                // initial headings on every run.
                pseudorandom = new Random(seed);

                // wi is the cell count and ph starts at that same count, so Coverage = ph / wi
                // sits just above one after the first sampled droplet. For example, a 256 by 256
                // map gives wi = 65536, and a droplet with 40 samples then makes Coverage 65576 /
                // 65536, about 1.0006.
                wi = file.MapHeight * file.MapWidth;

                ph = wi;

                file.Coverage = A.KYU.dld(18176);

                // Columns and Rows are exclusive upper bounds for the start cell; together with
                // Radius they are the limits checked at the top of each step.
                Columns = file.MapWidth - Radius;
                Rows = file.MapHeight - Radius;
                file.Sediment = A.KYU.dld(18180);
                // Droplets run strictly in sequence, so each one sees the heights, wear and
                // Coverage left by the ones before it.
                for (iii = A.KYU.D(18184); iii < Duration; iii += A.KYU.D(18620))
                {
                    // A Drop is made for each droplet but points at the shared state; only its
                    // Samples list belongs to it alone.
                    var exp = new Drop
                        {
                            State = file
                        };

                    // Random.Next excludes its upper bound, so a start lies in [Radius, Columns)
                    // by [Radius, Rows). A start exactly on Radius ends the walk at once through
                    // the checks below, leaving no samples.
                    exp.State.Column = pseudorandom.Next(Radius, Columns);
                    exp.State.Row = pseudorandom.Next(Radius, Rows);

                    float start = exp.State.Heights[exp.State.Row][exp.State.Column];
                    h = start;
                    exp.Samples = new List<sv>();

                    // Sediment is reset for each droplet. The load left when a droplet ends only
                    // affects the deposit around that droplet's last sample.
                    exp.State.Sediment = A.KYU.dld(18188);

                    // The initial heading on each axis is a random integer in [-Variation,
                    // Variation) times Crazy. A Variation of 0 gives a zero heading, so the first
                    // step follows the gradient alone.
                    Xn = pseudorandom.Next(-Variation, Variation) * Crazy;
                    Yn = pseudorandom.Next(-Variation, Variation) * Crazy;

                    if (start != A.KYU.dld(18192))
                    {

                        // Each pass moves the drop from its current cell to a target cell and
                        // records samples along the way; Long caps the number of passes.
                        for (ln = A.KYU.D(18196); ln < Long; ln += A.KYU.D(18512))
                        {

                            // h still holds the height read in the previous pass (or the start
                            // height), so this test looks at the cell the drop just reached.
                            if (h == A.KYU.dld(18516)) break;
                            // The walk ends once the drop enters the band of width Radius along
                            // any edge.
                            if (exp.State.Column <= Radius) break;
                            if (exp.State.Column >= Columns) break;
                            if (exp.State.Row <= Radius) break;
                            if (exp.State.Row >= Rows) break;

                            // The six differences compare the cells on either side of the drop
                            // across three rows and down three columns. Ax and Ay weight the
                            // middle difference separately from the outer two, giving a smoothed
                            // gradient, with the sign of Ay flipped.
                            h = exp.State.Heights[exp.State.Row][exp.State.Column];

                            float dxTop = exp.State.Heights[exp.State.Row + A.KYU.D(18200)][exp.State.Column - A.KYU.D(18204)] - exp.State.Heights[exp.State.Row + A.KYU.D(18208)][exp.State.Column + A.KYU.D(18212)];
                            slopeX = exp.State.Heights[exp.State.Row][exp.State.Column - A.KYU.D(18216)] - exp.State.Heights[exp.State.Row][exp.State.Column + A.KYU.D(18220)];
                            dxBottom = exp.State.Heights[exp.State.Row - A.KYU.D(18224)][exp.State.Column - A.KYU.D(18228)] - exp.State.Heights[exp.State.Row - A.KYU.D(18232)][exp.State.Column + A.KYU.D(18236)];
                            dyLeft = exp.State.Heights[exp.State.Row + A.KYU.D(18240)][exp.State.Column - A.KYU.D(18244)] - exp.State.Heights[exp.State.Row - A.KYU.D(18248)][exp.State.Column - A.KYU.D(18252)];
                            slopeY = exp.State.Heights[exp.State.Row + A.KYU.D(18256)][exp.State.Column] - exp.State.Heights[exp.State.Row - A.KYU.D(18260)][exp.State.Column];
                            dyRight = exp.State.Heights[exp.State.Row + A.KYU.D(18264)][exp.State.Column + A.KYU.D(18268)] - exp.State.Heights[exp.State.Row - A.KYU.D(18272)][exp.State.Column + A.KYU.D(18276)];

                            float Ax = (dxTop + A.KYU.dld(18280) * slopeX + dxBottom) * A.KYU.dld(18284);
                            Ay = -(dyLeft + A.KYU.dld(18288) * slopeY + dyRight) * A.KYU.dld(18292);

                            // Dividing by sqrt(Ax² + Ay² + Scal²) bounds Bx and By. For example,
                            // Ax = 3 and Ay = 4 give 0.6 and 0.8 with Scal = 0, but about 0.42 and
                            // 0.57 with Scal = 5, so a larger Scal shrinks the gradient's pull
                            // relative to the carried heading.
                            NodesDatoL = (float)Math.Sqrt(Ax * Ax + Ay * Ay + Scal2);

                            float Bx = Ax / NodesDatoL;
                            By = Ay / NodesDatoL;
                            // InFactor times the previous heading is added to the new gradient
                            // direction. Xn and Yn then keep this unnormalized sum, so the heading
                            // carries momentum through every earlier step.
                            XnYn = Bx + InFactor * Xn;
                            YnYn = By + InFactor * Yn;

                            // xNn keeps the length of the combined heading and is passed to
                            // A.JPU.D with every sample of this segment.
                            NodesDatoL = (float)Math.Sqrt(XnYn * XnYn + YnYn * YnYn + A.KYU.dle(18296));
                            xNn = NodesDatoL;

                            xN = XnYn / NodesDatoL;
                            yN = YnYn / NodesDatoL;
                            Xn = XnYn;
                            Yn = YnYn;
                            // The unit heading is scaled by the float radio rather than the
                            // rounded Radius.
                            dX = xN * radio;
                            dY = yN * radio;

                            // The target cell is the current cell plus the displacement, after an
                            // offset from A.KYU.dle is added and the result is rounded down.
                            NewNodesu = (int)(exp.State.Column + Math.Floor(dX + A.KYU.dle(18304)));
                            NewNodeso = (int)(exp.State.Row + Math.Floor(dY + A.KYU.dle(18312)));

                            // Sx and Sy are the cell distances to the target, and CrUnit_X and
                            // CrUnit_O are the per-axis steps chosen by direction; together with
                            // Error they drive an integer line walk to the target. For example,
                            // going from (10, 10) to (13, 11) gives Sx = 3 and Sy = 1.
                            Sx = Math.Abs(NewNodesu - exp.State.Column);
                            CrUnit_X = exp.State.Column < NewNodesu ? A.KYU.D(18324) : A.KYU.D(18320);
                            Sy = Math.Abs(NewNodeso - exp.State.Row);
                            CrUnit_O = exp.State.Row < NewNodeso ? A.KYU.D(18332) : A.KYU.D(18328);

                            Error = (int)((Sx > Sy ? Sx : -Sy) / A.KYU.dle(18336));
                            stepX = exp.State.Column;
                            stepY = exp.State.Row;

                            while (stepX != NewNodesu || stepY != NewNodeso)
                            {
                                // previousError keeps Error from before this iteration so both
                                // axis tests use the same value. When both tests pass, the drop
                                // moves diagonally and two samples are recorded: one after the X
                                // move and one after the Y move.
                                int previousError = Error;
                                if (Error > -Sx)
                                {
                                    Error -= Sy;
                                    stepX += CrUnit_X;
                                    // A central gradient is taken at each visited cell. cosSlopeA
                                    // = scalefactor / sqrt(g² + scalefactor²), which is 1 on flat
                                    // ground for a positive scalefactor; for example, slopes 3 and
                                    // 4 with scalefactor 5 give about 0.71. sinSlopeA then falls
                                    // as cosSlopeA rises.
                                    slopeX = exp.State.Heights[stepY][stepX - A.KYU.D(18344)] - exp.State.Heights[stepY][stepX + A.KYU.D(18348)];
                                    slopeY = exp.State.Heights[stepY + A.KYU.D(18352)][stepX] - exp.State.Heights[stepY - A.KYU.D(18356)][stepX];
                                    gradXSqA = slopeX * slopeX;
                                    gradYSqA = slopeY * slopeY;
                                    cosSlopeA = (float)(scalefactor / Math.Sqrt(gradXSqA + gradYSqA + scalefactor * scalefactor));
                                    sinSlopeA = (float)Math.Sqrt(A.KYU.dld(18360) - cosSlopeA * cosSlopeA);
                                    NodesDatoL = (float)Math.Sqrt(gradXSqA + gradYSqA + Scal2);
                                    normXA = slopeX / NodesDatoL;
                                    normYA = slopeY / NodesDatoL;
                                    // flowLenA is the length of the carried heading plus the unit
                                    // gradient at this cell; it is stored in the sample together
                                    // with sinSlopeA.
                                    float flowXA = XnYn + normXA;
                                    flowYA = YnYn + normYA;
                                    flowLenA = (float)Math.Sqrt(flowXA * flowXA + flowYA * flowYA + A.KYU.dle(18364));
                                    // The bilinear sample mixes this cell with the column and row
                                    // neighbors on the side picked by the sign of each gradient
                                    // component, weighted by the size of that component. For
                                    // example, normXA = 0.3 and normYA = -0.4 put weight 0.3 on
                                    // the side column and 0.4 on the side row.
                                    weightXA = Math.Abs(normXA);
                                    float invWeightXA = A.KYU.dld(18372) - weightXA;
                                    weightYA = Math.Abs(normYA);
                                    invWeightYA = A.KYU.dld(18376) - weightYA;
                                    sideXA = normXA < A.KYU.dld(18380) ? stepX - A.KYU.D(18388) : stepX + A.KYU.D(18384);
                                    sideYA = normYA < A.KYU.dld(18392) ? stepY + A.KYU.D(18400) : stepY - A.KYU.D(18396);
                                    cornerA = exp.State.Heights[stepY][stepX];
                                    rowNeighborA = exp.State.Heights[sideYA][stepX];
                                    colNeighborA = exp.State.Heights[stepY][sideXA];
                                    diagNeighborA = exp.State.Heights[sideYA][sideXA];
                                    lerpRowA = invWeightXA * cornerA + weightXA * colNeighborA;
                                    lerpNextRowA = invWeightXA * rowNeighborA + weightXA * diagNeighborA;
                                    bilinearA = invWeightYA * lerpRowA + weightYA * lerpNextRowA;
                                    // targetHeightA is the height this sample's cell is set to if
                                    // the sample cuts.
                                    targetHeightA = ErPower * cornerA + ErPow * bilinearA;
                                    // A.JPU.D fills sampleA through ref from this cell and the
                                    // values computed above. ErodeSample later reads X, Y, V,
                                    // sinA, Gin and H from each stored sample.
                                    A.JPU.D(ref sampleA, stepX, stepY, flowLenA, sinSlopeA, targetHeightA, xNn);
                                    exp.Samples.Add(sampleA);
                                }
                                // The Y move mirrors the X block, with every value recomputed at
                                // the cell reached after the Y step.
                                if (previousError < Sy)
                                {
                                    Error += Sx;
                                    stepY += CrUnit_O;
                                    slopeX = exp.State.Heights[stepY][stepX - A.KYU.D(18404)] - exp.State.Heights[stepY][stepX + A.KYU.D(18408)];
                                    slopeY = exp.State.Heights[stepY + A.KYU.D(18412)][stepX] - exp.State.Heights[stepY - A.KYU.D(18416)][stepX];
                                    gradXSqB = slopeX * slopeX;
                                    gradYSqB = slopeY * slopeY;
                                    cosSlopeB = (float)(scalefactor / Math.Sqrt(gradXSqB + gradYSqB + scalefactor * scalefactor));
                                    sinSlopeB = (float)Math.Sqrt(A.KYU.dld(18420) - cosSlopeB * cosSlopeB);
                                    NodesDatoL = (float)Math.Sqrt(gradXSqB + gradYSqB + Scal2);
                                    normXB = slopeX / NodesDatoL;
                                    normYB = slopeY / NodesDatoL;
                                    float flowXB = XnYn + normXB;
                                    flowYB = YnYn + normYB;
                                    flowLenB = (float)Math.Sqrt(flowXB * flowXB + flowYB * flowYB + A.KYU.dle(18424));
                                    weightXB = Math.Abs(normXB);
                                    float invWeightXB = A.KYU.dld(18432) - weightXB;
                                    weightYB = Math.Abs(normYB);
                                    invWeightYB = A.KYU.dld(18436) - weightYB;
                                    sideXB = normXB < A.KYU.dld(18440) ? stepX - A.KYU.D(18448) : stepX + A.KYU.D(18444);
                                    sideYB = normYB < A.KYU.dld(18452) ? stepY + A.KYU.D(18460) : stepY - A.KYU.D(18456);
                                    cornerB = exp.State.Heights[stepY][stepX];
                                    rowNeighborB = exp.State.Heights[sideYB][stepX];
                                    colNeighborB = exp.State.Heights[stepY][sideXB];
                                    diagNeighborB = exp.State.Heights[sideYB][sideXB];
                                    lerpRowB = invWeightXB * cornerB + weightXB * colNeighborB;
                                    lerpNextRowB = invWeightXB * rowNeighborB + weightXB * diagNeighborB;
                                    bilinearB = invWeightYB * lerpRowB + weightYB * lerpNextRowB;
                                    targetHeightB = ErPower * cornerB + ErPow * bilinearB;
                                    A.JPU.D(ref sampleB, stepX, stepY, flowLenB, sinSlopeB, targetHeightB, xNn);
                                    exp.Samples.Add(sampleB);
                                }
                            }

                            // If the target cell is strictly lower than all eight cells read
                            // around it, the drop stops without moving there. This segment's
                            // samples, including the one at the target cell, are already recorded
                            // and still erode.
                            if (exp.State.Heights[NewNodeso][NewNodesu] < exp.State.Heights[NewNodeso + A.KYU.D(18464)][NewNodesu]
                            && exp.State.Heights[NewNodeso][NewNodesu] < exp.State.Heights[NewNodeso + A.KYU.D(18468)][NewNodesu + A.KYU.D(18472)]
                            && exp.State.Heights[NewNodeso][NewNodesu] < exp.State.Heights[NewNodeso][NewNodesu + A.KYU.D(18476)]
                            && exp.State.Heights[NewNodeso][NewNodesu] < exp.State.Heights[NewNodeso - A.KYU.D(18480)][NewNodesu + A.KYU.D(18484)]
                            && exp.State.Heights[NewNodeso][NewNodesu] < exp.State.Heights[NewNodeso - A.KYU.D(18488)][NewNodesu]
                            && exp.State.Heights[NewNodeso][NewNodesu] < exp.State.Heights[NewNodeso - A.KYU.D(18492)][NewNodesu - A.KYU.D(18496)]
                            && exp.State.Heights[NewNodeso][NewNodesu] < exp.State.Heights[NewNodeso][NewNodesu - A.KYU.D(18500)]
                            && exp.State.Heights[NewNodeso][NewNodesu] < exp.State.Heights[NewNodeso + A.KYU.D(18504)][NewNodesu - A.KYU.D(18508)])
                                break;

                            // Moving the shared Row and Column here also decides where ErodeSample
                            // reads wear, since it uses the final position for every sample.
                            exp.State.Column = NewNodesu;
                            exp.State.Row = NewNodeso;
                        }

                        // Samples are eroded one after another in path order, each updating
                        // the shared height, wear and sediment.
                        if (exp.Samples.Count > A.KYU.D(18520))
                        {
                            for (int sampleIndex = A.KYU.D(18524); sampleIndex < exp.Samples.Count; sampleIndex++) exp.ErodeSample(sampleIndex);
                            // Sediment still above the threshold is heaped around the last sample:
                            // neighbors inside the bounds are lifted toward Next minus Weights
                            // times portdif.
                            if (exp.State.Sediment > A.KYU.dld(18528))
                            {
                                idx = exp.Samples[exp.Samples.Count - A.KYU.D(18532)].X;
                                idy = exp.Samples[exp.Samples.Count - A.KYU.D(18536)].Y;

                                // Next is the last sample's current height plus Sumando, and vmin
                                // starts at Next, so vmin ends at the lower of Next and the lowest
                                // neighbor that passes the bounds check.
                                Next = exp.State.Heights[idy][idx] + exp.State.Sumando;
                                vmin = Next;

                                for (fg = A.KYU.D(18540); fg < A.KYU.D(18564); fg += A.KYU.D(18560))
                                {
                                    offsetdx = idx + ColumnOffsets[fg];
                                    offsetdy = idy + RowOffsets[fg];

                                    if (offsetdx > A.KYU.D(18544) && offsetdx < exp.State.MapWidth - A.KYU.D(18548) && offsetdy > A.KYU.D(18552) && offsetdy < exp.State.MapHeight - A.KYU.D(18556))
                                        vmin = Math.Min(exp.State.Heights[offsetdy][offsetdx], vmin);
                                }

                                // portdif is the gap between Next and vmin divided by a factor,
                                // never below the first constant, and it is replaced by another
                                // constant when it falls under the threshold.
                                portdif = Math.Max(A.KYU.dld(18568), (Next - vmin) / A.KYU.dld(18572));

                                if (portdif < A.KYU.dle(18576))
                                {
                                    portdif = A.KYU.dld(18584);
                                };                         


                                for (fg2 = A.KYU.D(18588); fg2 < A.KYU.D(18616); fg2 += A.KYU.D(18612))
                                {


                                    offsetdx2 = idx + ColumnOffsets[fg2];
                                    offsetdy2 = idy + RowOffsets[fg2];

                                    // Sediment is rechecked for each neighbor, so lifting stops
                                    // once it reaches the threshold. A lift that has already been
                                    // chosen is applied in full and can take Sediment below that
                                    // threshold.
                                    if (offsetdx2 > A.KYU.D(18592) && offsetdx2 < exp.State.MapWidth - A.KYU.D(18596) && offsetdy2 > A.KYU.D(18600) && offsetdy2 < exp.State.MapHeight - A.KYU.D(18604) && exp.State.Sediment > A.KYU.dld(18608))
                                    {

                                        offset2 = Weights[fg2] * portdif;
                                        desp = Next - offset2;
                                        offseth = exp.State.Heights[offsetdy2][offsetdx2];

                                        // Only neighbors below desp are lifted, to exactly desp,
                                        // and the amount lifted comes out of Sediment. Lifted
                                        // cells update their wear with Ased and AsedSum, while cut
                                        // cells use Aer and AerSum.
                                        if (offseth < desp)
                                        {

                                            exp.State.Sediment -= desp - offseth;
                                            exp.State.Heights[offsetdy2][offsetdx2] = desp;

                                            exp.State.Wear[offsetdy2][offsetdx2] = exp.State.Wear[offsetdy2][offsetdx2] * exp.State.Ased + exp.State.AsedSum;

                                        }
                                    }
                                }

                            }

                            // Only droplets that produced samples add to ph, so Coverage tracks
                            // the samples processed relative to the cell count.
                            ph += exp.Samples.Count;
                            exp.State.Coverage = (float)ph / (float)wi;
                        }
                    }
                }

                // The eroded heights stay in the caller's HeightMap.
                return file.Wear;
            }
            catch (Exception ex)
            {
                // Passes the parameters and the last value of every local to A.IDU.D; throw; then
                // rethrows the same exception with its stack trace.
                A.IDU.D(ex, new object[] { this, HeightMap, DocHe, DocWi, Duration, BaseLen, Variation, Talus, ErPow, Sumando, scalefactor, Scal, radio, Kc, GinFactor, InFactor, Aer, AerSum, Ased, AsedSum, Crazy, seed,
                    ErPower, Scal2, Radius, Long, pseudorandom, wi, ph, Columns, Rows, iii, h, Xn, Yn, ln,
                    slopeX, dxBottom, dyLeft, slopeY, dyRight, Ay, NodesDatoL, By, XnYn, YnYn, xNn, xN, yN, dX, dY,
                    NewNodesu, NewNodeso, Sx, CrUnit_X, Sy, CrUnit_O, Error, stepX, stepY,
                    gradXSqA, gradYSqA, cosSlopeA, sinSlopeA, normXA, normYA, flowYA, flowLenA, weightXA, weightYA, invWeightYA,
                    sideXA, sideYA, cornerA, rowNeighborA, colNeighborA, diagNeighborA, lerpRowA, lerpNextRowA, bilinearA, targetHeightA, sampleA,
                    gradXSqB, gradYSqB, cosSlopeB, sinSlopeB, normXB, normYB, flowYB, flowLenB, weightXB, weightYB, invWeightYB,
                    sideXB, sideYB, cornerB, rowNeighborB, colNeighborB, diagNeighborB, lerpRowB, lerpNextRowB, bilinearB, targetHeightB, sampleB,
                    idx, idy, Next, vmin, portdif, fg, offsetdx, offsetdy, fg2, offsetdx2, offsetdy2, offset2, desp, offseth });
                throw;
            }
        }

        /// <summary>
        /// State shared by all droplets of one GetAMap call, and by the sample erosion of
        /// each droplet.
        /// </summary>
        private sealed class MapState
        {
            /// <summary>
            /// One row per map row, built by InitRow.
            /// </summary>
            public float[][] Wear;
            public int MapWidth;
            /// <summary>
            /// Row and Column are the current droplet cell. While ErodeSample runs they stay at the
            /// cell where the walk stopped.
            /// </summary>
            public int Row;
            public int Column;
            /// <summary>
            /// Coverage divides wear in ErodeSample's capacity, so later droplets see wear scaled
            /// down as more samples are processed.
            /// </summary>
            public float Coverage;
            public float GinFactor;
            public float Kc;
            /// <summary>
            /// The current droplet's carried load: cutting adds to it and lifting cells takes from
            /// it.
            /// </summary>
            public float Sediment;
            public float[][] Heights;
            public float Aer;
            public float AerSum;
            public float Sumando;
            /// <summary>
            /// Gives ErodeSample access to the neighbor tables of the AMap running the call.
            /// </summary>
            public AMap Owner;
            public int MapHeight;
            public float Talus;
            public float Ased;
            public float AsedSum;
            public MapState()
            {
            }

            /// <summary>
            /// Called once per row by Parallel.For. Each call writes only its own slot of Wear, so
            /// no two calls write the same element.
            /// </summary>
            internal void InitRow(int row)
            {
                try
                {
                    Wear[row] = A.IVB.D(MapWidth);
                }
                catch (Exception ex)
                {
                    A.IDU.J(ex, this, row);
                    throw;
                }
            }
        }

        /// <summary>
        /// Pairs one droplet's sample list with the shared state; a Drop lives for one droplet.
        /// </summary>
        private sealed class Drop
        {
            public List<sv> Samples;
            public MapState State;
            public Drop()
            {
            }

            /// <summary>
            /// Erodes or deposits at one path sample. Calls run one at a time against the same
            /// State.
            /// </summary>
            internal void ErodeSample(int index)
            {
                int column = default, row = default;
                float velocity = default, sine = default, wearFactor = default, gin = default, capacity = default, removed = default, raised = default, lowest = default, step = default;
                int neighbor = default, neighborColumn = default, neighborRow = default, neighbor2 = default, neighborColumn2 = default, neighborRow2 = default;
                float offset = default, target = default, neighborHeight = default;
                try
                {
                    // The position and values come from walk time, but the height at this cell may
                    // already have been changed by the cuts or deposits of earlier samples.
                    column = Samples[index].X;
                    row = Samples[index].Y;

                    velocity = Samples[index].V;
                    // sine is held at or above the floor from A.KYU.dle.
                    sine = (float)Math.Max(A.KYU.dle(92152), Samples[index].sinA);

                    // Wear is read at State.Row and State.Column, the droplet's final cell, for
                    // every sample; it is then divided by Coverage and held at a floor.
                    wearFactor = Math.Max(A.KYU.dld(92160), State.Wear[State.Row][State.Column] / State.Coverage);
                    gin = State.GinFactor * Samples[index].Gin;
                    // For example, Kc 2, sine 0.5, velocity 1.2 and wearFactor 1 give capacity 1.2
                    // times (constant + gin).
                    capacity = State.Kc * sine * velocity * wearFactor * (A.KYU.dld(92164) + gin);
                    // Below capacity, the cell is set to the sample's target height and the
                    // difference joins Sediment; for example, height 10 and target 9.6 add 0.4. If
                    // the target is above the current height, removed is negative, so the cell
                    // rises and Sediment falls.
                    if (State.Sediment < capacity)
                    {
                        removed = State.Heights[row][column] - Samples[index].H;
                        State.Heights[row][column] = Samples[index].H;
                        State.Sediment = State.Sediment + removed;
                        State.Wear[row][column] = State.Wear[row][column] * State.Aer + State.AerSum;
                    }
                    // This test runs after the cut, so one call can both cut and deposit when the
                    // cut pushes Sediment past capacity. If Sediment equals capacity, neither
                    // branch runs.
                    if (State.Sediment > capacity)
                    {
                        raised = State.Heights[row][column] + State.Sumando;
                        lowest = raised;
                        for (neighbor = A.KYU.D(92168); neighbor < A.KYU.D(92192); neighbor += A.KYU.D(92188))
                        {
                            neighborColumn = column + State.Owner.ColumnOffsets[neighbor];
                            neighborRow = row + State.Owner.RowOffsets[neighbor];
                            if (neighborColumn > A.KYU.D(92172) && neighborColumn < State.MapWidth - A.KYU.D(92176) && neighborRow > A.KYU.D(92180) && neighborRow < State.MapHeight - A.KYU.D(92184))
                            {
                                lowest = Math.Min(State.Heights[neighborRow][neighborColumn], lowest);
                            }
                        }
                        // This step is scaled by Talus, while the end-of-path deposit in GetAMap
                        // uses only a fixed divisor.
                        step = (float)((raised - lowest) * State.Talus / A.KYU.dle(92196));
                        if (step < A.KYU.dle(92204))
                        {
                            step = A.KYU.dld(92212);
                        }
                        // Uses the same lifting rule as the end-of-path deposit, but lifting stops
                        // once Sediment is no longer above capacity rather than at a fixed
                        // threshold.
                        for (neighbor2 = A.KYU.D(92216); neighbor2 < A.KYU.D(92240); neighbor2 += A.KYU.D(92236))
                        {
                            neighborColumn2 = column + State.Owner.ColumnOffsets[neighbor2];
                            neighborRow2 = row + State.Owner.RowOffsets[neighbor2];
                            if (neighborColumn2 > A.KYU.D(92220) && neighborColumn2 < State.MapWidth - A.KYU.D(92224) && neighborRow2 > A.KYU.D(92228) && neighborRow2 < State.MapHeight - A.KYU.D(92232) && State.Sediment > capacity)
                            {
                                offset = State.Owner.Weights[neighbor2] * step;
                                target = raised - offset;
                                neighborHeight = State.Heights[neighborRow2][neighborColumn2];
                                if (neighborHeight < target)
                                {
                                    State.Sediment = State.Sediment - (target - neighborHeight);
                                    State.Heights[neighborRow2][neighborColumn2] = target;
                                    State.Wear[neighborRow2][neighborColumn2] = State.Wear[neighborRow2][neighborColumn2] * State.Ased + State.AsedSum;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reports the index and all locals, then rethrows.
                    A.IDU.D(ex, new object[] { this, index, column, row, velocity, sine, wearFactor, gin, capacity, removed, raised, lowest, step, neighbor, neighborColumn, neighborRow, neighbor2, neighborColumn2, neighborRow2, offset, target, neighborHeight });
                    throw;
                }
            }
        }
    }
}
