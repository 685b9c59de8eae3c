/*
 * Three water-category layers are declared: Rivers, Lake (shown as Lakes) and Sea, each with
 * single-threaded MultithreadingSupport, an Early Alpha information string and a Layout that
 * returns true. Sea.SeaLevelEqualization does the array work. For each interior cell it counts how
 * many of the four direct neighbours lie below a raised sea level to build an exposure map,
 * optionally adds a faint trace of it to a cliff map, and combines coast and blurred masks with it
 * into a rock map. The three arrays come back as one tuple.
 */
namespace Gaea.Layers.Water {
    using System;
    using Gaea.Core;
    using Gaea.Core.Enums;
    using Gaea.Engine.Core.Cache;
    using Gaea.Engine.Core.Layer;
    using Gaea.Engine.Core.Node;
    using Gaea.Engine.Core.Parameters;
    using System.Runtime.ExceptionServices;
    using System.Threading.Tasks;
    using TinyExr;

    [Serializable]
    public class Rivers : LayerBase {
        public Rivers() {
            this.LayerName = nameof(Rivers);
            this.Category = NodeClass.Water;
            this.Version = 3;
            this.CollapseOutput = false;
            this.AllowState = false;
            this.VatChannel = false;
            this.MultithreadingSupport = MultithreadingSupport.Single;
            this.ReplaceInstead = true;
        }

        public override void SetDefaults() {
        }

        public override string GetInformationString()
        {
            return "Early Alpha";
        }

        [HandleProcessCorruptedStateExceptions]
        public override bool Layout(Context context, ref Heightfield[] inputs, ref Heightfield output) {
            return true;
        }
    }

    [Serializable]
    public class Lake : LayerBase {

        public Lake() {
            this.LayerName = "Lakes";
            this.Category = NodeClass.Water;
            this.AllowBreak = false;
            this.CollapseOutput = true;
            this.Version = 3;
            this.VatChannel = false;
            this.Outputs = 3;
            this.AllowState = false;
            // AllowBreak is set twice in this constructor; the later value, true, is the one that
            // stays.
            this.AllowBreak = true;
            this.MultithreadingSupport = MultithreadingSupport.Single;
            this.ReplaceInstead = true;
        }

        public override void SetDefaults() {
        }
        public override void OnPaint()
        {
        }

        public override string GetInformationString()
        {
            return "Early Alpha";
        }

        [HandleProcessCorruptedStateExceptions]
        public override bool Layout(Context context, ref Heightfield[] inputs, ref Heightfield output) {
            return true;
        }

        /// <summary>
        /// Adds oldlow and wraps only when the sum exceeds 360: 358 becomes 363 and then 3, while
        /// 355 becomes exactly 360 and is kept; negative sums are returned unchanged.
        /// </summary>
        private static double Remap(double value, double oldlow = 5)
        {
            return ((value += oldlow) > 360) ? value % 360 : value;
        }
    }

    [Serializable]
    public class Sea : LayerBase {
        public Sea() {
            this.LayerName = nameof(Sea);
            this.Category = NodeClass.Water;

            this.AllowBreak = false;
            this.CollapseOutput = true;
            this.Version = 3;
            this.VatChannel = false;
            this.Outputs = 3;
            this.AllowState = false;
            this.AllowBreak = false;
            this.PickerMode = PickerMode.Height;
            this.MultithreadingSupport = MultithreadingSupport.Single;
        }

        public override void SetDefaults() {
        }

        public override string GetInformationString()
        {
            return "Early Alpha";
        }

        public override void OnPaint()
        {
        }

        internal override void CalculateNormalPositions(float width, float depth)
        {
        }
        [HandleProcessCorruptedStateExceptions]
        public override bool Layout(Context context, ref Heightfield[] inputs, ref Heightfield output) {
            return true;
        }

