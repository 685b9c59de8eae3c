using System;

namespace Gaea.Engine
{
    /// <summary>
    /// A processor bound to a layer and its parameters
    /// </summary>
    public interface ILayerProcessor : IDisposable
    {
        /// <summary>
        /// Layer and Parameters both have setters, so one processor instance can be rebound to
        /// another layer and parameter set.
        /// </summary>
        Gaea.Engine.Core.Layer.LayerBase Layer { get; set; }

        Gaea.Engine.Core.Parameters.ParamList Parameters { get; set; }

        void Generate();

        void Closing();

        event YSA Update;

        string UndoReason { get; set; }
    }
}
