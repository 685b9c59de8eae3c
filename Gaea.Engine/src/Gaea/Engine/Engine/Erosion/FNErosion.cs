/*
 * Simulates erosion on a square height grid. It keeps per-cell water, sediment and four-way
 * outflow flux beside a height map that is not allocated here. The constructor reads wind settings
 * from FNGraph.instance.paramMap, and setWindParam can replace them; Init must run after
 * terrainSize is set, to allocate the per-cell arrays. applyHydraulicErosion first drops rain on
 * random interior cells, then updates every cell's outflow flux in parallel from height
 * differences plus a wind term. A sequential pass then moves water, erodes or deposits against a
 * capacity, shifts sediment along the flow and evaporates water. The thermal methods pick start
 * cells and walk each one downhill, moving height to the lowest neighbour while the drop exceeds a
 * threshold.
 */
using System;
using System.Threading.Tasks;
using Gaea.Engine.Core.Types;
using System.Linq;
using System.Runtime.Remoting.Messaging;

namespace Gaea.Engine.Engine.Erosion {
    public class FNErosion {
        /// <summary>
        /// Component x is flow toward i - 1, y toward i + 1, z toward row - 1 and w toward row + 1,
        /// as the inflow reads in the erosion pass show.
        /// </summary>
        public Vector4[,] F; // F represents the outflow flux from a node in each of the cardinal directions.
        public float[,] S; // Sediment amount
        /// <summary>
        /// Side length of every grid; heightMap must be at least this size in both dimensions,
        /// since Init does not allocate it.
        /// </summary>
        public int terrainSize;
        public Vector2[,] V; // water velocity
        public float[,] heightMap; // heightMap (B)
        public float[,] W; // water amount
        // Wind Erosion related parameters
        private float windCoverage;
        /// <summary>
        /// When true, evaluateWind scales the wind by the cell's summed height; when false that
        /// factor is fixed at 1.
        /// </summary>
        private bool windNoAltitude;
        /// <summary>
        /// The initial value is replaced by the constructor's parameter-map reads.
        /// </summary>
        private Vector2 windStrength = new Vector2(0.9f, 0.8f);

        public FNErosion() {

            // Any non-zero integer counts as true.
            windNoAltitude = FNGraph.instance.paramMap.GetIntValue("windNoAltitude") != 0;
            windCoverage = FNGraph.instance.paramMap.GetFloatValue("windCoverage");
            windStrength = new Vector2(FNGraph.instance.paramMap.GetFloatValue("windStrengthX"),
                FNGraph.instance.paramMap.GetFloatValue("windStrengthY"));
        }
        

        /// <summary>
        /// Initialize the terrain.
        /// Should be called after terrain size is set.
        /// </summary>
        public void Init() {
            // The arrays are replaced, so calling Init again discards all water, sediment and
            // flux; the new arrays start at zero.
            W = new float[terrainSize, terrainSize]; // water amount
            S = new float[terrainSize, terrainSize]; // Sediment amount
            V = new Vector2[terrainSize, terrainSize]; // water velocity
            F = new Vector4[terrainSize, terrainSize]; // outflow flux
            for (int i = 0; i < terrainSize; i += 4) {
                for (int j = 0; j < terrainSize; j += 4) {
                    W[i, j] = 0;
                    S[i, j] = 0;
                    V[i, j] = new Vector2(0, 0);
                    F[i, j] = new Vector4(0, 0, 0, 0);
                }
            }
        }