        (float[] map, float[] output2, float[] output3) SeaLevelEqualization(float[] heights, int size, bool useSeaLevel, float v_seaLevel, float encasedRemoval, float exposureRelief, float exposureDefinition, bool doExposure, float[] cliffMap, float[] coastMask, float[] blurredMask, bool doCliffPass, bool doRockPass)
        {
            // size is the total cell count, not the side length: 262144 gives width 512.
            int width = (int)Math.Sqrt(size);  // The number of points on the x-axis
            int depth = width;  // The number of points on the z-axis

            // Each pass is turned off when its mask length differs from size, so the passes below
            // only index masks that match the heightmap's cell count.
            if (cliffMap.Length != size)
            {
                doCliffPass = false;
            }
            if (coastMask.Length != size || blurredMask.Length != size)
            {
                doRockPass = false;
            }

            // map is the caller's heights array itself, not a copy; bayMap and rockMap start as
            // new zero-filled arrays.
            float[] map = heights;
            float[] bayMap = new float[width * width];
            float[] rockMap = new float[width * width];

            // encasedRemoval is scaled by 4000 and added to the sea level, e.g. 0.25 raises the
            // threshold by 1000.
            float investigate = encasedRemoval * 4000;
            float v_seaLevel2 = useSeaLevel ? v_seaLevel : 0;
            float expDefFloat = exposureDefinition;
            float cliffMaskFade = 0.0001f;
            float invert = exposureRelief >= 0 ? 1f : 0f;


            // Without the exposure pass bayMap is the heights array, so the cliff and rock passes
            // read raw heights and the first returned array is heights.
            if (!doExposure)
            {
                bayMap = map;
            }

            // Only interior cells are visited, so with exposure on the border of bayMap keeps 0,
            // and the rock map's border keeps 0 when the rock pass runs.
            Parallel.For(1, width - 1, x =>
            {
                Parallel.For(1, depth - 1, z =>
                {
                    int indexLeft = (x - 1) + width * z;
                    int indexRight = (x + 1) + width * z;
                    int indexDown = x + width * (z - 1);
                    int indexUp = x + width * (z + 1);

                    int[] neighbors = new int[] { indexLeft, indexRight, indexDown, indexUp };

                    if (doExposure)
                    {
                        float e_seaLevel = v_seaLevel2 + investigate;

                        // count ends between 0 and 4, one per neighbour below the raised sea
                        // level; the clamp below keeps the remapped value in [0, 1].
                        int count = 0;
                        foreach (int n in neighbors)
                        {
                            if (map[n] < e_seaLevel)
                            {
                                count++;
                            }
                        }

                        float val2 = count;
                        val2 = val2.Remap(7, 0, expDefFloat, 0f);
                        val2 = Math.Min(val2, 1);
                        val2 = Math.Max(val2, 0);

                        bayMap[x + width * z] = val2;

                        // invert is 1f for a non-negative exposureRelief, and then this branch
                        // flips the value to 1 - value.
                        switch (invert)
                        {
                            case 1f:
                                bayMap[x + width * z] = 1f - bayMap[x + width * z];
                                break;
                            default:
                                bayMap[x + width * z] = bayMap[x + width * z];
                                break;
                        }
                        bayMap[x + width * z] = Math.Max(bayMap[x + width * z], 0);
                    }

                    if (doCliffPass)
                    {
                        // cliffMap is written in place, so the caller's array changes and the same
                        // array is returned. With exposure on, bayMap is at most 1 here, so each
                        // cell rises by no more than 0.0001.
                        cliffMap[x + width * z] = cliffMap[x + width * z] + (bayMap[x + width * z] * cliffMaskFade);
                    }

                    if (doRockPass)
                    {
                        rockMap[x + width * z] = coastMask[x + width * z] + blurredMask[x + width * z];
                        // rock = (coast + blurred) * bay + blurred, clamped to [0, 1]; e.g. coast
                        // 0.4, blurred 0.2 and bay 0.5 give 0.6 * 0.5 + 0.2 = 0.5.
                        rockMap[x + width * z] = (rockMap[x + width * z] * bayMap[x + width * z]) + blurredMask[x + width * z];
                        rockMap[x + width * z] = Math.Max(rockMap[x + width * z], 0f);
                        rockMap[x + width * z] = Math.Min(rockMap[x + width * z], 1f);
                    }
                    else
                    {
                        // Without the rock pass every iteration assigns the same reference, so the
                        // third returned array is the bayMap array and the rockMap allocated above
                        // is dropped.
                        rockMap = bayMap;
                    }
                });
            });

            (float[] map, float[] output2, float[] output3) result;

            // Order matches the declared names: exposure map, cliff map, rock map.
            result = (bayMap, cliffMap, rockMap);

            return result;
        }

        float ExposureCurve(float value)
        {
            return 1f;
        }

        float ShoreCurve(float value)
        {
            return 1f;
        }

        float CliffSpire(float height, float inner, float outter)

        {
            return 1f;

        }

        float CliffFace(float height, float inner, float outter)
        {
            return 1f;

        }
    }
}
