/*
 * Static facade in which each member passes its arguments unchanged to the static C method of a
 * different class and returns any result. Subscribing to and unsubscribing from event E go to two
 * separate classes. As a result, no logic lives here: changing what a call does means changing its
 * target class.
 */
using NLog;
using System.Runtime.Serialization.Formatters.Binary;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;

namespace A
{
    internal static class PIE
    {
        private static VIE eventHandler;

        private static Logger Log = LogManager.GetCurrentClassLogger();
        private static BinaryFormatter Formatter = new BinaryFormatter();

        internal static string TmpDir() => QBT.C();

        internal static string GetExecutingFile() => DBT.C();

        internal static string GetFolder(bool option = false) => GBT.C(option);

        /// <summary>
        /// option defaults to true here, and it is passed on to YBT.C as given.
        /// </summary>
        internal static void UpdateLayer(
            LayerBase layer,
            bool option = true)
        {
            YBT.C(layer, option);
        }

        /// <summary>
        /// Adding a handler goes to AWT.C and removing one goes to TWT.C, so both targets must
        /// agree on where handlers are kept.
        /// </summary>
        public static event VIE E
        {
            add
            {
                AWT.C(value);
            }
            remove
            {
                TWT.C(value);
            }
        }

        internal static void Initialize()
        {
            XBT.C();
        }
        internal static bool IsReady() => HBT.C();
        /// <summary>
        /// Without an argument, Intermediate is passed on as the level.
        /// </summary>
        internal static void ClearCache(CacheLevel level = CacheLevel.Intermediate)
        {
            KBT.C(level);
        }

        internal static void CheckBounds(LayerBase layer)
        {
            UBT.C(layer);
        }

        private static bool HasCache(LayerBase layer)
        {
            return OBT.C(layer);
        }

        /// <summary>
        /// The bool returned here is FBT.C's result, passed through unchanged.
        /// </summary>
        internal static bool TryLoad(
            LayerBase layer,
            CacheLevel level,
            string name,
            string path)
        {
            return FBT.C(layer, level, name, path);
        }

        internal static bool TrySave(
            LayerBase layer,
            CacheLevel level,
            string name,
            string path)
        {
            return NBT.C(layer, level, name, path);
        }


        internal static void ClearTerrainCache()
        {
            BBT.C();
        }

        internal static void ClearPending()
        {
            WBT.C();
        }

        internal static void ClearAll()
        {
            LBT.C();
        }

        internal static void SetData(
            LayerBase layer,
            float[] data,
            Port port)
        {
            JBT.C(layer, data, port);
        }

        internal static void Flush()
        {
            RWT.C();
        }

        internal static void Store(LayerBase layer)
        {
            CWT.C(layer);
        }

        /// <summary>
        /// This overload goes to SWT.C, while the single-argument Store goes to CWT.C.
        /// </summary>
        internal static void Store(
            LayerBase layer,
            CacheLevel level,
            string name)
        {
            SWT.C(layer, level, name);
        }

        public static void VC(string text, int first, int second)
        {
            EWT.C(text, first, second);
        }
    }
}
