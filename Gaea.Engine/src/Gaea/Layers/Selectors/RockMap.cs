/*
 * Six data-map layers are declared, and each constructor puts its node in the DataMap category
 * with CollapseOutput set. The main computation is Slope.AnalyzeSlope, which turns a square
 * heightmap into a flatness map: a Sobel-style gradient per interior cell, squashed with tanh so
 * flat ground is near 1, narrowed into a band set by slopeDefinition, clamped and finally divided
 * by the largest value. Curvature2.Layout records the output height in m_height, and RockMap keeps
 * its radius and range settings in static fields shared by every instance.
 */
namespace Gaea.Layers.Selectors
{
    using Gaea.Core;
    using Gaea.Core.Enums;
    using Gaea.Engine.Core.Cache;
    using Gaea.Engine.Core.Layer;
    using Gaea.Engine.Core.Node;
    using Gaea.Engine.Core.Parameters;
    using Gaea.Engine.Core.Types;
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using TinyExr;

    [Serializable]
    public class RockMap : LayerBase
    {
        /// <summary>
        /// These fields are static, so all RockMap nodes share one copy; a value changed through
        /// one instance is seen by every other.
        /// </summary>
        internal static int innerRaidus = 0;
        internal static int outterRadius;
        internal static int range = 5;

        public RockMap()
        {
            this.LayerName = nameof(RockMap);
            this.Category = NodeClass.DataMap;
            this.CollapseOutput = true;
        }

        public override void SetDefaults()
        {
        }


        public override bool Layout(Context context, ref Heightfield[] inputs, ref Heightfield output)
        {
            return true;
        }

        internal static float[] UnionSet(float[] map1, float pct1, bool exclude, float strength)
        {
            return new float[1];
        }

        private static float CalculateValue(float height, float inner, float outter, float length, float strength)
        {
            return 1f;
        }


        private static float CalculateInnerNeighborhood(float height, float inner, float outter, float length, float strength)
        {
            return 1f;
        }

        private static float CalculateOuterNeighborhood(float height, float inner, float outter, float length, float strength)
        {
            return 1f;
        }

        protected static float Evaluate(ref float[] neighbors, int x, int y)
        {
            return 1f;
        }
        protected static void FindHighestNeighbor(ref float[] neighbors, int x, int y, out Rect rect, out Vector3 normal)
        {
            rect = new Rect(1f, 1f, 1f, 1f);
            normal = new Vector3();
        }
    }


    [Serializable]
    public class Curvature2 : LayerBase
    {
        /// <summary>
        /// Static and therefore shared by every Curvature2 instance, unlike the per-instance m_
        /// fields below.
        /// </summary>
        private static float innerRaidus = 0;
        private int m_cellLength = 5;
        private int m_height;
        private int m_terrainHeight = 2600;

        public Curvature2()
        {
            this.LayerName = nameof(Curvature2);
            this.Category = NodeClass.DataMap;
            this.CollapseOutput = true;
        }

        public override void SetDefaults()
        {
        }

        public override bool Layout(Context context, ref Heightfield[] inputs, ref Heightfield output)
        {
            // m_height is overwritten on every Layout call, so it reflects the most recent output
            // size.
            this.m_height = output.size.y;
            return true;
        }

        private static float CalculateValue(float height, float inner, float outter, float length, float strength)
        {
            return 1f;
        }

        private static float CalculateInnerNeighborhood(float height, float inner, float outter, float length, float strength)
        {
            return 1f;
        }

        private static float CalculateOuterNeighborhood(float height, float inner, float outter, float length, float strength)
        {
            return 1f;
        }

        private float CalculateValue2(float height, float point, float inner, float outter, float length)
        {
            return 1f;
        }

        private float CalculateValue3(float height, float point, float inner, float outter, float length)
        {
            return 1f;
        }

        private float CalculateValue4(float height, float point, float inner, float outter, float length)
        {
            return 1f;
        }

        private float CalculateValue5(float height, float point, float inner, float outter, float length)
        {
            return 1f;
        }

        private float CalculateValue6(float height, float point, float inner, float outter, float length)
        {
            return 1f;
        }

        private float CalculateValue7(float height, float point, float inner, float outter, float length)
        {
            return 1f;
        }

        private float CalculateValue8(float height, float point, float inner, float outter, float length)
        {
            return 1f;
        }

        private float CalculateValue9(float height, float point, float inner, float outter, float length)
        {
            return 1f;
        }

