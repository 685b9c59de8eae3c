/*
 * Extension and factory helpers for node code: resolving layers by Guid from LayerService,
 * fetching their cached heightfields from CacheService.Global, and remapping floats. It also
 * builds the seed and parallel-processing parameters, whose choice indices GetChunckByIndex and
 * GetBlendByIndex turn back into chunk sizes and blend fractions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Gaea.Core;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node.Editor;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Layers;
using Gaea.Engine.Services;
using Gaea.Engine.Utils;
using NLog;

namespace Gaea.Engine.Core.Node
{
    public static class Helper
    {
        private static string[] chunkSizes = new string[5] { "128", "256", "512", "1024", "2048" };

        private static string[] blendPercentages = new string[6] { "10%", "12%", "25%", "50%", "75%", "100%" };

        public static Layer.LayerBase GetLayer(this Guid guid)
        {
            // Linear search over all layers; returns null when no layer has this Guid.
            return LayerService.Instance.Layers.FirstOrDefault(layer => layer.Guid == guid);
        }

        public static Layer.LayerBase GetInputLayer(this Layer.LayerBase layer)
        {
            return layer.Input.Source.C();
        }

        public static Cache.Heightfield GetCache(this Layer.LayerBase layer, string port, CacheLevel level = CacheLevel.Preview)
        {
            return CacheService.Global.Get(layer.Guid, port, level);
        }

        /// <summary>
        /// A call with only a port binds to this overload, not the one above, because C# prefers
        /// the candidate without omitted optional arguments. Such a call therefore returns the
        /// highest build, not the preview.
        /// </summary>
        public static Cache.Heightfield GetCache(this Layer.LayerBase layer, string port)
        {
            return CacheService.Global.GetHighestBuild(layer.Guid, port);
        }

        public static float Remap(this float f, float min, float max)
        {
            // Maps 0..1 linearly onto min..max: f = 0.25 with min 10 and max 30 gives 15. Values
            // outside 0..1 extrapolate.
            return min + f * (max - min);
        }

        public static float Invert01(this float f)
        {
            return 1f - f;
        }

        public static PInt GetSeed(string name = "Seed", int order = 0)
        {
            // Random.Next excludes its upper bound, so the seed falls in 0..127999. Two calls
            // within one tick share a TickCount seed and get the same value.
            var obj = new PInt(name, new Random(Environment.TickCount).Next(0, 128000), order, 128000);
            obj.Color = ColorHelper.FromHex("#9482a9");
            return obj;
        }

        /// <summary>
        /// chunk and percentage are indices into chunkSizes and blendPercentages; the defaults of 2
        /// select "512" and "25%".
        /// </summary>
        public static IEnumerable<Parameter> GetParallelOptions(int chunk = 2, int percentage = 2)
        {
            List<Parameter> list = new List<Parameter>
            {
                new PGroup("Parallel Processing", false),
                new PBoolean("Enable Parallel Processing", true)
            };
            List<Parameter> list2 = list;
            PChoice pChoice = new PChoice("Chunk Size", chunk);
            pChoice.Choices = chunkSizes.ToList();
            list2.Add(pChoice);
            List<Parameter> list3 = list;
            PChoice pChoice2 = new PChoice("Edge Blending", percentage);
            pChoice2.Choices = blendPercentages.ToList();
            list3.Add(pChoice2);
            return list;
        }

        public static int GetChunckByIndex(int index)
        {
            return Convert.ToInt32(chunkSizes[index]);
        }

        public static double GetBlendByIndex(int index)
        {
            // Strips the percent sign and divides by 100, so index 2 gives 0.25 and index 5 gives
            // 1.0. An index outside 0..5 throws IndexOutOfRangeException, as does GetChunckByIndex
            // outside 0..4.
            return Convert.ToDouble(blendPercentages[index].Replace("%", string.Empty)) / 100.0;
        }
    }
}
