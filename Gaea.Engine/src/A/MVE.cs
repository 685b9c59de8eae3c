using System;
using System.Collections.Generic;
using NLog;
using NLog.Config;
using NLog.Targets;
using Gaea.Engine.Core.Layer;

namespace A
{
    /// <summary>
    /// Plugin and layer loading by type
    /// </summary>
    internal static class MVE
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        // Collection of loaded layer and plugin types
        internal static List<Type> S = new List<Type>();

        /// <summary>
        /// If DUT.C was never bound, this call throws NullReferenceException.
        /// </summary>
        internal static void E()
        {
            DUT.C.Invoke();
        }
    }
}