        private float CalculateValue10(float height, float point, float inner, float outter, float length)
        {
            return 1f;
        }

        private float CalculateValue11(float height, float point, float inner, float outter, float length)
        {
            return 1f;
        }

        private float CalculateValue12(float height, float point, float inner, float outter, float length)
        {
            return 1f;
        }

        private float CalculateValue13(float height, float point, float inner, float outter, float length)
        {
            return 1f;
        }

        private float CalculateValue14(float height, float point, float inner, float outter, float length)
        {
            return 1f;
        }

        private float CalculateValue15(float height, float point, float inner, float outter, float length)
        {
            return 1f;
        }

        protected float Evaluate(ref float[] neighbors, int x, int y)
        {
            return 1f;
        }

        protected void FindHighestNeighbor(ref float[] neighbors, int x, int y, out Rect rect, out Vector3 normal)
        {
            rect = new Rect(1f, 1f, 1f, 1f);
            normal = new Vector3();
        }

    }

    [Serializable]
    public class Angle : LayerBase
    {
        public Angle()
        {
            this.LayerName = nameof(Angle);
            this.Category = NodeClass.DataMap;
            this.CollapseOutput = true;
        }

        public override void SetDefaults()
        {
        }


        public override bool Layout(Context context, ref Heightfield[] inputs, ref Heightfield output)
        {
            return true;
        }
        private static float CalculateValue(float angle)
        {
            return 1f;
        }
    }

    [Serializable]
    public class Curvature : LayerBase
    {
        private static float innerRaidus = 0;

        public Curvature()
        {
            this.LayerName = nameof(Curvature);
            this.Category = NodeClass.DataMap;
            this.CollapseOutput = true;
        }

        public override void SetDefaults()
        {
        }


        public override bool Layout(Context context, ref Heightfield[] inputs, ref Heightfield output)
        {
            return true;
        }

        private static float CalculateValue(float height, float inner, float outter, float length, float strength)
        {
            return 1f;
        }

        private static float CalculateInnerNeighborhood(float height, float inner, float outter, float length, float strength)
        {
            return 1f;
        }

        private static float CalculateOuterNeighborhood(float height, float inner, float outter, float length, float strength)
        {
            return 1f;
        }
    }


    [Serializable]
    public class Height : LayerBase
    {
        public Height()
        {
            this.LayerName = nameof(Height);
            this.Category = NodeClass.DataMap;
            this.CollapseOutput = true;
            this.PickerMode = PickerMode.Height;
        }

        public override void SetDefaults()
        {
        }

        internal override void CalculateNormalPositions(float width, float depth)
        {
        }
        public override bool Layout(Context context, ref Heightfield[] inputs, ref Heightfield output)
        {
            return true;
        }
    }

    [Serializable]
    public class Slope : LayerBase
    {
        public Slope()
        {
            this.LayerName = nameof(Slope);
            this.Category = NodeClass.DataMap;
            this.CollapseOutput = true;
        }

        public override void SetDefaults()
        {
        }

        public override void OnPaint()
        {

        }

        public override bool Layout(Context context, ref Heightfield[] inputs, ref Heightfield output)
        {
            return true;
        }