        /// <summary>
        /// apply hydraulic erosion on the terrain
        /// </summary>
        public void applyHydraulicErosion(bool rainFlag, int rainIntensity, float Kc, float Ks, float Kd, float Ke,
            float Kr, float G) {
            System.Random rd = new System.Random();


            // Rain per drop is a twentieth of Kr, and the evaporation input is halved here and
            // again in the evaporation step. So Kr = 1 adds 0.05 per drop, and Ke = 0.2 multiplies
            // water by 0.95 per call.
            Kr = Kr / 20;
            Ke = Ke * 0.5f;

            if (rainFlag) {
                // Each of the rainIntensity drops lands on a random cell whose row and column lie
                // in 1 to terrainSize - 2, so the border never gets rain. The lock serializes use
                // of the shared System.Random, which is not thread-safe, and the write to W, since
                // two drops may hit the same cell.
                Parallel.For(0, rainIntensity, r => {
                    lock (rd) {
                        int i = rd.Next(1, terrainSize - 1);
                        int j = rd.Next(1, terrainSize - 1);
                        W[i, j] += Kr;
                    }
                });
            }

            // Only the signs of the wind components are kept. A zero component gives direction 0,
            // which matches no switch case below, so no wind term is added on that axis.
            int windDx = 0;
            int windDy = 0;
            if (windStrength.X < 0.0f) {
                windDx = -1;
            }
            else if (windStrength.X > 0.0f) {
                windDx = 1;
            }

            if (windStrength.Y < 0.0f) {
                windDy = -1;
            }
            else if (windStrength.Y > 0.0f) {
                windDy = 1;
            }

            // Each outer step handles one column i, and the rows of that column run in parallel.
            // Each task writes only F[i, row], while heightMap, W and S are only read in this
            // pass.
            for (int j = 0; j < terrainSize; j++) {
                // A per-iteration copy, so each lambda sees a fixed column.
                int i = j;
                Parallel.For(0, terrainSize, row => {
                    //1 Computing heights and differences
                    float total = heightMap[i, row] + W[i, row] + S[i, row];

                    // k comes from the X strength and feeds the left and right flux; k1 comes from
                    // the Y strength and feeds up and down.
                    float k = evaluateWind(windStrength.X, total, i, row);
                    float k1 = evaluateWind(windStrength.Y, total, i, row);

                    float hLeft, hRight, hUp, hDown;

                    // Cells in the first column get no left flux, so water never leaves over the
                    // edge; the other three directions guard their edges the same way.
                    if (i > 0) {
                        hLeft = heightMap[i - 1, row] + W[i - 1, row] + S[i - 1, row];
                        float dhLeft = total - hLeft;
                        float windKeft = 0;
                        // With wind toward negative x, the term is added while this cell is not
                        // lower than the neighbour by more than windCoverage. With wind toward
                        // positive x, it is added while the cell is not higher by more than
                        // windCoverage. The same test, keyed on windDx, is used for the right
                        // side.
                        switch (windDx) {
                            case -1:
                                if (dhLeft > (0.0f - windCoverage)) {
                                    windKeft = 1.0f * k;
                                }
                                break;
                            case 1:
                                if (dhLeft < (0.0f + windCoverage)) {
                                    windKeft = 1.0f * k;
                                }
                                break;
                        }

                        // Flux accumulates across calls and is clamped at zero. Example: Kc = 0.5,
                        // dhLeft = 0.2 and no wind term add 0.01 to the previous value; dhLeft =
                        // -0.4 with a previous flux of 0.01 gives max(0, -0.01) = 0.
                        F[i, row].x = Math.Max(0,
                            F[i, row].x + 1.0f * ((Kc * dhLeft + windKeft) / 10.0f));
                    }
                    else {
                        F[i, row].x = 0.0f;
                    }

                    if (i < terrainSize - 1) {
                        hRight = heightMap[i + 1, row] + W[i + 1, row] + S[i + 1, row];
                        float dhRight = total - hRight;
                        float windKright = 0;
                        switch (windDx) {
                            case -1:
                                if (dhRight > (0.0f - windCoverage)) {
                                    windKright = 1.0f * k;
                                }
                                break;
                            case 1:
                                if (dhRight < (0.0f + windCoverage)) {
                                    windKright = 1.0f * k;
                                }
                                break;
                        }

                        F[i, row].y = Math.Max(0,
                            F[i, row].y + 1.0f * ((Kc * dhRight + windKright) / 10.0f));
                    }
                    else {
                        F[i, row].y = 0.0f;
                    }

                    // row - 1 is the up direction stored in z and row + 1 the down direction
                    // stored in w; both use k1 and windDy.
                    if (row > 0) {
                        hUp = heightMap[i, row - 1] + W[i, row - 1] + S[i, row - 1];
                        float dhUp = total - hUp;
                        float windKup = 0;
                        switch (windDy) {
                            case -1:
                                if (dhUp > (0.0f - windCoverage)) {
                                    windKup = 1.0f * k1;
                                }
                                break;
                            case 1:
                                if (dhUp < (0.0f + windCoverage)) {
                                    windKup = 1.0f * k1;
                                }
                                break;
                        }

                        F[i, row].z = Math.Max(0,
                            F[i, row].z + 1.0f * ((Kc * dhUp + windKup) / 10.0f));
                    }
                    else {
                        F[i, row].z = 0.0f;
                    }

                    if (row < terrainSize - 1) {
                        hDown = heightMap[i, row + 1] + W[i, row + 1] + S[i, row + 1];
                        float dhDown = total - hDown;
                        float windKdown = 0;
                        switch (windDy) {
                            case -1:
                                if (dhDown > (0.0f - windCoverage)) {
                                    windKdown = 1.0f * k1;
                                }
                                break;
                            case 1:
                                if (dhDown < (0.0f + windCoverage)) {
                                    windKdown = 1.0f * k1;
                                }
                                break;
                        }

                        F[i, row].w = Math.Max(0,
                            F[i, row].w + 1.0f * ((Kc * dhDown + windKdown) / 10.0f));
                    }
                    else {
                        F[i, row].w = 0.0f;
                    }

                    // The total outflow is scaled so a cell cannot send more water than it holds,
                    // with 60 acting as the step divisor. Example: W = 0.5, flux sum 1
                    // gives min(1, 0.5 / 60), about 0.0083. If every flux is 0 the division gives
                    // infinity and min returns 1.
                    float outScale = Math.Min(1, W[i, row] /
                                                 ((F[i, row].x + F[i, row].y + F[i, row].z + F[i, row].w) *
                                                  60.0f));
                    // This compares the flux sum times 60 with the water alone, as outScale does.
                    if ((F[i, row].x + F[i, row].y + F[i, row].z + F[i, row].w) * 60.0f >
                        W[i, row]) {
                        F[i, row].x *= outScale;
                        F[i, row].y *= outScale;
                        F[i, row].z *= outScale;
                        F[i, row].w *= outScale;
                    }
                    else {
                        F[i, row].x *= 1.0f;
                        F[i, row].y *= 1.0f;
                        F[i, row].z *= 1.0f;
                        F[i, row].w *= 1.0f;
                    }
                });
            } // i

            // 3 Hydraulic erosion
            for (int j = 0; j < terrainSize; j++) {
                int i = j;
                for (int row = 0; row < terrainSize; row++) {
                    // Inflow is the flux each neighbour sends toward this cell; neighbours beyond
                    // the edge contribute 0.
                    float flowLeft = i > 0 ? F[i - 1, row].y : 0;
                    float flowUp = row > 0 ? F[i, row - 1].w : 0;
                    float flowRight = i < terrainSize - 1 ? F[i + 1, row].x : 0;
                    float flowDown = row < terrainSize - 1 ? F[i, row + 1].z : 0;
                    float flowIn = flowLeft + flowRight + flowUp + flowDown;
                    float flow = F[i, row].x + F[i, row].y + F[i, row].z + F[i, row].w;

                    // Only a net gain is added, scaled by the same divisor of 60. When outflow
                    // exceeds inflow, the water here is left unchanged and falls only through
                    // evaporation.
                    W[i, row] += Math.Max(0.0f, 1.0f * (flowIn - flow)) / 60.0f;

                    // aux.X is positive when the net flow runs toward higher i, and aux.Y when it
                    // runs toward lower row; both are halved. For example, flowLeft 0.2 and F.y
                    // 0.1 with no other flow give aux.X = 0.15. The sediment step then copies S
                    // from the cell at (int)(i - aux.X), (int)(row - aux.Y), clamped to the grid.
                    // At i = 5, aux.X = 0.15 gives 4.85, truncated to column 4, while aux.X =
                    // -0.15 gives 5.15 and keeps column 5.
                    var aux = new Vector2(flowLeft - F[i, row].x + F[i, row].y - flowRight,
                        flowDown - F[i, row].w + F[i, row].z - flowUp);
                    aux *= 0.5f;

                    // evaluateWind(1, 1, ...) reduces to the tilt effect, between 0.2 and 1,
                    // because the height factor is 1 either way. Example: Kc = 0.5, |aux| = 0.15
                    // and tilt 0.2 give c = 0.015.
                    float c = Kc * aux.Magnitude * evaluateWind(1, 1, i, row); // Sediment capacity
                    // For non-negative Kd and Ks, at most one of these is positive: Cp when
                    // sediment exceeds capacity, Ce when capacity exceeds sediment.
                    float Cp = Math.Max(Kd * (S[i, row] - c), 0);
                    float Ce = Math.Max(Ks * (c - S[i, row]), 0);

                    // Erosion also requires the lowered height to stay above 0.001 and the water
                    // to exceed the sediment. When those tests refuse it, c still exceeds S, so Cp
                    // is 0 and the else branch changes nothing for non-negative Kd.
                    if (c > S[i, row] && heightMap[i, row] - Ce > 0.001f && W[i, row] > S[i, row]) {
                        heightMap[i, row] -= Ce;
                        S[i, row] += Ce;
                    }

                    else {
                        // Deposition moves Cp from the sediment back into the height map, keeping
                        // their sum unchanged.
                        heightMap[i, row] += Cp;
                        S[i, row] -= Cp;
                    }

                    // 4 Sediment transport
                    S[i, row] = S[Math.Min(Math.Max((int) (i - aux.X), 0), terrainSize - 1),
                        Math.Min(Math.Max((int) (row - aux.Y), 0), terrainSize - 1)];

                    // 5 Evaporation
                    W[i, row] *= (1.0f - Ke * 0.5f);
                } // row
            } // i
        }

