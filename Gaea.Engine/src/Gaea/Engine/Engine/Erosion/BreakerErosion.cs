/*
 * Erodes a 2D float height map in place by running many short random walks over it and returns the
 * same array. Erosion scales its inputs by the map width, and then each walk starts on a random
 * interior cell with a nonzero height. At each step the walk scans eight neighbours through the
 * offset tables, lowers its cell and a short fixed trail of cells by amounts taken from the height
 * difference, and moves to a clamped next cell. The parallel path draws its starts from a
 * pre-built pool, using one locked Random. The sequential path draws each start directly from the
 * reseeded generator. The three array fields are read at indexes 0 to 7 on every step, so they
 * must hold at least eight entries before Erosion is called.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
namespace Gaea.Engine.Engine.Erosion
{
    /// <summary>
    /// Holds the neighbour offset tables and the erosion routine. Erosion reads the fields but
    /// never writes them, so one instance can serve repeated calls as long as the tables stay
    /// unchanged.
    /// </summary>
    public class BreakerErosion
    {
        /// <summary>
        /// Column offsets, indexed 0 to 7. Each is added to the current column to reach a
        /// neighbour, both in the scan and when a random next cell is picked.
        /// </summary>
        private int[] mCardinal_x;
        /// <summary>
        /// Per-neighbour divisors, indexed 0 to 7. Each divides the deposit for the matching
        /// neighbour, so a zero entry would turn that share into an infinite float rather than an
        /// exception.
        /// </summary>
        private int[] mDirCoeffs;
        /// <summary>
        /// Row offsets, paired by index with mCardinal_x. Entry i of both arrays gives the row and
        /// column offset of the same neighbour.
        /// </summary>
        private int[] mCardinal_y;

        /// <summary>
        /// Returns random.Next(minValue, maxValue), which includes minValue and excludes maxValue,
        /// while holding a lock on the generator. System.Random is not thread-safe, so concurrent
        /// workers must not draw from it at the same time.
        /// </summary>
        private static int NextLocked(Random random, int minValue, int maxValue)
        {
            // Locks on the Random instance itself, so every caller that passes the same generator
            // is serialized. Callers that pass different generators do not block each other.
            lock (random)
            {
                return random.Next(minValue, maxValue);
            }
        }

        /// <summary>
        /// Mutates heightMap and returns the same reference. Duration sets the number of walks per
        /// 1024 columns, and basLen and variation set the step count per walk. erPow divides the
        /// height drop to get the erosion amount, and sumando sets the deposit. The map needs at
        /// least three rows and columns, and basLen + variation must be at least 1; otherwise the
        /// Random.Next calls below throw, because their upper bound falls below their lower bound.
        /// </summary>
        public float [,] Erosion(
          float [,] heightMap,
          int Duration,
          int basLen,
          int variation,
          float erPow,
          float sumando,
          int seed,
          bool parallel = true)
        {
            // Dimension 0 is the row (y) index and dimension 1 is the column (x) index, matching
            // the heightMap[y, x] accesses throughout.
            int rows = heightMap.GetUpperBound(0) + 1;
            int cols = heightMap.GetUpperBound(1) + 1;
            // The scale depends only on the column count, so a map with many rows and few columns
            // gets few walks.
            float scale = (float)cols / 1024f;
            // Both tuning inputs are scaled up before use. For example, erPow 2 becomes 30, and
            // sumando 0.5 becomes 30.
            erPow *= 15f;
            sumando *= 60f;
            // Duration * 3072 is an integer product, which is then multiplied by the float scale
            // and truncated. For example, 512 columns give a scale of 0.5, so Duration 4 becomes 4
            // * 3072 * 0.5 = 6144 walks.
            Duration = (int)(Duration * 3072 * scale);
            // minJump is the exclusive upper bound for per-walk step counts. With basLen 10 and
            // variation 5, each walk draws between 1 and 14 steps.
            int minJump = basLen + variation;
            // When variation is 0, this value is never redrawn and every walk takes exactly basLen
            // steps.
            int defaultJump = basLen;
            // topl and topc are the largest column and row indices that are clamped to. They leave
            // one cell of margin at the high edge, and the low clamp is 1.
            int topl = cols - 2;
            int topc = rows - 2;
            // Seeded generator that fills the start pool. It is replaced by a fresh generator with
            // the same seed once the pool is built.
            var rseed = new Random(seed);
            // Pool of start columns and rows, used only by the parallel path. Entry i of each list
            // comes from consecutive draws.
            List<int> startX = new List<int>();
            List<int> startY = new List<int>();
            // The pool holds half as many entries as there are walks, so in the parallel path
            // starts repeat across walks.
            int halfDuration = Duration / 2;
            for (int i = 0; i < halfDuration; i++)
            {
                // Random.Next(1, topl) gives columns 1 to cols - 3. With 512 columns that is 1 to
                // 509, so a start is never on the top clamp value 510.
                startX.Add(rseed.Next(1, topl));
                startY.Add(rseed.Next(1, topc));
            }
            // Reseeding restarts the sequence. When variation is 0, the sequential path therefore
            // draws the same column and row pairs, in the same order, as the pool entries.
            rseed = new Random(seed);
            if (parallel)
            {
                // All workers share one Random, drawn under a lock, and defaultJump, and they
                // write to heightMap without locking. Results therefore differ from run to run
                // even when the seed is the same.
                Parallel.For(0, Duration, delegate (int a)
                {
                    // Each walk keeps its own next column and row.
                    int backBads = 0;
                    // -1 marks the column as not yet set. Every case that runs assigns it before
                    // the clamp reads it.
                    int backBach = -1;
                    // The drawn value is written to the shared defaultJump. The loop bound below
                    // rereads that variable on each step, so another worker's draw can change this
                    // walk's length partway through.
                    if (variation != 0)
                    {
                        defaultJump = NextLocked(rseed, 1, minJump);
                    }
                    // The exclusive bound Count - 1 selects indexes 0 to Count - 2, so the last
                    // pool entry is never used. A pool with no entries makes the upper bound -1
                    // and the call throws.
                    int startIndexX = NextLocked(rseed, 0, startX.Count - 1);
                    int xini = startX[startIndexX];
                    // The row index is drawn independently of the column index, so one start can
                    // combine the column of one pool entry with the row of another.
                    int startIndexY = NextLocked(rseed, 0, startY.Count - 1);
                    int yini = startY[startIndexY];
                    int lastDir = -1;
                    // A start cell whose height is exactly zero makes this walk do nothing at all.
                    float height = heightMap[yini, xini];
                    if (height != 0.0)
                    {
                        // Each step scans, erodes and moves once, so the walk covers at most
                        // defaultJump cells.
                        for (int k = 0; k < defaultJump; k++)
                        {
                            // The height is read again because the previous step rewrote this cell
                            // or moved to a new one. If it is now exactly zero, the step is
                            // skipped and the position stays put, so the remaining steps are
                            // skipped too.
                            height = heightMap[yini, xini];
                            if (height != 0.0)
                            {
                                // The threshold sits 0.1% above the cell, so a neighbour equal to
                                // the cell or slightly higher can still win. For example, a height
                                // of 100 gives a threshold of 100.1. For a negative height the
                                // threshold falls below it, so -10 gives -10.01.
                                float minZ = height * 1.001f;
                                int dir = 0;
                                // The strict comparison keeps the first of several equal lowest
                                // neighbours. If no neighbour passes, dir stays 0 and minZ stays
                                // at the threshold.
                                for (int l = 0; l < 8; l++)
                                {
                                    int nx = xini + mCardinal_x[l];
                                    int ny = yini + mCardinal_y[l];
                                    float nh = heightMap[ny, nx];
                                    if (nh < minZ)
                                    {
                                        minZ = nh;
                                        dir = l;
                                    }
                                }
                                // When no neighbour passed, drop is -0.001 * height. For a height
                                // of 100 that is -0.1, so erosion is negative and the trail writes
                                // below raise cells rather than lower them.
                                float drop = height - minZ;
                                // Worked example: height 10, lowest neighbour 8, erPow input 1
                                // (scaled to 15). Then drop is 2 and erosion is about 0.1333, so
                                // the trail cells become 9.8667, 9.9333, 9.9667 and 9.9833.
                                float erosion = drop / erPow;
                                // Dividing by 0.666666 is about the same as multiplying by 1.5.
                                // With sumando scaled to 60 and a drop of 2, deposit is about 45.
                                // This path does not limit drop, so a drop of zero yields an
                                // infinite float and a negative drop yields a negative deposit.
                                float deposit = sumando / drop / 0.666666f;
                                // When the same index wins twice in a row, a value outside 0 to 7
                                // is brought back into range by adding or subtracting 8, so 9
                                // becomes 1 and -1 becomes 7.
                                if (dir == lastDir)
                                {
                                    if (lastDir != 8)
                                    {
                                        if (dir < 0)
                                        {
                                            dir += 8;
                                        }
                                        if (dir > 7)
                                        {
                                            dir -= 8;
                                        }
                                    }
                                    else
                                    {
                                        // Adds to each of the eight neighbours its share of the
                                        // deposit, divided by that neighbour's mDirCoeffs entry
                                        // and again by 0.666666. For example, a deposit of 45 and
                                        // a coefficient of 2 add about 33.75. Each inner iteration
                                        // writes a different cell. The return that follows ends
                                        // this walk.
                                        Parallel.For(0, 8, delegate (int m)
                                        {
                                            int dx = xini + mCardinal_x[m];
                                            int dy = yini + mCardinal_y[m];
                                            float dh = heightMap[dy, dx];
                                            heightMap[dy, dx] = dh + deposit / (float)mDirCoeffs[m] / 0.666666f;
                                        });
                                        return;
                                    }
                                }
                                try
                                {
                                // Each case writes the walk's cell and two or three trail cells at
                                // hard-coded offsets. These offsets do not read mCardinal_x or
                                // mCardinal_y, so the trail shape depends only on the value of dir
                                // and not on the tables' contents.
                                switch (dir)
                                {
                                    case 0:
                                        // Trail cells up to 3 away are written without bounds
                                        // checks. Starting at column 1 or row 1 with a trail that
                                        // heads toward column 0 or row 0 can therefore index at -2
                                        // or -3, which ends the walk.
                                        heightMap[yini, xini] = height - erosion;
                                        // Each trail cell is overwritten with a value taken from
                                        // the walk's own height, not reduced from its previous
                                        // value. A trail cell that was lower than the walk's cell
                                        // is therefore raised.
                                        heightMap[yini, xini + 1] = height - erosion * 0.5f;
                                        heightMap[yini, xini + 2] = height - erosion * 0.25f;
                                        heightMap[yini, xini + 3] = height - erosion * 0.125f;
                                        // The next column and row are set just past the walk's
                                        // cell in the trail's direction, and the clamp below
                                        // bounds them.
                                        backBach = xini + 1;
                                        backBads = yini;
                                        break;
                                    // This trail turns after one cell: it runs one column right,
                                    // then two rows down.
                                    case 1:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini, xini + 1] = height - erosion * 0.5f;
                                        heightMap[yini + 1, xini + 1] = height - erosion * 0.25f;
                                        heightMap[yini + 2, xini + 1] = height - erosion * 0.125f;
                                        backBach = xini + 1;
                                        backBads = yini + 1;
                                        break;
                                    case 2:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini + 1, xini + 1] = height - erosion * 0.5f;
                                        heightMap[yini + 2, xini + 1] = height - erosion * 0.25f;
                                        heightMap[yini + 3, xini + 1] = height - erosion * 0.125f;
                                        backBach = xini + 1;
                                        backBads = yini + 1;
                                        break;
                                    // Cases 3, 9, 15 and 21 write only three cells, so they stop
                                    // at the quarter-strength cell and no cell gets the eighth.
                                    case 3:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini + 1, xini + 1] = height - erosion * 0.5f;
                                        heightMap[yini + 2, xini + 2] = height - erosion * 0.25f;
                                        backBach = xini + 1;
                                        backBads = yini + 1;
                                        break;
                                    case 4:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini + 1, xini + 1] = height - erosion * 0.5f;
                                        heightMap[yini + 2, xini + 2] = height - erosion * 0.25f;
                                        heightMap[yini + 3, xini + 3] = height - erosion * 0.125f;
                                        backBach = xini + 1;
                                        backBads = yini + 1;
                                        break;
                                    case 5:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini + 1, xini] = height - erosion * 0.5f;
                                        heightMap[yini + 1, xini + 1] = height - erosion * 0.25f;
                                        heightMap[yini + 1, xini + 2] = height - erosion * 0.125f;
                                        backBach = xini + 1;
                                        backBads = yini + 1;
                                        break;
                                    // This trail runs straight down, so the column does not change
                                    // and only the row advances.
                                    case 6:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini + 1, xini] = height - erosion * 0.5f;
                                        heightMap[yini + 2, xini] = height - erosion * 0.25f;
                                        heightMap[yini + 3, xini] = height - erosion * 0.125f;
                                        backBach = xini;
                                        backBads = yini + 1;
                                        break;
                                    // From here the cases move the next column left (xini - 1),
                                    // and the trails reach up to three columns to the left of the
                                    // walk's cell.
                                    case 7:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini + 1, xini] = height - erosion * 0.5f;
                                        heightMap[yini + 1, xini - 1] = height - erosion * 0.25f;
                                        heightMap[yini + 1, xini - 2] = height - erosion * 0.125f;
                                        backBach = xini - 1;
                                        backBads = yini + 1;
                                        break;
                                    case 8:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini + 1, xini - 1] = height - erosion * 0.5f;
                                        heightMap[yini + 1, xini - 2] = height - erosion * 0.25f;
                                        heightMap[yini + 1, xini - 3] = height - erosion * 0.125f;
                                        backBach = xini - 1;
                                        backBads = yini + 1;
                                        break;
                                    case 9:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini + 1, xini - 1] = height - erosion * 0.5f;
                                        heightMap[yini + 1, xini - 2] = height - erosion * 0.25f;
                                        backBach = xini - 1;
                                        backBads = yini + 1;
                                        break;
                                    case 10:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini + 1, xini - 1] = height - erosion * 0.5f;
                                        heightMap[yini + 1, xini - 2] = height - erosion * 0.25f;
                                        heightMap[yini + 1, xini - 3] = height - erosion * 0.125f;
                                        backBach = xini - 1;
                                        backBads = yini + 1;
                                        break;
                                    case 11:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini, xini - 1] = height - erosion * 0.5f;
                                        heightMap[yini + 1, xini - 2] = height - erosion * 0.25f;
                                        heightMap[yini + 1, xini - 3] = height - erosion * 0.125f;
                                        backBach = xini - 1;
                                        backBads = yini + 1;
                                        break;
                                    case 12:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini, xini - 1] = height - erosion * 0.5f;
                                        heightMap[yini, xini - 2] = height - erosion * 0.25f;
                                        heightMap[yini, xini - 3] = height - erosion * 0.125f;
                                        backBach = xini - 1;
                                        backBads = yini;
                                        break;
                                    case 13:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini, xini - 1] = height - erosion * 0.5f;
                                        heightMap[yini - 1, xini - 2] = height - erosion * 0.25f;
                                        heightMap[yini - 1, xini - 3] = height - erosion * 0.125f;
                                        backBach = xini - 1;
                                        backBads = yini - 1;
                                        break;
                                    case 14:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini - 1, xini - 1] = height - erosion * 0.5f;
                                        heightMap[yini - 1, xini - 2] = height - erosion * 0.25f;
                                        heightMap[yini - 1, xini - 3] = height - erosion * 0.125f;
                                        backBach = xini - 1;
                                        backBads = yini - 1;
                                        break;
                                    case 15:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini - 1, xini - 1] = height - erosion * 0.5f;
                                        heightMap[yini - 1, xini - 2] = height - erosion * 0.25f;
                                        backBach = xini - 1;
                                        backBads = yini - 1;
                                        break;
                                    case 16:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini - 1, xini - 1] = height - erosion * 0.5f;
                                        heightMap[yini - 1, xini - 2] = height - erosion * 0.25f;
                                        heightMap[yini - 1, xini - 3] = height - erosion * 0.125f;
                                        backBach = xini - 1;
                                        backBads = yini - 1;
                                        break;
                                    // From here to case 23 the next row is yini - 1, and the
                                    // trails reach up to three rows upward.
                                    case 17:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini - 1, xini] = height - erosion * 0.5f;
                                        heightMap[yini - 1, xini - 1] = height - erosion * 0.25f;
                                        heightMap[yini - 1, xini - 2] = height - erosion * 0.125f;
                                        backBach = xini - 1;
                                        backBads = yini - 1;
                                        break;
                                    case 18:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini - 1, xini] = height - erosion * 0.5f;
                                        heightMap[yini - 2, xini] = height - erosion * 0.25f;
                                        heightMap[yini - 3, xini] = height - erosion * 0.125f;
                                        backBach = xini;
                                        backBads = yini - 1;
                                        break;
                                    case 19:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini - 1, xini] = height - erosion * 0.5f;
                                        heightMap[yini - 1, xini + 1] = height - erosion * 0.25f;
                                        heightMap[yini - 1, xini + 2] = height - erosion * 0.125f;
                                        backBach = xini + 1;
                                        backBads = yini - 1;
                                        break;
                                    case 20:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini - 1, xini + 1] = height - erosion * 0.5f;
                                        heightMap[yini - 1, xini + 2] = height - erosion * 0.25f;
                                        heightMap[yini - 1, xini + 3] = height - erosion * 0.125f;
                                        backBach = xini + 1;
                                        backBads = yini - 1;
                                        break;
                                    case 21:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini - 1, xini + 1] = height - erosion * 0.5f;
                                        heightMap[yini - 1, xini + 2] = height - erosion * 0.25f;
                                        backBach = xini + 1;
                                        backBads = yini - 1;
                                        break;
                                    case 22:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini - 1, xini + 1] = height - erosion * 0.5f;
                                        heightMap[yini - 1, xini + 2] = height - erosion * 0.25f;
                                        heightMap[yini - 1, xini + 3] = height - erosion * 0.125f;
                                        backBach = xini + 1;
                                        backBads = yini - 1;
                                        break;
                                    case 23:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini, xini + 1] = height - erosion * 0.5f;
                                        heightMap[yini - 1, xini + 2] = height - erosion * 0.25f;
                                        heightMap[yini - 1, xini + 3] = height - erosion * 0.125f;
                                        backBach = xini + 1;
                                        backBads = yini - 1;
                                        break;
                                    default:
                                        // Raises every neighbour lower than minZ up to minZ, then
                                        // picks a random neighbour as the next cell. Next(0, 7)
                                        // returns indexes 0 to 6, so neighbour 7 is never picked.
                                        // Any other unmatched value leaves the next column and row
                                        // as they were.
                                        if (dir == 24)
                                        {
                                            Parallel.For(0, 8, delegate (int m)
                                            {
                                                int px = xini + mCardinal_x[m];
                                                int py = yini + mCardinal_y[m];
                                                float ph = heightMap[py, px];
                                                if (ph < minZ)
                                                {
                                                    heightMap[py, px] = minZ;
                                                }
                                            });
                                            int step = NextLocked(rseed, 0, 7);
                                            backBach = xini + mCardinal_x[step];
                                            backBads = yini + mCardinal_y[step];
                                        }
                                        break;
                                }
                                }
                                catch (IndexOutOfRangeException)
                                {
                                    // A trail cell past the map edge ends this walk.
                                    return;
                                }
                                // The clamp keeps the position between 1 and topl or topc, so
                                // the next scan stays inside the array.
                                xini = Math.Min(Math.Max(backBach, 1), topl);
                                // Worked clamp with 512 columns, where topl is 510: a next column
                                // of 511 becomes 510, and 0 becomes 1. A walk at column 510 whose
                                // trail runs right writes columns 510 and 511 and then throws at
                                // 512; the first two writes stay applied.
                                yini = Math.Min(Math.Max(backBads, 1), topc);
                                // The index that was just used is recorded so the next step can
                                // test whether the same neighbour wins again.
                                lastDir = dir;
                            }
                        }
                    }
                });
            }
            else
            {
                // The sequential path draws starts fresh from the reseeded generator instead of
                // from the shared pool. For the same seed, its results therefore differ from those
                // of the parallel path.
                // backBach and backBads hold the next column and row and are shared by every walk
                // on this path.
                int backBads = 0;
                // Because these two variables persist across walks, a step that assigns neither of
                // them moves to a cell that an earlier walk chose.
                int backBach = -1;
                // Walks run one after another, so each walk sees every change made by earlier
                // walks, in a fixed order.
                for (int i = 0; i < Duration; i++)
                {
                    if (variation != 0)
                    {
                        // The draw order is the step count (only when variation is nonzero), then
                        // the column, then the row. This order keeps the sequential results
                        // repeatable for a given seed.
                        defaultJump = rseed.Next(1, minJump);
                    }
                    // Same range as the pool draws: columns 1 to cols - 3 and rows 1 to rows - 3.
                    int xini = rseed.Next(1, topl);
                    int yini = rseed.Next(1, topc);
                    int lastDir = -1;
                    // As in the parallel path, a start cell with a height of exactly zero is
                    // skipped, but its random draws have already been used up.
                    float height = heightMap[yini, xini];
                    if (height != 0.0)
                    {
                        // defaultJump is read only by this thread here, so the step count holds
                        // steady for the whole walk.
                        for (int j = 0; j < defaultJump; j++)
                        {
                            // The height is read again after the previous step's writes. Once it
                            // is exactly zero the position stops changing, so the remaining steps
                            // do nothing.
                            height = heightMap[yini, xini];
                            if (height != 0.0)
                            {
                                // Same threshold and scan as the parallel path: 0.1% above the
                                // cell, with a strict comparison and the first lowest neighbour
                                // kept.
                                float minZ = height * 1.001f;
                                int dir = 0;
                                for (int k = 0; k < 8; k++)
                                {
                                    int nx = xini + mCardinal_x[k];
                                    int ny = yini + mCardinal_y[k];
                                    float nh = heightMap[ny, nx];
                                    if (nh < minZ)
                                    {
                                        minZ = nh;
                                        dir = k;
                                    }
                                }
                                // Erosion is computed from the raw drop, before the floor below is
                                // applied, so a negative or tiny drop still passes straight into
                                // the trail writes.
                                float drop = height - minZ;
                                float erosion = drop / erPow;
                                // The floor affects only the deposit. For example, a drop of 0.5
                                // is raised to 1.001, so with sumando scaled to 60 the deposit is
                                // 60 / 1.001 / 0.666666, about 89.9, rather than about 180.
                                if (drop < 1.001f)
                                {
                                    drop = 1.001f;
                                }
                                float deposit = sumando / drop / 0.666666f;
                                if (dir == lastDir)
                                {
                                    if (lastDir != 8)
                                    {
                                        if (dir < 0)
                                        {
                                            dir += 8;
                                        }
                                        if (dir > 7)
                                        {
                                            dir -= 8;
                                        }
                                    }
                                    else
                                    {
                                        // Adds the same per-neighbour share of the deposit as the
                                        // parallel path, but one neighbour at a time. The break
                                        // that follows leaves the step loop and ends this walk.
                                        for (int l = 0; l < 8; l++)
                                        {
                                            int dx = xini + mCardinal_x[l];
                                            int dy = yini + mCardinal_y[l];
                                            float dh = heightMap[dy, dx];
                                            heightMap[dy, dx] = dh + deposit / (float)mDirCoeffs[l] / 0.666666f;
                                        }
                                        break;
                                    }
                                }
                                try
                                {
                                // The cases are identical to those in the parallel path: the same
                                // hard-coded trail offsets and weights of 1, 0.5, 0.25 and 0.125
                                // times erosion.
                                switch (dir)
                                {
                                    case 0:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini, xini + 1] = height - erosion * 0.5f;
                                        heightMap[yini, xini + 2] = height - erosion * 0.25f;
                                        heightMap[yini, xini + 3] = height - erosion * 0.125f;
                                        backBach = xini + 1;
                                        backBads = yini;
                                        break;
                                    case 1:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini, xini + 1] = height - erosion * 0.5f;
                                        heightMap[yini + 1, xini + 1] = height - erosion * 0.25f;
                                        heightMap[yini + 2, xini + 1] = height - erosion * 0.125f;
                                        backBach = xini + 1;
                                        backBads = yini + 1;
                                        break;
                                    case 2:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini + 1, xini + 1] = height - erosion * 0.5f;
                                        heightMap[yini + 2, xini + 1] = height - erosion * 0.25f;
                                        heightMap[yini + 3, xini + 1] = height - erosion * 0.125f;
                                        backBach = xini + 1;
                                        backBads = yini + 1;
                                        break;
                                    case 3:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini + 1, xini + 1] = height - erosion * 0.5f;
                                        heightMap[yini + 2, xini + 2] = height - erosion * 0.25f;
                                        backBach = xini + 1;
                                        backBads = yini + 1;
                                        break;
                                    case 4:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini + 1, xini + 1] = height - erosion * 0.5f;
                                        heightMap[yini + 2, xini + 2] = height - erosion * 0.25f;
                                        heightMap[yini + 3, xini + 3] = height - erosion * 0.125f;
                                        backBach = xini + 1;
                                        backBads = yini + 1;
                                        break;
                                    case 5:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini + 1, xini] = height - erosion * 0.5f;
                                        heightMap[yini + 1, xini + 1] = height - erosion * 0.25f;
                                        heightMap[yini + 1, xini + 2] = height - erosion * 0.125f;
                                        backBach = xini + 1;
                                        backBads = yini + 1;
                                        break;
                                    case 6:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini + 1, xini] = height - erosion * 0.5f;
                                        heightMap[yini + 2, xini] = height - erosion * 0.25f;
                                        heightMap[yini + 3, xini] = height - erosion * 0.125f;
                                        backBach = xini;
                                        backBads = yini + 1;
                                        break;
                                    case 7:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini + 1, xini] = height - erosion * 0.5f;
                                        heightMap[yini + 1, xini - 1] = height - erosion * 0.25f;
                                        heightMap[yini + 1, xini - 2] = height - erosion * 0.125f;
                                        backBach = xini - 1;
                                        backBads = yini + 1;
                                        break;
                                    case 8:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini + 1, xini - 1] = height - erosion * 0.5f;
                                        heightMap[yini + 1, xini - 2] = height - erosion * 0.25f;
                                        heightMap[yini + 1, xini - 3] = height - erosion * 0.125f;
                                        backBach = xini - 1;
                                        backBads = yini + 1;
                                        break;
                                    case 9:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini + 1, xini - 1] = height - erosion * 0.5f;
                                        heightMap[yini + 1, xini - 2] = height - erosion * 0.25f;
                                        backBach = xini - 1;
                                        backBads = yini + 1;
                                        break;
                                    case 10:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini + 1, xini - 1] = height - erosion * 0.5f;
                                        heightMap[yini + 1, xini - 2] = height - erosion * 0.25f;
                                        heightMap[yini + 1, xini - 3] = height - erosion * 0.125f;
                                        backBach = xini - 1;
                                        backBads = yini + 1;
                                        break;
                                    case 11:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini, xini - 1] = height - erosion * 0.5f;
                                        heightMap[yini + 1, xini - 2] = height - erosion * 0.25f;
                                        heightMap[yini + 1, xini - 3] = height - erosion * 0.125f;
                                        backBach = xini - 1;
                                        backBads = yini + 1;
                                        break;
                                    case 12:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini, xini - 1] = height - erosion * 0.5f;
                                        heightMap[yini, xini - 2] = height - erosion * 0.25f;
                                        heightMap[yini, xini - 3] = height - erosion * 0.125f;
                                        backBach = xini - 1;
                                        backBads = yini;
                                        break;
                                    case 13:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini, xini - 1] = height - erosion * 0.5f;
                                        heightMap[yini - 1, xini - 2] = height - erosion * 0.25f;
                                        heightMap[yini - 1, xini - 3] = height - erosion * 0.125f;
                                        backBach = xini - 1;
                                        backBads = yini - 1;
                                        break;
                                    case 14:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini - 1, xini - 1] = height - erosion * 0.5f;
                                        heightMap[yini - 1, xini - 2] = height - erosion * 0.25f;
                                        heightMap[yini - 1, xini - 3] = height - erosion * 0.125f;
                                        backBach = xini - 1;
                                        backBads = yini - 1;
                                        break;
                                    case 15:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini - 1, xini - 1] = height - erosion * 0.5f;
                                        heightMap[yini - 1, xini - 2] = height - erosion * 0.25f;
                                        backBach = xini - 1;
                                        backBads = yini - 1;
                                        break;
                                    case 16:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini - 1, xini - 1] = height - erosion * 0.5f;
                                        heightMap[yini - 1, xini - 2] = height - erosion * 0.25f;
                                        heightMap[yini - 1, xini - 3] = height - erosion * 0.125f;
                                        backBach = xini - 1;
                                        backBads = yini - 1;
                                        break;
                                    case 17:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini - 1, xini] = height - erosion * 0.5f;
                                        heightMap[yini - 1, xini - 1] = height - erosion * 0.25f;
                                        heightMap[yini - 1, xini - 2] = height - erosion * 0.125f;
                                        backBach = xini - 1;
                                        backBads = yini - 1;
                                        break;
                                    case 18:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini - 1, xini] = height - erosion * 0.5f;
                                        heightMap[yini - 2, xini] = height - erosion * 0.25f;
                                        heightMap[yini - 3, xini] = height - erosion * 0.125f;
                                        backBach = xini;
                                        backBads = yini - 1;
                                        break;
                                    case 19:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini - 1, xini] = height - erosion * 0.5f;
                                        heightMap[yini - 1, xini + 1] = height - erosion * 0.25f;
                                        heightMap[yini - 1, xini + 2] = height - erosion * 0.125f;
                                        backBach = xini + 1;
                                        backBads = yini - 1;
                                        break;
                                    case 20:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini - 1, xini + 1] = height - erosion * 0.5f;
                                        heightMap[yini - 1, xini + 2] = height - erosion * 0.25f;
                                        heightMap[yini - 1, xini + 3] = height - erosion * 0.125f;
                                        backBach = xini + 1;
                                        backBads = yini - 1;
                                        break;
                                    case 21:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini - 1, xini + 1] = height - erosion * 0.5f;
                                        heightMap[yini - 1, xini + 2] = height - erosion * 0.25f;
                                        backBach = xini + 1;
                                        backBads = yini - 1;
                                        break;
                                    case 22:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini - 1, xini + 1] = height - erosion * 0.5f;
                                        heightMap[yini - 1, xini + 2] = height - erosion * 0.25f;
                                        heightMap[yini - 1, xini + 3] = height - erosion * 0.125f;
                                        backBach = xini + 1;
                                        backBads = yini - 1;
                                        break;
                                    case 23:
                                        heightMap[yini, xini] = height - erosion;
                                        heightMap[yini, xini + 1] = height - erosion * 0.5f;
                                        heightMap[yini - 1, xini + 2] = height - erosion * 0.25f;
                                        heightMap[yini - 1, xini + 3] = height - erosion * 0.125f;
                                        backBach = xini + 1;
                                        backBads = yini - 1;
                                        break;
                                    default:
                                        if (dir == 24)
                                        {
                                            Parallel.For(0, 8, delegate (int m)
                                            {
                                                int px = xini + mCardinal_x[m];
                                                int py = yini + mCardinal_y[m];
                                                float ph = heightMap[py, px];
                                                if (ph < minZ)
                                                {
                                                    heightMap[py, px] = minZ;
                                                }
                                            });
                                            // Unlike the parallel path, this call does not lock
                                            // the generator, because only this thread draws from
                                            // it here.
                                            int step = rseed.Next(0, 7);
                                            backBach = xini + mCardinal_x[step];
                                            backBads = yini + mCardinal_y[step];
                                        }
                                        break;
                                }
                                }
                                catch (IndexOutOfRangeException)
                                {
                                    // A trail cell past the map edge ends this walk.
                                    break;
                                }
                                // Same clamp as the parallel path. It bounds the next column to 1
                                // through cols - 2 and the next row to 1 through rows - 2, so the
                                // next neighbour scan starts from an interior cell.
                                xini = Math.Min(Math.Max(backBach, 1), topl);
                                yini = Math.Min(Math.Max(backBads, 1), topc);
                                // The index used in this step is recorded for the repeat test on
                                // the next step.
                                lastDir = dir;
                            }
                        }
                    }
                }
            }
            // Returns the input array itself after all walks have written to it, so the caller's
            // original heights are gone.
            return heightMap;
        }
    }
}