        /// <summary>
        /// Returns a width-by-width grid indexed [x, z] where higher values mean flatter ground.
        /// The side length comes from heights.Length rather than the size argument, so heights
        /// should hold a perfect square number of samples, e.g. 262144 gives 512; with any other
        /// length only the first width * width samples are read.
        /// </summary>
        internal static float[,] AnalyzeSlope(float[] heights, int size, float worldSize, float slope, float slopeRelief, float slopeDefinition)
        {
            int width = (int)Math.Sqrt(heights.Length);  // The number of points on the x-axis
            int depth = width;  // The number of points on the z-axis
            // Grid spacing in world units; for worldSize 1024 and width 513 it is 2, giving
            // heightToAngle 0.5. A width of 1 divides by zero and makes the spacing infinite.
            float stepX = worldSize / (width - 1);  // Step in x-direction
            float stepZ = worldSize / (depth - 1);  // Step in z-direction
            float heightToAngle = 1.0f / stepX;  // Conversion formula for height to angle

            // Cells on the outer rows and columns are never written by the loops below, so they
            // stay 0 in the result.
            float[,] outputSlopeMap = new float[width, depth];

            // Parallel.For's upper bound is exclusive, so x and z run from 1 to width - 2 and
            // every neighbour one step away, including the diagonal ones read below, stays inside
            // the array. Each iteration writes only its own [x, z] cell, so iterations never write
            // the same element, and Parallel.For returns only after all iterations finish.
            Parallel.For(1, width - 1, x =>
            {
                Parallel.For(1, depth - 1, z =>
                {
                    // heights is row-major with z as the row: index = x + width * z, so ±1 moves
                    // along x and ±width moves along z.
                    int indexLeft = (x - 1) + width * z;
                    int indexRight = (x + 1) + width * z;
                    int indexDown = x + width * (z - 1);
                    int indexUp = x + width * (z + 1);

                    float pr = 1f;
                    float slopeThreshold = (slope * slopeRelief) * pr;
                    // With pr fixed at 1 this reduces to 1 / slope whenever slopeRelief is
                    // non-zero, e.g. slope 2 and relief 0.5 give threshold 1 and quotient 0.5. It
                    // does not depend on x or z.
                    float angleQuotient = slopeRelief / slopeThreshold;

                    // slopeRelief 0 yields 0/0 = NaN and slope 0 yields a zero threshold; both
                    // force the quotient to 0, which makes the gradient term 0 in every interior
                    // cell.
                    if (float.IsNaN(angleQuotient) || slopeThreshold == 0)
                    {
                        angleQuotient = 0;
                    }

                    // Gradient estimation using Sobel operator (formula from https://en.wikipedia.org/wiki/Sobel_operator)
                    float S100 = 2 * heights[indexRight] + heights[indexRight + width] + heights[indexRight - width]
                                     - 2 * heights[indexLeft] - heights[indexLeft + width] - heights[indexLeft - width];
                    float S010 = 2 * heights[indexUp] + heights[indexUp + 1] + heights[indexUp - 1]
                                     - 2 * heights[indexDown] - heights[indexDown + 1] - heights[indexDown - 1];
                    // A third, diagonal response: the up-right cell weighted 2 plus the up and
                    // right cells, minus the down-left cell weighted 2 and the down and left
                    // cells.
                    float S001 = 2 * heights[indexUp + 1] + heights[indexUp] + heights[indexRight]
                                     - 2 * heights[indexDown - 1] - heights[indexDown] - heights[indexLeft];
                    double S = (S100 * S100 + S010 * S010 + S001 * S001);
                    // Magnitude of the three responses, scaled by 1 / grid spacing and by the
                    // slope quotient.
                    double sqrtSlope = Math.Sqrt(S) * heightToAngle * angleQuotient;
                    float slopeGradient = (float)sqrtSlope;
                    // tanh maps 0 to 0 and large inputs towards 1, so perfectly flat cells become
                    // 1 and steep ones approach 0; e.g. a scaled gradient of 1 gives 1 - 0.762 =
                    // 0.238.
                    slopeGradient = 1 - (float)Math.Tanh(slopeGradient);

                    // slopeDefinition sets the target band: 0 gives [0, 1], 0.5 gives [0.25, 0.75]
                    // and 1 collapses it to [0.5, 0.5].
                    float slopeQuotient = (1f - slopeDefinition) * 0.5f;
                    float slopeMin = 0.5f - slopeQuotient;
                    float slopeMax = 0.5f + slopeQuotient;
                    slopeGradient = slopeGradient.Remap(0f, 1f, slopeMin, slopeMax);
                    // Clamp to [0, 1] in case the remap, or a definition outside [0, 1], pushes
                    // values out of range.
                    slopeGradient = Math.Min(slopeGradient, 1);
                    slopeGradient = Math.Max(slopeGradient, 0);
                    // Store the result in the flatMap
                    outputSlopeMap[x, z] = slopeGradient;
                });
            });

            // Find the maximum value in the flatMap
            float maxValue = 0;

            // maxValue starts at 0 and the border zeros take part, so the scan finds the largest
            // interior value. If every cell is 0, e.g. when width is below 3 so no interior
            // exists, maxValue stays 0 and the division below yields NaN.
            foreach (float value in outputSlopeMap)
            {
                if (value > maxValue)
                {
                    maxValue = value;
                }
            }

            // Normalize the values in the flatMap
            for (int x = 0; x < width; x++)
            {
                for (int z = 0; z < depth; z++)
                {
                    // Rescales so the largest cell becomes 1 while border zeros stay 0; e.g. with
                    // maxValue 0.75 a cell of 0.5 becomes about 0.667.
                    outputSlopeMap[x, z] /= maxValue;
                }
            }

            return outputSlopeMap;
        }
    }
}