        /// <summary>
        /// Set wind parameters
        /// </summary>
        public void setWindParam(Vector2 strength, float coverage, bool altitudeFlag) {
            // These replace the values read in the constructor and affect all later hydraulic
            // calls; altitudeFlag sets windNoAltitude directly.
            windStrength = strength;
            windCoverage = coverage;
            windNoAltitude = altitudeFlag;
        }

        /// <summary>
        /// Evaluate the wind strength for the given row and column
        /// </summary>
        private float evaluateWind(float wind, float total, int x, int y) {
            // The tilt is floored at 0.2 here and capped at 1 in getTiltEffect, so wind on any
            // cell keeps at least a fifth of its strength.
            float tiltEffect = getTiltEffect(x, y);
            if (tiltEffect < 0.2f) {
                tiltEffect = 0.2f;
            }

            // Example: wind 0.9, total 3 and tilt 0.5 give 1.35 when windNoAltitude is true, and
            // 0.45 when it is false.
            if (windNoAltitude == false) {
                total = 1.0f;
            }

            return wind * total * tiltEffect;
        }


        /// <summary>
        /// apply thermal erosion based on random sample provided by user to the Height Map
        /// </summary>
        /// <param name="iterations">Iteration to run</param>
        /// <param name="slopeMin">Minimum slope before eroding</param>
        /// <param name="c">Can be a value between 0.001 and 0.25, 0.25 being the max erode per iteration</param>
        public void applyThermalErosion(int iterations, float slopeMin, float c) {
            System.Random rd = new System.Random();

            // Each iteration starts a downhill walk from a random cell with row and column in 1 to
            // terrainSize - 2.
            for (int i = 0; i < iterations; i++) {
                int randomX = rd.Next(1, terrainSize - 1);
                int randomY = rd.Next(1, terrainSize - 1);
                localThermalErosion(randomX, randomY, slopeMin, c);
            }
        }

        /// <summary>
        /// apply thermal erosion based on user provided coordinates and arguments to the Height Map
        /// </summary>
        /// <param name="start">Starting coordinate</param>
        /// <param name="end">End coordinate</param>
        /// <param name="iterations">Iteration to run</param>
        /// <param name="slopeMin">Minimum slope before eroding</param>
        /// <param name="c">Can be a value between 0.001 and 0.25, 0.25 being the max erode per iteration</param>
        public void localThermalErosion(Vector3 start, Vector3 end, int iterations, float slopeMin, float c) {
            System.Random rd = new System.Random();

            for (int i = 0; i < iterations; i++) {
                // Only the x and z components bound the area. System.Random.Next excludes the
                // upper bound and throws if it is less than the lower one; equal bounds always
                // give the lower one.
                int randomX = rd.Next((int) start.x, (int) end.x);
                int randomY = rd.Next((int) start.z, (int) end.z);
                localThermalErosion(randomX, randomY, slopeMin, c);
            }
        }

        /// <summary>
        /// Setup thermal erosion taking slope into account into the given coordinates
        /// </summary>
        private void localThermalErosion(int x, int y, float slopeMin, float c) {
            // The walk follows the lowest neighbour each step and stops when the drop is at most
            // slopeMin. When lowestNeighbor finds nothing lower, it returns the same cell, the
            // slope is 0 and, for non-negative slopeMin, the loop ends. Example: heights 0.8 and
            // 0.5, slopeMin 0.1 and c 0.25 give m = 0.05, leaving 0.75 and 0.55.
            while (true) {
                var a = lowestNeighbor(x, y);
                var slope = heightMap[x, y] - heightMap[(int) a.X, (int) a.Y];

                if (slope <= slopeMin)
                    break;
                var m = c * (slope - slopeMin);

                heightMap[x, y] -= m;
                heightMap[(int) a.X, (int) a.Y] += m;
                x = (int) a.X;
                y = (int) a.Y;
            }
        }

        /// <summary>
        /// Get the lowest neighbor for the given coordinates
        /// </summary>
        private Vector2 lowestNeighbor(int x, int y) {
            int n = x;
            int m = y;
            // Starting at 1.0 means only neighbours lower than 1.0 can be chosen; if none is, the
            // cell itself comes back.
            float lowest = 1.0f;

            // Diagonals are checked before the four direct neighbours, and the strict comparison
            // keeps the earlier candidate on ties.
            if (x > 0 && y > 0 && heightMap[x - 1, y - 1] < lowest) {
                n = x - 1;
                m = y - 1;
                lowest = heightMap[x - 1, y - 1];
            }

            if (x > 0 && y < (terrainSize - 1) && heightMap[x - 1, y + 1] < lowest) {
                n = x - 1;
                m = y + 1;
                lowest = heightMap[x - 1, y + 1];
            }

            if (x < (terrainSize - 1) && y < (terrainSize - 1) && heightMap[x + 1, y + 1] < lowest) {
                n = x + 1;
                m = y + 1;
                lowest = heightMap[x + 1, y + 1];
            }

            if (x < (terrainSize - 1) && y > 0 && heightMap[x + 1, y - 1] < lowest) {
                n = x + 1;
                m = y - 1;
                lowest = heightMap[x + 1, y - 1];
            }

            //Left
            if (x > 0 && heightMap[x - 1, y] < lowest) {
                n = x - 1;
                m = y;
                lowest = heightMap[x - 1, y];
            }

            //Right
            if (x < (terrainSize - 1) && heightMap[x + 1, y] < lowest) {
                n = x + 1;
                m = y;
                lowest = heightMap[x + 1, y];
            }

            //Bottom
            if (y > 0 && heightMap[x, y - 1] < lowest) {
                n = x;
                m = y - 1;
                lowest = heightMap[x, y - 1];
            }

            //Top
            if (y < (terrainSize - 1) && heightMap[x, y + 1] < lowest) {
                n = x;
                m = y + 1;
            }

            return new Vector2(n, m);
        }

        /// <summary>
        /// Function that computes the tilt effect of the terrain on 2D coordinates
        /// </summary>
        private float getTiltEffect(int x, int y) {
            // This local array hides the sediment field S. It holds the neighbour heights, with
            // edge cells falling back to their own height.
            float[] S;

            S = new float[] {
                (x > 0) ? heightMap[x - 1, y] : heightMap[x, y],
                heightMap[x, y],
                (x < terrainSize - 1) ? heightMap[x + 1, y] : heightMap[x, y],
                (y > 0) ? heightMap[x, y - 1] : heightMap[x, y],
                heightMap[x, y],
                (y < terrainSize - 1) ? heightMap[x, y + 1] : heightMap[x, y],
            };

            // t carries the height change along x between this cell and the previous one. u
            // carries the change along y between the next and previous cells, which spans two
            // cells except at an edge.
            Vector3 t = new Vector3(1f, 1f, S[1] - S[0]);
            Vector3 u = new Vector3(1f, 1f, S[5] - S[3]);
            Vector3 n = Vector3.Cross(t.normalized, u.normalized);

            // The result is capped at 1; evaluateWind applies the 0.2 floor.
            return Math.Min(1f, 1f - Math.Abs(Vector3.Dot(n, new Vector3(0, 1, 0))));
        }
    }
}
